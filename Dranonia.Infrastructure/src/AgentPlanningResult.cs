/*
 * Sealed record grouping a plan, its validation result, the raw response text and a repair-attempt
 * flag.
 */
using Dranonia.Core;

namespace Dranonia.Infrastructure;

public sealed record AgentPlanningResult(
    AgentExecutionPlan Plan,
    AgentPlanValidationResult Validation,
    string RawResponse,
    bool UsedRepairAttempt);
