/*
 * Converts workflow node drafts from agent JSON into CanvasWorkflowNodeDraft records and
 * canonicalizes their field maps. ParseNodes reads the raw array, and Normalize then rewrites each
 * node independently. Normalize renames alias keys, strips duration suffixes and overlays fields
 * from a model uniquely named in the task goal. When the goal mentions either of two provider
 * strings, it also fills provider, model and mode defaults on video nodes, choosing the mode by
 * whether any connection targets the node.
 */
using System.Text.Json;

namespace Dranonia.Core;

public static class AgentWorkflowDraftNormalizer
{
    /// <summary>
    /// nodesElement must be a JSON array, since EnumerateArray throws otherwise; missing ref, type
    /// or title become empty strings.
    /// </summary>
    public static List<CanvasWorkflowNodeDraft> ParseNodes(JsonElement nodesElement)
    {
        var result = new List<CanvasWorkflowNodeDraft>();
        foreach (var node in nodesElement.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object) continue;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (node.TryGetProperty("fields", out var fieldsElement) && fieldsElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var field in fieldsElement.EnumerateObject())
                {
                    // Nested objects and arrays are dropped, strings are kept untrimmed, and
                    // numbers and booleans keep their JSON text, so 5 becomes "5".
                    if (field.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                    {
                        fields[field.Name] = field.Value.ValueKind == JsonValueKind.String
                            ? field.Value.GetString() ?? string.Empty
                            : field.Value.ToString();
                    }
                }
            }
            result.Add(new CanvasWorkflowNodeDraft(
                Text(node, "ref"),
                Text(node, "type"),
                Text(node, "title"),
                Number(node, "x"),
                Number(node, "y"),
                fields));
        }
        return result;
    }

    public static IReadOnlyList<CanvasWorkflowNodeDraft> Normalize(
        string taskGoal,
        IReadOnlyList<CanvasWorkflowNodeDraft> nodes,
        IReadOnlyList<CanvasWorkflowConnectionDraft> connections)
    {
        // This check is case-insensitive and is made once per goal, so a match affects every
        // videoGen node.
        var jimengRequested = taskGoal.Contains("即梦", StringComparison.OrdinalIgnoreCase) ||
                              taskGoal.Contains("Dreamina", StringComparison.OrdinalIgnoreCase);
        var requestedVideoModel = AgentGenerationCapabilityRegistry.ResolveMention(taskGoal, "videoGen");
        var requestedImageModel = AgentGenerationCapabilityRegistry.ResolveMention(taskGoal, "imageGen");
        return nodes.Select(node =>
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // A null field map counts as empty; when two raw keys normalize to one key, such as
            // "duration" and "data.duration", the later one wins.
            foreach (var (rawKey, rawValue) in node.Fields ?? new Dictionary<string, string>())
            {
                var key = NormalizeFieldName(node.Type, rawKey);
                var value = key is "data.seedanceDuration" or "data.h3Duration" ? NormalizeDuration(rawValue) : rawValue?.Trim() ?? string.Empty;
                fields[key] = value;
            }

            // Every node that is not videoGen uses the image-model mention, whatever its type.
            var requestedModel = node.Type == "videoGen" ? requestedVideoModel : requestedImageModel;
            // Only a unique match applies, and its fields overwrite values the draft supplied.
            if (requestedModel.Kind == AgentModelMatchKind.Unique && requestedModel.Model is not null)
            {
                foreach (var (key, value) in requestedModel.Model.Fields)
                {
                    fields[key] = value;
                }
            }

            if (node.Type == "videoGen" && jimengRequested)
            {
                // TryAdd keeps any template or provider the draft already set.
                fields.TryAdd("data.videoTemplate", "jimeng");
                fields.TryAdd("data.videoProvider", "dreamina-cli");
                // A unique match supplies its key, or "seedance2.5" if the key is null; otherwise
                // jimengModelVersion, then seedanceModel, then "seedance2.5" is used. Both fields
                // are set to the same value.
                var model = requestedVideoModel.Kind == AgentModelMatchKind.Unique
                    ? requestedVideoModel.Model?.Key ?? "seedance2.5"
                    : fields.GetValueOrDefault("data.jimengModelVersion", fields.GetValueOrDefault("data.seedanceModel", "seedance2.5"));
                fields["data.jimengModelVersion"] = model;
                fields["data.seedanceModel"] = model;
                // Inputs are found by matching a connection's To against this node's Ref, so one
                // incoming link selects the multimodal modes.
                var hasInput = connections.Any(link => link.To == node.Ref);
                fields.TryAdd("data.jimengMode", hasInput ? "multimodal2video" : "text2video");
                fields.TryAdd("data.seedanceMode", hasInput ? "multimodal" : "text");
            }

            // The with-expression returns a copy, so the caller's drafts are not modified.
            return node with { Fields = fields };
        }).ToArray();
    }

    /// <summary>
    /// Matching is case-sensitive after trimming, and unknown keys pass through unchanged. For
    /// example, "ratio" becomes data.imageRatio on an imageGen node but data.seedanceRatio on any
    /// other type.
    /// </summary>
    private static string NormalizeFieldName(string nodeType, string rawKey)
    {
        var key = rawKey.Trim();
        return key switch
        {
            "duration" or "data.duration" or "seedanceDuration" => "data.seedanceDuration",
            "ratio" or "aspectRatio" or "data.aspectRatio" or "data.ratio" =>
                nodeType == "imageGen" ? "data.imageRatio" : "data.seedanceRatio",
            "model" or "data.model" => nodeType == "imageGen" ? "data.imageModel" : "data.seedanceModel",
            "videoTemplate" or "videoProvider" or "seedanceModel" or "seedanceRatio" or "jimengMode"
                or "seedanceMode" or "seedanceResolution" or "jimengModelVersion" => "data." + key,
            "imageModel" or "imageRatio" or "imageScale" or "imageMode" => "data." + key,
            _ => key
        };
    }

    /// <summary>
    /// A 秒 suffix is stripped before an s or S suffix, so " 5秒 " gives "5", "10s" gives "10" and
    /// "5s秒" gives "5"; the result is not checked as a number.
    /// </summary>
    private static string NormalizeDuration(string value)
    {
        var result = (value ?? string.Empty).Trim();
        if (result.EndsWith("秒", StringComparison.Ordinal))
        {
            result = result[..^1].Trim();
        }
        if (result.EndsWith("s", StringComparison.OrdinalIgnoreCase))
        {
            result = result[..^1].Trim();
        }
        return result;
    }

    /// <summary>
    /// A non-string value, such as a numeric ref, yields an empty string rather than its text.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// A missing property, or one that is not a JSON number, yields 0.
    /// </summary>
    private static double Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : 0;
}
