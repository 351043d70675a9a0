/*
 * Dispatches a canvas node to the single adapter registered for its exact type string, and reports
 * each attempt through the Settled event. NodeExecutionService builds an ordinal, duplicate-free
 * registry once from the adapters it is given. ExecuteAsync looks up the node's type, awaits the
 * adapter, and raises Settled from a finally block with the node and any failure.
 * DelegatingNodeExecutionAdapter wraps a delegate as such an adapter.
 */
namespace Dranonia.Core;

/// <summary>Event raised after every headless execution attempt.</summary>
public sealed class NodeExecutionSettledEventArgs(CanvasNode node, Exception? exception = null) : EventArgs
{
    public CanvasNode Node { get; } = node;

    public Exception? Exception { get; } = exception;
}

/// <summary>
/// Explicitly registered headless node executor.
/// </summary>
public sealed class DelegatingNodeExecutionAdapter(
    string nodeType,
    Func<CanvasNode, CancellationToken, Task> execute) : INodeExecutionAdapter
{
    /// <summary>
    /// A blank type fails at construction. The stored type is trimmed, but node types are later
    /// compared untrimmed.
    /// </summary>
    public string NodeType { get; } = string.IsNullOrWhiteSpace(nodeType)
        ? throw new ArgumentException("节点类型不能为空。", nameof(nodeType))
        : nodeType.Trim();

    public Task ExecuteAsync(CanvasNode node, CancellationToken cancellationToken = default)
    {
        // The comparison is ordinal and case-sensitive, so an adapter for "image" refuses a node
        // of type "Image".
        if (!string.Equals(node.Type, NodeType, StringComparison.Ordinal))
            throw new InvalidOperationException($"执行适配器 {NodeType} 不能处理节点类型 {node.Type}。");
        return execute(node, cancellationToken);
    }
}

/// <summary>
/// Routes a node to its registered executor without depending on the UI host.
/// </summary>
public sealed class NodeExecutionService : INodeExecutionService
{
    private readonly IReadOnlyDictionary<string, INodeExecutionAdapter> _adapters;

    public NodeExecutionService(IEnumerable<INodeExecutionAdapter> adapters)
    {
        _adapters = BuildRegistry(adapters);
    }

    public event EventHandler<NodeExecutionSettledEventArgs>? Settled;

    public bool CanExecute(CanvasNode node) => _adapters.ContainsKey(node.Type);

    public async Task ExecuteAsync(CanvasNode node, CancellationToken cancellationToken = default)
    {
        Exception? failure = null;
        try
        {
            // The throw sits inside the try, so an unregistered type still raises Settled carrying
            // this exception.
            if (!_adapters.TryGetValue(node.Type, out var adapter))
                throw new NotSupportedException($"节点类型 {node.Type} 没有注册无界面执行器。");
            await adapter.ExecuteAsync(node, cancellationToken);
        }
        catch (Exception exception)
        {
            failure = exception;
            // Rethrown after recording, so the caller still sees the failure once the Settled
            // handlers have run.
            throw;
        }
        finally
        {
            // Also runs on success, with a null Exception, and handlers run synchronously before
            // the returned task completes.
            Settled?.Invoke(this, new NodeExecutionSettledEventArgs(node, failure));
        }
    }

    private static IReadOnlyDictionary<string, INodeExecutionAdapter> BuildRegistry(IEnumerable<INodeExecutionAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        var registry = new Dictionary<string, INodeExecutionAdapter>(StringComparer.Ordinal);
        foreach (var adapter in adapters)
        {
            ArgumentNullException.ThrowIfNull(adapter);
            if (string.IsNullOrWhiteSpace(adapter.NodeType))
                throw new ArgumentException("执行适配器必须声明节点类型。", nameof(adapters));
            // A second adapter for the same type fails construction instead of replacing the
            // first.
            if (!registry.TryAdd(adapter.NodeType, adapter))
                throw new InvalidOperationException($"节点类型 {adapter.NodeType} 注册了多个执行适配器。");
        }
        return registry;
    }
}
