/*
 * Decides whether a user's message should be answered as chat or passed to canvas automation
 * planning, by asking a language model for a small JSON verdict. RouteAsync builds the prompt from
 * the schema instructions, a canvas summary, the workspace context, recent turns and the user's
 * normalized text. TryParse turns the reply into a decision. If parsing fails, RouteAsync gives
 * the model exactly one repair turn before throwing.
 */
using System.Text.Json;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

public enum AgentSemanticRouteKind
{
    Chat,
    Automation
}

/// <summary>
/// UsedRepairAttempt is set to true only when the first reply failed to parse and the repair reply
/// succeeded.
/// </summary>
public sealed record AgentSemanticRouteDecision(
    AgentSemanticRouteKind Kind,
    string NormalizedCommand,
    string Reason,
    double Confidence,
    bool UsedRepairAttempt = false);

public sealed class AgentSemanticRouter
{
    private readonly AgentModelInvoker modelInvoker;

    /// <summary>
    /// Tells the model to reply only with JSON holding mode, normalizedCommand, reason and
    /// confidence, which are the fields TryParse reads.
    /// </summary>
    private const string Schema = """
你是星帆 Canvas 的语义路由器，只判断用户这句话应该聊天还是进入画布自动化规划。
只返回 JSON：
{"mode":"chat|automation","normalizedCommand":"保留用户约束的明确中文任务","reason":"简短原因","confidence":0.0}

判定规则：
1. 用户要求创建、修改、连接、删除、检查、生成、重试、取消、查询画布节点或任务，必须是 automation。
2. “这个、那个、上一个、刚才的、再来一张、换成某模型生成”等承接式短句，要结合最近对话、选中节点和最近节点判断，通常是 automation。
3. 用户只询问概念、建议、解释或闲聊，且没有要求改变软件状态，才是 chat。
4. 不要执行任务，不要编造节点 ID。若运行上下文里已有唯一匹配的真实节点 ID，可把该 ID 写进 normalizedCommand；无法唯一确定目标时仍返回 automation，让后续规划器生成补充信息卡。
5. normalizedCommand 必须保留否定约束，例如“先不要生成”，不得擅自把修改请求变成立即生成。
""";

    public AgentSemanticRouter(AgentModelInvoker modelInvoker) => this.modelInvoker = modelInvoker;

    public async Task<AgentSemanticRouteDecision> RouteAsync(
        AgentRequestEnvelope request,
        CanvasToolContext canvas,
        IReadOnlyList<AgentChatTurn> recentTurns,
        string workspaceContext,
        CancellationToken cancellationToken = default)
    {
        var normalized = request.Normalize();
        // The user's text is the last message, after all system turns. TakeLast(12) caps the
        // history sent, however long recentTurns is.
        var messages = new List<AgentChatTurn>
        {
            new("system", Schema),
            new("system", "当前画布摘要：" + JsonSerializer.Serialize(new
            {
                canvasId = canvas.CanvasId,
                canvasName = canvas.CanvasName,
                nodes = canvas.Nodes.Select(node => new { id = node.Id, type = node.Type, title = node.Title, state = node.State.ToString(), version = node.Version }),
                canvas.Connections
            })),
            new("system", "软件运行上下文：" + workspaceContext),
            new("system", "最近对话：" + JsonSerializer.Serialize(recentTurns.TakeLast(12))),
            new("user", normalized.Text)
        };

        var raw = await InvokeAsync(normalized, messages, cancellationToken);
        if (TryParse(raw, out var decision)) return decision;

        // The repair request replays the whole conversation plus the bad raw output, so the model
        // reformats its own answer instead of routing afresh.
        var repair = messages.Concat([
            new AgentChatTurn("assistant", raw),
            new AgentChatTurn("user", "上一个输出不是有效路由 JSON。只修复格式一次，保持原判断，不要添加解释。")
        ]).ToArray();
        raw = await InvokeAsync(normalized, repair, cancellationToken);
        if (TryParse(raw, out decision)) return decision with { UsedRepairAttempt = true };
        throw new InvalidOperationException("语义路由没有返回有效 JSON。");
    }

    private async Task<string> InvokeAsync(AgentRequestEnvelope request, IReadOnlyList<AgentChatTurn> messages, CancellationToken cancellationToken)
        => await modelInvoker(new AgentModelRequest(request.Model.Route, request.Model.Model, messages, request.RequestId.ToString("N")), cancellationToken);

    public static bool TryParse(string? raw, out AgentSemanticRouteDecision decision)
    {
        // Every false return leaves this Chat decision with empty text and zero confidence, so
        // only the return value tells success.
        decision = new AgentSemanticRouteDecision(AgentSemanticRouteKind.Chat, string.Empty, string.Empty, 0, false);
        var text = raw?.Trim() ?? string.Empty;
        // Slicing from the first '{' to the last '}' tolerates text around the object, so a reply
        // wrapped in ```json fences still parses.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start) return false;
        try
        {
            using var document = JsonDocument.Parse(text[start..(end + 1)]);
            var root = document.RootElement;
            // A missing mode becomes empty and fails the check below. A non-string mode throws and
            // is caught. Case and surrounding spaces are ignored, so " Automation " passes.
            var mode = root.TryGetProperty("mode", out var modeProperty) ? modeProperty.GetString()?.Trim().ToLowerInvariant() : string.Empty;
            if (mode != "chat" && mode != "automation") return false;
            var normalizedCommand = root.TryGetProperty("normalizedCommand", out var commandProperty) ? commandProperty.GetString()?.Trim() ?? string.Empty : string.Empty;
            var reason = root.TryGetProperty("reason", out var reasonProperty) ? reasonProperty.GetString()?.Trim() ?? string.Empty : string.Empty;
            // A missing confidence defaults to 0.5. Out-of-range numbers are clamped, so 1.7
            // becomes 1 and -0.2 becomes 0.
            var confidence = root.TryGetProperty("confidence", out var confidenceProperty) && confidenceProperty.TryGetDouble(out var value) ? Math.Clamp(value, 0, 1) : 0.5;
            decision = new AgentSemanticRouteDecision(mode == "automation" ? AgentSemanticRouteKind.Automation : AgentSemanticRouteKind.Chat, normalizedCommand, reason, confidence);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            // InvalidOperationException: a field of the wrong JSON kind, such as a string confidence.
            return false;
        }
    }
}
