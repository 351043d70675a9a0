/*
 * Sealed record that describes one node by id, expected version, type, title and a non-null reason
 * string.
 */
namespace Dranonia.Core;

public sealed record CanvasWorkflowNodePlan(
    Guid NodeId,
    int ExpectedVersion,
    string NodeType,
    string Title,
    string Reason);
