/*
 * Tests AgentSemanticRouter with scripted replies. A routing object embedded in prose is parsed,
 * the mode is read after trimming and ignoring case, and confidence is clamped to 0..1. An invalid
 * reply gets one repair round that shows the rejected text back to the model, and a second invalid
 * reply throws.
 */
namespace Dranonia.Tests;

public sealed class SemanticRouterTests
{
    private static readonly CanvasToolContext EmptyCanvas = new ControlledCanvasTools((_, _) => true).GetContext(new CanvasDocument());

    /// <summary>
    /// Replies are handed out in order with no clamping, so a call beyond the supplied replies
    /// throws IndexOutOfRangeException.
    /// </summary>
    private static (AgentSemanticRouter Router, List<AgentModelRequest> Requests) Router(params string[] replies)
    {
        var requests = new List<AgentModelRequest>();
        return (new AgentSemanticRouter((request, _) =>
        {
            requests.Add(request);
            return Task.FromResult(replies[requests.Count - 1]);
        }), requests);
    }

    [Fact]
    public async Task ModelReplyRoutesTheMessage()
    {
        var (router, requests) = Router("判断如下 {\"mode\":\" Automation \",\"normalizedCommand\":\"创建分镜节点\",\"reason\":\"要改画布\",\"confidence\":1.7}");
        var request = new AgentRequestEnvelope { Text = "  建个分镜  " };

        var decision = await router.RouteAsync(request, EmptyCanvas, [new AgentChatTurn("user", "之前的话")], "选中 0 个节点");

        // The reply's confidence of 1.7 becomes 1.0, and the padded " Automation " mode is still
        // recognised.
        Assert.Equal((AgentSemanticRouteKind.Automation, "创建分镜节点", 1.0, false), (decision.Kind, decision.NormalizedCommand, decision.Confidence, decision.UsedRepairAttempt));
        Assert.Equal(("user", "建个分镜"), (requests[0].Messages[^1].Role, requests[0].Messages[^1].Text));
        // The request text is sent trimmed, and the conversation id is the request id in N format.
        Assert.Equal(request.RequestId.ToString("N"), requests[0].ConversationId);
    }

    [Fact]
    public async Task InvalidReplyIsRepairedOnceThenRefused()
    {
        var (router, requests) = Router("聊天吧", "{\"mode\":\"chat\"}");
        var repaired = await router.RouteAsync(new AgentRequestEnvelope { Text = "你好" }, EmptyCanvas, [], "");
        // After the repair the mode is chat, and the missing confidence is taken as 0.5.
        Assert.Equal((AgentSemanticRouteKind.Chat, true, 0.5), (repaired.Kind, repaired.UsedRepairAttempt, repaired.Confidence));
        Assert.Equal(("assistant", "聊天吧"), (requests[1].Messages[^2].Role, requests[1].Messages[^2].Text));

        // An unknown mode followed by an object with no mode exhausts the single repair round and
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Router("{\"mode\":\"both\"}", "{}").Router.RouteAsync(new AgentRequestEnvelope { Text = "你好" }, EmptyCanvas, [], ""));
    }

    [Theory]
    [InlineData("{\"normalizedCommand\":\"x\"}", false, 0)]
    [InlineData("{\"mode\":\"chat\",\"confidence\":-0.2}", true, 0)]
    [InlineData("} {", false, 0)]
    [InlineData("{\"mode\":\"chat\",", false, 0)]
    [InlineData("{\"mode\":\"chat\",\"confidence\":\"0.9\"}", false, 0)]
    [InlineData("{\"mode\":1}", false, 0)]
    public void TryParseNeedsAKnownModeAndClampsConfidence(string raw, bool parsed, double confidence)
    {
        Assert.Equal(parsed, AgentSemanticRouter.TryParse(raw, out var decision));
        Assert.Equal(confidence, decision.Confidence);
    }
}
