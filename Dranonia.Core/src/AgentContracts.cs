/*
 * Defines the data shapes for an agent run: a run checkpoint, tool-call records, links from plan
 * steps to canvas nodes and queue tasks, a uniform tool-result envelope, and a mutable
 * plan-execution checkpoint. Every type except the envelope carries a RequestId linking it to its
 * run.
 */
using System;
using System.Collections.Generic;

namespace Dranonia.Core;

public sealed record AgentRunCheckpoint(
    Guid RequestId,
    string ConversationId,
    string ProjectPath,
    Guid CanvasId,
    string Route,
    string Model,
    string Status,
    string RequestJson,
    string CheckpointJson,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Error = "");

public sealed record AgentToolCallRecord(
    Guid CallId,
    Guid RequestId,
    string ToolName,
    string ArgumentsJson,
    string ResultJson,
    string Status,
    DateTimeOffset CreatedAt);

public sealed record AgentStepExecutionLink(
    Guid RequestId,
    string StepId,
    Guid CanvasId,
    Guid NodeId,
    string QueueTaskId,
    string State,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Only Success, Code and Message are required; DataJson defaults to an empty JSON object and
/// CurrentVersion to null.
/// </summary>
public sealed record AgentToolResultEnvelope(
    bool Success,
    string Code,
    string Message,
    string DataJson = "{}",
    int? CurrentVersion = null,
    bool Recoverable = false);

public sealed class AgentPlanExecutionCheckpoint
{
    public Guid RequestId { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// Settable, unlike the init-only members, so the count can change after construction.
    /// </summary>
    public int ToolCallsUsed { get; set; }
    /// <summary>
    /// Ordinal comparison makes step-id keys case-sensitive, so "Step1" and "step1" are separate
    /// entries.
    /// </summary>
    public Dictionary<string, AgentPlanStepState> StepStates { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, AgentToolResultEnvelope> Results { get; init; } = new(StringComparer.Ordinal);
}
