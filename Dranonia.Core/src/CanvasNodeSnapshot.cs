/*
 * An immutable record holding one canvas node's id, type, title, run state, position, version,
 * text content and optional string parameters. System.Text.Json rebuilds it through the attributed
 * constructor, the eight-argument overload forwards to that constructor with null parameters, and
 * Deconstruct returns all nine values for positional patterns.
 */
using System.Text.Json.Serialization;

namespace Dranonia.Core;

public sealed record CanvasNodeSnapshot
{
    /// <summary>
    /// Parameter names match the property names so the serializer can bind each JSON property to
    /// its argument. A missing Content falls back to the empty string and a missing Parameters to
    /// null.
    /// </summary>
    [JsonConstructor]
    public CanvasNodeSnapshot(
        Guid Id,
        string Type,
        string Title,
        NodeRunState State,
        double X,
        double Y,
        int Version,
        string Content = "",
        IReadOnlyDictionary<string, string>? Parameters = null)
    {
        this.Id = Id;
        this.Type = Type;
        this.Title = Title;
        this.State = State;
        this.X = X;
        this.Y = Y;
        this.Version = Version;
        this.Content = Content;
        this.Parameters = Parameters;
    }

    public CanvasNodeSnapshot(
        Guid id,
        string type,
        string title,
        NodeRunState state,
        double x,
        double y,
        int version,
        string content)
        : this(id, type, title, state, x, y, version, content, null)
    {
    }

    public Guid Id { get; init; }

    public string Type { get; init; }

    public string Title { get; init; }

    public NodeRunState State { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public int Version { get; init; }

    public string Content { get; init; }

    /// <summary>
    /// Null when no parameters were supplied, so readers must check before enumerating.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Parameters { get; init; }

    public void Deconstruct(
        out Guid Id,
        out string Type,
        out string Title,
        out NodeRunState State,
        out double X,
        out double Y,
        out int Version,
        out string Content,
        out IReadOnlyDictionary<string, string>? Parameters)
    {
        Id = this.Id;
        Type = this.Type;
        Title = this.Title;
        State = this.State;
        X = this.X;
        Y = this.Y;
        Version = this.Version;
        Content = this.Content;
        Parameters = this.Parameters;
    }
}
