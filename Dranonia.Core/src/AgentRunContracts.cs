/*
 * Records carried between an agent run and a model route: chat turns, a model request with an
 * optional conversation id, and timestamped run events.
 */
namespace Dranonia.Core;

public sealed record AgentChatTurn(string Role, string Text);

public sealed record AgentModelRequest(string Route, string Model, IReadOnlyList<AgentChatTurn> Messages,
    string? ConversationId = null);

public sealed record AgentRunEvent(Guid RequestId, AgentRunEventKind Kind, string Text, DateTimeOffset CreatedAt,
    string? ConversationId = null);

public enum AgentRunEventKind
{
    Progress,
    Completed,
    Failed
}
