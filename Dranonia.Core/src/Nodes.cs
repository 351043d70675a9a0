/*
 * Holds a fixed list of 22 node definitions, each pairing a type key with a display title and a
 * group label, and looks them up by type.
 */
namespace Dranonia.Core;

public sealed record NodeDefinition(string Type, string Title, string Group);

public static class NodeCatalog
{
    public static readonly IReadOnlyList<NodeDefinition> All =
    [
        new NodeDefinition("script","剧本创作","创作"), new NodeDefinition("prompt","提示词","创作"),
        new NodeDefinition("character","角色设计","资产"), new NodeDefinition("scene","场景设计","资产"),
        new NodeDefinition("prop","道具设计","资产"), new NodeDefinition("assetDesign","资产设计","资产"),
        new NodeDefinition("image","导入图片","素材"), new NodeDefinition("video","导入视频","素材"),
        new NodeDefinition("audio","音频","素材"), new NodeDefinition("storyboard","分镜脚本","生成"),
        new NodeDefinition("imageGen","图片生成","生成"), new NodeDefinition("videoGen","视频生成","生成"),
        new NodeDefinition("videoEdit","视频编辑","生成"), new NodeDefinition("dreaminaHd","即梦高清","生成"),
        new NodeDefinition("qwenMultiAngle","多角度生成","生成"), new NodeDefinition("kimodoMotion","动作生成","生成"),
        new NodeDefinition("panorama","全景生成","生成"), new NodeDefinition("splatPrep","3DGS 准备","工作流"),
        new NodeDefinition("splatFile","3DGS 文件","工作流"), new NodeDefinition("dreaminaQueue","即梦队列","工作流"),
        new NodeDefinition("grid","网格布局","工作流"), new NodeDefinition("final","最终输出","输出")
    ];
    /// <summary>
    /// Linear search using ordinal ==. An unknown type never yields null; it gets a fresh
    /// definition whose title is the type itself and whose group is a catch-all label, so any node
    /// can still be displayed.
    /// </summary>
    public static NodeDefinition Get(string type) => All.FirstOrDefault(x => x.Type == type) ?? new NodeDefinition(type, type, "其他");
}
