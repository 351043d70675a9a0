/*
 * Exposes a guarded set of operations on a CanvasDocument: reading a filtered snapshot and a
 * node's execution status, planning generation order, creating, updating, patching and connecting
 * nodes, attaching assets, applying whole workflows and authorizing runs. Each mutating call
 * checks everything it validates before changing the canvas and reports rule violations as coded
 * results. Results are cached per idempotency key together with a SHA-256 signature of the
 * command. Repeating the same command replays the stored result marked Replayed, while reusing a
 * key for a different command yields idempotency_conflict. Connection rules, asset authorization
 * and approval handling come from caller-supplied delegates, and any new edge that would close a
 * loop is refused.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dranonia.Core;

public sealed class ControlledCanvasTools
{
    /// <summary>
    /// Node types the tools may create, built once from NodeCatalog.All with ordinal,
    /// case-sensitive matching; CreateNode and ApplyWorkflow refuse any type outside this set.
    /// </summary>
    private static readonly HashSet<string> AllowedTypes = NodeCatalog.All.Select(item => item.Type).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// Keys under node.Data that GetContext exposes and that are writable as "data.&lt;key&gt;"
    /// fields. Matching is ordinal, so "ImageModel" does not match "imageModel". Keys such as
    /// videoTaskId, videoProgress or videoResultUrl are absent, so GetContext hides them and
    /// IsWritableField refuses them.
    /// </summary>
    private static readonly HashSet<string> AllowedDataFields = new(StringComparer.Ordinal)
    {
        "imageModel", "imageEditModel", "imageMode", "imageRatio", "imageScale",
        "videoTemplate", "videoProvider", "seedanceModel", "seedanceMode", "seedanceRatio", "seedanceDuration", "seedanceResolution",
        "jimengModelVersion", "jimengMode",
        "h3ModelProfile", "h3Mode", "h3Ratio", "h3Duration",
        "workflowStage", "artifactSchema", "skillId", "skillVersion", "assetId", "continuityVersion", "storyId", "clipId", "sourceAssetIds",
        "recipeTaskBrief", "recipeId", "recipeVersion", "targetDuration", "aspectRatio", "visualStyle", "videoModel", "segmentCount"
    };
    /// <summary>
    /// Caller-supplied rule for whether an edge from the first node to the second is allowed;
    /// ConnectNodes, AttachAsset and ApplyWorkflow consult it before their duplicate and cycle
    /// checks.
    /// </summary>
    private readonly Func<CanvasNode, CanvasNode, bool> _canConnect;
    /// <summary>
    /// Replay cache for the single-operation tools, mapping an idempotency key to the command
    /// signature and the result first returned. The shown code only adds or overwrites entries, so
    /// a key stays bound for the lifetime of this instance.
    /// </summary>
    private readonly Dictionary<string, (string Signature, CanvasToolResult Result)> _idempotency = new(StringComparer.Ordinal);
    /// <summary>
    /// Separate cache for ApplyWorkflow, so a workflow key and a single-operation key with the same
    /// text do not collide.
    /// </summary>
    private readonly Dictionary<string, (string Signature, CanvasApplyWorkflowResult Result)> _workflowIdempotency = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache for PatchWorkflow; only successful patches are written to it.
    /// </summary>
    private readonly Dictionary<string, (string Signature, CanvasWorkflowPatchResult Result)> _patchIdempotency = new(StringComparer.Ordinal);
    private readonly Func<string, bool> _canUseAsset;
    /// <summary>
    /// Called with the approval ticket as the final check of a run authorization; a false return
    /// refuses the run.
    /// </summary>
    private readonly Func<string, bool> _consumeApproval;

    /// <summary>
    /// Both optional delegates default to refusing everything, so without canUseAsset no asset can
    /// be attached and without consumeApproval no run can be authorized.
    /// </summary>
    public ControlledCanvasTools(Func<CanvasNode, CanvasNode, bool> canConnect, Func<string, bool>? canUseAsset = null, Func<string, bool>? consumeApproval = null)
    {
        _canConnect = canConnect;
        _canUseAsset = canUseAsset ?? (_ => false);
        _consumeApproval = consumeApproval ?? (_ => false);
    }

    /// <summary>
    /// Sorted ordinal copy of the writable data keys, rebuilt on every read, so callers cannot
    /// alter the set.
    /// </summary>
    public static IReadOnlyList<string> WritableDataFields => AllowedDataFields.OrderBy(field => field, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Builds a read-only view of the canvas. Each node gets one prompt text chosen by its type and
    /// only the allowlisted data entries.
    /// </summary>
    public CanvasToolContext GetContext(CanvasDocument canvas)
    {
        var nodes = canvas.Nodes.Select(node =>
        {
            // Generation nodes expose their own prompt field, script and storyboard expose
            // Content, and any other type falls back to Input when Content is blank; a node with
            // Content "" and Input "sunset" reports "sunset".
            var prompt = node.Type switch
            {
                "imageGen" => node.ImagePrompt,
                "videoGen" => node.VideoPrompt,
                "script" or "storyboard" => node.Content,
                _ => string.IsNullOrWhiteSpace(node.Content) ? node.Input : node.Content
            };
            // Filtering here keeps task ids, progress values and result URLs out of the snapshot.
            var data = node.Data
                .Where(item => AllowedDataFields.Contains(item.Key))
                .ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            return new CanvasNodeSnapshot(node.Id, node.Type, node.Title, node.State, node.X, node.Y, node.Version, prompt, data);
        }).ToArray();
        // Connections are copied into a new array, so the snapshot's list is separate from the
        // canvas list.
        return new CanvasToolContext(canvas.Id, canvas.Name, nodes, canvas.Connections.ToArray());
    }

    /// <summary>
    /// Reports run progress for one node from values stored in its Data dictionary.
    /// </summary>
    public CanvasExecutionStatus GetExecutionStatus(CanvasDocument canvas, Guid nodeId)
    {
        var node = canvas.Nodes.FirstOrDefault(item => item.Id == nodeId);
        // A missing node is reported with a false success flag, the requested id, Draft state and
        // empty strings rather than an exception.
        if (node is null)
        {
            return new CanvasExecutionStatus(
                false,
                canvas.Id,
                nodeId,
                string.Empty,
                NodeRunState.Draft,
                "节点不存在。",
                string.Empty,
                string.Empty,
                null,
                false);
        }

        // FirstData takes the first key with a non-blank value, so a video task id wins over an
        // image task id when both are present.
        var taskId = FirstData(node, "videoTaskId", "imageTaskId", "videoSubmitId");
        var provider = FirstData(node, "videoProvider", "imageTaskProvider");
        // Missing or non-numeric progress gives null; numbers are clamped, so "150" reports 100
        // and "-5" reports 0.
        var progress = int.TryParse(FirstData(node, "videoProgress", "imageProgress"), out var value)
            ? (int?)Math.Clamp(value, 0, 100)
            : null;
        // Any non-blank result URL or data URL counts as a result; its content is not checked.
        var hasResult = !string.IsNullOrWhiteSpace(FirstData(node, "videoResultUrl", "imageUrl", "imageDataUrl"));
        return new CanvasExecutionStatus(
            true,
            canvas.Id,
            node.Id,
            node.Type,
            node.State,
            node.Status,
            taskId,
            provider,
            progress,
            hasResult);
    }

    /// <summary>
    /// Sorts imageGen and videoGen nodes into ready, waiting, active, completed and blocked lists.
    /// Only edges between generation nodes in scope count as dependencies, so a text node feeding
    /// an image node never holds it back; a null scope covers all generation nodes.
    /// </summary>
    public CanvasWorkflowPlan PlanWorkflow(CanvasDocument canvas, IReadOnlyCollection<Guid>? scope = null)
    {
        var generationNodes = canvas.Nodes
            .Where(node => node.Type is "imageGen" or "videoGen")
            .Where(node => scope is null || scope.Contains(node.Id))
            .ToDictionary(node => node.Id);
        // For each generation node, the distinct in-scope generation nodes with an edge into it;
        // edges from other nodes are dropped here.
        var dependencies = generationNodes.Keys.ToDictionary(
            nodeId => nodeId,
            nodeId => canvas.Connections
                .Where(edge => edge.ToNodeId == nodeId && generationNodes.ContainsKey(edge.FromNodeId))
                .Select(edge => edge.FromNodeId)
                .Distinct()
                .ToArray());
        // Loop members are found up front so Evaluate can block them before recursing, which keeps
        // the recursion from cycling forever.
        var cycleNodes = FindCycleNodes(dependencies);
        var allNodes = canvas.Nodes.ToDictionary(node => node.Id);
        var completed = new List<CanvasWorkflowNodePlan>();
        var active = new List<CanvasWorkflowNodePlan>();
        var ready = new List<CanvasWorkflowNodePlan>();
        var waiting = new List<CanvasWorkflowNodePlan>();
        var blocked = new List<CanvasWorkflowNodePlan>();
        // Memo of finished evaluations, so a node shared by many downstream nodes is judged once.
        var evaluations = new Dictionary<Guid, (int Category, string Reason)>();
        foreach (var node in generationNodes.Values)
        {
            var evaluation = Evaluate(node.Id);
            var plan = new CanvasWorkflowNodePlan(node.Id, node.Version, node.Type, node.Title, evaluation.Reason);
            // Category codes: 0 ready, 1 waiting, 2 queued or running, 3 completed with output,
            // anything else blocked.
            switch (evaluation.Category)
            {
                case 0: ready.Add(plan); break;
                case 1: waiting.Add(plan); break;
                case 2: active.Add(plan); break;
                case 3: completed.Add(plan); break;
                default: blocked.Add(plan); break;
            }
        }
        return new CanvasWorkflowPlan(canvas.Id, ready, waiting, active, completed, blocked);

        (int Category, string Reason) Evaluate(Guid nodeId)
        {
            // Rules are checked in a fixed order: loop membership, own running state, own
            // completion, then each dependency in turn. The first rule that matches decides and is
            // stored in the memo.
            if (evaluations.TryGetValue(nodeId, out var cached))
            {
                return cached;
            }
            var node = generationNodes[nodeId];
            if (cycleNodes.Contains(node.Id))
            {
                return evaluations[nodeId] = (4, "生成节点之间存在循环依赖。");
            }
            // Own state is checked before dependencies, so a queued node is reported active even
            // if an upstream node has since failed.
            if (node.State is NodeRunState.Queued or NodeRunState.Running)
            {
                return evaluations[nodeId] = (2, "任务已经进入公共排队中心。");
            }
            // A Completed node without output falls through to the dependency loop and, if nothing
            // upstream decides first, is blocked by the final rule.
            if (node.State == NodeRunState.Completed && HasGenerationResult(node))
            {
                return evaluations[nodeId] = (3, "节点已经完成并有可用产物。");
            }
            // The first unfinished dependency decides. With upstream A running and B failed, in
            // that order, the node is waiting on A rather than blocked by B.
            foreach (var dependencyId in dependencies[node.Id])
            {
                var dependency = allNodes[dependencyId];
                // Failed, cancelled or timed-out upstream nodes block directly, without being
                // evaluated themselves.
                if (dependency.State is NodeRunState.Failed or NodeRunState.Cancelled or NodeRunState.TimedOut)
                {
                    return evaluations[nodeId] = (4, $"上游“{dependency.Title}”未成功完成。");
                }
                if (dependency.State == NodeRunState.Completed && !HasGenerationResult(dependency))
                {
                    return evaluations[nodeId] = (4, $"上游“{dependency.Title}”已结束但没有产物。");
                }
                // Recursion walks the upstream chain; a block anywhere above propagates here with
                // its reason nested inside this one.
                var dependencyEvaluation = Evaluate(dependencyId);
                if (dependencyEvaluation.Category == 4)
                {
                    return evaluations[nodeId] = (4, $"上游“{dependency.Title}”被阻塞：{dependencyEvaluation.Reason}");
                }
                if (dependencyEvaluation.Category != 3)
                {
                    return evaluations[nodeId] = (1, $"等待上游“{dependency.Title}”完成。");
                }
            }
            // Reached only when every dependency evaluated as completed with output. A Draft node
            // whose two upstream nodes have output is ready with the all-done message; one with no
            // dependencies gets the other message.
            return node.State == NodeRunState.Completed
                ? evaluations[nodeId] = (4, "节点显示已完成，但没有可用产物。")
                : evaluations[nodeId] = (0, dependencies[node.Id].Length == 0 ? "没有未完成的生成上游。" : "所有生成上游均已完成。");
        }
    }

    /// <summary>
    /// Either output text or any of the result keys counts as a usable product.
    /// </summary>
    private static bool HasGenerationResult(CanvasNode node)
        => !string.IsNullOrWhiteSpace(node.Output) || !string.IsNullOrWhiteSpace(FirstData(node, "videoResultUrl", "imageUrl", "imageDataUrl"));

    /// <summary>
    /// Decides whether an agent command may write a field. Plain names cover node properties and
    /// "data.&lt;key&gt;" names cover allowlisted data keys; workflowCreation selects the creation
    /// rules, which omit title because ApplyWorkflow sets it from the draft. Example: "title"
    /// passes only when workflowCreation is false, "data.imageModel" passes in both modes, and
    /// "data.assetPath" passes only during creation of image, video or audio nodes.
    /// </summary>
    public static bool IsWritableField(string field, bool workflowCreation, string nodeType = "")
    {
        // The or-pattern applies to field alone, so this reads as workflowCreation and field being
        // one of the listed names.
        if (workflowCreation && field is "content" or "input" or "imagePrompt" or "videoPrompt" or "status")
        {
            return true;
        }
        if (!workflowCreation && field is "title" or "content" or "input" or "imagePrompt" or "videoPrompt" or "status")
        {
            return true;
        }
        if (!field.StartsWith("data.", StringComparison.Ordinal))
        {
            return false;
        }
        // Strips the five-character "data." prefix; "data." alone leaves an empty key, which is
        // not in the allowlist.
        var dataKey = field[5..];
        if (AllowedDataFields.Contains(dataKey))
        {
            return true;
        }
        // Asset keys are writable only while creating a media node; ApplyWorkflowFields then
        // checks the path itself.
        if (!workflowCreation || nodeType is not ("image" or "video" or "audio"))
        {
            return false;
        }
        return field is "data.assetPath" or "data.assetName";
    }

    /// <summary>
    /// Returns the first key's value that is present and non-blank, in argument order, or an empty
    /// string. With a = " " and b = "x", keys ("a", "b") return "x".
    /// </summary>
    private static string FirstData(CanvasNode node, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (node.Data.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Depth-first search that marks a node 1 while it is on the current path and 2 once finished;
    /// meeting a node still marked 1 means a loop, and every node from it to the path's end is
    /// collected. Example: A depends on B and B on A; visiting A pushes A, then B, B sees A marked
    /// 1, and both are added. Nodes that merely depend on a loop are not added; PlanWorkflow blocks
    /// them through its own recursion.
    /// </summary>
    private static HashSet<Guid> FindCycleNodes(IReadOnlyDictionary<Guid, Guid[]> dependencies)
    {
        var cycleNodes = new HashSet<Guid>();
        var state = new Dictionary<Guid, int>();
        var stack = new List<Guid>();
        // Starting a search from every unvisited key covers disconnected parts of the graph.
        foreach (var nodeId in dependencies.Keys)
        {
            if (!state.ContainsKey(nodeId))
            {
                Visit(nodeId);
            }
        }
        return cycleNodes;

        void Visit(Guid nodeId)
        {
            state[nodeId] = 1;
            stack.Add(nodeId);
            // Every listed dependency must itself be a key; PlanWorkflow ensures this by listing
            // only in-scope generation nodes.
            foreach (var dependencyId in dependencies[nodeId])
            {
                if (!state.TryGetValue(dependencyId, out var dependencyState))
                {
                    Visit(dependencyId);
                }
                else if (dependencyState == 1)
                {
                    var cycleStart = stack.LastIndexOf(dependencyId);
                    for (var index = Math.Max(0, cycleStart); index < stack.Count; index++)
                    {
                        cycleNodes.Add(stack[index]);
                    }
                }
            }
            // Popping before marking the node finished keeps the stack equal to the current search
            // path.
            stack.RemoveAt(stack.Count - 1);
            state[nodeId] = 2;
        }
    }

    /// <summary>
    /// Adds one Draft node at a validated position. A blank title falls back to the catalog title
    /// for the type, and longer titles are cut to 120 characters.
    /// </summary>
    public CanvasToolResult CreateNode(CanvasDocument canvas, CanvasCreateNodeCommand command)
    {
        // Replay runs before any other check, so a repeated command returns its stored result even
        // if the canvas has changed. Failures are stored too, so retrying a refused command under
        // the same key returns the same refusal.
        var signature = Signature(command); if (TryReplay(command.IdempotencyKey, signature, out var replay)) return replay;
        if (command.CanvasId != canvas.Id) return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        if (!AllowedTypes.Contains(command.Type)) return Remember(command.IdempotencyKey, signature, Failure("node_type_denied", "该节点类型不在 Agent 白名单中。"));
        if (!ValidCoordinate(command.X) || !ValidCoordinate(command.Y)) return Remember(command.IdempotencyKey, signature, Failure("invalid_position", "节点坐标无效。"));
        var node = new CanvasNode { Type = command.Type, Title = Clean(command.Title, NodeCatalog.Get(command.Type).Title, 120), State = NodeRunState.Draft, X = command.X, Y = command.Y, History = { "v1 由 Agent 受控工具创建" } };
        canvas.Nodes.Add(node);
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "created", "节点已创建。", node.Id));
    }

    /// <summary>
    /// Writes allowlisted fields of one node under optimistic concurrency: ExpectedVersion must
    /// equal node.Version, and every field is checked before any is written.
    /// </summary>
    public CanvasToolResult UpdateNode(CanvasDocument canvas, CanvasUpdateNodeCommand command)
    {
        var signature = Signature(command); if (TryReplay(command.IdempotencyKey, signature, out var replay)) return replay;
        if (command.CanvasId != canvas.Id) return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        var node = canvas.Nodes.FirstOrDefault(item => item.Id == command.NodeId);
        if (node is null) return Remember(command.IdempotencyKey, signature, Failure("node_not_found", "节点不存在。"));
        if (node.Locked) return Remember(command.IdempotencyKey, signature, Failure("node_locked", "节点已锁定。"));
        if (node.Version != command.ExpectedVersion) return Remember(command.IdempotencyKey, signature, Failure("version_conflict", "节点已被修改，请重新读取上下文。"));
        // One denied field rejects the whole command, so no partial write occurs.
        var denied = command.Fields.Keys.FirstOrDefault(field => !IsWritableField(field, workflowCreation: false));
        if (denied is not null) return Remember(command.IdempotencyKey, signature, Failure("field_denied", $"字段 {denied} 不允许由 Agent 修改。"));
        foreach (var (field, value) in command.Fields)
        {
            switch (field)
            {
                // A blank title keeps the current title, while blank text fields are cleared to an
                // empty string.
                case "title": node.Title = Clean(value, node.Title, 120); break;
                case "content": node.Content = Clean(value, string.Empty, 12000); break;
                case "input": node.Input = Clean(value, string.Empty, 12000); break;
                case "imagePrompt": node.ImagePrompt = Clean(value, string.Empty, 12000); break;
                case "videoPrompt": node.VideoPrompt = Clean(value, string.Empty, 12000); break;
                case "status": node.Status = Clean(value, string.Empty, 500); break;
                // Only "data." fields reach this branch because IsWritableField ran first. Values
                // are cut to 2000 characters, the recipe task brief to 12000.
                default: node.Data[field["data.".Length..]] = Clean(value, string.Empty, field == "data.recipeTaskBrief" ? 12000 : 2000); break;
            }
        }
        // The version rises once per command, not per field, so three fields move version 4 to 5;
        // an empty field set still raises it.
        node.Version++;
        node.History.Add($"v{node.Version} Agent 受控更新");
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "updated", "节点已更新。", node.Id));
    }

    /// <summary>
    /// Updates up to 20 existing nodes as one unit: every node and field is checked first, and
    /// nothing is written unless all pass. BaseRevision must equal AgentCanvasRevision.Compute for
    /// the current canvas, in addition to each node's expected version.
    /// </summary>
    public CanvasWorkflowPatchResult PatchWorkflow(CanvasDocument canvas, CanvasWorkflowPatchCommand command)
    {
        CanvasWorkflowPatchResult Fail(string code, string message)
            => new(false, code, message, new Dictionary<Guid, int>(), false);

        var signature = Signature(command);
        // Only successful patches are cached, so a failed patch can be retried under the same key
        // once the conflict is resolved.
        if (!string.IsNullOrWhiteSpace(command.IdempotencyKey) && _patchIdempotency.TryGetValue(command.IdempotencyKey, out var existing))
        {
            return existing.Signature == signature
                ? existing.Result with { Replayed = true }
                : new(false, "idempotency_conflict", "同一操作编号不能用于不同的修改。", new Dictionary<Guid, int>(), false);
        }
        if (canvas.Id != command.CanvasId) return Fail("canvas_mismatch", "目标画布已切换。");
        if (string.IsNullOrWhiteSpace(command.BaseRevision) || command.BaseRevision != AgentCanvasRevision.Compute(canvas))
            return Fail("revision_conflict", "画布已变化，请重新读取后修改；本次没有应用任何字段。");
        // Distinct ids keep the apply pass from touching one node twice, where the second update
        // would fail its version check after the first had been written.
        if (command.Updates.Count is < 1 or > 20 || command.Updates.Select(update => update.NodeId).Distinct().Count() != command.Updates.Count)
            return Fail("invalid_patch", "局部修改必须包含 1 到 20 个不重复节点。");

        foreach (var update in command.Updates)
        {
            var node = canvas.Nodes.FirstOrDefault(n => n.Id == update.NodeId);
            if (node is null || node.Version != update.ExpectedVersion)
                return Fail("version_conflict", "目标节点不存在或版本已变化；没有应用任何字段。");
            if (node.Locked || node.State is NodeRunState.Queued or NodeRunState.Running)
                return Fail("node_busy", $"“{node.Title}”已锁定或正在执行，请先等待任务结束。");
            // Per node: 1 to 32 fields, non-null values of at most 32000 characters, trimmed long
            // text at most 12000 and a trimmed title at most 120. Status and data values are not
            // length-checked here; UpdateNode truncates them.
            if (update.Fields.Count is < 1 or > 32 || update.Fields.Any(p => !IsWritableField(p.Key, workflowCreation: false) || p.Value is null || p.Value.Length > 32000
                || ((p.Key is "content" or "input" or "imagePrompt" or "videoPrompt" or "data.recipeTaskBrief") && p.Value.Trim().Length > 12000)
                || (p.Key == "title" && p.Value.Trim().Length > 120)))
                return Fail("field_denied", "修改包含不允许的字段或过长内容；没有应用任何字段。");
        }

        // The checks above cover those in UpdateNode, so each call writes its fields and raises
        // the version; the empty key keeps these inner calls out of the replay cache.
        foreach (var update in command.Updates)
        {
            UpdateNode(canvas, new CanvasUpdateNodeCommand(canvas.Id, update.NodeId, update.ExpectedVersion, update.Fields, string.Empty));
        }
        // Maps each node id to its new version, which is its expected version plus one.
        var result = new CanvasWorkflowPatchResult(true, "workflow_patched", "已应用局部修改，保留现有节点身份、连接和产物。",
            command.Updates.ToDictionary(u => u.NodeId, u => canvas.Nodes.First(n => n.Id == u.NodeId).Version), false);
        if (!string.IsNullOrWhiteSpace(command.IdempotencyKey))
        {
            _patchIdempotency[command.IdempotencyKey] = (signature, result);
        }
        return result;
    }

    /// <summary>
    /// Adds one edge after checking endpoints, the connection rule, duplicates and loops; the role
    /// is trimmed and cut to 80 characters.
    /// </summary>
    public CanvasToolResult ConnectNodes(CanvasDocument canvas, CanvasConnectNodesCommand command)
    {
        var signature = Signature(command); if (TryReplay(command.IdempotencyKey, signature, out var replay)) return replay;
        if (command.CanvasId != canvas.Id) return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        if (command.FromNodeId == command.ToNodeId) return Remember(command.IdempotencyKey, signature, Failure("self_connection", "节点不能连接自身。"));
        var source = canvas.Nodes.FirstOrDefault(item => item.Id == command.FromNodeId);
        var target = canvas.Nodes.FirstOrDefault(item => item.Id == command.ToNodeId);
        if (source is null || target is null) return Remember(command.IdempotencyKey, signature, Failure("node_not_found", "连接端点不存在。"));
        if (!_canConnect(source, target)) return Remember(command.IdempotencyKey, signature, Failure("connection_denied", "节点类型不允许这样连接。"));
        // An identical existing edge counts as success with code already_connected, and no edge is
        // added.
        if (canvas.Connections.Any(edge => edge.FromNodeId == source.Id && edge.ToNodeId == target.Id)) return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "already_connected", "节点已经连接。", target.Id));
        // The search starts at the target; if the source is reachable from there, the new edge
        // would close a loop.
        if (WouldCreateCycle(canvas, source.Id, target.Id)) return Remember(command.IdempotencyKey, signature, Failure("cycle_denied", "连接会形成循环。"));
        canvas.Connections.Add(new(source.Id, target.Id, Clean(command.Role ?? string.Empty, string.Empty, 80)));
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "connected", "节点已连接。", target.Id));
    }

    /// <summary>
    /// Creates an image, video or audio node for a file the asset delegate allows and connects it
    /// to an existing target node. The delegate is asked before the file system is touched.
    /// </summary>
    public CanvasToolResult AttachAsset(CanvasDocument canvas, CanvasAttachAssetCommand command)
    {
        var signature = Signature(command); if (TryReplay(command.IdempotencyKey, signature, out var replay)) return replay;
        if (command.CanvasId != canvas.Id) return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        var target = canvas.Nodes.FirstOrDefault(item => item.Id == command.TargetNodeId);
        if (target is null) return Remember(command.IdempotencyKey, signature, Failure("node_not_found", "目标节点不存在。"));
        if (!_canUseAsset(command.Source)) return Remember(command.IdempotencyKey, signature, Failure("asset_not_authorized", "该素材不在本次用户授权的附件中。"));
        if (!File.Exists(command.Source)) return Remember(command.IdempotencyKey, signature, Failure("asset_missing", "素材文件不存在。"));
        // The requested kind is lower-cased before comparison, so "Image" passes for a path
        // FromPath reports as image, while "image" for a path reported as video is refused.
        var kind = command.Kind.Trim().ToLowerInvariant();
        var actualKind = AgentAttachmentKinds.FromPath(command.Source);
        if (kind is not ("image" or "video" or "audio") || actualKind != kind)
            return Remember(command.IdempotencyKey, signature, Failure("asset_kind_mismatch", "素材类型与文件扩展名不一致。"));
        if (!ValidCoordinate(command.X) || !ValidCoordinate(command.Y)) return Remember(command.IdempotencyKey, signature, Failure("invalid_position", "素材节点坐标无效。"));
        // The node is built before the connection check because the caller's rule needs its type;
        // it joins the canvas only if that check passes.
        var node = new CanvasNode
        {
            Type = kind,
            Title = Clean(command.DisplayName, Path.GetFileNameWithoutExtension(command.Source), 120),
            State = NodeRunState.Ready,
            X = command.X,
            Y = command.Y,
            History = { "v1 由 Agent 挂载用户授权素材" }
        };
        // Stores the absolute path, so later readers do not depend on the current directory.
        node.Data["assetPath"] = Path.GetFullPath(command.Source);
        node.Data["assetName"] = Path.GetFileName(command.Source);
        if (!_canConnect(node, target))
            return Remember(command.IdempotencyKey, signature, Failure("connection_denied", "该素材不能连接到目标节点。"));
        canvas.Nodes.Add(node);
        // With no role the edge is labelled reference-<kind>, such as reference-image; a blank
        // supplied role also falls back to it.
        canvas.Connections.Add(new(node.Id, target.Id, Clean(command.Role ?? $"reference-{kind}", $"reference-{kind}", 80)));
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "asset_attached", "素材已挂载并连接。", node.Id));
    }

    /// <summary>
    /// Creates up to 50 nodes and 100 connections in one step. Drafts carry a Ref label that
    /// connections use to name new nodes, and an endpoint may also be the Guid text of an existing
    /// node. The canvas changes only after every node and edge has passed validation.
    /// </summary>
    public CanvasApplyWorkflowResult ApplyWorkflow(CanvasDocument canvas, CanvasApplyWorkflowCommand command)
    {
        var signature = Signature(command);
        if (!string.IsNullOrWhiteSpace(command.IdempotencyKey) && _workflowIdempotency.TryGetValue(command.IdempotencyKey, out var replay))
        {
            return replay.Signature == signature ? replay.Result with { Replayed = true }
                : new(false, "idempotency_conflict", "同一幂等键不能用于不同工作流。", new Dictionary<string, Guid>(), false);
        }
        // Unlike PatchWorkflow, failures here are cached under the key, so a refused workflow
        // needs a new key to be retried.
        CanvasApplyWorkflowResult Fail(string code, string message)
            => RememberWorkflow(command.IdempotencyKey, signature, new CanvasApplyWorkflowResult(false, code, message, new Dictionary<string, Guid>(), false));

        if (command.CanvasId != canvas.Id) return Fail("canvas_mismatch", "目标画布已切换。");
        if (command.Nodes.Count is < 1 or > 50) return Fail("invalid_workflow_size", "一次只能应用 1 到 50 个节点。");
        if (command.Connections.Count > 100) return Fail("invalid_connection_count", "一次最多应用 100 条连接。");
        // Refs compare ordinally, so "A" and "a" are two distinct refs.
        if (command.Nodes.Any(item => string.IsNullOrWhiteSpace(item.Ref)) || command.Nodes.Select(item => item.Ref).Distinct(StringComparer.Ordinal).Count() != command.Nodes.Count)
            return Fail("node_ref_invalid", "工作流节点 ref 不能为空且不能重复。");

        var created = new Dictionary<string, CanvasNode>(StringComparer.Ordinal);
        foreach (var draft in command.Nodes)
        {
            if (!AllowedTypes.Contains(draft.Type)) return Fail("node_type_denied", $"节点类型 {draft.Type} 不在白名单中。");
            if (!ValidCoordinate(draft.X) || !ValidCoordinate(draft.Y)) return Fail("invalid_position", $"节点 {draft.Ref} 坐标无效。");
            var node = new CanvasNode
            {
                Type = draft.Type,
                Title = Clean(draft.Title, NodeCatalog.Get(draft.Type).Title, 120),
                State = NodeRunState.Draft,
                X = draft.X,
                Y = draft.Y,
                History = { "v1 由 Agent 原子工作流创建" }
            };
            // Fields are written into the new node in memory; on any later failure the node is
            // discarded with the rest.
            if (draft.Fields is { Count: > 0 })
            {
                var fieldError = ApplyWorkflowFields(node, draft.Fields);
                if (fieldError is not null) return Fail("field_denied", $"节点 {draft.Ref}：{fieldError}");
            }
            created[draft.Ref] = node;
        }

        var plannedConnections = new List<CanvasConnection>();
        // Refs are looked up before Guid parsing, so a ref that is itself Guid text names the new
        // node, not an existing one.
        CanvasNode? Resolve(string reference)
        {
            if (created.TryGetValue(reference, out var createdNode)) return createdNode;
            return Guid.TryParse(reference, out var id) ? canvas.Nodes.FirstOrDefault(node => node.Id == id) : null;
        }
        foreach (var edge in command.Connections)
        {
            var source = Resolve(edge.From);
            var target = Resolve(edge.To);
            if (source is null || target is null) return Fail("node_ref_not_found", $"连接端点 {edge.From} → {edge.To} 不存在。");
            if (source.Id == target.Id) return Fail("self_connection", "节点不能连接自身。");
            if (!_canConnect(source, target)) return Fail("connection_denied", $"节点 {edge.From} 不能连接到 {edge.To}。");
            // Duplicates, whether already on the canvas or earlier in this command, are skipped
            // rather than refused.
            if (canvas.Connections.Concat(plannedConnections).Any(item => item.FromNodeId == source.Id && item.ToNodeId == target.Id)) continue;
            // Planned edges join the search, so new edges A→B and B→A in one command are refused
            // together.
            if (WouldCreateCycle(canvas.Connections.Concat(plannedConnections), source.Id, target.Id)) return Fail("cycle_denied", $"连接 {edge.From} → {edge.To} 会形成循环。");
            plannedConnections.Add(new CanvasConnection(source.Id, target.Id, Clean(edge.Role ?? string.Empty, string.Empty, 80)));
        }

        // The only mutation point, reached after every check has passed.
        foreach (var node in created.Values) canvas.Nodes.Add(node);
        foreach (var edge in plannedConnections) canvas.Connections.Add(edge);
        // Maps each ref to the id of the node created for it.
        var result = new CanvasApplyWorkflowResult(true, "workflow_applied", $"已原子应用 {created.Count} 个节点和 {plannedConnections.Count} 条连接。",
            created.ToDictionary(item => item.Key, item => item.Value.Id, StringComparer.Ordinal), false);
        return RememberWorkflow(command.IdempotencyKey, signature, result);
    }

    /// <summary>
    /// Null, empty or whitespace keys are not cached, and TryReplay skips them, so such commands
    /// are evaluated afresh every time.
    /// </summary>
    private CanvasToolResult Remember(string key, string signature, CanvasToolResult result)
    {
        if (!string.IsNullOrWhiteSpace(key)) _idempotency[key] = (signature, result);
        return result;
    }

    private CanvasApplyWorkflowResult RememberWorkflow(string key, string signature, CanvasApplyWorkflowResult result)
    {
        if (!string.IsNullOrWhiteSpace(key)) _workflowIdempotency[key] = (signature, result);
        return result;
    }

    /// <summary>
    /// Returns true when the key is cached: the stored result marked Replayed if the signatures
    /// match, otherwise an idempotency_conflict failure that is not stored.
    /// </summary>
    private bool TryReplay(string key, string signature, out CanvasToolResult result)
    {
        result = null!;
        if (string.IsNullOrWhiteSpace(key) || !_idempotency.TryGetValue(key, out var existing)) return false;
        result = existing.Signature == signature ? existing.Result with { Replayed = true } : Failure("idempotency_conflict", "同一幂等键不能用于不同操作。");
        return true;
    }

    /// <summary>
    /// Authorizes one run of one imageGen or videoGen node. Version, busy and approval failures are
    /// returned without being cached, so the same key can be retried after a fresh read or a new
    /// ticket. The approval delegate is called last, so it is reached only when every other check
    /// has passed.
    /// </summary>
    public CanvasToolResult AuthorizeNodeRun(CanvasDocument canvas, CanvasRunNodeCommand command)
    {
        var signature = Signature(command); if (TryReplay(command.IdempotencyKey, signature, out var replay)) return replay;
        if (command.CanvasId != canvas.Id) return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        var node = canvas.Nodes.FirstOrDefault(item => item.Id == command.NodeId);
        if (node is null) return Remember(command.IdempotencyKey, signature, Failure("node_not_found", "节点不存在。"));
        if (node.Type is not "imageGen" and not "videoGen") return Remember(command.IdempotencyKey, signature, Failure("run_type_denied", "Agent 当前只能运行图片或视频生成节点。"));
        if (node.Version != command.ExpectedVersion) return Failure("version_conflict", "节点已被修改，请重新确认。");
        // Unlike AuthorizeWorkflowRun, a Completed node may be authorized again here.
        if (node.State is NodeRunState.Queued or NodeRunState.Running) return Failure("already_running", "节点已经在排队或运行。");
        if (string.IsNullOrWhiteSpace(command.ApprovalTicket) || !_consumeApproval(command.ApprovalTicket)) return Failure("approval_required", "提交真实生成任务前需要用户在软件中确认。");
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "run_authorized", "运行已获一次性授权。", node.Id));
    }

    /// <summary>
    /// Authorizes a batch of 1 to 50 distinct generation nodes, each at its expected version and
    /// not queued, running or completed. Every outcome is cached, so after an approval failure a
    /// retry with a new ticket needs a new key. The approval delegate is called only after all
    /// nodes pass.
    /// </summary>
    public CanvasToolResult AuthorizeWorkflowRun(CanvasDocument canvas, CanvasRunWorkflowCommand command)
    {
        var signature = Signature(command);
        if (TryReplay(command.IdempotencyKey, signature, out var replay))
        {
            return replay;
        }
        if (command.CanvasId != canvas.Id)
        {
            return Remember(command.IdempotencyKey, signature, Failure("canvas_mismatch", "目标画布已切换。"));
        }
        if (command.Nodes.Count is < 1 or > 50)
        {
            return Remember(command.IdempotencyKey, signature, Failure("invalid_workflow_size", "一次工作流必须包含 1 到 50 个生成节点。"));
        }
        if (command.Nodes.Select(item => item.NodeId).Distinct().Count() != command.Nodes.Count)
        {
            return Remember(command.IdempotencyKey, signature, Failure("duplicate_node", "工作流中存在重复节点。"));
        }
        foreach (var request in command.Nodes)
        {
            var node = canvas.Nodes.FirstOrDefault(item => item.Id == request.NodeId);
            if (node is null) return Remember(command.IdempotencyKey, signature, Failure("node_not_found", "工作流中的节点不存在。"));
            if (node.Type is not "imageGen" and not "videoGen") return Remember(command.IdempotencyKey, signature, Failure("run_type_denied", "工作流只能运行图片或视频生成节点。"));
            if (node.Version != request.ExpectedVersion) return Remember(command.IdempotencyKey, signature, Failure("version_conflict", $"节点“{node.Title}”已被修改，请重新检查工作流。"));
            if (node.State is NodeRunState.Queued or NodeRunState.Running or NodeRunState.Completed) return Remember(command.IdempotencyKey, signature, Failure("node_not_runnable", $"节点“{node.Title}”当前不能作为新的工作流任务提交。"));
        }
        if (string.IsNullOrWhiteSpace(command.ApprovalTicket) || !_consumeApproval(command.ApprovalTicket))
        {
            return Remember(command.IdempotencyKey, signature, Failure("approval_required", "提交真实工作流前需要用户在软件中确认。"));
        }
        // The count in the message is the number of requested nodes, all of which passed the
        // checks above.
        return Remember(command.IdempotencyKey, signature, new CanvasToolResult(true, "workflow_authorized", $"已授权 {command.Nodes.Count} 个生成节点按依赖执行。"));
    }

    private static CanvasToolResult Failure(string code, string message) => new(false, code, message);
    /// <summary>
    /// Accepts finite values from 0 to 100000 inclusive; NaN, infinities and negatives are refused.
    /// </summary>
    private static bool ValidCoordinate(double value) => double.IsFinite(value) && value is >= 0 and <= 100_000;
    /// <summary>
    /// Blank input returns the fallback as given; otherwise the trimmed text is cut to max
    /// characters. Clean("  abcdef ", "x", 4) gives "abcd", and Clean("  ", "x", 4) gives "x".
    /// </summary>
    private static string Clean(string? value, string fallback, int max) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim()[..Math.Min(value.Trim().Length, max)];

    /// <summary>
    /// Validates and writes creation fields into a node not yet on the canvas, returning an error
    /// message or null on success. A media node must carry data.assetPath that the asset delegate
    /// allows, that exists on disk, and whose path kind matches the node type.
    /// </summary>
    private string? ApplyWorkflowFields(CanvasNode node, IReadOnlyDictionary<string, string> fields)
    {
        var isMedia = node.Type is "image" or "video" or "audio";
        var denied = fields.Keys.FirstOrDefault(field => !IsWritableField(field, workflowCreation: true, nodeType: node.Type));
        if (denied is not null) return $"字段 {denied} 不允许由 Agent 修改。";
        if (isMedia)
        {
            if (!fields.TryGetValue("data.assetPath", out var path) || !_canUseAsset(path)) return "素材路径不在本次用户授权范围内。";
            if (!File.Exists(path)) return "素材文件不存在。";
            if (AgentAttachmentKinds.FromPath(path) != node.Type) return "素材类型与文件扩展名不一致。";
        }
        // Same truncation limits as UpdateNode, without the title case, since the draft's title is
        // set at creation.
        foreach (var (field, value) in fields)
        {
            switch (field)
            {
                case "content": node.Content = Clean(value, string.Empty, 12000); break;
                case "input": node.Input = Clean(value, string.Empty, 12000); break;
                case "imagePrompt": node.ImagePrompt = Clean(value, string.Empty, 12000); break;
                case "videoPrompt": node.VideoPrompt = Clean(value, string.Empty, 12000); break;
                case "status": node.Status = Clean(value, string.Empty, 500); break;
                default: node.Data[field["data.".Length..]] = Clean(value, string.Empty, field == "data.recipeTaskBrief" ? 12000 : 2000); break;
            }
        }
        return null;
    }
    /// <summary>
    /// Hex SHA-256 of the JSON form of the whole command. Any differing property, including an
    /// approval ticket, produces a different signature. NaN and infinite coordinates serialize by
    /// name, so the position check can still refuse them.
    /// </summary>
    private static string Signature<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, SignatureOptions))));
    private static readonly JsonSerializerOptions SignatureOptions = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
    /// <summary>
    /// Overload used by ConnectNodes to check against the canvas edges alone.
    /// </summary>
    private static bool WouldCreateCycle(CanvasDocument canvas, Guid from, Guid to) => WouldCreateCycle(canvas.Connections, from, to);
    /// <summary>
    /// Iterative depth-first search from the target along outgoing edges, returning true if the
    /// source is reachable. With A→B present, adding B→A starts at A, follows to B, finds the
    /// source and returns true. The seen set stops repeated work on shared paths.
    /// </summary>
    private static bool WouldCreateCycle(IEnumerable<CanvasConnection> connections, Guid from, Guid to)
    {
        var stack = new Stack<Guid>();
        var seen = new HashSet<Guid>();
        stack.Push(to);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!seen.Add(current)) continue;
            if (current == from) return true;
            foreach (var edge in connections.Where(edge => edge.FromNodeId == current)) stack.Push(edge.ToNodeId);
        }
        return false;
    }
}
