/*
 * Turns script text into at most six editable StoryboardShotRecord entries. It keeps the text
 * after the script marker, flattens the lines into one string, splits it into beats on Chinese and
 * ASCII sentence punctuation, and numbers each beat as a shot. Blank input fails with
 * TerminalState Ready. The result text is a fixed summary, and the shots travel in
 * StoryboardShots.
 */
using System.Threading;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Deterministically derives an editable starter shot list from local script text.
/// No network, API key, model asset, ComfyUI graph, or fabricated generation result is required.
/// </summary>
public sealed class LocalStoryboardRuntime : INodeRuntime
{
    public string RuntimeId => "local-storyboard";

    public Task<NodeTaskResult> RunAsync(CanvasNode node, string input, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        const string scriptMarker = "剧本文本：";
        // Only text after the first marker is kept, so any header that precedes it is dropped;
        // without a marker the whole input is used.
        var scriptText = input.Contains(scriptMarker, StringComparison.Ordinal)
            ? input[(input.IndexOf(scriptMarker, StringComparison.Ordinal) + scriptMarker.Length)..]
            : input;
        // Lines are trimmed, blank lines are dropped, and the rest are joined with spaces, so a
        // sentence broken across lines stays one beat.
        var source = string.Join(
            " ",
            scriptText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (string.IsNullOrWhiteSpace(source))
            return Task.FromResult(new NodeTaskResult(
                false,
                ErrorSummary: "请先填写分镜依据，或连接含内容的上游剧本节点。",
                TerminalState: NodeRunState.Ready));

        // "A。B！C" gives the beats A, B and C; eight sentences give only the first six.
        var beats = source
            .Split(['。', '！', '？', '；', '.', '!', '?', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(beat => !string.IsNullOrWhiteSpace(beat))
            .Take(6)
            .ToList();
        // Input made only of punctuation, such as "。。。", splits into nothing, so the whole source
        // becomes the single beat.
        if (beats.Count == 0) beats.Add(source);

        // Numbers are zero-padded from "01". Only the first shot gets 5s and the establishing
        // effect, and every later shot gets 4s.
        var records = beats
            .Select((beat, index) => new StoryboardShotRecord
            {
                Number = (index + 1).ToString("00"),
                Duration = index == 0 ? "5s" : "4s",
                Visual = beat,
                Effect = index == 0 ? "建立环境与主视觉，保持上游资产一致性" : "承接上一镜的角色、场景和动作连续性"
            })
            .ToList();

        var result = string.Join(
            "\n",
            "分镜脚本（本地编排）",
            $"已从本地剧本依据拆分 {records.Count} 个可编辑镜头。",
            "未调用外部模型；镜头时长、画面与特效可继续在分镜节点内调整。");
        return Task.FromResult(new NodeTaskResult(true, result, StoryboardShots: records));
    }
}
