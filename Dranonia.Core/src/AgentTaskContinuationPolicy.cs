/*
 * Classifies a user's short free-text reply as a confirmation, a cancellation or a request to
 * start a new task. Each check trims the text, then compares it with fixed Chinese phrases or
 * prefixes.
 */
namespace Dranonia.Core;

public static class AgentTaskContinuationPolicy
{
    public static bool IsConfirmation(string? text)
    {
        var normalized = (text ?? string.Empty).Trim().TrimEnd('。', '！', '!', '.', ' ');
        // Any negation, hedge or question marker anywhere in the text disqualifies it, so a
        // cancellation or a qualified reply is never read as consent.
        if (normalized.Length == 0 || IsCancellation(normalized) || new[] { "不", "别", "暂缓", "等等", "稍后", "待会", "先不要", "还没", "尚未", "拒绝", "修改", "但是", "不过", "如果", "是否", "吗", "？", "?" }.Any(normalized.Contains))
        {
            return false;
        }

        return normalized
            is "确认" or "同意" or "可以" or "继续" or "好的" or "采用" or "确认采用" or "确认继续" or "好" or "没问题"
            || new[] { "确认采用", "同意采用", "采用这个", "采用当前", "按这个继续", "按当前方案继续" }.Any(normalized.StartsWith);
    }

    public static bool IsCancellation(string? text)
    {
        // Only exact whole-phrase matches count, and trailing ASCII periods are not stripped here.
        var normalized = (text ?? string.Empty).Trim().TrimEnd('。', '！', '!');
        return normalized is "取消" or "停止" or "算了" or "取消任务" or "不要继续" or "取消当前任务" or "停止当前任务";
    }

    public static bool StartsNewTask(string? text)
    {
        var normalized = (text ?? string.Empty).Trim();
        return new[] { "新任务", "另一个任务", "换个任务", "重新开始", "换一个故事", "换题材" }.Any(normalized.StartsWith);
    }
}
