/*
 * Holds a fixed catalog of image and video generation models and matches free text against it.
 * Each entry carries a node type, a key, a display label, aliases and a map of node settings,
 * built by the Image, Video and Jimeng helpers. ResolveMention filters the catalog by node type
 * and scores every alias, key and label. A name scores by appearing literally in the input or, if
 * it contains digits, by being a small edit distance from an input word. It then reports one
 * winner or a tied set. LooksLikeExplicitModelRequest and ChoiceInput are standalone helpers for
 * spotting a model request and formatting a choice prompt.
 */
using System.Text;
using System.Text.Json;

namespace Dranonia.Core;

public static partial class AgentGenerationCapabilityRegistry
{
    /// <summary>
    /// Keeps catalog order, so ResolveMention's tied winners come out in catalog order.
    /// </summary>
    public static IReadOnlyList<AgentGenerationModelDefinition> ForNodeType(string nodeType) => Models.Where(model => string.Equals(model.NodeType, nodeType, StringComparison.Ordinal)).ToArray();
    /// <summary>
    /// The node type compares exactly while the key ignores case; the first catalog hit is
    /// returned, or null.
    /// </summary>
    public static AgentGenerationModelDefinition? Find(string nodeType, string key) => Models.FirstOrDefault(model => model.NodeType == nodeType && string.Equals(model.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Example of a tie: for "seedance", no compacted alias is a substring, so fuzzy scoring runs.
    /// Against "seedance25" and "seedance20" the distance is 2, which is allowed because both
    /// aliases have 10 characters. Seedance 2.5 and Seedance 2.0 both score 800-40+10=770, so the
    /// result is Ambiguous.
    /// </summary>
    public static AgentGenerationModelMatch ResolveMention(string text, string nodeType)
    {
        var normalized = text?.Trim() ?? string.Empty;
        if (normalized.Length == 0) return AgentGenerationModelMatch.None;
        // Compacting drops spaces and punctuation, so "Seedance 2.0 Fast" and "seedance2.0fast"
        // both become "seedance20fast"; CJK characters count as letters and stay.
        var compactInput = Compact(normalized);
        // Fuzzy input words are only regex tokens starting with a Latin letter, so a bare "2.0"
        // never becomes one.
        var inputTokens = ModelTokenRegex().Matches(normalized).Select(match => Compact(match.Value)).Where(value => value.Length >= 3).ToArray();
        var candidates = new List<(AgentGenerationModelDefinition Model, int Score, string Token)>();
        foreach (var model in ForNodeType(nodeType))
        {
            var bestScore = 0; var token = string.Empty;
            foreach (var raw in model.Aliases.Append(model.Key).Append(model.Label))
            {
                var alias = Compact(raw);
                // Aliases shorter than two characters after compaction are skipped; "mj" still
                // counts and matches anywhere in the compacted input.
                if (alias.Length < 2) continue;
                if (compactInput.IndexOf(alias, StringComparison.Ordinal) >= 0)
                {
                    // Substring hits start at 1000 and fuzzy hits at 800, so a literal mention
                    // outranks a near miss and longer aliases win: "seedance20fast" scores 1014
                    // over "seedance20" at 1010. The strict comparison keeps the first alias of
                    // equal score as the token.
                    var score = 1000 + alias.Length;
                    if (score > bestScore) { bestScore = score; token = raw; }
                    continue;
                }
                // Only names containing digits get edit-distance matching, so plain names such as
                // "midjourney" must appear literally.
                if (!alias.Any(char.IsDigit)) continue;
                foreach (var input in inputTokens)
                {
                    var distance = EditDistance(input, alias);
                    // Example: "seedanse2.5" compacts to "seedanse25", one edit from "seedance25",
                    // scoring 800-20+10=790. The recorded token is the user's word, not the alias.
                    var allowed = alias.Length >= 10 ? 2 : 1;
                    var score = 800 - distance * 20 + alias.Length;
                    if (distance <= allowed && score > bestScore) { bestScore = score; token = input; }
                }
            }
            if (bestScore > 0) candidates.Add((model, bestScore, token));
        }
        if (candidates.Count == 0) return AgentGenerationModelMatch.None;
        var maximum = candidates.Max(item => item.Score);
        // Winners are deduplicated by key, so several aliases of one model never make the result
        // ambiguous. An ambiguous result carries no model and an empty token.
        var winners = candidates.Where(item => item.Score == maximum).Select(item => item.Model).DistinctBy(model => model.Key).ToArray();
        return winners.Length == 1 ? new(AgentModelMatchKind.Unique, winners[0], winners, candidates.First(item => item.Model.Key == winners[0].Key).Token) : new(AgentModelMatchKind.Ambiguous, null, winners, "");
    }

    /// <summary>
    /// Matches phrasing such as "model: x", the Chinese word for model followed by a name, or a
    /// use, switch or choose verb followed by a Latin token. The name is not checked against the
    /// catalog.
    /// </summary>
    public static bool LooksLikeExplicitModelRequest(string text) => ExplicitModelRegex().IsMatch(text?.Trim() ?? string.Empty);
    /// <summary>
    /// Produces the label, "||", then up to six labels joined by "|", deduplicated
    /// case-insensitively in input order.
    /// </summary>
    public static string ChoiceInput(string label, IEnumerable<AgentGenerationModelDefinition> choices) => label + "||" + string.Join('|', choices.Select(choice => choice.Label).Distinct(StringComparer.OrdinalIgnoreCase).Take(6));

    /// <summary>
    /// Settings maps use "data." paths as keys; image entries only set the image model to their
    /// key.
    /// </summary>
    private static AgentGenerationModelDefinition Image(string key, string label, params string[] aliases) => new("imageGen", key, label, aliases, new Dictionary<string, string> { ["data.imageModel"] = key });
    private static AgentGenerationModelDefinition Video(string key, string label, params string[] aliases) => new("videoGen", key, label, aliases, new Dictionary<string, string> { ["data.videoTemplate"] = "seedance", ["data.seedanceModel"] = key });
    /// <summary>
    /// Jimeng entries select the dreamina-cli provider and write the key to both the Jimeng version
    /// and Seedance model fields. They also carry a minimum and maximum duration and three aspect
    /// ratios.
    /// </summary>
    private static AgentGenerationModelDefinition Jimeng(string key, string label, int minimumDuration, int maximumDuration, params string[] aliases) => new("videoGen", key, label, aliases, new Dictionary<string, string> { ["data.videoTemplate"] = "jimeng", ["data.videoProvider"] = "dreamina-cli", ["data.jimengModelVersion"] = key, ["data.seedanceModel"] = key }, minimumDuration, maximumDuration, ["16:9", "9:16", "1:1"]);
    private static string Compact(string value)
    {
        var builder = new StringBuilder(value.Length);
        var lower = value.ToLowerInvariant();
        foreach (var character in lower) if (char.IsLetterOrDigit(character)) builder.Append(character);
        return builder.ToString();
    }
    private static int EditDistance(string left, string right)
    {
        // Two-row Levenshtein distance: each row holds the edit cost of a prefix of left against
        // every prefix of right, with insertion, deletion and substitution each costing one.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (var i = 1; i <= left.Length; i++)
        {
            var current = new int[right.Length + 1]; current[0] = i;
            for (var j = 1; j <= right.Length; j++) current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[right.Length];
    }

    [System.Text.RegularExpressions.GeneratedRegex("[A-Za-z][A-Za-z0-9._-]{2,}", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ModelTokenRegex();
    [System.Text.RegularExpressions.GeneratedRegex("(?:模型(?:为|是|：|:)?\\s*[A-Za-z0-9\\u4e00-\\u9fff]|model\\s*[:=]?\\s*[A-Za-z0-9]|(?:使用|改用|选择|用(?:本地|开源)?\\s*)\\s*[A-Za-z][A-Za-z0-9._-]{2,})", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ExplicitModelRegex();

    /// <summary>
    /// Entry order is the order ForNodeType and Find see, so it decides the first hit and the order
    /// of tied winners.
    /// </summary>
    private static readonly IReadOnlyList<AgentGenerationModelDefinition> Models =
    [
        Image("z-image-quality-local", "Z-Image 基础版", "zimage基础版", "z-image基础版", "zimage quality", "z-image quality"),
        Image("z-image-turbo-local", "Z-Image Turbo", "zimage", "z-image", "zimage turbo", "开源zimage"),
        Image("dreamina-seedream-5-pro", "Seedream 5.0 Pro", "seedream5pro", "seedream5.0pro", "即梦seedream5pro", "即梦生图", "即梦图片生成"),
        Image("tt-image-2.5", "TT Image 2.5", "ttimage2.5", "tt image 2.5"),
        Image("mj_imagine", "Midjourney", "midjourney", "mj"),
        Image("doubao-seedream-5-0-260128", "Seedream 5.0", "seedream5", "seedream5.0"),
        Image("banana-2", "纳米香蕉 2", "纳米香蕉2", "banana2"),
        Image("gpt-image-2.5-vip", "GPT Image 2.5 VIP", "gptimage2.5vip"),
        Image("gemini-3.1-flash-image-preview", "Nano Banana 2", "nanobanana2", "nano banana 2"),
        Image("gemini-3.1-flash-lite-image", "Nano Banana Lite", "nanobananalyte", "nano banana lite"),
        Image("gpt-image-2.5", "GPT Image 2.5", "gptimage2.5", "gpt image 2.5"),
        Jimeng("seedance2.5", "Seedance 2.5", 4, 30, "seedance2.5", "seedance 2.5"),
        Jimeng("seedance2.0", "Seedance 2.0", 4, 15, "seedance2.0", "seedance 2.0"),
        Jimeng("seedance2.0fast", "Seedance 2.0 Fast", 4, 15, "seedance2.0fast", "seedance 2.0 fast"),
        Jimeng("seedance2.0_vip", "Seedance 2.0 VIP", 4, 15, "seedance2.0vip", "seedance 2.0 vip"),
        Jimeng("seedance2.0fast_vip", "Seedance 2.0 Fast VIP", 4, 15, "seedance2.0fastvip", "seedance 2.0 fast vip"),
        Jimeng("seedance2.0mini", "Seedance 2.0 Mini", 4, 15, "seedance2.0mini", "seedance 2.0 mini", "seedanc2.0mini"),
        Jimeng("seedance1.5pro", "Seedance 1.5 Pro", 5, 12, "seedance1.5pro", "seedance 1.5 pro"),
        Jimeng("seedance1.0fast", "Seedance 1.0 Fast", 5, 10, "seedance1.0fast", "seedance 1.0 fast"),
        Video("doubao-seedance-2-0-260128", "Seedance 2.0（星枢AI）", "seedance2.0星枢", "豆包seedance2.0"),
        Video("doubao-seedance-2-0-fast-260128", "Seedance 2.0 Fast（星枢AI）", "seedance2.0fast星枢", "豆包seedance2.0fast"),
        Video("minimax-h3-high-bf16", "MiniMax H3 高配 BF16", "h3高配", "minimaxh3高配"),
        Video("minimax-h3-pruned-bf16", "MiniMax H3 裁切 BF16 Turbo", "h3裁切", "h3槽位2"),
        Video("minimax-h3-nonpruned-int8-turbo", "MiniMax H3 非裁切 INT8 Turbo", "h3本地", "minimaxh3本地", "h3槽位3"),
        Video("minimax-h3-onepass-postfx", "MiniMax H3 一采加速高清化", "h3一采", "h3槽位8"),
        Video("minimax-h3-dasiwa-hybrid-v3", "MiniMax H3 DaSiWa Hybrid v3", "dasiwahybridv3", "dasiwahybridv2", "minimax-h3-dasiwa-hybrid-v2", "h3槽位9"),
        Video("agnes-video-v2.0", "Agnes Video 2.0", "agnes2", "agnesvideo2.0"),
        Video("happyhorse-1.0", "HappyHorse 1.0", "happyhorse", "happyhorse1.0")
    ];
}
