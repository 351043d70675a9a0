/*
 * Tests WebNodeContract's per-type fields, connection table and layout figures, together with
 * NodeCatalog and NodeCapabilityRegistry. WriteField stores only the fields the node's type owns.
 * PrimaryInput picks the text a node passes on, which depends on its type.
 */
namespace Dranonia.Tests;

public sealed class NodeRulesTests
{
    [Fact]
    public void EditorWritesAndReadsAPromptNodesFields()
    {
        var node = new CanvasNode { Type = "imageGen" };

        // imageGen owns imagePrompt and imageRatio, so both are stored. content and
        // seedanceDuration belong to other types and are ignored, leaving Data with two entries.
        // imagePrompt is kept both on the ImagePrompt property and in Data.
        WebNodeContract.WriteField(node, "imagePrompt", "猫");
        WebNodeContract.WriteField(node, "imageRatio", "1:1");
        WebNodeContract.WriteField(node, "content", "不归它");
        WebNodeContract.WriteField(node, "seedanceDuration", "5");

        Assert.Equal(("猫", "猫", "1:1"), (node.ImagePrompt, node.Data["imagePrompt"], WebNodeContract.ReadField(node, "imageRatio")));
        Assert.Equal(("", 2), (node.Content, node.Data.Count));
        Assert.Equal("猫", WebNodeContract.PrimaryInput(node));
        Assert.Equal("imagePrompt", WebNodeContract.FieldsFor("imageGen")[0].Key);
    }

    [Theory]
    [InlineData("script", "storyboard", true)]
    [InlineData("storyboard", "script", false)]
    [InlineData("imageGen", "imageGen", true)]
    [InlineData("image", "splatPrep", true)]
    [InlineData("prompt", "splatPrep", false)]
    [InlineData("panorama", "final", false)]
    [InlineData(null, "final", false)]
    public void ConnectionsFollowTheFlowTable(string? source, string target, bool allowed)
        => Assert.Equal(allowed, WebNodeContract.CanConnect(source, target));

    [Fact]
    public void FieldOwnershipAndFallbacks()
    {
        Assert.True(WebNodeContract.OwnsField("final", "title"));
        Assert.False(WebNodeContract.OwnsField("videoGen", "imagePrompt"));
        // A final node's title goes into Data, and its PrimaryInput is empty even with Input set.
        // splatFile and splatPrep nodes instead fall back to Input.
        var final = new CanvasNode { Type = "final", Input = "旧输入" };
        WebNodeContract.WriteField(final, "title", "交付");
        Assert.Equal(("交付", ""), (final.Data["title"], WebNodeContract.PrimaryInput(final)));
        Assert.Equal("上游", WebNodeContract.PrimaryInput(new CanvasNode { Type = "splatFile", Input = "上游" }));
        Assert.Equal("上游", WebNodeContract.PrimaryInput(new CanvasNode { Type = "splatPrep", Input = "上游" }));
        Assert.Equal(("script", "剧本节点", false), (WebNodeContract.Nodes["script"].Type, WebNodeContract.Nodes["script"].Label, WebNodeContract.Nodes["script"].SupportsMedia));
        Assert.Equal((true, true), (WebNodeContract.FieldsFor("kimodoMotion")[0].Multiline, WebNodeContract.FieldsFor("kimodoMotion")[0].StoredInData));
    }

    [Fact]
    public void LayoutUsesAppearanceAndContentEstimates()
    {
        // character has a 1040 anchor offset and a 760 height estimate. A null type gives an
        // anchor of 520, splatFile an estimate of 380, and an unknown type lane 11 and accent
        // "#9D78FF".
        Assert.Equal((1040d, 760d), (WebNodeContract.OutputAnchorOffset("character"), WebNodeContract.EstimatedLayoutHeight("character")));
        Assert.Equal((520d, 380d, 11), (WebNodeContract.OutputAnchorOffset(null), WebNodeContract.EstimatedLayoutHeight("splatFile"), WebNodeContract.LayoutLane("unknown")));
        Assert.Equal("#9D78FF", WebNodeContract.AppearanceFor("mystery").Accent);
    }

    [Fact]
    public void CatalogAndCapabilitiesKnowTheirTypes()
    {
        // Get matches type case-sensitively, so "Storyboard" gets an entry titled with the raw
        // type in the 其他 group.
        Assert.Equal(("分镜脚本", "生成"), (NodeCatalog.Get("storyboard").Title, NodeCatalog.Get("storyboard").Group));
        Assert.Equal(("Storyboard", "其他"), (NodeCatalog.Get("Storyboard").Title, NodeCatalog.Get("Storyboard").Group));
        // videoGen is automatable, credit consuming and has four input ports. Its reference-image
        // port accepts the lastFrame role. panorama has no capability entry, so TryGet is false
        // and Get returns null.
        Assert.True(NodeCapabilityRegistry.TryGet("videoGen", out var video));
        Assert.Equal((true, NodeAutomationRisk.CreditConsuming, 4), (video.SupportsAutomation, video.Risk, video.Inputs.Count));
        Assert.Contains("lastFrame", video.Inputs.Single(port => port.Name == "reference-image").AcceptedRoles);
        Assert.False(NodeCapabilityRegistry.TryGet("panorama", out _));
        Assert.Null(NodeCapabilityRegistry.Get("panorama"));
    }
}
