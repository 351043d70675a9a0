/*
 * Merges the inputs a caller supplied with a skill's declared defaults and reports which required
 * inputs still lack a value. Evaluate trims the supplied pairs and drops blank ones into a
 * case-insensitive map, fills absent keys from defaults, then checks each required definition
 * against that map. The result is complete when nothing is missing.
 */
using System.Text.Json;

namespace Dranonia.Core;

public sealed record AgentSkillIntakeResult(
    string SkillId,
    IReadOnlyDictionary<string, string> Inputs,
    IReadOnlyList<AgentSkillInputDefinition> MissingRequired)
{
    public bool IsComplete => MissingRequired.Count == 0;
}

public static class AgentSkillIntakeService
{
    public static AgentSkillIntakeResult Evaluate(
        AgentSkillDocument skill,
        IReadOnlyDictionary<string, string>? suppliedInputs)
    {
        suppliedInputs ??= new Dictionary<string, string>();
        // Keys match ignoring case, so "Topic" and "topic" collide, and the later pair overwrites
        // the earlier one.
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in suppliedInputs)
        {
            var normalizedKey = key?.Trim();
            var normalizedValue = value?.Trim();
            if (string.IsNullOrWhiteSpace(normalizedKey) || string.IsNullOrWhiteSpace(normalizedValue))
            {
                continue;
            }

            normalized[normalizedKey] = normalizedValue;
        }

        foreach (var input in skill.InputDefinitions)
        {
            // A supplied value always wins; a default applies only when the key is absent and the
            // default is not blank.
            if (!normalized.ContainsKey(input.Key) && !string.IsNullOrWhiteSpace(input.DefaultValue))
            {
                normalized[input.Key] = input.DefaultValue.Trim();
            }
        }

        // A required input whose default is blank and that was not supplied, or was supplied
        // blank, ends up here.
        var missing = skill.InputDefinitions
            .Where(item => item.Required && (!normalized.TryGetValue(item.Key, out var value) || string.IsNullOrWhiteSpace(value)))
            .ToArray();
        return new AgentSkillIntakeResult(skill.Id, normalized, missing);
    }
}
