/*
 * Works out when a physically driven train has stalled, picks which train may start a schedule,
 * and tracks signal danger holds while the connection is set up. Signal holds are retried for each
 * connection whenever its output epoch changes. Stall detection is split across three steps:
 * TrackStallTime builds up moving time for the held block and anchor, StartStallWindow sets a
 * baseline, and StallOverdue compares travel and time against the block's leg length. Start
 * selection collects candidates from the schedule's start blocks, puts them in order, and takes
 * the first one that PhysicalStartTrainRefusal clears. The ForTest members read the same state
 * while holding the gate lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Does nothing while control is active or dispatch outputs exist. A connection is due when it
    /// reports an epoch that differs from the last epoch held for it. After the hold, a
    /// connection's epoch is stored only if none of its refused or uncertain heads failed because
    /// the wire was busy. A connection that was busy therefore stays due and is tried again on the
    /// next call.
    /// </summary>
    private async Task HoldSignalsOnConnectAsync()
    {
        lock (gate) { if (controlActive || dispatchOutputs is not null) return; }
        // Built once and cached: the distinct, non-empty connection ids of every shared signal
        // head in the definition.
        var connections = signalConnections ??= SharedSignalHeads.For(input.Definition).Heads.Select(head => head.ConnectionId).OfType<Guid>().Where(id => id != Guid.Empty).Distinct().ToImmutableArray();
        var due = connections.Select(id => (Id: id, Epoch: hardware.CurrentSignalOutputEpoch(lease, id))).Where(row => row.Epoch is Guid value && (!connectDangerEpochs.TryGetValue(row.Id, out var held) || held != value)).ToArray();
        if (due.Length == 0) return;
        connectDanger ??= NativeSignalOutputPublisher.ForConnectDanger(input.Definition, hardware, lease);
        var held = await connectDanger.HoldAsync(ConnectDangerHold, connections: due.Select(row => row.Id).ToHashSet()).ConfigureAwait(false);
        // Head counts per mast decide whether a head's name must tell apart several heads on the
        // same mast.
        var headsPerMast = held.Heads.GroupBy(row => row.MastId).ToDictionary(group => group.Key, group => group.Count());
        foreach (var (id, epoch) in due)
        {
            // A head needs reporting when it was refused outright or when its effect is uncertain.
            var rows = held.Heads.Where(row => row.ConnectionId == id && (row.Accepted == false || row.EffectUncertain)).ToArray();
            if (rows.All(row => !IsWireBusy(row.Reason))) connectDangerEpochs[id] = epoch!.Value;
            hardware.RecordSignalDangerUnset(lease, id, epoch!.Value, [.. rows.Select(row => SignalHeadName(row, headsPerMast.GetValueOrDefault(row.MastId) > 1))]);
        }
    }

    /// <summary>
    /// Built once and cached from the definition: the set of blocks whose occupancy is tripped by a
    /// train.
    /// </summary>
    private HashSet<Guid> DetectedBlocks => detectedBlocks ??= input.Definition.Blocks.Where(row => row.TrainTripped).Select(row => row.BlockId).ToHashSet();

    /// <summary>
    /// The returned predicate accepts a block only if it is train-detected, known to be clear in
    /// the snapshot, and not held by any train other than this one.
    /// </summary>
    private Func<Guid, bool> AwaitDetector(PhysicalTrainControl train, NativePhysicalWorldSnapshot state) => block =>
        DetectedBlocks.Contains(block) && state.Blocks.TryGetValue(block, out var occupancy) && occupancy.Known && !occupancy.Occupied &&
        !controls.Values.Any(other => !ReferenceEquals(other, train) && other.Position.HeldBlockId == block);

    /// <summary>
    /// Owners from BlockOwners take precedence. TryAdd adds another train's held block only where
    /// no owner is already recorded, and arrival owners are merged in last.
    /// </summary>
    private Dictionary<Guid, ImmutableArray<Guid>> PhysicalProtectionOwners(NativePhysicalWorldSnapshot state, Guid trainId)
    {
        var owners = BlockOwners(state);
        foreach (var control in controls.Values.Where(control => control.Definition.TrainId != trainId))
            if (control.Position.HeldBlockId is Guid held)
                owners.TryAdd(held, [control.Definition.TrainId]);
        AddArrivalOwnersLocked(owners, state);
        return owners;
    }

    /// <summary>
    /// An overdue ratio of 2 or more is a stall. A ratio above 0 but below 2 counts only when the
    /// train stood by its ceiling. For example, 2.2 gives StallCause, while 0.5 gives
    /// StoodUnseenCause or null.
    /// </summary>
    private string? PhysicalStallReason(PhysicalTrainControl train)
    {
        var overdue = StallOverdue(train);
        return overdue >= 2 ? StallCause : overdue > 0 && train.StoodByCeiling ? StoodUnseenCause : null;
    }

    internal static bool IsStall(string? cause) => cause is StallCause or StoodUnseenCause;

    /// <summary>
    /// Gives how many leg lengths the train has gone past entry, or past the window start when a
    /// window is open for the same block and anchor. The distance is taken as the larger of the
    /// estimated travel and moving seconds multiplied by the entry speed. Example, with a leg above
    /// the minimum: leg 1000 mm, travel 2500 mm, window start 300 mm gives 2.2. Moving 10 s at 150
    /// mm/s gives 1.5, so the result is 2.2.
    /// </summary>
    private static double StallOverdue(PhysicalTrainControl train)
    {
        var estimate = train.Position;
        // Returns 0 when no block is held or the travel or leg is not finite, so a train without a
        // usable estimate is never called stalled.
        if (estimate.HeldBlockId is not Guid block || !double.IsFinite(estimate.HeldTravelMm) || !double.IsFinite(estimate.HeldLegMm)) return 0;
        var sameWindow = train.StallWindowBlockId == block && train.StallWindowAnchorId == estimate.AnchorId;
        // Putting a floor under the leg keeps a very short or zero leg from blowing up the ratio.
        var leg = Math.Max(estimate.HeldLegMm, MinimumStallLegMm);
        var entry = Math.Max(0, estimate.HeldTravelMm - (sameWindow ? train.StallWindowStartMm : 0)) / leg;
        // Time-based travel counts only while the timer still belongs to the same block and anchor
        // as the estimate.
        var moved = train.StallHeldBlockId == block && train.StallHeldAnchorId == estimate.AnchorId
            ? Math.Max(0, train.StallMovingSeconds - (sameWindow ? train.StallWindowStartSeconds : 0)) * train.StallEntryMmPerSecond / leg
            : 0;
        return Math.Max(entry, moved);
    }

    /// <summary>
    /// Call once per tick. A new block or anchor resets the timer and records the entry speed. That
    /// tick's elapsed time is not added.
    /// </summary>
    private void TrackStallTime(PhysicalTrainControl train, TimeSpan elapsed)
    {
        var estimate = train.Position;
        if (estimate.HeldBlockId is not Guid block) { train.StallHeldBlockId = null; train.StallMovingSeconds = 0; return; }
        if (train.StallHeldBlockId != block || train.StallHeldAnchorId != estimate.AnchorId)
        {
            train.StallHeldBlockId = block;
            train.StallHeldAnchorId = estimate.AnchorId;
            train.StallMovingSeconds = 0;
            // The entry speed is resolved from the higher of the estimated and applied steps. It
            // is 0 when speeds are missing or unresolved, and a speed of 0 turns off the
            // time-based part of StallOverdue.
            train.StallEntryMmPerSecond = controlSpeeds?.ResolveSpeed(estimate.LocomotiveId, Math.Max(estimate.EstimatedSpeedStep, train.Applied), estimate.EstimatedForward, "") is { IsResolved: true } speed ? speed.MillimetresPerSecond : 0;
            return;
        }
        // Only applied steps above 1 add moving time.
        if (train.Applied > 1) train.StallMovingSeconds += elapsed.TotalSeconds;
    }

    /// <summary>
    /// Records the current travel and moving time as the baseline, so that StallOverdue measures
    /// only what happens after this point. Does nothing if no block is held.
    /// </summary>
    private static void StartStallWindow(PhysicalTrainControl train)
    {
        if (train.Position.HeldBlockId is not Guid block) return;
        train.StallWindowBlockId = block;
        train.StallWindowAnchorId = train.Position.AnchorId;
        train.StallWindowStartMm = train.Position.HeldTravelMm;
        train.StallWindowStartSeconds = train.StallMovingSeconds;
    }

    private string? StallBlockName(PhysicalTrainControl train) => train.Position.HeldBlockId is Guid block ? PhysicalBlockName(block) : null;

    internal Guid? HeldBlockForTest(Guid trainId) { lock (gate) return controls.TryGetValue(trainId, out var train) ? train.Position.HeldBlockId : null; }

    internal DateTimeOffset? EstimatedAtForTest(Guid trainId) { lock (gate) return controls.TryGetValue(trainId, out var train) ? train.Position.EstimatedAtUtc : null; }

    internal int? EstimatedSpeedStepForTest(Guid trainId) { lock (gate) return controls.TryGetValue(trainId, out var train) ? train.Position.EstimatedSpeedStep : null; }

    /// <summary>
    /// Returns null when the train or the estimator is missing.
    /// </summary>
    internal double? DarkEntryForTest(Guid trainId, Guid blockId)
    {
        lock (gate) return controls.TryGetValue(trainId, out var train) && controlEstimator is not null
            ? controlEstimator.DistancePastEntry(train.Position, blockId, ControlPointPositions()) : null;
    }

    /// <summary>
    /// A train counts as busy when a command is pending, it is stopping, or it has any hosted
    /// stops.
    /// </summary>
    internal bool CommandPendingForTest(Guid trainId)
    {
        lock (gate) return controls.TryGetValue(trainId, out var train) && (train.Pending is not null || train.Stopping || train.HostedStops != 0);
    }

    internal double StallOverdueForTest(Guid trainId)
    {
        lock (gate) return controls.TryGetValue(trainId, out var train) ? StallOverdue(train) : 0;
    }

    internal ImmutableArray<Guid> ProtectionOwnersForTest(Guid readingTrainId, Guid blockId)
    {
        // Captures a fresh world snapshot, and returns an empty array when the block has no
        // recorded owner.
        lock (gate) return PhysicalProtectionOwners(world.Capture(), readingTrainId).TryGetValue(blockId, out var owners) ? owners : ImmutableArray<Guid>.Empty;
    }

    /// <summary>
    /// Returns the first ordered candidate that clears the schedule's description, the filter, and
    /// PhysicalStartTrainRefusal. In that case refusal stays null.
    /// </summary>
    private Guid? ChoosePhysicalStartTrain(Guid scheduleId, NativePhysicalWorldSnapshot state, out string? refusal, Guid? excluded = null, AuthoredTrainDescription? filter = null)
    {
        refusal = null;
        var schedule = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == scheduleId);
        if (schedule is null) { refusal = "native_physical_schedule_unknown"; return null; }
        var unavailable = NativePhysicalSchedulePlanner.DefinitionReason(input.Definition, schedule);
        if (unavailable is not null) { refusal = unavailable; return null; }
        // Captured once here and passed to each refusal check, so the refusal checks do not
        // capture it again for every candidate.
        var throttled = world.CaptureCabIntentions().Select(row => row.TrainId).ToHashSet();
        var buildable = false;
        var refusedForDescription = false;
        var mismatches = new List<Guid>();
        var found = false;
        var sawAmbiguous = false;
        var candidates = new List<(Guid Train, Guid Block)>();
        var seen = new HashSet<Guid>();
        foreach (var block in AuthoredSchedulePathGraph.StartBlocks(schedule))
        {
            // Sorting by train id gives BlockTrains.Single and the candidate list a fixed input
            // order.
            var trains = state.Trains.Values.Where(row => row.Placement.CurrentBlockId == block && row.Placement.TrainId != excluded).OrderBy(row => row.Placement.TrainId).Select(row => row.Placement.TrainId).ToArray();
            var chosen = BlockTrains.Single(trains.ToImmutableArray(), candidate => PhysicalStartCandidate(schedule, filter, candidate), out var ambiguous);
            // A block with more than one fitting train is skipped entirely. Trains in other blocks
            // can still start.
            if (chosen is null && ambiguous is not null) { buildable = true; sawAmbiguous = true; continue; }
            foreach (var train in trains)
            {
                buildable = true;
                // The seen set stops a train from appearing twice. Its first start block wins.
                if (seen.Add(train))
                    candidates.Add((train, block));
            }
        }
        // All facts are empty apart from the 0, so the ordering is driven by the candidates and
        // physicalStartRandom.
        var supplied = new ScheduleStartFacts(null, null, null, null, null, 0, null);
        foreach (var candidate in NativeScheduleStartRules.Order(candidates, supplied, physicalStartRandom, _ => null))
        {
            var (train, block) = candidate;
            if (!ScheduleTrainEligibility.Admits(input.Definition, schedule.TrainDescription, train, DescriptionSpeedKmhLocked) ||
                !ScheduleTrainEligibility.Admits(input.Definition, filter, train, DescriptionSpeedKmhLocked))
            {
                mismatches.Add(train);
                continue;
            }
            if (PhysicalStartTrainRefusal(scheduleId, train, block, state, throttled) is null)
                return train;
            found = true;
        }
        // Precedence of refusals: ambiguity first, then no train at all, then description mismatch
        // (only when no eligible train was tried), and otherwise unavailable.
        refusal = sawAmbiguous ? "block_trains_ambiguous" : !buildable ? PhysicalNoTrainAvailable : mismatches.Count > 0 && !found ? PhysicalTrainDescriptionMismatch : PhysicalStartTrainUnavailable;
        // Mismatches are noted only when no train is returned.
        foreach (var train in mismatches)
            NotePhysicalStartRefusal(schedule, train, PhysicalTrainDescriptionMismatch);
        return null;
    }

    internal (Guid? TrainId, string? Reason) ChoosePhysicalStartTrainForTest(Guid scheduleId, NativePhysicalWorldSnapshot state)
    {
        lock (gate) return (ChoosePhysicalStartTrain(scheduleId, state, out var reason), reason);
    }

    internal OrganizationSimulationAutomationFacts CaptureOccupancyFactsForTests() => world.CaptureOccupancyFactsForTests();

    /// <summary>
    /// A train with no control definition passes the drivability test. Both the schedule's
    /// description and the optional filter must admit it.
    /// </summary>
    private bool PhysicalStartCandidate(AuthoredScheduleDefinition schedule, AuthoredTrainDescription? filter, Guid trainId)
    {
        var candidate = ControlDefinition(trainId);
        return (candidate is null || TrainDrivability.Refusal(candidate) is null) && ScheduleTrainEligibility.Admits(input.Definition, schedule.TrainDescription, trainId, DescriptionSpeedKmhLocked) && ScheduleTrainEligibility.Admits(input.Definition, filter, trainId, DescriptionSpeedKmhLocked);
    }

    /// <summary>
    /// The checks run from cheapest to most costly. Ownership by a cab, a run, a job, or a hostler
    /// comes first, then drivability (whose refusal is returned unchanged), then control motion
    /// state, then origin confirmation, and finally planning.
    /// </summary>
    private string? PhysicalStartTrainRefusal(Guid scheduleId, Guid trainId, Guid block, NativePhysicalWorldSnapshot state, HashSet<Guid>? throttled = null)
    {
        throttled ??= world.CaptureCabIntentions().Select(row => row.TrainId).ToHashSet();
        if (throttled.Contains(trainId) || scheduleRuns.Values.Any(row => row.Train.Definition.TrainId == trainId && !row.Terminal)
            || PhysicalJobOwnsTrain(trainId) || PhysicalHostlerOwnsTrain(trainId))
            return PhysicalStartTrainUnavailable;
        var definition = ControlDefinition(trainId);
        if (definition is not null)
        {
            var drivable = TrainDrivability.Refusal(definition);
            if (drivable is not null) return drivable;
        }
        // Any pending command, stop, uncertainty, request above step 1, unresolved travel, or
        // position reason makes the train unavailable.
        if (definition is null || !controls.TryGetValue(definition.TrainId, out var train) || train.Pending is not null || train.Stopping || train.MotionUncertain || train.Requested > 1 || ScheduleMotionRefusal(train.Applied, train.Position) is not null || train.Position.Reason is not null || train.Position.UnresolvedTravelMm != 0)
            return PhysicalStartTrainUnavailable;
        if (!OriginConfirmed(state, block, definition.ConsistId))
            return "native_physical_schedule_origin_unconfirmed";
        var plan = input.Definition.AuthoredSchedules.Schedules.FirstOrDefault(row => row.Id == scheduleId);
        // A branch probe is passed only for path-graph schedules.
        var prepared = NativePhysicalSchedulePlanner.Prepare(input.Definition, scheduleId, definition, train.Position, block, plan?.PathGraph == true ? PhysicalBranchProbe(plan, definition, state) : null);
        return prepared.Success ? null : prepared.Reason ?? PhysicalStartTrainUnavailable;
    }

    /// <summary>
    /// The revision is bumped only when queued starts were actually dropped, so clearing an empty
    /// queue signals no change.
    /// </summary>
    private void RetirePhysicalQueuedStarts()
    {
        if (physicalQueuedStarts.Count == 0) return;
        physicalQueuedStarts.Clear();
        scheduleRevision++;
    }

    /// <summary>
    /// Unknown or measured blocks get an empty outcome. Decisions are cached per train, block,
    /// run-to flag, schedule and UTC date, so the same day reuses an earlier decision and a new UTC
    /// day decides again.
    /// </summary>
    private NativeMarkerSearchOutcome StopContactSearchLocked(Guid trainId, Guid blockId, PhysicalAutomaticRun? run)
    {
        if (!controlBlocks.Blocks.TryGetValue(blockId, out var block) || block.Measured)
            return new(null, null, null);
        // A run-to applies only when this block is the destination of the run's leg. A schedule id
        // is passed only for runs that are not run-to.
        var runTo = run is not null && run.Leg.DestinationBlockId == blockId;
        Guid? scheduleId = run is not null && !run.IsRunTo ? run.Plan.ScheduleId : null;
        var now = OwnerNow().ToUniversalTime();
        var key = (trainId, blockId, runTo, scheduleId, DateOnly.FromDateTime(now.UtcDateTime));
        return stopContactSearches.TryGetValue(key, out var outcome)
            ? outcome
            : stopContactSearches[key] = markerPracticeRules.DecideSearch(
                new NativeMarkerSearchFacts(blockId, block.MaximumTrainLengthMm.GetValueOrDefault(), runTo, scheduleId, trainId),
                now);
    }

    /// <summary>A moving owned schedule run awaiting arrival at its marked stop.</summary>
    private PhysicalAutomaticRun? MovingRunLocked(PhysicalTrainControl train)
        => scheduleRuns.Values.FirstOrDefault(row => ReferenceEquals(row.Train, train)
            && row.Status is "moving" or "arriving");

    /// <summary>The moving run's braking search distance when the block is
    /// its leg's destination, else none.</summary>
    private Func<Guid, double?> UnmeasuredSearchForSafetyLocked(PhysicalTrainControl train) => block
        => MovingRunLocked(train) is { Braking.SearchMm: { } search } run && run.Leg.DestinationBlockId == block ? search : null;

    /// <summary>The stop-contact search distance, by block, for an
    /// unmeasured destination.</summary>
    private Func<Guid, double?> UnmeasuredLegLocked(PhysicalTrainControl train)
        => block => StopContactSearchLocked(train.Definition.TrainId, block, MovingRunLocked(train)).SearchMm;
}
