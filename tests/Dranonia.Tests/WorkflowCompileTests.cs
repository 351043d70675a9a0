/*
 * Tests the dry-run compiler, input binding and production recipes over a canvas built by small
 * helpers. Each test adds nodes and connections to a private CanvasDocument, then calls
 * WorkflowDryRunCompiler.Compile, NodeInputBindingService.Bind or AgentProductionRecipe.Compile.
 * The tests check issue codes, wave order, the values and roles bound from upstream nodes, and
 * what binding writes back onto the target node. Several tests mutate the canvas between
 * assertions, so later expectations depend on the earlier edits.
 */
namespace Dranonia.Tests;

public sealed class WorkflowCompileTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts from an empty canvas.
    /// </summary>
    private readonly CanvasDocument _canvas = new();

    /// <summary>
    /// Titles are the type plus the node count at insertion, so the first prompt is "prompt0", the
    /// title quoted in recipe instructions.
    /// </summary>
    private CanvasNode Add(string type, NodeRunState state = NodeRunState.Draft, params (string Key, string Value)[] data)
    {
        var node = new CanvasNode { Type = type, Title = type + _canvas.Nodes.Count, State = state };
        foreach (var (key, value) in data) node.Data[key] = value;
        _canvas.Nodes.Add(node);
        return node;
    }

    private void Connect(CanvasNode from, CanvasNode to, string role = "") => _canvas.Connections.Add(new(from.Id, to.Id, role));

    /// <summary>
    /// Issue codes are sorted so assertions do not depend on reporting order. A scope limits
    /// compilation to the given node ids.
    /// </summary>
    private string[] Codes(IReadOnlyCollection<Guid>? scope = null) => WorkflowDryRunCompiler.Compile(_canvas, scope).Issues.Select(issue => issue.Code).Order().ToArray();

    [Fact]
    public void PromptImageVideoChainCompilesBindsAndBuildsARecipe()
    {
        var prompt = Add("prompt");
        prompt.Content = "海边日落";
        // A completed generator with an imageUrl is a ready source whose URL can be bound.
        var image = Add("imageGen", NodeRunState.Completed, ("imageUrl", "https://example.invalid/a.png"));
        var asset = Add("image", data: ("assetPath", "/assets/b.png"));
        var video = Add("videoGen", data: [("h3Mode", "firstLast"), ("recipeId", "film"), ("recipeVersion", "1"), ("recipeTaskBrief", "按首尾帧生成")]);
        Connect(prompt, image, "prompt");
        Connect(prompt, video, "prompt");
        Connect(image, video, "firstFrame");
        Connect(asset, video, "lastFrame");

        var dryRun = WorkflowDryRunCompiler.Compile(_canvas);
        Assert.True(dryRun.IsValid);
        // Only generation nodes become steps. The video waits one wave for the image it depends
        // on, and both steps need approval.
        Assert.Equal([(image.Id, 0, true), (video.Id, 1, true)], dryRun.Steps.Select(step => (step.NodeId, step.Wave, step.RequiresApproval)));
        Assert.Equal(2, dryRun.WaveCount);

        // Binding also writes back onto the video: its prompt, plus the N-format ids of the frame
        // sources joined by commas in connection order.
        var binding = NodeInputBindingService.Bind(_canvas, video.Id);
        Assert.Equal([("prompt", "海边日落"), ("firstFrame", "https://example.invalid/a.png"), ("lastFrame", "/assets/b.png")], binding.Bindings.Select(item => (item.Role, item.Value)));
        Assert.Equal(("海边日落", image.Id.ToString("N") + "," + asset.Id.ToString("N")), (video.VideoPrompt, video.Data["videoReferenceImageNodeIds"]));

        var recipe = AgentProductionRecipe.Compile(_canvas, video.Id);
        Assert.True(recipe.Success);
        // The instructions open with the task brief, a blank line, then each upstream block headed
        // "上游 title · type · vversion:".
        Assert.StartsWith("按首尾帧生成\n\n上游 prompt0 · prompt · v1:\n海边日落", recipe.Instructions);
        Assert.Equal(["海边日落", "", ""], recipe.Inputs.Select(input => input.Value));
        // Bumping an upstream version changes the fingerprint, so a stale recipe can be detected.
        image.Version++;
        Assert.NotEqual(recipe.Fingerprint, AgentProductionRecipe.Compile(_canvas, video.Id).Fingerprint);
    }

    [Fact]
    public void DryRunReportsGraphAndInputFaults()
    {
        // An imageGen with no prompt and no inputs reports only prompt_missing.
        var bare = Add("imageGen");
        Assert.Equal(["prompt_missing"], Codes());

        bare.ImagePrompt = "猫";
        bare.Data["imageMode"] = "reference";
        // An audio source is not a valid input for imageGen, and reference mode with no image
        // source adds image_reference_missing.
        Connect(Add("audio"), bare);
        Assert.Equal(["connection_contract_mismatch", "image_reference_missing"], Codes());
        // The audio node stays on the canvas but raises no further issue once unconnected.
        _canvas.Connections.Clear();

        var loop = Add("imageGen");
        loop.ImagePrompt = "狗";
        Connect(bare, loop);
        Connect(loop, bare);
        // A two-node cycle is reported once for each node in it.
        Assert.Equal(["workflow_cycle", "workflow_cycle"], Codes());
        _canvas.Connections.Clear();
        bare.Data.Clear();

        // Marking loop completed with no result produces completed_without_result.
        loop.State = NodeRunState.Completed;
        var video = Add("videoGen", data: ("jimengMode", "IMAGE2VIDEO"));
        video.VideoPrompt = "海浪";
        // A connection from an id that matches no node supplies no reference, so IMAGE2VIDEO mode
        // also reports video_reference_missing.
        _canvas.Connections.Add(new(Guid.NewGuid(), video.Id, ""));
        Assert.Equal(["completed_without_result", "connection_endpoint_missing", "video_reference_missing"], Codes());
        // Scoped to bare, the dangling connection is still reported, while other nodes' issues and
        // steps are left out.
        Assert.Equal(["connection_endpoint_missing"], Codes([bare.Id]));
        Assert.Equal([bare.Id], WorkflowDryRunCompiler.Compile(_canvas, [bare.Id]).Steps.Select(step => step.NodeId));
    }

    [Fact]
    public void FirstLastModeNeedsExactlyOneOfEachFrame()
    {
        var video = Add("videoGen", data: ("h3Mode", "firstLast"));
        video.VideoPrompt = "转身";
        var first = Add("image", data: ("assetPath", "/a.png"));
        var second = Add("image", data: ("assetPath", "/b.png"));
        Connect(first, video, "firstFrame");
        // Two firstFrame inputs and no lastFrame fail the exactly-one-of-each rule.
        Connect(second, video, "firstFrame");

        Assert.Equal(["first_last_frames_required"], Codes());
    }

    [Fact]
    public void BindingRolesDefaultFromSourceAndMode()
    {
        // videoMode "firstLast" triggers frame roles just as h3Mode does.
        var video = Add("videoGen", data: ("videoMode", "firstLast"));
        var sources = new[]
        {
            Add("image", data: ("assetPath", "/a.png")), Add("character", data: ("imageUrl", "/c.png")),
            Add("video", data: ("videoUrl", "/v.mp4")), Add("audio", data: ("audioUrl", "/s.mp3"))
        };
        // These connections carry no role, so roles are derived from each source type.
        foreach (var source in sources) Connect(source, video);
        var image = Add("imageGen");
        foreach (var (type, data) in new[] { ("imageGen", "/g.png"), ("scene", "/s.png") })
            Connect(Add(type, NodeRunState.Completed, ("imageUrl", data)), image);

        // Image maps to firstFrame, character to lastFrame, video to camera and audio to voice.
        Assert.Equal(["firstFrame", "lastFrame", "camera", "voice"], NodeInputBindingService.Bind(_canvas, video.Id).Bindings.Select(item => item.Role));
        // A derived image role is stored on the target, keyed by the source node id.
        Assert.Equal("lastFrame", video.Data[$"h3ImageRole:node:{sources[1].Id:N}"]);
        // With false as the third argument, roles are still reported (generated image as
        // reference, scene as character), but the next line shows nothing is written to the
        // target's data.
        Assert.Equal(["reference", "character"], NodeInputBindingService.Bind(_canvas, image.Id, false).Bindings.Select(item => item.Role));
        Assert.Empty(image.Data);
    }

    [Fact]
    public void BindingRefusesUnreadySourcesAndKeepsManualPrompts()
    {
        var target = Add("imageGen");
        target.ImagePrompt = "手写提示词";
        // A running source is not ready even though it already has a URL.
        var pending = Add("imageGen", NodeRunState.Running, ("imageUrl", "/x.png"));
        var empty = Add("image");
        var text = Add("script");
        text.Content = "剧本";
        Connect(pending, target);
        Connect(empty, target);
        Connect(text, target, "script");

        // The script text does not overwrite the handwritten prompt, and upstreamCount is written
        // even though binding fails.
        var result = NodeInputBindingService.Bind(_canvas, target.Id);

        Assert.False(result.IsValid);
        Assert.Equal(["binding_source_not_ready", "binding_value_missing"], result.Issues.Select(issue => issue.Code));
        Assert.Equal("手写提示词", target.ImagePrompt);
        Assert.Equal("3", target.Data["upstreamCount"]);
        // An unknown target id yields exactly one issue.
        Assert.Equal("binding_target_missing", Assert.Single(NodeInputBindingService.Bind(_canvas, Guid.NewGuid()).Issues).Code);
    }

    [Theory]
    [InlineData("missing", "node_missing")]
    [InlineData("prompt", "recipe_node_type")]
    [InlineData("", "recipe_definition_required")]
    [InlineData("long", "recipe_too_large")]
    [InlineData("unbound", "recipe_inputs_unavailable")]
    public void RecipeRefusesWhatItCannotCompile(string setup, string code)
    {
        // The empty setup leaves an imageGen without recipe data, which gives
        // recipe_definition_required.
        var node = Add(setup == "prompt" ? "prompt" : "imageGen");
        if (setup is "long" or "unbound")
        {
            // A 121-character recipe id is over the size limit.
            node.Data["recipeId"] = setup == "long" ? new string('r', 121) : "r";
            node.Data["recipeVersion"] = "1";
            node.Data["recipeTaskBrief"] = "生成";
        }
        // An image node with no asset path leaves the recipe inputs unbound.
        if (setup == "unbound") Connect(Add("image"), node);

        var recipe = AgentProductionRecipe.Compile(_canvas, setup == "missing" ? Guid.NewGuid() : node.Id);

        // Every refusal reports its code with an empty fingerprint.
        Assert.Equal((false, code, ""), (recipe.Success, recipe.Code, recipe.Fingerprint));
    }
}
