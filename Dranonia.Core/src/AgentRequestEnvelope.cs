/*
 * Carries one user request from input to the agent: free text, an input mode, model choice,
 * generation settings, workspace context, attachments, skills and an optional library prompt.
 * Normalize builds a new envelope with trimmed text, a canonical mode and de-duplicated
 * attachments and skills. The model, generation, context and prompt objects are shared by
 * reference with the original, not copied. HasUserContent reports whether anything user-supplied
 * remains.
 */
namespace Dranonia.Core;

public sealed class AgentRequestEnvelope
{
    public int SchemaVersion { get; init; } = 1;
    public Guid RequestId { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public string Text { get; init; } = string.Empty;
    public string InputMode { get; init; } = AgentInputModes.Agent;
    public AgentModelSelection Model { get; init; } = new();
    public AgentGenerationSpec Generation { get; init; } = new();
    public AgentWorkspaceContext Context { get; init; } = new();
    public List<AgentAttachmentReference> Attachments { get; init; } = [];
    public List<AgentSkillReference> Skills { get; init; } = [];
    public AgentPromptReference? PromptReference { get; init; }

    /// <summary>
    /// Attachments with blank sources are dropped, and the rest are grouped by trimmed source
    /// ignoring case. The first entry of each group wins, with its source replaced by the group key
    /// and a blank display name filled from the file name, so "a.png" followed by " A.PNG " leaves
    /// one attachment with source "a.png". Skills are de-duplicated the same way by trimmed id.
    /// </summary>
    public AgentRequestEnvelope Normalize() => new()
    {
        SchemaVersion = SchemaVersion,
        RequestId = RequestId,
        CreatedAt = CreatedAt,
        Text = Text.Trim(),
        InputMode = AgentInputModes.Normalize(InputMode),
        Model = Model,
        Generation = Generation,
        Context = Context,
        Attachments = Attachments.Where(static item => !string.IsNullOrWhiteSpace(item.Source))
            .GroupBy(static item => item.Source.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First() with
            {
                Source = group.Key,
                DisplayName = string.IsNullOrWhiteSpace(group.First().DisplayName)
                    ? Path.GetFileName(group.Key)
                    : group.First().DisplayName.Trim()
            })
            .ToList(),
        Skills = Skills.Where(static item => !string.IsNullOrWhiteSpace(item.Id))
            .GroupBy(static item => item.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First() with { Id = group.Key })
            .ToList(),
        PromptReference = PromptReference
    };

    /// <summary>
    /// Call this after Normalize when blank entries must not count: an envelope whose only
    /// attachment has source "  " reports true before normalizing and false after.
    /// </summary>
    public bool HasUserContent => !string.IsNullOrWhiteSpace(Text) || PromptReference is not null ||
        Skills.Count > 0 || Attachments.Count > 0;
}

public static class AgentInputModes
{
    public const string Agent = "agent";
    public const string Image = "image";
    public const string Video = "video";

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Video " gives "video". Null, blank or
    /// unrecognised values fall back to "agent".
    /// </summary>
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Image => Image,
        Video => Video,
        _ => Agent
    };
}

public static class AgentAttachmentKinds
{
    public const string Image = "image";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string File = "file";

    public static string FromPath(string? path)
    {
        // Only the lower-cased extension is checked, so "clip.MOV" is a video. A null path, a path
        // with no extension or an unlisted extension yields "file".
        var extension = Path.GetExtension(path ?? string.Empty).ToLowerInvariant();
        if (new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".avif" }.Contains(extension)) return Image;
        if (new[] { ".mp4", ".mov", ".mkv", ".webm", ".avi", ".m4v" }.Contains(extension)) return Video;
        if (new[] { ".mp3", ".wav", ".m4a", ".aac", ".flac", ".ogg" }.Contains(extension)) return Audio;
        return File;
    }
}

public sealed record AgentAttachmentReference(
    string Id,
    string Kind,
    string Source,
    string DisplayName,
    string Role = "unspecified",
    string MimeType = "",
    long ByteSize = 0);

public sealed record AgentSkillReference(
    string Id,
    string Title,
    string Version = "1",
    string Source = "local",
    IReadOnlyDictionary<string, string>? Inputs = null);

public sealed record AgentPromptReference(
    string Id,
    string Title,
    string Prompt,
    string Source = "creative-library");

public sealed class AgentModelSelection
{
    public string Route { get; init; } = "auto";
    public string Model { get; init; } = "";
    public string DisplayName { get; init; } = "";
}

public sealed class AgentGenerationSpec
{
    public string Operation { get; init; } = "";
    public string Mode { get; init; } = "";
    public string Ratio { get; init; } = "";
    public string Resolution { get; init; } = "";
    public int? DurationSeconds { get; init; }
}

public sealed class AgentWorkspaceContext
{
    public Guid? ProjectId { get; init; }
    public Guid? CanvasId { get; init; }
    public string ProjectName { get; init; } = "";
    public string ProjectPath { get; init; } = "";
    public string CanvasName { get; init; } = "";
    public List<Guid> SelectedNodeIds { get; init; } = [];
}
