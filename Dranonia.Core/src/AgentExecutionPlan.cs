namespace Dranonia.Core;

/// <summary>
/// One model-produced canvas execution plan. The defaults are the version and budgets that
/// BuildSchemaInstruction shows the model, so a plan built in code validates without setting them.
/// </summary>
public sealed class AgentExecutionPlan
{
    public int Version { get; init; } = AgentExecutionPlanContract.CurrentVersion;
    public string Goal { get; init; } = string.Empty;
    public string NextAction { get; init; } = string.Empty;
    public AgentPlanStatus Status { get; init; } = AgentPlanStatus.Ready;
    public List<string> MissingInputs { get; init; } = [];
    public List<AgentPlanStep> Steps { get; init; } = [];
    public int MaxToolCalls { get; init; } = 24;
    public int MaxDurationSeconds { get; init; } = 1800;
}

/// <summary>
/// One tool call of a plan; Arguments stays the raw JSON the model wrote.
/// </summary>
public sealed class AgentPlanStep
{
    public string Id { get; init; } = string.Empty;
    public string Tool { get; init; } = string.Empty;
    public System.Text.Json.JsonElement Arguments { get; init; }
    public List<string> DependsOn { get; init; } = [];
    public NodeAutomationRisk Risk { get; init; } = NodeAutomationRisk.ReadOnly;
    public string ExpectedOutput { get; init; } = string.Empty;
    public List<string> MissingInputs { get; init; } = [];
}

public enum AgentPlanStatus
{
    Ready,
    NeedsInput,
    RequiresApproval,
    Completed
}

public enum AgentPlanStepState
{
    Pending,
    WaitingForInput,
    WaitingForApproval,
    Running,
    Completed,
    Failed,
    Blocked
}

/// <summary>
/// Plan is null when the reply held no parseable plan; RawJson is the extracted object text.
/// </summary>
public sealed record AgentPlanParseResult(
    AgentExecutionPlan? Plan,
    AgentPlanValidationResult Validation,
    string RawJson);

public sealed record AgentPlanValidationResult(
    bool IsValid,
    IReadOnlyList<AgentPlanValidationIssue> Issues);

public sealed record AgentPlanValidationIssue(
    string Code,
    string Message,
    string? StepId = null);
