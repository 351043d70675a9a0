using System.Collections.Generic;
using System;

namespace Dranonia.Core;

/// <summary>
/// 节点任务执行结果。
/// </summary>
public sealed record NodeTaskResult(
    bool IsSuccess,
    string? Output = null,
    string? ErrorSummary = null,
    NodeRunState? TerminalState = null,
    IReadOnlyList<StoryboardShotRecord>? StoryboardShots = null);

/// <summary>快照信息。</summary>
public sealed record ProjectSnapshotInfo(long Id, DateTimeOffset CreatedAt);

/// <summary>节点输入端口契约。</summary>
public sealed record NodeInputPortContract(
    string Name,
    IReadOnlySet<string> AcceptedNodeTypes,
    IReadOnlySet<string> AcceptedRoles,
    int Minimum = 0,
    int Maximum = int.MaxValue);

/// <summary>节点能力契约。</summary>
public sealed record NodeCapabilityContract(
    string NodeType,
    int ContractVersion,
    bool SupportsAutomation,
    NodeAutomationRisk Risk,
    IReadOnlyList<NodeInputPortContract> Inputs,
    IReadOnlySet<string> OutputKinds);

/// <summary>工作流编译问题（错误或警告）。</summary>
public sealed record WorkflowCompileIssue(
    WorkflowIssueSeverity Severity,
    string Code,
    string Message,
    Guid? NodeId = null,
    Guid? ConnectionFromNodeId = null,
    Guid? ConnectionToNodeId = null);
