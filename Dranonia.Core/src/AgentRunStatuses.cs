/*
 * Defines the string values that name agent-run states; each is a lowercase token using
 * underscores between words, so stored or compared values must match these exact spellings.
 */
namespace Dranonia.Core;

/// <summary>
/// Stable agent-run state names.
/// </summary>
public static class AgentRunStatuses
{
    public const string Running = "running";
    public const string Planned = "planned";
    public const string WaitingForInput = "waiting_for_input";
    public const string WaitingForApproval = "waiting_for_approval";
    public const string Interrupted = "interrupted";
    public const string Superseded = "superseded";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}
