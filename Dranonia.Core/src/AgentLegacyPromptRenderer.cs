/*
 * Builds one Chinese-language prompt string from a normalized request in a fixed order:
 * prompt-library reference, selected skills with their inputs, the user's extra text, then local
 * attachments. Each section that is present becomes a labelled block. Blocks are joined by a blank
 * line, so a request with none of these parts yields an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dranonia.Core;

public static class AgentLegacyPromptRenderer
{
    public static string Render(AgentRequestEnvelope request)
    {
        AgentRequestEnvelope normalized = request.Normalize();
        var sections = new List<string>();

        if (normalized.PromptReference is { } prompt)
        {
            sections.Add($"请使用创意库提示词《{prompt.Title}》作为创作基础：\n{prompt.Prompt.Trim()}");
        }

        if (normalized.Skills.Count > 0)
        {
            sections.Add("已选择的 Skill：\n" + string.Join(
                "\n",
                normalized.Skills.Select(skill =>
                {
                    // Skill inputs render as key=value pairs joined by full-width semicolons. For
                    // example, inputs {style: ink} give "；输入：style=ink", and a skill without
                    // inputs gets no suffix.
                    string inputs = skill.Inputs is { Count: > 0 }
                        ? "；输入：" + string.Join("；", skill.Inputs.Select(item => $"{item.Key}={item.Value}"))
                        : string.Empty;
                    return $"- {skill.Title}（{skill.Id}）{inputs}";
                })));
        }

        if (!string.IsNullOrWhiteSpace(normalized.Text))
        {
            sections.Add("用户补充要求：\n" + normalized.Text);
        }

        if (normalized.Attachments.Count > 0)
        {
            sections.Add("已选择的本地素材：\n" + string.Join(
                "\n",
                normalized.Attachments.Select(item => $"- [{item.Kind}] {item.Source}")));
        }

        // AgentPromptNormalizer compares raw text against this exact layout, so changing labels or
        // separators changes how it recovers user text.
        return string.Join("\n\n", sections);
    }
}
