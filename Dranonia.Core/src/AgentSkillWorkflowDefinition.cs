namespace Dranonia.Core;

/// <summary>
/// A skill's staged workflow, read case-insensitively from a library item's skillWorkflow object.
/// </summary>
public sealed record AgentSkillWorkflowDefinition
{
    public string SkillId { get; init; } = string.Empty;
    public IReadOnlyList<AgentSkillWorkflowStage>? Stages { get; init; }

    /// <summary>
    /// An omitted stage list reads as empty, so enumeration needs no null check.
    /// </summary>
    public IReadOnlyList<AgentSkillWorkflowStage> StageList => Stages ?? [];
}

/// <summary>
/// One stage of a skill workflow. An "artifact" stage must write its OutputNodeTypes when the
/// request names one of its CreationTriggers.
/// </summary>
public sealed record AgentSkillWorkflowStage
{
    public string Id { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public IReadOnlyList<string> OutputNodeTypes { get; init; } = [];
    public IReadOnlyList<string> CreationTriggers { get; init; } = [];
    public bool UpdateExistingNode { get; init; }
    public bool RequiresConfirmation { get; init; }
}
