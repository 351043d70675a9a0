/*
 * Immutable records describing a node to create, and a node type paired with a model key and
 * label.
 */
namespace Dranonia.Core;

public sealed record AgentNodeCreationIntent(
    string NodeType,
    string Prompt,
    string Ratio,
    int? DurationSeconds,
    bool RequestExecution,
    bool JimengRequested,
    AgentGenerationModelMatch ModelMatch,
    bool HasUnresolvedModelMention)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an initializer or with-expression and
    /// otherwise stays empty.
    /// </summary>
    public string Title { get; init; } = string.Empty;
}

public sealed record AgentModelExecutionIntent(string NodeType, string ModelKey, string ModelLabel);
