/*
 * Immutable positional record with value equality, bundling a node's run state, status text,
 * optional task details and result flag.
 */
using System;

namespace Dranonia.Core;

public sealed record CanvasExecutionStatus(
    bool Found,
    Guid CanvasId,
    Guid NodeId,
    string NodeType,
    NodeRunState State,
    string Status,
    string? TaskId,
    string? Provider,
    int? Progress,
    bool HasResult);
