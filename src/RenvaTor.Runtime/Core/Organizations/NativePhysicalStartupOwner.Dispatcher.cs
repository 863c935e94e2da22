/*
 * Handles operator, dispatcher, schedule and automation requests on the physical layout: route
 * requests and releases, signal holds, manual signal aspects, and the refusal checks that guard
 * direct turnout moves. Route requests and releases first wait on the `worldObservation`
 * semaphore, then take `gate` for their checks. Both release the semaphore in a `finally` block. A
 * route request runs its asynchronous dispatch work outside `gate` and takes the lock again
 * afterwards to sync state. Turnout checks share three lazily built caches: the neighbour blocks
 * of each turnout node, the shared-machine table and the fouling geometry. The fouling facts they
 * read are rebuilt per pass by `RefreshTurnoutFoulingLocked`.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>Native dispatcher routes, physical holds, direct manual
/// turnouts, signal handlers, and their shared observation locking.</summary>
internal sealed partial class NativePhysicalStartupOwner
{
    /// <summary>
    /// Builds the one current receipt. A "turnout" action reuses the staged turnout command id when
    /// one is set. An "attest-turnout" action carries the sequence of the latest report whose
    /// saved-state revision is at or below the world's current saved revision. A null failure marks
    /// the receipt "accepted"; anything else marks it "refused".
    /// </summary>
    private void DispatchReceipt(PhysicalDispatchRequest request, string action, Guid actor, string? failure, HostedTurnoutGrant? hostedGrant = null)
    {
        dispatchReceipt = new PhysicalDispatchReceipt(action == "turnout" ? dispatchTurnoutCommandId ?? Guid.NewGuid() : Guid.NewGuid(), action, actor, request.ResourceId, request.TrainId, request.Position,
            request.ManualReport?.RequestId, request.ManualReport?.Evidence,
            action == "attest-turnout" ? dispatchReports.LastOrDefault(row => row.SavedStateRevision <= world.Capture().SavedRevision)?.Sequence : null,
            failure is null ? "accepted" : "refused", failure)
        { TurnoutRules = action == "turnout" ? dispatchTurnoutRules : null, HostedClientId = hostedGrant?.Client.Identity, HostedGrantId = hostedGrant?.Identity };
        // The staged turnout rules and command id are single-use. Clearing them here stops a later
        // receipt of another action from carrying them.
        dispatchTurnoutRules = null;
        dispatchTurnoutCommandId = null;
        dispatchReason = failure;
        // The revision rises on every receipt, whether accepted or refused.
        dispatchRevision++;
    }

    /// <summary>
    /// A refusal still returns the current dispatch snapshot alongside the reason.
    /// </summary>
    private PhysicalDispatchResult DispatchRefused(string reason) => new(false, DispatchSnapshot(), reason);

    /// <summary>The native mirror of the simulation's direct-turnout policy (the
    /// slice that cannot queue): the same refusal for the same layout,
    /// manual interval, and occupancy.</summary>
    private string? DirectTurnoutPolicyRefusal(TurnoutIdentity point, string commandKind, DateTimeOffset? operating = null)
    {
        // The rules object is built once from `input` on first use and reused afterwards.
        directTurnoutRules ??= new NativeDirectTurnoutRules(input);
        if (!TurnoutDefinitions.TryGetValue(point, out var definition)) return "native_physical_turnout_unknown";
        var when = operating ?? PhysicalOperatingTime(OwnerNow());
        var onHome = input.Definition.IsHomeLayout;
        // On the home layout only trains judged to be at this point are passed as control facts.
        // Elsewhere every controlled train is passed.
        return directTurnoutRules.Refusal(point, definition.ControlType, commandKind,
            controls.Values.Where(row => !onHome || TrainAtTurnout(row, point))
                .Select(row => new NativeDirectTurnoutControlFact(row.Definition.TrainId, row.Applied, row.Pending is not null, row.MotionUncertain)).ToImmutableArray(),
            when, TurnoutRuleScope(point, when), input.Definition.OperatingStyle, world.ReadSwitch(point.NodeId));
    }

    /// <summary>Call the route at the throttle.</summary>
    private async Task<string?> RequestPhysicalRouteAsync(PhysicalDispatchRequest request, Guid actor, CancellationToken cancellation,
        DispatcherAssignmentLease? dispatcher = null, string? origin = null, PhysicalAutomaticRun? scheduleRun = null,
        NativePhysicalAutomationInvocation? automationInvocation = null)
    {
        using var physicalPass = NativePhysicalPassScope.Live("a route request reads the world as a dispatcher's does");
        // The first match wins. A dispatcher lease gives "Npc" even with a schedule run present. A
        // schedule run with an automation invocation gives "Automation", and a plain run gives
        // "Schedule". Otherwise the caller's `origin` is used, or "Human" when it is null.
        var ruleOrigin = dispatcher is not null ? "Npc"
            : scheduleRun?.AutomationInvocation is not null ? "Automation"
            : scheduleRun is not null ? "Schedule" : origin ?? "Human";
        NativePhysicalRouteAdmission? admission = null;
        var observing = false;
        try
        {
            // `Guid.Parse` throws on a malformed id before the semaphore is taken. `observing` is
            // still false then, so the `finally` block does not release a semaphore it never
            // acquired.
            var id = Guid.Parse(request.ResourceId);
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            // Set only after the wait succeeds, so a cancelled wait leaves nothing to release.
            observing = true;
            Guid? originBlock = null;
            string? controlledConsist = null;
            NativePhysicalRouteSubject subject;
            RouteClaimState existing;
            lock (gate)
            {
                // An unsuspended automation claim on this route admits only its own issuing
                // invocation, and only while that invocation is still valid. A plain human request
                // from the control operator takes the route over. Every other caller is refused.
                if (automationRoutes.TryGetValue(id, out var otherAuthority) && !otherAuthority.Suspended)
                {
                    if (automationInvocation is not null)
                    {
                        if (otherAuthority.Issuer is null ||
                            !ReferenceEquals(otherAuthority.Issuer, automationInvocation) ||
                            PhysicalAutomationInvocationRefusal(automationInvocation) is not null)
                            return "automation_route_claim_changed";
                    }
                    else if (dispatcher is null && scheduleRun is null && origin is null && actor == controlOperator)
                        TakeOverPhysicalAutomationRoute(id);
                    else return "automation_route_claim_changed";
                }
                if (!DispatchPlans.TryGetValue(id, out var plan)) return "native_physical_route_unknown";
                if (plan.RefusalReason is { } refusal) return refusal;
                var state = world.Capture();
                // With no dispatcher, no schedule run and no train, the route is requested
                // unbound. Any other caller must name a train that exists in the captured state.
                if (dispatcher is null && scheduleRun is null && !request.TrainId.HasValue)
                {
                    subject = NativePhysicalRouteSubject.Unbound;
                    controlledConsist = "";
                }
                else
                {
                    if (request.TrainId is not { } trainId || !state.Trains.TryGetValue(trainId, out var train))
                        return "native_physical_train_placement_required";
                    var consistId = train.ConsistId;
                    controlledConsist = consistId.ToString("D");
                    subject = NativePhysicalRouteSubject.Bound(train.Placement.TrainId, consistId);
                    // The origin block is recorded only when the train already stands on one of
                    // the route's blocks. That block must also be confirmed for the train's
                    // consist.
                    if (plan.Blocks.Contains(train.Placement.CurrentBlockId))
                    {
                        if (!OriginConfirmed(state, train.Placement.CurrentBlockId, train.ConsistId))
                            return "native_physical_route_origin_unconfirmed";
                        originBlock = train.Placement.CurrentBlockId;
                    }
                }
                // Manual turnouts on the plan each add a command to the history. Example: 120
                // recorded requests plus 9 manual turnouts gives 129, which exceeds 128 and is
                // refused. The second limit adds the reports and the Pending or TimedOut requests
                // to the same manual count.
                var manualCommands = plan.Turnouts.Count(row => TurnoutDefinitions.GetValueOrDefault(row.Key)?.ControlType == TurnoutControlType.Manual);
                if (dispatchRequests.Length + manualCommands > 128 ||
                    dispatchReports.Length + dispatchRequests.Count(row => row.State is "Pending" or "TimedOut") + manualCommands > 256)
                    return "native_physical_manual_history_capacity";
                existing = dispatchRoutes.Snapshot().Claims[id];
                // Rules and admission are evaluated only for a fresh claim. A claim already past
                // Idle continues its owned route outside the lock.
                if (existing.Phase == SignalRoutePhase.Idle)
                {
                    var ruleReason = PhysicalRouteRuleRefusal(id, subject, ruleOrigin, state, true, out var ruleDecision);
                    if (ruleReason is not null) return ruleReason;
                    admission = TryCreatePhysicalRouteAdmission(id, subject, ruleOrigin, state, out var rejectedPlan, null, false);
                    if (admission is null) return rejectedPlan;
                    // An automation invocation reached through a schedule run is re-checked. It is
                    // then attached to the admission with the run's stop token.
                    var invocation = scheduleRun?.AutomationInvocation;
                    if (invocation is not null && PhysicalAutomationInvocationRefusal(invocation) is { } automationRefusal)
                        return automationRefusal;
                    if (invocation is not null)
                    {
                        admission.AutomationInvocation = invocation;
                        admission.AutomationCancellation = scheduleRun!.Stop.Token;
                    }
                }
            }
            // This branch runs after `gate` is released, so the owned-route continuation awaits
            // without holding the lock.
            if (existing.Phase != SignalRoutePhase.Idle)
                return await ContinueOwnedPhysicalRouteAsync(id, subject, controlledConsist, subject.TrainId, ruleOrigin,
                    dispatcher, existing, cancellation, scheduleRun, automationInvocation).ConfigureAwait(false);
            // The actor is chosen in order: the dispatcher's actor, then the automation
            // invocation's, then the schedule run's invocation's. When none applies, a manual
            // switch actor is built from the operator's id. The final flag is true only for
            // schedule-origin requests.
            var result = await dispatchRoutes.RequestAsync(Scope.RuntimeId, id, controlledConsist, originBlock,
                dispatcher?.Actor ?? automationInvocation?.Actor ?? scheduleRun?.AutomationInvocation?.Actor ?? new ManualSwitchActor(actor.ToString("D"), "Physical operator", true),
                5d, 1d, cancellation, admission, ruleOrigin == "Schedule").ConfigureAwait(false);
            var refusalReason = await DrainPhysicalRouteAsync(result).ConfigureAwait(false);
            // The final denial is applied only when a fresh admission was created, after draining
            // has produced the outcome.
            if (admission is not null)
                ApplyPhysicalRouteFinalDenial(admission);
            lock (gate)
            {
                // The route origin is remembered only while the claim still holds resources and
                // has a tenure id. A refused or released claim records nothing.
                var claim = dispatchRoutes.Snapshot().Claims.GetValueOrDefault(id);
                if (claim is not null && RouteClaimPolicy.ClaimsResources(claim.Phase) &&
                    claim.TenureId is { } currentTenure)
                    RememberPhysicalRouteOrigin(id, currentTenure, subject, ruleOrigin);
                SyncDispatchRequests();
                // Ready routes are activated only when this request succeeded. Pruning of
                // remembered origins runs either way.
                if (refusalReason is null)
                    ActivateReadyPhysicalRoutes();
                PrunePhysicalRouteOrigins();
            }
            return refusalReason;
        }
        finally
        {
            // Runs on every exit path, including early refusals and exceptions, so a created
            // admission attempt is always retired.
            admission?.RetireAttempt();
            if (observing)
                worldObservation.Release();
        }
    }

    /// <summary>The operator's release of a physical route.</summary>
    private async Task<string?> ReleasePhysicalRouteAsync(PhysicalDispatchRequest request, CancellationToken cancellation)
    {
        // The id is parsed before the wait, so a malformed id throws without taking the semaphore.
        var id = Guid.Parse(request.ResourceId);
        ObservationWaitSeam?.Invoke();
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        RouteRuntimeResult result;
        try
        {
            lock (gate)
            {
                if (!DispatchPlans.TryGetValue(id, out var plan)) return "native_physical_route_unknown";
                // Any automation claim is taken over first. The ownership checks that follow then
                // see the route as the operator's, unless a dispatcher, automation or schedule
                // still holds it.
                TakeOverPhysicalAutomationRoute(id);
                if (dispatchRoutes.DispatcherOwned(id)) return "dispatcher_human_takeover_required";
                if (dispatchRoutes.AutomationOwned(id)) return "automation_route_takeover_required";
                if (scheduleRuns.Values.Any(row => row.HoldsRoute(id))) return "native_physical_schedule_route_owned";
                var blocks = world.Capture().Blocks;
                // A block whose occupancy is unknown blocks release just as an occupied one does.
                if (plan.Blocks.Any(block => !BlockOccupancyJudgment.KnownClear(blocks, block)))
                    return "native_physical_route_release_occupied_or_unknown";
                if (InterlockingRouteRuntime.SwitchHeld(plan, world.ReadSwitch) is { } switchReason) return switchReason;
                result = dispatchRoutes.ReleaseByOperator(Scope.RuntimeId, id);
            }
        }
        finally
        {
            // The semaphore is released before draining, so the drain runs without holding the
            // world observation.
            worldObservation.Release();
        }
        return await DrainPhysicalRouteAsync(result).ConfigureAwait(false);
    }

    // =====================================================================
    // PHYSICAL BLOCKS: Train Occupancy.
    // =====================================================================
    private string? PhysicalPointRefusal(TurnoutIdentity point, bool allowManual = false, Guid? pathHoldId = null)
    {
        // A point shares a machine with its siblings, so the point itself is checked first and
        // then each sibling. The first refusal found is returned.
        var direct = PhysicalPointRefusalCore(point, allowManual, pathHoldId);
        if (direct is not null) return direct;
        foreach (var coupled in SharedMachines().Siblings(point))
        {
            var sibling = PhysicalPointRefusalCore(coupled, allowManual, pathHoldId);
            if (sibling is not null) return sibling;
        }
        return null;
    }
    /// <summary>One shared junction is one physical thing: the siblings share
    /// one machine. The cache is rebuilt only when the committed table is
    /// replaced, so the per-pass read stays constant-time as the layout grows.</summary>
    private SharedTurnoutMachines SharedMachines()
    {
        var definitions = TurnoutDefinitions;
        // The cache is tied by reference to the committed definitions table. Two threads racing on
        // a replaced table may each build one; both are built from the same table, and the later
        // write is kept.
        var cached = Volatile.Read(in sharedMachines);
        if (cached is not null && ReferenceEquals(cached.Definitions, definitions)) return cached.Machines;
        var fresh = new SharedMachineCache(definitions, SharedTurnoutMachines.Build(definitions));
        Volatile.Write(ref sharedMachines, fresh);
        return fresh.Machines;
    }

    private string? PhysicalPointRefusalCore(TurnoutIdentity point, bool allowManual, Guid? pathHoldId)
    {
        // The checks run in a fixed order, and the first refusal is returned. A pending episode
        // save refuses every point.
        if (world.EpisodeSavePending) return "episode_context_save_required";
        var held = dispatchRoutes?.CapturePathHolds().Values.FirstOrDefault(row => row.Points.ContainsKey(point));
        // A path hold on the point refuses the move unless the caller passes that same hold's id.
        if (held is not null && held.HoldId != pathHoldId) return "native_physical_turnout_path_held";
        if (!TurnoutDefinitions.TryGetValue(point, out var definition)) return "native_physical_turnout_unknown";
        // Unless `allowManual` is set, only powered points may be moved directly.
        if (!allowManual && definition.ControlType != TurnoutControlType.Powered)
            return "native_physical_manual_report_required";
        // Any claim in a resource-holding phase whose plan includes this point refuses the move.
        if (dispatchRoutes is not null &&
            dispatchRoutes.Snapshot().Claims.Any(row => RouteClaimPolicy.ClaimsResources(row.Value.Phase) && DispatchPlans[row.Key].Turnouts.ContainsKey(point)))
            return "native_physical_turnout_route_claimed";
        if (world.Capture().FreightProtection.FouledTurnoutNodeIds.Contains(point.NodeId))
            return "native_physical_freight_point_fouled";
        if (world.TrackWorkFoulsTurnout(point.NodeId))
            return "simulation_track_work_protected";
        if (world.UntrustedResetTurnouts().Contains(point)) return "turnout_not_reset_since_connection_came_online";
        // Occupancy applies on the home layout only, and not to a move
        // made under a path hold.
        if (input.Definition.IsHomeLayout && pathHoldId is null && PhysicalTurnoutOccupiedReason(point) is { } occupied) return occupied;
        // The command kind passed on depends on whether a manual move was allowed.
        return DirectTurnoutPolicyRefusal(point, allowManual ? "manual-request" : PhonePoweredTurnout);
    }

    // =====================================================================
    // PHYSICAL HOLD AND THROTTLE-INHERITED physical OPERATION.
    // =====================================================================
    /// <summary>Lazily resolved cache, keyed by node id: the stage's definition
    /// is immutable and a future runtime activation builds a new stage, so a
    /// stale key can never be read while its stage is current.</summary>
    private Dictionary<Guid, Guid[]>? turnoutNeighbourBlocks;

    /// <summary>Every physical block reachable from the point's own node
    /// through non-block nodes only, the node walk passing through a turnout
    /// node without predicting its position.</summary>
    private Guid[] TurnoutNeighbourBlocks(TurnoutIdentity point)
    {
        // The walk is breadth-first from the point's node. Block nodes are collected but not
        // walked through; other nodes are queued. The walk stops once 64 nodes have been seen, and
        // the result reached by then is cached. Example: with edges T–C, C–B1 and T–B2, where B1
        // and B2 are blocks, the result is {B1, B2}.
        turnoutNeighbourBlocks ??= [];
        if (turnoutNeighbourBlocks.TryGetValue(point.NodeId, out var cached)) return cached;
        var blocks = input.Definition.Blocks.Select(row => row.BlockId).ToHashSet();
        var edges = input.Definition.Edges;
        var result = new HashSet<Guid>();
        var seen = new HashSet<Guid> { point.NodeId };
        var queue = new Queue<Guid>();
        queue.Enqueue(point.NodeId);
        while (queue.Count > 0 && seen.Count <= 64)
        {
            var node = queue.Dequeue();
            // Each dequeued node scans the full edge list; the per-node cache keeps this cost to a
            // single walk per point.
            foreach (var edge in edges.Where(row => row.SourceNodeId == node || row.TargetNodeId == node))
            {
                var next = edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;
                if (!seen.Add(next)) continue;
                if (blocks.Contains(next)) result.Add(next);
                else queue.Enqueue(next);
            }
        }
        return turnoutNeighbourBlocks[point.NodeId] = result.ToArray();
    }

    private string? PhysicalTurnoutOccupiedReason(TurnoutIdentity point)
    {
        var neighbours = TurnoutNeighbourBlocks(point);
        var state = world.Capture();
        // Only known, occupied neighbour blocks count here; unknown occupancy does not refuse at
        // this step.
        if (neighbours.Any(id =>
            state.Blocks.TryGetValue(id, out var occupancy) && occupancy.Known && occupancy.Occupied))
            return TurnoutOccupied;
        if (!controls.Values.Any(train => TrainAtTurnout(train, point))) return null;
        // When a train is at the point, an unknown or non-powered point, or a powered one
        // confirmed off Straight, reports occupied. A powered point that is unconfirmed or
        // confirmed Straight reports unconfirmed under the train.
        return !(TurnoutDefinitions.TryGetValue(point, out var definition) &&
            definition.ControlType == TurnoutControlType.Powered) ||
            (ControlPointPositions().TryGetValue(point, out var position) &&
            position.Confirmed && position.Position != TurnoutPosition.Straight)
            ? TurnoutOccupied : TurnoutUnconfirmedUnderTrain;
    }

    /// <summary>Whether a train's placement places it over the point's node:
    /// on an edge touching it, fouling it, able to foul it from behind, having
    /// passed it while ahead, or in one of its neighbouring blocks.</summary>
    private bool TrainAtTurnout(PhysicalTrainControl train, TurnoutIdentity point)
    {
        var position = train.Position;
        if (input.Definition.Edges.Any(row => row.Id == position.EdgeId &&
                (row.SourceNodeId == point.NodeId || row.TargetNodeId == point.NodeId))) return true;
        if (train.FouledTurnoutNodeIds.Contains(point.NodeId)) return true;
        // When the stored fouling facts were computed for an older position and the train is off a
        // block, the foulable-behind set is recomputed here. If the geometry cannot be built, the
        // `?? true` treats the train as at the point.
        if (!ReferenceEquals(train.FouledFor, position) && position.BlockId is null &&
            (TurnoutFoulingGeometry()?.FoulableBehind(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge,
                NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, world.Capture(), train.Definition.TrainId)).Contains(point.NodeId) ?? true)) return true;
        // Without an estimator this test is false.
        if (controlEstimator?.Graph.PassedWhileAhead(position).Any(row => row.NodeId == point.NodeId) ?? false) return true;
        return position.BlockId is { } block && Array.IndexOf(TurnoutNeighbourBlocks(point), block) >= 0;
    }

    /// <summary>The shared geometry, built once and kept: its derivations are
    /// pure functions of the layout and the train-independent half of its
    /// cache pays for itself across every train of a pass instead of being
    /// rebuilt per train.</summary>
    private NativePhysicalFreightGeometry? TurnoutFoulingGeometry()
    {
        if (turnoutFoulingGeometry is not null) return turnoutFoulingGeometry;
        // A layout the geometry rejects yields null without caching. The field stays null, so the
        // build is tried again on the next call.
        try { return turnoutFoulingGeometry = new NativePhysicalFreightGeometry(input.Definition); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>Recomputes which turnout nodes each train off a block is
    /// fouling on the home layout: the body's reconstructed footprint when its
    /// length is measured, otherwise every node it could foul from behind, or
    /// every turnout node when the geometry cannot be built.</summary>
    private void RefreshTurnoutFoulingLocked(BlockOccupancyTick pass)
    {
        // Fouling is tracked only on the home layout, and only when there are trains under
        // control.
        if (!input.Definition.IsHomeLayout || controls.Count == 0) return;
        var state = CaptureWorld(pass);
        var positions = PointPositions();
        var geometry = TurnoutFoulingGeometry();
        foreach (var train in controls.Values)
        {
            var position = train.Position;
            // Keyed to the estimate that produced these facts.
            train.FouledFor = position;
            train.FouledTurnoutNodeIds = [];
            if (position.BlockId is not null) continue;
            if (geometry is null)
            {
                // Without geometry every turnout node counts as fouled, which keeps refusals on
                // the blocking side.
                train.FouledTurnoutNodeIds = TurnoutDefinitions.Keys.Select(id => id.NodeId).Distinct().ToImmutableArray();
                continue;
            }
            var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, train.Definition.TrainId);
            // A body reconstruction needs a clean estimate (no reason) and a measured length. If
            // the geometry rejects the reconstruction, control falls through to the
            // foulable-behind set below.
            if (position.Reason is null && length is { } trainLength)
            {
                try
                {
                    train.FouledTurnoutNodeIds = geometry.Reconstruct(position.EdgeId, position.OffsetMm,
                        position.ForwardAlongEdge, trainLength, positions).FouledTurnoutNodeIds;
                    continue;
                }
                catch (InvalidDataException) { }
            }
            // This line is reached when the length is unmeasured, the estimate carries a reason,
            // or the reconstruction failed.
            train.FouledTurnoutNodeIds = geometry.FoulableBehind(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, length);
        }
    }

    private string? ChangePhysicalHold(PhysicalDispatchRequest request, Guid actor, bool hold)
    {
        var id = Guid.Parse(request.ResourceId);
        lock (gate)
        {
            if (!controlSignals.Snapshot().ContainsKey(id)) return "native_physical_signal_unknown";
            if (hold)
            {
                // Holding again a signal you already hold succeeds without change; a hold owned by
                // another operator is refused.
                if (dispatchHolds.TryGetValue(id, out var own))
                    return own.Operator == actor ? null : "native_physical_signal_held_by_other_operator";
                AddDispatchHold(id, actor);
            }
            else
            {
                // A dispatcher's hold taken over by this operator releases as
                // the operator's own.
                var inherited = ReleaseInheritedPhysicalHold(id, actor);
                // If an inherited hold was released and the operator has no hold of its own, the
                // request succeeds.
                if (!dispatchHolds.TryGetValue(id, out var owned) || owned.Operator != actor)
                    return inherited ? null : "native_physical_signal_owned_hold_required";
                // The lease is released with its token before the entry is removed, so the local
                // record never outlives the signal-side hold.
                controlSignals.Holds.Release(owned.Lease, owned.Token);
                dispatchHolds.Remove(id);
            }
            return null;
        }
    }

    private string? SetPhysicalSignalAspect(PhysicalDispatchRequest request, Guid actor)
    {
        var id = Guid.Parse(request.ResourceId);
        lock (gate)
        {
            if (controlSignals is null || !controlSignals.Snapshot().ContainsKey(id)) return "native_physical_signal_unknown";
            // A refusal from the signal layer is returned unchanged, and aspects are recorded only
            // after a successful set.
            if (controlSignals.SetManualAspect(id, request.Position, actor) is { } reason) return reason;
            RecordPhysicalSignalAspects();
            return null;
        }
    }
}
