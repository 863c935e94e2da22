using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services;

/// <summary>
/// Operator-visible command result wording derived from the dispatch aggregate,
/// e.g. "CRITICAL — F0 reached 0 of 2 targets; 2 refused or failed." for
/// <see cref="FunctionDispatchOutcome.Refused"/>. When the caller has
/// no aggregate to render from, the fallback reason is used instead.
/// </summary>
public static class FunctionDispatchOperatorMessage
{
    /// <summary>
    /// Every returned string starts with "CRITICAL — F{n}", so callers can show it as is without
    /// checking the outcome.
    /// </summary>
    public static string BuildCriticalWarning(int functionNumber, FunctionDispatchAggregate? aggregate, string fallbackReason)
    {
        // With no aggregate there are no counts to show. A blank fallback ends the sentence at
        // "hardware.", for example "CRITICAL — F3 was not confirmed at hardware."
        if (aggregate is null)
        {
            return $"CRITICAL — F{functionNumber} was not confirmed at hardware" +
                (string.IsNullOrWhiteSpace(fallbackReason) ? "." : ": " + fallbackReason);
        }

        // The routing suffix is left out when RoutingTarget is blank. Otherwise it follows the
        // count sentence, e.g. " Targets: A, B.".
        var target = string.IsNullOrWhiteSpace(aggregate.RoutingTarget)
            ? string.Empty
            : " Targets: " + aggregate.RoutingTarget + ".";

        // A completed request gets the superseded wording only when LatestRequest is false. A latest
        // completed request, and any other outcome, falls to the generic line.
        return aggregate.Outcome switch
        {
            FunctionDispatchOutcome.Partial =>
                $"CRITICAL — F{functionNumber} reached {aggregate.TerminalConfirmedCount} of {aggregate.AttemptedCount} targets; {aggregate.RefusedOrFailedCount} refused or failed." + target + " Do not assume consist-wide state.",
            FunctionDispatchOutcome.Refused =>
                $"CRITICAL — F{functionNumber} reached 0 of {aggregate.AttemptedCount} targets; {aggregate.RefusedOrFailedCount} refused or failed." + target + " Do not assume consist-wide state.",
            FunctionDispatchOutcome.Pending =>
                $"CRITICAL — F{functionNumber} remains unconfirmed: {aggregate.TerminalConfirmedCount} of {aggregate.AttemptedCount} terminal, {aggregate.PendingCount} pending." + target + " Do not assume consist-wide state.",
            FunctionDispatchOutcome.Complete when !aggregate.LatestRequest =>
                $"CRITICAL — F{functionNumber}'s completion was superseded by a later request." + target + " Do not use it as current consist-wide state.",
            _ =>
                $"CRITICAL — F{functionNumber} was not authoritatively confirmed at hardware." + target,
        };
    }
}
