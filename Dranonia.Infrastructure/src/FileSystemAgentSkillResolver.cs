using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Reads a skill document written as markdown with optional front matter.
/// </summary>
public static class FileSystemAgentSkillResolver
{
    /// <summary>
    /// Front matter is the block between a leading "---" line and the next one, one "key: value"
    /// per line; allowedTools, phases and outputs are comma lists. The rest is the instructions. A
    /// declared id is returned as declared; without one the given skillId is used, Name falls back
    /// to the id and Version to "1".
    /// </summary>
    public static AgentSkillDocument Parse(string skillId, string sourcePath, string markdown)
    {
        var lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bodyStart = 0;
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            var end = Array.FindIndex(lines, 1, line => line.Trim() == "---");
            if (end > 0)
            {
                foreach (var line in lines[1..end])
                {
                    var separator = line.IndexOf(':');
                    if (separator > 0) values[line[..separator].Trim()] = line[(separator + 1)..].Trim().Trim('"', '\'');
                }
                bodyStart = end + 1;
            }
        }

        var id = Value("id") is { Length: > 0 } declared ? declared : skillId;
        return new AgentSkillDocument(
            id,
            Value("name") is { Length: > 0 } name ? name : id,
            Value("description"),
            string.Join("\n", lines[bodyStart..]).Trim(),
            Value("version") is { Length: > 0 } version ? version : "1",
            sourcePath,
            AllowedTools: List("allowedTools"),
            Phases: List("phases"),
            Outputs: List("outputs"),
            PlannerPolicy: Value("plannerPolicy"));

        string Value(string key) => values.GetValueOrDefault(key, string.Empty);
        IReadOnlyList<string> List(string key) => Value(key).Trim('[', ']')
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(item => item.Trim('"', '\''))
            .Where(item => item.Length > 0)
            .ToArray();
    }
}
