/*
 * Contract for a runtime, named by an id, that runs a canvas node on string input.
 */
namespace Dranonia.Core;

public interface INodeRuntime
{
    string RuntimeId { get; }
    Task<NodeTaskResult> RunAsync(CanvasNode node, string input, CancellationToken cancellationToken = default);
}
