/*
 * Tests that ProjectSaveSnapshot.Capture makes a deep copy: edits to the source after capture
 * never show in the copy, and ids are kept. Objects referenced twice in the source, such as one
 * canvas or one shot, stay one shared object in the copy. Connections are new objects that compare
 * equal. The copied Data dictionary treats k and K as different keys.
 */
namespace Dranonia.Tests;

public sealed class ProjectSnapshotTests
{
    [Fact]
    public void SnapshotIsADeepCopyThatKeepsSharing()
    {
        var shot = new StoryboardShotRecord { Visual = "夜" };
        var node = new CanvasNode { Type = "storyboard", Data = { ["k"] = "v" }, History = { "v1" }, StoryboardShots = { shot, shot } };
        var canvas = new CanvasDocument { Name = "画布", Nodes = { node }, Connections = { new(node.Id, node.Id, "r") } };
        var project = new DranoniaProject { Canvases = { canvas, canvas } };

        var copy = ProjectSaveSnapshot.Capture(project);
        node.Data["k"] = "改";
        node.History.Add("v2");
        shot.Visual = "昼";
        canvas.Nodes.Add(new CanvasNode());

        var copied = copy.Canvases[0].Nodes.Single();
        Assert.Equal((project.Id, node.Id, "v", "夜"), (copy.Id, copied.Id, copied.Data["k"], copied.StoryboardShots[0].Visual));
        Assert.Equal(["v1"], copied.History);
        Assert.Same(copy.Canvases[0], copy.Canvases[1]);
        Assert.Same(copied.StoryboardShots[0], copied.StoryboardShots[1]);
        Assert.NotSame(canvas.Connections[0], copy.Canvases[0].Connections[0]);
        Assert.Equal(canvas.Connections[0], copy.Canvases[0].Connections[0]);
        copied.Data["K"] = "大写";
        Assert.Equal(2, copied.Data.Count);
    }
}
