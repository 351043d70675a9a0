/*
 * Compiles an image or video generation node's recipe into a prompt with upstream material and a
 * SHA-256 fingerprint, or into a coded failure. It reads `recipeId`, `recipeVersion` and
 * `recipeTaskBrief` from the node data and checks their sizes. It then binds upstream inputs
 * through `NodeInputBindingService.Bind` and appends each binding as a labelled section after the
 * trimmed brief. Content that is too large is rejected, never cut. Every failure goes through
 * `CreateFailure`, which gives an empty prompt, an empty hash and no inputs.
 */
namespace Dranonia.Core;

public static class AgentProductionRecipe
{
    public static AgentRecipeCompilation Compile(CanvasDocument canvas, Guid nodeId)
    {
        var node = canvas.Nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node is null) return CreateFailure("node_missing", "执行配方目标不存在。");
        if (node.Type is not ("imageGen" or "videoGen"))
            return CreateFailure("recipe_node_type", "执行配方当前仅用于图片和视频生成节点。");
        var task = node.Data.GetValueOrDefault("recipeTaskBrief", "");
        var recipeId = node.Data.GetValueOrDefault("recipeId", "");
        var recipeVersion = node.Data.GetValueOrDefault("recipeVersion", "");
        if (string.IsNullOrWhiteSpace(task) || string.IsNullOrWhiteSpace(recipeId) || string.IsNullOrWhiteSpace(recipeVersion))
            return CreateFailure("recipe_definition_required", "执行配方需要明确的 recipeId、recipeVersion 和 recipeTaskBrief。");
        // Limits apply to the untrimmed values, so surrounding whitespace counts toward the 12000,
        // 120 and 64 character caps.
        if (task.Length > 12000 || recipeId.Length > 120 || recipeVersion.Length > 64)
            return CreateFailure("recipe_too_large", "执行配方内容过长，请缩小本节点任务范围；原始内容未被截断。");
        var binding = NodeInputBindingService.Bind(canvas, nodeId, false);
        // All binding issue messages are joined into one failure message, so callers see every
        // problem at once.
        if (!binding.IsValid)
            return CreateFailure("recipe_inputs_unavailable", string.Join("；", binding.Issues.Select(i => i.Message)));
        var builder = new System.Text.StringBuilder(task.Trim());
        foreach (var input in binding.Bindings)
        {
            var source = canvas.Nodes.First(n => n.Id == input.SourceNodeId);
            builder.Append("\n\n上游 ").Append(source.Title).Append(" · ").Append(input.Role).Append(" · v").Append(input.SourceVersion).Append(':');
            // Only text inputs are inlined into the prompt; other kinds are referenced by value
            // kind and source node id.
            if (input.ValueKind == "text") builder.Append('\n').Append(input.Value);
            else builder.Append(" 使用已绑定的").Append(input.ValueKind).Append("素材；来源节点 ").Append(input.SourceNodeId);
        }
        // Checked after the whole prompt is built, so the trimmed brief plus all inlined upstream
        // text must fit in 32000 characters.
        if (builder.Length > 32000)
            return CreateFailure("recipe_context_too_large", "上游实际内容超出本节点上下文范围，请拆分步骤；没有静默截断素材。");
        var payload = System.Text.Json.JsonSerializer.Serialize(new
        {
            canvas.Id, NodeId = nodeId, node.Version, RecipeId = recipeId, RecipeVersion = recipeVersion,
            TaskBrief = task, Inputs = binding.Bindings
        });
        // The hash covers the untrimmed brief, the node version and the full binding values. Any
        // upstream version or value change therefore changes the fingerprint, even though returned
        // non-text values are blanked.
        var hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
        // Returned inputs keep text values but blank every non-text value.
        return new AgentRecipeCompilation(true,"recipe_compiled","已根据任务简述与实际上游产物编译执行配方。",
            builder.ToString(),hash,binding.Bindings.Select(input => input.ValueKind == "text" ? input : input with { Value = "" }).ToArray());
    }
    internal static AgentRecipeCompilation CreateFailure(string code,string message)
        => new(false,code,message,"","",Array.Empty<NodeBoundInput>());
}
