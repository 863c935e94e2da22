/*
 * Handles automation rule actions that claim, release and reconcile signal routes for a train,
 * plus block-end lock commands and occupancy helpers, all under the shared gate lock. Each route
 * action first captures one live route call through PrepareAutomationRouteCall, which is stored in
 * activeRouteCall. It then binds that call to the interlocking, performs the request, release or
 * reconcile, and clears the call in a finally block, and that clearing can retire the runtime.
 * Receipts for owned routes are kept in automationRoutes, keyed by route id.
 * ReconcileAutomationRoutes revisits those receipts on later ticks to finish armed, locked or
 * release-pending claims and to drop the ones the interlocking no longer holds. Block-end lock
 * methods check slots against the layout, change the lock registry and mark the runtime dirty so
 * the next publish carries the change.
 */
using System.IO;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>
    /// A stored receipt for the route sends the call down the re-activation path, which only
    /// finishes the existing claim. Without one, the fresh path checks in order: suspension, call
    /// preparation, existing automation or dispatcher ownership, schedule ownership, the plan,
    /// manual direction capacity, operating rules, coupling, origin occupancy and turnouts. Only
    /// after those does it request a new claim. The owner variable records whether a claim exists
    /// yet, so that a later exception is reported as pending with a correlation id rather than as a
    /// plain refusal.
    /// </summary>
    internal NativeAutomationRuleActionOutcome ActivateAutomationRoute(
        Guid ruleId,
        Guid routeId,
        Guid trainId,
        string claimKey,
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        // Every field this method touches is guarded by gate. RequireActiveAutomationRouteCall
        // also checks Monitor.IsEntered(gate), so the bound call is only valid while this lock is
        // held.
        lock (gate)
        {
            NativeAutomationRouteCall? call = null;
            NativeAutomationRouteClaim? owner = null;
            // This one budget is shared by the operating-rule check below and the one inside
            // FinishOwnedRoute, so both evaluations of a single action draw on the same allowance.
            var budget = new NativeRuleEvaluationBudget(1_000_000);
            try
            {
                // Re-activation must match the stored claim key and train id (the train id in "D"
                // format) and must come from a receipt issued by this runtime against the current
                // interlocking. Any difference is refused rather than taken over.
                if (automationRoutes.GetValueOrDefault(routeId) is { } existing)
                {
                    if (existing.ClaimKey != claimKey || existing.TrainId != trainId.ToString("D") || !ReferenceEquals(existing.Owner, routes)
                        || !ReferenceEquals(existing.Issuer, this))
                    {
                        return RefusedAutomation("automation_route_claim_changed");
                    }

                    // The stored rule id and claim key are used instead of the arguments, and the
                    // receipt is passed in so that the call carries the existing claim.
                    var owned = PrepareAutomationRouteCall(
                        existing.RuleId,
                        routeId,
                        trainId,
                        existing.ClaimKey,
                        context,
                        executionCurrent,
                        existing,
                        out call);
                    if (owned is not null)
                    {
                        return owned;
                    }

                    // A bind refusal here returns a refusal but leaves the receipt in
                    // automationRoutes, so reconcile can still pick it up later.
                    if (routes.BindAutomationCall(call!) is { } ownedBindRefusal)
                    {
                        return RefusedAutomation(ownedBindRefusal);
                    }

                    // owner is set before FinishOwnedRoute so that any exception it throws is
                    // mapped to a pending outcome for this receipt.
                    owner = existing;
                    return FinishOwnedRoute(existing, call!, budget);
                }

                // Suspension is only checked for fresh claims; a route that already has a receipt
                // was handled above whether or not it is suspended.
                if (automationRouteSuspensions.ContainsKey(routeId))
                {
                    return RefusedAutomation("automation_route_suspended");
                }

                var refusedPrepare = PrepareAutomationRouteCall(
                    ruleId,
                    routeId,
                    trainId,
                    claimKey,
                    context,
                    executionCurrent,
                    receipt: null,
                    out call);
                if (refusedPrepare is not null)
                {
                    return refusedPrepare;
                }
                // The interlocking reports automation ownership while this runtime holds no
                // receipt for it, so the claim belongs to someone else and is refused as changed.
                if (routes.AutomationOwned(routeId))
                {
                    return RefusedAutomation("automation_route_claim_changed");
                }
                if (routes.DispatcherOwned(routeId))
                {
                    return RefusedAutomation("dispatcher_route_takeover_required");
                }

                if (scheduleRoutes.ContainsKey(routeId))
                {
                    return RefusedAutomation("simulation_schedule_route_owned");
                }
                if (!plans.TryGetValue(routeId, out var plan))
                {
                    return RefusedAutomation("simulation_route_unknown");
                }
                if (ManualDirectionCapacity(plan, ruleId, claimKey) is { } authored)
                {
                    return RefusedAutomation(authored);
                }
                if (RouteOperatingRuleRefusal(routeId, trainId, "Automation", budget, out _) is { } operatingRefusal)
                {
                    return RefusedAutomation(operatingRefusal);
                }
                if (trains.CouplingRouteRefusal(trainId, plan.Blocks) is { } coupling)
                {
                    return RefusedAutomation(coupling);
                }
                // OccupiedOrigin returns the origin for the request and reports any occupancy or
                // drive refusal through the out value, which is checked before the origin is used.
                var origin = OccupiedOrigin(trains.CaptureCurrentBlock(trainId), trainId, plan.Blocks, placement, DriveRefusal, out var occupation);
                if (occupation is not null)
                {
                    return RefusedAutomation(occupation);
                }
                // A turnout whose current manual position string differs from the planned one
                // refuses only when PointReason yields a reason. A mismatched turnout with no
                // reason lets the claim proceed, and so does a turnout missing from the manual
                // snapshot.
                foreach (var (id, position) in plan.Turnouts)
                {
                    if (manual.Snapshot().Positions.GetValueOrDefault(id)?.Position.ToString() != position &&
                        PointReason(id) is { } point)
                    {
                        return RefusedAutomation(point);
                    }
                }
                // The forward signal route is registered after the turnout positions are checked
                // and before the call is bound.
                RegisterForwardSignalRoute(routeId);

                // The registered forward route is published here, before binding, so it stays
                // published even if the bind or the request below is refused.
                dirty = true;
                PublishMovement();
                if (routes.BindAutomationCall(call!) is { } bindRefusal)
                {
                    return RefusedAutomation(bindRefusal);
                }
                var requested = routes.RequestAutomation(epoch, call!, origin, 4.0, ManualClockRatio);
                if (!requested.Accepted)
                {
                    return RefusedAutomation(requested.Reason ?? "automation_route_authority_invalid");
                }
                // An accepted request that returns no claim is still treated as invalid authority.
                if (requested.AutomationClaim is not { } fresh)
                {
                    return RefusedAutomation("automation_route_authority_invalid");
                }
                owner = fresh;
                // The receipt is stored before it is validated. A mismatching claim is therefore
                // still recorded and reported as pending with its correlation id, and
                // ReconcileAutomationRoutes later drops it if the interlocking does not hold that
                // same instance.
                automationRoutes[routeId] = fresh;
                // Every identity field of the fresh claim must echo this request, and the
                // correlation id must not be empty. Otherwise no reconcile is attempted in this
                // call.
                if (!ReferenceEquals(fresh.Owner, routes) || !ReferenceEquals(fresh.Issuer, this) || fresh.RouteId != routeId ||
                    fresh.TrainId != trainId.ToString("D") || fresh.ClaimKey != claimKey || fresh.CorrelationId == Guid.Empty)
                {
                    return PendingOwnedRoute(fresh, "automation_route_authority_invalid");
                }

                SyncManualRequests();
                dirty = true;
                PublishMovement();
                return FinishOwnedRoute(fresh, call!, budget);
            }
            catch (OperationCanceledException)
            {
                // Only these three exception types become outcomes; any other exception propagates
                // after the finally block clears the call.
                return owner is null
                    ? RefusedAutomation("automation_rule_action_interrupted")
                    : PendingOwnedRoute(owner, "automation_rule_action_interrupted");
            }
            catch (InvalidDataException interruption)
            {
                return owner is null
                    ? RefusedAutomation(interruption.Message)
                    : PendingOwnedRoute(owner, interruption.Message);
            }
            catch (InvalidOperationException stale)
            {
                return owner is null
                    ? RefusedAutomation(stale.Message)
                    : PendingOwnedRoute(owner, stale.Message);
            }
            finally
            {
                // Runs on every return and exception, so activeRouteCall never outlives the
                // action. A null call, left when preparation refused, is also accepted here.
                ClearRouteCall(call);
            }
        }
    }

    /// <summary>
    /// The call is prepared with whatever receipt is stored, which may be none. When no matching
    /// receipt exists, a claim left in a phase other than Free is refused as changed, and otherwise
    /// the action reports no-change. For example, a route that was never claimed has no claim
    /// entry, so the pattern fails and the outcome is no-change. After a release, the receipt is
    /// removed only once the route is no longer automation-owned or has reached Free. Otherwise the
    /// outcome is pending and reconcile keeps working on it.
    /// </summary>
    internal NativeAutomationRuleActionOutcome DeactivateAutomationRoute(
        Guid ruleId,
        Guid routeId,
        Guid trainId,
        string claimKey,
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        lock (gate)
        {
            NativeAutomationRouteCall? call = null;
            try
            {
                var refused = PrepareAutomationRouteCall(
                    ruleId,
                    routeId,
                    trainId,
                    claimKey,
                    context,
                    executionCurrent,
                    automationRoutes.GetValueOrDefault(routeId),
                    out call);
                if (refused is not null)
                {
                    return refused;
                }

                if (automationRoutes.GetValueOrDefault(routeId) is not { } owner || owner.ClaimKey != claimKey ||
                    owner.TrainId != trainId.ToString("D") || !ReferenceEquals(owner.Owner, routes) ||
                    !ReferenceEquals(owner.Issuer, this))
                {
                    return routes.Snapshot().Claims.GetValueOrDefault(routeId) is { Phase: not SignalRoutePhase.Free }
                        ? RefusedAutomation("automation_route_claim_changed")
                        : new NativeAutomationRuleActionOutcome("no-change");
                }
                if (routes.BindAutomationCall(call!) is { } bindRefusal)
                {
                    return RefusedAutomation(bindRefusal);
                }

                var released = routes.ReleaseAutomation(epoch, owner, call!);
                if (!released.Accepted)
                {
                    return RefusedAutomation(released.Reason ?? "automation_route_authority_invalid");
                }
                SyncManualRequests();
                dirty = true;
                PublishMovement();
                CaptureCore();
                // The short-circuit guarantees the Claims indexer is only reached while the route
                // is still automation-owned.
                if (!routes.AutomationOwned(routeId) || routes.Snapshot().Claims[routeId].Phase == SignalRoutePhase.Free)
                {
                    _ = automationRoutes.Remove(routeId);
                    return new NativeAutomationRuleActionOutcome("committed", CorrelationId: owner.CorrelationId);
                }
                return new NativeAutomationRuleActionOutcome("pending", released.Reason, owner.CorrelationId);
            }
            catch (OperationCanceledException)
            {
                return RefusedAutomation("automation_rule_action_interrupted");
            }
            catch (InvalidDataException interruption)
            {
                return RefusedAutomation(interruption.Message);
            }
            catch (InvalidOperationException stale)
            {
                return RefusedAutomation(stale.Message);
            }
            finally
            {
                ClearRouteCall(call);
            }
        }
    }

    /// <summary>
    /// A stale fence or a non-current execution makes the whole pass return silently with no
    /// outcome. Refusals inside the loop also just skip that receipt, leaving it for a later pass.
    /// </summary>
    internal void ReconcileAutomationRoutes(
        SimulationTickContext context,
        Func<bool> executionCurrent)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(executionCurrent);
        lock (gate)
        {
            if (FenceAutomationTick(context) is not null || !executionCurrent())
            {
                return;
            }

            var budget = new NativeRuleEvaluationBudget(1_000_000);
            // The loop iterates over a copy of the receipts because entries are removed from
            // automationRoutes inside it.
            foreach (var owner in automationRoutes.Values.ToArray())
            {
                NativeAutomationRouteCall? call = null;
                try
                {
                    // A receipt is dropped as soon as the interlocking no longer holds that exact
                    // claim instance for the route.
                    if (!routes.AutomationOwned(owner.RouteId) ||
                        !ReferenceEquals(routes.Snapshot().AutomationClaims.GetValueOrDefault(owner.RouteId), owner))
                    {
                        automationRoutes.Remove(owner.RouteId);
                        continue;
                    }
                    var state = routes.Snapshot();
                    var claimPhase = state.Claims[owner.RouteId].Phase;
                    var publishedOperationalRestriction =
                        state.OperatingRuleRestrictedRoutes.Contains(owner.RouteId);
                    // Armed, Locked and ReleasePending claims need completing. An Active claim is
                    // revisited only while its route is published as restricted by operating
                    // rules, so that the restriction can be re-checked. For example, an Active
                    // route without a restriction is skipped at the next check.
                    var needsCompletion = claimPhase is SignalRoutePhase.Armed or SignalRoutePhase.Locked
                        || claimPhase == SignalRoutePhase.ReleasePending;
                    if (!needsCompletion && !(claimPhase == SignalRoutePhase.Active && publishedOperationalRestriction))
                    {
                        continue;
                    }
                    if (PrepareAutomationRouteCall(
                        owner.RuleId,
                        owner.RouteId,
                        Guid.Parse(owner.TrainId),
                        owner.ClaimKey,
                        context,
                        executionCurrent,
                        owner,
                        out call) is not null)
                    {
                        continue;
                    }
                    if (routes.BindAutomationCall(call!) is not null)
                    {
                        continue;
                    }
                    // Recovery re-checks the operating rules, so a claim whose
                    // route is restricted again waits as pending instead of completing.
                    if ((claimPhase is SignalRoutePhase.Armed or SignalRoutePhase.Locked) ||
                        (claimPhase == SignalRoutePhase.Active && publishedOperationalRestriction))
                    {
                        // If the operating rules still refuse, the current tenure is restricted
                        // again and the receipt stays for a later pass. needsCompletion is false
                        // for the restricted Active case, so virtual points are only completed for
                        // Armed or Locked claims.
                        var guardRefusal = RouteOperatingRuleRefusal(
                            owner.RouteId,
                            Guid.Parse(owner.TrainId),
                            "Automation",
                            budget,
                            out var decision);
                        if (guardRefusal is not null)
                        {
                            if (routes.Snapshot().Claims[owner.RouteId].TenureId is { } tenure)
                            {
                                RestrictRoute(owner.RouteId, tenure, guardRefusal, decision);
                            }
                            continue;
                        }
                        if (needsCompletion && CompleteOwnedRouteVirtualPoints(call!, owner) is not null)
                        {
                            continue;
                        }
                    }
                    // A ReleasePending claim is reconciled without an operating-rule check, and
                    // its result is ignored; the ownership check below decides whether the receipt
                    // stays.
                    if (claimPhase == SignalRoutePhase.ReleasePending)
                    {
                        _ = routes.ReconcileAutomation(epoch, owner, call!);
                    }
                    else if ((claimPhase is SignalRoutePhase.Armed or SignalRoutePhase.Locked) ||
                        (claimPhase == SignalRoutePhase.Active && publishedOperationalRestriction))
                    {
                        // The tenure is captured before reconcile, so a restriction is cleared
                        // only if that same tenure ended up Active after a completed reconcile.
                        var completingTenure =
                            routes.Snapshot().Claims[owner.RouteId].TenureId;
                        var result = routes.ReconcileAutomation(epoch, owner, call!);
                        if (result.Accepted && result.Completed &&
                            completingTenure is { } tenureId &&
                            routes.Snapshot().Claims.TryGetValue(owner.RouteId, out var completed) &&
                            completed.Phase == SignalRoutePhase.Active &&
                            completed.TenureId == tenureId)
                        {
                            ClearReconciledRouteRestriction(owner.RouteId, tenureId);
                        }
                    }
                    // A refused reconcile leaves the automation receipt in
                    // place for the next attempt.
                    if (!routes.AutomationOwned(owner.RouteId) || routes.Snapshot().Claims[owner.RouteId].Phase == SignalRoutePhase.Free)
                    {
                        automationRoutes.Remove(owner.RouteId);
                    }
                    SyncManualRequests();
                    dirty = true;
                }
                finally
                {
                    ClearRouteCall(call);
                }
            }
            // dirty can be set by work outside this pass as well, and the publish and capture
            // happen once, after all receipts.
            if (dirty)
            {
                PublishMovement();
                CaptureCore();
            }
        }
    }

    /// <summary>
    /// Confirms that the caller holds gate, that the call is the active one and still live, and
    /// that every value captured at preparation still matches this runtime and the active call.
    /// Every mismatch yields the same single reason.
    /// </summary>
    internal string? RequireActiveAutomationRouteCall(
        NativeAutomationRouteCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        if (!Monitor.IsEntered(gate) || activeRouteCall is not { } owned || !ReferenceEquals(owned, call) || !call.IsLive ||
            !ReferenceEquals(call.Issuer, this) || !ReferenceEquals(call.Interlocking, routes) ||
            !ReferenceEquals(call.Manual, manual) || !ReferenceEquals(call.Trains, trains) ||
            call.RuntimeEpoch != epoch || call.LayoutId != definition.LayoutId || !ReferenceEquals(call.Tick, owned.Tick) ||
            !ReferenceEquals(call.ExecutionCurrent, owned.ExecutionCurrent) || call.RouteId != owned.RouteId ||
            call.TrainId != owned.TrainId || call.ClaimKey != owned.ClaimKey || call.RuleId != owned.RuleId)
        {
            return "automation_route_authority_invalid";
        }
        return null;
    }

    internal string? ConfirmAutomationRouteCurrent(
        NativeAutomationRouteCall call)
    {
        if (RequireActiveAutomationRouteCall(call) is { } missing)
        {
            return missing;
        }
        // Adds a check that the tick is still current for scheduling before the execution checks.
        if (!call.Tick.IsSchedulingCurrent())
        {
            return "simulation_dispatch_stale";
        }
        return AutomationRouteExecutionStale(call);
    }

    /// <summary>
    /// The checks run in order: retirement, then execution currency, scope and a positive tick
    /// sequence, and only then cancellation. A tick with TickSequence 0 therefore reports stale
    /// even if it was also cancelled.
    /// </summary>
    internal string? AutomationRouteExecutionStale(
        NativeAutomationRouteCall call)
    {
        if (RequireActiveAutomationRouteCall(call) is { } missing)
        {
            return missing;
        }
        if (retired)
        {
            return "simulation_dispatch_retired";
        }
        return !call.ExecutionCurrent() || call.Tick.ExecutionScope != scope ||
            call.Tick.TickSequence is not > 0
            ? "simulation_dispatch_stale"
            : call.Tick.CancellationToken.IsCancellationRequested
                ? "automation_rule_action_interrupted"
                : null;
    }

    /// <summary>
    /// call is set to null first, so the caller's finally block is correct on every refusal.
    /// activeRouteCall is assigned only once every check has passed.
    /// </summary>
    private NativeAutomationRuleActionOutcome? PrepareAutomationRouteCall(
        Guid ruleId,
        Guid routeId,
        Guid trainId,
        string claimKey,
        SimulationTickContext context,
        Func<bool> executionCurrent,
        NativeAutomationRouteClaim? receipt,
        out NativeAutomationRouteCall? call)
    {
        call = null;
        if (retired)
        {
            return RefusedAutomation("simulation_dispatch_retired");
        }
        // One live call at a time: a re-entry that finds a call already
        // active refuses instead of capturing a second one.
        if (activeRouteCall is not null || activePointCall is not null)
        {
            return RefusedAutomation("simulation_dispatch_changing");
        }
        if (FenceAutomationTick(context) is { } stale)
        {
            return stale;
        }
        if (!executionCurrent())
        {
            return RefusedAutomation("simulation_dispatch_stale");
        }
        if (!plans.ContainsKey(routeId))
        {
            return RefusedAutomation("simulation_route_unknown");
        }
        // The claim key must pass IsHoldKey, and empty rule or train ids are refused as an invalid
        // binding.
        if (!NativeAutomationRuleAction.IsHoldKey(claimKey) || ruleId == Guid.Empty || trainId == Guid.Empty)
        {
            return RefusedAutomation("automation_tree_action_binding_invalid");
        }
        var trainsSnapshot = trains.Capture();
        if (trainsSnapshot.Trains.All(row => row.TrainId != trainId))
        {
            return RefusedAutomation("simulation_train_unknown");
        }

        var manualState = manual.Snapshot();
        // An inactive manual or route state is reported as retirement rather than as staleness.
        if (!manualState.Active || !routes.Snapshot().Active)
        {
            return RefusedAutomation("simulation_dispatch_retired");
        }

        // The actor id is the rule id in "D" format, the same form CurrentOwnedPoweredRequests
        // later matches against DirectedBy.
        var actor = new ManualSwitchActor(
            ruleId.ToString("D"),
            "Native automation",
            true)
        {
            AutomationRuleId = ruleId,
            AutomationClaimKey = claimKey,
            SourceKind = "Automation",
        };

        call = new(
            this,
            routes,
            manual,
            trains,
            epoch,
            definition.LayoutId,
            context,
            executionCurrent,
            routeId,
            trainId.ToString("D"),
            claimKey,
            ruleId,
            actor,
            receipt);
        activeRouteCall = call;
        return null;
    }

    /// <summary>
    /// The tenure is read before anything changes, so a restriction is only applied to, or cleared
    /// from, the tenure that existed when the finish began. Operating-rule refusal and point
    /// failures return pending without reconciling. Otherwise the route is reconciled, and the
    /// state is synced, published and captured whether or not the reconcile was accepted. The
    /// outcome then follows the resulting phase.
    /// </summary>
    private NativeAutomationRuleActionOutcome FinishOwnedRoute(
        NativeAutomationRouteClaim receipt,
        NativeAutomationRouteCall call,
        NativeRuleEvaluationBudget budget)
    {
        var tenure = routes.Snapshot().Claims.GetValueOrDefault(receipt.RouteId)?.TenureId;
        if (RouteOperatingRuleRefusal(receipt.RouteId, Guid.Parse(receipt.TrainId), "Automation", budget, out var decision) is { } guardRefusal)
        {
            if (tenure is { } guardTenure)
            {
                RestrictRoute(receipt.RouteId, guardTenure, guardRefusal, decision);
            }
            return PendingOwnedRoute(receipt, guardRefusal);
        }
        if (CompleteOwnedRouteVirtualPoints(call, receipt) is { } pointOutcome)
        {
            return pointOutcome;
        }

        var routeResult = routes.ReconcileAutomation(epoch, receipt, call);
        SyncManualRequests();
        dirty = true;
        PublishMovement();
        CaptureCore();
        if (!routeResult.Accepted)
        {
            // A refused reconcile is still pending while the route stays automation-owned, and a
            // refusal once ownership is lost.
            return routes.AutomationOwned(receipt.RouteId)
                ? PendingOwnedRoute(receipt, routeResult.Reason ?? "automation_route_authority_invalid")
                : RefusedAutomation(routeResult.Reason ?? "automation_route_authority_invalid");
        }

        if (!routes.Snapshot().Claims.TryGetValue(receipt.RouteId, out var route))
        {
            return routes.AutomationOwned(receipt.RouteId)
                ? PendingOwnedRoute(receipt, "automation_route_authority_invalid")
                : RefusedAutomation("automation_route_authority_invalid");
        }
        switch (route.Phase)
        {
            case SignalRoutePhase.Active:
                if (routeResult.Accepted && routeResult.Completed && tenure is { } expected &&
                    route.TenureId == expected)
                {
                    ClearReconciledRouteRestriction(receipt.RouteId, expected);
                }
                // An Active route with no transitions reports no-change. For example,
                // re-activating a route that is already Active and complete leaves Transitions
                // empty.
                return routeResult.Transitions.Count == 0
                    ? new("no-change", CorrelationId: receipt.CorrelationId)
                    : new("committed", CorrelationId: receipt.CorrelationId);
            case SignalRoutePhase.Armed:
            case SignalRoutePhase.Locked:
            case SignalRoutePhase.ReleasePending:
                return PendingOwnedRoute(receipt, routeResult.Reason);
            default:
                return routes.AutomationOwned(receipt.RouteId)
                    ? PendingOwnedRoute(receipt, routeResult.Reason ?? "automation_route_authority_invalid")
                    : RefusedAutomation(routeResult.Reason ?? "automation_route_authority_invalid");
        }
    }

    /// <summary>
    /// Nothing is attempted when the route is not automation-owned, has no claim entry, or is
    /// ReleasePending. The first point that fails to commit stops the loop and turns the outcome
    /// into pending; null means every point committed.
    /// </summary>
    private NativeAutomationRuleActionOutcome? CompleteOwnedRouteVirtualPoints(
        NativeAutomationRouteCall call,
        NativeAutomationRouteClaim receipt)
    {
        if (!routes.AutomationOwned(receipt.RouteId)
            || !routes.Snapshot().Claims.TryGetValue(receipt.RouteId, out var route)
            || route.Phase == SignalRoutePhase.ReleasePending)
        {
            return null;
        }
        // Snapshot once for all requested points.
        var state = routes.Snapshot();
        foreach (var request in CurrentOwnedPoweredRequests(receipt))
        {
            if (routes.UseCurrentSnapshot(state, () => trains.CommitAutomationRoutePoint(call, request)) is { } refusal)
            {
                SyncManualRequests();
                CaptureCore();
                return PendingOwnedRoute(receipt, refusal);
            }
        }
        return null;
    }

    /// <summary>
    /// Selects requests for this route that are Operating or TimedOut, that are not on
    /// authored-manual turnouts, and that came from Automation with this rule id and claim key.
    /// DirectedBy must also equal the rule id in "D" format.
    /// </summary>
    private IEnumerable<ManualSwitchRequest> CurrentOwnedPoweredRequests(
        NativeAutomationRouteClaim receipt)
    {
        return manual.Snapshot().Requests.Where(row =>
            row.RouteId is { } routeId && routeId == receipt.RouteId &&
            row.State is ManualSwitchRequestState.Operating or ManualSwitchRequestState.TimedOut &&
            !IsAuthoredManual(row.TurnoutId) &&
            row.SourceKind == "Automation" &&
            row.AutomationRuleId is { } ruleId &&
            ruleId == receipt.RuleId &&
            row.AutomationClaimKey == receipt.ClaimKey &&
            row.DirectedBy == receipt.RuleId.ToString("D"));
    }

    /// <summary>
    /// An empty correlation id is reported as null rather than as an empty Guid.
    /// </summary>
    private static NativeAutomationRuleActionOutcome PendingOwnedRoute(
        NativeAutomationRouteClaim receipt,
        string reason)
        => new(
            "pending",
            reason,
                receipt.CorrelationId == Guid.Empty ? null : receipt.CorrelationId);

    /// <summary>
    /// The call is invalidated and removed from the interlocking. activeRouteCall is reset only if
    /// it is this same instance, so clearing a stale call leaves a newer one in place. Finally the
    /// runtime retires if either the manual or the route state is no longer active.
    /// </summary>
    private void ClearRouteCall(NativeAutomationRouteCall? call)
    {
        call?.Invalidate();
        if (call is not null)
        {
            routes.ClearAutomationCall(call);
        }
        if (ReferenceEquals(activeRouteCall, call))
        {
            activeRouteCall = null;
        }
        var manualState = manual.Snapshot();
        var routeState = routes.Snapshot();
        if (!manualState.Active || !routeState.Active)
        {
            Retire();
        }
    }

    internal BlockEndLockRegistry BlockEndLocks => blockEndLocks;

    /// <summary>
    /// Restored locks are published only when the registry is not empty afterwards.
    /// </summary>
    internal void RestoreBlockEndLocks(ImmutableArray<SavedBlockEndLockState> saved)
    {
        lock (gate)
        {
            blockEndLocks.Restore(SavedBlockEndLockState.Restore(saved));
            if (!blockEndLocks.Snapshot().IsEmpty)
            {
                dirty = true;
                PublishMovement();
            }
        }
    }

    /// <summary>
    /// Reads the registry without taking gate. The returned revision is what
    /// AcknowledgeBlockEndLockSave should receive once the saved state is written.
    /// </summary>
    internal SavedOperationalState ApplyBlockEndLocks(
        SavedOperationalState state,
        out long revision)
    {
        ArgumentNullException.ThrowIfNull(state);
        var snapshot = blockEndLocks.Snapshot();
        revision = snapshot.Revision;
        return state with { BlockEndLocks = SavedBlockEndLockState.Capture(snapshot) };
    }

    internal void AcknowledgeBlockEndLockSave(long revision)
        => blockEndLocks.AcknowledgeSaved(revision);

    internal void BlockEndLockSaveFailed() => blockEndLocks.SaveFailedNow();

    /// <summary>
    /// Operator command path. The layout's slot refusal applies only to locking, so unlocking needs
    /// just a parseable position and an existing lock. This path only marks the runtime dirty and
    /// does not publish or capture, and an empty reason is stored as null.
    /// </summary>
    private string? CommandBlockEndLock(Guid block, string position, string? reason, bool locking)
    {
        if (RenvaTor.Runtime.Contracts.BlockEndLockProtocol.ParsePosition(position) is not { } parsed)
        {
            return "block_end_lock_slot_invalid";
        }
        var (word, kind) = parsed;
        var slot = new BlockEndSlot(block, word, kind);
        if (!locking)
        {
            if (!blockEndLocks.Unlock(slot))
            {
                return "block_end_lock_not_locked";
            }
            dirty = true;
            return null;
        }
        if (BlockEndLockLayout.For(definition).SlotRefusal(slot) is { } unlockable)
        {
            return unlockable;
        }
        var record = new BlockEndLock(
            slot,
            "operator",
            operatorId,
            null,
            string.IsNullOrEmpty(reason) ? null : reason,
            time.GetUtcNow().ToUniversalTime());
        var lockRefusal = blockEndLocks.Lock(record, out var lockChanged);
        if (lockRefusal is not null)
        {
            return lockRefusal;
        }
        // Re-issuing an identical lock changes nothing.
        if (lockChanged)
        {
            dirty = true;
        }
        return null;
    }

    /// <summary>
    /// Rule path. Unlike the operator path, it refuses unknown or non-lockable blocks for unlocking
    /// as well as locking. It reports no-change when nothing moved, publishes and captures on every
    /// change, and timestamps the lock from the tick context instead of the clock.
    /// </summary>
    internal NativeAutomationRuleActionOutcome SetAutomationBlockEndLock(
        Guid ruleId,
        string ruleName,
        Guid block,
        string endWord,
        string kind,
        bool locking,
        SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        lock (gate)
        {
            try
            {
                if (FenceAutomationTick(context) is { } stale)
                {
                    return stale;
                }
                var layout = BlockEndLockLayout.For(definition);
                if (!layout.HasBlock(block))
                {
                    return RefusedAutomation("automation_block_unknown");
                }
                if (!layout.IsLockable(block))
                {
                    return RefusedAutomation("block_end_lock_ends_not_ordered");
                }
                // The end word resolves against the block's own topology; a word
                // the block does not carry is refused for locking and unlocking.
                var resolved = layout.EndOfWord(block, endWord);
                if (resolved is null)
                {
                    return RefusedAutomation("block_end_lock_end_not_found");
                }
                var slot = new BlockEndSlot(block, resolved, kind);
                if (!locking)
                {
                    var removed = blockEndLocks.Unlock(slot);
                    if (!removed)
                    {
                        return new NativeAutomationRuleActionOutcome("no-change");
                    }
                    dirty = true;
                    PublishMovement();
                    CaptureCore();
                    return new NativeAutomationRuleActionOutcome("committed");
                }

                // An empty rule name is stored as null; the reason field is left null for rule
                // locks.
                var record = new BlockEndLock(
                    slot,
                    "rule",
                    ruleId,
                    ruleName.Length == 0 ? null : ruleName,
                    null,
                    context.UtcNow.ToUniversalTime());
                var lockRefusal = blockEndLocks.Lock(record, out var lockChanged);
                if (lockRefusal is not null)
                {
                    return RefusedAutomation(lockRefusal);
                }
                if (!lockChanged)
                {
                    return new NativeAutomationRuleActionOutcome("no-change");
                }
                dirty = true;
                PublishMovement();
                CaptureCore();
                return new NativeAutomationRuleActionOutcome("committed");
            }
            catch (OperationCanceledException)
            {
                return RefusedAutomation("automation_rule_action_interrupted");
            }
            catch (InvalidDataException interruption)
            {
                return RefusedAutomation(interruption.Message);
            }
            catch (InvalidOperationException stale)
            {
                return RefusedAutomation(stale.Message);
            }
        }
    }

    /// <summary>
    /// Checks the given slots against a fresh snapshot of the lock registry.
    /// </summary>
    internal string? BlockEndLockRefusal(IEnumerable<BlockEndSlot> slots)
        => BlockEndLockLayout.Refusal(blockEndLocks.Snapshot(), slots);

    private ImmutableArray<BlockEndLockObservation> BlockEndLockRows()
        => BlockEndLockLayout.For(definition).Rows(blockEndLocks.Snapshot());

    private string? DriveRefusal(Guid train) => trains.DriveRefusal(train);

    internal Func<ImmutableDictionary<Guid, RestoredBlockPlacement>, ImmutableDictionary<Guid, RestoredBlockPlacement>>? OccupancyCaptureSeam { get; set; }

    /// <summary>
    /// Occupancy is refreshed only while the runtime is not retired, but the stationary snapshot is
    /// returned either way, so a retired runtime reports its last known occupancy.
    /// </summary>
    internal ImmutableDictionary<Guid, ImmutableArray<string>> RefreshOccupyingTrains()
    {
        lock (gate)
        {
            if (!retired)
            {
                RefreshOccupancy(time.GetUtcNow());
            }
            return occupancy.CaptureStationarySnapshot().Item2;
        }
    }

    /// <summary>
    /// Maps each placement row's block to its distinct, non-empty occupying train ids. Default
    /// arrays count as empty, and blocks left with no ids are omitted. For example, [A, Empty, A]
    /// becomes [A], and [Empty] adds no entry.
    /// </summary>
    internal static ImmutableDictionary<Guid, ImmutableArray<Guid>> Claims(
        ImmutableDictionary<Guid, RestoredBlockPlacement> placement)
    {
        var builder = ImmutableDictionary.CreateBuilder<Guid, ImmutableArray<Guid>>();
        foreach (var row in placement.Values)
        {
            var ids = (row.OccupyingTrainIds.IsDefault
                    ? ImmutableArray<Guid>.Empty
                    : row.OccupyingTrainIds)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToArray();
            if (ids.Length > 0)
            {
                builder.Add(row.BlockId, ids.ToImmutableArray());
            }
        }
        return builder.ToImmutable();
    }
}
