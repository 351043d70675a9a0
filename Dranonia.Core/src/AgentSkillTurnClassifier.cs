/*
 * Classifies a chat turn by keyword matching on Chinese phrases. It checks whether the turn asks
 * to change the canvas, whether it is purely conversational (an empty message, a greeting, a help
 * question or a skill selection), and whether it only selects a skill. Each check first removes
 * all whitespace, so a phrase split by spaces still matches, and the phrase lists use
 * case-insensitive substring search.
 */
using System.Linq;

namespace Dranonia.Core;

public static class AgentSkillTurnClassifier
{
    private static readonly string[] CanvasWritePhrases =
    [
        "写到画布",
        "写入画布",
        "放到画布",
        "放进画布",
        "添加到画布",
        "保存到画布",
        "创建节点",
        "添加节点",
        "更新节点",
        "修改节点",
        "覆盖节点"
    ];

    private static readonly string[] RevisionPhrases =
    [
        "修改",
        "调整",
        "重写",
        "改为",
        "改成",
        "变成",
        "增加",
        "新增",
        "添加",
        "加入",
        "更新",
        "替换",
        "重新写"
    ];

    private static readonly string[] ArtifactPhrases =
    [
        "故事",
        "剧本",
        "脚本",
        "角色",
        "场景",
        "道具",
        "分镜",
        "提示词"
    ];

    private static readonly string[] InformationPhrases =
    [
        "怎么使用",
        "如何使用",
        "怎么用",
        "如何用",
        "使用方法",
        "使用说明",
        "介绍一下",
        "解释一下",
        "解释下",
        "有什么功能",
        "能做什么",
        "是做什么",
        "如何开始",
        "怎么开始",
        "流程是什么",
        "有哪些步骤"
    ];

    public static bool RequestsCanvasMutation(string? text)
    {
        // A turn requests mutation if it contains a direct canvas or node write phrase, or if it
        // mentions both an artifact word such as 故事 and a revision verb such as 修改. So "修改 故事"
        // matches after whitespace removal, while "故事" alone does not.
        string value = new string((text ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (CanvasWritePhrases.Any(phrase => value.Contains(phrase, System.StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return ArtifactPhrases.Any(artifact => value.Contains(artifact, System.StringComparison.OrdinalIgnoreCase))
            && RevisionPhrases.Any(verb => value.Contains(verb, System.StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsConversationOnly(string? text)
    {
        string value = (text ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return true;
        }

        // Leading and trailing full-width and ASCII end punctuation is stripped, so "你好！" becomes
        // "你好". Input that is only punctuation counts as conversation.
        string compact = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray())
            .Trim('。', '！', '!', '？', '?');
        if (compact.Length == 0)
        {
            return true;
        }

        if (IsSkillSelectionOnly(compact))
        {
            return true;
        }

        // This pattern check is exact and case-sensitive, unlike the phrase lists, so "Hello" or
        // "你好呀" does not match here.
        if (compact is "使用" or "开始" or "你好" or "您好" or "hi" or "嗨" or "hello")
        {
            return true;
        }

        // Information phrases match anywhere in the text, so a longer request that contains one is
        // still treated as conversation-only.
        return InformationPhrases.Any(phrase => compact.Contains(phrase, System.StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsSkillSelectionOnly(string? text)
    {
        string value = new string((text ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray())
            .Trim('。', '！', '!', '？', '?');
        // Because whitespace is removed first, "使用 Skill：" also matches the "使用Skill：" prefix.
        return value.StartsWith("使用Skill：", System.StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("使用所选Skill", System.StringComparison.OrdinalIgnoreCase);
    }
}
