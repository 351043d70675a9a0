namespace Dranonia.Core;

/// <summary>
/// The durable identity of one caller→Dranonia canvas mutation attempt. The `StepId`
/// supplies the stable recovery identity within an otherwise caller-owned request; the
/// `OperationKey` is the idempotency cache key, while `CanvasRevision` binds it to the
/// exact revision the caller's change set was derived from. The timestamp is audit and
/// recovery metadata.
/// </summary>
public sealed record AgentCanvasSaveReceipt(
    Guid RequestId,
    string StepId,
    Guid CanvasId,
    string OperationKey,
    string AppliedRevision,
    string? SavedRevision,
    bool Applied,
    bool Saved,
    string State,
    DateTimeOffset RecordedAt);
