using System;
using System.Collections.Generic;

namespace Dranonia.Core
{
    /// <summary>
    /// Updates one canvas node's fields with optimistic locking.
    /// </summary>
    public sealed record CanvasUpdateNodeCommand(
        Guid CanvasId,
        Guid NodeId,
        int ExpectedVersion,
        IReadOnlyDictionary<string, string> Fields,
        string IdempotencyKey);
}
