/*
 * Turns a model reply into an AgentExecutionPlan and checks it, returning the plan (or null), a
 * validation result with coded issues, and the extracted JSON text. ParseAndValidate first cuts
 * the JSON object out of the reply with ExtractJson. It then deserializes it with the shared
 * options and passes the plan to Validate, which runs every check and collects all failures rather
 * than stopping at the first. Validate covers top-level budgets and status consistency, then
 * per-step ids, tools, arguments and risk via AllowedTools and RequiredRisk, then dependency
 * references and cycles via FindCycleSteps. BuildSchemaInstruction supplies the prompt text
 * describing the JSON shape and tool arguments the parser expects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dranonia.Core;

/// <summary>Parses and validates a single model-produced Canvas execution plan.</summary>
public static class AgentExecutionPlanContract
{
    /// <summary>
    /// Validate rejects any plan whose version differs from this value.
    /// </summary>
    public const int CurrentVersion = 1;
    public const int MaximumSteps = 50;
    public const int MaximumToolCalls = 50;
    /// <summary>
    /// Upper bound of the duration budget in seconds; the lower bound of 10 is written directly in
    /// Validate.
    /// </summary>
    public const int MaximumDurationSeconds = 7200;
    /// <summary>Tools a plan may name. Unknown tool names fail validation.</summary>
    public static readonly IReadOnlySet<string> AllowedTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "canvas.inspect",
        "canvas.compile_workflow",
        "canvas.validate_workflow",
        "canvas.apply_workflow",
        "canvas.execute_workflow",
        "canvas.get_workflow_status",
        "canvas.cancel_pending_steps",
        "canvas.retry_failed_step",
        "canvas.create_node",
        "canvas.update_node",
        "canvas.connect_nodes",
        "canvas.attach_asset",
        "canvas.get_execution_status",
        "canvas.patch_workflow",
        "canvas.preview_recipe",
    };

    /// <summary>
    /// Built once and shared by every ParseAndValidate call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public static AgentPlanParseResult ParseAndValidate(string? text)
    {
        // An empty result covers null or blank input and text with no usable brace pair; it is
        // reported as plan_json_missing with an empty JSON string.
        var json = ExtractJson(text);
        if (json.Length == 0)
        {
            return new(null, new(false,
                [new("plan_json_missing", "模型回复中没有执行计划 JSON。", null)]), string.Empty);
        }
        // Only JsonException becomes an issue, and the extracted text is still returned so the
        // caller can see what failed to parse.
        try
        {
            var plan = JsonSerializer.Deserialize<AgentExecutionPlan>(json, JsonOptions);
            if (plan is null) return new(null, new(false, [new("plan_empty", "执行计划为空。", null)]), json);
            return new(plan, Validate(plan), json);
        }
        catch (JsonException exception)
        {
            return new(null, new(false,
                [new("plan_json_invalid", "执行计划 JSON 无法解析：" + exception.Message, null)]), json);
        }
    }

    public static AgentPlanValidationResult Validate(AgentExecutionPlan plan)
    {
        // Every check below appends to this list, so one plan can report many issues and is valid
        // only when the list stays empty.
        var issues = new List<AgentPlanValidationIssue>();
        if (plan.Version != CurrentVersion) issues.Add(new("plan_version_unsupported", $"仅支持执行计划版本 {CurrentVersion}。"));
        if (string.IsNullOrWhiteSpace(plan.Goal)) issues.Add(new("plan_goal_missing", "执行计划缺少目标。"));
        if (plan.Steps.Count > MaximumSteps) issues.Add(new("plan_too_large", $"执行计划最多包含 {MaximumSteps} 个步骤。"));
        // Range check with pattern syntax: 0 or 51 fails, while 24 passes.
        if (plan.MaxToolCalls is < 1 or > MaximumToolCalls)
        {
            issues.Add(new("tool_budget_invalid", $"工具调用上限必须在 1 到 {MaximumToolCalls} 之间。"));
        }
        if (plan.MaxDurationSeconds is < 10 or > MaximumDurationSeconds)
        {
            issues.Add(new("duration_budget_invalid", $"执行时限必须在 10 到 {MaximumDurationSeconds} 秒之间。"));
        }
        // A needsInput plan passes only if the plan itself or at least one step lists a missing
        // input.
        if (plan.Status == AgentPlanStatus.NeedsInput
            && plan.MissingInputs.Count == 0
            && plan.Steps.All(step => step.MissingInputs.Count == 0))
            issues.Add(new("missing_inputs_empty", "needs_input 状态必须列出缺失信息。"));
        if (plan.Status == AgentPlanStatus.Completed && plan.Steps.Count > 0)
            issues.Add(new("completed_plan_has_steps", "已完成计划不能同时包含待执行步骤。"));
        // Zero steps are accepted only for needsInput and completed; for example, a ready plan
        // with no steps fails here.
        if (plan.Status != AgentPlanStatus.NeedsInput && plan.Steps.Count == 0 && plan.Status != AgentPlanStatus.Completed)
            issues.Add(new("plan_steps_missing", "可执行计划至少需要一个步骤。"));
        // Holds the first occurrence of each non-blank id. Blank ids are never added because of
        // short-circuiting. Each repeat after the first raises its own step_id_invalid issue.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var step in plan.Steps)
        {
            if (string.IsNullOrWhiteSpace(step.Id) || !ids.Add(step.Id)) issues.Add(new("step_id_invalid", "步骤 ID 不能为空且不能重复。", step.Id));
            if (!AllowedTools.Contains(step.Tool)) issues.Add(new("tool_not_allowed", "工具 " + step.Tool + " 不在白名单中。", step.Id));
            if (step.Arguments.ValueKind != JsonValueKind.Object) issues.Add(new("arguments_invalid", "工具参数必须是 JSON 对象。", step.Id));
            // The step's risk cannot be chosen freely: it must equal the level derived from the
            // tool name, so execute_workflow labelled readOnly fails.
            var requiredRisk = RequiredRisk(step.Tool);
            if (step.Risk != requiredRisk) issues.Add(new("risk_mismatch", $"工具 {step.Tool} 的风险级别必须是 {requiredRisk}。", step.Id));
            if (step.MissingInputs.Any(string.IsNullOrWhiteSpace)) issues.Add(new("step_missing_input_invalid", "步骤缺失信息不能包含空项。", step.Id));
            // Duplicates are compared ignoring case. For example, ["Ratio","ratio","Model"] has
            // three entries but two distinct ones, so it is flagged.
            if (step.MissingInputs.Count != step.MissingInputs.Distinct(StringComparer.OrdinalIgnoreCase).Count())
                issues.Add(new("step_missing_input_duplicate", "步骤缺失信息不能重复。", step.Id));
        }
        // This runs as a second pass so that references to steps declared later already resolve
        // against the full id set.
        foreach (var step in plan.Steps)
        {
            foreach (var dependency in step.DependsOn)
            {
                if (!ids.Contains(dependency)) issues.Add(new("dependency_missing", "依赖步骤 " + dependency + " 不存在。", step.Id));
            }
            // A self-dependency is also found by FindCycleSteps, so such a step gets both
            // self_dependency and dependency_cycle.
            if (step.DependsOn.Contains(step.Id, StringComparer.Ordinal)) issues.Add(new("self_dependency", "步骤不能依赖自身。", step.Id));
        }
        // Each step on any cycle gets its own dependency_cycle issue.
        foreach (var id in FindCycleSteps(plan.Steps))
            issues.Add(new("dependency_cycle", "步骤位于循环依赖中。", id));
        return new(issues.Count == 0, issues);
    }

    /// <summary>
    /// The sample values maxToolCalls 24 and maxDurationSeconds 1800 fall inside the ranges
    /// Validate accepts. The status and risk names are the camel-case forms the enum converter
    /// reads.
    /// </summary>
    public static string BuildSchemaInstruction() =>
        "只返回一个 JSON 对象，不要 Markdown，不要解释。结构：\n"
        + "{\"version\":1,\"goal\":\"目标\",\"nextAction\":\"当前阶段结束后用户下一步该做什么\",\"status\":\"ready|needsInput|requiresApproval|completed\",\"missingInputs\":[],\n"
        + "\"steps\":[{\"id\":\"step-1\",\"tool\":\"白名单工具\",\"arguments\":{},\"dependsOn\":[],\"risk\":\"readOnly|canvasMutation|creditConsuming\",\"expectedOutput\":\"预期产物\",\"missingInputs\":[]}],\n"
        + "\"maxToolCalls\":24,\"maxDurationSeconds\":1800}\n"
        + "等待用户输入、选择或采用确认时必须返回 status=needsInput，missingInputs 明确列出本次问题（选择题使用 标签||选项1|选项2），nextAction 写自然提问；不得返回 completed 再用文字要求确认。completed 只表示用户目标已经完成。用户确认创作方案不等于授权消耗额度。\n"
        + "canvas.inspect 是按需查询工具，参数 {\"mode\":\"summary|neighborhood|overview|findNodes|nodes|connections|capabilities\",\"query\":\"标题或GUID可选\",\"type\":\"类型可选\",\"nodeIds\":[\"GUID\"],\"nodeId\":\"GUID可选\",\"offset\":0,\"limit\":30,\"revision\":\"上一页返回的版本可选\",\"includeContent\":false,\"contentOffset\":0}。nodes 最多20个 ID，limit 最多100。读取结果可能分段，hasMore/contentHasMore 为 true 时继续查询。初始画布上下文只是预览。查询结果返回后再决定修改，不得在同一计划猜测尚未查询到的目标。\n"
        + "工具执行成功不等于媒体生成完成：execute_workflow 只表示提交或排队；必须通过 get_execution_status/get_workflow_status 核对实际状态和 HasResult，尚未完成时如实报告已提交与当前进度，禁止声称已有成品。\n"
        + "真实图片/视频生成只能使用 canvas.execute_workflow，风险必须为 creditConsuming；它必须依赖 canvas.validate_workflow。\n"
        + "画布工具参数约定：canvas.create_node={\"type\":\"prompt|storyboard|imageGen|videoGen\", \"title\":\"标题\", \"x\":数字可选, \"y\":数字可选}；\n"
        + "canvas.update_node={\"nodeId\":\"GUID\", \"expectedVersion\":整数, \"fields\":{\"允许字段\":\"值\"}}；\n"
        + "优先用 summary 读取全画布概况，用 neighborhood 读取选中或明确指定节点及一跳上下游；完整正文只在需要时通过 nodes 分段读取。summary/neighborhood 返回的 Revision 可用于局部修改。\n"
        + "canvas.patch_workflow={\"baseRevision\":\"刚读取的画布Revision\",\"updates\":[{\"nodeId\":\"GUID\",\"expectedVersion\":整数,\"fields\":{\"允许字段\":\"字符串值\"}}]}；只修改用户明确要求的现有节点，最多20个；不要重建整张工作流，保持节点ID与已有素材。\n"
        + "canvas.preview_recipe={\"nodeId\":\"GUID\"}；执行配方必须通过 data.recipeId、data.recipeVersion、data.recipeTaskBrief 明确声明。recipeTaskBrief 写任务简述与需要使用的上游结果，不提前虚构尚未生成的剧本或素材；已有用户固定提示词时保留原文，不擅自改为配方模式。\n"
        + "canvas.connect_nodes={\"fromNodeId\":\"GUID\", \"toNodeId\":\"GUID\", \"role\":\"可选端口角色\"}；\n"
        + "canvas.attach_asset={\"targetNodeId\":\"GUID\", \"kind\":\"image|video|audio\", \"source\":\"用户已授权路径\", \"displayName\":\"名称\", \"role\":\"可选角色\"}；\n"
        + "canvas.apply_workflow={\"nodes\":[{\"ref\":\"局部唯一名\", \"type\":\"节点类型\", \"title\":\"标题\", \"x\":数字, \"y\":数字, \"fields\":{\"imagePrompt或videoPrompt等\":\"值\"}}],\n"
        + "\"connections\":[{\"from\":\"节点ref或现有GUID\", \"to\":\"节点ref或现有GUID\", \"role\":\"可选端口角色\"}]}；批量创建和连接优先使用此工具，本地会先完整校验再原子应用。\n"
        + "canvas.validate_workflow 与 canvas.execute_workflow 均可传 {\"nodeIds\":[\"GUID\"]} 限定校验和执行范围；用户只要求生成某个节点时必须限定范围，不得顺带提交画布中的其他节点。canvas.get_execution_status={\"nodeId\":\"GUID\"}；canvas.cancel_pending_steps={\"nodeIds\":[\"GUID\"]}，nodeIds 可省略以取消当前画布所有 Agent 工作流中尚未提交的步骤，绝不能停止已排队或运行任务；\n"
        + "canvas.retry_failed_step={\"nodeId\":\"GUID\"}，只允许失败、可恢复或已取消的生成节点，并且必须由用户再次确认额度。不得编造未知节点 GUID；需要新节点结果才能继续时，先规划创建步骤，等待工具结果后再继续规划。\n"
        + "用户说“生图”“文生图”“图片生成”时均表示 imageGen；“生视频”“视频生成”均表示 videoGen。"
        + "新建节点同时给出了提示词、比例或模型时，必须优先使用一次 canvas.apply_workflow，把 imagePrompt/videoPrompt、input 和 data.imageRatio/data.seedanceRatio 等字段随节点原子写入，不能先创建空节点再猜测新节点 GUID。所有 fields 的值必须是字符串。\n"
        + "视频时长必须写入 data.seedanceDuration（纯数字字符串，例如 \"15\"），不能使用 data.duration 或 \"15s\"。用户明确指定模型时必须原样保留其意图，允许修正常见大小写、空格、连字符和唯一拼写错误，但绝不能静默换成默认模型。用户明确要求“即梦视频”时，videoGen 必须写入 data.videoTemplate=\"jimeng\"、data.videoProvider=\"dreamina-cli\"；同时明确指定 Seedance 型号时，data.jimengModelVersion 与 data.seedanceModel 必须写该型号的规范 key；仅在用户没有指定任何型号时才默认 seedance2.5。只有文字提示词时使用 data.jimengMode=\"text2video\"。\n"
        + "模型名称或参数存在多个合理解释时使用 needsInput，不要擅自替换；可点击候选项使用 missingInputs 字符串格式“问题||选项一|选项二|选项三”。明确且唯一的匹配不得追问。\n"
        + "除非用户明确要求“立即生成、执行、运行或提交”，只创建和配置节点，不得规划 canvas.execute_workflow；“先不要生成、不用生成、不要执行”必须视为明确禁止付费执行。\n"
        + "只有特定步骤缺少信息时，把问题写入该步骤的 missingInputs；不依赖该信息的其他步骤仍应保留并可执行。整个任务都无法开始时才使用 status=needsInput 和顶层 missingInputs。不得编造参数。\n"
        + "nextAction 必须直接写用户下一步要做的事情，使用简短自然中文；需要用户同意时明确写“如同意，请回复继续”。不得写 Agent 已完成/已停止计划、步骤数量、工具名称、内部状态、节点 GUID 或诊断信息。";

    /// <summary>
    /// Any name not listed, including unknown tools, maps to ReadOnly. Unknown names still fail the
    /// AllowedTools check on their own.
    /// </summary>
    private static NodeAutomationRisk RequiredRisk(string tool) => tool switch
    {
        "canvas.execute_workflow" or "canvas.retry_failed_step" => NodeAutomationRisk.CreditConsuming,
        "canvas.apply_workflow" or "canvas.patch_workflow" or "canvas.create_node" or "canvas.update_node"
            or "canvas.connect_nodes" or "canvas.attach_asset" or "canvas.cancel_pending_steps" => NodeAutomationRisk.CanvasMutation,
        _ => NodeAutomationRisk.ReadOnly,
    };

    /// <summary>
    /// Depth-first search with three states: absent means unvisited, 1 means on the current path,
    /// and 2 means finished. Reaching a dependency in state 1 is a back edge, so every id on the
    /// stack from that dependency to the top lies on a cycle.
    /// </summary>
    private static IReadOnlySet<string> FindCycleSteps(IReadOnlyList<AgentPlanStep> steps)
    {
        // Blank ids are dropped and duplicate ids keep only their first step, matching the id set
        // built in Validate.
        var map = steps.Where(static step => !string.IsNullOrWhiteSpace(step.Id)).GroupBy(static step => step.Id, StringComparer.Ordinal)
            .ToDictionary(static group => group.Key, static group => group.First(), StringComparer.Ordinal);
        var result = new HashSet<string>(StringComparer.Ordinal);
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        var stack = new List<string>();
        void Visit(string id)
        {
            state[id] = 1; stack.Add(id);
            // Dependencies that name no known step are skipped here; Validate reports them
            // separately as dependency_missing.
            foreach (var dependency in map[id].DependsOn.Where(map.ContainsKey))
            {
                if (!state.TryGetValue(dependency, out var dependencyState)) Visit(dependency);
                else if (dependencyState == 1)
                {
                    var start = stack.LastIndexOf(dependency);
                    // Example: for a→b→c→a, the stack is [a,b,c] when c meets a in state 1, so a,
                    // b and c are all added.
                    for (var i = Math.Max(0, start); i < stack.Count; i++) result.Add(stack[i]);
                }
            }
            // Popping and marking the step finished lets later visits through other paths skip it
            // without treating it as a cycle.
            stack.RemoveAt(stack.Count - 1); state[id] = 2;
        }
        foreach (var id in map.Keys) if (!state.ContainsKey(id)) Visit(id);
        return result;
    }

    /// <summary>
    /// Example: "```json\n{...}\n```" drops the opening fence line and the closing fence. The span
    /// from the first '{' to the last '}' is then kept, which also discards prose around the
    /// object.
    /// </summary>
    private static string ExtractJson(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var value = text.Trim();
        if (value.StartsWith("```", StringComparison.Ordinal))
        {
            var start = value.IndexOf('\n'); var end = value.LastIndexOf("```", StringComparison.Ordinal);
            if (start >= 0 && end > start) value = value[(start + 1)..end].Trim();
        }
        var begin = value.IndexOf('{'); var finish = value.LastIndexOf('}');
        // Returns empty when there is no '{' or when the last '}' comes before the first '{'.
        return begin < 0 || finish < begin ? string.Empty : value[begin..(finish + 1)];
    }

    /// <summary>
    /// Property names match case-insensitively. Enums are read from camel-case strings, and the
    /// converter's second argument also allows integer values.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };
}
