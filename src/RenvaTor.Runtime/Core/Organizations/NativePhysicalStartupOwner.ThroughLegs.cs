/*
 * Folds consecutive schedule legs into one through leg when intermediate stops have no waiting
 * time or start delay, then releases the routes those folded legs used once they have been passed.
 * ComposeThrough walks forward with PassesThrough, checks entry, block-end locks and NextLegHeld
 * for each candidate, and merges legs with Fold. ReleasePassedRoutesAsync and Unfold later act on
 * the stored Through and ThroughEnd. The class also refreshes passenger reservations, revokes
 * freight coupling grants whose parked cuts became unsafe, and runs phone cab commands. Those
 * commands are admitted under the shared gate and awaited outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using RenvaTor.Runtime.Contracts;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns an empty set unless a live operating session is running with conductors present.
    /// Otherwise it keeps each live passenger conductor that has a captured state row pairing it
    /// with an engineer job that has an actor and a non-terminal stage.
    /// </summary>
    private ImmutableHashSet<Guid> LivePhysicalPassengerConductors()
    {
        if (!controlActive || controlEnding || operatingStatus != "active" ||
            operatingProfile != "OperatingSession" || physicalConductors is null)
            return ImmutableHashSet<Guid>.Empty;
        var liveEngineers = physicalJobs.Values.Where(job => job.Actor is not null &&
            !JobTerminal(job.State.Stage)).Select(job => job.State.JobId).ToHashSet();
        return physicalConductors.LivePassengerConductorIds().Where(id =>
            physicalConductors.CaptureState().Any(row => row.ConductorJobId == id &&
                liveEngineers.Contains(row.EngineerJobId))).ToImmutableHashSet();
    }
    /// <summary>
    /// Yields null rather than an empty set when no live operating session is running, so callers
    /// can tell "not live" from "live but no conductors". A missing conductor service still yields
    /// an empty set.
    /// </summary>
    private ISet<Guid> LivePassengerConductorsForRecord() =>
        !controlActive || controlEnding || operatingStatus != "active" ||
        operatingProfile != "OperatingSession"
            ? null
            : LivePhysicalPassengerConductors();

    /// <summary>
    /// Passing false gives ApplyPassengerReservations a null live set. The ground procedure
    /// delegate reads controls and the owner clock each time it runs. Its Stopped fact reflects the
    /// train's state at call time, not at refresh time.
    /// </summary>
    private void RefreshPassengerReservations(bool live)
    {
        if (physicalConductors is null) return;
        world.ApplyPassengerReservations(physicalConductors.CaptureState(),
            live ? LivePhysicalPassengerConductors() : null);
        world.ApplyGroundProtection(physicalConductors.CaptureState());
        physicalConductors.GroundProcedure = facts => PhysicalGroundRules.Refusal(facts with
        {
            Stopped = controls.TryGetValue(facts.TrainId, out var train) &&
                PhysicalTrainStopped(train)
        }, PhysicalOperatingTime(OwnerNow()));
    }

    /// <summary>
    /// A parked cut is revoked when any car in it is newly unsecured, when it was secured for
    /// pickup and no longer is, or when a baggage or cargo handling window newly opens on one of
    /// its cars. Example: car X is unsecured after but not before and sits in cut C, so C is
    /// revoked. A conductor with no earlier row counts as having empty equipment, so every
    /// unsecured car counts as new.
    /// </summary>
    private void RevokeUnsafeParkedCoupling(ImmutableArray<OrganizationConductorJobState> before,
        ImmutableArray<OrganizationConductorJobState> after)
    {
        HashSet<Guid> revoked = [];
        foreach (var next in after)
        {
            var equipment = OrganizationOperatingSessionStateReader.ServiceEquipment(next);
            var previous = before.FirstOrDefault(row => row.ConductorJobId == next.ConductorJobId);
            var priorEquipment = previous is null ? OrganizationConductorServiceEquipmentState.Empty :
                OrganizationOperatingSessionStateReader.ServiceEquipment(previous);
            // Default ImmutableArrays throw on enumeration, so each one is replaced with Empty
            // before Contains or Any is used.
            var priorUnsecured = priorEquipment.UnsecuredUnitIds.IsDefault
                ? ImmutableArray<Guid>.Empty : priorEquipment.UnsecuredUnitIds;
            var priorCuts = priorEquipment.ParkedCuts.IsDefault
                ? ImmutableArray<SimulationServiceParkedCut>.Empty : priorEquipment.ParkedCuts;
            var unsecured = equipment.UnsecuredUnitIds.IsDefault
                ? ImmutableArray<Guid>.Empty : equipment.UnsecuredUnitIds;
            var cuts = equipment.ParkedCuts.IsDefault
                ? ImmutableArray<SimulationServiceParkedCut>.Empty : equipment.ParkedCuts;
            foreach (var cut in cuts)
            {
                var priorCut = priorCuts.FirstOrDefault(row => row.CutId == cut.CutId);
                if (cut.CarIds.Any(id => unsecured.Contains(id) && !priorUnsecured.Contains(id)) ||
                    (priorCut is not null && priorCut.SecuredForPickup && !cut.SecuredForPickup))
                    revoked.Add(cut.CutId);
            }
            // A window counts as newly opened only if no earlier window for the same rolling stock
            // was open.
            var priorWindows = previous?.Passenger?.Baggage?.Handling.IsDefault == false
                ? previous.Passenger.Baggage.Handling : ImmutableArray<SimulationBaggageHandling>.Empty;
            foreach (var window in next.Passenger?.Baggage?.Handling.IsDefault == false
                ? next.Passenger.Baggage.Handling
                : ImmutableArray<SimulationBaggageHandling>.Empty)
            {
                if (!window.Open || priorWindows.Any(row => row.RollingStockId ==
                        window.RollingStockId && row.Open))
                    continue;
                foreach (var cut in equipment.ParkedCuts.IsDefault
                    ? ImmutableArray<SimulationServiceParkedCut>.Empty
                    : equipment.ParkedCuts)
                    if (cut.CarIds.Contains(window.RollingStockId))
                        revoked.Add(cut.CutId);
            }
            var priorCargo = previous?.StationCargo?.Handling.IsDefault == false
                ? previous.StationCargo.Handling : ImmutableArray<SimulationBaggageHandling>.Empty;
            foreach (var window in next.StationCargo?.Handling.IsDefault == false
                ? next.StationCargo.Handling : ImmutableArray<SimulationBaggageHandling>.Empty)
                if (window.Open && !priorCargo.Any(row => row.RollingStockId == window.RollingStockId && row.Open))
                    foreach (var cut in equipment.ParkedCuts.IsDefault
                        ? ImmutableArray<SimulationServiceParkedCut>.Empty : equipment.ParkedCuts)
                        if (cut.CarIds.Contains(window.RollingStockId))
                            revoked.Add(cut.CutId);
        }
        // When nothing was revoked, freightCoupling is left untouched.
        if (revoked.Count == 0) return;
        // Iterating over a ToArray copy allows entries to be removed from freightCoupling inside
        // the loop.
        foreach (var grant in freightCoupling.ToArray())
            if (revoked.Contains(grant.Value.CutId)) freightCoupling.Remove(grant.Key);
    }

    /// <summary>
    /// A null pass takes an unscoped capture; otherwise the capture is tied to that occupancy tick.
    /// </summary>
    private NativePhysicalWorldSnapshot CaptureWorld(BlockOccupancyTick pass) => pass is null
        ? world.Capture() : world.Capture(pass);
    private ImmutableArray<FreshOccupiedReport> FreshOccupiedReports(BlockOccupancyTick pass) => pass is null
        ? world.CaptureFreshOccupiedReports() : world.CaptureFreshOccupiedReports(pass);

    /// <summary>
    /// Requires a following leg and a leg with zero wait and zero start delay. Example: with three
    /// legs, index 1 can pass through if both delays are zero, but index 2 never can.
    /// </summary>
    internal static bool PassesThrough(NativePhysicalSchedulePlan plan, int index) =>
        index + 1 < plan.Legs.Length && plan.Legs[index] is { WaitingTimeMs: 0, AdditionalStartDelayMs: 0 };
    internal long ThroughCompositionsForTests => Interlocked.Read(ref throughCompositions);
    /// <summary>
    /// Returns the last folded leg when the run is composed, otherwise the current leg.
    /// </summary>
    private static int LastLegIndex(PhysicalAutomaticRun run) => run.ThroughEnd ?? run.Index;

    /// <summary>
    /// The counter is bumped on every attempt that gets past the guard, even when nothing folds.
    /// Example: at Index 2, legs 2 and 3 have zero delays and leg 4 waits. Legs 3 and 4 are folded
    /// in, so ThroughEnd becomes 4 and the composite carries leg 4's waiting time.
    /// </summary>
    private void ComposeThrough(PhysicalAutomaticRun run, BlockOccupancyTick pass)
    {
        if (run.IsRunTo || run.Through is not null || dispatchRoutes is null) return;
        Interlocked.Increment(ref throughCompositions);
        var definition = ScheduleSource(run);
        var index = run.Index;
        var composed = run.Plan.Legs[index];
        // Compose only through points without waiting time or start delay.
        while (PassesThrough(run.Plan, index))
        {
            var next = run.Plan.Legs[index + 1];
            // Folding stops at the first leg that is refused, not yet held, or cannot be merged.
            // Everything folded so far is kept.
            if (PhysicalEntryRefusal(definition, next.DestinationBlockId) is not null ||
                world.BlockEndLockRefusal(world.LegSlots(next)) is not null ||
                !NextLegHeld(run, next, pass)) break;
            var folded = Fold(composed, next);
            if (folded is null) break;
            composed = folded;
            index++;
        }
        // If no leg folded, the run keeps its current leg, braking and dirty flag.
        if (index == run.Index) return;
        run.Through = composed;
        run.ThroughEnd = index;
        // Braking is rebuilt only after Through and ThroughEnd are assigned.
        run.Braking = new NativePhysicalScheduleBraking(controlSpeeds, run.Leg,
            run.Plan.TrainId, run.Train.Position.LocomotiveId);
        scheduleDirty = true;
    }

    private bool NextLegHeld(PhysicalAutomaticRun run, NativePhysicalScheduleLeg next,
        BlockOccupancyTick pass)
    {
        // A found leg's readiness is decided by FoundLegReady alone. A leg with a route needs that
        // route to be ahead and claimed by this consist in RouteLocked or PathHeld. The route must
        // also be unrestricted, with a tenure whose output is complete and whose points are
        // confirmed. A leg without a route needs a block hold instead.
        if (IsFoundLeg(run, next.Index)) return FoundLegReady(run, next.Index);
        if (next.RouteId is Guid route)
        {
            if (!run.AheadRoutes.Contains(route)) return false;
            var snapshot = dispatchRoutes.Snapshot();
            // The claim's train id is compared with the consist id in "D" Guid format, the same
            // format used when holds and releases are requested.
            if (!snapshot.Claims.TryGetValue(route, out var claim) ||
                claim.TrainId != run.Plan.ConsistId.ToString("D") ||
                claim.Phase is not (SignalRoutePhase.RouteLocked or SignalRoutePhase.PathHeld) ||
                snapshot.OperatingRuleRestrictedRoutes.Contains(route))
                return false;
            return claim.TenureId is { } tenure && !dispatchRoutes.HasIncompleteOutput(tenure) &&
                dispatchRoutes.RoutePointsConfirmed(route);
        }
        return HoldThroughBlock(run, next.DestinationBlockId, pass) is null;
    }
    /// <summary>
    /// Tolerates a "route_path_block_occupied" refusal when the captured block is known and
    /// unoccupied. Any other refusal is returned unchanged.
    /// </summary>
    private string DepartureBlockRefusal(PhysicalAutomaticRun run, BlockOccupancyTick pass)
    {
        var block = run.Leg.DestinationBlockId;
        var reason = HoldThroughBlock(run, block, pass);
        if (reason is null) return null;
        if (reason == "route_path_block_occupied" &&
            world.Capture(pass).Blocks.GetValueOrDefault(block) is { Known: true, Occupied: false })
            return null;
        return reason;
    }

    private string HoldThroughBlock(PhysicalAutomaticRun run, Guid block, BlockOccupancyTick pass)
    {
        var holdId = ScheduleReservationHold.BlockHoldId(run.Id);
        // When the run's hold already covers the block, the method returns null at once, with no
        // hold change and no dirty flag.
        if (dispatchRoutes.CapturePathHolds().TryGetValue(holdId, out var current) &&
            current.Blocks.Contains(block)) return null;
        var dark = input.Definition.Blocks.Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
        var occupiedByTrain = CaptureWorld(pass).Trains
            .GetValueOrDefault(run.Plan.TrainId)?.Placement.OccupiedBlockIds.ToHashSet() ?? [];
        var train = run.Plan.ConsistId.ToString("D");
        // The coupling check runs first. Only when it passes is the existing hold extended or a
        // new one acquired. Dark-territory blocks and blocks the train already occupies are passed
        // along with the request.
        var coupling = world.CouplingRouteRefusal(run.Plan.TrainId, [block], out var couplingBehavior) ??
            (current is not null
                ? dispatchRoutes.ExtendPathHold(Scope.RuntimeId, holdId, train, [block], [], dark,
                    occupiedByTrain, couplingBehavior)
                : dispatchRoutes.AcquirePathHold(Scope.RuntimeId, holdId, train, [block], [],
                    dark, occupiedByTrain, false, couplingBehavior));
        // A newly acquired or extended hold marks the schedule for another pass.
        if (coupling is null) scheduleDirty = true;
        return coupling;
    }

    /// <summary>
    /// Returns null when the direction differs, the legs are not contiguous in blocks, the next leg
    /// has no spans, or a turnout needs two positions. Example: T1 Normal plus T1 Normal and T2
    /// Reverse merges to {T1 Normal, T2 Reverse}, but a T1 Reverse in the next leg refuses. The
    /// result keeps the first leg's index, origin, route and start distance. It takes the next
    /// leg's destination, delays, stop target and markers.
    /// </summary>
    internal static NativePhysicalScheduleLeg Fold(NativePhysicalScheduleLeg first,
        NativePhysicalScheduleLeg next)
    {
        if (first.Forward != next.Forward || first.DestinationBlockId != next.OriginBlockId ||
            next.Spans.IsDefaultOrEmpty) return null;
        var points = first.RequiredPoints.ToBuilder();
        foreach (var (turnout, position) in next.RequiredPoints)
        {
            if (points.TryGetValue(turnout, out var existing))
            {
                if (existing != position) return null;
            }
            else points[turnout] = position;
        }
        var spans = next.Spans;
        // A span on the shared junction edge is dropped to avoid duplication, but only if it runs
        // the same way along that edge.
        if (spans[0].EdgeId == first.Spans[^1].EdgeId)
        {
            if (spans[0].AlongEdge != first.Spans[^1].AlongEdge) return null;
            spans = spans.RemoveAt(0);
        }
        return new NativePhysicalScheduleLeg(first.Index, first.FromMemberId,
            next.ToMemberId, first.OriginBlockId, next.DestinationBlockId,
            first.RouteId, first.Forward, first.Spans.AddRange(spans),
            first.StartDistanceMm, true, next.WaitingTimeMs,
            next.AdditionalStartDelayMs, next.StopTarget, points.ToImmutable())
        { MarkerStop = next.MarkerStop, ListedMarkers = next.ListedMarkers };
    }

    /// <summary>
    /// Covers the routes of legs Index+1 through ThroughEnd. Example: at Index 2 with ThroughEnd 4,
    /// Skip(3).Take(2) selects legs 3 and 4. Routes owned by the run or used again after the fold
    /// are kept.
    /// </summary>
    private async Task ReleasePassedRoutesAsync(PhysicalAutomaticRun run)
    {
        var releases = new List<RouteRuntimeResult>();
        // Mutate state and capture release results under one guard; drain the
        // physical outputs afterwards.
        lock (gate)
        {
            if (run.ThroughEnd is not { } fold || dispatchRoutes is null) return;
            var train = run.Plan.ConsistId.ToString("D");
            var claims = dispatchRoutes.Snapshot().Claims;
            var remaining = run.Plan.Legs.Skip(fold + 1).Select(leg => leg.RouteId).OfType<Guid>().ToHashSet();
            foreach (var id in run.Plan.Legs.Skip(run.Index + 1).Take(fold - run.Index).Select(leg => leg.RouteId).OfType<Guid>().Distinct())
            {
                if (id == run.OwnedRoute || remaining.Contains(id)) continue;
                // Routes are dropped from AheadRoutes even when no release follows, for example
                // when the claim is gone or belongs to another train.
                run.AheadRoutes.Remove(id);
                if (!claims.TryGetValue(id, out var claim) || !RouteClaimPolicy.ClaimsResources(claim.Phase) ||
                    claim.TrainId != train) continue;
                releases.Add(dispatchRoutes.ReleaseForSchedule(Scope.RuntimeId, id, train, run.Id, []));
            }
            scheduleDirty = true;
        }
        // Draining awaits, which cannot happen inside the lock, so release results are gathered
        // first and drained here.
        foreach (var route in releases) await DrainPhysicalRouteAsync(route).ConfigureAwait(false);
    }

    internal IReadOnlySet<Guid> ScheduleBlockHoldForTests(Guid runId)
    {
        lock (gate) return dispatchRoutes?.CapturePathHolds().GetValueOrDefault(
            ScheduleReservationHold.BlockHoldId(runId))?.Blocks as IReadOnlySet<Guid> ?? new HashSet<Guid>();
    }

    /// <summary>
    /// Moves Index to the last folded leg so the next advance continues after the composite.
    /// </summary>
    private static void Unfold(PhysicalAutomaticRun run)
    {
        if (run.ThroughEnd is not { } fold) return;
        run.Index = fold;
        run.Through = null;
        run.ThroughEnd = null;
    }

    internal Action<NativePhysicalPassTiming> PassTimingSeam { get; set; }
    /// <summary>
    /// Does nothing when timing stamps are not being collected.
    /// </summary>
    private static void PassStamp(long[] stamps, int index)
    {
        if (stamps is not null) stamps[index] = Stopwatch.GetTimestamp();
    }
    internal Action BeforeStopObservationSourceCaptureForTests { get; set; }
    // A cancelled request has ended its bounded waiter; never let its old
    // thread complete a current result.
    private bool PendingStopCommandCurrentLocked(PhysicalTrainControl train)
    {
        var pending = train.PendingStopCommand;
        // The pending command is current only if it matches the generation and is the same
        // completion object as train.Pending. It must also be not yet completed, not cancelled,
        // and still backed by the current runtime source tenure.
        return pending is not null && pending.Generation == train.Generation &&
            ReferenceEquals(pending.Completion, train.Pending) &&
            !pending.Completion.IsCompleted && !pending.Cancellation.IsCancellationRequested &&
            files.IsCurrentRuntimeSourceTenure(input, pending.Source, pending.SourceProof);
    }

    internal Task<NativePhoneCommandResult> CommandPhoneThrottleAsync(NativePhoneTrainGrant grant,
        int virtualAddress, int speedStep, bool forward, Guid sessionId, long leaseGeneration,
        CancellationToken cancellation)
    {
        // Drive commands pass speed and direction and leave the function arguments null;
        // CommandPhoneFunctionAsync does the reverse.
        return RunPhoneCabWorkAsync(grant, virtualAddress, sessionId, leaseGeneration, cancellation,
            "/api/v1/organization-files/physical-control/drive", speedStep, forward);
    }

    internal Task<NativePhoneCommandResult> CommandPhoneFunctionAsync(NativePhoneTrainGrant grant,
        int virtualAddress, int function, bool on, Guid sessionId, long leaseGeneration,
        CancellationToken cancellation)
    {
        return RunPhoneCabWorkAsync(grant, virtualAddress, sessionId, leaseGeneration, cancellation,
            "/api/v1/organization-files/physical-control/function", function: function, on: on);
    }

    // Admission and ownership are checked while the gate is held. Only that
    // committed work may start hardware, and it is retained past caller
    // cancellation until its completion has finished.
    private async Task<NativePhoneCommandResult> RunPhoneCabWorkAsync(NativePhoneTrainGrant grant,
        int virtualAddress, Guid sessionId, long leaseGeneration, CancellationToken cancellation,
        string path, int? speedStep = null, bool? forward = null, int? function = null,
        bool? on = null)
    {
        var capture = new NativePhysicalCommandCapture();
        CabWork work;
        lock (gate)
        {
            // Each refusal below returns before work exists. The finally block further down
            // therefore runs only for committed work.
            var refusal = AdmitPhoneCommandLocked(grant, virtualAddress, sessionId,
                leaseGeneration, out var binding, out var train);
            if (refusal is not null) return PhoneCommandRefuse(refusal, virtualAddress);
            var exclusive = EnsurePhoneHostedLocked(binding, virtualAddress);
            if (exclusive is not null)
                return NativePhoneCommandResult.Operate(false, exclusive, virtualAddress,
                    function: function, requestedOn: on);
            var lookup = EnsurePhoneAssignmentLocked(binding, out var assignment);
            if (lookup is not null)
                return NativePhoneCommandResult.Operate(false, lookup, virtualAddress,
                    function: function, requestedOn: on);
            var admission = AdmitCabOwnedLocked(assignment, train, null);
            if (admission != PhysicalCabAdmission.Admitted)
                return NativePhoneCommandResult.Operate(false,
                    PhoneAdmissionReason(admission), virtualAddress,
                    function: function, requestedOn: on);
            // A null work item means another command is already pending for this train.
            work = BeginPhoneCabWorkLocked(binding, assignment, train, path, speedStep, forward,
                function, on, capture);
            if (work is null)
                return NativePhoneCommandResult.Operate(false,
                    "native_manual_train_command_pending", virtualAddress,
                    function: function, requestedOn: on);
        }
        try
        {
            RenvaTor.Runtime.Contracts.PhysicalControlResult result;
            // Caller cancellation stops only this wait. The hardware completion keeps running.
            try { result = await work.Completion.Task.WaitAsync(cancellation).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // On cancellation, the proof is retired and the drive reverted under the gate. The
                // unbounded wait for the retained completion follows. A fault there is reported as
                // "hardware_command_cancelled".
                lock (gate)
                {
                    work.WorkProof.Retire();
                    RevertCancelledPhoneDriveLocked(work);
                    work.ReleaseMotion();
                }
                try { result = await work.Completion.Task.ConfigureAwait(false); }
                catch (Exception) { result = new(false, null, "hardware_command_cancelled"); }
            }
            return MapPhonePositive(virtualAddress, result, capture, function, on);
        }
        finally { if (work.Origin is { } origin) CompletePhoneWork(grant, origin); }
    }
}
