/*
 * Smallest node reference: a node id paired with the version the caller expects it to have.
 */
namespace Dranonia.Core;

public sealed record CanvasWorkflowNodeRequest(
    Guid NodeId,
    int ExpectedVersion);
