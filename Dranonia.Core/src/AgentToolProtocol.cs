/*
 * Canvas tool records: a canvas snapshot with its nodes and connections, and a tool call's
 * outcome.
 */
namespace Dranonia.Core;

public sealed record CanvasToolContext(
    Guid CanvasId,
    string CanvasName,
    IReadOnlyList<CanvasNodeSnapshot> Nodes,
    IReadOnlyList<CanvasConnection> Connections);

public sealed record CanvasToolResult(
    bool Success,
    string Code,
    string Message,
    Guid? NodeId = null,
    bool Replayed = false);
