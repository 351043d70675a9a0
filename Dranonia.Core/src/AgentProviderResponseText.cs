/*
 * Extracts the assistant's plain text from a model provider response that may take several JSON
 * shapes. A bare JSON string or a top-level `output_text` string is returned directly. Otherwise
 * the local `AppendContent` collects text from the first choice's message content and from
 * `output` items of type message. Non-blank pieces are joined with newlines, and the result is
 * empty when nothing matches.
 */
using System.Text.Json;

namespace Dranonia.Core;

public static class AgentProviderResponseText
{
    public static string Extract(JsonElement response)
    {
        if (response.ValueKind == JsonValueKind.String)
            return response.GetString() ?? string.Empty;
        if (response.ValueKind != JsonValueKind.Object)
            return string.Empty;
        if (response.TryGetProperty("output_text", out var output) && output.ValueKind == JsonValueKind.String)
            return output.GetString() ?? string.Empty;

        var parts = new List<string>();
        // Content may be a plain string or an array of parts. Only object parts typed text or
        // output_text, or with no type, contribute their string `text`.
        void AppendContent(JsonElement content)
        {
            if (content.ValueKind == JsonValueKind.String)
            {
                parts.Add(content.GetString() ?? "");
                return;
            }
            if (content.ValueKind != JsonValueKind.Array)
                return;
            foreach (var part in content.EnumerateArray())
            {
                if (part.ValueKind != JsonValueKind.Object)
                    continue;
                var type = part.TryGetProperty("type", out var partType) ? partType.GetString() : null;
                if ((type is null or "text" or "output_text") &&
                    part.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String)
                    parts.Add(text.GetString() ?? "");
            }
        }

        // Only the first choice is read; any further choices are ignored.
        if (response.TryGetProperty("choices", out var choices) &&
            choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0 &&
            choices[0].TryGetProperty("message", out var message) &&
            message.TryGetProperty("content", out var messageContent))
            AppendContent(messageContent);

        // Both the choices and output shapes can contribute in the same response, and choices text
        // comes first.
        if (response.TryGetProperty("output", out var outputItems) && outputItems.ValueKind == JsonValueKind.Array)
            foreach (var item in outputItems.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object ||
                    !item.TryGetProperty("type", out var itemType) || itemType.GetString() != "message")
                    continue;
                // An item with no role is kept; only an explicit non-assistant role skips it.
                if (item.TryGetProperty("role", out var role) && role.GetString() != "assistant")
                    continue;
                if (item.TryGetProperty("content", out var content))
                    AppendContent(content);
            }

        // Example: parts "a", "  " and "b" yield "a\nb", because whitespace-only pieces are
        // dropped.
        return string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}
