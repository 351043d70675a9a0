namespace Dranonia.Core;

/// <summary>
/// Input-control names for agent skill parameter specs.
/// </summary>
public static class AgentSkillInputKinds
{
    /// <summary>
    /// Skill parameter specs refer to these names as text, so each value must stay stable.
    /// </summary>
    public const string Text = "text";
    public const string Textarea = "textarea";
    public const string Radio = "radio";
    public const string Checkbox = "checkbox";
    public const string Image = "image";
    public const string Video = "video";
    public const string Audio = "audio";
}
