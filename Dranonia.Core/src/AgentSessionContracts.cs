/*
 * Declares session callbacks: one sends JSON messages and a JSON tool list to a model, the other
 * runs one model-requested tool call.
 */
using System.Text.Json;

namespace Dranonia.Core;

public delegate Task<AgentSessionModelResponse> AgentSessionModelInvoker(
    IReadOnlyList<JsonElement> messages,
    JsonElement tools,
    CancellationToken cancellationToken);

/// <summary>
/// Executor for a model-requested tool call.
/// </summary>
public delegate Task<AgentToolResultEnvelope> AgentSessionToolExecutor(
    AgentSessionToolCall call,
    CancellationToken cancellationToken);
