/*
 * Keeps the coupling pairs stored under the "nativeComposition" property of the world's JSON
 * operational data, and answers the shunting automation's questions about whether a couple or
 * uncouple step can be proved from occupancy detectors. Every internal entry point takes the gate
 * lock, and every pair edit goes through WritePairs, which rewrites the JSON, bumps revision and
 * marks the world for saving. MaintainCouplingPairs ends pairs that no longer hold and records a
 * reason per train, which CouplingEnded later reports. A proof runs in this order:
 * ShuntingProofRequests lists ready steps, StartShuntingProof marks one started, and the stretch
 * and join methods gather evidence. FallBackShuntingStep hands a step that cannot be proved to the
 * operator.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Stores the track spans a train covers inside its own coupling pair. A train with no pair, or
    /// a default or empty body, is ignored and nothing is written.
    /// </summary>
    internal void RecordCouplingBody(
        Guid trainId,
        ImmutableArray<NativeSimulationTrackSpan> body)
    {
        lock (gate)
        {
            RequireLive();
            var (composition, starting, _) = CurrentComposition();
            var pair = composition.PairOf(trainId);
            if (pair is null || body.IsDefaultOrEmpty) { return; }
            WritePairs(
                starting,
                composition,
                // Only the train's own pair is rewritten: any body it already held there is
                // dropped and the new body appended, so each train has at most one body per pair.
                composition.Pairs.Select(candidate => candidate != pair
                    ? candidate
                    : candidate with
                    {
                        Bodies = [.. (candidate.Bodies.IsDefault ? [] : candidate.Bodies).Where(entry => entry.TrainId != trainId),
                            new NativeCouplingBody(trainId, body)]
                    }));
        }
    }

    /// <summary>
    /// Checks every stored pair and ends those that no longer hold. It writes once for all ended
    /// pairs and returns each ended pair with its reason.
    /// </summary>
    internal IReadOnlyList<(Guid Primary, Guid Secondary, string Reason)>
        MaintainCouplingPairs(DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            // now is checked before it is compared with ArmedUntilUtc, so a non-UTC time cannot
            // end an arm early or late.
            UsageJson.RequireUtc(now);
            NativeCompositionState composition;
            NativeCompositionTrain[] starting;
            try
            {
                (composition, starting, _) = CurrentComposition();
            }
            catch (InvalidDataException)
            {
                // Unreadable composition data ends nothing and writes nothing.
                return [];
            }

            List<(Guid, Guid, string)> ended = [];
            foreach (var pair in composition.Pairs)
            {
                string? reason = null;
                // A missing train ends the pair before any placement check, because the placements
                // cannot be read without both trains.
                if (!trains.TryGetValue(pair.PrimaryTrainId, out var primary) ||
                    !trains.TryGetValue(pair.SecondaryTrainId, out var secondary))
                {
                    reason = "native_composition_pair_train_missing";
                }
                else if (!pair.Armed)
                {
                    // An unarmed pair holds only while the two trains share at least one occupied
                    // block.
                    if (!primary.Placement.OccupiedBlockIds.Intersect(
                            secondary.Placement.OccupiedBlockIds).Any())
                    {
                        reason = "native_composition_parted";
                    }
                }
                else if (now >= pair.ArmedUntilUtc)
                {
                    reason = "native_composition_arm_expired";
                }
                else
                {
                    var way = pair.WayBlockIds.ToHashSet();
                    // The third-train check runs first, so a pair that has both an intruder and a
                    // train off the way reports the intruder.
                    if (trains.Any(other =>
                            other.Key != pair.PrimaryTrainId &&
                            other.Key != pair.SecondaryTrainId &&
                            other.Value.Placement.OccupiedBlockIds.Any(way.Contains)))
                    { reason = "native_composition_arm_third_train"; }
                    else if (!primary.Placement.OccupiedBlockIds.All(way.Contains) ||
                        !secondary.Placement.OccupiedBlockIds.All(way.Contains))
                    { reason = "native_composition_arm_left_way"; }
                }
                if (reason is not null)
                {
                    ended.Add((pair.PrimaryTrainId, pair.SecondaryTrainId, reason));
                }
            }
            // Returning here leaves revision and the save flag untouched when nothing ended.
            if (ended.Count == 0) { return ended; }
            // Pairs are matched by the ordered (primary, secondary) tuple, the same key the filter
            // below uses.
            var gone = ended.Select(row => (row.Item1, row.Item2))
                .ToHashSet();
            WritePairs(
                starting,
                composition,
                composition.Pairs.Where(pair =>
                    !gone.Contains((pair.PrimaryTrainId, pair.SecondaryTrainId))));
            foreach (var row in ended)
            {
                // Both trains get the reason. A train in two ended pairs keeps the reason of the
                // later row.
                pairEndings[row.Item1] = row.Item3;
                pairEndings[row.Item2] = row.Item3;
            }
            return ended;
        }
    }

    /// <summary>
    /// Returns the last recorded ending reason for the train, or null if none was recorded.
    /// </summary>
    internal string? CouplingEnded(Guid trainId)
    {
        lock (gate) { return pairEndings.GetValueOrDefault(trainId); }
    }

    /// <summary>
    /// Folds the new pairs into the state and replaces only the nativeComposition property of the
    /// operational JSON. The text is committed only if its UTF-8 form fits in 8 * 1024 * 1024 =
    /// 8,388,608 bytes. Both throws come before the assignment, so a failure leaves
    /// operationalData, revision and requiresSave unchanged.
    /// </summary>
    private void WritePairs(
        NativeCompositionTrain[] starting,
        NativeCompositionState state,
        IEnumerable<NativeCouplingPair> pairs)
    {
        var updated = NativeCompositionFold.WithPairs(starting, state, pairs);
        var root = JsonNode.Parse(operationalData) as JsonObject
            ?? throw Invalid("native_physical_formation_state_invalid");
        root["nativeComposition"] = updated.Write();
        var text = root.ToJsonString(AccountProtocol.Json);
        if (Encoding.UTF8.GetByteCount(text) > 8 * 1024 * 1024)
        {
            throw Invalid("native_physical_formation_state_capacity");
        }
        operationalData = text;
        revision++;
        requiresSave = true;
    }

    /// <summary>
    /// Maps each block that both trains of a pair occupy to its holder and the other train. Pairs
    /// with an unknown train are skipped. Unreadable data gives an empty map. A block shared by
    /// several pairs keeps the last pair's entry.
    /// </summary>
    private Dictionary<Guid, (Guid HolderId, Guid OtherId)>
        PhysicalSharedBlocks()
    {
        Dictionary<Guid, (Guid, Guid)> result = [];
        NativeCompositionState composition;
        try
        {
            composition = NativeCompositionState.ReadField(
                operationalData,
                "nativeComposition",
                scope.LayoutId);
        }
        catch (InvalidDataException)
        {
            return result;
        }
        foreach (var pair in composition.Pairs)
        {
            if (!trains.TryGetValue(pair.PrimaryTrainId, out var primary) ||
                !trains.TryGetValue(pair.SecondaryTrainId, out var secondary))
            {
                continue;
            }
            foreach (var blockId in primary.Placement.OccupiedBlockIds
                .Intersect(secondary.Placement.OccupiedBlockIds))
            {
                // When the pair names no holder for the block, the primary train is taken as
                // holder.
                var holder = pair.HolderOf(blockId) ?? pair.PrimaryTrainId;
                result[blockId] = (holder, pair.Other(holder));
            }
        }
        return result;
    }

    /// <summary>
    /// Walks the spans from last to first and returns the first node ID that is in blocks. It
    /// checks the node reached in the direction of travel before the node behind it. For example, a
    /// span from 500 mm to 100 mm runs backward, so the edge's source node is checked first.
    /// Returns Guid.Empty when no node matches.
    /// </summary>
    private Guid FrontBlock(
        IReadOnlyList<NativeSimulationTrackSpan> spans,
        IReadOnlyCollection<Guid> blocks)
    {
        var edgesById = input.Definition.Edges.ToDictionary(edge => edge.Id);
        for (var index = spans.Count - 1; index >= 0; index--)
        {
            var span = spans[index];
            var edge = edgesById[span.EdgeId];
            var forward = span.ToMm > span.FromMm;
            var target = forward ? edge.TargetNodeId : edge.SourceNodeId;
            var source = forward ? edge.SourceNodeId : edge.TargetNodeId;
            if (blocks.Contains(target)) { return target; }
            if (blocks.Contains(source)) { return source; }
        }
        return Guid.Empty;
    }

    /// <summary>
    /// Sums the lengths of the units. Any unknown unit, or a length that is not finite or not
    /// positive, gives null. The total must lie in (0, 1,000,000] mm, so an empty list also gives
    /// null. For example, units of 12,000 and 15,500 mm give 27,500.
    /// </summary>
    private static double? UnitLength(
        IEnumerable<Guid> ids,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        double total = 0;
        foreach (var id in ids)
        {
            if (!inventory.TryGetValue(id, out var unit) ||
                !double.IsFinite(unit.LengthMm) || unit.LengthMm <= 0)
            {
                return null;
            }
            total += unit.LengthMm;
        }
        return total is > 0 and <= 1_000_000 ? total : null;
    }

    /// <summary>
    /// Lists the steps waiting for a proof: proving, not yet started and not ended, and either an
    /// uncouple or armed. They are ordered by Id, so callers see a stable order.
    /// </summary>
    internal ImmutableArray<PhysicalShuntingStep> ShuntingProofRequests()
    {
        lock (gate)
        {
            return shuntingSteps.Values
                .Where(step => step.Proving &&
                    !step.ProofStarted &&
                    step.Ending is null &&
                    (step.Kind == "uncouple" || step.Armed))
                .OrderBy(step => step.Id).ToArray().ToImmutableArray();
        }
    }

    /// <summary>
    /// Only a proving step that has not ended is marked. Unknown IDs are ignored, and marking a
    /// step twice changes nothing.
    /// </summary>
    internal void StartShuntingProof(Guid stepId)
    {
        lock (gate)
        {
            if (shuntingSteps.TryGetValue(stepId, out var step) &&
                step.Proving && step.Ending is null)
            {
                step.ProofStarted = true;
            }
        }
    }

    /// <summary>
    /// Returns the step only while it is still proving and has not ended, otherwise null.
    /// </summary>
    internal PhysicalShuntingStep? ProvingShuntingStep(Guid stepId)
    {
        lock (gate)
        {
            return shuntingSteps.TryGetValue(stepId, out var step) &&
                step.Proving && step.Ending is null ? step : null;
        }
    }

    /// <summary>
    /// Stops proving and records the note in the step's observation. The step stays open for the
    /// operator. Steps that have ended or are not proving are left alone.
    /// </summary>
    internal void FallBackShuntingStep(Guid stepId, string note)
    {
        lock (gate)
        {
            if (!shuntingSteps.TryGetValue(stepId, out var step) ||
                step.Ending is not null || !step.Proving)
            {
                return;
            }
            step.Proving = false;
            step.Observation = step.Observation with { Note = note };
            RuntimeTrace.Write(
                $"automation step {stepId:D} could not prove its work ({note})" +
                " and waits for the operator");
        }
    }

    /// <summary>
    /// Gathers what a coupling proof compares against. Any kind other than "couple" is reported as
    /// "uncouple".
    /// </summary>
    internal NativeCouplingProofFacts ShuntingProofFacts(
        PhysicalShuntingStep step)
    {
        lock (gate)
        {
            var direction = step.Kind == "couple" ? "couple" : "uncouple";
            var snapshot = Capture();
            int? unitCount = null;
            var locomotives = 0;
            // If the makeup cannot be read, the facts still go out with unitCount null and zero
            // locomotives.
            try
            {
                var makeup = PhysicalMakeup(
                    step.TrainId, CurrentComposition().Item3, snapshot);
                unitCount = makeup.Cars.Length;
                locomotives = makeup.Locomotives.Length;
            }
            catch (InvalidDataException)
            { }
            return new NativeCouplingProofFacts(
                direction,
                step.TrainId,
                unitCount,
                locomotives,
                NativePhysicalOperatingEquipment.MeasuredLengthMm(
                    input.Definition, snapshot, step.TrainId));
        }
    }

    /// <summary>
    /// For a step with SeparateAt, splits the makeup at that index and asks TrainCouplingDecider
    /// which part keeps the identity. Returns null when there is no index or the makeup cannot be
    /// read.
    /// </summary>
    internal NativeShuntingSplitParts? ShuntingSplitParts(
        PhysicalShuntingStep step)
    {
        lock (gate)
        {
            if (step.SeparateAt is not { } index) { return null; }
            try
            {
                var makeup = PhysicalMakeup(
                    step.TrainId, CurrentComposition().Item3, Capture());
                var (head, tail) = makeup.Separate(index);
                var identity = TrainCouplingDecider.KeepsIdentity(
                    head.AsSplitPart(true, makeup.LeadControllingLocomotive),
                    tail.AsSplitPart(false, makeup.LeadControllingLocomotive));
                // Part lengths are given only when the per-unit lengths line up with the makeup
                // count. For example, index 3 of 8 units sums the first 3 for the lead and the
                // last 5 for the trail.
                var lengths = CompositionUnitLengths(step.TrainId);
                var leadLength = lengths.Count == makeup.Count
                    ? UnitLength(lengths.Take(index))
                    : null;
                var trailLength = lengths.Count == makeup.Count
                    ? UnitLength(lengths.Skip(index))
                    : null;
                return new NativeShuntingSplitParts(
                    identity,
                    !(identity ? tail : head).Locomotives.IsEmpty,
                    leadLength,
                    trailLength);
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Occupancy taken before the stretch move, keyed by block, so that ReadShuntingStretch can
    /// tell which detectors changed.
    /// </summary>
    internal ImmutableDictionary<Guid, BlockOccupancyState>
        ShuntingStretchBaseline()
    {
        lock (gate)
        {
            return occupancy.Snapshot()
                .ToImmutableDictionary(row => row.BlockId);
        }
    }

    /// <summary>
    /// Classifies the detector evidence for a stretch move. It is proven when every evidence block
    /// now reads clear, disproven when every one still reads occupied, and ambiguous otherwise. For
    /// example, 2 clear and 1 occupied out of 3 is ambiguous.
    /// </summary>
    internal NativeShuntingStretchReading ReadShuntingStretch(
        PhysicalShuntingStep step,
        PhysicalFreightPosition before,
        PhysicalFreightPosition now,
        double travelledMm,
        PhysicalFreightPosition partnerBefore,
        IReadOnlyDictionary<Guid, BlockOccupancyState> baseline,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        lock (gate)
        {
            ImmutableArray<Guid> evidence;
            try
            {
                evidence = StretchEvidenceBlocks(
                    step, before, now, travelledMm, partnerBefore, points);
            }
            catch (InvalidDataException)
            {
                return new NativeShuntingStretchReading(
                    "no-evidence", ImmutableArray<Guid>.Empty);
            }
            if (evidence.IsEmpty)
            {
                return new NativeShuntingStretchReading(
                    "no-evidence", ImmutableArray<Guid>.Empty);
            }
            var clear = 0;
            var occupied = 0;
            foreach (var blockId in evidence)
            {
                // A block that is missing from the baseline, or was not occupied before the move,
                // cannot show a change, so the whole reading becomes ambiguous.
                if (!baseline.TryGetValue(blockId, out var was) ||
                    !was.DetectorReadsOccupied)
                {
                    return new NativeShuntingStretchReading(
                        "ambiguous", evidence);
                }
                var current = occupancy.Read(blockId);
                if (current.DetectorReadsClear) { clear++; }
                else if (current.DetectorReadsOccupied) { occupied++; }
                else { return new NativeShuntingStretchReading("ambiguous", evidence); }
            }
            return clear == evidence.Length
                ? new NativeShuntingStretchReading("proven", evidence)
                : occupied == evidence.Length
                    ? new NativeShuntingStretchReading("disproven", evidence)
                    : new NativeShuntingStretchReading("ambiguous", evidence);
        }
    }

    /// <summary>
    /// Runs a dry stretch: it moves the head stretchMm forward or backward and reports whether any
    /// evidence blocks would result. If walking the track fails, the answer is false.
    /// </summary>
    internal bool ShuntingStretchCanTell(
        PhysicalShuntingStep step,
        PhysicalFreightPosition before,
        double stretchMm,
        bool forward,
        PhysicalFreightPosition partnerBefore,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        lock (gate)
        {
            try
            {
                var now = MovedHead(
                    new NativePhysicalManualGraph(input.Definition),
                    before,
                    forward ? stretchMm : -stretchMm,
                    points);
                var evidence = StretchEvidenceBlocks(
                    step, before, now, stretchMm, partnerBefore, points);
                return !evidence.IsEmpty;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Predicts where this train's head stands once it is coupled to the partner, using each
    /// train's end in the durable pair. Returns null without a partner or pair, when either
    /// measured length is unknown, or when walking the track fails.
    /// </summary>
    internal PhysicalFreightPosition? ShuntingJoinHead(
        PhysicalShuntingStep step,
        PhysicalFreightPosition partnerBefore,
        double travelledMm,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        lock (gate)
        {
            try
            {
                if (step.PartnerId is not { } partnerId ||
                    CurrentComposition().Durable.PairOf(step.TrainId) is not
                        { } joined)
                { return null; }
                var graph = new NativePhysicalManualGraph(input.Definition);
                var snapshot = Capture();
                var partnerLength = NativePhysicalOperatingEquipment
                    .MeasuredLengthMm(input.Definition, snapshot, partnerId);
                var ourLength = NativePhysicalOperatingEquipment
                    .MeasuredLengthMm(input.Definition, snapshot, step.TrainId);
                if (partnerLength is not { } partnerLengthMm ||
                    ourLength is not { } ourLengthMm) { return null; }

                var partnerNearLead = joined.EndOf(partnerId) ==
                    NativeCompositionEnd.Lead;
                // The partner's head is moved travelledMm, toward its head when the partner holds
                // the lead end and backward otherwise.
                var coupling = MovedHead(
                    graph,
                    partnerBefore,
                    partnerNearLead ? travelledMm : -travelledMm,
                    points);
                // When the partner does not hold the lead end, the point is moved a further
                // partner length back, to the partner's other end.
                var partnerRear = partnerNearLead
                    ? coupling
                    : MovedHead(graph, coupling, -partnerLengthMm, points);
                var movementTowardLead = partnerNearLead
                    ? partnerRear.ForwardAlongEdge
                    : !partnerRear.ForwardAlongEdge;
                // A train at the lead end has its head at the coupling point, facing away from the
                // movement toward the lead.
                if (joined.EndOf(step.TrainId) == NativeCompositionEnd.Lead)
                {
                    return new PhysicalFreightPosition(
                        partnerRear.EdgeId,
                        partnerRear.OffsetMm,
                        !movementTowardLead);
                }
                var front = new PhysicalFreightPosition(
                    partnerRear.EdgeId,
                    partnerRear.OffsetMm,
                    movementTowardLead);
                // Otherwise this train's head lies one own length beyond the coupling point,
                // toward the lead.
                return MovedHead(graph, front, ourLengthMm, points);
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Moves a head position by a signed distance along the graph. A positive distance follows the
    /// head's direction and a negative one walks against it. Moves of 1e-6 mm or less return the
    /// head unchanged. The walk throws when it reports a reason or leaves more than 1e-6 mm
    /// uncovered.
    /// </summary>
    private static PhysicalFreightPosition MovedHead(
        NativePhysicalManualGraph graph,
        PhysicalFreightPosition head,
        double by,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points)
    {
        if (Math.Abs(by) <= 1e-6) { return head; }
        var walk = graph.Walk(
            head.EdgeId,
            head.OffsetMm,
            by > 0 ? head.ForwardAlongEdge : !head.ForwardAlongEdge,
            Math.Abs(by),
            points);
        if (walk.Reason is not null ||
            walk.RemainingMm > 1e-6)
        { throw Invalid(walk.Reason ?? "native_physical_freight_position_mismatch"); }
        // For a negative move the direction flag is flipped back, so the head still faces the way
        // it did. For example, by = -200 walks 200 mm backward and then inverts AlongMovement.
        return new PhysicalFreightPosition(
            walk.EdgeId,
            walk.OffsetMm,
            by > 0 ? walk.AlongMovement : !walk.AlongMovement);
    }
}
