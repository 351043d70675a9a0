using System.Collections.Generic;

namespace Dranonia.Core
{
    /// <summary>
    /// One node draft for a multi-node canvas workflow.
    /// </summary>
    public sealed record CanvasWorkflowNodeDraft(
        string Ref,
        string Type,
        string Title,
        double X,
        double Y,
        IReadOnlyDictionary<string, string>? Fields = null);
}
