/*
 * Connects a canvas node's incoming edges to its inputs: each upstream node is turned into a text,
 * image, video or audio value, checked, and collected as a binding or an issue. When applying, the
 * service also writes bookkeeping into the target's Data map and may copy text into its prompt
 * fields. Bind does the per-edge work, and Resolve and FromData decide which source field supplies
 * the value. DefaultRole and BindPrompt handle roles and prompt text. The result is valid only
 * when no Error-severity issue was raised.
 */
namespace Dranonia.Core;

/// <summary>
/// One accepted edge. ValueKind holds the raw kind ("text", "image", ...), not the mapped
/// "prompt"/"reference-image" label, and Port is the field or Data key the value came from.
/// </summary>
public sealed record NodeBoundInput(
    Guid SourceNodeId,
    Guid TargetNodeId,
    string Port,
    string Role,
    string ValueKind,
    string Value,
    int SourceVersion);

/// <summary>
/// IsValid is false as soon as any issue has Error severity; Bindings still lists every edge that
/// passed.
/// </summary>
public sealed record NodeInputBindingResult(
    Guid TargetNodeId,
    bool IsValid,
    IReadOnlyList<NodeBoundInput> Bindings,
    IReadOnlyList<WorkflowCompileIssue> Issues);

public static class NodeInputBindingService
{
    /// <summary>
    /// Defaults to apply = true, so the target node is mutated.
    /// </summary>
    public static NodeInputBindingResult Bind(CanvasDocument canvas, Guid targetNodeId) => Bind(canvas, targetNodeId, true);

    public static NodeInputBindingResult Bind(CanvasDocument canvas, Guid targetNodeId, bool apply)
    {
        // ToDictionary throws if two canvas nodes share an Id.
        var nodes = canvas.Nodes.ToDictionary(node => node.Id);
        if (!nodes.TryGetValue(targetNodeId, out var target))
        {
            return new NodeInputBindingResult(
                targetNodeId,
                false,
                Array.Empty<NodeBoundInput>(),
                [new WorkflowCompileIssue(WorkflowIssueSeverity.Error, "binding_target_missing", "绑定目标节点不存在。", targetNodeId)]);
        }

        var issues = new List<WorkflowCompileIssue>();
        var bindings = new List<NodeBoundInput>();
        var incoming = canvas.Connections.Where(edge => edge.ToNodeId == target.Id).ToArray();
        var referenceImageIds = new List<Guid>();
        var referenceVideoIds = new List<Guid>();
        var referenceAudioIds = new List<Guid>();
        // Counts images already bound on earlier edges, so DefaultRole can tell the first frame
        // from the last.
        var visualCount = 0;
        foreach (var edge in incoming)
        {
            if (!nodes.TryGetValue(edge.FromNodeId, out var source))
            {
                issues.Add(new WorkflowCompileIssue(WorkflowIssueSeverity.Error, "binding_source_missing", "输入连接的来源节点不存在。", target.Id, edge.FromNodeId, target.Id));
                continue;
            }

            var (kind, value, port) = Resolve(source, edge.Role);
            // The default role is worked out before the checks below, so a rejected edge still
            // uses this branch but does not advance visualCount.
            var role = string.IsNullOrWhiteSpace(edge.Role) ? DefaultRole(source, target, visualCount) : edge.Role.Trim();
            var valueKind = kind switch
            {
                "text" => "prompt",
                "image" => "reference-image",
                "video" => "reference-video",
                "audio" => "reference-audio",
                _ => "unknown",
            };
            if (valueKind == "unknown")
            {
                issues.Add(new WorkflowCompileIssue(WorkflowIssueSeverity.Error, "binding_kind_unsupported", $"“{source.Title}”没有可识别的自动化输出。", target.Id, source.Id, target.Id));
                continue;
            }
            // Generator nodes must have finished a run; a leftover URL from an unfinished run is
            // not bound.
            if ((source.Type == "imageGen" || source.Type == "videoGen")
                && source.State != NodeRunState.Completed)
            {
                issues.Add(new WorkflowCompileIssue(WorkflowIssueSeverity.Error, "binding_source_not_ready", $"上游“{source.Title}”尚未成功完成。", target.Id, source.Id, target.Id));
                continue;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                issues.Add(new WorkflowCompileIssue(WorkflowIssueSeverity.Error, "binding_value_missing", $"上游“{source.Title}”没有可绑定的{KindLabel(kind)}产物。", target.Id, source.Id, target.Id));
                continue;
            }

            bindings.Add(new NodeBoundInput(source.Id, target.Id, port, role, kind, value, source.Version));
            if (apply)
                target.Data[$"boundInput:{source.Id:N}"] = $"v1|{valueKind}|{role}|{port}|{source.Version}";
            // With apply false, text edges skip prompt writing, but image edges are still counted.
            if (kind == "text" && apply)
                BindPrompt(target, source, value);
            else if (kind == "image")
            {
                referenceImageIds.Add(source.Id);
                visualCount++;
            }
            else if (kind == "video") referenceVideoIds.Add(source.Id);
            else if (kind == "audio") referenceAudioIds.Add(source.Id);
            if (apply && kind is "image" or "video" or "audio")
                target.Data[$"h3{char.ToUpperInvariant(kind[0])}{kind[1..]}Role:node:{source.Id:N}"] = role;
        }

        if (apply)
        {
            // Lists every incoming edge in order, including ones that raised issues, so
            // upstreamCount can exceed the number of bindings.
            target.Data["upstreamNodeIds"] = string.Join(',', incoming.Select(edge => edge.FromNodeId.ToString("N")));
            target.Data["upstreamCount"] = incoming.Length.ToString();
            // Only imageGen and videoGen targets get reference lists; these Data keys are written
            // even when issues were raised.
            if (target.Type == "imageGen")
            {
                target.Data["imageReferenceNodeIds"] = string.Join(',', referenceImageIds.Select(id => id.ToString("N")));
                target.Data["imageReferenceCount"] = referenceImageIds.Count.ToString();
            }
            if (target.Type == "videoGen")
            {
                target.Data["videoReferenceImageNodeIds"] = string.Join(',', referenceImageIds.Select(id => id.ToString("N")));
                target.Data["videoReferenceVideoNodeIds"] = string.Join(',', referenceVideoIds.Select(id => id.ToString("N")));
                target.Data["videoReferenceAudioNodeIds"] = string.Join(',', referenceAudioIds.Select(id => id.ToString("N")));
            }
            target.Data["inputBindingContractVersion"] = "1";
        }

        return new NodeInputBindingResult(target.Id, issues.All(issue => issue.Severity != WorkflowIssueSeverity.Error), bindings, issues);
    }

    private static (string Kind, string Value, string Port) Resolve(CanvasNode source, string? requestedRole)
    {
        // An explicit text-like role forces text output, even from a media-producing node.
        if (requestedRole is "prompt" or "content" or "script" or "storyboard")
            return ("text", First(source.Output, source.Content, source.Input, source.GridPromptText, source.ImagePrompt, source.VideoPrompt), "text");
        // Capabilities are checked in the order video, audio, image, so a type declaring several
        // output kinds resolves to the first of these.
        if (NodeCapabilityRegistry.Get(source.Type)?.OutputKinds.Contains("video") == true)
            return FromData(source, "video", "videoResultUrl", "videoUrl", "localMediaPath", "assetPath");
        if (NodeCapabilityRegistry.Get(source.Type)?.OutputKinds.Contains("audio") == true)
            return FromData(source, "audio", "audioUrl", "localMediaPath", "assetPath");
        if (NodeCapabilityRegistry.Get(source.Type)?.OutputKinds.Contains("image") == true)
            return FromData(source, "image", "imageUrl", "imageDataUrl", "localMediaPath", "assetPath");
        var text = First(source.Output, source.Content, source.Input, source.GridPromptText, source.ImagePrompt, source.VideoPrompt);
        return ("text", text, "text");
    }

    /// <summary>
    /// Keys are tried in priority order. The first non-blank value wins, and its key becomes the
    /// port. If all keys are blank, the value is empty and the port is the first key, which
    /// triggers binding_value_missing in Bind.
    /// </summary>
    private static (string Kind, string Value, string Port) FromData(CanvasNode node, string kind, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (node.Data.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return (kind, value.Trim(), key);
        }
        return (kind, string.Empty, keys[0]);
    }

    private static void BindPrompt(CanvasNode target, CanvasNode source, string value)
    {
        var sourceId = source.Id.ToString();
        // The && binds tighter than ||: the prompt is overwritten when it is blank, or when it was
        // last set by this same source and no manual override is set. sourceId uses the dashed
        // Guid format, unlike the "N" keys elsewhere.
        if (target.Type == "imageGen" && (string.IsNullOrWhiteSpace(target.ImagePrompt) || target.Data.GetValueOrDefault("promptSourceNodeId") == sourceId && target.Data.GetValueOrDefault("imagePromptManualOverride") != "true"))
        {
            target.ImagePrompt = value;
            target.Data["imagePrompt"] = value;
            target.Data["promptConstrainedText"] = value;
            target.Data["promptSourceNodeId"] = sourceId;
        }
        else if (target.Type == "videoGen" && (string.IsNullOrWhiteSpace(target.VideoPrompt) || target.Data.GetValueOrDefault("promptSourceNodeId") == sourceId && target.Data.GetValueOrDefault("videoPromptManualOverride") != "true"))
        {
            target.VideoPrompt = value;
            target.Data["videoPrompt"] = value;
            target.Data["promptConstrainedText"] = value;
            target.Data["promptSourceNodeId"] = sourceId;
        }
        else if (target.Type == "storyboard" && string.IsNullOrWhiteSpace(target.Content)) { target.Content = value; target.Input = value; }
        else if (target.Type == "prompt" && string.IsNullOrWhiteSpace(target.Content)) { target.Content = value; target.Input = value; }
    }

    private static string DefaultRole(CanvasNode source, CanvasNode target, int visualIndex)
    {
        if (source.Type is "video" or "videoGen" or "videoEdit") return "camera";
        if (source.Type == "audio") return "voice";
        // Reads h3Mode, falling back to videoMode and then "text". In firstLast mode the first
        // bound image becomes firstFrame and every later one becomes lastFrame.
        if (target.Data.GetValueOrDefault("h3Mode", target.Data.GetValueOrDefault("videoMode", "text")).Equals("firstLast", StringComparison.OrdinalIgnoreCase))
            return visualIndex == 0 ? "firstFrame" : "lastFrame";
        // Other sources default by type: panorama gives background, imageGen gives reference,
        // anything else gives character.
        return source.Type == "panorama" ? "background" : source.Type == "imageGen" ? "reference" : "character";
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when all are blank or null.
    /// </summary>
    private static string First(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    /// <summary>
    /// Any kind other than image, video or audio gets the text label.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "image" => "图片",
        "video" => "视频",
        "audio" => "音频",
        _ => "文本",
    };
}
