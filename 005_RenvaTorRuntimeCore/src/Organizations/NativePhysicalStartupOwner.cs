using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // A marker fires for the one train its block is reserved for, once that
    // train's entry direction and distance to the marker are known.
    void ObserveActionMarkersLocked(BlockOccupancyTick tick)
    {
        // Nothing below runs without a marker on this railroad, not even the advancing of reaches
        // already pending.
        var markers = actionMarkers.OnRailroad;
        if (markers.IsDefaultOrEmpty) return;
        // Pending reaches advance before new sensor reports are read, so a reach that completes on
        // this tick fires or is dropped before a report for the same marker can start another.
        AdvanceMarkerReachesLocked();
        NativePhysicalWorldSnapshot? state = null;
        // The world is captured only when a memory might need forgetting; otherwise capture waits
        // until a marker actually needs it.
        if (lastReaches.Count != 0)
        {
            state = world.Capture(tick);
            // Memories are cleared before the loop, so a train that left and came back is treated
            // as a new entry rather than a repeat.
            ForgetFinishedReachesLocked(state, tick);
        }
        var sensors = ActivatedSensors(tick);
        if (sensors.Count == 0) return;
        Dictionary<Guid, HashSet<Guid>>? reserved = null;
        // SensorId is read with !, so every marker on the railroad is expected to carry a sensor.
        foreach (var marker in markers.Where(row => sensors.Contains(row.SensorId!.Value)))
        {
            // A marker that already has a reach in flight is not started again until that reach
            // ends.
            if (markerReaches.ContainsKey(marker.MarkerId)) continue;
            state ??= world.Capture(tick);
            // Reservations are built at most once per tick and only when some marker's sensor has
            // reported.
            reserved ??= CaptureReservationsLocked(state);
            if (!reserved.TryGetValue(marker.BlockId, out var holders) || holders.Count == 0)
            {
                NotReached(marker, null, "its block is reserved for no train. TrainController runs a marker's list for the train its block is reserved for (research MARKER-ACTIVATION-BLOCK-FALLBACK-AND-OPERATIONS), so drive the train under RenvaTor's control, by a route, a Run to or a schedule, for the marker to fire");
                continue;
            }
            if (holders.Count > 1)
            {
                NotReached(marker, null, "its block is reserved for more than one train, so which train reached it is not known");
                continue;
            }
            // Exactly one holder is left here, so First is that train.
            var trainId = holders.First();
            if (!controls.TryGetValue(trainId, out var control) || control.Position.Reason is not null)
            {
                NotReached(marker, trainId, "RenvaTor does not know where the train is");
                continue;
            }
            // LastEntry yields the block, the entry side and a third value; all must match the
            // marker's block before a direction can be told.
            var entry = LapsLocked(tick).LastEntry(trainId);
            var geometry = input.Definition.BlockStopGeometry;
            if (entry is not { } lap || lap.Item1 != marker.BlockId || geometry is null
                || OrganizationBlockStopGeometry.EntryEnd(geometry, marker.BlockId, lap.Item2) is not { } end)
            {
                NotReached(marker, trainId, "RenvaTor does not know which way the train entered the marker's block");
                continue;
            }
            // A marker that does not apply from the direction the train is running in is skipped
            // quietly, with no miss recorded.
            if (!NativeActionMarkers.AppliesFrom(marker, NativeActionMarkers.RunningInFrom(end, lap.Item3, control.Forward))) continue;
            // The same train still on the same entry has already been handled.
            if (lastReaches.TryGetValue(marker.MarkerId, out var last) && last.Same(trainId, lap, control.Forward))
            {
                // Repeats are only counted, not reported as misses, so a sensor that stays active
                // does not flood the trace.
                markerRepeats++;
                continue;
            }
            var contact = ContactSpotLocked(control.Definition, control.Forward, tick);
            var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, state, trainId);
            if (NativeActionMarkers.RunFirstMm(marker, contact, length, out var why) is not { } runFirst)
            {
                NotReached(marker, trainId, why);
                continue;
            }
            // The memory is written before firing or deferring, so a later report on the same
            // entry counts as a repeat whichever way it goes.
            lastReaches[marker.MarkerId] = new NativeActionMarkers.ReachMemory(trainId, lap, control.Forward);
            // A distance within 1e-06 mm counts as already at the marker and fires at once;
            // otherwise the remaining distance is tracked from the train's current anchor.
            if (runFirst <= 1e-06)
            {
                FireMarkerLocked(marker, trainId);
            }
            else
            {
                markerReaches[marker.MarkerId] = new NativeActionMarkers.Reach(marker, trainId, control.Forward, runFirst,
                    control.Position.AnchorId, control.Position.DistanceSinceAnchorMm);
            }
        }
    }

    /// <summary>
    /// A memory is dropped once the reach reports it is over, given whether the train is located,
    /// still in the block, its latest entry, and its direction, which falls back to the remembered
    /// one when the train is no longer controlled.
    /// </summary>
    void ForgetFinishedReachesLocked(NativePhysicalWorldSnapshot state, BlockOccupancyTick tick)
    {
        // Iterates over a copy because entries are removed inside the loop.
        foreach (var (markerId, reach) in lastReaches.ToArray())
        {
            // First throws if the marker is gone from OnRailroad, so memories are assumed to
            // belong only to markers still on the railroad.
            var blockId = actionMarkers.OnRailroad.First(row => row.MarkerId == markerId).BlockId;
            var located = controls.TryGetValue(reach.TrainId, out var control) && control.Position.Reason is null;
            var inBlock = state.Trains.TryGetValue(reach.TrainId, out var train) && train.Placement.OccupiedBlockIds.Contains(blockId);
            if (reach.Over(located, inBlock, LapsLocked(tick).LastEntry(reach.TrainId), control?.Forward ?? reach.Forward))
            {
                lastReaches.Remove(markerId);
            }
        }
    }

    internal long MarkerRepeatsForTests()
    {
        lock (gate)
        {
            return markerRepeats;
        }
    }

    void AdvanceMarkerReachesLocked()
    {
        // Copied because reaches are removed while iterating.
        foreach (var reach in markerReaches.Values.ToArray())
        {
            var located = controls.TryGetValue(reach.TrainId, out var control) && control.Position.Reason is null;
            // An uncontrolled train is passed as unlocated with an empty anchor and zero distance;
            // the reach then decides whether that counts as lost.
            var step = reach.Advance(located, control?.Forward ?? reach.Forward,
                control?.Position.AnchorId ?? Guid.Empty, control?.Position.DistanceSinceAnchorMm ?? 0d);
            if (step == NativeActionMarkers.ReachStep.Pending) continue;
            // Any outcome other than Pending ends the reach, so it is removed before firing or
            // reporting.
            markerReaches.Remove(reach.Marker.MarkerId);
            if (step == NativeActionMarkers.ReachStep.Reached)
            {
                FireMarkerLocked(reach.Marker, reach.TrainId);
            }
            else
            {
                NotReached(reach.Marker, reach.TrainId, step == NativeActionMarkers.ReachStep.Lost
                    ? "RenvaTor lost the train's position before it reached the marker"
                    : "the train reversed before it reached the marker");
            }
        }
    }

    void FireMarkerLocked(NativeActionMarkers.Marker marker, Guid trainId)
    {
        var verdict = MarkerConditionLocked(marker.Type, marker.Conditioned, marker.MarkerId, trainId);
        // A null verdict means the marker has no condition of its own, and it fires.
        if (verdict is not null && !verdict.Acts)
        {
            NotReached(marker, trainId, verdict.Result == "fails" ? "its own condition is false" : "its own condition could not be told");
            return;
        }
        var refusal = world.ReachMarker(marker.MarkerId, trainId);
        if (refusal is not null)
        {
            NotReached(marker, trainId, "the rules engine did not take it (" + RuntimeTrace.Bounded(refusal) + ")");
        }
    }

    void NotReached(NativeActionMarkers.Marker marker, Guid? trainId, string why)
    {
        RuntimeTrace.Write($"marker_reached_not_fired railroad=physical marker={marker.MarkerId:D} block=\"{RuntimeTrace.Bounded(marker.BlockName)}\""
            + (trainId is { } train ? $" train={train:D}" : "")
            + ": its sensor reported, but " + why + ", so the rules for this marker did not run");
        // The miss queue is capped at MaximumMarkerMisses; the oldest entry is dropped first.
        if (markerMisses.Count == MaximumMarkerMisses) markerMisses.Dequeue();
        markerMisses.Enqueue((marker.MarkerId, trainId, why));
    }

    internal IReadOnlyList<(Guid, Guid?, string)> MarkerMissesForTests()
    {
        lock (gate)
        {
            return [.. markerMisses];
        }
    }

    internal IReadOnlyDictionary<Guid, (Guid, double)> MarkerReachesForTests()
    {
        lock (gate)
        {
            return markerReaches.ToDictionary(row => row.Key, row => (row.Value.TrainId, row.Value.LeftMm));
        }
    }

    /// <summary>
    /// A hold counts as another device's stop only if it is one of the two stop holds.
    /// </summary>
    static bool StoppedByAnotherDevice(string? hold) => hold == StoppedByAnotherDevicePowerOff || hold == StoppedByAnotherDeviceIdle;

    internal NativePhysicalAnotherDeviceStopSeam ArmAnotherDeviceStopCheckSeam()
    {
        var seam = new NativePhysicalAnotherDeviceStopSeam(this);
        // Arming a new seam disposes any previous one, so only one seam is ever armed.
        Interlocked.Exchange(ref anotherDeviceStopSeam, seam)?.Dispose();
        return seam;
    }

    internal void DisarmAnotherDeviceStopCheckSeam(NativePhysicalAnotherDeviceStopSeam seam) =>
        Interlocked.CompareExchange(ref anotherDeviceStopSeam, null, seam);

    Task AwaitAnotherDeviceStopCheckSeamAsync(CancellationToken cancellation)
    {
        var seam = Volatile.Read(in anotherDeviceStopSeam);
        return seam is null ? Task.CompletedTask : seam.AwaitAsync(cancellation);
    }

    Task ObserveStopByAnotherDeviceAsync()
    {
        ImmutableArray<HardwareRuntimeConnection> connections;
        try
        {
            // A snapshot that cannot be read skips this scan; the stop is picked up on a later
            // scan if its id is still new.
            connections = hardware.Snapshot().Connections;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException)
        {
            return Task.CompletedTask;
        }
        (string Hold, string DisplayName)? stopped = null;
        lock (gate)
        {
            foreach (var value in connections)
            {
                if (value.TrackPowerStopByAnotherDeviceId is { } stopEventId
                    && (!anotherDeviceStopsSeen.TryGetValue(value.ConnectionId, out var seen) || seen != stopEventId))
                {
                    // Remembered whether or not this scan stops anything, so a
                    // later scan does not raise the same stop again.
                    anotherDeviceStopsSeen[value.ConnectionId] = stopEventId;
                    // When several connections report new stops in one scan, the first decides the
                    // hold and the name shown.
                    stopped ??= (value.TrackPowerStopByAnotherDevice == "idle"
                        ? StoppedByAnotherDeviceIdle : StoppedByAnotherDevicePowerOff, value.DisplayName);
                }
            }
            // New stop ids are still recorded while control is inactive or ending, so they are not
            // acted on once control resumes.
            if (stopped is null || !controlActive || controlEnding) return Task.CompletedTask;
            anotherDeviceStopConnection = stopped.Value.DisplayName;
        }
        RuntimeTrace.Write("physical control held: " + stopped.Value.Hold + " on " + stopped.Value.DisplayName);
        // Connections whose track power is already off, or not known, are passed on so the stop
        // does not act on them again.
        var omittedAnyway = connections.Where(row => !row.TrackPowerOn.GetValueOrDefault()).Select(row => row.ConnectionId).ToHashSet();
        return CompleteStopByAnotherDeviceAsync(stopped.Value.Hold, omittedAnyway);
    }

    void RecordStopsByAnotherDeviceLocked()
    {
        // Every current stop id is marked as seen, so stops that already existed are not raised as
        // new by a later scan.
        foreach (var value in hardware.Snapshot().Connections)
        {
            if (value.TrackPowerStopByAnotherDeviceId is { } stopEventId)
            {
                anotherDeviceStopsSeen[value.ConnectionId] = stopEventId;
            }
        }
    }

    async Task CompleteStopByAnotherDeviceAsync(string hold, IReadOnlySet<Guid> railsOff)
    {
        // Declared before the try: a statement-form using only covers the rest
        // of its enclosing block, and this mark must outlive the trace below.
        using var live = NativePhysicalPassScope.Live("another device's stop is completed as a stop command");
        try
        {
            var layout = await ServiceStopLayoutAsync(hold, railsOff).ConfigureAwait(false);
            if (layout is not null)
            {
                RuntimeTrace.Write("physical control held: " + hold + "; a stop was not confirmed: " + layout);
            }
        }
        catch (Exception exception)
        {
            // An unobserved fault in a fire-and-forget completion must not vanish:
            // the hold is already recorded, but the stop's own failure has to be seen.
            Trace.TraceError("Stop by another device fault. Hold {0}; exception {1}.", hold, exception.GetType().Name);
        }
    }

    internal static Guid LookAheadHoldId(Guid trainId)
    {
        // Derived from the train's id, so each train has one stable
        // look-ahead hold owner.
        var bytes = trainId.ToByteArray();
        // Flipping fixed bytes keeps the mapping one-to-one and lets it differ from the train's
        // own id.
        bytes[0] ^= 0x45;
        bytes[7] ^= 0xa7;
        bytes[15] ^= 0x3d;
        return new(bytes);
    }

    Dictionary<Guid, HashSet<Guid>> CaptureReservationsLocked(NativePhysicalWorldSnapshot state)
    {
        // Which train is reserved for each block, claims and path holds both.
        var reserved = new Dictionary<Guid, HashSet<Guid>>();
        // With no dispatch routes, no block is reserved for any train.
        if (dispatchRoutes is null) return reserved;
        // When a consist has several trains, the first one in the snapshot stands for the consist.
        var trains = state.Trains.Values.GroupBy(row => row.ConsistId.ToString("D"))
            .ToDictionary(group => group.Key, group => group.First().Placement.TrainId);
        void Reserve(IEnumerable<Guid> blocks, string consist)
        {
            // Claims for consists with no train in the snapshot are ignored.
            if (!trains.TryGetValue(consist, out var train)) return;
            foreach (var block in blocks)
            {
                if (!reserved.TryGetValue(block, out var holders)) reserved[block] = holders = [];
                holders.Add(train);
            }
        }
        var runtime = dispatchRoutes.Snapshot();
        foreach (var (claimId, claim) in runtime.Claims)
        {
            // Only claims in phases that hold resources count; DispatchPlans must hold every such
            // claim id, or the indexer throws.
            if (RouteClaimPolicy.ClaimsResources(claim.Phase))
                Reserve(DispatchPlans[claimId].Blocks, claim.TrainId);
        }
        foreach (var hold in runtime.PathHolds.Values) Reserve(hold.Blocks, hold.TrainId);
        return reserved;
    }

    Guid? ArrivalForLocked(Guid block, NativePhysicalWorldSnapshot state, Dictionary<Guid, HashSet<Guid>> reserved) =>
        Arrival(block, reserved, holder => MovingIntoLocked(holder, block, state));

    // An arrival is credited when a block is occupied and nothing physically
    // holds it, its only reservation is one Train's, and that Train is moving
    // toward this block.
    internal static Guid? Arrival(Guid block, IReadOnlyDictionary<Guid, HashSet<Guid>> reserved, Func<Guid, bool> movingInto) =>
        reserved.TryGetValue(block, out var holders) && holders.Count == 1 && movingInto(holders.First())
            ? holders.First() : null;

    bool MovingIntoLocked(Guid holder, Guid block, NativePhysicalWorldSnapshot state)
    {
        // Blocks the train was foreign to at the start never credit it.
        if (!controls.TryGetValue(holder, out var control)
            || control.ForeignAtStart.Contains(block)) return false;
        if (!ScheduleDetectorCandidate(control.Applied, control.Position)) return false;
        // A block the train is already held in counts with no path check.
        if (control.Position.HeldBlockId == block) return true;
        // A look-ahead hold on the block, or a Run whose next step is the block,
        // makes it a candidate; the dispatched path then has to plausibly reach it.
        if ((lookAheadHolds.TryGetValue(holder, out var lookAhead) && lookAhead.BlockId == block)
            || scheduleRuns.Values.Any(run => run.Plan.TrainId == holder
                && run.Status is "moving" or "arriving" && !run.Terminal
                && NextScheduleBlock(run, state) == block))
        {
            // The stored path is trusted only while the anchor and direction it was planned from
            // still hold.
            if (control.ArrivalPath is { IsDefault: false } path
                && control.ArrivalPathAnchorId == control.Position.AnchorId
                && control.ArrivalPathForward == control.Forward)
                return PlausiblyReached(control, block, path);
        }
        return false;
    }

    void AddArrivalOwnersLocked(Dictionary<Guid, ImmutableArray<Guid>> owners, NativePhysicalWorldSnapshot state)
    {
        if (dispatchRoutes is null) return;
        Dictionary<Guid, HashSet<Guid>>? reserved = null;
        foreach (var (block, occupancy) in state.Blocks)
        {
            // Blocks that already have an owner or a physical occupant are left as they are.
            if (occupancy.Occupied && !state.PhysicalOccupants.ContainsKey(block) && !owners.ContainsKey(block))
            {
                reserved ??= CaptureReservationsLocked(state);
                if (ArrivalForLocked(block, state, reserved) is { } trainId)
                {
                    owners[block] = [trainId];
                }
            }
        }
    }

    static bool ReservedForOther(Dictionary<Guid, HashSet<Guid>> reserved, Guid block, Guid trainId) =>
        reserved.TryGetValue(block, out var holders) && !holders.Contains(trainId);

    // Holds the next detected, unoccupied block of each controlled train's
    // evaluated path ahead of it, under the train's look-ahead hold id, and
    // releases the hold once no such block is ahead.
    void ObserveLookAheadHoldsLocked(BlockOccupancyTick tick,
        Dictionary<PhysicalTrainControl, NativePhysicalControlEvaluation> evaluated)
    {
        if (dispatchRoutes is null) return;
        var state = world.Capture(tick);
        var detected = input.Definition.Blocks.Where(row => !row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
        var dark = input.Definition.Blocks.Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToHashSet();
        // Trains on a live schedule run are left to the run to move, and get no look-ahead hold.
        var runs = scheduleRuns.Values.Where(run => !run.Terminal).Select(run => run.Plan.TrainId).ToHashSet();
        // A train no longer under RenvaTor control must not keep holding a block
        // ahead of nothing.
        foreach (var trainId in lookAheadHolds.Keys.Where(id => !controls.ContainsKey(id)).ToArray())
            ReleaseLookAheadLocked(trainId);
        foreach (var control in controls.Values)
        {
            var trainId = control.Definition.TrainId;
            // The evaluated path is kept for the arrival check, with the anchor
            // and direction it was planned from.
            control.ArrivalPath = evaluated.TryGetValue(control, out var chain) ? chain.Path : null;
            control.ArrivalPathAnchorId = control.Position.AnchorId;
            control.ArrivalPathForward = control.Forward;
            Guid? block = null;
            // Applied above 1 and not stopping stands for a train actually being driven forward.
            if (control.Applied > 1 && !control.Stopping && !runs.Contains(trainId)
                && state.Trains.TryGetValue(trainId, out var placement)
                && evaluated.TryGetValue(control, out var evaluation))
            {
                var occupied = placement.Placement.OccupiedBlockIds;
                // The next still-unoccupied detected block of the evaluated path.
                block = evaluation.Path.FirstOrDefault(row => row.EndNodeId is { } end && detected.Contains(end) && !occupied.Contains(end))?.EndNodeId;
            }
            if (block is not { } target) { ReleaseLookAheadLocked(trainId); continue; }
            // A hold on the same block is kept, so it is not released and acquired again on each
            // tick.
            if (lookAheadHolds.TryGetValue(trainId, out var held) && held.BlockId == target) continue;
            ReleaseLookAheadLocked(trainId);
            var owner = LookAheadHoldId(trainId);
            // The train's own blocks are passed so its current occupancy does not refuse its own
            // hold.
            var own = state.Trains[trainId].Placement.OccupiedBlockIds.ToHashSet();
            // If either check refuses, the old hold is already released and nothing is recorded,
            // so the next tick tries again.
            if (world.CouplingRouteRefusal(trainId, [target], out var couplings) is not null
                || dispatchRoutes.AcquirePathHold(Scope.RuntimeId, owner, state.Trains[trainId].ConsistId.ToString("D"),
                    [target], [], dark, own, false, couplings) is not null) continue;
            lookAheadHolds[trainId] = (owner, target);
        }
    }

    internal Guid? LookAheadHoldForTests(Guid trainId)
    {
        lock (gate)
        {
            return lookAheadHolds.TryGetValue(trainId, out var row) ? row.BlockId : null;
        }
    }

    internal bool CanCreditArrivalForTests(Guid trainId, Guid blockId)
    {
        lock (gate)
        {
            var state = world.Capture();
            return ArrivalForLocked(blockId, state, CaptureReservationsLocked(state)) == trainId;
        }
    }
}
