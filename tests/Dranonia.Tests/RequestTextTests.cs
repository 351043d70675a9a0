/*
 * Tests the request text helpers. These normalise an AgentRequestEnvelope and render it into the
 * legacy prompt layout, which NormalizeUserCommand can reverse. They also parse choice text, clean
 * conversation history, pull reply text out of provider JSON, classify skill and continuation
 * replies, and fill skill inputs.
 */
using System.Text.Json;

namespace Dranonia.Tests;

public sealed class RequestTextTests
{
    [Fact]
    public void RequestIsNormalisedRenderedAndUnwrapped()
    {
        // Normalising trims the text and lowercases the input mode. It drops the attachment with a
        // blank source and the one that repeats a.png in different case. Skills with the same id
        // in any case collapse to the first, and blank ids are removed.
        var request = new AgentRequestEnvelope
        {
            Text = "  做一个海报 ",
            InputMode = " Video ",
            Attachments = [new("1", "image", " a.png", ""), new("2", "image", "A.PNG", "另一张"), new("3", "file", " ", "")],
            Skills = [new("poster ", "海报", Inputs: new Dictionary<string, string> { ["size"] = "A4" }), new("POSTER", "重复"), new(" ", "空")]
        };

        var normalized = request.Normalize();
        var rendered = AgentLegacyPromptRenderer.Render(request);

        Assert.Equal(("做一个海报", "video", request.RequestId), (normalized.Text, normalized.InputMode, normalized.RequestId));
        Assert.Equal(("a.png", "a.png"), (Assert.Single(normalized.Attachments).Source, normalized.Attachments[0].DisplayName));
        Assert.Equal("poster", Assert.Single(normalized.Skills).Id);
        // The rendered prompt lists the selected skills with their inputs, then the user's text,
        // then the attachments, as sections separated by blank lines.
        Assert.Equal("已选择的 Skill：\n- 海报（poster）；输入：size=A4\n\n用户补充要求：\n做一个海报\n\n已选择的本地素材：\n- [image] a.png", rendered);
        // Given the request, NormalizeUserCommand returns a full rendering unchanged. For a
        // text-only request it unwraps the rendering back to the bare text.
        Assert.Equal(rendered, AgentPromptNormalizer.NormalizeUserCommand(rendered, request));
        var textOnly = new AgentRequestEnvelope { Text = "只要文字" };
        Assert.Equal("只要文字", AgentPromptNormalizer.NormalizeUserCommand(AgentLegacyPromptRenderer.Render(textOnly), textOnly));
    }

    [Theory]
    [InlineData("用户补充要求：\n换成夜景", "换成夜景")]
    [InlineData("用户补充要求：换成夜景\n\n已选择的本地素材：\n- [image] a.png", "用户补充要求：换成夜景\n\n已选择的本地素材：\n- [image] a.png")]
    [InlineData("   ", "")]
    public void LegacyPrefixIsStrippedOnlyFromASingleSection(string raw, string expected)
        => Assert.Equal(expected, AgentPromptNormalizer.NormalizeUserCommand(raw));

    [Theory]
    [InlineData("风格：写实|卡通", "风格", "写实,卡通", "写实,卡通")]
    [InlineData("模型||快速@@fast|高清@@“hd”|快速@@again|@@", "模型", "快速,高清,@@", "fast,hd,@@")]
    [InlineData("只有一句话", "只有一句话", "", "")]
    [InlineData("a|b|c|d|e|f|g|h|i|j", "a", "b,c,d,e,f,g,h,i", "b,c,d,e,f,g,h,i")]
    public void ChoiceTextIsSplitIntoLabelOptionsAndValues(string text, string label, string options, string values)
    {
        var choice = AgentInputChoice.Parse(text);

        Assert.Equal(label, choice.Label);
        Assert.Equal(options, string.Join(",", choice.Options));
        Assert.Equal(values, string.Join(",", choice.OptionValues));
    }

    [Fact]
    public void ConversationIsCleanedAndTrimmedFromTheOldEnd()
    {
        // Tool turns, empty texts and a repeated assistant reply (equal after trimming) are
        // dropped, and the padded " User " role becomes user.
        var turns = new[]
        {
            new AgentChatTurn("tool", "忽略"), new AgentChatTurn(" User ", "早先的问题"), new AgentChatTurn("assistant", "回答"),
            new AgentChatTurn("assistant", " 回答 "), new AgentChatTurn("user", ""), new AgentChatTurn("user", new string('长', 30))
        };

        Assert.Equal(["user:早先的问题", "assistant:回答", "user:" + new string('长', 30)], AgentConversationContextReducer.Reduce(turns).Select(turn => turn.Role + ":" + turn.Text));
        // A turn limit of 2 keeps the newest two, a 20-character budget leaves one turn, and a
        // limit of 0 throws.
        Assert.Equal(["assistant:回答", "user:" + new string('长', 30)], AgentConversationContextReducer.Reduce(turns, 2).Select(turn => turn.Role + ":" + turn.Text));
        Assert.Single(AgentConversationContextReducer.Reduce(turns, maximumCharacters: 20));
        Assert.Throws<ArgumentOutOfRangeException>(() => AgentConversationContextReducer.Reduce(turns, 0));
    }

    [Theory]
    [InlineData("""{"output_text":"直接","choices":[{"message":{"content":"不读"}}]}""", "直接")]
    [InlineData("""{"choices":[{"message":{"content":[{"type":"text","text":"一"},{"type":"image","text":"图"},{"text":"二"}]}}]}""", "一\n二")]
    [InlineData("""{"output":[{"type":"message","role":"user","content":"用户"},{"type":"message","content":[{"type":"output_text","text":"助手"}]},{"type":"reasoning","content":"想"}]}""", "助手")]
    [InlineData("\"纯文本\"", "纯文本")]
    [InlineData("[1]", "")]
    public void ProviderReplyTextIsExtracted(string json, string expected)
        => Assert.Equal(expected, AgentProviderResponseText.Extract(JsonSerializer.Deserialize<JsonElement>(json)));

    [Theory]
    [InlineData("把 剧本 写到画布", true, false)]
    [InlineData("修改角色设定", true, false)]
    [InlineData("介绍一下这个技能能做什么", false, true)]
    [InlineData("你好！", false, true)]
    [InlineData("你好呀", false, false)]
    [InlineData("使用 Skill：短片", false, true)]
    public void SkillTurnsAreClassified(string text, bool mutation, bool conversation)
        => Assert.Equal((mutation, conversation), (AgentSkillTurnClassifier.RequestsCanvasMutation(text), AgentSkillTurnClassifier.IsConversationOnly(text)));

    [Theory]
    [InlineData("好的。", true, false, false)]
    [InlineData("按这个继续吧", true, false, false)]
    [InlineData("好的吗", false, false, false)]
    [InlineData("确认，但是改一下", false, false, false)]
    [InlineData("取消！", false, true, false)]
    [InlineData("取消吧", false, false, false)]
    [InlineData("新任务：写诗", false, false, true)]
    public void ContinuationRepliesAreReadStrictly(string text, bool confirm, bool cancel, bool newTask)
        => Assert.Equal((confirm, cancel, newTask), (AgentTaskContinuationPolicy.IsConfirmation(text), AgentTaskContinuationPolicy.IsCancellation(text), AgentTaskContinuationPolicy.StartsNewTask(text)));

    [Fact]
    public void SkillIntakeFillsDefaultsAndReportsMissingInputs()
    {
        // Three inputs: a required topic with no default, a required style whose default is padded
        // with spaces, and an optional note.
        var skill = new AgentSkillDocument("s", "技能", "", "", "1", "", [
            new("topic", "题材", Required: true), new("style", "风格", Required: true, DefaultValue: " 写实 "), new("note", "备注")]);

        // The padded upper-case key still matches topic, but its blank value leaves the input
        // missing. The style default is trimmed, the unknown extra key is kept, and Inputs is read
        // case-insensitively.
        var result = AgentSkillIntakeService.Evaluate(skill, new Dictionary<string, string> { [" TOPIC "] = "  ", ["extra"] = "x" });

        Assert.False(result.IsComplete);
        Assert.Equal("题材", Assert.Single(result.MissingRequired).Label);
        Assert.Equal(("写实", "x"), (result.Inputs["style"], result.Inputs["EXTRA"]));
        Assert.True(AgentSkillIntakeService.Evaluate(skill, new Dictionary<string, string> { ["Topic"] = "雨夜" }).IsComplete);
    }
}
