/*
 * Tests AgentExecutionPlanner against a scripted model. Each test builds a planner whose model
 * delegate returns canned replies and records every AgentModelRequest it receives. It then plans
 * an AgentRequestEnvelope against a canvas context from ControlledCanvasTools and checks the
 * validation issues, whether a repair round ran, and the messages the model was shown. Skill
 * libraries are written as JSON into temporary files and read through
 * CachedCreativeLibrarySkillResolver, so skill stages, allowed tools and input fields all come
 * from the constants below. Plan and Step build the plan JSON that the model replies with.
 */
using System.Text.Json;

namespace Dranonia.Tests;

public sealed class PlanWithModelTests
{
    /// <summary>
    /// One skill with two stages: script outputs script nodes, and shots outputs storyboard and
    /// prompt nodes. A single plan that creates types from both stages is the case the overreach
    /// test expects to be rejected.
    /// </summary>
    private const string FilmLibrary = """
        {"library":{"items":[{"contentKind":"skill","skillId":"film","title":"短片",
          "skillWorkflow":{"skillId":"film","stages":[
            {"id":"script","outputNodeTypes":["script"]},
            {"id":"shots","outputNodeTypes":["storyboard","prompt"]}]}}]}}
        """;

    /// <summary>
    /// Builds a one-step canvas.apply_workflow plan with one node per type, refs numbered from zero
    /// and titles equal to the type. For example, Plan("script", "storyboard") gives node n0 of
    /// type script and node n1 of type storyboard.
    /// </summary>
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

    /// <summary>
    /// Returns the planning result and how many model calls were made. The planner hands the same
    /// reply to every call, so a repair round sees the same plan again. The temp library file is
    /// deleted when the method returns.
    /// </summary>
    private static async Task<(AgentPlanningResult Result, int Calls)> PlanWithFilmSkill(string reply)
    {
        using var cache = new TempFile(FilmLibrary);
        var (planner, requests) = Planner(new CachedCreativeLibrarySkillResolver(cache.Path), reply);
        var request = new AgentRequestEnvelope { Text = "创建节点", Skills = [new AgentSkillReference("film", "短片")] };
        var result = await planner.PlanAsync(request, new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument()));
        return (result, requests.Count);
    }

    [Fact]
    public async Task PlanInsideOneSkillStageIsAccepted()
    {
        // Both types belong to the shots stage, one of them written with a capital letter. The
        // test expects the first reply to pass, so the model is called once and no repair runs.
        var (result, calls) = await PlanWithFilmSkill(Plan("Storyboard", "prompt"));

        Assert.True(result.Validation.IsValid);
        Assert.False(result.UsedRepairAttempt);
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task PlanWritingTwoSkillStagesFailsAfterTheRepairRound()
    {
        // Script and storyboard come from different stages. The repair round gets the same reply
        // back, so it fails again: two calls, and a single skill_stage_overreach issue whose
        // message lists both stage ids joined by 、.
        var (result, calls) = await PlanWithFilmSkill(Plan("script", "storyboard"));

        Assert.False(result.Validation.IsValid);
        Assert.True(result.UsedRepairAttempt);
        Assert.Equal(2, calls);
        var issue = Assert.Single(result.Validation.Issues);
        Assert.Equal("skill_stage_overreach", issue.Code);
        Assert.Contains("script、shots", issue.Message);
    }

    /// <summary>
    /// A writer skill limited to two tools, with a required topic input and one artifact stage.
    /// That stage outputs script nodes, has a creation trigger phrase and sets updateExistingNode,
    /// which the artifact tests depend on.
    /// </summary>
    private const string ScriptLibrary = """
        {"library":{"items":[{"contentKind":"skill","skillId":"writer","title":"编剧","allowedTools":["canvas.apply_workflow","canvas.update_node"],
          "inputFields":[{"key":"topic","label":"题材","required":true}],
          "skillWorkflow":{"skillId":"writer","stages":[{"id":"script","kind":"artifact","outputNodeTypes":["script"],"creationTriggers":["写剧本"],"updateExistingNode":true}]}}]}}
        """;

    private const string CompleteScript = "标题：夜雨；人物：她；场景：街头；道具：伞；故事：她在雨中转身。";

    /// <summary>
    /// Spliced in by plain concatenation, which only yields valid JSON because CompleteScript
    /// contains no quotes or backslashes.
    /// </summary>
    private static readonly string CreateScript = Step("canvas.apply_workflow", "{\"nodes\":[{\"ref\":\"a\",\"type\":\"script\",\"fields\":{\"content\":\"" + CompleteScript + "\"}}]}");

    /// <summary>
    /// The request list is shared with the delegate, so callers can count and inspect calls
    /// afterwards. The reply index is Math.Min(count, length) - 1: call n gets replies[n-1], and
    /// every call past the end reuses the last reply. With two replies, a third call gets
    /// replies[1].
    /// </summary>
    private static (AgentExecutionPlanner Planner, List<AgentModelRequest> Requests) Planner(IAgentSkillResolver? resolver, params string[] replies)
    {
        var requests = new List<AgentModelRequest>();
        return (new AgentExecutionPlanner((request, _) =>
        {
            requests.Add(request);
            return Task.FromResult(replies[Math.Min(requests.Count, replies.Length) - 1]);
        }, resolver), requests);
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and interpolates only inside {{ }}.
    /// Risk is readOnly for canvas.inspect and canvasMutation for every other tool. Arguments are
    /// inserted verbatim and must already be valid JSON.
    /// </summary>
    private static string Step(string tool, string arguments) => $$"""
        {"version":1,"goal":"g","status":"ready","steps":[{"id":"s1","tool":"{{tool}}","risk":"{{(tool == "canvas.inspect" ? "readOnly" : "canvasMutation")}}","arguments":{{arguments}}}]}
        """;

    /// <summary>
    /// Always supplies the writer skill's required topic input, so missing-input issues stay out of
    /// the way. The canvas is a parameter so tests can check how an existing script node changes
    /// what is required.
    /// </summary>
    private static async Task<AgentPlanningResult> PlanWriter(string text, CanvasDocument canvas, string reply)
    {
        using var cache = new TempFile(ScriptLibrary);
        var request = new AgentRequestEnvelope { Text = text, Skills = [new AgentSkillReference("writer", "编剧", Inputs: new Dictionary<string, string> { ["topic"] = "雨夜" })] };
        return await Planner(new CachedCreativeLibrarySkillResolver(cache.Path), reply).Planner.PlanAsync(request, new ControlledCanvasTools((_, _) => true).GetContext(canvas));
    }

    [Fact]
    public async Task RepairRoundShowsTheModelItsRejectedReplyAndIssues()
    {
        // The first reply contains no JSON, which forces a repair round; the second reply is a
        // valid read-only plan.
        var (planner, requests) = Planner(null, "我来想想", Step("canvas.inspect", "{}"));

        var result = await planner.PlanAsync(new AgentRequestEnvelope { Text = "读取画布" }, new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument()));

        Assert.True(result.Validation.IsValid && result.UsedRepairAttempt);
        // The repair request must end with the rejected reply as an assistant turn, followed by a
        // user turn naming the issue code.
        Assert.Equal(["assistant", "user"], requests[1].Messages.TakeLast(2).Select(turn => turn.Role));
        Assert.Equal("我来想想", requests[1].Messages[^2].Text);
        Assert.Contains("plan_json_missing", requests[1].Messages[^1].Text);
    }

    [Fact]
    public async Task ResumeAndContinueReplayThePreviousPlan()
    {
        var (planner, requests) = Planner(null, Step("canvas.inspect", "{}"));
        var context = new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument());
        // A plan stopped for a missing input, which ResumeWithInputAsync replays to the model.
        var waiting = new AgentExecutionPlan { Goal = "等待比例", Status = AgentPlanStatus.NeedsInput, MissingInputs = ["比例"] };

        // The supplied input has surrounding spaces. The asserts expect it trimmed in the last
        // message, with the previous plan serialised as JSON in the message before it.
        await planner.ResumeWithInputAsync(new AgentRequestEnvelope { Text = "创建生图节点" }, context, waiting, " 16:9 ");
        Assert.Equal("等待比例", System.Text.Json.JsonSerializer.Deserialize<AgentExecutionPlan>(requests[0].Messages[^2].Text)!.Goal);
        Assert.EndsWith("补充内容：\n16:9", requests[0].Messages[^1].Text);

        var done = new AgentExecutionPlan { Goal = "g", Steps = [new AgentPlanStep { Id = "s1", Tool = "canvas.inspect", Arguments = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>("{}") }] };
        // Creating a checkpoint, marking the step started and applying its result records one
        // finished tool call. ContinueAsync at round 2 must report the round and the tool-call
        // count, and include the tool result text.
        var checkpoint = AgentPlanScheduler.CreateCheckpoint(done, Guid.NewGuid());
        AgentPlanScheduler.MarkStarted(done.Steps[0], checkpoint);
        AgentPlanScheduler.ApplyResult(done.Steps[0], checkpoint, new AgentToolResultEnvelope(true, "inspected", "已读取"));
        var continued = await planner.ContinueAsync(new AgentRequestEnvelope { Text = "读取画布" }, context, done, checkpoint, 2);
        Assert.True(continued.Validation.IsValid);
        Assert.Contains("续推轮次=2，已用工具调用=1", requests[1].Messages[^1].Text);
        Assert.Contains("inspected", requests[1].Messages[^1].Text);
    }

    [Fact]
    public async Task SkillToolsAndWritableFieldsAreEnforced()
    {
        // The reader skill allows only canvas.inspect, so an apply_workflow step must be refused.
        // Distinct is used because the check may raise that code more than once.
        using var cache = new TempFile("""{"library":{"items":[{"contentKind":"skill","skillId":"reader","allowedTools":["canvas.inspect"]}]}}""");
        var context = new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument());
        var workflow = Step("canvas.apply_workflow", """{"nodes":[{"ref":"a","type":"prompt","fields":{"title":"标题"}}]}""");

        var denied = await Planner(new CachedCreativeLibrarySkillResolver(cache.Path), workflow).Planner
            .PlanAsync(new AgentRequestEnvelope { Text = "建节点", Skills = [new AgentSkillReference("reader", "读者")] }, context);
        Assert.Equal(["skill_tool_denied"], denied.Validation.Issues.Select(issue => issue.Code).Distinct());

        // With no skill at all, setting a title field on a prompt node is still refused, as
        // exactly one field_denied issue.
        var fields = await Planner(null, workflow).Planner.PlanAsync(new AgentRequestEnvelope { Text = "建节点" }, context);
        Assert.Equal("field_denied", Assert.Single(fields.Validation.Issues).Code);
        // Only one issue is expected and it names data.assetPath, so the content field in the same
        // update is allowed.
        var update = await Planner(null, Step("canvas.update_node", """{"nodeId":"x","expectedVersion":1,"fields":{"data.assetPath":"/etc/passwd","content":"好"}}""")).Planner
            .PlanAsync(new AgentRequestEnvelope { Text = "改节点" }, context);
        Assert.Contains("data.assetPath", Assert.Single(update.Validation.Issues).Message);
    }

    [Fact]
    public async Task ArtifactStageMustWriteItsNode()
    {
        // The request text contains the stage's creation trigger. A completed plan that only
        // answers in nextAction and writes no node must fail with skill_artifact_required.
        var chatOnly = await PlanWriter("帮我写剧本", new CanvasDocument(), """{"version":1,"goal":"g","status":"completed","nextAction":"剧本如下"}""");
        Assert.Equal("skill_artifact_required", Assert.Single(chatOnly.Validation.Issues).Code);

        var created = await PlanWriter("帮我写剧本", new CanvasDocument(), CreateScript);
        Assert.True(created.Validation.IsValid);

        // Asking the user for more input is accepted without writing the artifact.
        var question = await PlanWriter("帮我写剧本", new CanvasDocument(), """{"version":1,"goal":"g","status":"needsInput","missingInputs":["主角是谁？"]}""");
        Assert.True(question.Validation.IsValid);

        // Because the stage sets updateExistingNode, creating a second script node is refused. An
        // update_node step that targets the existing node's id passes instead.
        var existing = new CanvasDocument { Nodes = { new CanvasNode { Type = "script", Title = "旧剧本" } } };
        var duplicate = await PlanWriter("帮我写剧本", existing, CreateScript);
        Assert.Equal("skill_artifact_update_required", Assert.Single(duplicate.Validation.Issues).Code);
        var updated = await PlanWriter("帮我写剧本", existing, Step("canvas.update_node", "{\"nodeId\":\"" + existing.Nodes[0].Id + "\",\"expectedVersion\":1,\"fields\":{\"content\":\"" + CompleteScript + "\"}}"));
        Assert.True(updated.Validation.IsValid);
    }

    [Fact]
    public async Task PlanningPromptCarriesSkillInputsAndThePendingRequest()
    {
        using var cache = new TempFile(ScriptLibrary);
        var (planner, requests) = Planner(new CachedCreativeLibrarySkillResolver(cache.Path), Step("canvas.apply_workflow", """{"nodes":[{"ref":"a","type":"prompt"}]}"""));
        // The writer's required topic is left out, and the skill id gone is not in the library.
        // Both are expected to be reported to the model in one system-prompt phrase.
        var request = new AgentRequestEnvelope { Text = "叫夜雨", Skills = [new AgentSkillReference("writer", "编剧"), new AgentSkillReference("gone", "旧技能")] };
        // The last turn repeats the request text, so the pending request sits in history as well
        // as in Text.
        var turns = new[] { new AgentChatTurn("user", "修改剧本标题"), new AgentChatTurn("assistant", "改成什么？"), new AgentChatTurn("user", "叫夜雨") };

        await planner.PlanAsync(request, new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument()), conversationTurns: turns);

        var system = string.Join("\n", requests[0].Messages.Where(turn => turn.Role == "system").Select(turn => turn.Text));
        Assert.Contains("题材、Skill 旧技能 当前不可用", system);
        Assert.Contains("原请求：修改剧本标题", system);
        // Dropping the final non-system message leaves only the two earlier turns. The trailing
        // turn that equals the request text is not sent a second time as history.
        Assert.Equal(["修改剧本标题", "改成什么？"], requests[0].Messages.Where(turn => turn.Role != "system").SkipLast(1).Select(turn => turn.Text));
    }

    /// <summary>
    /// A reply counts only when it is a JSON object with an answer string and a real boolean
    /// complete. A string "true", plain text or an array all fall back to the stored message with
    /// Complete false.
    /// </summary>
    [Theory]
    [InlineData("""{"answer":"画布有两个节点","complete":true}""", "画布有两个节点", true)]
    [InlineData("""{"answer":"画布有两个节点","complete":"true"}""", null, false)]
    [InlineData("不是 JSON", null, false)]
    [InlineData("""["画布有两个节点"]""", null, false)]
    public async Task ReadOnlySummaryNeedsAnAnswerAndARealFlag(string reply, string? answer, bool complete)
    {
        var plan = new AgentExecutionPlan { Goal = "读取画布" };
        var result = await Planner(null, reply).Planner.SummarizeReadOnlyResultsAsync(new AgentRequestEnvelope(), plan, new AgentPlanExecutionCheckpoint(), CancellationToken.None);

        Assert.Equal(complete, result.Complete);
        // A null expected answer stands for the fallback text that the summariser returns on a bad
        // reply.
        Assert.Equal(answer ?? "只读查询已执行，但结果整理未返回有效答复；查询记录已保存，可重试整理。", result.Answer);
    }
}
