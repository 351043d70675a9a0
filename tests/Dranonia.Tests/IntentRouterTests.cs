/*
 * Tests AgentAutomationIntentRouter, which reads Chinese chat commands into node-creation,
 * canvas-read, model-execution and selected-node-update intents. It also tests
 * AgentGenerationCapabilityRegistry, which matches model mentions to known models for a node type.
 * The continuation methods take the first message plus a follow-up answer and rebuild the intent
 * from both. That answer may be a token such as "model:", "ratio:", "duration:" or "switch_node:",
 * or it may be free text.
 */
namespace Dranonia.Tests;

public sealed class IntentRouterTests
{
    [Fact]
    public void ChatCommandIsReadAsNodeCreation()
    {
        // One sentence carries the node type, title, prompt, ratio, duration, a uniquely matched
        // model and an execute request. The prompt ends at the comma before "16:9".
        Assert.True(AgentAutomationIntentRouter.TryParseNodeCreation(
            "创建一个视频生成节点，标题为海边，提示词：海边日落，16:9，时长8秒，使用 Seedance 2.0 Fast，然后立即生成", out var intent));

        Assert.Equal(("videoGen", "海边", "海边日落", "16:9", 8, true), (intent.NodeType, intent.Title, intent.Prompt, intent.Ratio, intent.DurationSeconds, intent.RequestExecution));
        Assert.Equal(AgentModelMatchKind.Unique, intent.ModelMatch.Kind);
        Assert.Equal("seedance2.0fast", intent.ModelMatch.Model!.Key);
        Assert.False(intent.HasUnresolvedModelMention);
    }

    [Theory]
    [InlineData("在画布上创建一个节点", true)]
    [InlineData("生成一段文案", false)]
    [InlineData("用本地 z-image 生成一只猫", true)]
    [InlineData("  ", false)]
    public void AutomationNeedsVerbAndObjectOrModelExecution(string text, bool expected)
        => Assert.Equal(expected, AgentAutomationIntentRouter.LooksLikeAutomationCommand(text));

    [Theory]
    [InlineData("读取当前画布，不要修改", "summary")]
    [InlineData("查看当前画布选中的节点", "neighborhood")]
    [InlineData("检查当前画布概况和选中节点", "summary")]
    [InlineData("读取当前画布并修改标题", null)]
    [InlineData("读取这个文件", null)]
    public void CanvasReadIsRecognisedOnlyWithoutMutation(string text, string? mode)
    {
        Assert.Equal(mode is not null, AgentAutomationIntentRouter.TryParseCanvasRead(text, out var actual));
        Assert.Equal(mode ?? string.Empty, actual);
    }

    [Theory]
    [InlineData("用本地 Z-Image 基础版生成海报", "z-image-quality-local")]
    [InlineData("zimage 出图", "z-image-turbo-local")]
    public void LocalModelExecutionPicksTheVariant(string text, string key)
    {
        Assert.True(AgentAutomationIntentRouter.TryParseModelExecution(text, out var intent));
        Assert.Equal(("imageGen", key), (intent.NodeType, intent.ModelKey));
    }

    [Fact]
    public void NodeCreationRules()
    {
        // The negation before the later execute word wins, so RequestExecution stays false even
        // though 立即生成 appears afterwards.
        AgentAutomationIntentRouter.TryParseNodeCreation("创建生图节点，提示词：猫，先不要生成，稍后立即生成", out var negated);
        Assert.Equal(("imageGen", "猫", false), (negated.NodeType, negated.Prompt, negated.RequestExecution));

        // For a generation node, 内容 is not read as the prompt. For a prompt node, 内容为 is read, and
        // the curly quotes and everything after the next comma are dropped.
        AgentAutomationIntentRouter.TryParseNodeCreation("创建生图节点，内容：猫", out var generation);
        Assert.Equal(string.Empty, generation.Prompt);
        AgentAutomationIntentRouter.TryParseNodeCreation("新建提示词节点，内容为“雨夜街头”，其他", out var prompt);
        Assert.Equal(("prompt", "雨夜街头"), (prompt.NodeType, prompt.Prompt));

        // A video model named on an image node is left as an unresolved mention. A bare "seedance"
        // on a video node matches several models, so the result is Ambiguous with no model chosen.
        AgentAutomationIntentRouter.TryParseNodeCreation("创建生图节点，使用seedance", out var crossType);
        Assert.True(crossType.HasUnresolvedModelMention);
        AgentAutomationIntentRouter.TryParseNodeCreation("创建视频生成节点，模型 seedance", out var ambiguous);
        Assert.Equal(AgentModelMatchKind.Ambiguous, ambiguous.ModelMatch.Kind);
        Assert.Null(ambiguous.ModelMatch.Model);

        // An unsupported node type such as 剧本, or empty text, is not read as a node creation.
        Assert.False(AgentAutomationIntentRouter.TryParseNodeCreation("创建一个剧本节点", out _));
        Assert.False(AgentAutomationIntentRouter.TryParseNodeCreation("", out _));
    }

    [Fact]
    public void NodeCreationContinuationAppliesTheAnswer()
    {
        const string original = "创建视频生成节点，提示词：海浪，16:9";

        // A cancel word in the answer ends the flow as handled. A "model:" token supplies the
        // model while the original prompt and ratio survive, and the rebuilt intent reports
        // JimengRequested.
        var cancelled = AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, "请取消吧");
        Assert.True(cancelled.Handled && cancelled.Cancelled);

        var model = AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, "视频模型：model:seedance2.0");
        Assert.Equal(("videoGen", "海浪", "16:9", "seedance2.0"), (model.Intent!.NodeType, model.Intent.Prompt, model.Intent.Ratio, model.Intent.ModelMatch.Model!.Key));
        Assert.True(model.Intent.JimengRequested);

        // switch_node changes the type to imageGen and clears the video model match, so no model
        // is carried across types.
        var switched = AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, "switch_node:imageGen");
        Assert.Equal(("imageGen", AgentModelMatchKind.None), (switched.Intent!.NodeType, switched.Intent.ModelMatch.Kind));

        // Free-text answers and "duration:" tokens both update ratio and duration. A 即梦 mention in
        // the original message keeps JimengRequested set even when the answer is only a ratio.
        var free = AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, "比例 9:16，时长 10 秒");
        Assert.Equal(("9:16", 10), (free.Intent!.Ratio, free.Intent.DurationSeconds));
        Assert.Equal(12, AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, "duration:12").Intent!.DurationSeconds);
        Assert.True(AgentAutomationIntentRouter.ResolveNodeCreationContinuation("创建即梦视频节点，提示词：海浪", "ratio:9:16").Intent!.JimengRequested);

        // An original message that is not a node creation, or a blank answer, leaves the
        // continuation unhandled.
        Assert.False(AgentAutomationIntentRouter.ResolveNodeCreationContinuation("你好", "model:seedance2.0").Handled);
        Assert.False(AgentAutomationIntentRouter.ResolveNodeCreationContinuation(original, " ").Handled);
    }

    [Fact]
    public void SelectedNodeUpdateReadsFieldsForTheNodeType()
    {
        // The spaced "9 : 16" is normalised, and for videoGen one ratio sets both the seedance and
        // h3 ratio fields. The duration goes to h3Duration and the title to the plain title field.
        Assert.True(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("把比例改成 9 : 16，时长改为10秒，标题为黄昏", "videoGen", out var video));
        Assert.Equal("9:16", video.Fields["data.seedanceRatio"]);
        Assert.Equal("9:16", video.Fields["data.h3Ratio"]);
        Assert.Equal("10", video.Fields["data.h3Duration"]);
        Assert.Equal("黄昏", video.Fields["title"]);

        // 图生图 switches an imageGen node to reference mode, and the prompt is written to both
        // imagePrompt and input.
        Assert.True(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("改为图生图，提示词：猫", "imageGen", out var image));
        Assert.Equal(("reference", "猫", "猫"), (image.Fields["data.imageMode"], image.Fields["imagePrompt"], image.Fields["input"]));

        // Naming an image model for a video node still returns true, but the result carries a
        // conflict message and no fields.
        Assert.True(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("改用 seedream 5.0 模型", "videoGen", out var conflict));
        Assert.NotEmpty(conflict.Conflict);
        Assert.Empty(conflict.Fields);

        // Creation wording, a type with no update rules such as storyboard, or an edit with no
        // recognised field all return false.
        Assert.False(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("创建生图节点，比例改为 1:1", "imageGen", out _));
        Assert.False(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("比例改为 1:1", "storyboard", out _));
        Assert.False(AgentAutomationIntentRouter.TryParseSelectedNodeUpdate("改一下", "imageGen", out _));
    }

    [Fact]
    public void SelectedNodeUpdateContinuationLetsTheChoiceWin()
    {
        // The chosen model token overrides the model named in the first message. The ratio from
        // the first message is kept, and the earlier 立即生成 request is dropped.
        Assert.True(AgentAutomationIntentRouter.TryResolveSelectedNodeUpdateContinuation(
            "把模型改成 seedance 2.0，比例改为 1:1，立即生成", "视频模型：model:seedance2.0fast", "videoGen", out var intent));
        Assert.Equal(("seedance2.0fast", "1:1", false), (intent.Fields["data.seedanceModel"], intent.Fields["data.seedanceRatio"], intent.RequestExecution));

        // An unknown model token, or an answer with no token at all, fails.
        Assert.False(AgentAutomationIntentRouter.TryResolveSelectedNodeUpdateContinuation("改比例", "model:unknown", "videoGen", out _));
        Assert.False(AgentAutomationIntentRouter.TryResolveSelectedNodeUpdateContinuation("改比例", "随便", "videoGen", out _));
    }

    [Fact]
    public void ModelMentionsMatchExactlyThenByNearSpelling()
    {
        // "Seedence2.0mini" is not an exact key, so the near-spelling match finds seedance2.0mini.
        // OriginalMention holds the mention lowercased with the dot removed. "zimag" is too far
        // from any key to match, while "ZImage" reaches the turbo local model.
        var near = AgentGenerationCapabilityRegistry.ResolveMention("用 Seedence2.0mini 生成", "videoGen");
        Assert.Equal(("seedance2.0mini", "seedence20mini"), (near.Model!.Key, near.OriginalMention));
        Assert.Equal(AgentModelMatchKind.None, AgentGenerationCapabilityRegistry.ResolveMention("用 zimag 生成", "imageGen").Kind);
        Assert.Equal("z-image-turbo-local", AgentGenerationCapabilityRegistry.ResolveMention("用开源 ZImage", "imageGen").Model!.Key);
        // Find is scoped to node type, so a video key under imageGen returns null, and the key
        // lookup ignores case.
        Assert.Null(AgentGenerationCapabilityRegistry.Find("imageGen", "seedance2.0"));
        // ChoiceInput writes the label, an empty segment after "||", then the distinct display
        // names joined by "|". Seedance 2.0, found through two spellings, therefore appears once.
        Assert.Equal("模型||Seedance 2.0|Seedance 2.5", AgentGenerationCapabilityRegistry.ChoiceInput("模型",
            [AgentGenerationCapabilityRegistry.Find("videoGen", "seedance2.0")!, AgentGenerationCapabilityRegistry.Find("videoGen", "SEEDANCE2.0")!, AgentGenerationCapabilityRegistry.Find("videoGen", "seedance2.5")!]));
    }
}
