using System;

namespace Dranonia.Core
{
    /// <summary>
    /// Attaches typed asset context to an existing canvas node.
    /// </summary>
    public sealed record CanvasAttachAssetCommand(
        Guid CanvasId,
        Guid TargetNodeId,
        string Kind,
        string Source,
        string DisplayName,
        double X,
        double Y,
        string Role,
        string IdempotencyKey);
}
