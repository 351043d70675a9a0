/*
 * Picks an INodeRuntime for a node by exact, case-sensitive Type lookup, and uses the
 * constructor-supplied fallback for any unregistered type.
 */
using Dranonia.Core;

namespace Dranonia.Infrastructure;

/// <summary>
/// Maps migrated node identities to independently swappable execution backends.
/// </summary>
public sealed class NodeRuntimeRegistry
{
    private readonly INodeRuntime _fallback;
    private readonly Dictionary<string, INodeRuntime> _runtimes = new(StringComparer.Ordinal);

    public NodeRuntimeRegistry(INodeRuntime fallback)
    {
        _fallback = fallback;
    }

    public void Register(IEnumerable<string> nodeTypes, INodeRuntime runtime)
    {
        // Registering a type again replaces its earlier runtime.
        foreach (var nodeType in nodeTypes)
            _runtimes[nodeType] = runtime;
    }

    public INodeRuntime Resolve(CanvasNode node)
    {
        return _runtimes.TryGetValue(node.Type, out var runtime) ? runtime : _fallback;
    }
}
