/*
 * Tests AgentPlanScheduler, which runs a plan in batches against an AgentPlanExecutionCheckpoint
 * that holds per-step states, results, a tool-call count and a start time. A caller creates the
 * checkpoint, asks GetNextBatch for ready steps, and calls MarkStarted then ApplyResult on each,
 * repeating until the decision is terminal. Credit-consuming steps wait for approval, steps with
 * missing inputs wait for input, and failures block their dependents.
 */
using System.Text.Json;

namespace Dranonia.Tests;

public sealed class PlanSchedulerTests
{
    /// <summary>
    /// The tool is chosen from the risk so that the step matches that tool's level. dependsOn is a
    /// params array, so ids follow the named arguments.
    /// </summary>
    private static AgentPlanStep Step(string id, NodeAutomationRisk risk = NodeAutomationRisk.ReadOnly, string arguments = "{}", params string[] dependsOn) => new()
    {
        Id = id,
        Tool = risk switch { NodeAutomationRisk.CreditConsuming => "canvas.execute_workflow", NodeAutomationRisk.CanvasMutation => "canvas.update_node", _ => "canvas.inspect" },
        Risk = risk,
        Arguments = JsonSerializer.Deserialize<JsonElement>(arguments),
        DependsOn = [.. dependsOn]
    };

    private static void Run(AgentPlanStep step, AgentPlanExecutionCheckpoint checkpoint, bool success = true)
    {
        // MarkStarted must precede ApplyResult, because applying a result to an unstarted step
        // throws.
        AgentPlanScheduler.MarkStarted(step, checkpoint);
        AgentPlanScheduler.ApplyResult(step, checkpoint, new AgentToolResultEnvelope(success, success ? "ok" : "failed", "结果"));
    }

    [Fact]
    public void ModelPlanWithEveryFieldIsScheduledToCompletion()
    {
        // A full reply with prose before the JSON. write depends on read, so the two run in
        // separate batches.
        var parsed = AgentExecutionPlanContract.ParseAndValidate("""
            计划如下：
            {"version":1,"goal":"检查并补充画布","nextAction":"查看新节点","status":"ready","missingInputs":[],
             "steps":[
               {"id":"read","tool":"canvas.inspect","arguments":{"mode":"summary"},"dependsOn":[],"risk":"readOnly","expectedOutput":"画布概况","missingInputs":[]},
               {"id":"write","tool":"canvas.apply_workflow","arguments":{"nodes":[]},"dependsOn":["read"],"risk":"canvasMutation","expectedOutput":"新节点","missingInputs":[]}],
             "maxToolCalls":5,"maxDurationSeconds":600}
            """);

        Assert.True(parsed.Validation.IsValid);
        var plan = parsed.Plan!;
        Assert.Equal(("检查并补充画布", "查看新节点", AgentPlanStatus.Ready, 5, 600), (plan.Goal, plan.NextAction, plan.Status, plan.MaxToolCalls, plan.MaxDurationSeconds));
        Assert.Equal(["read"], plan.Steps[1].DependsOn);
        Assert.Equal((NodeAutomationRisk.CanvasMutation, "新节点"), (plan.Steps[1].Risk, plan.Steps[1].ExpectedOutput));

        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid());
        var order = new List<string>();
        AgentPlanScheduleDecision decision;
        // This loop drives the plan: each batch's ready steps are started and completed before the
        // next batch is requested, until a terminal decision arrives.
        while (!(decision = AgentPlanScheduler.GetNextBatch(plan, checkpoint)).IsTerminal)
        {
            foreach (var step in decision.Ready)
            {
                AgentPlanScheduler.MarkStarted(step, checkpoint);
                AgentPlanScheduler.ApplyResult(step, checkpoint, new AgentToolResultEnvelope(true, "ok", "完成"));
                order.Add(step.Id);
            }
        }

        // Each completed step counted one tool call, and once every step is done the plan stops
        // with "completed".
        Assert.Equal(["read", "write"], order);
        Assert.Equal("completed", decision.StopCode);
        Assert.Equal(2, checkpoint.ToolCallsUsed);
    }

    [Fact]
    public void CreditStepsWaitForApproval()
    {
        var validate = Step("validate");
        var execute = Step("execute", NodeAutomationRisk.CreditConsuming, dependsOn: "validate");
        var plan = new AgentExecutionPlan { Goal = "生成", Steps = [validate, execute] };
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid());
        Run(validate, checkpoint);

        // With validate done, execute is ready by dependency but consumes credit, so it is held.
        // The batch has no ready steps, is not terminal, and sets execute's state to
        // WaitingForApproval.
        var held = AgentPlanScheduler.GetNextBatch(plan, checkpoint);
        Assert.Equal((0, false), (held.Ready.Count, held.IsTerminal));
        Assert.Same(execute, Assert.Single(held.WaitingForApproval));
        Assert.Equal(AgentPlanStepState.WaitingForApproval, checkpoint.StepStates["execute"]);

        // Passing creditApprovalGranted releases the held step in the next batch.
        Assert.Same(execute, Assert.Single(AgentPlanScheduler.GetNextBatch(plan, checkpoint, creditApprovalGranted: true).Ready));
        Run(execute, checkpoint);
        Assert.Equal("completed", AgentPlanScheduler.GetNextBatch(plan, checkpoint).StopCode);
    }

    [Fact]
    public void FailureBlocksEveryDependentButNotOthers()
    {
        // The steps are listed out of dependency order: c depends on b, which depends on a. When a
        // fails, b gets a dependency_failed result and c becomes Blocked, while the independent d
        // stays ready.
        var plan = new AgentExecutionPlan { Goal = "g", Steps = [Step("a"), Step("c", dependsOn: "b"), Step("b", dependsOn: "a"), Step("d")] };
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid());
        Run(plan.Steps[0], checkpoint, success: false);

        var next = AgentPlanScheduler.GetNextBatch(plan, checkpoint);
        Assert.Equal("d", Assert.Single(next.Ready).Id);
        Assert.Equal(AgentPlanStepState.Blocked, checkpoint.StepStates["c"]);
        Assert.Equal("dependency_failed", checkpoint.Results["b"].Code);

        Run(next.Ready[0], checkpoint);
        // Once d is done nothing else can run, so the plan ends as completed_with_failures instead
        // of waiting.
        var end = AgentPlanScheduler.GetNextBatch(plan, checkpoint);
        Assert.Equal((true, "completed_with_failures"), (end.IsTerminal, end.StopCode));
    }

    [Fact]
    public void BudgetsStopThePlan()
    {
        // The plan has a budget of 2 calls and 10 seconds for three independent steps.
        var plan = new AgentExecutionPlan { Goal = "g", MaxToolCalls = 2, MaxDurationSeconds = 10, Steps = [Step("a"), Step("b"), Step("c")] };
        var start = DateTimeOffset.UtcNow;
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid(), start);

        // At 11 seconds the duration budget is exhausted, but at exactly 10 it is not, and that
        // batch is cut to two steps by the call budget. After both steps run, the call budget
        // stops the plan even with now set to the start time.
        Assert.Equal("duration_budget_exhausted", AgentPlanScheduler.GetNextBatch(plan, checkpoint, now: start.AddSeconds(11)).StopCode);
        var batch = AgentPlanScheduler.GetNextBatch(plan, checkpoint, now: start.AddSeconds(10));
        Assert.Equal(["a", "b"], batch.Ready.Select(step => step.Id));
        foreach (var step in batch.Ready) Run(step, checkpoint);
        Assert.Equal("tool_budget_exhausted", AgentPlanScheduler.GetNextBatch(plan, checkpoint, now: start).StopCode);
    }

    [Fact]
    public void StepWaitingForInputKeepsThePlanOpen()
    {
        // b lists a missing input. After a is done, b is reported as waiting for input and the
        // plan stays open instead of finishing.
        var plan = new AgentExecutionPlan { Goal = "g", Steps = [Step("a"), new AgentPlanStep { Id = "b", Tool = "canvas.inspect", Arguments = JsonSerializer.Deserialize<JsonElement>("{}"), MissingInputs = ["时长"] }] };
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid());
        Run(plan.Steps[0], checkpoint);

        var decision = AgentPlanScheduler.GetNextBatch(plan, checkpoint);
        Assert.Equal(("b", false), (Assert.Single(decision.WaitingForInput).Id, decision.IsTerminal));
    }

    [Fact]
    public void RevisedPlanKeepsOnlyUnchangedCompletedSteps()
    {
        // b's arguments in the next plan differ only by a space in the JSON text, and b counts as
        // changed and stays Pending. ToolCallsUsed takes the previous total of 2 rather than
        // counting only the one carried step.
        var previous = new AgentExecutionPlan { Goal = "g", Steps = [Step("a"), Step("b", arguments: "{\"mode\":\"summary\"}")] };
        var previousCheckpoint = AgentPlanScheduler.CreateCheckpoint(previous, Guid.NewGuid());
        Run(previous.Steps[0], previousCheckpoint);
        Run(previous.Steps[1], previousCheckpoint);
        var next = new AgentExecutionPlan { Goal = "g", Steps = [Step("a"), Step("b", arguments: "{\"mode\": \"summary\"}"), Step("c")] };
        var nextCheckpoint = AgentPlanScheduler.CreateCheckpoint(next, Guid.NewGuid());

        AgentPlanScheduler.CarryForwardCompletedSteps(previous, previousCheckpoint, next, nextCheckpoint);

        Assert.Equal(AgentPlanStepState.Completed, nextCheckpoint.StepStates["a"]);
        Assert.Equal("ok", nextCheckpoint.Results["a"].Code);
        Assert.Equal(AgentPlanStepState.Pending, nextCheckpoint.StepStates["b"]);
        Assert.Equal(2, nextCheckpoint.ToolCallsUsed);
    }

    [Fact]
    public void IdempotencyKeyFollowsRequestStepAndArguments()
    {
        // A key is "agent:" followed by 32 lowercase hex digits. Empty-object arguments and unset
        // arguments give the same key, while changing the arguments or the request id gives a new
        // one.
        var request = Guid.NewGuid();
        var key = AgentPlanScheduler.CreateIdempotencyKey(request, Step("a"));

        Assert.Matches("^agent:[0-9a-f]{32}$", key);
        Assert.Equal(key, AgentPlanScheduler.CreateIdempotencyKey(request, new AgentPlanStep { Id = "a", Tool = "canvas.inspect" }));
        Assert.NotEqual(key, AgentPlanScheduler.CreateIdempotencyKey(request, Step("a", arguments: "{\"mode\":\"summary\"}")));
        Assert.NotEqual(key, AgentPlanScheduler.CreateIdempotencyKey(Guid.NewGuid(), Step("a")));
    }

    [Fact]
    public void MisuseIsRefused()
    {
        var plan = new AgentExecutionPlan { Goal = "g", Steps = [Step("a")] };
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, Guid.NewGuid());

        // A plan with no steps cannot get a checkpoint. A checkpoint rejects a plan whose step ids
        // it does not hold, as well as a second MarkStarted on the same step.
        Assert.Throws<ArgumentException>(() => AgentPlanScheduler.CreateCheckpoint(new AgentExecutionPlan(), Guid.NewGuid()));
        Assert.Throws<InvalidOperationException>(() => AgentPlanScheduler.ApplyResult(plan.Steps[0], checkpoint, new AgentToolResultEnvelope(true, "ok", "")));
        AgentPlanScheduler.MarkStarted(plan.Steps[0], checkpoint);
        Assert.Throws<InvalidOperationException>(() => AgentPlanScheduler.MarkStarted(plan.Steps[0], checkpoint));
        Assert.Throws<InvalidOperationException>(() => AgentPlanScheduler.GetNextBatch(new AgentExecutionPlan { Goal = "g", Steps = [Step("z")] }, checkpoint));
    }
}
