/*
 * Derives the blocks that count as evidence for a couple or stretch shunting move. It rebuilds
 * train bodies along the manual graph at the positions before and after the move. It also builds
 * the world, captures snapshots and applies per-tick occupancy updates. Snapshot capture and
 * occupancy ticks run under the shared gate lock, so the trains map, revision counters and
 * last-tick sequence change together. A tick with a new sequence feeds automation, trims occupied
 * blocks that detectors report free, and raises the revision and save flag.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Returns a sorted, duplicate-free list of block ids. For a couple, these are blocks the
    /// moving partner left; for a stretch, they are blocks newly reached by the train that stay
    /// reached within 500 mm either side of the travelled distance. Throws when a length, a partner
    /// position or an armed composition pair is missing.
    /// </summary>
    private ImmutableArray<Guid> StretchEvidenceBlocks(
        PhysicalShuntingStep step, PhysicalFreightPosition before,
        PhysicalFreightPosition now, double travelledMm,
        PhysicalFreightPosition? partnerBefore,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        var snapshot = Capture();
        var graph = new NativePhysicalManualGraph(input.Definition);
        var geometry = Geometry();
        // The body is rebuilt from the head position along the given length, and the head moves
        // along the manual graph, both following the current turnout points.
        NativePhysicalFreightBody Corridor(PhysicalFreightPosition position, double lengthMm)
            => geometry.Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, lengthMm, points);
        PhysicalFreightPosition Shifted(PhysicalFreightPosition position, double distanceMm)
            => MovedHead(graph, position, distanceMm, points);
        if (NativePhysicalOperatingEquipment.MeasuredLengthMm(
                input.Definition, snapshot, step.TrainId) is not { } length)
            throw Invalid("simulation_train_length_required");
        var involved = new HashSet<Guid> { step.TrainId };
        if (step.PartnerId is { } partner) involved.Add(partner);
        // Blocks held by trains outside this step; the stretch result drops them, so another
        // train's occupancy cannot count as evidence for this move.
        var others = trains.Where(pair
            => !involved.Contains(pair.Key)).SelectMany(pair
            => pair.Value.Placement.OccupiedBlockIds).ToHashSet();
        if (step.Kind is "couple")
        {
            if (partnerBefore is null || step.PartnerId is not { } mover)
                throw Invalid("native_composition_position_required");
            if (NativePhysicalOperatingEquipment.MeasuredLengthMm(
                    input.Definition, snapshot, mover) is not { } moverLength)
                throw Invalid("simulation_train_length_required");
            if (CurrentComposition().Item1.PairOf(step.TrainId) is not { } pair)
                throw Invalid("native_composition_not_armed");
            // The partner's shift sign depends on which composition end it holds: at the lead end
            // it moves forward by the travelled distance, otherwise backward.
            var leadMoves = pair.EndOf(mover)
                == NativeCompositionEnd.Lead;
            var prior = Corridor(partnerBefore, moverLength).TouchedBlockIds;
            var movedPrior = Corridor(Shifted(partnerBefore,
                    leadMoves ? travelledMm : -travelledMm), moverLength)
                .TouchedBlockIds;
            var trainBlocks = Corridor(before, length).TouchedBlockIds.Union(
                Corridor(now, length).TouchedBlockIds)
                .ToHashSet();
            // Evidence is what the partner vacated: blocks in its old corridor but not in its
            // shifted one, minus any block the train covered before or after the move.
            return prior.Except(movedPrior)
                .Where(block => !trainBlocks.Contains(block)).Order()
                .ToArray().ToImmutableArray();
        }
        // The split part's TailLengthMm is used as the cut length for both the before and now
        // corridors.
        if (ShuntingSplitParts(step) is not { TailLengthMm: { } head } stretch)
            throw Invalid("simulation_train_length_required");
        // When the head keeps, tolerance shifts go forward from the before position, otherwise
        // backward.
        var sign = stretch.HeadKeeps ? 1 : -1;
        var beforeSplit = geometry.Split(Corridor(before, length).Spans, head);
        var nowSplit = geometry.Split(Corridor(now, length).Spans, head);
        // Blocks touched by one split part now and the other part before; which part is taken
        // depends on HeadKeeps, and all of these are excluded from the result.
        var protectedEvidence = geometry.Occupancy(
                stretch.HeadKeeps ? nowSplit.Retained : nowSplit.Detached)
            .TouchedBlockIds.Union(geometry.Occupancy(
                stretch.HeadKeeps ? beforeSplit.Detached : beforeSplit.Retained)
                .TouchedBlockIds).ToHashSet();
        var wholeBefore = Corridor(before, length).TouchedBlockIds;
        IEnumerable<Guid> unrelated = Corridor(now, length).TouchedBlockIds;
        // Keeps only blocks the now body shares with bodies shifted by the travelled distance
        // minus and plus 500 mm, with the shift clamped at zero; for travelledMm 1200 and sign 1
        // the shifts are 700 and 1700 mm, for 300 they are 0 and 800 mm.
        foreach (var evidence in new[] { -500d, 500d })
            unrelated = unrelated.Intersect(Corridor(Shifted(before, sign * Math.Max(0,
                travelledMm + evidence)), length).TouchedBlockIds);
        // Drops blocks already covered before the move, protected blocks and other trains' blocks,
        // then sorts so the result is stable.
        return unrelated.Where(block
            => !wholeBefore.Contains(block) && !protectedEvidence.Contains(block)
            && !others.Contains(block))
            .Distinct().Order().ToArray().ToImmutableArray();
    }
    internal NativeOccupancyChanges? OccupancyChanges
    {
        // Read under the gate because TickOccupancy replaces this value inside the same lock.
        get { lock (gate) return occupancyChanges; }
    }
    internal ManualTurnoutRuntime ManualTurnouts { get; private set; }
    /// <summary>
    /// Builds a world only when scope and capture agree: every scope id non-empty, both revisions
    /// positive, the capture's mount, organization, layout and definition revision equal to the
    /// scope's, and the occupancy engine bound to the same feedback store and block set.
    /// </summary>
    internal static NativePhysicalWorld Create(
        OrganizationRuntimeLayoutCapture input, NativeSessionScope scope,
        SensorFeedbackStore feedback, BlockOccupancyEngine occupancy,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(feedback);
        UsageJson.RequireUtc(observedAtUtc);
        var guide = Guid.Empty;
        if (scope.MountId == guide || scope.OrganizationId == guide
            || scope.LayoutId == guide || scope.RuntimeId == guide
            || scope.CatalogRevision <= 0 || scope.DefinitionRevision <= 0
            || input.MountId != scope.MountId
            || input.OrganizationId != scope.OrganizationId
            || input.Definition.LayoutId != scope.LayoutId
            || input.DefinitionRevision != scope.DefinitionRevision)
            throw Invalid("native_physical_world_scope_changed");
        ArgumentNullException.ThrowIfNull(occupancy);
        if (!occupancy.UsesFeedback(feedback)
            || !occupancy.UsesSameBlocks(input.Definition))
            throw Invalid("native_physical_occupancy_owner_mismatch");
        return new NativePhysicalWorld(input, scope, feedback, occupancy,
            observedAtUtc);
    }
    /// <summary>
    /// Compared after trimming and lowering, so case and surrounding spaces do not matter;
    /// CaptureUnlocked accepts only restore-last-known or require-attestation.
    /// </summary>
    private string Policy => input.Definition.OperationalStateStartupPolicy
        .Trim().ToLowerInvariant();
    internal SwitchOccupancy ReadSwitch(Guid node) => occupancy.ReadSwitch(node);
    internal int DetectorEntryAgeTicks(BlockOccupancyState after) =>
        occupancy.EntryAgeTicks(after);
    internal int OccupancySettlingTicksBound => occupancy.LongestSettlingTicksBound;
    internal NativePhysicalWorldSnapshot Capture()
    {
        // Stationary() is evaluated inside the lock, so physical occupancy and world fields come
        // from the same moment.
        lock (gate) return CaptureUnlocked(Stationary());
    }
    /// <summary>
    /// Problems are collected as issue codes rather than thrown, so a snapshot is still produced
    /// when saved state failed to restore, the startup policy is unknown, or attestation is
    /// pending.
    /// </summary>
    private NativePhysicalWorldSnapshot CaptureUnlocked(
        (ImmutableDictionary<Guid, BlockOccupancyState> Blocks,
            ImmutableDictionary<Guid, ImmutableArray<string>> Switches,
            ImmutableDictionary<Guid, BridgeOccupancyObservation> Bridges) physical)
    {
        var issues = ImmutableArray.CreateBuilder<string>();
        if (restoreFailure is not null)
            issues.Add("native_physical_saved_state_invalid");
        if (Policy is not ("restore-last-known" or "require-attestation"))
            issues.Add("operational_state_startup_policy_invalid");
        if (attestationRequired)
            issues.Add("operational_state_attestation_required");
        // Switch occupants arrive as strings and are parsed into Guids here; Guid.Parse throws on
        // any string that is not a Guid.
        return new NativePhysicalWorldSnapshot(scope, revision, savedRevision,
            lastTick, retired, requiresSave, sourceRecord, input.State,
            rawOperationalData, restoreFailure,
            input.Definition.OperationalStateStartupPolicy,
            input.Definition.DeviceResetStartupPolicy, issues.ToImmutable(),
            knownTrains, trains, consists,
            physical.Blocks,
            physical.Switches.ToImmutableDictionary(pair => pair.Key,
            pair => pair.Value.Select(Guid.Parse).ToImmutableArray()),
            ManualTurnouts.Snapshot().Positions.ToImmutableDictionary())
        {
            AvailableLocomotives = CaptureAvailableLocomotives(),
            OutputConnections = SelectableOutputs(null),
            HasPendingRosterChanges = rosterMetadataDirty,
            OperationalDataJson = operationalData,
            FreightState = freightState,
            Engineless = EnginelessUnlocked(),
            FreightProtection = freightProtection,
            TrackWorkProtection = publishedTrackWorkProtection,
            DynamicCalibration = ReadCalibrationForSnapshot(),
            Clock = automation?.CaptureClock(),
            Episode = automation?.CaptureEpisode() ?? input.Episode,
            Automation = automation?.CaptureDiagnostics(
                CaptureAutomationInputs())
        };
    }
    internal ImmutableArray<NativeAutomationRuleWorkLimit>
        CaptureRuleWorkLimits()
    {
        // Empty when no automation is attached.
        lock (gate) return automation?.LastWorkLimited
            ?? ImmutableArray<NativeAutomationRuleWorkLimit>.Empty;
    }
    internal BlockOccupancyTick TickOccupancy(long sequence, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            var raw = occupancyTicker.Tick(sequence, now);
            // A repeated sequence returns the ticker's raw result without feeding automation,
            // touching trains or bumping the revision, so a replayed sequence changes no world
            // state here.
            if (sequence == lastTick) return raw;
            var tick = ObserveAutomation(raw, now);
            lastTick = sequence;
            var resultingTrains = trains;
            // For each block reported known and free, any train that still lists it as occupied
            // but not as its current block loses it; engineless trains keep theirs. A train at
            // current block A occupying A and B drops B when B reports free.
            foreach (var change in tick.Changes.Where(row
                => row.After.Known && !row.After.Occupied))
                foreach (var (id, train) in resultingTrains.ToArray().Where(pair
                    => pair.Value.Placement.CurrentBlockId != change.After.BlockId
                    && pair.Value.Placement.OccupiedBlockIds.Contains(
                        change.After.BlockId)
                    && !EnginelessTrain(pair.Key)))
                {
                    // Each removal retires the train's world proof before its placement is
                    // rewritten.
                    RetireTrainWorldProof(id);
                    resultingTrains = resultingTrains.SetItem(id, train with
                    {
                        Placement = train.Placement with
                        {
                            OccupiedBlockIds = train.Placement.OccupiedBlockIds
                                .Remove(change.After.BlockId)
                        },
                        LastUpdatedUtc = now
                    });
                }
            // Immutable SetItem returns a new map, so SetTrains runs only when at least one block
            // was removed.
            if (!ReferenceEquals(resultingTrains, trains)) SetTrains(resultingTrains);
            if (tick.Changes.Count != 0)
            {
                // Any change bumps the revision, marks the world for saving and records this
                // sequence with the changed block ids as the latest occupancy changes.
                revision++;
                requiresSave = true;
                occupancyChanges = new(sequence, ImmutableHashSet.Create(tick.Changes
                    .Select(change => change.After.BlockId).ToArray()));
            }
            return tick;
        }
    }
}
