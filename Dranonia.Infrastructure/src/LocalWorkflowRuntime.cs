using System.Threading;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Deterministic local orchestration only. It never contacts a remote service or fabricates
/// media; use it for non-generative processing and installation/demo workflows.
/// </summary>
public sealed class LocalWorkflowRuntime : INodeRuntime
{
    public string RuntimeId => "local-workflow";

    public async Task<NodeTaskResult> RunAsync(CanvasNode node, string input, CancellationToken cancellationToken = default)
    {
        // The delay runs before the input check, so even empty input waits 180 ms. Cancellation
        // during it throws instead of returning a result.
        await Task.Delay(TimeSpan.FromMilliseconds(180), cancellationToken);
        if (string.IsNullOrWhiteSpace(input))
            return new NodeTaskResult(false, ErrorSummary: "需要先连接或填写上游素材/结果，才能执行本地工作流。");

        var outcome = node.Type switch
        {
            "splatPrep" => "已整理 3DGS 结算输入",
            "panorama" => "已生成导演台本地编排",
            "videoEdit" => "已生成视频剪辑本地编排",
            "final" => "已生成最终投产清单",
            _ => "已完成本地工作流处理"
        };
        // Output is the type's outcome line, a blank line, then the trimmed input.
        return new NodeTaskResult(true, $"{outcome}\n\n{input.Trim()}");
    }
}
