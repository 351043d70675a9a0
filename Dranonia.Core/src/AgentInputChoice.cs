/*
 * Parses one missing-input question into a label plus up to eight options, each with a display
 * label and a submitted value. It accepts "label||a|b", or "label: a|b" with an ASCII or fullwidth
 * colon, and options split on either bar. An option written "label@@value" shows the label but
 * submits the value.
 */
namespace Dranonia.Core;

/// <summary>Two to eight mutually exclusive answers.</summary>
public sealed record AgentInputChoice(string Label, IReadOnlyList<string> Options, IReadOnlyList<string>? Values = null)
{
    /// <summary>
    /// At least two options are needed for the choice to be offered as a selection.
    /// </summary>
    public bool HasOptions => Options.Count > 1;
    /// <summary>
    /// Values are used only when their count matches Options; otherwise the labels double as the
    /// values.
    /// </summary>
    public IReadOnlyList<string> OptionValues => Values is { Count: > 0 } && Values.Count == Options.Count ? Values : Options;

    public static AgentInputChoice Parse(string? value)
    {
        var text = value?.Trim() ?? string.Empty; if (text.Length == 0) return new(string.Empty, []);
        var metadataSplit = text.IndexOf("||", StringComparison.Ordinal);
        // "||" takes priority. For example, "Ratio||16:9|9:16" gives the label Ratio and the
        // options 16:9 and 9:16, so colons inside options are not taken as the label marker.
        if (metadataSplit >= 0) return Build(text[..metadataSplit], text[(metadataSplit + 2)..]);
        var tokens = text.Split(['|', '｜'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // With fewer than two tokens, the whole text becomes the label and there are no options.
        if (tokens.Length < 2) return new(text, []);
        // The last colon in the first token splits off the label. For example, "Model: A|B" gives
        // the label Model and options A and B. With no colon, or a colon at the end, the whole
        // first token is the label.
        var first = tokens[0]; var marker = Math.Max(first.LastIndexOf('：'), first.LastIndexOf(':'));
        if (marker < 0 || marker == first.Length - 1) return FromTokens(first.Trim(), tokens.Skip(1));
        var allTokens = new[] { first[(marker + 1)..] }.Concat(tokens.Skip(1));
        return FromTokens(Clean(first[..marker]), allTokens);
    }

    private static AgentInputChoice Build(string label, string options) =>
        FromTokens(Clean(label), options.Split(['|', '｜'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private static AgentInputChoice FromTokens(string label, IEnumerable<string> tokens)
    {
        // Options with empty values are dropped, and repeated labels keep the first regardless of
        // case. Only the first eight survive.
        var valid = tokens.Select(ParseOption).Where(static item => item.Value.Length > 0)
            .DistinctBy(static item => item.Label, StringComparer.OrdinalIgnoreCase).Take(8).ToArray();
        return new(Clean(label), valid.Select(item => item.Label).ToArray(), valid.Select(item => item.Value).ToArray());
    }

    private static (string Label, string Value) ParseOption(string raw)
    {
        var option = Clean(raw);
        var separator = option.IndexOf("@@", StringComparison.Ordinal);
        // "Wide@@16:9" yields label Wide and value 16:9. If "@@" is at the start or nothing
        // follows it, the whole text serves as both label and value.
        if (separator <= 0 || separator >= option.Length - 2) return (option, option);
        return (option[..separator].Trim(), Clean(option[(separator + 2)..]));
    }

    /// <summary>
    /// Strips spaces, quotes, full stops and semicolons from both ends only; inner characters are
    /// kept.
    /// </summary>
    private static string Clean(string value) => value.Trim().Trim('“', '”', '"', '\'', ' ', '。', '；', ';');
}
