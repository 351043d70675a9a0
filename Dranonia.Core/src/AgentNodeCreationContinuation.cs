/*
 * Immutable result record holding handled and cancelled flags, an optional creation intent, and a
 * message that defaults to empty.
 */
namespace Dranonia.Core;

public sealed record AgentNodeCreationContinuation(
    bool Handled,
    bool Cancelled,
    AgentNodeCreationIntent? Intent,
    string Message = "");
