using System;

namespace Dranonia.Core
{
    /// <summary>
    /// Creates a canvas node.
    /// </summary>
    public sealed record CanvasCreateNodeCommand(
        Guid CanvasId,
        string Type,
        string Title,
        double X,
        double Y,
        string IdempotencyKey);
}
