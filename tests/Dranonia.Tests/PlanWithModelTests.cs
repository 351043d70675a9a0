using System.Text.Json;

namespace Dranonia.Tests;

public sealed class PlanWithModelTests
{
    private const string FilmLibrary = """
        {"library":{"items":[{"contentKind":"skill","skillId":"film","title":"短片",
          "skillWorkflow":{"skillId":"film","stages":[
            {"id":"script","outputNodeTypes":["script"]},
            {"id":"shots","outputNodeTypes":["storyboard","prompt"]}]}}]}}
        """;

    private static string Plan(params string[] types) => JsonSerializer.Serialize(new
    {
        version = 1,
        goal = "创建短片节点",
        status = "ready",
        steps = new[]
        {
            new
            {
                id = "step-1",
                tool = "canvas.apply_workflow",
                risk = "canvasMutation",
                arguments = new { nodes = types.Select((type, index) => new { @ref = "n" + index, type, title = type }) }
            }
        }
    });

    private static async Task<(AgentPlanningResult Result, int Calls)> PlanWithFilmSkill(string reply)
    {
        using var cache = new TempFile(FilmLibrary);
        var calls = 0;
        var planner = new AgentExecutionPlanner(
            (_, _) => { calls++; return Task.FromResult(reply); },
            new CachedCreativeLibrarySkillResolver(cache.Path));
        var request = new AgentRequestEnvelope { Text = "创建节点", Skills = [new AgentSkillReference("film", "短片")] };
        var result = await planner.PlanAsync(request, new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument()));
        return (result, calls);
    }

    [Fact]
    public async Task PlanInsideOneSkillStageIsAccepted()
    {
        var (result, calls) = await PlanWithFilmSkill(Plan("Storyboard", "prompt"));

        Assert.True(result.Validation.IsValid);
        Assert.False(result.UsedRepairAttempt);
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task PlanWritingTwoSkillStagesFailsAfterTheRepairRound()
    {
        var (result, calls) = await PlanWithFilmSkill(Plan("script", "storyboard"));

        Assert.False(result.Validation.IsValid);
        Assert.True(result.UsedRepairAttempt);
        Assert.Equal(2, calls);
        var issue = Assert.Single(result.Validation.Issues);
        Assert.Equal("skill_stage_overreach", issue.Code);
        Assert.Contains("script、shots", issue.Message);
    }
}
