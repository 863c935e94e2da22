/*
 * Defines the admission object for a direct turnout command and two records it works alongside. A
 * NativeDirectTurnoutAdmission can only be built once its constructor has checked that the tenure
 * is the source's own proof, the point and position match the movement facts, and every id is
 * non-empty. Its WriteWhileCurrent then takes the hosted grant (when present), the source tenure
 * and a route reservation in that order, refusing with a reason if any step fails. Only then does
 * it run the guarded write, and it releases the holds either at once or after a returned
 * safety-debt task completes.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeDirectionChangeDecision(
    bool Allowed,
    string AuthoredReason,
    string RuleNumber,
    string Unresolved)
{
    internal const string RuleUnresolved = "safety_direction_rule_unresolved";

    internal NativeSafetyRuleProvenance Provenance { get; init; }

    /// <summary>
    /// Defaults to Empty rather than a default ImmutableArray, which would throw when enumerated,
    /// so readers can iterate without an IsDefault check.
    /// </summary>
    internal ImmutableArray<NativeOperatingRuleEvidence> Evidence { get; init; }
        = ImmutableArray<NativeOperatingRuleEvidence>.Empty;
}
internal sealed class NativeDirectTurnoutAdmission
{
    internal Func<Func<HardwareWriteResult>, HardwareWriteResult> WriteWhilePolicyCurrent { get; }

    internal NativePhysicalAutomationInvocation AutomationInvocation { get; init; }

    internal NativeDirectTurnoutAdmission(
        RuntimeSourceAdmission source,
        SourceTenureProof tenure,
        InterlockingRouteRuntime routes,
        TurnoutIdentity point,
        TurnoutPosition position,
        NativeTurnoutMovementFacts facts,
        Guid commandId,
        Guid sessionId,
        Guid runtimeEpoch,
        System.Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhilePolicyCurrent,
        HostedTurnoutGrant hostedGrant = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(tenure);
        ArgumentNullException.ThrowIfNull(writeWhilePolicyCurrent);
        WriteWhilePolicyCurrent = writeWhilePolicyCurrent;
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(facts);
        // ReferenceEquals demands the very proof object the source holds, not an equal copy. Only
        // Normal or Reverse pass, and the facts must describe this same point and target, or
        // construction throws.
        if (!ReferenceEquals(source.Proof, tenure)
            || !point.IsValid
            || position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
            || facts.Point != point
            || facts.Requested != position
            || commandId == Guid.Empty
            || sessionId == Guid.Empty
            || runtimeEpoch == Guid.Empty)
        {
            throw new InvalidDataException("turnout_direct_admission_invalid");
        }
        Source = source;
        Tenure = tenure;
        Routes = routes;
        Point = point;
        Position = position;
        Facts = facts;
        CommandId = commandId;
        SessionId = sessionId;
        RuntimeEpoch = runtimeEpoch;
        HostedGrant = hostedGrant;
    }

    internal RuntimeSourceAdmission Source { get; }
    internal SourceTenureProof Tenure { get; }
    internal InterlockingRouteRuntime Routes { get; }
    internal TurnoutIdentity Point { get; }
    internal TurnoutPosition Position { get; }
    internal NativeTurnoutMovementFacts Facts { get; }
    internal Guid CommandId { get; }
    internal Guid SessionId { get; }
    internal Guid RuntimeEpoch { get; }
    internal HostedTurnoutGrant HostedGrant { get; }
    /// <summary>
    /// Set by initializer after the constructor runs, so these two are never part of the validation
    /// above.
    /// </summary>
    internal Guid? PathHoldId { get; init; }
    internal TurnoutPosition? SiblingTarget { get; init; }

    internal HardwareWriteResult WriteWhileCurrent(
        Func<HardwareWriteResult> guardedWrite,
        Func<Task<HardwareWriteResult>> safetyDebt = null)
    {
        HardwareWriteUse sourceWrite = null;
        HardwareWriteUse routeWrite = null;
        HardwareWriteUse hostedWrite = null;
        try
        {
            HostedTurnoutGrant grant = HostedGrant;
            // With no hosted grant, the write proceeds on the source and route holds alone.
            if (grant is not null)
            {
                hostedWrite = grant.TryEnter(this);
                if (hostedWrite is null)
                {
                    return HardwareWriteResult.Refuse("hosted_turnout_grant_stale");
                }
            }
            sourceWrite = Source.TryEnter(Tenure);
            if (sourceWrite is null)
            {
                return HardwareWriteResult.Refuse("turnout_source_tenure_stale");
            }
            routeWrite = Routes.TryReserveDirectPoint(this, out string refusal);
            if (routeWrite is null)
            {
                // The route may refuse without giving a reason, so a fixed reason fills in.
                return HardwareWriteResult.Refuse(refusal ?? "turnout_direct_route_changed");
            }
            return guardedWrite.Invoke();
        }
        finally
        {
            // The finally block runs on every exit, including early refusals and a throwing
            // guardedWrite, so safetyDebt is invoked then too. Only the holds acquired up to that
            // point are non-null and released.
            Task<HardwareWriteResult> retained = safetyDebt?.Invoke();
            if (retained is not null)
            {
                (HardwareWriteUse Source, HardwareWriteUse Route, HardwareWriteUse Hosted) hold =
                    (sourceWrite, routeWrite, hostedWrite);
                // The continuation has no OnlyOn filter, so it runs whether the debt task
                // succeeds, faults or is canceled. Until then the route, hosted and source holds
                // stay taken.
                _ = retained.ContinueWith(
                    _ =>
                    {
                        hold.Route?.Dispose();
                        hold.Hosted?.Dispose();
                        hold.Source?.Dispose();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            else
            {
                // Same release order as the deferred path: route first, then hosted, then source.
                routeWrite?.Dispose();
                hostedWrite?.Dispose();
                sourceWrite?.Dispose();
            }
        }
    }
}

/// <summary>
/// Pending and MotionUncertain travel beside the applied speed step, so a reader can tell a settled
/// step from one still in flight.
/// </summary>
internal sealed record NativeDirectTurnoutControlFact(
    Guid Id,
    int AppliedSpeedStep,
    bool Pending,
    bool MotionUncertain);
