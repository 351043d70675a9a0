/*
 * Tests for CachedCreativeLibrarySkillResolver, which reads a JSON library file, finds a skill
 * item by id and builds an AgentSkillDocument from it, optionally consulting a second resolver as
 * a fallback. Each test writes the library JSON to a TempFile and resolves against its path. The
 * tests cover front matter parsing, precedence between cached and built-in items, defaults for
 * plain items, and fallback when the cache is broken, mismatched or missing.
 */
namespace Dranonia.Tests;

public sealed class SkillResolverTests
{
    [Fact]
    public async Task CachedSkillMarkdownIsParsedWithItsFrontMatter()
    {
        // The markdown holds front matter between two "---" lines. allowedTools and phases are
        // comma-separated lists, and the text after the closing "---" becomes Instructions.
        using var cache = new TempFile("""
            {"library":{"items":[{"contentKind":"skill","skillId":"film","defaultRoute":"codex",
              "skillMarkdown":"---\nid: film\nname: 短片助手\nversion: 2\nallowedTools: canvas.inspect, canvas.apply_workflow\nphases: 剧本, 分镜\n---\n先写剧本，再拆分镜。"}]}}
            """);

        var skill = await new CachedCreativeLibrarySkillResolver(cache.Path).ResolveAsync("film");

        Assert.NotNull(skill);
        Assert.Equal(("film", "短片助手", "2", "先写剧本，再拆分镜。"), (skill.Id, skill.Name, skill.Version, skill.Instructions));
        Assert.Equal(["canvas.inspect", "canvas.apply_workflow"], skill.ToolAllowList);
        Assert.Equal(["剧本", "分镜"], skill.PhaseList);
        // SourcePath is the cache file path with "#skillMarkdown" appended, naming the JSON field
        // the skill was read from.
        Assert.Equal(cache.Path + "#skillMarkdown", skill.SourcePath);
        // defaultRoute is not in the front matter, so it is taken from the item's JSON field.
        Assert.Equal("codex", skill.DefaultRoute);
    }

    /// <summary>
    /// A JSON fragment spliced into built-in items. Its single stage id "script" is checked after
    /// the cached skill is merged.
    /// </summary>
    private const string Workflow = "\"skillWorkflow\":{\"skillId\":\"film\",\"stages\":[{\"id\":\"script\",\"kind\":\"artifact\"}]}";

    /// <summary>
    /// Wraps each item list in library.items, then resolves with the cached file first and the
    /// built-in file as the fallback resolver.
    /// </summary>
    private static async Task<AgentSkillDocument?> Resolve(string cached, string builtIn, string id = "film")
    {
        using var cache = new TempFile("{\"library\":{\"items\":[" + cached + "]}}");
        using var fallback = new TempFile("{\"library\":{\"items\":[" + builtIn + "]}}");
        // Awaiting here keeps both temp files alive until resolution finishes. Returning the bare
        // task would delete them while it was still running.
        return await new CachedCreativeLibrarySkillResolver(cache.Path, new CachedCreativeLibrarySkillResolver(fallback.Path)).ResolveAsync(id);
    }

    [Fact]
    public async Task CachedAndBuiltInSkillsFollowTheirPrecedence()
    {
        const string markdown = "{\"contentKind\":\"skill\",\"skillId\":\"film\",\"skillMarkdown\":\"缓存说明\"}";
        const string plain = "{\"contentKind\":\"skill\",\"skillId\":\"film\",\"prompt\":\"缓存提示\"}";
        const string builtIn = "{\"contentKind\":\"skill\",\"skillId\":\"film\",\"prompt\":\"内置提示\"," + Workflow + "}";

        var fromMarkdown = await Resolve(markdown, builtIn);
        // Markdown instructions come from the cache, but the workflow comes from the built-in
        // item.
        Assert.Equal(("缓存说明", "script"), (fromMarkdown!.Instructions, fromMarkdown.Workflow!.StageList.Single().Id));
        // When the built-in item carries a workflow, its prompt replaces a cached plain prompt.
        // The next line shows that without a workflow, the cached prompt is kept.
        Assert.Equal("内置提示", (await Resolve(plain, builtIn))!.Instructions);
        Assert.Equal("缓存提示", (await Resolve(plain, "{\"contentKind\":\"skill\",\"skillId\":\"film\",\"prompt\":\"内置\"}"))!.Instructions);
        // A cached item of contentKind "prompt" is not a skill, so the built-in skill is returned.
        Assert.Equal("内置提示", (await Resolve("{\"contentKind\":\"prompt\",\"id\":\"film\"}", builtIn))!.Instructions);
        // The id "../film" yields null even though both files hold "film".
        Assert.Null(await Resolve(plain, builtIn, "../film"));
    }

    [Fact]
    public async Task PlainLibraryItemGetsSafeDefaults()
    {
        // Input fields: "required" given as the string "true" reads as false, "slider" becomes
        // "text", a field with no key is dropped, and the options string is split, trimmed and
        // de-duplicated. The workflow names another skill and is discarded.
        var skill = await Resolve("""
            {"contentKind":"Skill","id":"film","skillVersion":3,"inputFields":[{"key":"topic","kind":"slider","required":"true"},{"label":"无键"},{"key":"mood","kind":"radio","required":true,"options":"悲,喜, 悲"}],
             "skillWorkflow":{"skillId":"other","stages":[{"id":"script"}]}}
            """, "");

        // With no name field, Name falls back to the id, and Version is "1" despite skillVersion
        // 3.
        Assert.Equal(("film", "1"), (skill!.Name, skill.Version));
        Assert.Contains("canvas.apply_workflow", skill.ToolAllowList);
        Assert.Contains("canvas.inspect", skill.ToolAllowList);
        Assert.Equal([("topic", "text", false), ("mood", "radio", true)], skill.InputDefinitions.Select(input => (input.Key, input.Kind, input.Required)));
        Assert.Equal(["悲", "喜"], skill.InputDefinitions[1].ChoiceOptions);
        Assert.Null(skill.Workflow);
    }

    [Fact]
    public async Task UnreadableOrMismatchedCacheFallsBack()
    {
        // Front matter id "other" does not match "film", and the fallback is empty, so nothing
        // resolves.
        Assert.Null(await Resolve("{\"contentKind\":\"skill\",\"skillId\":\"film\",\"skillMarkdown\":\"---\\nid: other\\n---\\n正文\"}", ""));
        using var broken = new TempFile("{\"library\":");
        using var fallback = new TempFile("{\"library\":{\"items\":[{\"contentKind\":\"skill\",\"skillId\":\"film\",\"prompt\":\"内置\"}]}}");
        // "FILM" finds "film" in the fallback after the truncated cache JSON fails to parse.
        Assert.Equal("内置", (await new CachedCreativeLibrarySkillResolver(broken.Path, new CachedCreativeLibrarySkillResolver(fallback.Path)).ResolveAsync("FILM"))!.Instructions);
        // A nonexistent file gives null rather than an exception.
        Assert.Null(await new CachedCreativeLibrarySkillResolver(broken.Path + ".missing").ResolveAsync("film"));
    }
}
