/*
 * Tests the node execution chain. NodeRuntimeRegistry maps node types to INodeRuntime instances,
 * with ExternalRuntimeRequired as the fallback. Local runtimes turn text input into output text or
 * storyboard shots. NodeExecutionService sends a node to the adapter for its exact type and raises
 * Settled after each run, whether it succeeds or fails. Run is a shortcut that runs a fresh node
 * of a type through a runtime.
 */
namespace Dranonia.Tests;

public sealed class NodeRuntimeTests
{
    private static Task<NodeTaskResult> Run(INodeRuntime runtime, string type, string input) => runtime.RunAsync(new CanvasNode { Type = type }, input);

    [Fact]
    public async Task StoryboardNodeRunsOnItsLocalRuntime()
    {
        var registry = new NodeRuntimeRegistry(new ExternalRuntimeRequired());
        registry.Register(["storyboard"], new LocalStoryboardRuntime());
        // The adapter type is given with spaces, yet storyboard nodes still reach it, so the type
        // is trimmed. The delegate resolves the runtime, runs it on the node's primary input, and
        // copies the output and shots back onto the node.
        var service = new NodeExecutionService([new DelegatingNodeExecutionAdapter(" storyboard ", async (node, cancellationToken) =>
        {
            var result = await registry.Resolve(node).RunAsync(node, WebNodeContract.PrimaryInput(node), cancellationToken);
            node.Output = result.Output ?? string.Empty;
            node.StoryboardShots = [.. result.StoryboardShots ?? []];
        })]);
        var settled = new List<NodeExecutionSettledEventArgs>();
        service.Settled += (_, args) => settled.Add(args);
        // The first line has no 剧本文本 marker and does not appear in any shot. The text after the
        // marker is split at 。！？ into three beats numbered 01 to 03; the first lasts 5s and the
        // rest 4s.
        var storyboard = new CanvasNode { Type = "storyboard", Content = "开场白\n剧本文本：夜。\n雨落下！她转身？" };

        await service.ExecuteAsync(storyboard);

        Assert.Equal([("01", "5s", "夜"), ("02", "4s", "雨落下"), ("03", "4s", "她转身")], storyboard.StoryboardShots.Select(shot => (shot.Number, shot.Duration, shot.Visual)));
        Assert.Contains("拆分 3 个可编辑镜头", storyboard.Output);
        Assert.Null(Assert.Single(settled).Exception);
    }

    [Theory]
    [InlineData("一。二。三。四。五。六。七。", 6, "一")]
    [InlineData("。！", 1, "。！")]
    public async Task StoryboardCutsAtMostSixBeats(string input, int count, string first)
    {
        var result = await Run(new LocalStoryboardRuntime(), "storyboard", input);

        Assert.Equal((count, first), (result.StoryboardShots!.Count, result.StoryboardShots[0].Visual));
    }

    [Fact]
    public async Task LocalRuntimesRefuseEmptyInputAndComposeText()
    {
        // Whitespace-only input fails with state Ready and an error summary instead of throwing,
        // in both the storyboard runtime and the prompt composer.
        foreach (var runtime in new INodeRuntime[] { new LocalStoryboardRuntime(), new LocalPromptComposerRuntime() })
        {
            var empty = await Run(runtime, "prompt", " \n ");
            Assert.Equal((false, NodeRunState.Ready), (empty.IsSuccess, empty.TerminalState));
            Assert.NotEmpty(empty.ErrorSummary!);
        }
        Assert.False((await Run(new LocalWorkflowRuntime(), "final", " ")).IsSuccess);

        // The prompt composer joins non-empty lines with a space under a subject label, and a grid
        // node gets a different template. The workflow runtime trims its input for a final node.
        // An already cancelled token throws.
        Assert.Contains("画面主体：猫 在屋顶", (await Run(new LocalPromptComposerRuntime(), "prompt", "猫\n\n在屋顶")).Output);
        Assert.StartsWith("九宫格一致性规格", (await Run(new LocalPromptComposerRuntime(), "grid", "猫")).Output);
        Assert.Equal("已生成最终投产清单\n\n成片", (await Run(new LocalWorkflowRuntime(), "final", " 成片 ")).Output);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new LocalWorkflowRuntime().RunAsync(new CanvasNode(), "x", new CancellationToken(true)));
    }

    [Fact]
    public async Task UnregisteredTypesFallBackToExternalRuntime()
    {
        var registry = new NodeRuntimeRegistry(new ExternalRuntimeRequired());
        // Registering prompt twice lets the later runtime win. videoGen has no registration, so it
        // falls to ExternalRuntimeRequired, which fails with RequiresConfiguration and an error
        // naming the video node.
        registry.Register(["prompt"], new LocalStoryboardRuntime());
        registry.Register(["prompt", "grid"], new LocalPromptComposerRuntime());

        Assert.Equal("local-prompt-composer", registry.Resolve(new CanvasNode { Type = "prompt" }).RuntimeId);
        var video = await registry.Resolve(new CanvasNode { Type = "videoGen" }).RunAsync(new CanvasNode { Type = "videoGen" }, "海浪");
        Assert.Equal((false, NodeRunState.RequiresConfiguration), (video.IsSuccess, video.TerminalState));
        Assert.Contains("视频节点", video.ErrorSummary);
    }

    [Fact]
    public async Task ExecutionServiceReportsEveryFailure()
    {
        // The adapter's IOException and the NotSupportedException for an unregistered type both
        // propagate to the caller. Each one is also reported through Settled, in call order.
        var service = new NodeExecutionService([new DelegatingNodeExecutionAdapter("prompt", (_, _) => throw new IOException("磁盘满"))]);
        var settled = new List<Exception?>();
        service.Settled += (_, args) => settled.Add(args.Exception);

        await Assert.ThrowsAsync<IOException>(() => service.ExecuteAsync(new CanvasNode { Type = "prompt" }));
        await Assert.ThrowsAsync<NotSupportedException>(() => service.ExecuteAsync(new CanvasNode { Type = "grid" }));
        Assert.Equal([typeof(IOException), typeof(NotSupportedException)], settled.Select(exception => exception!.GetType()));
        // Type matching is case-sensitive, so "Prompt" cannot execute on the "prompt" adapter.
        Assert.False(service.CanExecute(new CanvasNode { Type = "Prompt" }));

        // An adapter refuses a node of another type. Registering two adapters for the same type,
        // or creating an adapter with a blank type, throws.
        var adapter = new DelegatingNodeExecutionAdapter("prompt", (_, _) => Task.CompletedTask);
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.ExecuteAsync(new CanvasNode { Type = "grid" }));
        Assert.Throws<InvalidOperationException>(() => new NodeExecutionService([adapter, adapter]));
        Assert.Throws<ArgumentException>(() => new DelegatingNodeExecutionAdapter(" ", (_, _) => Task.CompletedTask));
    }
}
