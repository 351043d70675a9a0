/*
 * Tests AgentExecutionPlanContract, which extracts a JSON plan from a model reply, deserialises it
 * and validates it into a list of coded issues. Step builds one step's JSON with valid defaults.
 * Codes wraps the steps in a version 1 plan with a goal plus any extra top-level properties, and
 * returns the distinct issue codes sorted. An empty array therefore means the plan is valid.
 */
namespace Dranonia.Tests;

public sealed class PlanContractTests
{
    /// <summary>
    /// dependsOn and missing are inserted raw between the array brackets, so callers pass JSON
    /// strings that are already quoted.
    /// </summary>
    private static string Step(string id, string tool = "canvas.inspect", string risk = "readOnly", string dependsOn = "", string arguments = "{}", string missing = "")
        => $$"""{"id":"{{id}}","tool":"{{tool}}","risk":"{{risk}}","arguments":{{arguments}},"dependsOn":[{{dependsOn}}],"missingInputs":[{{missing}}]}""";

    private static string[] Codes(string steps, string extra = "\"status\":\"ready\"")
    {
        var parsed = AgentExecutionPlanContract.ParseAndValidate($$"""{"version":1,"goal":"目标",{{extra}},"steps":[{{steps}}]}""");
        return parsed.Validation.Issues.Select(issue => issue.Code).Distinct().Order().ToArray();
    }

    [Fact]
    public void FencedReplyWithProseIsParsedAndValidated()
    {
        // Leading prose and a ```json fence are both tolerated. RawJson holds only the object,
        // starting at its opening brace.
        var parsed = AgentExecutionPlanContract.ParseAndValidate("好的：\n```json\n{\"version\":1,\"goal\":\"读取画布\",\"status\":\"ready\",\"steps\":[" + Step("s1") + "]}\n```");

        Assert.True(parsed.Validation.IsValid);
        Assert.Equal("canvas.inspect", parsed.Plan!.Steps.Single().Tool);
        Assert.StartsWith("{", parsed.RawJson);
    }

    [Theory]
    [InlineData("没有计划", "plan_json_missing")]
    [InlineData("{\"version\":1,\"steps\":[}", "plan_json_invalid")]
    public void UnreadableRepliesGiveOneIssue(string reply, string code)
    {
        var parsed = AgentExecutionPlanContract.ParseAndValidate(reply);

        Assert.Null(parsed.Plan);
        Assert.Equal(code, Assert.Single(parsed.Validation.Issues).Code);
    }

    [Fact]
    public void DependenciesMustExistAndFormNoCycle()
    {
        // a and b depend on each other, while c only depends on a and is not reported as part of
        // the cycle. A self-dependency yields both self_dependency and dependency_cycle. In the
        // valid case, a depends on b even though b is listed later, so listing order does not
        // matter.
        Assert.Equal(["dependency_cycle"], Codes(Step("a", dependsOn: "\"b\"") + "," + Step("b", dependsOn: "\"a\"") + "," + Step("c", dependsOn: "\"a\"")));
        Assert.Equal(["dependency_cycle", "self_dependency"], Codes(Step("a", dependsOn: "\"a\"")));
        Assert.Equal(["dependency_missing"], Codes(Step("a", dependsOn: "\"z\"")));
        Assert.Empty(Codes(Step("a", dependsOn: "\"b\"") + "," + Step("b")));
        var cycle = AgentExecutionPlanContract.ParseAndValidate($$"""{"version":1,"goal":"g","steps":[{{Step("a", dependsOn: "\"b\"")}},{{Step("b", dependsOn: "\"a\"")}},{{Step("c", dependsOn: "\"a\"")}}]}""");
        Assert.Equal(["a", "b"], cycle.Validation.Issues.Select(issue => issue.StepId).Order());
    }

    [Theory]
    [InlineData("canvas.execute_workflow", "canvasMutation")]
    [InlineData("canvas.inspect", "creditConsuming")]
    [InlineData("canvas.apply_workflow", "readOnly")]
    public void DeclaredRiskMustEqualTheToolsLevel(string tool, string risk)
        => Assert.Equal(["risk_mismatch"], Codes(Step("a", tool, risk)));

    [Theory]
    [InlineData(1, 10, true)]
    [InlineData(50, 7200, true)]
    [InlineData(0, 600, false)]
    [InlineData(51, 600, false)]
    [InlineData(5, 9, false)]
    [InlineData(5, 7201, false)]
    public void BudgetsStayInsideTheirRanges(int toolCalls, int seconds, bool valid)
        => Assert.Equal(valid, Codes(Step("a"), $"\"status\":\"ready\",\"maxToolCalls\":{toolCalls},\"maxDurationSeconds\":{seconds}").Length == 0);

    [Fact]
    public void StatusRulesForInputsAndSteps()
    {
        // needsInput requires missing inputs either at plan level or on a step. A plan-level entry
        // may carry options in the "label||a|b" form that ChoiceInput produces. Duplicate or blank
        // step inputs are invalid, a completed plan must have no steps, and requiresApproval needs
        // at least one step.
        Assert.Equal(["missing_inputs_empty"], Codes("", "\"status\":\"needsInput\""));
        Assert.Empty(Codes("", "\"status\":\"needsInput\",\"missingInputs\":[\"比例||16:9|9:16\"]"));
        Assert.Empty(Codes(Step("a", missing: "\"时长\""), "\"status\":\"needsInput\""));
        Assert.Equal(["step_missing_input_duplicate"], Codes(Step("a", missing: "\"时长\",\"时长\"")));
        Assert.Equal(["step_missing_input_invalid"], Codes(Step("a", missing: "\" \"")));
        Assert.Equal(["completed_plan_has_steps"], Codes(Step("a"), "\"status\":\"completed\""));
        Assert.Empty(Codes("", "\"status\":\"completed\""));
        Assert.Equal(["plan_steps_missing"], Codes("", "\"status\":\"requiresApproval\""));
    }

    [Fact]
    public void StepShapeRules()
    {
        // Duplicate ids and a blank id both give step_id_invalid. An unlisted tool reports
        // tool_not_allowed and also risk_mismatch. Arguments must be a JSON object, not an array.
        Assert.Equal(["step_id_invalid"], Codes(Step("a") + "," + Step("a")));
        Assert.Equal(["step_id_invalid"], Codes(Step(" ")));
        Assert.Equal(["risk_mismatch", "tool_not_allowed"], Codes(Step("a", "canvas.delete_all", "canvasMutation")));
        Assert.Equal(["arguments_invalid"], Codes(Step("a", arguments: "[]")));
        // Validate also checks a plan built in code. Version 2 and a missing goal are both
        // reported, and a completed plan with no steps adds no further code.
        Assert.Equal(["plan_goal_missing", "plan_version_unsupported"], AgentExecutionPlanContract.Validate(new AgentExecutionPlan { Version = 2, Status = AgentPlanStatus.Completed })
            .Issues.Select(issue => issue.Code).Order());
    }

    [Fact]
    public void SchemaInstructionsExampleBudgetsAndVersionValidate()
    {
        // The example budgets in the schema instruction are read back with a regex and must
        // themselves pass validation. The example must also use CurrentVersion.
        var instruction = AgentExecutionPlanContract.BuildSchemaInstruction();
        var budgets = System.Text.RegularExpressions.Regex.Match(instruction, "\"maxToolCalls\":(\\d+),\"maxDurationSeconds\":(\\d+)");

        Assert.Contains($"\"version\":{AgentExecutionPlanContract.CurrentVersion}", instruction);
        Assert.Empty(Codes(Step("a"), $"\"status\":\"ready\",\"maxToolCalls\":{budgets.Groups[1].Value},\"maxDurationSeconds\":{budgets.Groups[2].Value}"));
    }
}
