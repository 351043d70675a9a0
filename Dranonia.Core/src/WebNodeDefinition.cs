namespace Dranonia.Core;

/// <summary>
/// How the canvas UI names and styles one node type.
/// </summary>
public sealed record WebNodeDefinition(
    string Type,
    string Label,
    string Short,
    string CssClass,
    bool Disposable,
    bool SupportsMedia);

public sealed record WebNodeAppearance(
    double Width,
    double MinHeight,
    string Accent);

/// <summary>
/// One editable field of a node card; StoredInData marks settings kept in the node's Data.
/// </summary>
public sealed record WebNodeField(
    string Key,
    string Label,
    string Placeholder,
    bool Multiline,
    bool IsReadOnly,
    bool StoredInData);
