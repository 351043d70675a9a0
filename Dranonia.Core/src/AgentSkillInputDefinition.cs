/*
 * Describes one input field of an agent skill; ChoiceOptions turns a null Options into an empty
 * list for enumeration.
 */
namespace Dranonia.Core;

public sealed record AgentSkillInputDefinition(
    string Key,
    string Label,
    string Kind = "text",
    bool Required = false,
    string DefaultValue = "",
    string Placeholder = "",
    IReadOnlyList<string>? Options = null,
    string Group = "")
{
    public IReadOnlyList<string> ChoiceOptions => Options ?? [];
}
