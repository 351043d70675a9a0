/*
 * Resolves agent skills by id from a JSON creative-library cache file, optionally merged with a
 * fallback resolver. ResolveAsync checks the id, then ResolveCachedAsync reopens and parses the
 * cache on every call. It takes the first "skill" item whose skillId, or else id, matches
 * case-insensitively. It builds the document either from embedded skillMarkdown, via
 * FileSystemAgentSkillResolver.Parse, or from the item's own fields. A missing, malformed or
 * unreadable file yields null rather than an exception.
 */
using System.Text.Json;
using Dranonia.Core;

namespace Dranonia.Infrastructure;

public sealed class CachedCreativeLibrarySkillResolver(string cachePath, IAgentSkillResolver? fallback = null) : IAgentSkillResolver
{
    /// <summary>
    /// Tools given to a field-built skill whose item has no usable allowedTools entries.
    /// </summary>
    private static readonly string[] SafeDefaultTools =
    [
        "canvas.inspect",
        "canvas.compile_workflow",
        "canvas.validate_workflow",
        "canvas.get_execution_status",
        "canvas.create_node",
        "canvas.update_node",
        "canvas.connect_nodes",
        "canvas.attach_asset",
        "canvas.apply_workflow"
    ];
    private IAgentSkillResolver? _fallback = fallback;
    /// <summary>
    /// Made absolute once at construction, so a relative path is taken from the current directory
    /// at that moment; it also becomes the document's SourcePath.
    /// </summary>
    private readonly string _cachePath = Path.GetFullPath(cachePath);

    public async Task<AgentSkillDocument?> ResolveAsync(string skillId, CancellationToken cancellationToken = default)
    {
        var id = skillId?.Trim() ?? string.Empty;
        // Allows 1–80 ASCII letters, digits, '-', '.' or '_'; anything else resolves to null
        // without touching either source.
        if (!IsSafeId(id)) return null;
        var cached = await ResolveCachedAsync(id, cancellationToken).ConfigureAwait(false);
        // The fallback is queried even on a cache hit, because its workflow may fill a gap in the
        // cached one.
        var builtIn = _fallback is null ? null : await _fallback.ResolveAsync(id, cancellationToken).ConfigureAwait(false);
        // With no cache hit the fallback result (possibly null) is returned; a markdown-built
        // cache hit, marked by the "#skillMarkdown" suffix, always wins; a field-built hit loses
        // to a fallback that has a workflow, otherwise it borrows the fallback's workflow if its
        // own is null.
        return cached is null ? builtIn : cached.SourcePath.EndsWith("#skillMarkdown", StringComparison.Ordinal)
            ? cached with { Workflow = cached.Workflow ?? builtIn?.Workflow }
            : builtIn is { Workflow: not null } ? builtIn : cached with { Workflow = cached.Workflow ?? builtIn?.Workflow };
    }

    private async Task<AgentSkillDocument?> ResolveCachedAsync(string skillId, CancellationToken cancellationToken)
    {
        if (!File.Exists(_cachePath)) return null;
        try
        {
            // Shared read, write and delete access means another process can keep rewriting the
            // cache while it is read.
            await using var stream = File.Open(_cachePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!document.RootElement.TryGetProperty("library", out var library) || !library.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;
            foreach (var item in items.EnumerateArray())
            {
                if (!string.Equals(Value(item, "contentKind"), "skill", StringComparison.OrdinalIgnoreCase)) continue;
                var itemId = Value(item, "skillId");
                // skillId takes precedence; id is used only when skillId is missing, empty or not
                // a string.
                if (itemId.Length == 0) itemId = Value(item, "id");
                if (!string.Equals(itemId, skillId, StringComparison.OrdinalIgnoreCase)) continue;
                var title = Value(item, "title");
                var desc = Value(item, "desc");
                var prompt = Value(item, "prompt");
                var skillMarkdown = Value(item, "skillMarkdown");
                var workflow = ParseWorkflow(item, itemId);
                if (skillMarkdown.Length > 0)
                {
                    var parsed = FileSystemAgentSkillResolver.Parse(itemId, _cachePath + "#skillMarkdown", skillMarkdown);
                    // Parse returns a front-matter id if one is declared; a mismatch skips this
                    // item and the scan goes on to later items.
                    if (!string.Equals(parsed.Id, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    // Front matter supplies name, description, instructions and tools; the JSON
                    // item supplies route, model, category, cover and workflow.
                    return parsed with { DefaultRoute = Value(item, "defaultRoute"), DefaultModel = Value(item, "defaultModel"), Category = Value(item, "category"), CoverUrl = Value(item, "coverUrl"), Workflow = workflow };
                }
                var tools = StringArray(item, "allowedTools"); if (tools.Count == 0) tools = SafeDefaultTools;
                // Title falls back to the id and version to "1"; the unsuffixed path marks this as
                // field-built for the merge in ResolveAsync.
                return new(itemId, title.Length == 0 ? itemId : title, desc, prompt, Value(item, "skillVersion") is { Length: > 0 } version ? version : "1", _cachePath, InputDefinitions(item), tools, StringArray(item, "phases"), StringArray(item, "outputs"), Value(item, "plannerPolicy"), Value(item, "defaultRoute"), Value(item, "defaultModel"), Value(item, "category"), Value(item, "coverUrl"), workflow);
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Reached when no item matches or when a read or parse error was caught.
        return null;
    }

    private static AgentSkillWorkflowDefinition? ParseWorkflow(JsonElement item, string skillId)
    {
        if (!item.TryGetProperty("skillWorkflow", out var workflow) || workflow.ValueKind != JsonValueKind.Object) return null;
        try
        {
            var value = JsonSerializer.Deserialize<AgentSkillWorkflowDefinition>(workflow, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Kept only if its SkillId matches the item's id, it has at least one stage, and every
            // stage has a non-blank Id.
            return value is not null && string.Equals(value.SkillId, skillId, StringComparison.OrdinalIgnoreCase) && value.StageList.Count > 0 && value.StageList.All(stage => !string.IsNullOrWhiteSpace(stage.Id)) ? value : null;
        }
        catch (JsonException) { return null; }
    }

    private static IReadOnlyList<AgentSkillInputDefinition> InputDefinitions(JsonElement item)
    {
        if (!item.TryGetProperty("inputFields", out var fields) || fields.ValueKind != JsonValueKind.Array) return [];
        var values = new List<AgentSkillInputDefinition>();
        // The cap of 24 applies before filtering, so skipped entries still count toward it.
        foreach (var field in fields.EnumerateArray().Take(24))
        {
            if (field.ValueKind != JsonValueKind.Object) continue;
            var key = Value(field, "key");
            if (key.Length == 0) continue;
            var kind = Value(field, "kind").ToLowerInvariant();
            // Lowercased first, so "Image" is accepted; any unknown kind becomes "text".
            if (kind is not ("text" or "textarea" or "checkbox" or "radio" or "image" or "video" or "audio")) kind = "text";
            // Only a JSON true marks a field as required; the string "true" does not.
            values.Add(new AgentSkillInputDefinition(key, Value(field, "label") is { Length: > 0 } label ? label : key, kind, field.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.True, Value(field, "defaultValue"), Value(field, "placeholder"), StringArray(field, "options"), Value(field, "group")));
        }
        return values;
    }

    private static IReadOnlyList<string> StringArray(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var values)) return [];
        // Example: [" a", "a", 1, ""] yields ["a"], since non-strings and blanks are dropped,
        // entries are trimmed and de-duplicated ordinally, and at most 32 are kept.
        if (values.ValueKind == JsonValueKind.Array) return values.EnumerateArray().Where(entry => entry.ValueKind == JsonValueKind.String).Select(entry => entry.GetString()?.Trim() ?? string.Empty).Where(entry => entry.Length > 0).Distinct(StringComparer.Ordinal).Take(32).ToArray();
        // A plain string is treated as a comma list, e.g. "x, y,,x" gives ["x", "y"].
        if (values.ValueKind == JsonValueKind.String) return (values.GetString() ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal).Take(32).ToArray();
        return [];
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string, never null.
    /// </summary>
    private static string Value(JsonElement source, string name) => source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() ?? string.Empty : string.Empty;

    private static bool IsSafeId(string value) => value.Length is > 0 and <= 80 && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
}
