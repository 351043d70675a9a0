/*
 * Node runtime that never runs anything: it always reports failure, with a configuration message
 * chosen by node type and the RequiresConfiguration state.
 */
using Dranonia.Core;

namespace Dranonia.Infrastructure;

public sealed class ExternalRuntimeRequired : INodeRuntime
{
    public string RuntimeId => "external-runtime-required";

    public Task<NodeTaskResult> RunAsync(CanvasNode node, string input, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var error = node.Type switch
        {
            "imageGen" or "dreaminaHd" or "qwenMultiAngle" => "该图片节点需要先在本地配置图片模型或 ComfyUI 连接，尚未提交生成请求。",
            "videoGen" => "该视频节点需要先在本地配置视频模型或服务连接，尚未提交生成请求。",
            "kimodoMotion" => "Kimodo 动作节点需要先配置本机 Kimodo 运行时，尚未启动模型。",
            _ => "此节点需要先配置对应运行时，尚未执行外部任务。"
        };
        // Failure is returned as a completed result instead of an exception.
        return Task.FromResult(new NodeTaskResult(false, ErrorSummary: error, TerminalState: NodeRunState.RequiresConfiguration));
    }
}
