/*
 * Describes which outputs each node type produces and which inputs it accepts, and carries the
 * result of compiling a canvas into ordered steps. NodeCapabilityRegistry holds a fixed,
 * case-sensitive table, built once from the Passive, Port and Set helpers and read through TryGet,
 * Get or All. Passive types take no inputs and are read-only, while imageGen and videoGen declare
 * typed input ports and consume credits. A dry run places each step in a wave and lists the node
 * ids it depends on.
 */
namespace Dranonia.Core;

public sealed record CompiledWorkflowStep(
    Guid NodeId,
    int ExpectedVersion,
    string NodeType,
    string Title,
    int Wave,
    IReadOnlyList<Guid> Dependencies,
    NodeAutomationRisk Risk,
    bool RequiresApproval);

public sealed record CompiledWorkflowDryRun(
    Guid CanvasId,
    bool IsValid,
    IReadOnlyList<CompiledWorkflowStep> Steps,
    IReadOnlyList<WorkflowCompileIssue> Issues)
{
    /// <summary>
    /// Waves count from zero, so the count is the highest wave plus one: steps in waves 0, 0, 1 and
    /// 2 give 3. With no steps the result is 0, because Max would throw on an empty list.
    /// </summary>
    public int WaveCount => Steps.Count == 0 ? 0 : Steps.Max(step => step.Wave) + 1;
}

public static class NodeCapabilityRegistry
{
    /// <summary>
    /// Each source set lists the node types whose output may feed a port. Character, scene and prop
    /// are in both the text and image sets because they output both.
    /// </summary>
    private static readonly IReadOnlySet<string> TextSources = Set("script", "prompt", "storyboard", "character", "scene", "prop", "assetDesign");
    private static readonly IReadOnlySet<string> ImageSources = Set("image", "imageGen", "dreaminaHd", "qwenMultiAngle", "grid", "panorama", "character", "scene", "prop");
    private static readonly IReadOnlySet<string> VideoSources = Set("video", "videoGen", "videoEdit");
    private static readonly IReadOnlySet<string> AudioSources = Set("audio");
    /// <summary>
    /// Keys use ordinal comparison, so lookups are case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, NodeCapabilityContract> Contracts =
        new Dictionary<string, NodeCapabilityContract>(StringComparer.Ordinal)
        {
            ["script"] = Passive("script", "text"),
            ["prompt"] = Passive("prompt", "text"),
            ["storyboard"] = Passive("storyboard", "text", "storyboard"),
            ["character"] = Passive("character", "text", "image"),
            ["scene"] = Passive("scene", "text", "image"),
            ["prop"] = Passive("prop", "text", "image"),
            ["assetDesign"] = Passive("assetDesign", "text", "image"),
            ["image"] = Passive("image", "image"),
            ["video"] = Passive("video", "video"),
            ["audio"] = Passive("audio", "audio"),
            ["imageGen"] = new NodeCapabilityContract(
                "imageGen",
                1,
                true,
                NodeAutomationRisk.CreditConsuming,
                [
                    Port("prompt", TextSources, "", "prompt", "content", "script", "storyboard"),
                    Port("reference-image", ImageSources, "", "reference", "image", "style", "character", "scene", "prop", "background")
                ],
                Set("image")),
            ["videoGen"] = new NodeCapabilityContract(
                "videoGen",
                1,
                true,
                NodeAutomationRisk.CreditConsuming,
                [
                    Port("prompt", TextSources, "", "prompt", "content", "script", "storyboard"),
                    Port("reference-image", ImageSources, "", "reference", "image", "style", "character", "scene", "prop", "background", "firstFrame", "lastFrame"),
                    Port("reference-video", VideoSources, "", "reference", "video", "camera"),
                    Port("reference-audio", AudioSources, "", "audio", "voice")
                ],
                Set("video"))
        };

    public static bool TryGet(string nodeType, out NodeCapabilityContract contract) =>
        Contracts.TryGetValue(nodeType, out contract!);

    /// <summary>
    /// For an unknown type this returns null despite the non-nullable return type, so use TryGet
    /// when the type may not be registered.
    /// </summary>
    public static NodeCapabilityContract Get(string nodeType) =>
        Contracts.GetValueOrDefault(nodeType)!;

    /// <summary>
    /// Copies the values into a new array on each access.
    /// </summary>
    public static IReadOnlyCollection<NodeCapabilityContract> All => Contracts.Values.ToArray();

    private static NodeCapabilityContract Passive(string type, params string[] outputs) =>
        new(type, 1, false, NodeAutomationRisk.ReadOnly, Array.Empty<NodeInputPortContract>(), Set(outputs));

    /// <summary>
    /// Every port gets the same last two values, 0 and int.MaxValue. Only the name, the accepted
    /// source types and the roles differ between ports.
    /// </summary>
    private static NodeInputPortContract Port(string name, IReadOnlySet<string> types, params string[] roles) =>
        new(name, types, Set(roles), 0, int.MaxValue);

    /// <summary>
    /// Duplicate values collapse into one entry, and membership checks are case-sensitive.
    /// </summary>
    private static IReadOnlySet<string> Set(params string[] values) =>
        new HashSet<string>(values, StringComparer.Ordinal);
}
