/*
 * Sends physical turnout commands. The request-level overload turns a turnout and an intent into
 * one or more point legs while holding the owner gate, and refuses a bad request or a refused
 * point before anything is written. It then sends either one single-decoder command or each leg in
 * turn through the point-level overload. The point-level overload runs all of its admission checks
 * under the gate and builds a start object there. It drives and settles the pulse with the lock
 * released, then clears dispatchDirectPoint in its finally block.
 */
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private async Task<string?> SetPhysicalPointAsync(PhysicalDispatchRequest request, CancellationToken cancellation, HostedTurnoutGrant? hostedGrant, NativePhysicalAutomationInvocation? automationInvocation, Action<bool, bool>? observeUncertainty, Guid? pathHoldId, TurnoutPosition? siblingTarget)
    {
        // An unparseable ResourceId falls back to the default identity, and the checks below still
        // run against it.
        TurnoutIdentity point = TurnoutIdentity.TryParse(request.ResourceId, out TurnoutIdentity parsed) ? parsed : default;
        // Enum.Parse throws on a position name it does not know, before the gate is taken.
        TurnoutPosition requested = Enum.Parse<TurnoutPosition>(request.Position);
        DirectTurnoutStart start;
        lock (gate)
        {
            if (automationInvocation is not null && PhysicalAutomationInvocationRefusal(automationInvocation) is { } automationRefusal)
                return automationRefusal;
            // One CorrelationId is both the automation identity and the dispatch command identity, stamped before the re-reads below.
            Guid commandId = automationInvocation?.CorrelationId ?? Guid.NewGuid();
            // The id is stamped before any refusal below, so a refused command still leaves it
            // set.
            dispatchTurnoutCommandId = commandId;
            // A hosted command's grant is evaluated inside the owner gate, immediately before the physical write it would authorize.
            if (hostedGrant is not null && HostedTurnoutCommandExecutionRefusal(hostedGrant, hostedGrant.ActorId) is { } refusal)
                return refusal;
            if (hostedGrant is not null && !hostedGrant.AllowedPoints.Contains(point))
                return "hosted_turnout_grant_stale";
            RuntimeSourceAdmission? source = files.CaptureRuntimeSourceTenure(input);
            if (source is null) return "native_physical_source_changed";
            RuntimeSourceAdmission admission = source;
            if (hostedGrant is not null)
            {
                // This is a reference comparison, so the grant's admission must be this exact
                // capture object; an equal but distinct instance counts as a changed source.
                if (!ReferenceEquals(source, hostedGrant.Admission)) return "native_physical_source_changed";
                admission = hostedGrant.Admission;
            }
            // Snapshot the turnout movement rules once, under the same gate as the source capture.
            DateTimeOffset at = PhysicalOperatingTime(OwnerNow());
            NativeTurnoutMovementFacts turnoutFacts = CurrentPointFacts(point, requested);
            NativeTurnoutMovementDecision turnoutDecision = turnoutMovementRules.Evaluate(turnoutFacts, at, TurnoutRuleScope(point, at), null);
            dispatchTurnoutRules = ObserveTurnoutRules(turnoutDecision);
            // Rejected is a nullable flag, so both true and an unresolved null refuse. When no
            // Reason is given, the hook supplies "rejected" or "unresolved".
            if (turnoutDecision.Rejected is not false) return turnoutDecision.Reason ?? NativeTurnoutMovementRules.Hook.Reason(turnoutDecision.Rejected is true ? "rejected" : "unresolved");
            if (PhysicalPointRefusal(point, allowManual: false, pathHoldId) is { } won) return won;
            TurnoutIdentity closedPoint = point;
            TurnoutPosition closedRequested = requested;
            // The sibling target passed in by the caller wins, then the sibling's recorded
            // snapshot position, then the enum default. This lets a single-decoder three-way
            // command check against the target it is about to set.
            TurnoutPosition recordedSibling = siblingTarget
                ?? controlPoints?.Snapshot().Positions.GetValueOrDefault(ThreeWayTurnout.Sibling(point))?.Position
                ?? default(TurnoutPosition);
            if (ThreeWayTurnout.BothReversed(closedPoint, closedRequested, recordedSibling))
                return "turnout_three_way_both_points_reverse";
            // The generation and episode clock are captured under the gate so the write delegate
            // can later tell whether policy has moved on.
            long ownerGeneration = controlGeneration;
            Func<DateTimeOffset>? operatingClock = world.CaptureEpisodeClock();
            NativeDirectTurnoutAdmission direct = new(admission, admission.Proof, dispatchRoutes, point, requested, turnoutFacts, commandId, SessionId, Scope.RuntimeId,
                    write => WriteDirectTurnoutWhilePolicyCurrent(point, commandId, ownerGeneration, operatingClock, write),
                    hostedGrant)
                {
                    AutomationInvocation = automationInvocation,
                    PathHoldId = pathHoldId, SiblingTarget = siblingTarget,
                };
            PoweredTurnoutRuntime points = controlPoints!;
            start = new DirectTurnoutStart(
                commandId, ownerGeneration, operatingClock, direct,
                token => points.SetTurnoutAsync(Scope.RuntimeId, point, requested, token, direct));
            dispatchDirectPoint = point;
        }
        try
        {
            // .ConfigureAwait(false) moves the continuation off the captured owner scheduler onto the pool.
            LocoNetPulseDispatch pulse = await
                (Volatile.Read(ref directTurnoutDriverSeam) is { } driver ? driver(() => start.Driver(cancellation)) : start.Driver(cancellation))
                .ConfigureAwait(false);
            TurnoutOutputOutcome outcome = await pulse.SettleAsync().ConfigureAwait(false);
            // The caller learns whether the on pulse was uncertain and whether the off was
            // unconfirmed, even when Failure is null.
            observeUncertainty?.Invoke(outcome.OnUncertain, outcome.OffUnconfirmed);
            return outcome.Failure;
        }
        finally
        {
            // This always runs, including on refusal-free failures and cancellation, so
            // dispatchDirectPoint never outlives the call.
            lock (gate)
                dispatchDirectPoint = null;
        }
    }

    /// <summary>Commands every point the turnout owns. A three-way turnout whose primary point has a single decoder is
    /// commanded through that point; otherwise each leg is written in turn and the first failure is returned.</summary>
    private async Task<string?> SetPhysicalPointAsync(PhysicalDispatchRequest request, CancellationToken cancellation, HostedTurnoutGrant? hostedGrant)
    {
        // Both the identity and the intent must parse; either failure gives the same
        // invalid-command reason.
        if (!TurnoutIdentity.TryParse(request.ResourceId, out TurnoutIdentity turnout) || ThreeWayTurnout.Command(request.Position) is not { } intent)
            return "physical_dispatch_command_invalid";
        (TurnoutIdentity Point, TurnoutPosition Position, TurnoutPosition Sibling)? decoder = null;
        IEnumerable<(TurnoutIdentity point, TurnoutPosition position)> legs;
        lock (gate)
        {
            IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> definitions = TurnoutDefinitions;
            if (!ThreeWayTurnout.IsThreeWay(turnout, definitions.ContainsKey))
            {
                // A reverse command is refused for a turnout that is not three-way.
                if (intent is TurnoutPosition.Left or TurnoutPosition.Right)
                    return "turnout_not_three_way";
                // A non-three-way turnout has a single leg carrying the intent unchanged.
                legs = new[] { (turnout, intent) };
            }
            else
            {
                // A three-way turnout needs Left or Right; a plain Reverse does not say which leg.
                if (intent == TurnoutPosition.Reverse)
                    return "turnout_three_way_leg_required";
                legs = ThreeWayTurnout.Commands(turnout.NodeId, intent);
                // Every leg is checked before any is written, so a stale grant or refused point on
                // any leg stops the whole command with nothing sent.
                foreach (var leg in legs)
                {
                    if (hostedGrant is not null && !hostedGrant.AllowedPoints.Contains(leg.point))
                        return "hosted_turnout_grant_stale";
                    if (PhysicalPointRefusal(leg.point, allowManual: false, null) is { } won)
                        return won;
                }
                // When point 1 has a single decoder, only point 1 is commanded, with Point2's
                // throw passed as the sibling target so the three-way conflict check sees the
                // pairing.
                if (definitions.GetValueOrDefault(new TurnoutIdentity(turnout.NodeId, 1))?.Control?.SingleDecoder is not null
                    && ThreeWayTurnout.Points(intent) is { } throws)
                    decoder = (new TurnoutIdentity(turnout.NodeId, 1), throws.Point1, throws.Point2);
            }
        }
        if (decoder is { } element)
        {
            PhysicalDispatchRequest channel = request with { ResourceId = element.Point.ToString(), Position = element.Position.ToString() };
            return await SetPhysicalPointAsync(channel, cancellation, hostedGrant, null, null, null, element.Sibling).ConfigureAwait(false);
        }
        foreach ((TurnoutIdentity point, TurnoutPosition position) in legs)
        {
            PhysicalDispatchRequest leg = request with { ResourceId = point.ToString(), Position = position.ToString() };
            // Legs are written one after another, and the first failure returns at once; legs
            // already written are left as they are.
            if (await SetPhysicalPointAsync(leg, cancellation, hostedGrant, null, null, default, null).ConfigureAwait(false) is { } failure)
                return failure;
        }
        // Null means every leg succeeded.
        return null;
    }
}
