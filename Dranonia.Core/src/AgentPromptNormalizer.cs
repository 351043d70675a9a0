/*
 * Recovers the user's own command from text that may be a rendered legacy prompt. It handles two
 * cases: raw text equal to the rendering of a text-only pending request, and raw text that
 * consists only of the "用户补充要求：" section. Otherwise it returns the trimmed input unchanged.
 */
using System;
using System.Linq;

namespace Dranonia.Core;

public static class AgentPromptNormalizer
{
    public static string NormalizeUserCommand(string? rawText, AgentRequestEnvelope? pendingRequest = null)
    {
        string raw = rawText?.Trim() ?? string.Empty;
        if (raw.Length == 0)
        {
            return string.Empty;
        }

        if (pendingRequest is not null)
        {
            AgentRequestEnvelope pending = pendingRequest.Normalize();
            // Only a pending request with text and nothing else qualifies, because its rendering
            // is then exactly the user-text section. The comparison is ordinal, after trimming.
            if (pending.PromptReference is null
                && pending.Skills.Count == 0
                && pending.Attachments.Count == 0
                && string.Equals(raw, AgentLegacyPromptRenderer.Render(pending).Trim(), StringComparison.Ordinal))
            {
                return pending.Text.Trim();
            }
        }

        const string legacyPrefix = "用户补充要求：";
        if (raw.StartsWith(legacyPrefix, StringComparison.Ordinal))
        {
            string candidate = raw[legacyPrefix.Length..].Trim();
            // A blank line or another section label means the text holds more than the user
            // section, so the raw text is kept.
            if (!candidate.Contains("\n\n", StringComparison.Ordinal)
                && !candidate.Contains("已选择的 Skill：", StringComparison.Ordinal)
                && !candidate.Contains("已选择的本地素材：", StringComparison.Ordinal))
            {
                return candidate;
            }
        }

        return raw;
    }
}
