/*
 * Runs an agent plan's steps through a state machine held in a mutable checkpoint.
 * CreateCheckpoint seeds the step states from a validated plan. GetNextBatch returns steps whose
 * dependencies have all completed. MarkStarted moves a step to Running and counts one tool call,
 * and ApplyResult records its outcome. Before each batch, failures spread to dependent steps as
 * Blocked, and CarryForwardCompletedSteps reuses unchanged completed work when one plan replaces
 * another.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dranonia.Core;

/// <summary>
/// Outcome of one scheduling pass; when IsTerminal is false, StopCode and Message are empty.
/// </summary>
public sealed record AgentPlanScheduleDecision(
    IReadOnlyList<AgentPlanStep> Ready,
    IReadOnlyList<AgentPlanStep> WaitingForInput,
    IReadOnlyList<AgentPlanStep> WaitingForApproval,
    bool IsTerminal,
    string StopCode = "",
    string Message = "");

public static class AgentPlanScheduler
{
    public static AgentPlanExecutionCheckpoint CreateCheckpoint(
        AgentExecutionPlan plan,
        Guid requestId,
        DateTimeOffset? startedAt = null)
    {
        // Validation happens only here. GetNextBatch later indexes StepStates by dependency id, so
        // every id must already resolve to a plan step.
        if (!AgentExecutionPlanContract.Validate(plan).IsValid)
        {
            throw new ArgumentException("Cannot schedule an invalid Agent execution plan.", nameof(plan));
        }

        return new AgentPlanExecutionCheckpoint
        {
            RequestId = requestId,
            StartedAt = startedAt ?? DateTimeOffset.UtcNow,
            StepStates = plan.Steps.ToDictionary(
                step => step.Id,
                step => step.MissingInputs.Count > 0
                    ? AgentPlanStepState.WaitingForInput
                    : AgentPlanStepState.Pending,
                StringComparer.Ordinal),
        };
    }

    public static AgentPlanScheduleDecision GetNextBatch(
        AgentExecutionPlan plan,
        AgentPlanExecutionCheckpoint checkpoint,
        bool creditApprovalGranted = false,
        DateTimeOffset? now = null)
    {
        EnsureMatches(plan, checkpoint);
        // Runs before the finished check so that steps stranded behind a failure turn Blocked and
        // the plan can end instead of waiting forever.
        PropagateBlockedDependencies(plan, checkpoint);
        // This check comes before both budget checks, so a fully finished plan reports completion
        // even when a budget is spent.
        if (checkpoint.StepStates.Values.All(state => state is
            AgentPlanStepState.Completed or AgentPlanStepState.Failed or AgentPlanStepState.Blocked))
        {
            var anyFailed = checkpoint.StepStates.Values.Any(state =>
                state is AgentPlanStepState.Failed or AgentPlanStepState.Blocked);
            return new AgentPlanScheduleDecision(
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                true,
                anyFailed ? "completed_with_failures" : "completed",
                anyFailed ? "计划已结束，部分步骤失败或被阻塞。" : "计划已完成。");
        }

        // Example: with MaxDurationSeconds 300 and a start at 10:00:00, a call at 10:05:01 stops
        // the plan, while one at exactly 10:05:00 does not, because the comparison is strict.
        if ((now ?? DateTimeOffset.UtcNow) - checkpoint.StartedAt > TimeSpan.FromSeconds(plan.MaxDurationSeconds))
        {
            return new AgentPlanScheduleDecision(
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                true,
                "duration_budget_exhausted",
                "Agent 执行已达到计划时限。");
        }

        // ToolCallsUsed grows only through MarkStarted, or through the carry-forward max.
        if (checkpoint.ToolCallsUsed >= plan.MaxToolCalls)
        {
            return new AgentPlanScheduleDecision(
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                Array.Empty<AgentPlanStep>(),
                true,
                "tool_budget_exhausted",
                "Agent 执行已达到工具调用上限。");
        }

        // Steps already WaitingForApproval are offered again on each call, so a later call that
        // grants approval lets them run.
        var ready = plan.Steps
            .Where(step =>
                checkpoint.StepStates[step.Id] is AgentPlanStepState.Pending or AgentPlanStepState.WaitingForApproval
                && step.DependsOn.All(id => checkpoint.StepStates[id] == AgentPlanStepState.Completed))
            .ToArray();
        // Without approval, credit-consuming steps are withheld and marked in the checkpoint, so
        // this call mutates state as well as reading it.
        var approvalPending = ready
            .Where(step => step.Risk == NodeAutomationRisk.CreditConsuming && !creditApprovalGranted)
            .ToArray();
        foreach (var step in approvalPending)
        {
            checkpoint.StepStates[step.Id] = AgentPlanStepState.WaitingForApproval;
        }

        // Example: MaxToolCalls 5, used 3, and four runnable steps give the first two in plan
        // order. The earlier return guarantees at least 1 here.
        var remainingBudget = Math.Max(0, plan.MaxToolCalls - checkpoint.ToolCallsUsed);
        var runnableReady = ready
            .Except(approvalPending)
            .Take(remainingBudget)
            .ToArray();
        // If the only unfinished steps wait for input, the decision has an empty Ready list and is
        // not terminal.
        var waitingForInput = plan.Steps
            .Where(step => checkpoint.StepStates[step.Id] == AgentPlanStepState.WaitingForInput)
            .ToArray();
        var terminal = runnableReady.Length == 0
            && approvalPending.Length == 0
            && checkpoint.StepStates.Values.All(state => state is
                AgentPlanStepState.Completed or AgentPlanStepState.Failed or AgentPlanStepState.Blocked);
        var failed = checkpoint.StepStates.Values.Any(state =>
            state is AgentPlanStepState.Failed or AgentPlanStepState.Blocked);
        return new AgentPlanScheduleDecision(
            runnableReady,
            waitingForInput,
            approvalPending,
            terminal,
            terminal ? failed ? "completed_with_failures" : "completed" : string.Empty,
            terminal ? failed ? "计划已结束，部分步骤失败或被阻塞。" : "计划已完成。" : string.Empty);
    }

    public static string MarkStarted(
        AgentPlanStep step,
        AgentPlanExecutionCheckpoint checkpoint)
    {
        // WaitingForApproval is accepted so that a credit step returned as Ready after approval
        // can start directly.
        if (!checkpoint.StepStates.TryGetValue(step.Id, out var state)
            || state is not (AgentPlanStepState.Pending or AgentPlanStepState.WaitingForApproval))
        {
            throw new InvalidOperationException($"Step {step.Id} is not ready to start.");
        }

        checkpoint.StepStates[step.Id] = AgentPlanStepState.Running;
        // A start costs one tool call whether the result later succeeds or fails.
        checkpoint.ToolCallsUsed++;
        // The key depends only on the request, step id, tool and arguments, so starting the same
        // step again in the same request yields the same key.
        return CreateIdempotencyKey(checkpoint.RequestId, step);
    }

    public static void ApplyResult(
        AgentPlanStep step,
        AgentPlanExecutionCheckpoint checkpoint,
        AgentToolResultEnvelope result)
    {
        if (!checkpoint.StepStates.TryGetValue(step.Id, out var state)
            || state != AgentPlanStepState.Running)
        {
            throw new InvalidOperationException($"Step {step.Id} is not running.");
        }

        // Failed results are stored too, and the Failed state makes the next GetNextBatch block
        // every dependent step.
        checkpoint.Results[step.Id] = result;
        checkpoint.StepStates[step.Id] = result.Success
            ? AgentPlanStepState.Completed
            : AgentPlanStepState.Failed;
    }

    public static void CarryForwardCompletedSteps(
        AgentExecutionPlan previousPlan,
        AgentPlanExecutionCheckpoint previousCheckpoint,
        AgentExecutionPlan nextPlan,
        AgentPlanExecutionCheckpoint nextCheckpoint)
    {
        // ToDictionary throws if the previous plan repeats a step id.
        var previousSteps = previousPlan.Steps.ToDictionary(step => step.Id, StringComparer.Ordinal);
        foreach (var step in nextPlan.Steps)
        {
            // A step is reused only if its id existed before, it was Completed, and its tool,
            // risk, dependency list and raw argument JSON are unchanged.
            if (!previousSteps.TryGetValue(step.Id, out var previous)
                || previousCheckpoint.StepStates.GetValueOrDefault(step.Id) != AgentPlanStepState.Completed
                || !Equivalent(previous, step))
            {
                continue;
            }

            nextCheckpoint.StepStates[step.Id] = AgentPlanStepState.Completed;
            if (previousCheckpoint.Results.TryGetValue(step.Id, out var result))
            {
                nextCheckpoint.Results[step.Id] = result;
            }
        }

        // Taking the larger count keeps spent tool calls from resetting to zero when the plan is
        // replaced.
        nextCheckpoint.ToolCallsUsed = Math.Max(nextCheckpoint.ToolCallsUsed, previousCheckpoint.ToolCallsUsed);
    }

    public static string CreateIdempotencyKey(Guid requestId, AgentPlanStep step)
    {
        // An undefined JsonElement is treated as "{}" so it matches an empty object. Any change in
        // the raw text, even whitespace, produces a different key.
        var arguments = step.Arguments.ValueKind == JsonValueKind.Undefined ? "{}" : step.Arguments.GetRawText();
        var value = $"agent-plan-v1|{requestId:N}|{step.Id}|{step.Tool}|{arguments}";
        // The SHA-256 hex string has 64 characters. Only the first 32 are kept, which is 128 bits,
        // and they are prefixed with "agent:".
        return $"agent:{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..32]}";
    }

    private static void PropagateBlockedDependencies(
        AgentExecutionPlan plan,
        AgentPlanExecutionCheckpoint checkpoint)
    {
        // Loops until a pass changes nothing, so blocking travels down chains. For example, if A
        // fails, B depends on A and C depends on B, then C is blocked in a later pass when it is
        // listed before B.
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var step in plan.Steps.Where(step =>
                checkpoint.StepStates[step.Id] is AgentPlanStepState.Pending or AgentPlanStepState.WaitingForInput or AgentPlanStepState.WaitingForApproval))
            {
                if (!step.DependsOn.Any(id => checkpoint.StepStates[id] is AgentPlanStepState.Failed or AgentPlanStepState.Blocked))
                {
                    continue;
                }

                checkpoint.StepStates[step.Id] = AgentPlanStepState.Blocked;
                // Blocked steps get a failed result, so consumers reading Results see why the step
                // never ran.
                checkpoint.Results[step.Id] = new AgentToolResultEnvelope(
                    false,
                    "dependency_failed",
                    "依赖步骤失败，本步骤未执行。",
                    "{}",
                    null,
                    true);
                changed = true;
            }
        }
    }

    private static void EnsureMatches(AgentExecutionPlan plan, AgentPlanExecutionCheckpoint checkpoint)
    {
        // SetEquals ignores duplicates and order. A checkpoint built for a plan with different
        // step ids throws here.
        var planSteps = plan.Steps.Select(step => step.Id).ToHashSet(StringComparer.Ordinal);
        if (!planSteps.SetEquals(checkpoint.StepStates.Keys))
        {
            throw new InvalidOperationException("Plan and execution checkpoint steps do not match.");
        }
    }

    private static bool Equivalent(AgentPlanStep left, AgentPlanStep right)
    {
        // Arguments are normalized the same way as in CreateIdempotencyKey. Dependencies are
        // compared in order, so reordering them counts as a change.
        return string.Equals(left.Tool, right.Tool, StringComparison.Ordinal)
            && left.Risk == right.Risk
            && left.DependsOn.SequenceEqual(right.DependsOn, StringComparer.Ordinal)
            && string.Equals(
                left.Arguments.ValueKind == JsonValueKind.Undefined ? "{}" : left.Arguments.GetRawText(),
                right.Arguments.ValueKind == JsonValueKind.Undefined ? "{}" : right.Arguments.GetRawText(),
                StringComparison.Ordinal);
    }
}
