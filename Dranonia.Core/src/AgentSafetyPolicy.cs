/*
 * Decides which node automation risks the agent may run and whether local generation budgets allow
 * a run. The `ReadOnly`, `CanvasMutation` and `CreditConsuming` risks can auto-execute, but
 * `CreditConsuming` also needs explicit approval. `Evaluate` normalizes settings first and returns
 * the first failing check in order: empty run, per-run cap, then daily cap.
 */
namespace Dranonia.Core;

public static class AgentSafetyPolicy
{
    public static bool CanAutoExecute(NodeAutomationRisk risk)
        => risk is NodeAutomationRisk.ReadOnly or NodeAutomationRisk.CanvasMutation or NodeAutomationRisk.CreditConsuming;

    public static bool RequiresExplicitApproval(NodeAutomationRisk risk)
        => risk == NodeAutomationRisk.CreditConsuming;
}

/// <summary>Local spending and run-size guards; these never approve the action.</summary>
public sealed record AgentSafetySettings
{
    public int MaxGenerationTasksPerRun { get; init; } = 24;

    public int DailyGenerationTaskLimit { get; init; }

    /// <summary>
    /// Example: a per-run value of 0 becomes 1 and 500 becomes 200; a daily value of -5 becomes 0,
    /// which leaves the daily limit off.
    /// </summary>
    public AgentSafetySettings Normalize() => this with
    {
        MaxGenerationTasksPerRun = Math.Clamp(MaxGenerationTasksPerRun, 1, 200),
        DailyGenerationTaskLimit = Math.Clamp(DailyGenerationTaskLimit, 0, 2000)
    };
}

public sealed record AgentGenerationBudgetDecision(bool Allowed, string Code, string Message);

public static class AgentGenerationBudgetPolicy
{
    public static AgentGenerationBudgetDecision Evaluate(AgentSafetySettings settings,
        int requestedTasks, int approvedToday)
    {
        settings = settings.Normalize();
        if (requestedTasks < 1)
            return new(false, "no_generation_tasks", "本次没有可授权的生成任务。");
        if (requestedTasks > settings.MaxGenerationTasksPerRun)
            return new(false, "per_run_limit_exceeded",
                $"本次计划包含 {requestedTasks} 个生成任务，超过单次上限 {settings.MaxGenerationTasksPerRun} 个。请拆分后再执行。");
        // A daily limit of 0 skips this check. Example: with limit 10 and 8 approved today, 3
        // requested gives 11 and is refused, while 2 reaches exactly 10 and passes.
        if (settings.DailyGenerationTaskLimit > 0 &&
            approvedToday + requestedTasks > settings.DailyGenerationTaskLimit)
            return new(false, "daily_limit_exceeded",
                $"今天已批准 {approvedToday} 次，本次还需 {requestedTasks} 次，将超过每日上限 {settings.DailyGenerationTaskLimit} 次。");
        // The success message depends on whether a daily limit is active.
        return new(true, "budget_available",
            settings.DailyGenerationTaskLimit > 0
                ? $"今日已批准 {approvedToday}/{settings.DailyGenerationTaskLimit} 次。"
                : "每日生成上限未启用。");
    }
}
