/*
 * Carries one recipe compilation outcome: status, code, message, instructions, fingerprint,
 * inputs.
 */
namespace Dranonia.Core;

public sealed record AgentRecipeCompilation(
    bool Success,
    string Code,
    string Message,
    string Instructions,
    string Fingerprint,
    IReadOnlyList<NodeBoundInput> Inputs);
