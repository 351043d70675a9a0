/*
 * Immutable records for a model reply: its text, the tool calls it requests, and its raw JSON
 * output items.
 */
using System.Text.Json;

namespace Dranonia.Core;

public sealed record AgentSessionToolCall(string Id, string Name, string Arguments);
public sealed record AgentSessionModelResponse(string Text, IReadOnlyList<AgentSessionToolCall> Calls, IReadOnlyList<JsonElement> Output);
