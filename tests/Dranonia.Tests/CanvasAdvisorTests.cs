/*
 * Checks that LocalCanvasAdvisor's summary counts nodes, connections and generation nodes still
 * awaiting configuration, and that its steps follow the canvas: an empty canvas gets four starter
 * steps, and a canvas whose gaps are filled gets a single step.
 */
namespace Dranonia.Tests;

public sealed class CanvasAdvisorTests
{
    [Fact]
    public void EmptyCanvasGetsTheStarterSteps()
    {
        var advice = new LocalCanvasAdvisor().Advise(new CanvasDocument(), "怎么连线？");

        Assert.Equal("当前画布：0 个节点、0 条连线、0 个待配置模型节点。", advice.Summary);
        Assert.Equal(4, advice.Steps.Count);
        Assert.StartsWith("先在剧本节点填写", advice.Steps[0]);
        Assert.StartsWith("使用底部“连线”工具", advice.Steps[^1]);
    }

    [Fact]
    public void AdviceFollowsTheCanvasState()
    {
        var storyboard = new CanvasNode { Type = "storyboard" };
        var canvas = new CanvasDocument
        {
            Nodes =
            {
                new CanvasNode { Type = "script", Content = "剧本" }, storyboard, new CanvasNode { Type = "prompt" },
                new CanvasNode { Type = "imageGen", Title = "海报", State = NodeRunState.Ready }, new CanvasNode { Type = "videoGen", Title = "成片", State = NodeRunState.Completed }
            }
        };

        var before = new LocalCanvasAdvisor().Advise(canvas, "保存");
        // Only the Ready imageGen counts as awaiting configuration; the Completed videoGen does
        // not.
        Assert.Equal("当前画布：5 个节点、0 条连线、1 个待配置模型节点。", before.Summary);
        Assert.Equal(["选中分镜脚本并运行；离线编排器会写入可继续编辑的镜头。", "海报 尚待配置本地生成运行时；当前不会伪造生成结果。", "使用 Ctrl+S 或“文件 > 保存”；恢复快照前会先留存当前本地版本。"], before.Steps);

        // Giving the storyboard a shot and completing the image node clears both pending steps,
        // and with an empty message no save step appears either.
        storyboard.StoryboardShots.Add(new StoryboardShotRecord());
        canvas.Nodes[3].State = NodeRunState.Completed;
        Assert.StartsWith("主链已具备本地创作输入", Assert.Single(new LocalCanvasAdvisor().Advise(canvas, "").Steps));
    }
}
