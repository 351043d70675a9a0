/*
 * Immutable records carry the inputs and outcomes of two canvas operations: applying node drafts
 * with connections, and patching node fields by node id.
 */
namespace Dranonia.Core;
public sealed record CanvasWorkflowConnectionDraft(string From, string To, string? Role = null);
public sealed record CanvasApplyWorkflowCommand(Guid CanvasId, IReadOnlyList<CanvasWorkflowNodeDraft> Nodes, IReadOnlyList<CanvasWorkflowConnectionDraft> Connections, string? IdempotencyKey);
public sealed record CanvasApplyWorkflowResult(bool Success, string Code, string Message, IReadOnlyDictionary<string, Guid> NodeIds, bool Replayed = false);
/// <summary>
/// Each patch names a node, the version the caller expects it to have, and field values keyed by
/// name.
/// </summary>
public sealed record CanvasWorkflowPatchItem(Guid NodeId, int ExpectedVersion, IReadOnlyDictionary<string, string> Fields);
public sealed record CanvasWorkflowPatchCommand(Guid CanvasId, string? BaseRevision, IReadOnlyList<CanvasWorkflowPatchItem> Updates, string? IdempotencyKey);
public sealed record CanvasWorkflowPatchResult(bool Success, string Code, string Message, IReadOnlyDictionary<Guid, int> NodeVersions, bool Replayed = false);
