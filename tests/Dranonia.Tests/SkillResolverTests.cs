namespace Dranonia.Tests;

public sealed class SkillResolverTests
{
    [Fact]
    public async Task CachedSkillMarkdownIsParsedWithItsFrontMatter()
    {
        using var cache = new TempFile("""
            {"library":{"items":[{"contentKind":"skill","skillId":"film","defaultRoute":"codex",
              "skillMarkdown":"---\nid: film\nname: 短片助手\nversion: 2\nallowedTools: canvas.inspect, canvas.apply_workflow\nphases: 剧本, 分镜\n---\n先写剧本，再拆分镜。"}]}}
            """);

        var skill = await new CachedCreativeLibrarySkillResolver(cache.Path).ResolveAsync("film");

        Assert.NotNull(skill);
        Assert.Equal(("film", "短片助手", "2", "先写剧本，再拆分镜。"), (skill.Id, skill.Name, skill.Version, skill.Instructions));
        Assert.Equal(["canvas.inspect", "canvas.apply_workflow"], skill.ToolAllowList);
        Assert.Equal(["剧本", "分镜"], skill.PhaseList);
        Assert.Equal(cache.Path + "#skillMarkdown", skill.SourcePath);
        Assert.Equal("codex", skill.DefaultRoute);
    }
}
