namespace Dranonia.Core;

/// <summary>
/// Yields the model's output as a sequence of strings while it is produced.
/// </summary>
public delegate IAsyncEnumerable<string> AgentStreamingModelInvoker(
    AgentModelRequest request,
    CancellationToken cancellationToken);
