/*
 * Defines the fixed set of canvas node types and the rules the canvas applies to them: which type
 * may feed which, how wide and tall each card is, which layout lane it sits in, and which editable
 * fields it has. Every lookup is keyed by the same case-sensitive type strings, so a new type must
 * be added to Nodes, FlowTargets and each switch, or it quietly gets the default branch.
 * AppearanceFor feeds OutputAnchorOffset and EstimatedLayoutHeight, and FieldsFor feeds
 * PrimaryInput. WriteField checks every write through OwnsField and OwnsDataField, while ReadField
 * reads any key without a check.
 */
namespace Dranonia.Core;

public static class WebNodeContract
{
    /// <summary>
    /// Catalogue of node definitions, with each dictionary key equal to the definition's own type
    /// string. Positional arguments are type, label, short glyph, CSS class list, then the
    /// Disposable and SupportsMedia flags. Only character, scene, prop and dreaminaQueue set
    /// Disposable, and only character, scene and prop set SupportsMedia. The dictionary uses the
    /// default ordinal, case-sensitive string comparison, so "ImageGen" would not be found.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, WebNodeDefinition> Nodes =
        new Dictionary<string, WebNodeDefinition>
        {
            ["script"] = new("script", "剧本节点", "文", "node-script", Disposable: false, SupportsMedia: false),
            ["assetDesign"] = new("assetDesign", "资产设计", "资", "node-asset-design", false, false),
            ["character"] = new("character", "角色设计", "角", "node-character", true, true),
            ["scene"] = new("scene", "场景设计", "景", "node-scene", true, true),
            ["prop"] = new("prop", "道具设计", "道", "node-prop", true, true),
            ["storyboard"] = new("storyboard", "分镜脚本", "镜", "node-storyboard", false, false),
            ["prompt"] = new("prompt", "画面提示词", "词", "node-prompt", false, false),
            ["grid"] = new("grid", "九宫格", "图", "node-grid", false, false),
            ["imageGen"] = new("imageGen", "图片生成", "生", "node-image-gen", false, false),
            ["dreaminaHd"] = new("dreaminaHd", "即梦高清", "HD", "node-image-gen node-dreamina-hd", false, false),
            ["qwenMultiAngle"] = new("qwenMultiAngle", "旧多角度", "3D", "node-image-gen node-qwen-multi-angle", false, false),
            ["splatPrep"] = new("splatPrep", "3DGS高斯结算器", "GS", "node-splat-prep", false, false),
            ["splatFile"] = new("splatFile", "3DGS文件", "3D", "node-splat-file", false, false),
            ["kimodoMotion"] = new("kimodoMotion", "Kimodo动作", "动", "node-kimodo-motion", false, false),
            ["panorama"] = new("panorama", "3DGS导演台", "导", "node-panorama", false, false),
            ["image"] = new("image", "图片素材", "片", "node-image", false, false),
            ["video"] = new("video", "视频素材", "影", "node-video", false, false),
            ["videoEdit"] = new("videoEdit", "视频剪辑", "剪", "node-video-edit", false, false),
            ["audio"] = new("audio", "画布音频", "音", "node-audio", false, false),
            ["videoGen"] = new("videoGen", "视频生成", "视", "node-video-gen", false, false),
            ["dreaminaQueue"] = new("dreaminaQueue", "即梦排队", "列", "node-dreamina-queue", Disposable: true, SupportsMedia: false),
            ["final"] = new("final", "最终投产", "投", "node-final", false, false),
        };

    // Allowed downstream node types per source node type.
    private static readonly IReadOnlyDictionary<string, HashSet<string>> FlowTargets =
        new Dictionary<string, HashSet<string>>
        {
            ["script"] = new(StringComparer.Ordinal) { "storyboard", "assetDesign" },
            ["assetDesign"] = new(StringComparer.Ordinal) { "character", "scene", "prop" },
            ["character"] = new(StringComparer.Ordinal) { "imageGen", "videoGen", "kimodoMotion" },
            ["scene"] = new(StringComparer.Ordinal) { "imageGen", "videoGen" },
            ["prop"] = new(StringComparer.Ordinal) { "imageGen", "videoGen", "kimodoMotion" },
            ["storyboard"] = new(StringComparer.Ordinal) { "prompt" },
            ["prompt"] = new(StringComparer.Ordinal) { "imageGen", "videoGen", "kimodoMotion" },
            ["grid"] = new(StringComparer.Ordinal) { "imageGen", "videoGen", "final", "panorama" },
            ["imageGen"] = new(StringComparer.Ordinal) { "splatPrep", "videoGen", "final", "imageGen", "panorama" },
            ["dreaminaHd"] = new(StringComparer.Ordinal) { "grid", "videoGen", "final", "imageGen", "panorama" },
            ["qwenMultiAngle"] = new(StringComparer.Ordinal) { "imageGen" },
            ["videoGen"] = new(StringComparer.Ordinal) { "final", "videoGen", "dreaminaQueue", "videoEdit", "panorama" },
            ["splatFile"] = new(StringComparer.Ordinal) { "panorama" },
            ["kimodoMotion"] = new(StringComparer.Ordinal) { "panorama" },
            ["image"] = new(StringComparer.Ordinal) { "imageGen", "dreaminaHd", "videoGen", "final", "panorama", "splatPrep" },
            ["video"] = new(StringComparer.Ordinal) { "storyboard", "prompt", "grid", "imageGen", "videoGen", "videoEdit", "final", "panorama", "splatPrep" },
            ["videoEdit"] = new(StringComparer.Ordinal) { "videoEdit", "final" },
            ["audio"] = new(StringComparer.Ordinal) { "videoGen" },
        };

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as (listed in FlowTargets, source not
    /// panorama, target not splatPrep) OR (source is video, image or imageGen and target is
    /// splatPrep). So splatPrep can only be reached from those three sources. splatPrep, panorama,
    /// final and dreaminaQueue have no FlowTargets entry, so they can never be a source.
    /// </summary>
    public static bool CanConnect(string? sourceType, string? targetType)
    {
        // Examples: ("grid", "panorama") passes the first clause. ("imageGen", "splatPrep") fails
        // the first clause but passes the second. ("dreaminaHd", "splatPrep") fails both. A null
        // source becomes "", which has no entry, so the result is false.
        return sourceType != "panorama" &&
               FlowTargets.TryGetValue(sourceType ?? "", out var targets) &&
               targets.Contains(targetType ?? "") &&
               targetType != "splatPrep" ||
               sourceType is "video" or "image" or "imageGen" && targetType == "splatPrep";
    }

    /// <summary>
    /// Gives the card width, minimum height and accent color for a type. assetDesign, null and
    /// unknown types all fall to the default branch of width 520 and min height 0.
    /// </summary>
    public static WebNodeAppearance AppearanceFor(string? type)
    {
        // Most types have a min height of 0, so EstimatedLayoutHeight falls back to its content
        // estimate for them. Only character, scene, prop and the splat and panorama types set a
        // nonzero floor here.
        return type switch
        {
            "imageGen" => new WebNodeAppearance(700, 0, "#61BD83"),
            "videoGen" => new WebNodeAppearance(780, 0, "#D49B55"),
            "script" => new WebNodeAppearance(620, 0, "#65C9D9"),
            "character" or "scene" or "prop" => new WebNodeAppearance(1040, 300, "#61BD83"),
            "storyboard" => new WebNodeAppearance(1000, 0, "#D49B55"),
            "prompt" or "grid" => new WebNodeAppearance(520, 0, type == "grid" ? "#61BD83" : "#D49B55"),
            "image" or "video" => new WebNodeAppearance(700, 0, "#61BD83"),
            "audio" => new WebNodeAppearance(560, 0, "#61BD83"),
            "splatPrep" => new WebNodeAppearance(560, 360, "#65C9D9"),
            "splatFile" => new WebNodeAppearance(360, 380, "#65C9D9"),
            "panorama" => new WebNodeAppearance(520, 430, "#65C9D9"),
            "dreaminaHd" or "qwenMultiAngle" => new WebNodeAppearance(700, 0, "#61BD83"),
            "kimodoMotion" => new WebNodeAppearance(780, 0, "#9D78FF"),
            "videoEdit" => new WebNodeAppearance(520, 0, "#D49B55"),
            "final" => new WebNodeAppearance(520, 0, "#D49B55"),
            "dreaminaQueue" => new WebNodeAppearance(520, 0, "#D49B55"),
            _ => new WebNodeAppearance(520, 0, "#9D78FF"),
        };
    }

    /// <summary>
    /// The output anchor sits at the card's right edge, so its x offset equals the width from
    /// AppearanceFor, e.g. videoGen gives 780. Width changes there move the anchor too.
    /// </summary>
    public static double OutputAnchorOffset(string? type)
    {
        return AppearanceFor(type).Width;
    }

    /// <summary>
    /// Column lane used when laying out nodes of the given type.
    /// </summary>
    public static int LayoutLane(string? type)
    {
        // Lanes run from 1 for script to 10 for panorama, and any unlisted or null type goes to
        // lane 11. Several types share a lane, e.g. lane 5 holds five types.
        return type switch
        {
            "script" => 1,
            "assetDesign" or "storyboard" => 2,
            "prompt" or "character" => 3,
            "scene" or "grid" => 4,
            "dreaminaHd" or "prop" or "imageGen" or "qwenMultiAngle" or "kimodoMotion" => 5,
            "final" => 6,
            "videoEdit" or "image" or "video" or "videoGen" => 7,
            "splatPrep" or "audio" or "dreaminaQueue" => 8,
            "splatFile" => 9,
            "panorama" => 10,
            _ => 11,
        };
    }

    /// <summary>
    /// Height estimate for layout: uses the measured minimum height, but floors at an
    /// estimate for nodes whose content (2-column field grids, fixed controls) grows the
    /// card well beyond its CSS min-height, so rows below don't overlap.
    /// </summary>
    public static double EstimatedLayoutHeight(string? type)
    {
        // Reuses the appearance minimum so the layout floor matches the card's CSS min-height.
        var minHeight = AppearanceFor(type).MinHeight;
        // Per-type content estimate. Any type not listed here, including null, uses 220.
        int content = type switch
        {
            "script" => 280,
            "storyboard" => 420,
            "image" or "video" or "imageGen" or "videoGen" or "kimodoMotion" => 360,
            "assetDesign" => 460,
            "scene" or "character" or "prop" => 760,
            "panorama" => 360,
            _ => 220,
        };
        // The larger value wins. For example, character gives max(300, 760) = 760, panorama gives
        // max(430, 360) = 430, and splatFile gives max(380, 220) = 380.
        return Math.Max(minHeight, content);
    }

    /// <summary>
    /// Decides which fields map to typed properties on CanvasNode. "title" is owned by every type,
    /// even null. A null field matches no named case and returns false.
    /// </summary>
    public static bool OwnsField(string? type, string? field)
    {
        // The tuple puts field first so each case picks the field and then tests the type. grid
        // owns "content" here even though FieldsFor lists only gridPromptText for it.
        return (field, type) switch
        {
            ("title", _) => true,
            ("content", _) => type is "script" or "assetDesign" or "storyboard" or "prompt" or "grid",
            ("output", _) => type == "prompt",
            ("gridPromptText", _) => type == "grid",
            ("videoPrompt", _) => type == "videoGen",
            ("imagePrompt", _) => type is "imageGen" or "dreaminaHd" or "qwenMultiAngle",
            ("imageStylePrompt", _) => type == "imageGen",
            _ => false,
        };
    }

    /// <summary>
    /// Field descriptors for the editor, in display order. The three flags are positional. The
    /// third is true for exactly the keys that WriteField stores only in node.Data, and false for
    /// typed-property keys such as content and imagePrompt. Every key listed here passes
    /// WriteField's ownership check for its type.
    /// </summary>
    public static IReadOnlyList<WebNodeField> FieldsFor(string? type)
    {
        // character, scene, prop, splatFile, image, video, audio and unknown types return an empty
        // list, which makes PrimaryInput fall back to node.Input.
        return type switch
        {
            "script" => [new("content", "剧本正文", "输入剧本内容…", true, false, false)],
            "assetDesign" => [new("content", "资产设计规格", "根据剧本线索整理角色、场景与道具…", true, false, false)],
            "storyboard" => [new("content", "分镜脚本", "输入分镜规格或镜头内容…", true, false, false)],
            "prompt" => [new("content", "画面提示词", "描述画面、角色、动作和镜头…", true, false, false), new("output", "输出摘要", "等待上游分镜生成", true, true, false)],
            "grid" => [new("gridPromptText", "九宫格提示词", "输入九宫格画面提示…", true, false, false)],
            "imageGen" => [new("imagePrompt", "图片提示词", "输入图片生成提示词…", true, false, false), new("imageStylePrompt", "图片风格", "可选：风格、材质、光影…", true, false, false),
                           new("imageModel", "图片模型", "网页图片模型", false, false, true), new("imageEditModel", "参考图模型", "网页图片模型", false, false, true), new("imageMode", "生成模式", "自动 / 文生图 / 参考生图", false, false, true),
                           new("imageRatio", "画面比例", "例如 16:9", false, false, true), new("imageScale", "清晰度", "例如 2K", false, false, true), new("imageSize", "图像尺寸", "例如 2048x1152", false, true, true),
                           new("imageQuality", "生成质量", "高清 / 标准 / 快速", false, false, true), new("imageOutputFormat", "输出格式", "PNG / WEBP / JPEG", false, false, true), new("imageCount", "生成张数", "1 - 4", false, false, true)],
            "dreaminaHd" => [new("imagePrompt", "高清图片提示词", "输入即梦高清处理提示…", true, false, false), new("dreaminaHdPanelOpen", "高清面板状态", "已关闭", false, true, true)],
            "qwenMultiAngle" => [new("imagePrompt", "多角度提示词", "输入多角度角色或物体描述…", true, false, false), new("imageMultiAngleVariant", "角度方案", "正面 / 侧面 / 背面", false, false, true)],
            "videoGen" => [new("videoPrompt", "视频提示词", "输入视频生成提示词，引用上游素材…", true, false, false), new("seedanceModel", "视频模型", "网页视频模型", false, false, true),
                           new("seedanceRatio", "画面比例", "例如 16:9", false, false, true), new("seedanceDuration", "视频时长", "例如 5", false, false, true), new("seedanceResolution", "清晰度", "例如 1080p", false, false, true)],
            "kimodoMotion" => [new("motionPrompt", "动作描述", "输入角色动作、节奏与镜头要求…", true, false, true)],
            "splatPrep" => [new("splatPrepFrameCount", "输入帧数量", "0", false, true, true)],
            "panorama" => [new("panoramaMode", "导演台模式", "equirectangular", false, false, true)],
            "videoEdit" => [new("videoEditStatus", "剪辑状态", "idle", false, false, true)],
            "dreaminaQueue" => [new("dreaminaQueueConcurrency", "并发数", "2", false, false, true), new("dreaminaQueueStatus", "队列状态", "idle", false, true, true)],
            "final" => [new("finalOutputNote", "投产备注", "记录最终输出、交付说明与注意事项…", true, false, true)],
            _ => [],
        };
    }

    /// <summary>
    /// Finds the node's main editable text, the first field in FieldsFor order that is not
    /// read-only.
    /// </summary>
    public static string PrimaryInput(CanvasNode node)
    {
        // Order matters: reordering entries in FieldsFor changes which field becomes the primary
        // input.
        var field = FieldsFor(node.Type).FirstOrDefault(f => !f.IsReadOnly);
        // If no field qualifies, e.g. for image or video nodes, the node's raw Input is used
        // instead.
        return field is not null ? ReadField(node, field.Key) : node.Input;
    }

    /// <summary>
    /// Reads six keys from typed properties and everything else from node.Data, returning "" when
    /// the key is absent. A null field is looked up as "". There is no ownership check, so any key
    /// can be read for any type.
    /// </summary>
    public static string ReadField(CanvasNode node, string? field)
    {
        // imagePrompt, imageStylePrompt and videoPrompt come from the typed property even though
        // WriteField also mirrors them into Data.
        return field switch
        {
            "content" => node.Content,
            "output" => node.Output,
            "gridPromptText" => node.GridPromptText,
            "imagePrompt" => node.ImagePrompt,
            "imageStylePrompt" => node.ImageStylePrompt,
            "videoPrompt" => node.VideoPrompt,
            _ => node.Data.GetValueOrDefault(field ?? "", ""),
        };
    }

    /// <summary>
    /// Writes are silently dropped unless the type owns the field through OwnsField or
    /// OwnsDataField. For example, writing "imageModel" to a videoGen node does nothing.
    /// </summary>
    public static void WriteField(CanvasNode node, string? field, string value)
    {
        // A null field fails both ownership checks, so the field! below is never reached with
        // null.
        if (!OwnsField(node.Type, field) && !OwnsDataField(node.Type, field)) return;
        // "title" passes OwnsField for every type but has no typed case here, so it lands in
        // node.Data.
        switch (field)
        {
            case "content": node.Content = value; break;
            case "output": node.Output = value; break;
            case "gridPromptText": node.GridPromptText = value; break;
            // Sets both the typed property and the Data entry so the two copies stay equal.
            case "imagePrompt": node.ImagePrompt = value; node.Data["imagePrompt"] = value; break;
            case "imageStylePrompt": node.ImageStylePrompt = value; node.Data["imageStylePrompt"] = value; break;
            case "videoPrompt": node.VideoPrompt = value; node.Data["videoPrompt"] = value; break;
            // This covers every Data-backed key accepted by OwnsDataField, plus "title".
            default: node.Data[field!] = value; break;
        }
    }

    /// <summary>
    /// Whitelists extra Data keys for each type, beyond the typed fields in OwnsField. It accepts
    /// more keys than FieldsFor shows, such as the zImage and h3 settings.
    /// </summary>
    private static bool OwnsDataField(string? type, string? field)
    {
        // imageGen accepts its editor fields plus extra settings and result-state keys, all stored
        // as strings in node.Data.
        if (type == "imageGen")
        {
            return field is "imageModel" or "imageRatio" or "imageScale" or "imageCount"
                or "zImageSeed" or "imageEditModel" or "imageMode" or "imageSize"
                or "zImageCfg" or "imageQuality" or "imageOutputFormat" or "imageCustomHeight"
                or "imageGenLastStage" or "zImageTextEncoder" or "imageBackground" or "imageGenResults"
                or "imageCustomWidth" or "imageGenSpecOpen" or "zImageTurboShift" or "zImageTurboCount"
                or "imageSelectedResult" or "imageGenError" or "zImageDenoise" or "imageGenLastFailureAt"
                or "zImageSteps" or "zImageNegativePrompt" or "zImageTurboRefineDenoise" or "zImageTurboRefineSteps"
                or "zImageTurboReferenceFit";
        }
        if (type == "dreaminaHd")
            return field == "dreaminaHdPanelOpen";
        if (type == "qwenMultiAngle")
            return field == "imageMultiAngleVariant";
        if (type == "kimodoMotion")
            return field == "motionPrompt";
        if (type == "splatPrep")
            return field == "splatPrepFrameCount";
        if (type == "panorama")
            return field == "panoramaMode";
        if (type == "videoEdit")
            return field == "videoEditStatus";
        if (type == "dreaminaQueue")
            return field == "dreaminaQueueConcurrency" || field == "dreaminaQueueStatus";
        if (type == "final")
            return field == "finalOutputNote";
        // videoGen accepts the four seedance editor keys plus many h3 settings that have no editor
        // field.
        if (type == "videoGen")
        {
            return field is "seedanceModel" or "seedanceRatio" or "seedanceDuration" or "seedanceResolution"
                or "h3Mode" or "h3Seed" or "h3Preset" or "h3Ratio" or "h3Steps" or "h3Duration"
                or "h3VedaLora" or "h3TurboSteps" or "h3VedaHeight"
                or "h3VedaChunks" or "h3TurboStrength" or "h3AudioMode" or "h3VedaWidth"
                or "h3VedaGeneratedSparsity" or "h3VedaReferenceSparsity" or "h3VedaFullAttentionLayers" or "h3VedaFullAttentionSteps"
                or "h3VedaLoraEnabled" or "h3VedaLoraStrength" or "h3VedaEnabled"
                or "h3ContextIrEnabled" or "h3ReferenceQuality" or "h3GenerateAudio"
                or "h3ModelProfile" or "h3TurboEnabled" or "h3TurboLowVram" or "h3RefImageSize" or "h3VedaVideoVae"
                or "h3VedaCheckpoint" or "h3VedaPredictor" or "h3VedaScheduler" or "h3VedaVerbose" or "h3VedaSampler" or "h3VedaDenoise";
        }
        // Types with no branch, such as script, character or image, own no Data fields.
        return false;
    }
}
