/*
 * Tests AgentRuntimePreflight, which checks canvas nodes against an AgentRuntimeAvailability
 * snapshot and reports issue codes. The same file also covers its model and credential lookup and
 * AgentCanvasRevision. Each test adds nodes to its own _canvas through Add, builds a snapshot with
 * Runtime that fills only the dictionaries it needs, and compares the sorted issue codes.
 */
namespace Dranonia.Tests;

public sealed class PreflightTests
{
    private readonly CanvasDocument _canvas = new();

    /// <summary>
    /// Image and video prompts are pre-filled, so prompt checks don't add codes unless a test
    /// clears them. Each data pair is written into node.Data.
    /// </summary>
    private CanvasNode Add(string type, params (string Key, string Value)[] data)
    {
        var node = new CanvasNode { Type = type, Title = type, ImagePrompt = "猫", VideoPrompt = "海浪" };
        foreach (var (key, value) in data) node.Data[key] = value;
        _canvas.Nodes.Add(node);
        return node;
    }

    /// <summary>
    /// Any dictionary left null becomes empty, the check time is fixed at UnixEpoch, and per-node
    /// capabilities may stay null.
    /// </summary>
    private static AgentRuntimeAvailability Runtime(
        Dictionary<string, bool?>? credentials = null, Dictionary<string, bool?>? localModels = null,
        Dictionary<Guid, AgentRuntimeNodeCapabilities>? capabilities = null, Dictionary<string, IReadOnlySet<string>>? known = null)
        => new(credentials ?? [], localModels ?? [], known ?? [], DateTimeOffset.UnixEpoch, capabilities);

    /// <summary>
    /// Codes are sorted so the asserts don't depend on report order. A null scope checks the whole
    /// canvas.
    /// </summary>
    private string[] Codes(AgentRuntimeAvailability runtime, IReadOnlyCollection<Guid>? scope = null)
        => AgentRuntimePreflight.Evaluate(_canvas, scope, runtime).Issues.Select(issue => issue.Code).Order().ToArray();

    /// <summary>
    /// Node data that selects the jimeng template on seedance2.0 with the given duration and ratio.
    /// </summary>
    private static (string, string)[] Jimeng(string duration, string ratio = "16:9")
        => [("videoTemplate", "jimeng"), ("jimengModelVersion", "seedance2.0"), ("seedanceDuration", duration), ("seedanceRatio", ratio)];

    [Fact]
    public void ConfiguredCanvasIsReadyAtItsRevision()
    {
        var prompt = new CanvasNode { Type = "prompt", Content = "海浪" };
        _canvas.Nodes.Add(prompt);
        var video = Add("videoGen", Jimeng("5"));
        // The video prompt is cleared; the connected prompt node over a "prompt" connection has to
        // supply it for the report to be ready.
        video.VideoPrompt = "";
        _canvas.Connections.Add(new(prompt.Id, video.Id, "prompt"));

        var report = AgentRuntimePreflight.Evaluate(_canvas, null, Runtime(known: new() { ["videoGen"] = new HashSet<string> { "seedance2.0" } }));

        Assert.True(report.IsReady);
        Assert.Equal(("ready", "模型、引用与运行前置条件检查通过。"), (report.Status, report.Describe()));
        // The report carries the revision of the canvas it checked, so a result can be matched to
        // the canvas state it came from.
        Assert.Equal(AgentCanvasRevision.Compute(_canvas), report.Revision);
    }

    [Fact]
    public void CredentialMustBeConfirmedForHostedModels()
    {
        Add("imageGen", ("imageModel", "banana-2"));

        // The credential key for this model has three states: false means not configured, absent
        // means unverified, and true passes.
        Assert.Equal(["channel_not_configured"], Codes(Runtime(credentials: new() { ["starhub-image-api-key"] = false })));
        Assert.Equal(["channel_unverified"], Codes(Runtime()));
        Assert.Empty(Codes(Runtime(credentials: new() { ["starhub-image-api-key"] = true })));
    }

    [Theory]
    [InlineData("", "16:9", "duration_required")]
    [InlineData("-1", "16:9", "duration_required")]
    [InlineData("20", "16:9", "duration_unsupported")]
    [InlineData("3.5", "16:9", "duration_unsupported")]
    [InlineData("5", "4:3", "ratio_unsupported")]
    [InlineData("15", "1:1", null)]
    public void VideoDurationAndRatioFollowTheModel(string duration, string ratio, string? code)
    {
        Add("videoGen", Jimeng(duration, ratio));

        Assert.Equal(code is null ? [] : [code], Codes(Runtime()));
    }

    [Fact]
    public void HarnessCapabilitiesOverrideTheRegistry()
    {
        // Duration 20 and ratio 4:3 fail under the registry in the theory above. Here the node's
        // capabilities (maximum 30, ratios {4:3}) allow them, so neither code appears. The codes
        // that do appear come from the mode, the 4k resolution, the missing reference file and
        // references being unsupported.
        var video = Add("videoGen", Jimeng("20", "4:3"));
        video.Data["seedanceResolution"] = "4k";
        _canvas.Connections.Add(new(Add("image", ("assetPath", "/missing/ref.png")).Id, video.Id, ""));
        var caps = new AgentRuntimeNodeCapabilities("reference", Modes: new HashSet<string> { "text" }, MaximumDuration: 30,
            Ratios: new HashSet<string> { "4:3" }, Resolutions: new HashSet<string> { "1080p" }, SupportsReference: false);

        Assert.Equal(["mode_unsupported", "reference_missing", "references_unsupported", "resolution_unsupported"],
            Codes(Runtime(capabilities: new() { [video.Id] = caps })));
    }

    [Fact]
    public void LocalModelsMustBeReady()
    {
        // Same three-state rule as credentials, keyed by the model profile. A capability with
        // LocalModelReady set clears the check even though the profile has no entry.
        var video = Add("videoGen", ("videoProvider", "minimax-h3-local"), ("h3ModelProfile", "minimax-h3-high-bf16"), ("h3Duration", "5"));

        Assert.Equal(["local_model_not_ready"], Codes(Runtime(localModels: new() { ["minimax-h3-high-bf16"] = false })));
        Assert.Equal(["local_model_unverified"], Codes(Runtime()));
        Assert.Empty(Codes(Runtime(capabilities: new() { [video.Id] = new("text", LocalModelReady: true) })));
    }

    [Fact]
    public void ModelAndScopeRules()
    {
        var image = Add("imageGen");
        // A generator with no model is flagged unless the node's capabilities say the model is
        // implicit.
        Assert.Equal(["model_required"], Codes(Runtime()));
        Assert.Empty(Codes(Runtime(capabilities: new() { [image.Id] = new("text", ImplicitModel: true) })));

        image.Data["imageModel"] = "z-image-turbo-local";
        // Only a known-models list that exists and lacks the model gives model_unavailable. With
        // no list, only the scope check fires, and an id missing from the canvas gives
        // node_missing.
        Assert.Equal(["model_unavailable"], Codes(Runtime(known: new() { ["imageGen"] = new HashSet<string> { "banana-2" } })));
        Assert.Equal(["node_missing"], Codes(Runtime(), [image.Id, Guid.NewGuid()]));
    }

    [Theory]
    [InlineData("imageGen", "gpt-image-2.5", "", "imagegen-api-key")]
    [InlineData("imageGen", "gemini-3.1-flash-image-preview", "", "apiyi-image-api-key")]
    [InlineData("imageGen", "dreamina-seedream-5-pro", "", "")]
    [InlineData("videoGen", "doubao-seedance-2-0-260128", "", "starhub-image-api-key")]
    [InlineData("videoGen", "agnes-video-v2.0", "", "agnes-api-key")]
    [InlineData("videoGen", "agnes-video-v2.0", "dreamina-cli", "")]
    public void CredentialFollowsModelAndProvider(string type, string model, string provider, string credential)
    {
        // Image models are read from imageModel and video models from seedanceModel.
        var node = new CanvasNode { Type = type, Data = { [type == "imageGen" ? "imageModel" : "seedanceModel"] = model, ["videoProvider"] = provider } };

        Assert.Equal((model, credential), (AgentRuntimePreflight.ModelFor(node), AgentRuntimePreflight.CredentialFor(node)));
    }

    [Fact]
    public void RevisionIgnoresOrderButNotContent()
    {
        var first = Add("prompt");
        var second = Add("script");
        var revision = AgentCanvasRevision.Compute(_canvas);

        // Reversing the node list keeps the revision, so node order is not part of it. Editing a
        // node's content changes it.
        _canvas.Nodes.Reverse();
        Assert.Equal(revision, AgentCanvasRevision.Compute(_canvas));
        second.Content = "新剧本";
        Assert.NotEqual(revision, AgentCanvasRevision.Compute(_canvas));
        Assert.NotEqual(revision, AgentCanvasRevision.Compute(new CanvasDocument { Nodes = { first, second } }));
    }
}
