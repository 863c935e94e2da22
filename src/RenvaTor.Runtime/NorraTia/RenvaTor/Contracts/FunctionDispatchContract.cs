/*
 * Turns a reported dispatch outcome string and its per-item counts into a
 * FunctionDispatchAggregate, but only when the counts agree with each other and with that outcome.
 * If they don't, TryCreate returns false and leaves the aggregate null. TryParseOutcome maps the
 * wire spelling to the enum for TryCreate. MatchesCompletion is separate: it checks whether a
 * logged completion entry names a given dispatch request id.
 */
using System;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// Contract for the reported outcome of desktop Field Function dispatches.
/// A malformed or inconsistent value returns false.
/// </summary>
public static class FunctionDispatchContract
{
    public const string FunctionOrigin = "function";

    public const string RefusedOutcome = "refused";
    public const string PendingOutcome = "pending";
    public const string PartialOutcome = "partial";
    public const string CompleteOutcome = "complete";

    public static bool TryParseOutcome(string? value, out FunctionDispatchOutcome outcome)
    {
        // Null or unknown strings still set outcome to Refused, so callers must check the returned
        // bool rather than the out value.
        outcome = value switch
        {
            RefusedOutcome => FunctionDispatchOutcome.Refused,
            PendingOutcome => FunctionDispatchOutcome.Pending,
            PartialOutcome => FunctionDispatchOutcome.Partial,
            CompleteOutcome => FunctionDispatchOutcome.Complete,
            _ => FunctionDispatchOutcome.Refused,
        };

        return value is RefusedOutcome or PendingOutcome or PartialOutcome or CompleteOutcome;
    }

    public static bool TryCreate(
        string outcome,
        int attemptedCount,
        int synchronouslyDispatchedCount,
        int pendingCount,
        int terminalConfirmedCount,
        int refusedOrFailedCount,
        bool latestRequest,
        string? routingTarget,
        int? functionNumber,
        bool? requestedOn,
        out FunctionDispatchAggregate? aggregate)
    {
        aggregate = null;
        // These are the shared count rules. Every count is non-negative. Synchronous dispatches
        // are a subset of terminal confirmations. Confirmed, pending and refused/failed must add
        // up to exactly the attempted count. A function number, when given, must lie in 0..68, and
        // null passes. For example, attempted 5 with 3 confirmed, 1 pending and 1 refused passes
        // this step.
        if (!TryParseOutcome(outcome, out FunctionDispatchOutcome parsed)
            || attemptedCount < 0 || synchronouslyDispatchedCount < 0
            || pendingCount < 0 || terminalConfirmedCount < 0
            || refusedOrFailedCount < 0
            || synchronouslyDispatchedCount > terminalConfirmedCount
            || terminalConfirmedCount + pendingCount + refusedOrFailedCount
                != attemptedCount
            || functionNumber is < 0 or > 68)
        {
            return false;
        }

        // Each outcome then needs its own shape. Confirmed 3, pending 0 and refused 2 of 5 fits
        // Partial but not Complete. Pending only needs one pending item. Refused allows zero
        // attempts, or all attempts refused with nothing confirmed.
        bool valid = parsed switch
        {
            FunctionDispatchOutcome.Complete => attemptedCount > 0
                && terminalConfirmedCount == attemptedCount
                && pendingCount == 0 && refusedOrFailedCount == 0,
            FunctionDispatchOutcome.Partial => attemptedCount > 0
                && terminalConfirmedCount > 0 && refusedOrFailedCount > 0
                && pendingCount == 0,
            FunctionDispatchOutcome.Pending => pendingCount > 0,
            FunctionDispatchOutcome.Refused => pendingCount == 0
                && terminalConfirmedCount == 0
                && (attemptedCount == 0 || refusedOrFailedCount == attemptedCount),
            _ => false,
        };
        if (!valid)
        {
            return false;
        }

        // A blank or whitespace routing target is stored as null, so consumers see one "no target"
        // value.
        aggregate = new FunctionDispatchAggregate(
            parsed, attemptedCount, synchronouslyDispatchedCount, pendingCount,
            terminalConfirmedCount, refusedOrFailedCount, latestRequest,
            string.IsNullOrWhiteSpace(routingTarget) ? null : routingTarget,
            functionNumber, requestedOn);
        return true;
    }

    /// <summary>
    /// The kind must match exactly, with ordinal comparison. A null or unparseable entryId yields
    /// false rather than throwing.
    /// </summary>
    public static bool MatchesCompletion(
        string? kind,
        string? entryId,
        Guid dispatchRequestId)
        => string.Equals(kind, "hardware_dispatch_completed", StringComparison.Ordinal)
            && Guid.TryParse(entryId, out Guid completed)
            && completed == dispatchRequestId;
}
