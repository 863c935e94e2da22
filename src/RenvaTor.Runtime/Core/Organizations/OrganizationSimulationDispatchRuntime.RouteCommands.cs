/*
 * Carries out operator, dispatcher and automation-handover commands against a simulated layout:
 * continuing, activating, releasing and taking over routes, throwing turnouts and placing signal
 * holds. Most commands return null on success or a short reason string on refusal, and they run
 * their ownership and occupancy checks before changing shared state in `routes`, `manual`,
 * `trains` or `signals`. Changes to persisted dispatch state (automation takeovers, operator
 * holds) are first tried as a proposed state through ValidateDispatchState; its
 * InvalidDataException message becomes the refusal and nothing local is changed. Accepted changes
 * set `dirty`, and route releases and takeovers then resync manual switch requests.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// Advances a route already claimed for this train. The order matters: ownership is confirmed
    /// first, then operating rules, then pending manual switch requests are replayed, and only then
    /// is the claim reconciled.
    /// </summary>
    private string? ContinueOwnedRoute(
        Guid routeId, Guid trainId, string origin, NativeRuleEvaluationBudget budget,
        SignalRoutePlan plan, DispatcherAssignmentLease? dispatcher, RouteClaimState claim)
    {
        // Claims store the train id as a "D"-formatted string, so the Guid is formatted the same
        // way for the comparison; a claim with no tenure is treated like one held by someone else.
        if (claim.TrainId != trainId.ToString("D") || claim.TenureId is not { } tenure)
            return "route_already_claimed";
        if (dispatcher is not null)
        {
            // The stored receipt must still match this runtime's route owner, route and train, and
            // hold the very same lease object, which must still be current; any mismatch means the
            // dispatcher assignment moved since the claim was made.
            if (!npcClaims.TryGetValue(routeId, out DispatcherRouteClaim? receipt) ||
                !ReferenceEquals(receipt.Owner, routes) || receipt.RouteId != routeId ||
                receipt.TrainId != trainId.ToString("D") ||
                !ReferenceEquals(receipt.Assignment, dispatcher) || !dispatcher.IsCurrent)
            {
                return "dispatcher_assignment_changed";
            }
            if (dispatcher.Refusal(
                    epoch, definition.LayoutId, "route", routeId.ToString("D"))
                is { } refusal)
            {
                return refusal;
            }
        }
        else
        {
            // Without a dispatcher lease, a route held by a dispatcher, by automation or by the
            // simulation schedule cannot be continued here.
            if (routes.DispatcherOwned(routeId)) return "dispatcher_route_takeover_required";
            if (routes.AutomationOwned(routeId)) return "automation_route_takeover_required";
            if (scheduleRoutes.ContainsKey(routeId)) return "simulation_schedule_route_owned";
        }
        ManualSwitchActor actor = dispatcher?.Actor ?? virtualOperator;
        // A rule refusal also marks the route restricted under the current tenure, recording the
        // rule decision, before the reason is returned.
        if (RouteOperatingRuleRefusal(routeId, trainId, origin, budget, out NativeRouteOperatingRuleDecision? operating) is { } restriction)
        {
            RestrictRoute(routeId, tenure, restriction, operating);
            return restriction;
        }
        // Pending or timed-out manual requests for this route are applied by the acting dispatcher
        // or the virtual operator, skipping turnouts that are authored as manual; the first
        // refusal stops the loop.
        foreach (ManualSwitchRequest request in manual.Snapshot().Requests.Where(
                     row => row.RouteId == routeId &&
                         row.State is ManualSwitchRequestState.Pending or
                             ManualSwitchRequestState.TimedOut)
                     .Where(row => !IsAuthoredManual(row.TurnoutId)))
        {
            if (trains.SetDispatchTurnout(
                    request.TurnoutId, request.TargetPosition, manual, epoch, actor,
                    request.RequestId) is { } turnout)
            {
                return turnout;
            }
        }
        routes.Sweep(epoch);
        // Only dispatcher-driven continuations pass a receipt to the reconcile; operator
        // continuations pass null.
        DispatcherRouteClaim? ownedReceipt =
            dispatcher is not null ? npcClaims.GetValueOrDefault(routeId) : null;
        RouteRuntimeResult result = routes.ReconcileOwnedClaim(
            epoch, routeId, trainId.ToString("D"), tenure, ownedReceipt);
        // The restriction is cleared only when reconcile completed and the claim is now Active
        // with the same tenure, so it is tied to this claim and not a newer one.
        if (result is { Accepted: true, Completed: true } &&
            routes.Snapshot().Claims.TryGetValue(routeId, out RouteClaimState? updated) &&
            updated.Phase == SignalRoutePhase.Active && updated.TenureId == tenure)
        {
            ClearReconciledRouteRestriction(routeId, tenure);
        }

        // An accepted but not yet completed reconcile also returns null.
        return result.Accepted ? null : result.Reason;
    }

    /// <summary>
    /// Activates a claim that has reached Locked; the Claims indexer throws if the route has no
    /// claim entry. Any phase other than Locked returns null with nothing to do.
    /// </summary>
    private string? CompleteOwnedRouteActivation(
        Guid routeId, Guid trainId, DispatcherAssignmentLease? dispatcher,
        DispatcherRouteClaim? receipt)
    {
        RouteClaimState claim = routes.Snapshot().Claims[routeId];
        if (dispatcher is not null)
        {
            if (!dispatcher.IsCurrent) return "dispatcher_assignment_changed";
            // A dispatcher claim with no receipt also returns null and is not activated.
            if (claim.Phase != SignalRoutePhase.Locked || receipt is null) return null;
            return routes.ActivateDispatcher(epoch, receipt).Reason;
        }
        if (claim.Phase != SignalRoutePhase.Locked) return null;
        return routes.Activate(epoch, routeId, trainId.ToString("D")).Reason;
    }

    /// <summary>
    /// Operator release: an Idle route succeeds at once, a route owned elsewhere is refused, and
    /// every block in its plan must judge KnownClear before the release is sent.
    /// </summary>
    private string? ReleaseRoute(Guid routeId)
    {
        if (!plans.TryGetValue(routeId, out SignalRoutePlan? plan)) return "simulation_route_unknown";
        if (routes.Snapshot().Claims[routeId].Phase == SignalRoutePhase.Idle) return null;
        if (routes.DispatcherOwned(routeId)) return "dispatcher_route_takeover_required";
        if (routes.AutomationOwned(routeId)) return "automation_route_takeover_required";
        if (scheduleRoutes.ContainsKey(routeId)) return "simulation_schedule_route_owned";
        ImmutableDictionary<Guid, BlockOccupancyState> judged = JudgedBlocks();
        if (plan.Blocks.Any(block => !BlockOccupancyJudgment.KnownClear(judged, block)))
            return "simulation_route_occupied";
        RouteRuntimeResult result = routes.ReleaseByOperator(epoch, routeId);
        if (result.Accepted)
        {
            dirty = true;
            SyncManualRequests();
        }
        return result.Reason;
    }

    /// <summary>
    /// Suspends automation on a route and hands it to the virtual operator, recording an
    /// AutomationRouteTakeover. If a suspension already exists and no automation claim remains, the
    /// call is a no-op success.
    /// </summary>
    private string? TakeOverAutomationRoute(Guid routeId)
    {
        if (!plans.ContainsKey(routeId)) return "simulation_route_unknown";
        if (automationRouteSuspensions.ContainsKey(routeId) && !routes.AutomationOwned(routeId) &&
            !automationRoutes.ContainsKey(routeId))
        {
            return null;
        }
        // The local receipt is preferred, falling back to the runtime's own automation claim;
        // either must have been issued by this runtime against this `routes` instance.
        NativeAutomationRouteClaim? receipt = automationRoutes.GetValueOrDefault(routeId) ??
            routes.Snapshot().AutomationClaims.GetValueOrDefault(routeId);
        if (receipt is null || !ReferenceEquals(receipt.Owner, routes) ||
            !ReferenceEquals(receipt.Issuer, this) || receipt.RouteId != routeId)
        {
            return "automation_route_claim_changed";
        }
        var suspension = new OrganizationSimulationDispatchState.AutomationRouteTakeover(
            routeId, receipt.RuleId, receipt.ClaimKey, operatorId);
        // Any previous entry for the route is replaced and the list is sorted by RouteId, giving
        // the proposed state a stable order.
        ImmutableArray<OrganizationSimulationDispatchState.AutomationRouteTakeover> next =
            automationRouteSuspensions.Values
                .Where(item => item.RouteId != routeId)
                .Append(suspension)
                .OrderBy(item => item.RouteId)
                .ToImmutableArray();
        try
        {
            ValidateDispatchState(ProposedDispatchState(
                takeovers: next));
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        RouteRuntimeResult result = routes.TakeOverAutomation(epoch, receipt, virtualOperator);
        // A refusal without a reason is reported as a changed claim.
        if (!result.Accepted) return result.Reason ?? "automation_route_claim_changed";
        automationRoutes.Remove(routeId);
        automationRouteSuspensions[routeId] = suspension;
        dirty = true;
        SyncManualRequests();
        return null;
    }

    /// <summary>
    /// Lifts a suspension only while the route is Idle; it touches no route claim, so automation
    /// can claim the route again later.
    /// </summary>
    private string? ResumeRouteAutomation(Guid routeId)
    {
        if (!plans.ContainsKey(routeId)) return "simulation_route_unknown";
        if (!automationRouteSuspensions.ContainsKey(routeId)) return null;
        if (routes.Snapshot().Claims[routeId].Phase != SignalRoutePhase.Idle)
            return "automation_route_resume_not_idle";
        ImmutableArray<OrganizationSimulationDispatchState.AutomationRouteTakeover> next =
            automationRouteSuspensions.Values
                .Where(item => item.RouteId != routeId)
                .OrderBy(item => item.RouteId)
                .ToImmutableArray();
        try
        {
            ValidateDispatchState(ProposedDispatchState(
                takeovers: next));
        }
        catch (InvalidDataException exception)
        {
            return exception.Message;
        }
        automationRouteSuspensions.Remove(routeId);
        dirty = true;
        return null;
    }

    /// <summary>
    /// Rebuilds suspensions from saved state, keyed by route id; a null state restores nothing, and
    /// a later entry for the same route overwrites an earlier one.
    /// </summary>
    private void RestoreAutomationRouteSuspensions(
        OrganizationSimulationDispatchState? state)
    {
        foreach (var suspension in state?.AutomationRouteTakeovers ?? [])
        {
            automationRouteSuspensions[suspension.RouteId] = suspension;
        }
    }

    /// <summary>
    /// Returns why a turnout cannot be thrown: a train refusal, then a path-held point, then any
    /// route whose phase claims resources and whose plan lists the turnout. Indexing `plans`
    /// assumes every claim has a plan.
    /// </summary>
    private string? PointReason(TurnoutIdentity target)
    {
        if (trains.CanSetDispatchTurnout(target) is { } train) return train;
        if (PathHeldPoint(target) is { } protectedPoint) return protectedPoint;
        if (!routes.Snapshot().Claims.Any(row =>
                RouteClaimPolicy.ClaimsResources(row.Value.Phase) &&
                plans[row.Key].Turnouts.ContainsKey(target)))
        {
            return null;
        }
        return "simulation_turnout_route_claimed";
    }

    /// <summary>
    /// Ordinary turnouts reject Left/Right; three-way turnouts reject plain Reverse and are split
    /// into commands for their component points.
    /// </summary>
    private string? SetTurnout(TurnoutIdentity target, TurnoutPosition position)
    {
        if (!ThreeWayTurnout.IsThreeWay(target, authoredTurnouts.ContainsKey))
        {
            if (position is TurnoutPosition.Left or TurnoutPosition.Right)
                return "turnout_not_three_way";
            return SetPoint(target, position);
        }
        if (position == TurnoutPosition.Reverse) return "turnout_three_way_leg_required";
        var commands = ThreeWayTurnout.Commands(target.NodeId, position);
        // Every component point is checked before any is set, so one blocked leg refuses the
        // command before the first point moves.
        foreach ((TurnoutIdentity point, _) in commands)
        {
            if (IsAuthoredManual(point)) return "simulation_manual_report_required";
            if (PointReason(point) is { } reason) return reason;
        }
        foreach ((TurnoutIdentity point, TurnoutPosition command) in commands)
            if (SetPoint(point, command) is { } reason) return reason;
        return null;
    }

    /// <summary>
    /// A point with no reported position reads as Unknown.
    /// </summary>
    private TurnoutPosition CurrentPoint(TurnoutIdentity point)
        => manual.Snapshot().Positions.GetValueOrDefault(point)?.Position ?? TurnoutPosition.Unknown;

    /// <summary>
    /// Throws one point after manual and claim checks. On a three-way pair, a position that would
    /// leave both points reversed together with the sibling's current one is refused.
    /// </summary>
    private string? SetPoint(TurnoutIdentity target, TurnoutPosition position)
    {
        if (IsAuthoredManual(target)) return "simulation_manual_report_required";
        if (PointReason(target) is { } reason) return reason;
        TurnoutIdentity sibling = ThreeWayTurnout.Sibling(target);
        if (authoredTurnouts.ContainsKey(sibling) &&
            ThreeWayTurnout.BothReversed(target, position, CurrentPoint(sibling)))
        {
            return "turnout_three_way_both_points_reverse";
        }
        // `dirty` is set and movement published before the train call, so both happen even when
        // SetDispatchTurnout then refuses.
        dirty = true;
        PublishMovement();
        if (trains.SetDispatchTurnout(target, position, manual, epoch, virtualOperator) is { } result)
            return result;
        routes.Sweep(epoch);
        return null;
    }

    /// <summary>
    /// Holding is idempotent and validates the proposed sorted set of held signals before acquiring
    /// a token with a fresh id.
    /// </summary>
    private string? SetHold(Guid signal, bool hold)
    {
        if (holdOwner is null || !bindings.ContainsKey(signal))
            return "simulation_signal_unresolved";
        if (hold)
        {
            if (operatorHolds.ContainsKey(signal)) return null;
            try
            {
                ValidateDispatchState(ProposedDispatchState(
                    operatorHeld: [.. operatorHolds.Keys.Append(signal).Order()]));
            }
            catch (InvalidDataException exception)
            {
                return exception.Message;
            }
            operatorHolds.Add(signal, signals.Holds.Acquire(
                holdOwner, signal, "simulation_operator_hold", Guid.NewGuid()));
        }
        else
        {
            // Releasing drops this runtime's operator token and every inherited human hold on the
            // signal; ToArray copies the matches so the set can be changed inside the loop.
            if (HistoricalDispatcherHoldsSignal(signal)) return "dispatcher_historical_protection_takeover_required";
            if (operatorHolds.TryGetValue(signal, out SignalHoldToken? token))
            {
                signals.Holds.Release(holdOwner, token);
                operatorHolds.Remove(signal);
            }
            foreach (SignalHoldToken inherited in inheritedHumanHolds.Where(t => t.SignalNodeId == signal).ToArray())
            {
                signals.Holds.Release(holdOwner, inherited);
                inheritedHumanHolds.Remove(inherited);
            }
        }
        // `dirty` is set on release even when no hold was found.
        dirty = true;
        return null;
    }

    /// <summary>
    /// Volatile.Write publishes the new facts reference to readers on other threads without taking
    /// `gate`.
    /// </summary>
    internal void ObserveConditionFacts(RuleConditionContext facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        Volatile.Write(ref observedConditions, facts);
    }

    internal BlockReservationNote ReservationRefusal(Guid trainId)
        => routes.ReservationRefusal(trainId.ToString("D"));

    /// <summary>
    /// Swapped under `gate` so readers holding the lock see either the old or the new snapshot.
    /// </summary>
    internal void SetRuleAutomation(RuleAutomationSnapshot snapshot)
    {
        lock (gate) ruleAutomation = snapshot;
    }
}
