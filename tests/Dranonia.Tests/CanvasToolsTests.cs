/*
 * Exercises ControlledCanvasTools against one in-memory canvas: creation, updates, connections,
 * atomic workflows, revision-checked patches, asset attachment, run approval, read-only context
 * and workflow planning. Add puts nodes straight onto the canvas without the tools, so they start
 * at version 1 with no history. Refusals are checked by their Code strings, and most tests also
 * assert that a refused command leaves the canvas unchanged. A repeated key returns a replay,
 * while the same key with a different command is a conflict.
 */
namespace Dranonia.Tests;

public sealed class CanvasToolsTests
{
    private readonly CanvasDocument _canvas = new() { Name = "画布" };
    /// <summary>
    /// The tools consume tickets through HashSet.Remove, which returns true only the first time, so
    /// each ticket approves one run.
    /// </summary>
    private readonly HashSet<string> _tickets = ["ticket"];
    /// <summary>
    /// Assets start unauthorized; a test authorizes a path by adding it here, because the tools
    /// check paths with Contains.
    /// </summary>
    private readonly HashSet<string> _assets = [];
    private readonly ControlledCanvasTools _tools;

    public CanvasToolsTests() => _tools = new ControlledCanvasTools(
        (from, to) => WebNodeContract.CanConnect(from.Type, to.Type), _assets.Contains, _tickets.Remove);

    private CanvasNode Add(string type, NodeRunState state = NodeRunState.Draft, string output = "")
    {
        var node = new CanvasNode { Type = type, Title = type, State = state, Output = output };
        _canvas.Nodes.Add(node);
        return node;
    }

    /// <summary>
    /// The node's current Version is used unless one is given, so a default call passes the version
    /// check.
    /// </summary>
    private CanvasToolResult Update(CanvasNode node, string field, string value, int? version = null, string key = "")
        => _tools.UpdateNode(_canvas, new CanvasUpdateNodeCommand(_canvas.Id, node.Id, version ?? node.Version, new Dictionary<string, string> { [field] = value }, key));

    private CanvasApplyWorkflowResult Apply(string key, CanvasWorkflowConnectionDraft[] connections, CanvasWorkflowNodeDraft[] nodes)
        => _tools.ApplyWorkflow(_canvas, new CanvasApplyWorkflowCommand(_canvas.Id, nodes, connections, key));

    [Fact]
    public void AgentBuildsAPromptToImageChain()
    {
        // The title " 猫 " is stored trimmed, an empty imageGen title takes the catalog label 图片生成,
        // and the role " prompt " is stored as "prompt".
        var prompt = _tools.CreateNode(_canvas, new CanvasCreateNodeCommand(_canvas.Id, "prompt", " 猫 ", 10, 10, "k1"));
        var image = _tools.CreateNode(_canvas, new CanvasCreateNodeCommand(_canvas.Id, "imageGen", "", 400, 10, "k2"));
        var promptNode = _canvas.Nodes[0];
        var updated = Update(promptNode, "content", "一只橘猫", key: "k3");
        var connected = _tools.ConnectNodes(_canvas, new CanvasConnectNodesCommand(_canvas.Id, prompt.NodeId!.Value, image.NodeId!.Value, " prompt ", "k4"));

        Assert.True(prompt.Success && image.Success && updated.Success && connected.Success);
        Assert.Equal(("猫", "图片生成"), (promptNode.Title, _canvas.Nodes[1].Title));
        // One update raises the version from 1 to 2 and appends a history entry naming the new
        // version.
        Assert.Equal((2, "v2 Agent 受控更新"), (promptNode.Version, promptNode.History[^1]));
        Assert.Equal(new CanvasConnection(promptNode.Id, image.NodeId.Value, "prompt"), Assert.Single(_canvas.Connections));
        Assert.Equal("一只橘猫", _tools.GetContext(_canvas).Nodes[0].Content);
    }

    [Fact]
    public void RepeatedKeyReplaysAndDifferentCommandConflicts()
    {
        var command = new CanvasCreateNodeCommand(_canvas.Id, "prompt", "a", 0, 0, "key");
        var first = _tools.CreateNode(_canvas, command);
        var replay = _tools.CreateNode(_canvas, command);
        // Reusing "key" with only the title changed is a conflict, and no second node is created.
        var conflict = _tools.CreateNode(_canvas, command with { Title = "b" });

        Assert.Equal((true, first.NodeId), (replay.Replayed, replay.NodeId));
        Assert.Equal("idempotency_conflict", conflict.Code);
        Assert.Single(_canvas.Nodes);
        var denied = new CanvasCreateNodeCommand(_canvas.Id, "robot", "", 0, 0, "bad");
        Assert.Equal("node_type_denied", _tools.CreateNode(_canvas, denied).Code);
        // A refused command is recorded under its key too, so sending it again replays the
        // refusal.
        Assert.True(_tools.CreateNode(_canvas, denied).Replayed);
    }

    [Theory]
    [InlineData("other-canvas", "content", "canvas_mismatch")]
    [InlineData("locked", "content", "node_locked")]
    [InlineData("stale", "content", "version_conflict")]
    [InlineData("", "data.assetPath", "field_denied")]
    [InlineData("", "output", "field_denied")]
    [InlineData("missing", "content", "node_not_found")]
    public void UpdateRefusals(string setup, string field, string code)
    {
        var node = Add("prompt");
        node.Locked = setup == "locked";
        // The stale case sends version 7 while the node is at 1, and the missing case sends an
        // unknown node id.
        var command = new CanvasUpdateNodeCommand(setup == "other-canvas" ? Guid.NewGuid() : _canvas.Id, setup == "missing" ? Guid.NewGuid() : node.Id,
            setup == "stale" ? 7 : 1, new Dictionary<string, string> { [field] = "x" }, "");

        Assert.Equal(code, _tools.UpdateNode(_canvas, command).Code);
        // Every refusal leaves the node at version 1 with empty content.
        Assert.Equal((1, ""), (node.Version, node.Content));
    }

    [Fact]
    public void UpdateWritesPropertiesAndAllowedData()
    {
        var node = Add("videoGen");
        // A blank title is skipped rather than written, values are trimmed, and a data.-prefixed
        // key lands in Data without the prefix; three fields still cost one version bump.
        var result = _tools.UpdateNode(_canvas, new CanvasUpdateNodeCommand(_canvas.Id, node.Id, 1,
            new Dictionary<string, string> { ["videoPrompt"] = " 海浪 ", ["data.seedanceDuration"] = "5", ["title"] = " " }, ""));

        Assert.True(result.Success);
        Assert.Equal(("海浪", "5", "videoGen", 2), (node.VideoPrompt, node.Data["seedanceDuration"], node.Title, node.Version));
    }

    [Fact]
    public void ConnectionRules()
    {
        var video = Add("video");
        var script = Add("script");
        var first = Add("imageGen");
        var second = Add("imageGen");
        CanvasToolResult Connect(CanvasNode from, CanvasNode to) => _tools.ConnectNodes(_canvas, new CanvasConnectNodesCommand(_canvas.Id, from.Id, to.Id, "", ""));

        // video to script is refused by the type rule, a self-link and a duplicate link are
        // refused, and second to first would close a loop, so only one link survives.
        Assert.Equal("connection_denied", Connect(video, script).Code);
        Assert.Equal("self_connection", Connect(first, first).Code);
        Assert.Equal("connected", Connect(first, second).Code);
        Assert.Equal("already_connected", Connect(first, second).Code);
        Assert.Equal("cycle_denied", Connect(second, first).Code);
        Assert.Single(_canvas.Connections);
    }

    [Fact]
    public void ApplyWorkflowIsAtomic()
    {
        var existing = Add("prompt");
        // Connection ends name either a draft ref or an existing node's id as text, and a null
        // role is accepted; NodeIds maps each ref to the node created for it.
        var ok = Apply("w1", [new("img", "vid", "reference"), new(existing.Id.ToString(), "img", null)], [new("img", "imageGen", "图", 10, 10, new Dictionary<string, string> { ["imagePrompt"] = "猫", ["data.imageRatio"] = "1:1" }),
            new("vid", "videoGen", "", 20, 20)]);

        Assert.True(ok.Success);
        var image = _canvas.Nodes.Single(node => node.Id == ok.NodeIds["img"]);
        Assert.Equal(("猫", "1:1", "v1 由 Agent 原子工作流创建"), (image.ImagePrompt, image.Data["imageRatio"], image.History.Single()));
        Assert.Equal(2, _canvas.Connections.Count);
        // The same key with the same drafts replays, while the same key with other drafts
        // conflicts.
        Assert.True(Apply("w1", [new("img", "vid", "reference"), new(existing.Id.ToString(), "img", null)], [new("img", "imageGen", "图", 10, 10, new Dictionary<string, string> { ["imagePrompt"] = "猫", ["data.imageRatio"] = "1:1" }),
            new("vid", "videoGen", "", 20, 20)]).Replayed);
        Assert.Equal("idempotency_conflict", Apply("w1", [], [new("a", "prompt", "", 0, 0)]).Code);

        // Each refusal below uses an empty key; the count check afterwards shows that no node or
        // link from a refused workflow was kept, even when earlier drafts in it were fine.
        var before = (_canvas.Nodes.Count, _canvas.Connections.Count);
        Assert.Equal("field_denied", Apply("", [], [new("a", "prompt", "", 0, 0), new("b", "imageGen", "", 0, 0, new Dictionary<string, string> { ["title"] = "x" })]).Code);
        Assert.Equal("cycle_denied", Apply("", [new("a", "b", null), new("b", "a", null)], [new("a", "imageGen", "", 0, 0), new("b", "imageGen", "", 0, 0)]).Code);
        Assert.Equal("node_ref_not_found", Apply("", [new("a", Guid.NewGuid().ToString(), null)], [new("a", "prompt", "", 0, 0)]).Code);
        Assert.Equal("node_ref_invalid", Apply("", [], [new("a", "prompt", "", 0, 0), new("a", "prompt", "", 0, 0)]).Code);
        Assert.Equal("invalid_position", Apply("", [], [new("a", "prompt", "", double.NaN, 0)]).Code);
        Assert.Equal("invalid_position", _tools.CreateNode(_canvas, new CanvasCreateNodeCommand(_canvas.Id, "prompt", "", 0, double.PositiveInfinity, "")).Code);
        Assert.Equal("field_denied", Apply("", [], [new("a", "image", "", 0, 0, new Dictionary<string, string> { ["data.assetPath"] = "/tmp/x.png" })]).Code);
        Assert.Equal(before, (_canvas.Nodes.Count, _canvas.Connections.Count));
    }

    [Fact]
    public void PatchNeedsTheCurrentRevision()
    {
        var node = Add("prompt");
        // The revision is a value computed from the whole canvas, and a patch must name the
        // current one.
        var revision = AgentCanvasRevision.Compute(_canvas);
        CanvasWorkflowPatchResult Patch(string? baseRevision, string key, CanvasWorkflowPatchItem[] updates)
            => _tools.PatchWorkflow(_canvas, new CanvasWorkflowPatchCommand(_canvas.Id, baseRevision, updates, key));
        var content = new Dictionary<string, string> { ["content"] = "新内容" };

        // Two updates to one node in a single patch are refused, and a 121-character title is over
        // the title limit.
        Assert.Equal("invalid_patch", Patch(revision, "", [new(node.Id, 1, content), new(node.Id, 1, content)]).Code);
        Assert.Equal("field_denied", Patch(revision, "", [new(node.Id, 1, new Dictionary<string, string> { ["title"] = new string('长', 121) })]).Code);
        node.State = NodeRunState.Running;
        // The revision is recomputed after the state change, so the refusal comes from the Running
        // node, not from a stale revision.
        Assert.Equal("node_busy", Patch(AgentCanvasRevision.Compute(_canvas), "", [new(node.Id, 1, content)]).Code);
        node.State = NodeRunState.Draft;
        Assert.Equal("version_conflict", Patch(revision, "", [new(node.Id, 3, content)]).Code);

        var patched = Patch(revision, "p1", [new(node.Id, 1, content)]);
        Assert.Equal((true, 2, "新内容"), (patched.Success, patched.NodeVersions[node.Id], node.Content));
        // Resending p1 replays even though the patch moved the canvas past that revision; a new
        // key with the old revision, or a null one, conflicts.
        Assert.True(Patch(revision, "p1", [new(node.Id, 1, content)]).Replayed);
        Assert.Equal("revision_conflict", Patch(revision, "p2", [new(node.Id, 2, content)]).Code);
        Assert.Equal("revision_conflict", Patch(null, "", [new(node.Id, 2, content)]).Code);
        // A 3000-character Data value is accepted, so Data fields are not held to the title limit.
        Assert.True(Patch(AgentCanvasRevision.Compute(_canvas), "", [new(node.Id, 2, new Dictionary<string, string> { ["data.recipeTaskBrief"] = new string('长', 3000) })]).Success);
        Assert.Equal(3000, node.Data["recipeTaskBrief"].Length);
    }

    [Fact]
    public void AttachAssetNeedsAnAuthorizedFileOfItsKind()
    {
        var target = Add("imageGen");
        using var file = new TempFile("png", ".png");
        CanvasToolResult Attach(string kind, string source) => _tools.AttachAsset(_canvas, new CanvasAttachAssetCommand(_canvas.Id, target.Id, kind, source, "", 0, 0, null!, ""));

        // Order of checks: an unlisted path is refused first, then a listed path with no file,
        // then a file whose kind does not match; the kind " Image " passes after trimming and case
        // folding.
        Assert.Equal("asset_not_authorized", Attach("image", file.Path).Code);
        _assets.Add(file.Path);
        _assets.Add(file.Path + ".missing.png");
        Assert.Equal("asset_missing", Attach("image", file.Path + ".missing.png").Code);
        Assert.Equal("asset_kind_mismatch", Attach("video", file.Path).Code);
        var attached = Attach(" Image ", file.Path);

        Assert.True(attached.Success);
        var asset = _canvas.Nodes.Single(node => node.Id == attached.NodeId);
        // Attaching creates an image node holding the path in Data and links it to the target with
        // the role reference-image.
        Assert.Equal(("image", file.Path, "reference-image"), (asset.Type, asset.Data["assetPath"], _canvas.Connections.Single().Role));
    }

    [Fact]
    public void AssetAttachedWithItsDefaultRoleCompilesAndBinds()
    {
        var target = Add("imageGen");
        target.ImagePrompt = "猫";
        using var file = new TempFile("png", ".png");
        _assets.Add(file.Path);
        // A blank role falls back to reference-image, which the dry-run compiler accepts and the
        // input binder resolves to the new asset node.
        var attached = _tools.AttachAsset(_canvas, new CanvasAttachAssetCommand(_canvas.Id, target.Id, "image", file.Path, "", 0, 0, " ", "a"));

        Assert.True(WorkflowDryRunCompiler.Compile(_canvas).IsValid);
        Assert.Equal((attached.NodeId!.Value, "reference-image"), NodeInputBindingService.Bind(_canvas, target.Id).Bindings.Select(item => (item.SourceNodeId, item.Role)).Single());
    }

    [Fact]
    public void RunsNeedAOneTimeApproval()
    {
        var image = Add("imageGen");
        var prompt = Add("prompt");
        CanvasToolResult Run(CanvasNode node, string? ticket, string key = "r", int? version = null)
            => _tools.AuthorizeNodeRun(_canvas, new CanvasRunNodeCommand(_canvas.Id, node.Id, version ?? node.Version, ticket, key));

        // The type refusal does not consume the ticket, since the later authorized run still finds
        // it.
        Assert.Equal("run_type_denied", Run(prompt, "ticket", "p").Code);
        Assert.Equal("version_conflict", Run(image, "ticket", version: 9).Code);
        Assert.Equal("approval_required", Run(image, "other").Code);
        Assert.Equal("run_authorized", Run(image, "ticket").Code);
        Assert.Empty(_tickets);
        // Repeating the authorized run with the same key replays without a ticket.
        Assert.True(Run(image, "ticket").Replayed);

        _tickets.Add("ticket");
        var completed = Add("videoGen", NodeRunState.Completed);
        CanvasToolResult Workflow(CanvasWorkflowNodeRequest[] nodes)
            => _tools.AuthorizeWorkflowRun(_canvas, new CanvasRunWorkflowCommand(_canvas.Id, nodes, "ticket", null));
        // A repeated node and a Completed node are each refused for the whole request, and only
        // the accepted request removes the ticket.
        Assert.Equal("duplicate_node", Workflow([new(image.Id, 1), new(image.Id, 1)]).Code);
        Assert.Equal("node_not_runnable", Workflow([new(image.Id, 1), new(completed.Id, 1)]).Code);
        Assert.Equal("workflow_authorized", Workflow([new(image.Id, 1)]).Code);
        Assert.Empty(_tickets);
    }

    [Fact]
    public void ContextAndStatusExposeOnlyWhatTheAgentMayRead()
    {
        var video = Add("videoGen");
        video.VideoPrompt = "海浪";
        video.Data["seedanceModel"] = "seedance2.0";
        video.Data["videoResultUrl"] = "https://example.invalid/v.mp4";
        video.Data["videoTaskId"] = "t1";
        video.Data["imageTaskId"] = "t2";
        video.Data["videoProgress"] = "150";

        // The snapshot shows VideoPrompt as the content and exposes only seedanceModel as a
        // parameter; task ids, the result URL and progress are left out.
        var snapshot = Assert.Single(_tools.GetContext(_canvas).Nodes);
        Assert.Equal("海浪", snapshot.Content);
        Assert.Equal(["seedanceModel"], snapshot.Parameters!.Keys);
        var status = _tools.GetExecutionStatus(_canvas, video.Id);
        // The status reads videoTaskId, clamps progress 150 down to 100, and reports a result
        // because videoResultUrl is set.
        Assert.Equal((true, "t1", 100, true), (status.Found, status.TaskId, status.Progress, status.HasResult));
        Assert.False(_tools.GetExecutionStatus(_canvas, Guid.NewGuid()).Found);
    }

    [Fact]
    public void WorkflowPlanFollowsGenerationUpstreams()
    {
        var done = Add("imageGen", NodeRunState.Completed, "https://example.invalid/a.png");
        var waiting = Add("imageGen", NodeRunState.Queued);
        var failed = Add("imageGen", NodeRunState.TimedOut);
        var afterDone = Add("videoGen");
        var afterWaiting = Add("videoGen");
        var afterFailed = Add("videoGen");
        var loopA = Add("imageGen");
        var loopB = Add("imageGen");
        // Each upstream state leads to a different group: Completed makes its downstream ready,
        // Queued is active and keeps its downstream waiting, TimedOut is ready again but blocks
        // its downstream, and the two-node loop blocks both nodes.
        _canvas.Connections.AddRange([new(done.Id, afterDone.Id, ""), new(waiting.Id, afterWaiting.Id, ""), new(failed.Id, afterFailed.Id, ""), new(loopA.Id, loopB.Id, ""), new(loopB.Id, loopA.Id, "")]);

        var plan = _tools.PlanWorkflow(_canvas);

        Assert.Equal([done.Id], plan.Completed.Select(item => item.NodeId));
        Assert.Equal([waiting.Id], plan.Active.Select(item => item.NodeId));
        Assert.Equal([failed.Id, afterDone.Id], plan.Ready.Select(item => item.NodeId));
        Assert.Equal([afterWaiting.Id], plan.Waiting.Select(item => item.NodeId));
        // The blocked group is sorted into canvas order before comparing, so the test does not
        // depend on the order the plan returns.
        Assert.Equal([afterFailed.Id, loopA.Id, loopB.Id], plan.Blocked.Select(item => item.NodeId).OrderBy(id => _canvas.Nodes.FindIndex(node => node.Id == id)));
        // Passing afterFailed's id as the second argument leaves exactly one ready entry.
        Assert.Single(_tools.PlanWorkflow(_canvas, [afterFailed.Id]).Ready);
    }
}
