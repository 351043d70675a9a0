/*
 * Contract for starting agent runs, either from a request envelope or from a chat history with a
 * chosen model, with run events returned as an asynchronous stream.
 */
namespace Dranonia.Core;

public interface IAgentRuntime
{
    IAsyncEnumerable<AgentRunEvent> RunAsync(AgentRequestEnvelope request, CancellationToken cancellationToken = default);
    IAsyncEnumerable<AgentRunEvent> RunChatAsync(Guid requestId, AgentModelSelection model, IReadOnlyList<AgentChatTurn> messages, CancellationToken cancellationToken = default);
}
