/*
 * Tests AgentWorkflowDraftNormalizer in two stages. ParseNodes turns a model's JSON array into
 * node drafts. Normalize then rewrites each draft's fields into canvas field names for its node
 * type, using the goal text to choose a model only when it names exactly one. The local Normalize
 * helper wraps a single node of a given type and returns its field map.
 */
using System.Text.Json;

namespace Dranonia.Tests;

public sealed class DraftNormalizerTests
{
    /// <summary>
    /// The helper builds a one-node draft with ref "n", an empty title and position 0,0. Single
    /// throws if the normalizer returns any number of nodes other than one.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Normalize(string goal, string type, Dictionary<string, string> fields, params CanvasWorkflowConnectionDraft[] connections)
        => AgentWorkflowDraftNormalizer.Normalize(goal, [new CanvasWorkflowNodeDraft("n", type, "", 0, 0, fields)], connections).Single().Fields!;

    [Fact]
    public void ModelDraftIsParsedAndNormalisedToCanvasFields()
    {
        // The input exercises the parser. The ref is trimmed, the string y "120" becomes 0, the
        // number count becomes the text "2", the nested object field is dropped, and the trailing
        // plain string element is skipped, leaving one node.
        var nodes = AgentWorkflowDraftNormalizer.ParseNodes(JsonSerializer.Deserialize<JsonElement>("""
            [{"ref":" v ","type":"videoGen","title":"海边","x":12.5,"y":"120","fields":{"duration":"5秒","aspectRatio":"9:16","count":2,"nested":{"a":1},"videoPrompt":" 海浪 "}},"跳过"]
            """));
        var draft = Assert.Single(nodes);
        Assert.Equal(("v", 12.5, 0d, "2"), (draft.Ref, draft.X, draft.Y, draft.Fields!["count"]));
        Assert.False(draft.Fields.ContainsKey("nested"));

        // The goal names Seedance 2.0 Fast together with 即梦. As a result, the video node gains the
        // jimeng template, the dreamina-cli provider, the model key in both model fields and
        // multimodal modes. The duration "5秒" is cut to its digits and the prompt is trimmed.
        var fields = AgentWorkflowDraftNormalizer.Normalize("用即梦 Seedance 2.0 Fast 生成", nodes, [new("img", "v")]).Single().Fields!;

        Assert.Equal("5", fields["data.seedanceDuration"]);
        Assert.Equal("9:16", fields["data.seedanceRatio"]);
        Assert.Equal("海浪", fields["videoPrompt"]);
        Assert.Equal(("jimeng", "dreamina-cli"), (fields["data.videoTemplate"], fields["data.videoProvider"]));
        Assert.Equal(("seedance2.0fast", "seedance2.0fast"), (fields["data.jimengModelVersion"], fields["data.seedanceModel"]));
        Assert.Equal(("multimodal2video", "multimodal"), (fields["data.jimengMode"], fields["data.seedanceMode"]));
    }

    [Fact]
    public void FieldNamesFollowTheNodeType()
    {
        // Short field names map according to node type. For imageGen, ratio becomes
        // data.imageRatio and model becomes data.imageModel.
        var image = Normalize("生成一张图", "imageGen", new() { ["ratio"] = "1:1", ["model"] = "banana-2", ["imageScale"] = "2K" });
        Assert.Equal(("1:1", "banana-2", "2K"), (image["data.imageRatio"], image["data.imageModel"], image["data.imageScale"]));

        // For videoGen, a ratio that already carries the "data." prefix and an "8 s" duration
        // still land on the seedance fields. With no jimeng mention, no video template is set.
        var video = Normalize("生成视频", "videoGen", new() { ["data.ratio"] = "16:9", ["seedanceDuration"] = "8 s", ["model"] = "x" });
        Assert.Equal(("16:9", "8", "x"), (video["data.seedanceRatio"], video["data.seedanceDuration"], video["data.seedanceModel"]));
        Assert.False(video.ContainsKey("data.videoTemplate"));
    }

    [Fact]
    public void OnlyAUniqueMentionOverridesTheDraftsModel()
    {
        // "GPT Image 2.5" names exactly one image model, so it replaces the draft's banana-2. A
        // bare "seedance" matches several video models, so the draft's "x" stays.
        Assert.Equal("gpt-image-2.5", Normalize("用 GPT Image 2.5 出图", "imageGen", new() { ["model"] = "banana-2" })["data.imageModel"]);
        Assert.Equal("x", Normalize("用 seedance 做视频", "videoGen", new() { ["model"] = "x" })["data.seedanceModel"]);

        // Mentioning 即梦 without a version keeps the draft's model and jimengMode, while
        // seedanceMode becomes "text". With no model in the draft, "Dreamina" yields seedance2.5.
        var kept = Normalize("用即梦做视频", "videoGen", new() { ["model"] = "seedance2.0", ["jimengMode"] = "image2video" });
        Assert.Equal(("seedance2.0", "image2video", "text"), (kept["data.jimengModelVersion"], kept["data.jimengMode"], kept["data.seedanceMode"]));
        Assert.Equal("seedance2.5", Normalize("Dreamina 视频", "videoGen", [])["data.seedanceModel"]);
    }
}
