/*
 * Sealed record that pairs a canvas id with a read-only list of node requests and two nullable
 * strings.
 */
namespace Dranonia.Core;

public sealed record CanvasRunWorkflowCommand(
    Guid CanvasId,
    IReadOnlyList<CanvasWorkflowNodeRequest> Nodes,
    string? ApprovalTicket,
    string? IdempotencyKey);
