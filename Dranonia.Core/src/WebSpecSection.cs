/*
 * Immutable record of a spec section's key, labels and description.
 */
namespace Dranonia.Core;

public sealed record WebSpecSection(
    string Key,
    string Label,
    string Short,
    string Description);
