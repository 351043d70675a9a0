// Stand-in for the language model that AgentSemanticRouter and AgentExecutionPlanner call through
// AgentModelInvoker. It is not a model: it reads the request's own messages with the libraries'
// rule-based intent parsers and answers in the JSON each caller asks for.
using System.Text.Json;
using Dranonia.Core;

namespace Dranonia.Stubs;

public static class StandInModel
{
    /// <summary>
    /// Fits AgentModelInvoker. The planner's request answers with a plan, the semantic router's
    /// with a route; any other request gets an empty reply.
    /// </summary>
    public static Task<string> InvokeAsync(AgentModelRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var system = request.Messages.FirstOrDefault(turn => turn.Role == "system")?.Text ?? string.Empty;
        var user = request.Messages.LastOrDefault(turn => turn.Role == "user")?.Text ?? string.Empty;
        if (system == AgentExecutionPlanContract.BuildSchemaInstruction())
            return Task.FromResult(Plan(AgentPromptNormalizer.NormalizeUserCommand(user)));
        if (system.Contains("\"mode\"", StringComparison.Ordinal))
            return Task.FromResult(Route(user.Trim()));
        return Task.FromResult(string.Empty);
    }

    private static string Route(string text)
    {
        var automation = AgentAutomationIntentRouter.LooksLikeAutomationCommand(text)
            || AgentAutomationIntentRouter.TryParseCanvasRead(text, out _);
        return JsonSerializer.Serialize(new
        {
            mode = automation ? "automation" : "chat",
            normalizedCommand = text,
            reason = automation ? "命中画布操作或读取规则。" : "未命中画布操作规则。"
        });
    }

    /// <summary>
    /// A node creation command becomes one canvas.apply_workflow step; anything else a completed
    /// plan with no steps.
    /// </summary>
    private static string Plan(string text)
    {
        if (!AgentAutomationIntentRouter.TryParseNodeCreation(text, out var intent))
        {
            return JsonSerializer.Serialize(new
            {
                version = AgentExecutionPlanContract.CurrentVersion,
                goal = text,
                status = "completed",
                steps = Array.Empty<object>(),
                nextAction = "没有从请求中读到画布修改；如需修改画布，请说明要创建的节点和内容。"
            });
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var generation = intent.NodeType is "imageGen" or "videoGen";
        if (intent.Prompt.Length > 0 && generation)
        {
            fields[intent.NodeType == "imageGen" ? "imagePrompt" : "videoPrompt"] = intent.Prompt;
            fields["input"] = intent.Prompt;
        }
        else if (intent.Prompt.Length > 0)
            fields["content"] = intent.Prompt;
        if (generation && intent.Ratio.Length > 0)
            fields[intent.NodeType == "imageGen" ? "data.imageRatio" : "data.seedanceRatio"] = intent.Ratio.Replace(" ", string.Empty);
        if (intent.NodeType == "videoGen" && intent.DurationSeconds is { } seconds)
            fields["data.seedanceDuration"] = seconds.ToString();
        if (intent.ModelMatch is { Kind: AgentModelMatchKind.Unique, Model: { } model })
        {
            foreach (var (key, value) in model.Fields)
                fields[key] = value;
        }

        var label = NodeCatalog.Get(intent.NodeType).Title;
        return JsonSerializer.Serialize(new
        {
            version = AgentExecutionPlanContract.CurrentVersion,
            goal = $"创建{label}节点",
            status = "ready",
            steps = new[]
            {
                new
                {
                    id = "create-node",
                    tool = "canvas.apply_workflow",
                    arguments = new
                    {
                        nodes = new[] { new { @ref = "node", type = intent.NodeType, title = intent.Title, x = 120, y = 120, fields } },
                        connections = Array.Empty<object>()
                    },
                    risk = "canvasMutation",
                    expectedOutput = $"新的{label}节点"
                }
            },
            nextAction = $"检查新建的{label}节点，需要时再运行它。"
        });
    }
}
