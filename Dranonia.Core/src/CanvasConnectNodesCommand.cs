using System;

namespace Dranonia.Core
{
    /// <summary>
    /// Connects two nodes in a canvas using a role.
    /// </summary>
    public sealed record CanvasConnectNodesCommand(
        Guid CanvasId,
        Guid FromNodeId,
        Guid ToNodeId,
        string Role,
        string IdempotencyKey);
}
