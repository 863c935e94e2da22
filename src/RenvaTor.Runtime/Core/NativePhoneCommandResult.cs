/*
 * AuthRefuse builds refusals with a caller-chosen status that defaults to 401. Operate builds
 * operational results with status 200 and keeps the reason only for refused commands. ToAck adds
 * per-unit function-dispatch counts by matching the function plan's commands against the manual
 * control results. If that aggregation fails, it falls back to a zero-count refused record.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Outcome of a native phone command, including authentication refusals,
/// that is composed into the native phone command acknowledgement.
/// </summary>
internal sealed record NativePhoneCommandResult(
    bool Accepted,
    string Reason,
    int VirtualAddress,
    bool AuthorityInvalid,
    int StatusCode,
    NativeManualControlResult? Manual,
    ConsistFunctionPlan? FunctionPlan,
    bool Superseded,
    bool Uncertain,
    string? RoutingTarget = null,
    int? Function = null,
    bool? RequestedOn = null)
{
    /// <summary>
    /// Sets AuthorityInvalid and leaves the address, manual result, plan and function fields empty.
    /// </summary>
    internal static NativePhoneCommandResult AuthRefuse(string reason, int status = 401) =>
        new(false, reason, 0, true, status, null, null, false, false);

    /// <summary>
    /// An accepted result drops its reason; for example, Operate(true, "x", 3) stores a null Reason
    /// with status 200.
    /// </summary>
    internal static NativePhoneCommandResult Operate(
        bool accepted,
        string reason,
        int virtualAddress,
        NativeManualControlResult? manual = null,
        ConsistFunctionPlan? plan = null,
        bool superseded = false,
        bool uncertain = false,
        string? routingTarget = null,
        int? function = null,
        bool? requestedOn = null) =>
        new(accepted, accepted ? null : reason, virtualAddress, false, 200,
            manual, plan, superseded, uncertain, routingTarget, function, requestedOn);

    /// <summary>
    /// Composes the acknowledgement from this result. Function-dispatch fields are
    /// filled only when both a function number and a requested state are present.
    /// </summary>
    internal NativePhoneCommandAck ToAck()
    {
        // Without both values there is no function to report, so every dispatch field stays null.
        if (!Function.HasValue || !RequestedOn.HasValue)
        {
            return new NativePhoneCommandAck(
                Accepted,
                Reason,
                VirtualAddress,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        int functionNumber = Function.Value;
        bool desired = RequestedOn.Value;
        // latestRequest is the negation of Superseded, so a superseded command is reported as not
        // the latest request.
        if (!TryMapFunctionDispatch(FunctionPlan, Manual, RoutingTarget, functionNumber, desired, !Superseded,
                out FunctionDispatchAggregate? function) || function is null)
        {
            // A failed or empty mapping is replaced by a refused record with all counts zero that
            // keeps the routing target, function number and requested state.
            FunctionDispatchContract.TryCreate(
                "refused", 0, 0, 0, 0, 0, !Superseded, RoutingTarget, functionNumber, desired,
                out function);
        }

        // Reached only when even the fallback record could not be created; the ack then carries no
        // dispatch fields.
        if (function is null)
        {
            return new NativePhoneCommandAck(
                Accepted,
                Reason,
                VirtualAddress,
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        return new NativePhoneCommandAck(
            Accepted,
            Reason,
            VirtualAddress,
            false,
            null,
            OutcomeWire(function.Outcome),
            function.AttemptedCount,
            function.SynchronouslyDispatchedCount,
            function.PendingCount,
            function.TerminalConfirmedCount,
            function.RefusedOrFailedCount,
            function.LatestRequest,
            function.RoutingTarget,
            function.FunctionNumber,
            function.RequestedOn);
    }

    /// <summary>
    /// True only when the command is neither superseded nor uncertain and the manual result was
    /// accepted with a certain effect. A null manual result gives false.
    /// </summary>
    internal static bool EnclosingFunctionConfirmed(
        NativeManualControlResult? manual,
        bool superseded,
        bool uncertain) =>
        !superseded && !uncertain && manual is { Accepted: true, EffectUncertain: false };

    /// <summary>
    /// Aggregates the per-unit manual results of a consist function plan into a
    /// function-dispatch record: complete when every unit was confirmed, partial
    /// when some were, refused otherwise.
    /// </summary>
    internal static bool TryMapFunctionDispatch(
        ConsistFunctionPlan? plan,
        NativeManualControlResult? manual,
        string? routingTarget,
        int function,
        bool on,
        bool latestRequest,
        out FunctionDispatchAggregate? aggregate)
    {
        aggregate = null;
        // A null plan counts as having no commands.
        ImmutableArray<ConsistFunctionCommand> commands = plan?.Commands ?? ImmutableArray<ConsistFunctionCommand>.Empty;
        int attempted = commands.Length;
        int terminalConfirmed = 0;
        int refusedOrFailed = 0;
        // With no commands nothing was dispatched, so the result is a refused record with every
        // count zero.
        if (attempted == 0)
        {
            return FunctionDispatchContract.TryCreate(
                "refused", 0, 0, 0, 0, 0, latestRequest, routingTarget,
                function, on, out aggregate);
        }
        foreach (ConsistFunctionCommand command in commands)
        {
            NativeManualUnitResult? unitResult = FindUnit(manual, command);
            // A unit is confirmed only when found, accepted and certain; a missing unit, a refusal
            // or an uncertain effect counts as refused or failed. Confirmed plus refused therefore
            // always equals attempted.
            if (unitResult?.Result is { Accepted: true, EffectUncertain: false })
            {
                terminalConfirmed++;
            }
            else
            {
                refusedOrFailed++;
            }
        }
        // Pending is always zero here, and terminalConfirmed is passed in two count positions.
        int pending = 0;
        string outcome;
        // For 3 commands, 3 confirmed gives complete, 2 confirmed with 1 failed gives partial, and
        // 0 confirmed gives refused.
        if (terminalConfirmed == attempted)
        {
            outcome = "complete";
        }
        else if (terminalConfirmed > 0 && refusedOrFailed > 0)
        {
            outcome = "partial";
        }
        else
        {
            outcome = "refused";
        }
        return FunctionDispatchContract.TryCreate(
            outcome, attempted, terminalConfirmed, pending,
            terminalConfirmed, refusedOrFailed, latestRequest,
            routingTarget, function, on, out aggregate);
    }

    /// <summary>
    /// Matches a unit on connection, real DCC address and function number. The first match wins, so
    /// later duplicate units are ignored.
    /// </summary>
    private static NativeManualUnitResult? FindUnit(
        NativeManualControlResult? manual,
        ConsistFunctionCommand command)
    {
        if (manual is null || manual.Units.IsDefaultOrEmpty)
        {
            return null;
        }
        foreach (NativeManualUnitResult unit in manual.Units)
        {
            if (unit.Command.ConnectionId == command.ConnectionId &&
                unit.Command.Address == command.RealDccAddress &&
                unit.Command.Function == command.FunctionNumber)
            {
                return unit;
            }
        }
        return null;
    }

    /// <summary>
    /// Any outcome other than the three named ones is sent as refused.
    /// </summary>
    private static string OutcomeWire(FunctionDispatchOutcome outcome) =>
        outcome switch
        {
            FunctionDispatchOutcome.Complete => "complete",
            FunctionDispatchOutcome.Partial => "partial",
            FunctionDispatchOutcome.Pending => "pending",
            _ => "refused"
        };
}
