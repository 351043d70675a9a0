using System.Text.Json;

namespace Dranonia.Core;

/// <summary>
/// Recovery advice for a durable operation error. Authentication, quota, validation,
/// dependency and delivery failures require different recovery paths.
/// </summary>
public sealed record AgentRecoveryAdvice(string Category, string NextAction, string Message, bool AutomaticRetry = false);

/// <summary>
/// Maps provider and local failure text to the least surprising recovery path.
/// A timeout after submission is treated as an ambiguous remote state and never
/// as permission to submit a second media job.
/// </summary>
public static class AgentRecoveryDiagnostics
{
    /// <summary>
    /// Substring matching on lowercased text; the first matching rule wins. AutomaticRetry is never
    /// set.
    /// </summary>
    public static AgentRecoveryAdvice Classify(string error, string? taskId = null)
    {
        // A null error matches nothing and yields unknown.
        var text = (error ?? "").ToLowerInvariant();
        // Checked first so timeout text that also mentions quota or 429 stays ambiguous.
        if (new[] { "timeout", "timed out", "超时", "504", "econnreset", "connection reset" }.Any(text.Contains))
            return new("ambiguous_submission", "reconcile_original_task", "先查询原提交或任务状态；超时不证明提交失败，不自动重新生成。");
        if (new[] { "401", "invalid token", "api key", "未登录", "认证", "authentication" }.Any(text.Contains))
            return new("authentication", "fix_channel", "先修复登录或渠道 Key，再处理未提交步骤。");
        if (new[] { "quota", "余额", "额度不足", "insufficient", "429" }.Any(text.Contains))
            return new("quota_or_capacity", "check_quota_or_capacity", "检查额度或限流状态，并保留原任务编号。");
        if (new[] { "上游", "dependency", "依赖" }.Any(text.Contains))
            return new("dependency", "resolve_upstream", "先处理失败或缺少产物的上游节点。");
        // Delivery recovery needs the original task id; without one, download text falls through
        // to the later checks.
        if (new[] { "下载", "download", "落地", "绑定结果" }.Any(text.Contains) && !string.IsNullOrWhiteSpace(taskId))
            return new("artifact_delivery", "recover_original_result", "查询原任务产物并补下载或绑定，不重新生成。");
        if (new[] { "参数", "不支持", "invalid_request", "validation" }.Any(text.Contains))
            return new("parameters", "correct_parameters", "修正具体参数后重新预检。");
        return new("unknown", string.IsNullOrWhiteSpace(taskId) ? "inspect_failure" : "inspect_original_task", "保留执行记录，检查失败原因和原任务状态后决定下一步。");
    }
}

/// <summary>
/// Guards checkpoint resume. Newer and unreadable snapshot versions are
/// rejected so resume can never guess at a different failure-spend matrix.
/// </summary>
public static class AgentCheckpointCompatibility
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// Blank input or no version field gives 0; bad JSON, a non-object root or a non-integer
    /// version gives -1.
    /// </summary>
    public static int ReadVersion(string checkpointJson)
    {
        if (string.IsNullOrWhiteSpace(checkpointJson)) return 0;
        try
        {
            using var document = JsonDocument.Parse(checkpointJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return -1;
            if (!document.RootElement.TryGetProperty("Version", out var value) &&
                !document.RootElement.TryGetProperty("version", out value)) return 0;
            return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var version) ? version : -1;
        }
        catch (JsonException) { return -1; }
    }

    /// <summary>
    /// Accepts versions 0 through CurrentVersion; 0 covers checkpoints saved without a version.
    /// </summary>
    public static bool CanResume(string checkpointJson) => ReadVersion(checkpointJson) is >= 0 and <= CurrentVersion;
}
