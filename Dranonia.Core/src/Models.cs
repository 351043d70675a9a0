/*
 * Mutable data classes hold a project's state. A project holds canvases, and each canvas holds
 * nodes and connections that point at nodes by Guid. Each node carries text prompts, free-form
 * Data, History and storyboard shots. Other records describe script episodes and cues, versioned
 * spec texts and queued tasks. Every string and collection starts non-null, so a new instance
 * serializes with empty values rather than nulls.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dranonia.Core;

// ── 分镜模型 ──
public sealed class StoryboardShotRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Number { get; set; } = "01";
    public string Duration { get; set; } = "5s";
    public string Visual { get; set; } = string.Empty;
    public string Effect { get; set; } = string.Empty;
}

// ── 剧本模型 ──
public sealed class ScriptEpisodeRecord
{
    public int Number { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
    public int Start { get; set; }
    public int End { get; set; }
    /// <summary>
    /// This value is derived and is not serialized. Start 100 and End 340 give 240, and End before
    /// Start gives 0 rather than a negative length.
    /// </summary>
    [JsonIgnore]
    public int Length => Math.Max(0, End - Start);
}

public sealed class ScriptCueRecord
{
    public string Kind { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Aliases { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string Visual { get; set; } = string.Empty;
    public string DesignNeed { get; set; } = string.Empty;
    public string AppearanceEpisodes { get; set; } = string.Empty;
}

// ── 文本规范模型 ──
public sealed class SpecLibraryRecord
{
    public string DefaultVersion { get; set; } = "web-20260901";
    /// <summary>
    /// These are plain string-keyed dictionaries with the default ordinal, case-sensitive comparer.
    /// </summary>
    public Dictionary<string, List<SpecVersionRecord>> Versions { get; set; } = new();
    public Dictionary<string, string> ActiveVersions { get; set; } = new();
}

public sealed class SpecVersionRecord
{
    public string Id { get; set; } = "v1";
    public string Name { get; set; } = "版本 1";
    public string Text { get; set; } = string.Empty;
}

// ── 队列任务模型 ──
public sealed class QueueTaskRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// There is no default, so this stays Guid.Empty unless it is set at initialization.
    /// </summary>
    public Guid SourceNodeId { get; init; }
    public string Title { get; set; } = string.Empty;
    public NodeRunState State { get; set; } = NodeRunState.Queued;
    /// <summary>
    /// Set in UTC when the object is constructed; an init assignment, such as during
    /// deserialization, replaces it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null until a value is assigned.
    /// </summary>
    public DateTimeOffset? FinishedAt { get; set; }
    public string? Detail { get; set; }
}

// ── 画布模型 ──
public sealed class CanvasNode
{
    /// <summary>
    /// Each new node gets a fresh id and starts at version 1, matching its first "v1" history line.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public NodeRunState State { get; set; } = NodeRunState.Draft;
    public double X { get; set; }
    public double Y { get; set; }
    public int Version { get; set; } = 1;
    public string Content { get; set; } = string.Empty;
    public string Input { get; set; } = string.Empty;
    public string Output { get; set; } = string.Empty;
    public string ImagePrompt { get; set; } = string.Empty;
    public string VideoPrompt { get; set; } = string.Empty;
    public string GridPromptText { get; set; } = string.Empty;
    public string ImageStylePrompt { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Locked { get; set; }
    /// <summary>
    /// Keys are compared ordinally, so "Seed" and "seed" are separate entries.
    /// </summary>
    public Dictionary<string, string> Data { get; init; } = new(StringComparer.Ordinal);
    public List<string> History { get; init; } = [];
    /// <summary>
    /// Unlike History, this list has a setter, so the whole list can be replaced after
    /// construction.
    /// </summary>
    public List<StoryboardShotRecord> StoryboardShots { get; set; } = [];
}

/// <summary>
/// A directed edge from one node's output to another node's input; Role names the input port role.
/// </summary>
public sealed record CanvasConnection(Guid FromNodeId, Guid ToNodeId, string Role);

public sealed class CanvasDocument
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public List<CanvasNode> Nodes { get; init; } = [];
    /// <summary>
    /// Connections refer to nodes only by id, and nothing here checks that both ids exist in Nodes.
    /// </summary>
    public List<CanvasConnection> Connections { get; init; } = [];
}

// ── 项目模型 ──
public sealed class DranoniaProject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public List<CanvasDocument> Canvases { get; init; } = [];
}
