/*
 * Builds offline advice for a canvas from its current nodes and the user's request text. Nodes are
 * grouped by their Type string, and one hint is added for each missing step of the main chain:
 * script content, a storyboard, storyboard shots, and prompt or grid nodes. Further hints cover
 * pending model-backed nodes and request keywords. If no hint applies, a single fallback hint is
 * returned. The summary counts nodes, connections and pending model-backed nodes.
 */
using Dranonia.Core;

namespace Dranonia.Infrastructure;

public sealed record LocalCanvasAdvice(string Summary, IReadOnlyList<string> Steps);

/// <summary>
/// Provides deterministic offline guidance from local project state only.
/// </summary>
public sealed class LocalCanvasAdvisor
{
    /// <summary>
    /// Ordinal comparison makes type matching case-sensitive, so "ImageGen" would not count as
    /// model-backed.
    /// </summary>
    private static readonly HashSet<string> ModelBackedTypes = new(StringComparer.Ordinal)
    {
        "imageGen", "dreaminaHd", "qwenMultiAngle", "videoGen", "kimodoMotion"
    };

    public LocalCanvasAdvice Advise(CanvasDocument canvas, string request)
    {
        var guidance = new List<string>();
        var scripts = canvas.Nodes.Where(node => node.Type == "script").ToList();
        var storyboards = canvas.Nodes.Where(node => node.Type == "storyboard").ToList();
        var production = canvas.Nodes.Where(node => node.Type is "prompt" or "grid").ToList();
        // Only Ready and RequiresConfiguration nodes of the listed types count here. Nodes in other
        // states are left out of both the hint and the summary count.
        var modelBacked = canvas.Nodes.Where(node => ModelBackedTypes.Contains(node.Type) && node.State is NodeRunState.Ready or NodeRunState.RequiresConfiguration).ToList();

        // One script node with non-blank content is enough to suppress this hint.
        if (scripts.Count == 0 || scripts.All(node => string.IsNullOrWhiteSpace(node.Content)))
            guidance.Add("先在剧本节点填写本地创作依据，再运行分镜脚本。");
        // The shots hint is only considered when storyboards exist, and it fires only if every
        // storyboard has zero shots.
        if (storyboards.Count == 0)
            guidance.Add("从底部添加菜单创建“分镜脚本”，并将剧本连线到分镜。");
        else if (storyboards.All(node => node.StoryboardShots.Count == 0))
            guidance.Add("选中分镜脚本并运行；离线编排器会写入可继续编辑的镜头。");
        if (production.Count == 0)
            guidance.Add("为需要生成的镜头创建画面提示词或九宫格节点。");
        // Only the first three titles are named, but the summary count still covers all of them;
        // with five pending nodes, three titles are listed and the summary says 5.
        if (modelBacked.Count > 0)
            guidance.Add($"{string.Join("、", modelBacked.Take(3).Select(node => node.Title))} 尚待配置本地生成运行时；当前不会伪造生成结果。");
        // Keyword checks are ordinal substring matches on the raw request, so request must not be
        // null.
        if (request.Contains("连线", StringComparison.Ordinal) || request.Contains("连接", StringComparison.Ordinal))
            guidance.Add("使用底部“连线”工具，先选来源再选目标；桌面端会按网页节点规则验证关系。");
        if (request.Contains("保存", StringComparison.Ordinal))
            guidance.Add("使用 Ctrl+S 或“文件 > 保存”；恢复快照前会先留存当前本地版本。");

        // Reached only when none of the checks above added a hint.
        if (guidance.Count == 0)
            guidance.Add("主链已具备本地创作输入；可检查选中节点后继续编辑，或运行已配置的离线节点。");

        return new LocalCanvasAdvice(
            $"当前画布：{canvas.Nodes.Count} 个节点、{canvas.Connections.Count} 条连线、{modelBacked.Count} 个待配置模型节点。",
            guidance);
    }
}
