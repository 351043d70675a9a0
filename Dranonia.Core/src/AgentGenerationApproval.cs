/*
 * Summarizes the canvas nodes of type imageGen or videoGen for an approval prompt. Each node is
 * reduced to a kind, provider and model read from its Data, and nodes with equal triples are
 * counted into groups. DescribeGroups renders one bulleted line per group. NodeCount and
 * EstimatedCalls both equal the number of generation nodes, assuming one call per node.
 */
namespace Dranonia.Core;

public sealed record AgentGenerationApprovalSummary(int NodeCount, int EstimatedCalls, IReadOnlyList<AgentGenerationApprovalGroup> Groups)
{
    public static AgentGenerationApprovalSummary Build(IEnumerable<CanvasNode> nodes)
    {
        var generation = nodes.Where(node => node.Type is "imageGen" or "videoGen").ToArray();
        var rows = generation.Select(node =>
        {
            var kind = node.Type == "imageGen" ? "图片" : "视频";
            // Keys are tried in order, so a type-specific key wins over the generic one; e.g. a
            // blank imageProvider with provider " fal " yields "fal".
            var provider = First(node, node.Type == "imageGen" ? ["imageProvider", "provider"] : ["videoProvider", "provider"]);
            var model = First(node, node.Type == "imageGen"
                ? ["imageModel", "seedreamModel", "zImageModel", "model"]
                : ["seedanceModel", "h3Model", "videoModel", "model"]);
            return new { Kind = kind, Provider = provider, Model = model };
        }).ToArray();
        // Grouping is case-sensitive, but provider and model sort case-insensitively, so names
        // that differ only in case form separate groups placed side by side.
        var groups = rows
            .GroupBy(item => new { item.Kind, item.Provider, item.Model })
            .OrderBy(group => group.Key.Kind, StringComparer.Ordinal)
            .ThenBy(group => group.Key.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Model, StringComparer.OrdinalIgnoreCase)
            .Select(group => new AgentGenerationApprovalGroup(group.Key.Kind, group.Key.Provider, group.Key.Model, group.Count()))
            .ToArray();
        return new AgentGenerationApprovalSummary(generation.Length, generation.Length, groups);
    }

    public string DescribeGroups() =>
        Groups.Count == 0
            ? "- 未识别到生成模型"
            : string.Join("\n", Groups.Select(group => $"- {group.Kind} · {group.Provider} / {group.Model}：{group.Count} 次"));

    /// <summary>
    /// Returns the first non-blank value, trimmed, or the fallback label when no key holds one.
    /// </summary>
    private static string First(CanvasNode node, IReadOnlyList<string> keys)
    {
        foreach (var key in keys)
        {
            if (node.Data.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return "未指定";
    }
}

public sealed record AgentGenerationApprovalGroup(string Kind, string Provider, string Model, int Count);
