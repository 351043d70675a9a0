/*
 * Sealed record that sorts one canvas's node plans into five read-only lists: ready, waiting,
 * active, completed and blocked. It has no checks of its own, so nothing here stops a node from
 * appearing in more than one list.
 */
namespace Dranonia.Core;

public sealed record CanvasWorkflowPlan(
    Guid CanvasId,
    IReadOnlyList<CanvasWorkflowNodePlan> Ready,
    IReadOnlyList<CanvasWorkflowNodePlan> Waiting,
    IReadOnlyList<CanvasWorkflowNodePlan> Active,
    IReadOnlyList<CanvasWorkflowNodePlan> Completed,
    IReadOnlyList<CanvasWorkflowNodePlan> Blocked);
