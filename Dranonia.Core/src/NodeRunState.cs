/*
 * Enumerates the run states of a canvas node and the two severities of workflow issues.
 */
namespace Dranonia.Core;

public enum NodeRunState
{
    Draft,
    Ready,
    Queued,
    Running,
    Completed,
    Cancelled,
    Failed,
    Recoverable,
    TimedOut,
    RequiresConfiguration
}

public enum WorkflowIssueSeverity
{
    Warning,
    Error
}
