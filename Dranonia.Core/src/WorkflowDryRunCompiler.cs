/*
 * Checks a canvas without running it and turns its automatable nodes into an ordered plan. Compile
 * keeps the nodes whose registered capability supports automation, optionally narrowed to a scope
 * of ids, and validates connections against the target's input ports. From the edges between kept
 * nodes it builds upstream lists, then flags cycles and checks prompts, image references and
 * completed nodes. Finally it assigns waves and sorts the steps by wave and canvas position.
 * Problems are collected as issues rather than thrown.
 */
using System.Text.Json;

namespace Dranonia.Core;

/// <summary>Compiles the canvas graph into an executable workflow plan without running any node.</summary>
public static class WorkflowDryRunCompiler
{
    public static CompiledWorkflowDryRun Compile(CanvasDocument canvas, IReadOnlyCollection<Guid>? scope = null)
    {
        var issues = new List<WorkflowCompileIssue>();
        // ToDictionary throws if two nodes share an Id. This map covers all nodes, while
        // executionNodes holds only the automatable, in-scope ones.
        var nodes = canvas.Nodes.ToDictionary(node => node.Id);
        var executionNodes = canvas.Nodes
            .Where(node => NodeCapabilityRegistry.Get(node.Type)?.SupportsAutomation == true)
            .Where(node => scope is null || scope.Contains(node.Id))
            .ToDictionary(node => node.Id);

        foreach (var edge in canvas.Connections)
        {
            // Both ends are looked up among all nodes, so an edge from an unscoped or
            // non-automatable source is still checked.
            if (!nodes.TryGetValue(edge.FromNodeId, out var source) || !nodes.TryGetValue(edge.ToNodeId, out var target))
            {
                issues.Add(new(WorkflowIssueSeverity.Error, "connection_endpoint_missing", "连接引用了不存在的节点。", null, edge.FromNodeId, edge.ToNodeId));
                continue;
            }

            var contract = NodeCapabilityRegistry.Get(target.Type);
            // Edges into nodes without automation support, or into automatable nodes outside the
            // scope, skip port checking.
            if (contract is not { SupportsAutomation: true } || (scope is not null && !executionNodes.ContainsKey(target.Id))) continue;
            // A blank role, or a port's own name, matches an input port that accepts the source
            // type.
            if (!TryResolvePort(contract, source.Type, edge.Role, out _))
            {
                issues.Add(new(WorkflowIssueSeverity.Error, "connection_contract_mismatch", $"“{source.Title}”不能绑定到“{target.Title}”的任何自动化输入端口（角色：{DisplayRole(edge.Role)}）。", target.Id, source.Id, target.Id));
            }
        }

        // Each kept node maps to its distinct upstream ids among kept nodes, in connection order.
        // Edges from other nodes still count for prompt and image validation but create no
        // dependency.
        var graph = executionNodes.Keys.ToDictionary(id => id,
            id => canvas.Connections
                .Where(edge => edge.ToNodeId == id && executionNodes.ContainsKey(edge.FromNodeId))
                .Select(edge => edge.FromNodeId)
                .Distinct().ToArray());
        var cycleNodes = FindCycleNodes(graph);
        foreach (var id in cycleNodes)
            issues.Add(new(WorkflowIssueSeverity.Error, "workflow_cycle", $"“{executionNodes[id].Title}”位于循环依赖中。", id));

        foreach (var node in executionNodes.Values)
        {
            ValidateGenerationInput(canvas, nodes, node, issues);
            // A node marked Completed must have Output or a result URL in its data; otherwise
            // HasResult finds nothing to bind.
            if (node.State == NodeRunState.Completed && !HasResult(node))
                issues.Add(new(WorkflowIssueSeverity.Error, "completed_without_result", $"“{node.Title}”显示已完成，但没有可绑定的产物。", node.Id));
        }

        var waves = ComputeWaves(graph, cycleNodes);
        // Ties within a wave are broken by Y, then X, then Id, so a given canvas always yields the
        // same order.
        var steps = executionNodes.Values
            .OrderBy(node => waves.GetValueOrDefault(node.Id))
            .ThenBy(node => node.Y)
            .ThenBy(node => node.X)
            .ThenBy(node => node.Id)
            .Select(node =>
            {
                var contract = NodeCapabilityRegistry.Get(node.Type);
                // contract is non-null here because only nodes whose contract supports automation
                // were kept. Credit-consuming risk is also passed as its own flag.
                return new CompiledWorkflowStep(
                    node.Id,
                    node.Version,
                    node.Type,
                    node.Title,
                    waves.GetValueOrDefault(node.Id),
                    graph[node.Id],
                    contract.Risk,
                    contract.Risk == NodeAutomationRisk.CreditConsuming);
            })
            .ToArray();
        // The plan counts as valid only when no issue has Error severity, and every issue is
        // returned either way.
        return new(canvas.Id, issues.All(issue => issue.Severity != WorkflowIssueSeverity.Error), steps, issues);
    }

    private static void ValidateGenerationInput(CanvasDocument canvas, IReadOnlyDictionary<Guid, CanvasNode> nodes, CanvasNode node, List<WorkflowCompileIssue> issues)
    {
        var inputs = canvas.Connections.Where(edge => edge.ToNodeId == node.Id && nodes.ContainsKey(edge.FromNodeId)).ToArray();
        // This check runs for every kept node. A prompt counts if the node has any non-blank text
        // of its own, using ImagePrompt for imageGen and VideoPrompt for all other types. It also
        // counts if any existing upstream node that outputs text has non-blank Content, Output or
        // Input.
        var hasPrompt = Text(node.Content, node.Input, node.Type == "imageGen" ? node.ImagePrompt : node.VideoPrompt, Data(node, "prompt"), Data(node, "imagePrompt"), Data(node, "videoPrompt")) ||
                       inputs.Select(edge => nodes[edge.FromNodeId]).Any(source => IsTextSource(source.Type) && Text(source.Content, source.Output, source.Input));
        if (!hasPrompt) issues.Add(new(WorkflowIssueSeverity.Error, "prompt_missing", $"“{node.Title}”没有可用提示词。", node.Id));
        var imageInputs = inputs.Where(edge => IsImageSource(nodes[edge.FromNodeId].Type)).ToArray();

        if (node.Type == "imageGen")
        {
            // Trimmed and lowercased, so "Edit" counts. A missing key gives an empty mode that
            // needs no reference.
            var mode = Data(node, "imageMode").ToLowerInvariant();
            if ((mode is "image" or "edit" or "reference") && imageInputs.Length == 0)
                issues.Add(new(WorkflowIssueSeverity.Error, "image_reference_missing", $"“{node.Title}”当前模式需要至少一个图片参考。", node.Id));
            return;
        }

        // h3Mode is matched case-sensitively, while jimengMode is matched case-insensitively.
        var h3Mode = Data(node, "h3Mode");
        var jimengMode = Data(node, "jimengMode");
        if (string.Equals(h3Mode, "firstLast", StringComparison.Ordinal))
        {
            var firstCount = imageInputs.Count(edge => string.Equals(edge.Role?.Trim(), "firstFrame", StringComparison.Ordinal));
            var lastCount = imageInputs.Count(edge => string.Equals(edge.Role?.Trim(), "lastFrame", StringComparison.Ordinal));
            // Roles are trimmed and exactly one of each is required, so two firstFrame images plus
            // one lastFrame give firstCount 2 and an error.
            if (firstCount != 1 || lastCount != 1)
                issues.Add(new(WorkflowIssueSeverity.Error, "first_last_frames_required", $"“{node.Title}”的首尾帧模式必须各绑定一张首帧和尾帧图片。", node.Id));
        }
        else if (string.Equals(h3Mode, "reference", StringComparison.Ordinal) || string.Equals(jimengMode, "image2video", StringComparison.OrdinalIgnoreCase))
        {
            if (imageInputs.Length == 0)
                issues.Add(new(WorkflowIssueSeverity.Error, "video_reference_missing", $"“{node.Title}”当前模式需要至少一个图片参考。", node.Id));
        }
    }

    private static bool TryResolvePort(NodeCapabilityContract target, string sourceType, string? role, out NodeInputPortContract? port)
    {
        var normalizedRole = role?.Trim() ?? string.Empty;
        // The first port in declaration order wins. The role is trimmed, so " firstFrame " matches
        // "firstFrame"; the port's own name, such as "reference-image", is accepted too.
        port = target.Inputs.FirstOrDefault(candidate => candidate.AcceptedNodeTypes.Contains(sourceType) && (candidate.AcceptedRoles.Contains(normalizedRole) || normalizedRole == candidate.Name || normalizedRole.Length == 0));
        return port is not null;
    }

    /// <summary>
    /// A node's wave is one more than the highest wave among its non-cyclic upstream nodes,
    /// memoised in waves. Example: A has no upstream, so 0; B depends on A, so 1; C depends on A
    /// and B, so max(0, 1) + 1 = 2. Flagged cycle nodes are pinned to 0 and skipped as
    /// dependencies, which stops the recursion at them.
    /// </summary>
    private static Dictionary<Guid, int> ComputeWaves(IReadOnlyDictionary<Guid, Guid[]> dependencies, IReadOnlySet<Guid> cycleNodes)
    {
        var waves = new Dictionary<Guid, int>();
        foreach (var nodeId in dependencies.Keys) ComputeWave(nodeId);
        return waves;
        int ComputeWave(Guid nodeId)
        {
            if (waves.TryGetValue(nodeId, out var existing)) return existing;
            if (cycleNodes.Contains(nodeId)) return waves[nodeId] = 0;
            var upstream = dependencies[nodeId].Where(id => !cycleNodes.Contains(id)).ToArray();
            return waves[nodeId] = upstream.Length == 0 ? 0 : upstream.Max(ComputeWave) + 1;
        }
    }

    /// <summary>
    /// Depth-first search in which state 1 means on the current path and 2 means finished. Reaching
    /// a node still at 1 marks every node from its stack position to the top. Example: path [A, B,
    /// C] with C depending on A marks A, B and C, and a node that depends on itself marks only
    /// itself.
    /// </summary>
    private static HashSet<Guid> FindCycleNodes(IReadOnlyDictionary<Guid, Guid[]> dependencies)
    {
        var result = new HashSet<Guid>();
        var state = new Dictionary<Guid, int>();
        var stack = new List<Guid>();
        foreach (var id in dependencies.Keys)
            if (!state.ContainsKey(id)) Visit(id);
        return result;
        void Visit(Guid id)
        {
            state[id] = 1;
            stack.Add(id);
            foreach (var next in dependencies[id])
            {
                if (!state.TryGetValue(next, out var nextState)) Visit(next);
                else if (nextState == 1)
                    for (var i = Math.Max(stack.LastIndexOf(next), 0); i < stack.Count; i++) result.Add(stack[i]);
            }
            stack.RemoveAt(stack.Count - 1);
            state[id] = 2;
        }
    }

    /// <summary>
    /// Output kinds come from the capability registry, so a type with no contract counts as neither
    /// text nor image.
    /// </summary>
    private static bool IsTextSource(string type) => NodeCapabilityRegistry.Get(type)?.OutputKinds.Contains("text") == true;
    private static bool IsImageSource(string type) => NodeCapabilityRegistry.Get(type)?.OutputKinds.Contains("image") == true;
    private static string Data(CanvasNode node, string key) => node.Data.GetValueOrDefault(key, string.Empty).Trim();
    private static bool Text(params string[] values) => values.Any(value => !string.IsNullOrWhiteSpace(value));
    private static string DisplayRole(string? role) => string.IsNullOrWhiteSpace(role) ? "默认" : role.Trim();

    /// <summary>
    /// Output, or any of three result URL keys in data, counts as a bindable result.
    /// </summary>
    private static bool HasResult(CanvasNode node)
        => Text(node.Output, Data(node, "videoResultUrl"), Data(node, "imageUrl"), Data(node, "imageDataUrl"));
}
