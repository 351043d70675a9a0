namespace Dranonia.Core;

/// <summary>使用指定 key 和参数集合的视频生成模型。</summary>
/// <param name="NodeType">模型节点类型。</param>
/// <param name="Key">provider 模型 key。</param>
/// <param name="Label">展示名。</param>
/// <param name="Aliases">和模型能力无关的用户（说法）别名。</param>
/// <param name="Fields">模型要求的 provider 字段。</param>
/// <param name="MinimumDuration">最小时长限制。</param>
/// <param name="MaximumDuration">最大时长限制。</param>
/// <param name="Ratios">支持的画幅比例。</param>
public sealed record AgentGenerationModelDefinition(
    string NodeType,
    string Key,
    string Label,
    IReadOnlyList<string> Aliases,
    IReadOnlyDictionary<string, string> Fields,
    int? MinimumDuration = null,
    int? MaximumDuration = null,
    IReadOnlyList<string>? Ratios = null);

/// <summary>按用户输入或模型 key 匹配到的用户指定视频模型。</summary>
/// <param name="Kind">匹配结果类型。</param>
/// <param name="Model">唯一命中的模型。</param>
/// <param name="Candidates">名称别名等宽匹配候选。</param>
/// <param name="OriginalMention">匹配前的原始输入片段。</param>
public sealed record AgentGenerationModelMatch(
    AgentModelMatchKind Kind,
    AgentGenerationModelDefinition? Model,
    IReadOnlyList<AgentGenerationModelDefinition> Candidates,
    string OriginalMention = "")
{
    /// <summary>没有明确视频生成模型。</summary>
    public static AgentGenerationModelMatch None { get; } = new(AgentModelMatchKind.None, null, []);
}

/// <summary>模型匹配结果类型：未命中、唯一命中或多个候选并列。</summary>
public enum AgentModelMatchKind
{
    None,
    Unique,
    Ambiguous
}
