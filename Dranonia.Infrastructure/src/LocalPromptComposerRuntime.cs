using System.Threading;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Deterministic offline image/grid prompt composer. It never contacts a remote service.
/// </summary>
public sealed class LocalPromptComposerRuntime : INodeRuntime
{
    public string RuntimeId => "local-prompt-composer";

    public Task<NodeTaskResult> RunAsync(CanvasNode node, string input, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Line breaks collapse into single spaces and blank lines drop, so the subject fits on one
        // prompt line.
        var subject = string.Join(
            " ",
            input.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Fails with TerminalState Ready so the node can be filled in and run again.
        if (string.IsNullOrWhiteSpace(subject))
            return Task.FromResult(new NodeTaskResult(
                false,
                ErrorSummary: "请先填写提示词，或连接含内容的上游分镜/素材节点。",
                TerminalState: NodeRunState.Ready));

        // Only "grid" nodes get the grid spec; every other type gets the image prompt.
        var result = node.Type == "grid"
            ? string.Join("\n", "九宫格一致性规格（本地编排）", $"核心画面：{subject}", "九格约束：主体、角色特征、场景和光影保持一致；仅变化镜位、景别和动作阶段。", "建议顺序：远景建立 → 中景动作 → 特写情绪 → 关键细节 → 转场备用。")
            : string.Join("\n", "画面提示词（本地编排）", $"画面主体：{subject}", "镜头约束：明确主体、动作、环境、光影与景别，并保留上游分镜的连续性。", "一致性约束：不改变已定义角色/场景资产；不添加无关人物、文字或水印。");
        return Task.FromResult(new NodeTaskResult(true, result));
    }
}
