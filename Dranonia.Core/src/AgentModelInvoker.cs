namespace Dranonia.Core;

/// <summary>
/// Yields the model's output as a sequence of strings while it is produced.
/// </summary>
public delegate IAsyncEnumerable<string> AgentStreamingModelInvoker(
    AgentModelRequest request,
    CancellationToken cancellationToken);

/// <summary>
/// Sends one model request and returns the model's whole reply text.
/// </summary>
public delegate Task<string> AgentModelInvoker(
    AgentModelRequest request,
    CancellationToken cancellationToken);
