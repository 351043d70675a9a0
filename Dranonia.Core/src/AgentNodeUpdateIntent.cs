/*
 * Immutable record holding a node type, string fields, an execution flag and conflict text.
 */
using System.Collections.Generic;

namespace Dranonia.Core;

/// <summary>
/// Record equality compares Fields by reference, so equal dictionary contents alone do not make two
/// intents equal.
/// </summary>
public sealed record AgentNodeUpdateIntent(
    string NodeType,
    IReadOnlyDictionary<string, string> Fields,
    bool RequestExecution,
    string Conflict = "");
