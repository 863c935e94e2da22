/*
 * Runs automation-issued physical route claims, turnout and manual-switch readbacks, block end
 * locks and braking-zone lookups for the startup owner. ExecutePhysicalAutomationRouteAsync
 * registers or reuses an entry in automationRoutes under gate, then requests the route outside the
 * lock while dispatchPending and dispatchStop point at it. ReconcilePhysicalAutomationActionsAsync
 * then completes, restricts or releases those entries on each occupancy pass. Both async methods
 * change shared state only inside gate and drop it around awaits, so after each await they read
 * the state again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner
{
    /// <summary>
    /// Returns why automation may not act on the route, or null if nothing objects. An unsuspended
    /// entry is judged by its issuer. Otherwise the invocation of a schedule run holding the route
    /// is judged, and that run reports interrupted once its stop token is cancelled.
    /// </summary>
    string? PhysicalAutomationRouteAuthorityReason(Guid routeId)
    {
        if (automationRoutes.TryGetValue(routeId, out var route) && !route.Suspended)
            return PhysicalAutomationInvocationRefusal(route.Issuer);
        var run = scheduleRuns.Values.FirstOrDefault(row => row.HoldsRoute(routeId) && row.AutomationInvocation != null);
        var invocation = run?.AutomationInvocation;
        if (invocation == null) return null;
        return run!.Stop.IsCancellationRequested ? "automation_rule_action_interrupted" :
            PhysicalAutomationInvocationRefusal(invocation);
    }
    /// <summary>
    /// Takeover suspends the entry instead of removing it, so later automation actions on this
    /// route are refused as claim changed and reconciliation skips it. Clearing ReleasePending
    /// drops a queued deactivate. Missing or already suspended routes are left alone, so the action
    /// completes only once.
    /// </summary>
    void TakeOverPhysicalAutomationRoute(Guid routeId)
    {
        if (!automationRoutes.TryGetValue(routeId, out var route) || route.Suspended) return;
        route.Issuer.Proof.Retire();
        route.Suspended = true;
        route.ReleasePending = false;
        CompletePhysicalAutomationRoute(route, new("refused", "automation_route_human_takeover",
            route.Issuer.CorrelationId));
    }
    /// <summary>
    /// Applies one route action and returns refused, no-change, pending or committed. Any action
    /// type other than DeactivateRoute is handled as an activation.
    /// </summary>
    async Task<NativeAutomationRuleActionOutcome> ExecutePhysicalAutomationRouteAsync(
        NativePhysicalAutomationActions.Request request, NativePhysicalAutomationInvocation invocation)
    {
        var action = request.Action;
        // Malformed bindings are refused before the mutation wait, so they never queue behind
        // other requests.
        if (action.TrainId is not Guid train || train == Guid.Empty || !NativeAutomationRuleAction.IsHoldKey(action.RouteClaimKey))
            return new("refused", "automation_tree_action_binding_invalid");
        // The wait is taken before try, so the finally releases only what was acquired.
        await mutation.WaitAsync(observationStop.Token).ConfigureAwait(false);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(observationStop.Token);
        PhysicalAutomationRoute route;
        try
        {
            lock (gate)
            {
                var refusal = PhysicalAutomationInvocationRefusal(invocation);
                if (refusal != null) return new("refused", refusal);
                // A new entry needs the dispatcher to already hold a Requested claim for the
                // target and fewer than 128 tracked routes. An existing entry must still be
                // unsuspended, for the same train, key and invocation source, and its issuer must
                // still pass the refusal check.
                if (!automationRoutes.TryGetValue(action.TargetId, out route))
                {
                    if (action.ActionType == "DeactivateRoute")
                        return new("no-change", null);
                    if (automationRoutes.Count >= 128) return new("refused", "physical_automation_action_capacity");
                    if (dispatchRoutes == null || !dispatchRoutes.Snapshot().Claims.TryGetValue(action.TargetId, out var claim)
                        || claim.Phase != SignalRoutePhase.Requested)
                        return new("refused", "route_already_claimed");
                    route = new(action.TargetId, train, action.RouteClaimKey, invocation, request);
                    automationRoutes.Add(action.TargetId, route);
                }
                else if (route.Suspended || route.TrainId != train || route.Key != action.RouteClaimKey
                    || !ReferenceEquals(route.Issuer.Source, invocation.Source)
                    || PhysicalAutomationInvocationRefusal(route.Issuer) != null) return new("refused", "automation_route_claim_changed");
                // Activating a claim that is already Active is a no-change tagged with the
                // original issuer's correlation id.
                if (action.ActionType == "ActivateRoute"
                    && dispatchRoutes.Snapshot().Claims[action.TargetId].Phase == SignalRoutePhase.Active)
                    return new("no-change", null, route.Issuer.CorrelationId);
                // Capacity is checked before deduplication, so once 128 requests are held even a
                // repeat of a known correlation id is refused.
                if (route.Requests.Count >= 128) return new("refused", "physical_automation_action_capacity");
                if (!route.Requests.Any(row => row.CorrelationId == request.CorrelationId)) route.Requests.Add(request);
                // Deactivation only marks the entry; reconciliation releases it once the route's
                // blocks are clear.
                if (action.ActionType == "DeactivateRoute") { route.ReleasePending = true; return new("pending", null, route.Issuer.CorrelationId); }
                // These fields expose the in-flight request. The finally clears them only if they
                // still name this call's task.
                dispatchStop = stop;
                dispatchPending = done.Task;
            }
            // The request runs outside gate but still under the mutation wait, carrying the rule
            // id and the issuer.
            var refuse = await RequestPhysicalRouteAsync(new(
                ScheduleStartup(), DispatchSnapshot().Revision, action.TargetId.ToString("D"),
                train, null, null), invocation.RuleId, stop.Token, null, "Automation",
                null, route.Issuer).ConfigureAwait(false);
            lock (gate)
            {
                // The tenure copied here lets reconciliation detect a replaced claim. A claim
                // still Requested means the request did not advance it, so the entry is retired
                // and dropped, and a later action starts fresh.
                var claim = dispatchRoutes!.Snapshot().Claims[action.TargetId];
                route.Tenure = claim.TenureId;
                if (claim.Phase == SignalRoutePhase.Requested)
                {
                    route.Issuer.Proof.Retire();
                    automationRoutes.Remove(action.TargetId);
                }
                // Example: no refusal and an Active claim gives committed; no refusal and any
                // other phase gives pending, left for reconciliation to finish.
                return refuse != null ? new("refused", refuse, route.Issuer.CorrelationId)
                    : new(claim.Phase == SignalRoutePhase.Active ? "committed" : "pending", null, route.Issuer.CorrelationId);
            }
        }
        finally
        {
            lock (gate)
            {
                // done is completed after the fields are cleared, so anyone awaiting
                // dispatchPending resumes after they no longer name this request.
                if (ReferenceEquals(dispatchPending, done.Task)) { dispatchPending = null; dispatchStop = null; }
            }
            done.TrySetResult();
            mutation.Release();
        }
    }
    async Task ReconcilePhysicalAutomationActionsAsync(BlockOccupancyTick pass)
    {
        var release = new System.Collections.Generic.List<(PhysicalAutomationRoute Route, RouteRuntimeResult Claim)>();
        lock (gate)
        {
        if (dispatchRoutes == null) return;
        // Keys are copied first because each release removes from automationSignalHolds. A hold is
        // dropped when its rule lifetime proof is missing or invalid, and each drop bumps
        // dispatchRevision and records a new dispatch state.
        foreach (var key in automationSignalHolds.Keys.Where(key =>
        {
            var proof = world.CaptureAutomationRuleLifetime(key.Item1);
            return proof == null || !proof.IsValid;
        }).ToArray())
        {
            controlSignals!.Holds.Release(automationSignalOwners[key.Item1], automationSignalHolds[key]);
            automationSignalHolds.Remove(key);
            dispatchRevision++;
            world.RecordDispatchState(CaptureDispatchState());
        }
        var claims = dispatchRoutes.Snapshot();
        foreach (var owned in automationRoutes.Values.ToArray())
        {
            // Entries without a tenure are skipped because their request has not returned yet.
            if (owned.Suspended || owned.Tenure is not Guid tenure) continue;
            // A missing claim or a different tenure means the claim this entry was granted is
            // gone, so the entry is retired, removed and refused.
            if (!claims.Claims.TryGetValue(owned.RouteId, out var claim) || claim.TenureId != owned.Tenure)
            {
                owned.Issuer.Proof.Retire();
                automationRoutes.Remove(owned.RouteId);
                CompletePhysicalAutomationRoute(owned, new("refused", "automation_route_claim_changed", owned.Issuer.CorrelationId));
                continue;
            }
            var refusal = PhysicalAutomationInvocationRefusal(owned.Issuer);
            // An issuer that now fails its check gets the route restricted and the action refused,
            // but the entry stays tracked.
            if (refusal != null)
            {
                RestrictPhysicalRoute(owned.RouteId, owned.Tenure!.Value, refusal, null);
                CompletePhysicalAutomationRoute(owned, new("refused", refusal, owned.Issuer.CorrelationId));
                continue;
            }
            if (owned.ReleasePending)
            {
                var blocks = world.Capture(pass).Blocks;
                // Release needs every plan block known and unoccupied in this pass and no held
                // switch. Otherwise, or if the operator release is rejected, the entry stays
                // pending for the next pass.
                if (!DispatchPlans[owned.RouteId].Blocks.Any(id =>
                        !blocks.TryGetValue(id, out var state) || !state.Known || state.Occupied)
                    && InterlockingRouteRuntime.SwitchHeld(DispatchPlans[owned.RouteId], world.ReadSwitch) == null)
                {
                    var released = dispatchRoutes.ReleaseByOperator(Scope.RuntimeId, owned.RouteId);
                    if (released.Accepted)
                    {
                        owned.Issuer.Proof.Retire();
                        release.Add((owned, released));
                    }
                }
            }
            else if (claim.Phase == SignalRoutePhase.Active)
                CompletePhysicalAutomationRoute(owned, new("committed", null, owned.Issuer.CorrelationId));
        }
        // When powered is null, every point reads as unobserved and no readback completes.
        var powered = controlPoints?.Snapshot();
        foreach (var owned in automationPointReadbacks.Values.ToArray())
        {
            if (owned.OffUnconfirmed) continue;
            var rows = owned.Points.Select(point => (Actual: point.Item2,
                Observed: powered?.Positions.GetValueOrDefault(point.Item1),
                Version: point.Item3)).ToArray();
            // Every point needs a confirmed observation newer than the version recorded at issue.
            // Example: with recorded version 5, an observation at 5 keeps waiting and a confirmed
            // 6 counts.
            if (!rows.Any(row => row.Observed is not { Confirmed: true } || row.Observed.ObservationVersion <= row.Version))
            {
                // One mismatched point refuses the whole action.
                var matches = rows.All(row => row.Observed!.Position == row.Actual);
                world.CompleteAutomationAction(owned.Request, new(matches ? "committed" : "refused",
                    matches ? null : "turnout_position_mismatch", owned.Request.CorrelationId));
                automationPointReadbacks.Remove(owned.Request.CorrelationId);
            }
        }
        ObserveTurnoutSetReadbacks(powered);
        var manual = world.ManualTurnouts.Snapshot();
        foreach (var pair in automationManualPoints.ToArray())
        {
            var owned = manual.Requests.FirstOrDefault(row => row.RequestId == pair.Key);
            // A request no longer Issued or TimedOut, or no longer present at all, settles the
            // action: Attested commits and anything else refuses as cancelled.
            if (owned?.State is not ManualSwitchRequestState.Issued and not ManualSwitchRequestState.TimedOut)
            {
                world.CompleteAutomationAction(pair.Value, new(owned?.State == ManualSwitchRequestState.Attested ? "committed" : "refused",
                    owned?.State == ManualSwitchRequestState.Attested ? null : "manual_switch_request_cancelled", pair.Key));
                automationManualPoints.Remove(pair.Key);
            }
        }
        }
        // The drain awaits outside gate, so only an entry that is still the same object is removed
        // and completed.
        foreach (var item in release)
        {
            var failure = await DrainPhysicalRouteAsync(item.Claim).ConfigureAwait(false);
            lock (gate)
            {
                if (!ReferenceEquals(automationRoutes.GetValueOrDefault(item.Route.RouteId), item.Route)) continue;
                automationRoutes.Remove(item.Route.RouteId);
                CompletePhysicalAutomationRoute(item.Route, new(failure == null ? "committed" : "refused", failure,
                    item.Route.Issuer.CorrelationId));
            }
        }
    }
    /// <summary>
    /// Every defined turnout set starts unset.
    /// </summary>
    void InitializeTurnoutSets() { foreach (var id in input.Definition.TurnoutSets.Sets.Keys) turnoutSetStates[id] = false; }
    /// <summary>
    /// Clearing readbacks stops pending observations from setting a state after the reset.
    /// </summary>
    void ResetTurnoutSets()
    {
        foreach (var id in turnoutSetStates.Keys.ToArray()) { dispatchRoutes?.ReleasePathHold(id); turnoutSetStates[id] = false; }
        turnoutSetReadbacks.Clear();
    }
    /// <summary>
    /// Uses the same confirmed-and-newer rule as point readbacks. A set becomes true only if every
    /// point matched, and a mismatch also releases its path hold and logs a warning.
    /// </summary>
    void ObserveTurnoutSetReadbacks(PoweredTurnoutSnapshot? powered)
    {
        foreach (var owned in turnoutSetReadbacks.Values.ToArray())
        {
            if (owned.OffUnconfirmed) continue;
            var rows = owned.Points.Select(point => (Actual: point.Item2,
                Observed: powered?.Positions.GetValueOrDefault(point.Item1),
                Version: point.Item3)).ToArray();
            if (!rows.Any(row => row.Observed is not { Confirmed: true } || row.Observed.ObservationVersion <= row.Version))
            {
                var matches = rows.All(row => row.Observed!.Position == row.Actual);
                turnoutSetStates[owned.SetId] = matches;
                turnoutSetReadbacks.Remove(owned.SetId);
                if (!matches)
                {
                    dispatchRoutes?.ReleasePathHold(owned.SetId);
                    System.Diagnostics.Trace.TraceWarning("Turnout set {0} did not reach every requested position.", owned.SetId);

                }
            }
        }
    }
    /// <summary>
    /// Returns a failure code or null. Guid.Parse throws on a malformed ResourceId instead of
    /// returning a code.
    /// </summary>
    string? ChangePhysicalBlockEndLock(PhysicalDispatchRequest request, Guid actor, bool locking)
    {
        var block = Guid.Parse(request.ResourceId);
        if (RenvaTor.Runtime.Contracts.BlockEndLockProtocol.ParsePosition(request.Position) is not (var endpoint, var slotId))
            return "block_end_lock_slot_invalid";
        var slot = new BlockEndSlot(block, endpoint, slotId);
        lock (gate)
        {
            var failure = world.ChangeBlockEndLock(slot, locking, "operator", actor, null,
                locking ? request.Reason : null, OwnerNow(), out var changed);
            if (failure != null) return failure;
            // Unlocking an unlocked slot is an error, but a lock that changes nothing returns null
            // without bumping dispatchRevision.
            if (!locking && !changed) return "block_end_lock_not_locked";
            if (changed) dispatchRevision++;
            return null;
        }
    }
    /// <summary>
    /// The zone key is resolved under gate and the lock is dropped before the capture overload
    /// runs.
    /// </summary>
    internal Task<NativeBrakingCaptureSnapshot> BeginBrakingCaptureAsync(Guid runId, Guid actor, Guid trainId,
        string referenceLabel, NativeBrakingLoadEvidence load, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(load);
        load.Validate();
        string key;
        lock (gate)
        {
            key = RequireCurrentDirectedBrakingZone(RequireLiveBrakingTrain(actor, trainId)).Key;
        }
        return BeginBrakingCaptureAsync(runId, actor, trainId, key, referenceLabel, load, cancellation);
    }
    /// <summary>
    /// Does the same zone lookup as the capture path without starting a capture.
    /// </summary>
    internal string CurrentDirectedBrakingZoneKey(Guid actor, Guid trainId)
    {
        lock (gate)
            return RequireCurrentDirectedBrakingZone(RequireLiveBrakingTrain(actor, trainId)).Key;
    }
}
