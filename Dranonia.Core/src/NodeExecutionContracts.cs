/*
 * Contracts for executing canvas nodes: each adapter handles one node type, a service checks and
 * executes nodes and exposes a Settled event, plus automation risk categories.
 */
namespace Dranonia.Core;

public interface INodeExecutionAdapter
{
    string NodeType { get; }
    Task ExecuteAsync(CanvasNode node, CancellationToken cancellationToken = default);
}

public interface INodeExecutionService
{
    event EventHandler<NodeExecutionSettledEventArgs> Settled;
    bool CanExecute(CanvasNode node);
    Task ExecuteAsync(CanvasNode node, CancellationToken cancellationToken = default);
}

public enum NodeAutomationRisk
{
    ReadOnly,
    CanvasMutation,
    CreditConsuming
}
