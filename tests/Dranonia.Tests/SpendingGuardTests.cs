/*
 * Tests the spending guards around generation: summarising generation nodes into estimated calls,
 * checking those calls against per-run and daily limits, deciding which risk levels need explicit
 * approval, mapping failure messages to recovery advice, and reading checkpoint versions to decide
 * whether a run may resume.
 */
namespace Dranonia.Tests;

public sealed class SpendingGuardTests
{
    [Fact]
    public void GenerationRunIsSummarisedAndBudgeted()
    {
        // The blank imageModel is ignored, so seedreamModel names the model. The prompt node is
        // not a generation node and is not counted.
        var nodes = new[]
        {
            new CanvasNode { Type = "imageGen", Data = { ["imageModel"] = " ", ["seedreamModel"] = "seedream5" } },
            new CanvasNode { Type = "imageGen", Data = { ["seedreamModel"] = "seedream5", ["provider"] = "starhub" } },
            new CanvasNode { Type = "videoGen" },
            new CanvasNode { Type = "prompt" }
        };

        var summary = AgentGenerationApprovalSummary.Build(nodes);
        var settings = new AgentSafetySettings { DailyGenerationTaskLimit = 20 };

        // Three generation nodes at one call each give 3 estimated calls.
        Assert.Equal((3, 3), (summary.NodeCount, summary.EstimatedCalls));
        // Each line reads "kind · provider / model：count 次". A missing provider or model shows as
        // 未指定.
        Assert.Equal("- 图片 · starhub / seedream5：1 次\n- 图片 · 未指定 / seedream5：1 次\n- 视频 · 未指定 / 未指定：1 次", summary.DescribeGroups());
        // 17 already approved plus 3 requested reaches exactly the limit of 20 and is allowed. At
        // 18 the total would be 21, so the run is refused.
        Assert.True(AgentGenerationBudgetPolicy.Evaluate(settings, summary.EstimatedCalls, 17).Allowed);
        Assert.Equal("daily_limit_exceeded", AgentGenerationBudgetPolicy.Evaluate(settings, summary.EstimatedCalls, 18).Code);
        // An empty node list still describes one placeholder line.
        Assert.Equal("- 未识别到生成模型", AgentGenerationApprovalSummary.Build([]).DescribeGroups());
    }

    /// <summary>
    /// Per run: 0 requested gives no_generation_tasks, and 25 against 24 or 2 against 0 exceeds the
    /// limit. Daily: with a limit of 0 or -5, even 9999 approved today does not block the run.
    /// </summary>
    [Theory]
    [InlineData(24, 0, 0, 0, "no_generation_tasks")]
    [InlineData(24, 0, 25, 0, "per_run_limit_exceeded")]
    [InlineData(0, 0, 2, 0, "per_run_limit_exceeded")]
    [InlineData(500, 0, 200, 9999, "budget_available")]
    [InlineData(24, -5, 24, 9999, "budget_available")]
    public void BudgetLimitsAreNormalisedFirst(int perRun, int daily, int requested, int approvedToday, string code)
        => Assert.Equal(code, AgentGenerationBudgetPolicy.Evaluate(
            new AgentSafetySettings { MaxGenerationTasksPerRun = perRun, DailyGenerationTaskLimit = daily }, requested, approvedToday).Code);

    [Fact]
    public void CreditRiskNeedsExplicitApproval()
    {
        // Every risk level may auto-execute. Only credit-consuming steps additionally require
        // explicit approval.
        Assert.True(AgentSafetyPolicy.CanAutoExecute(NodeAutomationRisk.ReadOnly));
        Assert.True(AgentSafetyPolicy.CanAutoExecute(NodeAutomationRisk.CanvasMutation));
        Assert.True(AgentSafetyPolicy.CanAutoExecute(NodeAutomationRisk.CreditConsuming));
        Assert.True(AgentSafetyPolicy.RequiresExplicitApproval(NodeAutomationRisk.CreditConsuming));
        Assert.False(AgentSafetyPolicy.RequiresExplicitApproval(NodeAutomationRisk.CanvasMutation));
    }

    /// <summary>
    /// A message naming both a timeout and 429 is classed as ambiguous, not quota. A download
    /// failure counts as artifact_delivery only when a task id is present. A null error with a task
    /// id points to inspecting the original task.
    /// </summary>
    [Theory]
    [InlineData("Request timed out, 429 quota", null, "ambiguous_submission", "reconcile_original_task")]
    [InlineData("HTTP 401 invalid token", null, "authentication", "fix_channel")]
    [InlineData("余额不足", "t1", "quota_or_capacity", "check_quota_or_capacity")]
    [InlineData("上游节点失败", null, "dependency", "resolve_upstream")]
    [InlineData("结果下载失败", "t1", "artifact_delivery", "recover_original_result")]
    [InlineData("结果下载失败", null, "unknown", "inspect_failure")]
    [InlineData("参数不支持", null, "parameters", "correct_parameters")]
    [InlineData(null, "t1", "unknown", "inspect_original_task")]
    public void FailuresMapToARecoveryPath(string? error, string? taskId, string category, string nextAction)
    {
        // The null-forgiving operator lets the null row reach Classify unchanged.
        var advice = AgentRecoveryDiagnostics.Classify(error!, taskId);

        // No category allows an automatic retry.
        Assert.Equal((category, nextAction, false), (advice.Category, advice.NextAction, advice.AutomaticRetry));
    }

    /// <summary>
    /// A blank string or a missing version reads as 0 and resumes. Version 1 resumes, and "Version"
    /// is matched regardless of case but 2 is refused. A string version, a non-object or malformed
    /// JSON reads as -1.
    /// </summary>
    [Theory]
    [InlineData(" ", 0, true)]
    [InlineData("{\"step\":1}", 0, true)]
    [InlineData("{\"version\":1}", 1, true)]
    [InlineData("{\"Version\":2}", 2, false)]
    [InlineData("{\"version\":\"1\"}", -1, false)]
    [InlineData("[1]", -1, false)]
    [InlineData("{broken", -1, false)]
    public void OnlyKnownCheckpointVersionsResume(string json, int version, bool canResume)
        => Assert.Equal((version, canResume), (AgentCheckpointCompatibility.ReadVersion(json), AgentCheckpointCompatibility.CanResume(json)));
}
