using System.Text.Json;

namespace Dranonia.Core;

public static class AgentSkillWorkflowPolicy
{
    /// <summary>
    /// Each plan handles only the current stage. Every node type the plan creates is matched,
    /// ignoring case, to the first stage of a skill's workflow that outputs it; a plan reaching more
    /// than one stage of the same skill gets one issue for that skill.
    /// </summary>
    public static IReadOnlyList<AgentPlanValidationIssue> Validate(
        AgentExecutionPlan plan,
        IReadOnlyList<AgentSkillDocument> skills)
    {
        var types = WrittenNodeTypes(plan).ToArray();
        var issues = new List<AgentPlanValidationIssue>();
        foreach (var skill in skills)
        {
            var stages = skill.Workflow?.StageList ?? [];
            var reached = types
                .Select(type => stages.FirstOrDefault(stage => stage.OutputNodeTypes.Contains(type, StringComparer.OrdinalIgnoreCase)))
                .OfType<AgentSkillWorkflowStage>()
                .Distinct()
                .Select(stage => stage.Id)
                .ToArray();
            if (reached.Length > 1)
            {
                issues.Add(new AgentPlanValidationIssue(
                    "skill_stage_overreach",
                    $"Skill《{skill.Name}》每份计划只处理当前阶段，本计划同时写入了阶段 {string.Join("、", reached)} 的节点。"));
            }
        }
        return issues;
    }

    /// <summary>
    /// Types under canvas.apply_workflow nodes and the type of canvas.create_node, in plan order.
    /// </summary>
    private static IEnumerable<string> WrittenNodeTypes(AgentExecutionPlan plan)
    {
        foreach (var step in plan.Steps.Where(step => step.Arguments.ValueKind == JsonValueKind.Object))
        {
            if (step.Tool == "canvas.create_node" && Text(step.Arguments, "type") is { Length: > 0 } type)
                yield return type;
            if (step.Tool != "canvas.apply_workflow"
                || !step.Arguments.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var node in nodes.EnumerateArray())
            {
                if (node.ValueKind == JsonValueKind.Object && Text(node, "type") is { Length: > 0 } nodeType)
                    yield return nodeType;
            }
        }
    }

    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
}
