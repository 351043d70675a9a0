/*
 * Checks whether generation nodes on a canvas can run, using a runtime availability snapshot that
 * the caller supplies, and returns the issues found together with a content hash of the canvas.
 * Evaluate picks the target nodes and folds in the workflow dry-run issues. It then checks each
 * generation node's model, mode, reference inputs, video settings, credential, local model and
 * referenced files. ModelFor and CredentialFor turn node data into a model name and a credential
 * service key. AgentCanvasRevision hashes an ordered projection of the canvas, so the same content
 * always yields the same revision string.
 */
namespace Dranonia.Core;

/// <summary>
/// Evaluates whether a caller's own candidate capability harness can execute the exact
/// canvas revision supplied to this process. It never probes channels, schedules runtime
/// work, calls a provider, or borrows an Agent-local key/model selection.
/// </summary>
public static class AgentRuntimePreflight
{
    public static AgentRuntimePreflightReport Evaluate(
        CanvasDocument canvas,
        IReadOnlyCollection<Guid>? scope,
        AgentRuntimeAvailability runtime)
    {
        var issues = new List<AgentReadinessIssue>();
        // With no scope, every image or video generation node is a target. With a scope, any node
        // type can be selected, but only generation nodes reach the per-node checks below.
        var nodes = (scope is null
            ? canvas.Nodes.Where(n => n.Type is "imageGen" or "videoGen")
            : canvas.Nodes.Where(n => scope.Contains(n.Id))).ToArray();
        if (scope is not null)
        {
            // Scoped ids that match no node each become a node_missing issue. Except also
            // collapses ids that appear twice in the scope.
            foreach (var missing in scope.Except(nodes.Select(n => n.Id)))
                issues.Add(new(missing, "nodeId", "node_missing", "预检目标节点不存在。", true));
        }

        // The final flag is true only for Error severity, so dry-run warnings are still reported
        // but stay non-blocking.
        foreach (var issue in WorkflowDryRunCompiler.Compile(canvas, scope).Issues)
            issues.Add(new(issue.NodeId, "workflow", issue.Code, issue.Message, issue.Severity == WorkflowIssueSeverity.Error));

        foreach (var node in nodes.Where(n => n.Type is "imageGen" or "videoGen"))
        {
            var model = ModelFor(node);
            var caps = runtime.NodeCapabilities?.GetValueOrDefault(node.Id);
            // An empty model is accepted only when the harness declares an implicit model. In that
            // case the catalogue check below is skipped too, because it requires a non-empty
            // model.
            if (string.IsNullOrWhiteSpace(model) && caps?.ImplicitModel != true)
                issues.Add(new(node.Id, "model", "model_required", $"“{node.Title}”尚未选择模型。", true));
            else if (model.Length > 0 && runtime.KnownModels.TryGetValue(node.Type, out var known) && !known.Contains(model))
                issues.Add(new(node.Id, "model", "model_unavailable", $"“{node.Title}”的模型 {model} 不在当前软件模型目录中。", true));

            // The registry definition may be null. It is only used as a fallback for duration and
            // ratio limits when the harness gives none.
            var def = AgentGenerationCapabilityRegistry.Find(node.Type, model);
            // When the harness knows the actual provider/model matrix it must be authoritative.
            // Falling back to a global common list would allow a request that the owning
            // provider cannot execute. When the harness does not expose a specific matrix
            // yet, the canonical registry remains the common public policy.
            if (caps?.Modes is { Count: > 0 } supportedModes && !supportedModes.Contains(caps.Mode))
                issues.Add(new(node.Id, "mode", "mode_unsupported", $"“{node.Title}”所选模型不支持当前生成模式。", true));
            // Any incoming edge from an image or imageGen node counts as a reference. It is
            // flagged only when the harness explicitly reports no reference support; null means
            // not stated.
            if (caps?.SupportsReference == false && canvas.Connections.Any(e => e.ToNodeId == node.Id &&
                canvas.Nodes.Any(n => n.Id == e.FromNodeId && n.Type is "image" or "imageGen")))
                issues.Add(new(node.Id, "references", "references_unsupported", $"“{node.Title}”所选模型不支持图片参考输入。", true));
            if (node.Type == "videoGen")
            {
                // Local H3 nodes keep their duration under a different data key. That key is also
                // used as the issue field.
                var durationKey = node.Data.GetValueOrDefault("videoProvider") == "minimax-h3-local" ? "h3Duration" : "seedanceDuration";
                // The duration must parse with invariant culture and be finite and positive.
                // Harness bounds override registry bounds, which override 0..MaxValue. For
                // example, with no harness bounds and registry bounds 4–15, a duration of 20 gives
                // duration_unsupported.
                if (!double.TryParse(node.Data.GetValueOrDefault(durationKey, ""), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var duration) || !double.IsFinite(duration) || duration <= 0)
                    issues.Add(new(node.Id, durationKey, "duration_required", $"“{node.Title}”需要明确有效的视频时长。", true));
                else if (duration < (caps?.MinimumDuration ?? def?.MinimumDuration ?? 0) ||
                         duration > (caps?.MaximumDuration ?? def?.MaximumDuration ?? double.MaxValue))
                    issues.Add(new(node.Id, durationKey, "duration_unsupported", $"“{node.Title}”的时长不在当前模型与模式支持范围内。", true));
                var ratio = node.Data.GetValueOrDefault("seedanceRatio", "");
                // An empty ratio is never flagged, and there is no check when neither source lists
                // any ratios.
                var ratios = caps?.Ratios ?? def?.Ratios?.ToHashSet();
                if (ratios is { Count: > 0 } && ratio.Length > 0 && !ratios.Contains(ratio))
                    issues.Add(new(node.Id, "seedanceRatio", "ratio_unsupported", $"“{node.Title}”的模型不支持比例 {ratio}。", true));
                var resolution = node.Data.GetValueOrDefault("seedanceResolution", "");
                // Resolutions come only from the harness; there is no registry fallback.
                var resolutions = caps?.Resolutions;
                if (resolutions is { Count: > 0 } && resolution.Length > 0 && !resolutions.Contains(resolution))
                    issues.Add(new(node.Id, "seedanceResolution", "resolution_unsupported", $"“{node.Title}”当前模式不支持分辨率 {resolution}。", true));
            }

            var requiredService = CredentialFor(node);
            if (requiredService.Length > 0)
            {
                // Credential state has three values: true passes, false means not configured, and
                // a missing entry or null means unverified.
                var credential = runtime.Credentials.GetValueOrDefault(requiredService);
                if (credential != true)
                    issues.Add(new(node.Id, "channel", credential == false ? "channel_not_configured" : "channel_unverified",
                        credential == false ? $"“{node.Title}”所需的渠道 Key 尚未设置。" : $"“{node.Title}”的渠道保存状态尚未确认，请恢复连接后再提交。", true));
            }
            if (node.Data.GetValueOrDefault("videoProvider") == "minimax-h3-local")
            {
                // Harness readiness takes precedence over the global local-model map keyed by
                // model; null is reported as unverified.
                var localReady = caps?.LocalModelReady ?? runtime.LocalModels.GetValueOrDefault(model);
                if (localReady != true)
                    issues.Add(new(node.Id, "localModel", localReady == false ? "local_model_not_ready" : "local_model_unverified",
                        $"“{node.Title}”的本地模型环境{(localReady == false ? "未就绪" : "尚未确认")}，请先准备对应模型槽位。", true));
            }

            // Only media-valued bindings are checked for missing files. Plain paths and file URIs
            // produce the same reference_missing issue.
            var inputs = NodeInputBindingService.Bind(canvas, node.Id, false);
            foreach (var binding in inputs.Bindings.Where(b => b.ValueKind is "image" or "video" or "audio"))
            {
                if (System.IO.Path.IsPathFullyQualified(binding.Value) &&
                    !Uri.TryCreate(binding.Value, UriKind.Absolute, out _) &&
                    !System.IO.File.Exists(binding.Value))
                    issues.Add(new(node.Id, "references", "reference_missing", $"“{node.Title}”引用的本地素材已不存在。", true));
                else if (Uri.TryCreate(binding.Value, UriKind.Absolute, out var uri) && uri.IsFile && !System.IO.File.Exists(uri.LocalPath))
                    issues.Add(new(node.Id, "references", "reference_missing", $"“{node.Title}”引用的本地素材已不存在。", true));
            }
        }

        // Distinct drops issues that compare equal, such as a workflow issue that duplicates a
        // per-node one.
        return new(canvas.Id, AgentCanvasRevision.Compute(canvas), runtime.CheckedAt, issues.Distinct().ToArray());
    }

    /// <summary>
    /// Any node that is not imageGen takes the video branches. Provider-specific keys fall back to
    /// seedanceModel, and a missing key gives "".
    /// </summary>
    public static string ModelFor(CanvasNode node) => node.Type == "imageGen"
        ? node.Data.GetValueOrDefault("imageModel", "")
        : node.Data.GetValueOrDefault("videoProvider") == "minimax-h3-local"
            ? node.Data.GetValueOrDefault("h3ModelProfile", node.Data.GetValueOrDefault("seedanceModel", ""))
            : node.Data.GetValueOrDefault("videoTemplate") == "jimeng"
                ? node.Data.GetValueOrDefault("jimengModelVersion", node.Data.GetValueOrDefault("seedanceModel", ""))
                : node.Data.GetValueOrDefault("seedanceModel", "");

    /// <summary>
    /// An empty result means no channel credential is checked. The checks run in order, so
    /// "doubao-seedance-local" returns "" from the "local" rule before the doubao-seedance- prefix
    /// can map it to starhub-image-api-key.
    /// </summary>
    public static string CredentialFor(CanvasNode node)
    {
        var model = ModelFor(node);
        if (model.Contains("local", StringComparison.OrdinalIgnoreCase) || model.StartsWith("minimax-h3", StringComparison.OrdinalIgnoreCase) || node.Data.GetValueOrDefault("videoProvider") is "minimax-h3-local" or "dreamina-cli" or "dreamina-canvas" or "dreamina-server-queue") return "";
        if (node.Data.GetValueOrDefault("videoTemplate") == "jimeng" || model.StartsWith("dreamina-")) return "";
        if (model is "tt-image-2.5" or "mj_imagine" or "doubao-seedream-5-0-260128" or "banana-2" || model.StartsWith("doubao-seedance-")) return "starhub-image-api-key";
        if (model is "gpt-image-2.5-vip" or "gemini-3.1-flash-image-preview" or "gemini-3.1-flash-lite-image") return "apiyi-image-api-key";
        if (model == "gpt-image-2.5") return "imagegen-api-key";
        if (model.StartsWith("agnes-")) return "agnes-api-key";
        return "";
    }
}

public static class AgentCanvasRevision
{
    /// <summary>
    /// Builds a context through ControlledCanvasTools.GetContext with an always-true predicate, so
    /// both overloads hash the same projected shape.
    /// </summary>
    public static string Compute(CanvasDocument canvas) => Compute(new ControlledCanvasTools((_, _) => true, null, null).GetContext(canvas));

    public static string Compute(CanvasToolContext canvas)
    {
        // Nodes are sorted by id, parameters by key, and connections by from, to and role. This
        // keeps the serialized JSON, and so the hash, independent of collection order.
        var stable = new
        {
            canvas.CanvasId,
            Nodes = canvas.Nodes.OrderBy(n => n.Id).Select(n => new
            {
                n.Id,
                n.Version,
                n.Type,
                n.Title,
                n.State,
                n.Content,
                Parameters = n.Parameters?.OrderBy(p => p.Key)
            }),
            Connections = canvas.Connections.OrderBy(e => e.FromNodeId).ThenBy(e => e.ToNodeId).ThenBy(e => e.Role)
        };
        // Returns the SHA-256 of the UTF-8 JSON as 64 uppercase hex characters. Any change to a
        // projected field, including a node's Version, produces a new revision.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(stable))));
    }
}
