namespace Dranonia.Tests;

public sealed class PlanSchedulerTests
{
    [Fact]
    public void ModelPlanWithEveryFieldIsScheduledToCompletion()
    {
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
        while (!(decision = AgentPlanScheduler.GetNextBatch(plan, checkpoint)).IsTerminal)
        {
            foreach (var step in decision.Ready)
            {
                AgentPlanScheduler.MarkStarted(step, checkpoint);
                AgentPlanScheduler.ApplyResult(step, checkpoint, new AgentToolResultEnvelope(true, "ok", "完成"));
                order.Add(step.Id);
            }
        }

        Assert.Equal(["read", "write"], order);
        Assert.Equal("completed", decision.StopCode);
        Assert.Equal(2, checkpoint.ToolCallsUsed);
    }
}
