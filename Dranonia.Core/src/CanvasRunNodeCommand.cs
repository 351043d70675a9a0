/*
 * Sealed, immutable record that holds a canvas id, a node id, an expected version and two nullable
 * strings.
 */
namespace Dranonia.Core;

public sealed record CanvasRunNodeCommand(
    Guid CanvasId,
    Guid NodeId,
    int ExpectedVersion,
    string? ApprovalTicket,
    string? IdempotencyKey);
