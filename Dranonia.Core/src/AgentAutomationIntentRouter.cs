/*
 * Turns free-form Chinese chat commands into structured canvas intents using keyword and regex
 * matching. The intents are a quick automation check, a read-only canvas query, a direct local
 * Z-Image run, a new node, or an edit to the selected image or video node. The creation and update
 * parsers share the generated regexes and ExtractPrompt, and both leave model lookup to
 * AgentGenerationCapabilityRegistry. The two continuation methods re-parse a pending original
 * command and layer the user's follow-up answer on top of it. All members are static and keep no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dranonia.Core;

public static partial class AgentAutomationIntentRouter
{
    /// <summary>
    /// Matching against these lists is plain substring containment, so one verb and one object may
    /// appear anywhere in the text, in any order.
    /// </summary>
    private static readonly string[] AutomationVerbs =
    [
        "创建", "新建", "添加", "插入", "放一个", "生成", "执行", "运行", "连接",
        "修改", "更新", "设置", "调整", "改成", "填入", "写入", "分析", "检查",
        "预检", "查看", "读取", "删除", "移除", "取消", "重试", "继续"
    ];
    private static readonly string[] AutomationObjects =
    [
        "画布", "节点", "工作流", "生图", "图片生成", "图像生成", "文生图", "视频生成",
        "生视频", "分镜", "提示词节点", "选中节点", "排队"
    ];

    /// <summary>
    /// Any Z-Image run request counts; otherwise at least one verb and one object must both occur.
    /// Example: "创建一个生图" has verb 创建 and object 生图, so it is true, while null, blank or "你好" give
    /// false.
    /// </summary>
    public static bool LooksLikeAutomationCommand(string? text)
    {
        var value = text?.Trim() ?? string.Empty;
        if (value.Length == 0) return false;
        if (TryParseModelExecution(value, out _)) return true;
        return AutomationVerbs.Any(value.Contains) &&
               AutomationObjects.Any(value.Contains);
    }

    /// <summary>
    /// Detects a read-only request about the current canvas or the selected nodes and reports the
    /// mode as "summary" or "neighborhood"; mode stays empty whenever false is returned.
    /// </summary>
    public static bool TryParseCanvasRead(string? text, out string mode)
    {
        mode = string.Empty;
        var value = text?.Trim() ?? string.Empty;
        // A read verb must come first, followed somewhere later by the current-canvas phrase or by
        // 选中 and then 节点.
        if (!Regex.IsMatch(value, "(?:读取|查看|检查|报告).*(?:当前画布|选中.*节点)",
                           RegexOptions.CultureInvariant))
            return false;
        // Negated actions such as 不要修改 are cut out first, so a request that says not to modify
        // still counts as a read; any write verb left afterwards rejects it.
        var negatedRead = Regex.Replace(
            value, "(?:不要|不需要|无需|别|不)\\s*(?:修改|生成|执行|运行|提交|创建|删除|保存)",
            string.Empty, RegexOptions.CultureInvariant);
        if (Regex.IsMatch(negatedRead, "创建|新建|添加|插入|删除|移除|修改|更新|设置|调整|改为|执行|运行|提交|生成|重试|保存|连接",
                          RegexOptions.CultureInvariant))
            return false;
        // Branch order: summary keywords with the canvas phrase win, then selected nodes give
        // neighborhood, then the bare canvas phrase falls back to summary. Example: "查看选中的节点" has
        // no 当前画布, so it becomes neighborhood.
        if (value.Contains("当前画布", StringComparison.Ordinal) &&
            new[] { "概要", "概览", "概况", "节点数量" }.Any(value.Contains))
            mode = "summary";
        else if (value.Contains("选中", StringComparison.Ordinal) &&
                 value.Contains("节点", StringComparison.Ordinal))
            mode = "neighborhood";
        else if (value.Contains("当前画布", StringComparison.Ordinal))
            mode = "summary";
        // The opening regex already demanded one of the phrases these branches test, so a request
        // that reaches here has had its mode set.
        return mode.Length > 0;
    }

    /// <summary>
    /// Recognises a request to run the local Z-Image model and picks the quality or turbo variant,
    /// each with its registry id and display label for the imageGen type.
    /// </summary>
    public static bool TryParseModelExecution(string? text,
        out AgentModelExecutionIntent intent)
    {
        intent = new AgentModelExecutionIntent(string.Empty, string.Empty, string.Empty);
        var value = text?.Trim() ?? string.Empty;
        if (value.Length == 0 || !ZImageExecutionRegex().IsMatch(value)) return false;
        // Whitespace is removed and the text lowercased first, so cues like "Quality" or "质 量"
        // still select the quality variant. Without any cue, e.g. "用z-image生成一只猫", turbo is
        // chosen.
        var compact = Regex.Replace(value, "\\s+", string.Empty).ToLowerInvariant();
        var quality = compact.Contains("基础", StringComparison.Ordinal) ||
                      compact.Contains("quality", StringComparison.Ordinal) ||
                      compact.Contains("质量", StringComparison.Ordinal);
        intent = quality
            ? new AgentModelExecutionIntent("imageGen", "z-image-quality-local",
                "本地开源 · Z-Image 基础版")
            : new AgentModelExecutionIntent("imageGen", "z-image-turbo-local",
                "本地开源 · Z-Image Turbo");
        return true;
    }

    /// <summary>
    /// Parses a request to create a node of one of four types and gathers its prompt, title, ratio,
    /// duration, execution wish and model choice. It returns false on blank text, when no creation
    /// phrase is found, or when the captured kind maps to no type.
    /// </summary>
    public static bool TryParseNodeCreation(string? text,
        out AgentNodeCreationIntent intent)
    {
        // The out value is a filled empty intent even on failure, so callers never receive null.
        intent = new AgentNodeCreationIntent(string.Empty, string.Empty, string.Empty, null,
            false, false, AgentGenerationModelMatch.None, false);
        var value = text?.Trim() ?? string.Empty;
        if (value.Length == 0) return false;
        var kindMatch = NodeCreationRegex().Match(value);
        if (!kindMatch.Success) return false;
        var nodeType = kindMatch.Groups["kind"].Value switch
        {
            "生图" or "图片生成" or "图像生成" or "文生图" => "imageGen",
            "视频生成" or "即梦视频" or "生视频" => "videoGen",
            "提示词" => "prompt",
            "分镜" or "分镜脚本" => "storyboard",
            _ => string.Empty
        };
        if (nodeType.Length == 0) return false;
        // Only the prompt and storyboard types accept 正文 or 内容 as a prompt marker; image and video
        // nodes need the 提示词 marker.
        var allowContentMarker = nodeType is "prompt" or "storyboard";
        var prompt = ExtractPrompt(value, allowContentMarker);
        var titleMatch = TitleMarkerRegex().Match(value);
        var ratioMatch = RatioRegex().Match(value);
        var durationMatch = DurationRegex().Match(value);
        // A negation such as 暂不生成 anywhere in the text overrides any execution cue.
        var requestExecution = !NoExecutionRegex().IsMatch(value) &&
                               ExecutionRegex().IsMatch(value);
        var modelMatch = AgentGenerationCapabilityRegistry.ResolveMention(value, nodeType);
        // Duration is set only when the captured digits parse as an int. The jimeng flag applies
        // only to video nodes that mention either keyword in any case. The last flag is raised
        // only when no model matched but the text still looks like a model request or names a
        // model of the other media type.
        intent = new AgentNodeCreationIntent(
            nodeType, prompt, ratioMatch.Success ? ratioMatch.Groups["ratio"].Value : string.Empty,
            durationMatch.Success && int.TryParse(durationMatch.Groups["seconds"].Value,
                out var seconds) ? seconds : null, requestExecution,
            nodeType == "videoGen" && (value.Contains("即梦", StringComparison.OrdinalIgnoreCase) ||
                                       value.Contains("Dreamina", StringComparison.OrdinalIgnoreCase)),
            modelMatch,
            modelMatch.Kind == AgentModelMatchKind.None &&
            (AgentGenerationCapabilityRegistry.LooksLikeExplicitModelRequest(value) ||
             HasCrossTypeModelCue(value, nodeType)))
        {
            // The title regex stops at the first comma, full stop or semicolon; spaces, quotes and
            // a stray 。 are then trimmed.
            Title = titleMatch.Success
                ? titleMatch.Groups["title"].Value.Trim(' ', '“', '”', '"', '。')
                : string.Empty
        };
        return true;
    }

    /// <summary>
    /// Takes the first model name after a selection word such as 使用, 改用 or 模型为, up to 48 characters
    /// before a comma, full stop or semicolon. It then checks whether that name belongs to the
    /// other media type. Example: an imageGen node with "使用H3" captures "H3", which matches the
    /// video pattern, so the result is true. Prompt and storyboard types always give false.
    /// </summary>
    private static bool HasCrossTypeModelCue(string value, string nodeType)
    {
        var match = Regex.Match(value,
            "(?:使用|改用|选择|模型(?:为|是|：|:)?)(?<model>[^，,。；;]{1,48})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        var model = match.Groups["model"].Value;
        return nodeType switch
        {
            "imageGen" => Regex.IsMatch(model, "视频|seedance|h3|minimax|happyhorse|agnes",
                                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            "videoGen" => Regex.IsMatch(model, "生图|图片|z[\\s_-]*image|midjourney|seedream|banana|gpt[\\s_-]*image",
                                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            _ => false
        };
    }

    /// <summary>
    /// Applies the user's answer to a pending creation command. If the original command no longer
    /// parses as a creation, or the answer is blank, the result has both flags false and no intent.
    /// A cancel gives both flags true with a message, and any other answer gives a rebuilt intent.
    /// </summary>
    public static AgentNodeCreationContinuation ResolveNodeCreationContinuation(
        string? originalCommand, string? suppliedInput)
    {
        if (!TryParseNodeCreation(originalCommand, out var pending) || pending is null)
            return new AgentNodeCreationContinuation(false, false, null, string.Empty);
        var value = suppliedInput?.Trim() ?? string.Empty;
        if (value.Length == 0) return new AgentNodeCreationContinuation(false, false, null, string.Empty);

        // Answers may arrive as "label：token" with a full-width colon. Only a known token after
        // the colon replaces the answer; otherwise the whole text stays free text. The colon needs
        // text on both sides.
        var structuredDelimiter = value.IndexOf('：');
        if (structuredDelimiter > 0 && structuredDelimiter < value.Length - 1)
        {
            var structured = value[(structuredDelimiter + 1)..].Trim();
            if (structured.StartsWith("model:", StringComparison.OrdinalIgnoreCase) ||
                structured.StartsWith("duration:", StringComparison.OrdinalIgnoreCase) ||
                structured.StartsWith("ratio:", StringComparison.OrdinalIgnoreCase) ||
                structured.StartsWith("switch_node:", StringComparison.OrdinalIgnoreCase) ||
                structured.Equals("cancel_create", StringComparison.OrdinalIgnoreCase))
                value = structured;
        }

        // 取消 anywhere in the answer cancels, even inside a longer sentence, before any other
        // choice is looked at.
        if (value.Equals("cancel_create", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("取消", StringComparison.OrdinalIgnoreCase))
            return new AgentNodeCreationContinuation(true, true, null,
                "已取消创建，没有修改画布或提交生成任务。");

        var nodeType = pending.NodeType;
        // The node type can be switched by a token or by a phrase. Image phrases are tested first,
        // so an answer naming both media kinds ends as imageGen.
        if (value.Equals("switch_node:imageGen", StringComparison.OrdinalIgnoreCase) ||
            Regex.IsMatch(value, "(?:改成|切换为|创建)?\\s*(?:即梦)?(?:生图|图片生成|图像生成|文生图|开源图片)",
                          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            nodeType = "imageGen";
        else if (value.Equals("switch_node:videoGen", StringComparison.OrdinalIgnoreCase) ||
                 Regex.IsMatch(value, "(?:改成|切换为|创建)?\\s*(?:即梦)?(?:生视频|视频生成|视频节点|开源视频)",
                               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            nodeType = "videoGen";

        AgentGenerationModelDefinition? model = null;
        // value[6..] drops the six-character "model:" prefix, and the id is looked up for the node
        // type as it stands after any switch. If the lookup finds nothing, the mention resolver
        // below gets a try.
        if (value.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
            model = AgentGenerationCapabilityRegistry.Find(nodeType,
                value[6..].Trim());
        var modelMatch = model is null
            ? AgentGenerationCapabilityRegistry.ResolveMention(value, nodeType)
            : new AgentGenerationModelMatch(AgentModelMatchKind.Unique, model,
                [model], value);
        model ??= modelMatch.Model;
        // Keyword fallbacks pick a fixed default id per node type when no model was named. Each
        // check runs only while model is still null, so the first hit wins.
        if (model is null && nodeType == "imageGen" && value.Contains("即梦", StringComparison.OrdinalIgnoreCase))
            model = AgentGenerationCapabilityRegistry.Find("imageGen", "dreamina-seedream-5-pro");
        if (model is null && nodeType == "imageGen" && value.Contains("开源", StringComparison.OrdinalIgnoreCase))
            model = AgentGenerationCapabilityRegistry.Find("imageGen", "z-image-turbo-local");
        if (model is null && nodeType == "videoGen" && value.Contains("即梦", StringComparison.OrdinalIgnoreCase))
            model = AgentGenerationCapabilityRegistry.Find("videoGen", "seedance2.5");
        if (model is null && nodeType == "videoGen" &&
            (value.Contains("开源", StringComparison.OrdinalIgnoreCase) ||
             value.Contains("H3", StringComparison.OrdinalIgnoreCase)))
            model = AgentGenerationCapabilityRegistry.Find("videoGen",
                "minimax-h3-nonpruned-int8-turbo");
        // After a type switch the pending match belongs to the old type, so the original command
        // is resolved again against the new type, with the same open-source fallbacks.
        if (model is null && nodeType != pending.NodeType)
        {
            model = AgentGenerationCapabilityRegistry.ResolveMention(
                    originalCommand ?? string.Empty, nodeType).Model;
            if (model is null && nodeType == "videoGen" &&
                (originalCommand?.Contains("开源", StringComparison.OrdinalIgnoreCase) == true ||
                 originalCommand?.Contains("H3", StringComparison.OrdinalIgnoreCase) == true))
                model = AgentGenerationCapabilityRegistry.Find("videoGen",
                    "minimax-h3-nonpruned-int8-turbo");
            if (model is null && nodeType == "imageGen" &&
                originalCommand?.Contains("开源", StringComparison.OrdinalIgnoreCase) == true)
                model = AgentGenerationCapabilityRegistry.Find("imageGen", "z-image-turbo-local");
        }
        // The pending match is kept only when the type is unchanged; a switched type with no model
        // ends with None.
        modelMatch = model is null
            ? (nodeType == pending.NodeType ? pending.ModelMatch : AgentGenerationModelMatch.None)
            : new AgentGenerationModelMatch(AgentModelMatchKind.Unique, model,
                [model], value);
        // Wraps the answer in a synthetic creation sentence so TryParseNodeCreation can pull ratio
        // and duration out of free text. Example: a video answer "16:9，10秒" becomes
        // "创建一个视频生成节点，16:9，10秒", which gives ratio 16:9 and 10 seconds. The return value is
        // ignored. When parsing fails, as with prompt or storyboard types whose raw names the
        // creation regex doesn't know, parsedUpdate keeps an empty ratio and a null duration, so
        // the pending values survive.
        TryParseNodeCreation(
            $"创建一个{(nodeType == "videoGen" ? "视频生成" : nodeType == "imageGen" ? "生图" : nodeType)}节点，{value}",
            out var parsedUpdate);
        // Precedence is an explicit ratio: token, then a ratio parsed from the answer, then the
        // pending ratio.
        var explicitRatio = value.StartsWith("ratio:", StringComparison.OrdinalIgnoreCase)
            ? value[6..].Trim()
            : string.Empty;
        var ratio = explicitRatio.Length > 0
            ? explicitRatio
            : string.IsNullOrWhiteSpace(parsedUpdate.Ratio) ? pending.Ratio : parsedUpdate.Ratio;
        // value[9..] drops "duration:". A token that is not an integer, such as "duration:abc",
        // falls through to the parsed value and then to the pending duration.
        var duration = value.StartsWith("duration:", StringComparison.OrdinalIgnoreCase)
                       && int.TryParse(value[9..].Trim(), out var explicitDuration) ? explicitDuration
            : parsedUpdate.DurationSeconds ?? pending.DurationSeconds;
        // A video node uses the jimeng template if the chosen model's fields say so, the reply
        // mentions 即梦, or the reply names no model and the pending command asked for 即梦.
        var jimeng = nodeType == "videoGen" && (
            model?.Fields.GetValueOrDefault("data.videoTemplate") == "jimeng" ||
            value.Contains("即梦", StringComparison.OrdinalIgnoreCase) ||
            (model is null && pending.JimengRequested));
        var noModel = model is null && AgentGenerationCapabilityRegistry.LooksLikeExplicitModelRequest(value);
        // Prompt, execution wish and title always come from the pending command; the answer can
        // change only type, ratio, duration and model.
        var intent = new AgentNodeCreationIntent(
            nodeType, pending.Prompt, ratio, duration,
            pending.RequestExecution, jimeng, modelMatch,
            noModel)
        {
            Title = pending.Title
        };
        return new AgentNodeCreationContinuation(true, false, intent, string.Empty);
    }

    /// <summary>
    /// Turns an edit of the selected image or video node into a map from field path to value. It
    /// returns false for other types, for a creation command, for text with no update directive, or
    /// when nothing was extracted.
    /// </summary>
    public static bool TryParseSelectedNodeUpdate(string? text, string nodeType,
        out AgentNodeUpdateIntent intent)
    {
        intent = new AgentNodeUpdateIntent(nodeType, new Dictionary<string, string>(), false, string.Empty);
        var value = text?.Trim() ?? string.Empty;
        if (value.Length == 0 || nodeType is not ("imageGen" or "videoGen")) return false;
        if (NodeCreationRegex().IsMatch(value) || !UpdateDirectiveRegex().IsMatch(value))
            return false;
        var requestExecution = !NoExecutionRegex().IsMatch(value) &&
                               ExecutionRegex().IsMatch(value);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var modelMatch = AgentGenerationCapabilityRegistry.ResolveMention(value, nodeType);
        // A unique match copies all of the model's preset fields first, so ratio, duration, prompt
        // or title entries written later overwrite any shared keys.
        if (modelMatch.Kind == AgentModelMatchKind.Unique && modelMatch.Model is not null)
            foreach (var pair in modelMatch.Model.Fields) values[pair.Key] = pair.Value;
        else if (modelMatch.Kind == AgentModelMatchKind.Ambiguous ||
                 HasCrossTypeModelCue(value, nodeType))
        {
            // An ambiguous or cross-type model returns true with an empty map and a message, so
            // the caller can report it instead of applying a partial edit.
            intent = new AgentNodeUpdateIntent(nodeType, values, requestExecution,
                "模型与选中节点类型不一致或无法唯一匹配");
            return true;
        }
        var ratioMatch = RatioRegex().Match(value);
        if (ratioMatch.Success)
        {
            // Spaces are removed, so "16 : 9" becomes "16:9". Video nodes write both ratio keys,
            // so whichever template the node uses receives the value.
            var ratio = ratioMatch.Groups["ratio"].Value.Replace(" ", string.Empty);
            if (nodeType == "imageGen") values["data.imageRatio"] = ratio;
            else { values["data.seedanceRatio"] = ratio; values["data.h3Ratio"] = ratio; }
        }
        // A duration is ignored for image nodes, and it is written to both video duration keys.
        var durationMatch = DurationRegex().Match(value);
        if (durationMatch.Success && int.TryParse(durationMatch.Groups["seconds"].Value, out var seconds)
            && nodeType == "videoGen")
        {
            values["data.seedanceDuration"] = seconds.ToString();
            values["data.h3Duration"] = seconds.ToString();
        }
        // Only the 提示词 marker applies here. The prompt goes to both the type-specific key and
        // "input".
        var prompt = ExtractPrompt(value);
        if (prompt.Length > 0)
        {
            values[nodeType == "imageGen" ? "imagePrompt" : "videoPrompt"] = prompt;
            values["input"] = prompt;
        }
        var titleMatch = TitleMarkerRegex().Match(value);
        if (titleMatch.Success)
            values["title"] = titleMatch.Groups["title"].Value.Trim(' ', '“', '”', '"', '。', '，', ',');
        // Each branch sets at most one mode key. For video the first match among 首尾帧, 图生视频 and
        // 文生视频 wins.
        if (nodeType == "imageGen")
        {
            if (value.Contains("文生图", StringComparison.OrdinalIgnoreCase))
                values["data.imageMode"] = "text";
            else if (value.Contains("图生图", StringComparison.OrdinalIgnoreCase) ||
                     value.Contains("参考生图", StringComparison.OrdinalIgnoreCase))
                values["data.imageMode"] = "reference";
        }
        else if (value.Contains("首尾帧", StringComparison.OrdinalIgnoreCase))
            values["data.h3Mode"] = "firstLast";
        else if (value.Contains("图生视频", StringComparison.OrdinalIgnoreCase))
            values["data.jimengMode"] = "image2video";
        else if (value.Contains("文生视频", StringComparison.OrdinalIgnoreCase))
            values["data.jimengMode"] = "text2video";
        // Example: "把节点改一下" passes the directive check but yields no fields, so false is returned.
        if (values.Count == 0) return false;
        intent = new AgentNodeUpdateIntent(nodeType, values, requestExecution, string.Empty);
        return true;
    }

    /// <summary>
    /// Accepts only a model:, ratio: or duration: answer, optionally behind a label. An unknown
    /// model id, a non-integer duration, or a duration for an image node returns false. Fields from
    /// re-parsing the original command are added with TryAdd, so the answer's values win on shared
    /// keys. The result never requests execution.
    /// </summary>
    public static bool TryResolveSelectedNodeUpdateContinuation(
        string? originalCommand, string? suppliedInput, string nodeType,
        out AgentNodeUpdateIntent intent)
    {
        intent = new AgentNodeUpdateIntent(nodeType, new Dictionary<string, string>(), false, string.Empty);
        var value = ExtractStructuredChoiceValue(suppliedInput);
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (value.StartsWith("model:", StringComparison.OrdinalIgnoreCase))
        {
            var model = AgentGenerationCapabilityRegistry.Find(nodeType, value[6..].Trim());
            if (model is null) return false;
            foreach (var pair in model.Fields) values[pair.Key] = pair.Value;
        }
        else if (value.StartsWith("ratio:", StringComparison.OrdinalIgnoreCase))
        {
            var ratio = value[6..].Trim();
            if (nodeType == "imageGen") values["data.imageRatio"] = ratio;
            else { values["data.seedanceRatio"] = ratio; values["data.h3Ratio"] = ratio; }
        }
        else if (value.StartsWith("duration:", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(value[9..].Trim(), out var duration) && nodeType == "videoGen")
        {
            values["data.seedanceDuration"] = duration.ToString();
            values["data.h3Duration"] = duration.ToString();
        }
        else return false;
        if (TryParseSelectedNodeUpdate(originalCommand, nodeType, out var parsed) && parsed is not null)
            foreach (var pair in parsed.Fields) values.TryAdd(pair.Key, pair.Value);
        intent = new AgentNodeUpdateIntent(nodeType, values, false, string.Empty);
        return true;
    }

    /// <summary>
    /// Returns the token after a full-width colon when it begins with a recognised choice prefix,
    /// else the trimmed input; null gives an empty string. Example: "比例：ratio:9:16" yields
    /// "ratio:9:16", while "比例：9:16" stays whole.
    /// </summary>
    private static string ExtractStructuredChoiceValue(string? suppliedInput)
    {
        var value = suppliedInput?.Trim() ?? string.Empty;
        var delimiter = value.IndexOf('：');
        if (delimiter <= 0 || delimiter >= value.Length - 1) return value;
        var structured = value[(delimiter + 1)..].Trim();
        return structured.StartsWith("model:", StringComparison.OrdinalIgnoreCase) ||
               structured.StartsWith("duration:", StringComparison.OrdinalIgnoreCase) ||
               structured.StartsWith("ratio:", StringComparison.OrdinalIgnoreCase) ||
               structured.StartsWith("node:", StringComparison.OrdinalIgnoreCase) ||
               structured.StartsWith("switch_node:", StringComparison.OrdinalIgnoreCase) ||
               structured.Equals("cancel_create", StringComparison.OrdinalIgnoreCase)
            ? structured
            : value;
    }

    /// <summary>
    /// A creation verb, then any run of filler words, then the kind. Longer kinds are listed before
    /// their prefixes, such as 分镜脚本 before 分镜, so the full word is captured.
    /// </summary>
    [GeneratedRegex("(?:创建|新建|添加|插入|放(?:置)?(?:一个|1个)?|建立)(?:\\s|在当前画布|到当前画布|一个|1个|个|帮我|给我|请)*(?<kind>即梦视频|图片生成|图像生成|视频生成|提示词|分镜脚本|文生图|生视频|生图|分镜)(?:\\s*节点)?",
        RegexOptions.CultureInvariant)]
    private static partial Regex NodeCreationRegex();

    /// <summary>
    /// The lookahead keeps "提示词节点" from counting as a prompt marker; the separator word is
    /// optional.
    /// </summary>
    [GeneratedRegex("提示词(?:内容)?(?!节点)\\s*(?:设为|改为|设置为|修改为|调整为|是|为|：|:|=)?\\s*",
        RegexOptions.CultureInvariant)]
    private static partial Regex PromptMarkerRegex();

    /// <summary>
    /// Unlike the prompt marker, a separator is required here, so a bare 内容 is not a marker.
    /// </summary>
    [GeneratedRegex("(?:正文|内容)\\s*(?:设为|改为|设置为|修改为|是|为|：|:|=)\\s*",
        RegexOptions.CultureInvariant)]
    private static partial Regex ContentMarkerRegex();

    /// <summary>
    /// One or two digits on each side of a colon, with spaces allowed around it.
    /// </summary>
    [GeneratedRegex("(?<ratio>\\d{1,2}\\s*:\\s*\\d{1,2})", RegexOptions.CultureInvariant)]
    private static partial Regex RatioRegex();

    /// <summary>
    /// One to three digits followed by 秒 or s in either case. The lookahead rejects a following
    /// letter, so "5sec" does not match.
    /// </summary>
    [GeneratedRegex("(?:时长\\s*(?:为|是|：|:)?\\s*)?(?<seconds>\\d{1,3})\\s*(?:秒|s)(?![A-Za-z])",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex DurationRegex();

    [GeneratedRegex("(?:先|暂时|暂且)?\\s*(?:不要|不需要|无需|别|不|暂不)\\s*(?:开始|立即|直接|自动)?\\s*(?:生成|执行|运行|提交)",
        RegexOptions.CultureInvariant)]
    private static partial Regex NoExecutionRegex();

    /// <summary>
    /// A bare run verb is not enough; it needs an immediacy word before it, or 创建后 or 建好后.
    /// </summary>
    [GeneratedRegex("(?:立即|马上|直接|现在|同时|并|然后)\\s*(?:开始)?\\s*(?:生成|执行|运行|提交)|(?:创建后|建好后)\\s*(?:生成|执行|运行|提交)",
        RegexOptions.CultureInvariant)]
    private static partial Regex ExecutionRegex();

    /// <summary>
    /// Cuts everything from a separator onward when it is followed by a ratio or by an only-create
    /// or negated-run phrase. Example: "一只猫，比例16:9" leaves "一只猫".
    /// </summary>
    [GeneratedRegex("(?:，|,|。|；|;)\\s*(?:(?:画面)?比例\\s*(?:为|是|：|:)?\\s*)?\\d{1,2}\\s*:\\s*\\d{1,2}.*$|(?:，|,|。|；|;)\\s*(?:只创建(?:并保存)?|仅创建(?:并保存)?|(?:先|暂时|暂且)?\\s*(?:不要|不需要|无需|别|不|暂不)\\s*(?:开始|立即|直接|自动)?\\s*(?:生成|执行|运行|提交)).*$",
        RegexOptions.CultureInvariant)]
    private static partial Regex TrailingDirectiveRegex();

    /// <summary>
    /// Matches z-image with an optional space, underscore or hyphen, an optional variant word, and
    /// then a run verb.
    /// </summary>
    [GeneratedRegex("(?:用|使用|改用|选择)?\\s*(?:本地|开源)?\\s*z[\\s_-]*image(?:\\s*(?:turbo|基础版?|质量版?))?\\s*(?:来|去)?\\s*(?:生成|生图|出图|执行|运行)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ZImageExecutionRegex();

    /// <summary>
    /// Matches either an edit verb, optionally after 把 or a node reference, or a field name
    /// followed by a set word.
    /// </summary>
    [GeneratedRegex("(?:把|将)?\\s*(?:当前|选中|这个|该)?\\s*(?:节点)?\\s*(?:改|修改|更新|设置|调整|切换|换成|改用|使用|填入|写入)|(?:比例|画幅|时长|提示词|标题|模型|模式)\\s*(?:改|设置|调整|换成|为|是|：|:)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UpdateDirectiveRegex();

    [GeneratedRegex("标题\\s*(?:改为|修改为|设置为|是|为|：|:)\\s*(?<title>[^，。；;]+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TitleMarkerRegex();

    /// <summary>
    /// Takes the text after the first marker. If it opens with a quote whose closing mark comes
    /// after position 1, the quoted content is returned. Otherwise trailing directives are cut and
    /// edge punctuation trimmed. Example: 提示词为一只猫，16:9 gives "一只猫".
    /// </summary>
    private static string ExtractPrompt(string value, bool allowContentMarker = false)
    {
        var marker = PromptMarkerRegex().Match(value);
        if (!marker.Success && allowContentMarker) marker = ContentMarkerRegex().Match(value);
        if (!marker.Success) return string.Empty;
        var prompt = value[(marker.Index + marker.Length)..].Trim();
        if (prompt.Length == 0) return string.Empty;
        // A straight double quote closes itself. Searching from index 1 skips the opener, and
        // empty quotes fall through to the unquoted path.
        char closing = prompt[0] switch { '“' => '”', '"' => '"', '「' => '」', '『' => '』', _ => default };
        if (closing != default)
        {
            var end = prompt.IndexOf(closing, 1);
            if (end > 1) return prompt[1..end].Trim();
        }
        prompt = TrailingDirectiveRegex().Replace(prompt, string.Empty).Trim();
        return prompt.Trim(' ', '，', ',', '。', '！', '!', '“', '”', '"');
    }
}
