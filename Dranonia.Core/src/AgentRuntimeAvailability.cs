/*
 * Holds runtime availability data (credentials, local models, known models, per-node capabilities)
 * and a preflight report whose readiness, status and summary text are all derived from its issue
 * list.
 */
namespace Dranonia.Core;

public sealed record AgentRuntimeNodeCapabilities(
    string Mode,
    IReadOnlySet<string>? Modes = null,
    int? MinimumDuration = null,
    int? MaximumDuration = null,
    IReadOnlySet<string>? Ratios = null,
    IReadOnlySet<string>? Resolutions = null,
    bool? SupportsReference = null,
    bool ImplicitModel = false,
    bool? LocalModelReady = null);

public sealed record AgentRuntimeAvailability(
    IReadOnlyDictionary<string, bool?> Credentials,
    IReadOnlyDictionary<string, bool?> LocalModels,
    IReadOnlyDictionary<string, IReadOnlySet<string>> KnownModels,
    DateTimeOffset CheckedAt,
    IReadOnlyDictionary<Guid, AgentRuntimeNodeCapabilities>? NodeCapabilities = null);

public sealed record AgentRuntimePreflightReport(
    Guid CanvasId,
    string Revision,
    DateTimeOffset CheckedAt,
    IReadOnlyList<AgentReadinessIssue> Issues)
{
    /// <summary>
    /// True on an empty list, since All holds for empty sequences; only blocking issues make it
    /// false.
    /// </summary>
    public bool IsReady => Issues.All(issue => !issue.Blocking);

    /// <summary>
    /// Example: one non-blocking issue gives ready_with_warnings; any blocking issue gives blocked.
    /// </summary>
    public string Status => IsReady
        ? (Issues.Count > 0 ? "ready_with_warnings" : "ready")
        : "blocked";

    /// <summary>
    /// Joins the messages of at most the first eight issues with a full-width semicolon; no issues
    /// yields a fixed message.
    /// </summary>
    public string Describe()
        => Issues.Count == 0
            ? "模型、引用与运行前置条件检查通过。"
            : string.Join("；", Issues.Take(8).Select(issue => issue.Message));
}

/// <summary>
/// One preflight finding. Positional record, so equal findings collapse under Distinct.
/// </summary>
public sealed record AgentReadinessIssue(
    Guid? NodeId,
    string Field,
    string Code,
    string Message,
    bool Blocking);
