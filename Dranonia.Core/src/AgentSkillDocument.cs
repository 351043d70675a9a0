/*
 * Immutable description of an agent skill: its identity, instructions, version and source path,
 * plus optional input definitions, tool allow-list, phases, outputs, routing and model defaults,
 * and a workflow.
 */
using System.Security.Cryptography;

namespace Dranonia.Core;

public sealed record AgentSkillDocument(
    string Id,
    string Name,
    string Description,
    string Instructions,
    string Version,
    string SourcePath,
    IReadOnlyList<AgentSkillInputDefinition>? Inputs = null,
    IReadOnlyList<string>? AllowedTools = null,
    IReadOnlyList<string>? Phases = null,
    IReadOnlyList<string>? Outputs = null,
    string PlannerPolicy = "",
    string DefaultRoute = "",
    string DefaultModel = "",
    string Category = "",
    string CoverUrl = "",
    AgentSkillWorkflowDefinition? Workflow = null)
{
    /// <summary>
    /// These accessors turn each null optional list into an empty one, so callers such as the
    /// intake evaluation can enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<AgentSkillInputDefinition> InputDefinitions => Inputs ?? [];
    public IReadOnlyList<string> ToolAllowList => AllowedTools ?? [];
    public IReadOnlyList<string> PhaseList => Phases ?? [];
    public IReadOnlyList<string> OutputList => Outputs ?? [];
}
