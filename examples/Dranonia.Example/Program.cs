// Plays the caller of the libraries on one chat message: route, plan, apply, dry-run, run the new
// nodes locally, advise, and probe ComfyUI. The model and ComfyUI are the stand-ins of stubs/.
using System.Text.Json;
using Dranonia.Core;
using Dranonia.Infrastructure;
using Dranonia.Stubs;

// The message comes from the first command-line argument; without one, a storyboard-creation
// request with its shot text is used.
var text = args.Length > 0 ? args[0] : "创建一个分镜节点，内容：夜。雨落下！她转身。";
var canvas = new CanvasDocument { Name = "示例画布" };
// Links are accepted only when WebNodeContract.CanConnect allows the source type to feed the
// target type, so the tools enforce the same type rules the canvas UI uses.
var tools = new ControlledCanvasTools((from, to) => WebNodeContract.CanConnect(from.Type, to.Type));
var request = new AgentRequestEnvelope { Text = text };

// The router gets the canvas context and an empty third argument; a Chat route ends the program
// here, before any plan is made, so the canvas keeps its zero nodes.
var route = await new AgentSemanticRouter(StandInModel.InvokeAsync).RouteAsync(request, tools.GetContext(canvas), [], "示例程序");
Console.WriteLine($"路由：{route.Kind}（{route.Reason}）");
if (route.Kind == AgentSemanticRouteKind.Chat)
{
    Console.WriteLine($"聊天消息，画布未改动：{canvas.Nodes.Count} 个节点。");
    return;
}

var planning = await new AgentExecutionPlanner(StandInModel.InvokeAsync).PlanAsync(request, tools.GetContext(canvas));
var plan = planning.Plan;
Console.WriteLine($"计划：{(planning.Validation.IsValid ? "有效" : "无效")}，状态 {plan.Status}，{plan.Steps.Count} 个步骤；{plan.NextAction}");

// The checkpoint, tied to the request id, holds each step's progress; GetNextBatch reads it on
// every pass, and MarkStarted and ApplyResult update it.
var checkpoint = AgentPlanScheduler.CreateCheckpoint(plan, request.RequestId);
AgentPlanScheduleDecision decision;
// The loop also ends when the decision is not terminal but nothing is ready, which is the case the
// closing message reports as waiting for confirmation or more input.
while (!(decision = AgentPlanScheduler.GetNextBatch(plan, checkpoint)).IsTerminal && decision.Ready.Count > 0)
{
    foreach (var step in decision.Ready)
    {
        var key = AgentPlanScheduler.MarkStarted(step, checkpoint);
        // Only canvas.apply_workflow runs here; any other tool is still given a failed result, so
        // every started step gets a result recorded in the checkpoint.
        if (step.Tool != "canvas.apply_workflow")
        {
            AgentPlanScheduler.ApplyResult(step, checkpoint, new AgentToolResultEnvelope(false, "tool_not_in_example", $"示例不执行 {step.Tool}。"));
            continue;
        }
        // A step without a "connections" property gets no links; missing or non-string from, to
        // and role values become empty text through Text.
        var connections = step.Arguments.TryGetProperty("connections", out var links)
            ? links.EnumerateArray().Select(link => new CanvasWorkflowConnectionDraft(Text(link, "from"), Text(link, "to"), Text(link, "role"))).ToArray()
            : [];
        var nodes = AgentWorkflowDraftNormalizer.Normalize(route.NormalizedCommand, AgentWorkflowDraftNormalizer.ParseNodes(step.Arguments.GetProperty("nodes")), connections);
        var applied = tools.ApplyWorkflow(canvas, new CanvasApplyWorkflowCommand(canvas.Id, nodes, connections, key));
        Console.WriteLine($"应用工作流：{applied.Message}");
        // The created node ids are serialized to JSON and stored as the step's output alongside
        // the tool's success flag and code.
        AgentPlanScheduler.ApplyResult(step, checkpoint, new AgentToolResultEnvelope(applied.Success, applied.Code, applied.Message, JsonSerializer.Serialize(applied.NodeIds)));
    }
}
Console.WriteLine($"调度结束：{(decision.IsTerminal ? decision.StopCode : "等待确认或补充信息")}");

var dryRun = WorkflowDryRunCompiler.Compile(canvas);
Console.WriteLine($"试运行编译：{(dryRun.IsValid ? "通过" : "未通过")}，{dryRun.Steps.Count} 个自动化步骤，{dryRun.Issues.Count} 个问题。");

var runtimes = new NodeRuntimeRegistry(new ExternalRuntimeRequired());
runtimes.Register(["storyboard"], new LocalStoryboardRuntime());
runtimes.Register(["prompt", "grid"], new LocalPromptComposerRuntime());
runtimes.Register(["splatPrep", "panorama", "videoEdit", "final"], new LocalWorkflowRuntime());
// Every catalog type gets an adapter that runs the runtime resolved for the node on its primary
// input and copies output, error summary and state back; a null TerminalState becomes Completed or
// Failed from IsSuccess, and null shots keep the node's current list.
var execution = new NodeExecutionService(NodeCatalog.All.Select(definition => new DelegatingNodeExecutionAdapter(definition.Type, async (node, cancellationToken) =>
{
    var result = await runtimes.Resolve(node).RunAsync(node, WebNodeContract.PrimaryInput(node), cancellationToken);
    node.Output = result.Output ?? string.Empty;
    node.Status = result.ErrorSummary ?? string.Empty;
    node.State = result.TerminalState ?? (result.IsSuccess ? NodeRunState.Completed : NodeRunState.Failed);
    node.StoryboardShots = result.StoryboardShots?.ToList() ?? node.StoryboardShots;
})));
// Nodes run one at a time in canvas order, including any that the workflow just added.
foreach (var node in canvas.Nodes)
{
    await execution.ExecuteAsync(node);
    Console.WriteLine($"运行“{node.Title}”：{node.State} {node.Status}");
    foreach (var shot in node.StoryboardShots)
        Console.WriteLine($"  镜头 {shot.Number} · {shot.Duration} · {shot.Visual}");
}

var advice = new LocalCanvasAdvisor().Advise(canvas, text);
Console.WriteLine($"建议：{advice.Summary} {string.Join(" ", advice.Steps)}");

// ComfyUiStandIn listens only on the first candidate endpoint and only inside this block, so the
// remaining endpoints are probed with nothing answering from this program.
using (new ComfyUiStandIn(LocalComfyUiHealthProbe.CandidateEndpoints[0]))
{
    foreach (var endpoint in LocalComfyUiHealthProbe.CandidateEndpoints)
    {
        var health = await new LocalComfyUiHealthProbe().ProbeAsync(endpoint);
        Console.WriteLine($"ComfyUI {endpoint}：{(health.IsAvailable ? "可用，版本 " + health.Version : "不可用，" + health.Error)}");
    }
}

// Unlike the helper in AgentSkillWorkflowPolicy, this one does not trim the value.
static string Text(JsonElement element, string name)
    => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;
