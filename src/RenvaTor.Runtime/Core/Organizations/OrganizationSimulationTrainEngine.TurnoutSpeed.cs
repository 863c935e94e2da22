/*
 * Provides the train engine's read and write surfaces for train symbols, position tags, track-work
 * protection, turnout speed limits and locomotive usage. Most internal methods take the gate lock
 * before touching the shared trains, track-work and usage state. Track-work changes pass through a
 * refusal check that rejects blocks that are unknown, occupied, about to be entered by a moving
 * train, claimed by dispatch movement or reserved as approaches. Turnout speed works in three
 * steps: TurnoutSpeedScopes collects the points a train's footprint and admitted route cross,
 * EvaluateTurnoutSpeed combines the rule decisions for those points, and
 * ApplyTurnoutSpeedCandidate lowers the step until the decision stops refusing it. The decision
 * stored on the train is then read back by CaptureTurnoutSpeed, and InvalidateTurnoutSpeed clears
 * it.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
/// <summary>
/// Trains whose symbol is null are left out, so the map holds only trains with a symbol; it is
/// built under the lock, so callers can read it without holding gate.
/// </summary>
internal ImmutableDictionary<Guid, string> CaptureSymbols()
{
    lock (gate)
    {
        return trains.Values
            .Where(train => train.Symbol is not null)
            .ToImmutableDictionary(train => train.Id, train => train.Symbol!);
    }
}

internal IReadOnlySet<Guid> TrainIds()
{
    lock (gate)
    {
        // Returns a new set, so trains added or removed later do not show through it.
        return trains.Keys.ToHashSet();
    }
}

/// <summary>
/// Ids with no current train are skipped without error, and trains not named in the map keep their
/// symbol.
/// </summary>
internal void RestoreSymbols(IReadOnlyDictionary<Guid, string> symbols)
{
    ArgumentNullException.ThrowIfNull(symbols);
    lock (gate)
    {
        foreach (var (trainId, symbol) in symbols)
        {
            if (trains.TryGetValue(trainId, out var train))
            {
                train.Symbol = symbol;
            }
        }
    }
}

/// <summary>
/// Returns null for a train that is in no block; without a footprint, the tag comes from the legacy
/// facing alone, flipped when the train runs in reverse, with no neighbor.
/// </summary>
private TrainTagObservation? CaptureTag(Train train)
{
    if (train.CurrentBlockId == Guid.Empty)
    {
        return null;
    }
    if (train.Footprint.Count == 0)
    {
        return TrainTagProjector.Project(definition, train.CurrentBlockId,
            train.Forward
                ? train.LegacyFacing
                : TrainTagProjector.Opposite(train.LegacyFacing),
            null, null, new TrainTagFacts(TagMotion(train), TrainEngineEnds.Of(train.Equipment),
                train.LegacyFacing, null));
    }
    // Walks back from the last footprint span to find the latest span whose edge touches the
    // current block; that span's direction fixes the block-end facing, and origin stays null if no
    // span touches the block.
    TrainFacingOrientation? origin = null;
    for (var index = train.Footprint.Count - 1; index >= 0; index--)
    {
        var span = train.Footprint[index];
        var edge = edges[span.EdgeId];
        if (edge.SourceNodeId == train.CurrentBlockId
            || edge.TargetNodeId == train.CurrentBlockId)
        {
            origin = BlockEndFacing.FromHead(definition, train.CurrentBlockId,
                edge, span.ToMm > span.FromMm);
            break;
        }
    }
    Guid? neighbor = null;
    TrainFacingOrientation? neighborFacing = null;
    // Takes the first span, from the start of the footprint, that has a block at either end,
    // preferring the end the span runs from; that block becomes the neighbor only if it differs
    // from the current block, and the scan stops either way.
    foreach (var span in train.Footprint)
    {
        var edge = edges[span.EdgeId];
        var forward = span.ToMm > span.FromMm;
        var source = forward ? edge.SourceNodeId : edge.TargetNodeId;
        var target = forward ? edge.TargetNodeId : edge.SourceNodeId;
        var candidate = blocks.Contains(source)
            ? source
            : blocks.Contains(target) ? target : Guid.Empty;
        if (candidate == Guid.Empty)
        {
            continue;
        }
        if (candidate != train.CurrentBlockId)
        {
            neighbor = candidate;
            neighborFacing = BlockEndFacing.FromHead(definition, candidate,
                edge, forward);
        }
        break;
    }
    var motion = TagMotion(train);
    var ends = TrainEngineEnds.Of(train.Equipment);
    return TrainTagProjector.Project(definition, train.CurrentBlockId, origin, neighbor,
        neighborFacing, new TrainTagFacts(motion, ends,
            TrainTagProjector.FrontOf(origin, train.Forward),
            TrainTagProjector.FrontOf(neighborFacing, train.Forward)));
}

/// <summary>
/// Steps of 1 or below report as stopped, matching the step &gt; 1 movement tests used elsewhere
/// here.
/// </summary>
private static string TagMotion(Train train) =>
    train.EffectiveStep <= 1 ? "stopped"
        : train.Forward ? "forward" : "reverse";

internal NativeSimulationTrackWorkState CaptureTrackWorkState()
{
    lock (gate)
    {
        return trackWork.State;
    }
}

internal TrackWorkTrackProtection CaptureTrackWorkProtection()
{
    lock (gate)
    {
        return TrackWorkTrackProtection.Capture(trackWork.ProtectedBlockIds, 0);
    }
}

internal void ReleaseTrackWorkAssignments()
{
    lock (gate)
    {
        trackWork.ReleaseAssignments();
    }
}

internal SimulationTrackWorkSnapshot CaptureTrackWork(
    Guid sessionId,
    long savedRevision,
    Guid operatorId)
{
    lock (gate)
    {
        return trackWork.Capture(sessionId, savedRevision, operatorId, TrackWorkBlocks());
    }
}

internal string? ChangeTrackWork(
    SimulationTrackWorkCommand command,
    Guid operatorId,
    IReadOnlyCollection<Guid>? reservedApproachBlocks = null,
    long? savedRevision = null)
{
    lock (gate)
    {
        // Only a request has its blocks checked here, and an empty or default list counts as
        // unknown; other actions go straight to trackWork.Change.
        if (command.Action == "request"
            && (command.BlockIds.IsDefaultOrEmpty
                || command.BlockIds.Any(id => !blocks.Contains(id))))
        {
            return "simulation_track_work_block_unknown";
        }
        // Reuses the caller's collection when it is already a set and otherwise copies it; null
        // means no reserved approaches.
        var approaches = reservedApproachBlocks as IReadOnlySet<Guid>
            ?? (reservedApproachBlocks is null
                ? ImmutableHashSet<Guid>.Empty
                : reservedApproachBlocks.ToHashSet());
        return trackWork.Change(command, operatorId, tickSequence,
            ids => TrackWorkProtectRefusal(ids, approaches), savedRevision);
    }
}

/// <summary>
/// Takes no lock of its own, unlike the internal entries.
/// </summary>
private NativeSimulationTrackWorkState RestoreTrackWork(
    NativeSimulationTrackWorkState restored)
{
    trackWork.Restore(restored, blocks);
    return trackWork.State;
}

/// <summary>
/// Ordered by block id so snapshots list blocks in a stable order, with each name looked up in
/// nodes by the same id.
/// </summary>
private ImmutableArray<SimulationTrackWorkBlock> TrackWorkBlocks() =>
    definition.Blocks
        .OrderBy(row => row.BlockId)
        .Select(row => new SimulationTrackWorkBlock(row.BlockId, nodes[row.BlockId].Name))
        .ToImmutableArray();

/// <summary>
/// Checks run in a fixed order and the first one that fails decides the code: unknown, occupied,
/// movement pending, route claimed, approach reserved; null lets protection go ahead.
/// </summary>
private string? TrackWorkProtectRefusal(
    ImmutableArray<Guid> blockIds,
    IReadOnlySet<Guid> reservedApproaches)
{
    var ids = blockIds.ToHashSet();
    if (ids.Any(id => !blocks.Contains(id)))
    {
        return "simulation_track_work_block_unknown";
    }
    var occupancy = CaptureDispatchOccupancy();
    foreach (var id in ids)
    {
        // A block with no occupancy entry, or with unknown occupancy, is treated as occupied, so
        // only blocks known to be clear pass.
        if (!occupancy.TryGetValue(id, out var placement)
            || !placement.OccupancyKnown || placement.Occupied)
        {
            return "simulation_track_work_occupied";
        }
    }
    foreach (var train in trains.Values)
    {
        // Only trains requested or running above step 1 are tested; stopped trains inside the
        // blocks are already caught by the occupancy check.
        if ((train.RequestedStep > 1
                || train.EffectiveStep > 1)
            && TrackWorkPending(train, ids))
        {
            return "simulation_track_work_movement_pending";
        }
    }
    if (dispatchMovement?.ClaimedBlocks is { } claimed
        && claimed.Keys.Any(ids.Contains))
    {
        return "simulation_track_work_route_claimed";
    }
    return reservedApproaches.Overlaps(ids)
        ? "simulation_track_work_approach_reserved"
        : null;
}

/// <summary>
/// Counts a train as about to enter when its footprint occupies a limit block, when its last span
/// ends at one, or when the next edge beyond that end touches one; it looks only one edge ahead.
/// </summary>
private bool TrackWorkPending(Train train, IReadOnlySet<Guid> limits)
{
    if (train.Footprint.Count == 0)
    {
        return false;
    }
    if (Occupied(train).Overlaps(limits))
    {
        return true;
    }
    var lead = train.Footprint[^1];
    var edge = edges[lead.EdgeId];
    var end = lead.ToMm > lead.FromMm
        ? edge.TargetNodeId
        : edge.SourceNodeId;
    if (limits.Contains(end))
    {
        return true;
    }
    // A null next edge means the track does not continue, so only the end node counts.
    var next = NextEdge(edge.Id, end, false, out _);
    return next is not null
        && (limits.Contains(next.SourceNodeId) || limits.Contains(next.TargetNodeId));
}

/// <summary>
/// Refuses any movement claim that touches a currently protected block.
/// </summary>
private string? TrackWorkMovementRefusal(IReadOnlySet<Guid> claimed) =>
    claimed.Overlaps(trackWork.ProtectedBlockIds)
        ? "simulation_track_work_protected"
        : null;

/// <summary>
/// A turnout fouls protection when its own node is protected, or when any edge incident to it has a
/// protected block at either end; a node with no adjacency entry is tested on its own id only.
/// </summary>
private bool TrackWorkFouls(TurnoutIdentity id)
{
    var protectedBlocks = trackWork.ProtectedBlockIds;
    return protectedBlocks.Contains(id.NodeId)
        || adjacency.TryGetValue(id.NodeId, out var incident)
        && incident.Any(edge => protectedBlocks.Contains(edge.SourceNodeId)
            || protectedBlocks.Contains(edge.TargetNodeId));
}

/// <summary>
/// Clears each train's cached decision so the next evaluation starts fresh.
/// </summary>
private void InvalidateTurnoutSpeed()
{
    foreach (var train in trains.Values)
    {
        train.TurnoutDecision = null;
    }
}

/// <summary>
/// Without turnout speed rules, returns empty with no refusal; otherwise it builds one fact record
/// per crossing of a point between two edges.
/// </summary>
private ImmutableArray<NativeTurnoutSpeedFacts> TurnoutSpeedScopes(
    Train train,
    IReadOnlyList<AdmittedRouteSegment> route,
    out string? refusal)
{
    refusal = null;
    if (turnoutSpeedRules is null)
    {
        return [];
    }
    var found = new Dictionary<(TurnoutIdentity Point, Guid Incoming, Guid Outgoing),
        NativeTurnoutSpeedFacts>();
    // Holds the first ambiguity found; it becomes the refusal while the scopes found so far are
    // still returned.
    string? invalid = null;
    var geometry = turnoutSpeedGeometry;
    var authored = turnoutSpeedDefinitions;
    // The points a move from one edge to the next crosses at their shared node: the points the two
    // edges' required states name there, else the node's single point. A node with several
    // turnouts and no state naming one is ambiguous.
    IEnumerable<TurnoutIdentity> Crossed(Guid node, RuntimeGraphEdge incoming, RuntimeGraphEdge outgoing)
    {
        // State rows whose id fails to parse become default ids; each id is mapped to the authored
        // identity that matches exactly, or by cell and points, and only ids at this node with an
        // authored rule are kept.
        TurnoutIdentity[] points = [.. incoming.RequiredTurnoutStates.Concat(outgoing.RequiredTurnoutStates)
            .Select(row => TurnoutIdentity.TryParse(row.TurnoutCellId, out var id) ? id : default)
            .Select(id => authored.Values.FirstOrDefault(row => row.Id == id
                || (row.CellId == id.NodeId && row.Id.Points == id.Points))?.Id ?? id)
            .Where(id => id.NodeId == node && authored.ContainsKey(id)).Distinct()];
        if (points.Length != 0) return points;
        if (authored.Keys.Count(id => id.NodeId == node) > 1)
        {
            invalid ??= "turnout_speed_rule_traversal_required";
            return [];
        }
        // Reached with at most one authored point at the node: point 1 counts if it is authored or
        // the node is a junction.
        return authored.ContainsKey(new TurnoutIdentity(node, 1))
            || nodes.GetValueOrDefault(node)?.Kind == RuntimeGraphNodeKind.Junction
                ? [new TurnoutIdentity(node, 1)] : [];
    }
    void Add(IEnumerable<NativeSimulationTrackSpan> spans, NativeTurnoutSpeedPhase phase)
    {
        NativeSimulationTrackSpan? previous = null;
        foreach (var span in spans)
        {
            if (previous is not null && previous.EdgeId != span.EdgeId)
            {
                var incoming = edges[previous.EdgeId];
                var outgoing = edges[span.EdgeId];
                // The shared node is the end the previous span ran toward: the target when it ran
                // forward, the source when reversed; consecutive spans on the same edge cross
                // nothing.
                var node = previous.ToMm > previous.FromMm ? incoming.TargetNodeId : incoming.SourceNodeId;
                foreach (var point in Crossed(node, incoming, outgoing))
                {
                    // A point already met on the same edge pair is not added twice; the retained
                    // body is added first, so it wins over the approach.
                    if (found.ContainsKey((point, incoming.Id, outgoing.Id))) continue;
                    // Turnouts with no known position are passed to the geometry as null.
                    found[(point, incoming.Id, outgoing.Id)] = geometry.Capture(
                        new NativeTurnoutSpeedFacts(train.Id, point, incoming.Id, outgoing.Id,
                            authored.GetValueOrDefault(point)?.ControlType, phase),
                        id => turnouts.TryGetValue(id, out var position) ? position : null);
                }
            }
            previous = span;
        }
    }
    // The retained footprint is added first, so its phase wins when the approach later crosses the
    // same point on the same edge pair.
    Add(train.Footprint, NativeTurnoutSpeedPhase.Retained);
    var protectedSpans = new List<NativeSimulationTrackSpan>();
    // The approach starts from the footprint's last span, so the crossing from the train onto its
    // route is included.
    var trailing = train.Footprint.LastOrDefault();
    if (trailing is not null)
    {
        protectedSpans.Add(trailing);
    }
    foreach (var segment in route)
    {
        // When the route continues on that same edge, the span is extended to the route's end
        // instead of appended, so the direction used to find the next node runs from the footprint
        // span's start to the route's end.
        if (protectedSpans.Count != 0
            && protectedSpans[^1].EdgeId == segment.Span.EdgeId)
        {
            protectedSpans[^1] = protectedSpans[^1] with { ToMm = segment.Span.ToMm };
        }
        else
        {
            protectedSpans.Add(segment.Span);
        }
    }
    Add(protectedSpans, NativeTurnoutSpeedPhase.Approach);
    refusal = invalid;
    // Sorted by point text in ordinal order, then by edge ids, so the result does not depend on
    // dictionary order.
    return found.Values
        .OrderBy(row => row.Point.ToString(), StringComparer.Ordinal)
        .ThenBy(row => row.IncomingEdgeId)
        .ThenBy(row => row.OutgoingEdgeId)
        .ToImmutableArray();
}

/// <summary>
/// Returns null when there are no rules or no scopes; each scope is evaluated at the speed
/// projected for this step and direction, and the results are merged with Intersect.
/// </summary>
private NativeTurnoutSpeedDecision? EvaluateTurnoutSpeed(
    Train train,
    ImmutableArray<NativeTurnoutSpeedFacts> scopes,
    int step,
    NativeTurnoutSpeedProjectionPhase projection,
    DateTimeOffset at,
    NativeRuleEvaluationBudget budget)
{
    if (turnoutSpeedRules is null)
    {
        return null;
    }
    var projected = CivilModelSpeedMph(train, step, train.Forward);
    NativeTurnoutSpeedDecision? decision = null;
    foreach (var scope in scopes)
    {
        var facts = scope with
        {
            ProjectedSpeedMph = projected,
            ProjectionPhase = projection
        };
        var row = turnoutSpeedRules.Evaluate(
            facts, at, MovementRuleScope(scope.Point.NodeId, at), budget);
        decision = decision is null
            ? row
            : NativeTurnoutSpeedDecision.Intersect(decision, row);
    }
    return decision;
}

/// <summary>
/// Returns the highest step at or below the requested one that the retained decision allows, or 0;
/// a fresh candidate is merged into retained, which the caller sees through ref and which is stored
/// on the train even when no step survives.
/// </summary>
private int ApplyTurnoutSpeedCandidate(
    Train train,
    int step,
    ref NativeTurnoutSpeedDecision? retained,
    ImmutableArray<NativeTurnoutSpeedFacts> scopes,
    DateTimeOffset at,
    NativeRuleEvaluationBudget budget,
    bool evaluate,
    out string? refusal)
{
    refusal = null;
    if (evaluate && step > 1)
    {
        var candidate = EvaluateTurnoutSpeed(
            train, scopes, step, NativeTurnoutSpeedProjectionPhase.Candidate,
            at, budget);
        if (candidate is not null)
        {
            retained = retained is null
                ? candidate
                : NativeTurnoutSpeedDecision.Intersect(retained, candidate);
        }
    }
    train.TurnoutDecision = retained;
    var speed = step;
    // Example: step 8 is refused under a matched rule and ApplyMovementSpeed gives 5, so 5 is
    // tried next; had it returned 8 or more, 7 would be tried, so the loop always descends and
    // ends with 0 once no step above 1 passes.
    while (speed > 1)
    {
        var value = CivilModelSpeedMph(train, speed, train.Forward);
        var cause = retained?.CandidateRefusal(speed, value);
        if (cause is null)
        {
            return speed;
        }
        // Without a matched rule, or when a projection is required, the refusal is final and no
        // lower step is tried.
        if (retained?.Matched is null
            || cause is "turnout_speed_rule_projection_required")
        {
            refusal = cause;
            return 0;
        }
        var next = ApplyMovementSpeed(train, speed,
            retained.MaximumSpeedMph is { } maximum ? (double)maximum : null);
        speed = next < speed ? next : speed - 1;
    }
    // A requested step of 1 or less also ends here, giving 0 with no refusal.
    return 0;
}

private TurnoutSpeedObservation? CaptureTurnoutSpeed(Train train)
{
    var decision = train.TurnoutDecision;
    if (decision is null)
    {
        return null;
    }
    // The action with the lowest maximum speed supplies the reported point, edges and phase.
    var worst = decision.Actions.OrderBy(row => row.MaximumSpeedMph).FirstOrDefault()?.Facts;
    var name = worst is null ? null : nodes.GetValueOrDefault(worst.Point.NodeId)?.Name;
    // The node name is shortened for display, and an empty result is reported as null.
    name = name is null ? null : CivilDisplayText(name, MaximumDirectPathEdges);
    if (string.IsNullOrEmpty(name))
    {
        name = null;
    }
    var evidence = decision.Actions.Select(row =>
        $"{row.RuleNumber}: {row.Name} ({row.Citation})");
    // Citations from evidence that carries a reason are listed only when no rule matched.
    var adverse = decision.Matched is null
        ? decision.Evidence
            .Where(row => row.Reason is not null && row.SourceCitation is not null)
            .Select(row => row.SourceCitation!.Citation)
        : Array.Empty<string>();
    // Action and adverse lines are each shortened to 4096 characters, de-duplicated by ordinal
    // comparison and capped at MaximumFootprintEdges entries.
    return new TurnoutSpeedObservation(
        decision.Matched,
        decision.MaximumSpeedMph,
        decision.Reason,
        decision.Provenance.Kind,
        decision.Provenance.SelectedCatalogDigest,
        worst?.Point.ToString(),
        name,
        worst?.IncomingEdgeId,
        worst?.OutgoingEdgeId,
        worst?.Phase == NativeTurnoutSpeedPhase.Retained
            ? "retained"
            : worst is null ? null : "approach",
        [.. evidence.Concat(adverse).Select(row => CivilDisplayText(row, 4096))
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumFootprintEdges)])
    {
        // The Known flags read as false when there is no worst scope.
        FrogNumber = worst?.FrogNumber,
        FrogNumberKnown = worst?.FrogNumberKnown == true,
        DivergingRoute = worst?.DivergingRoute,
        FacingPoint = worst?.FacingPoint,
        OperatingClass = worst?.OperatingClass,
        OperatingClassKnown = worst?.OperatingClassKnown == true
    };
}

/// <summary>
/// Byte budget: a fixed path allowance, 192 per train, and retained cycle slots for footprint edges
/// capped at 4096; for example, 3 trains with 64 footprint edges each give 192 edge slots times
/// MaximumRetainedCycleOccurrences.
/// </summary>
internal int MovementCapacityBytes =>
    MaximumDirectPathEdges
    + trains.Count * 192
    + Math.Min(4096, trains.Count * MaximumFootprintEdges) * MaximumRetainedCycleOccurrences;
internal int UsageCapacityBytes =>
    NativeSimulationUsageState.CapacityBytes(usageUnits.Count);

internal NativeSimulationUsageState CaptureUsageState()
{
    lock (gate)
    {
        // Units are ordered by locomotive id so the captured state is stable.
        return new NativeSimulationUsageState(
            1,
            definition.LayoutId,
            usageRevision,
            usageSequence,
            [.. usageUnits.Values.OrderBy(unit => unit.LocomotiveId)],
            usageEvents);
    }
}

internal SimulationUsageSnapshot? CaptureUsage(
    Guid sessionId,
    Guid trainId,
    long savedRevision,
    long savedSequence)
{
    lock (gate)
    {
        if (!trains.TryGetValue(trainId, out var train))
        {
            return null;
        }
        // Only locomotives are projected, and each one is expected to have a usage unit keyed by
        // its rolling stock id.
        var units = train.Equipment
            .Where(unit => unit.IsLocomotive)
            .Select(unit => UsageProjection(usageUnits[unit.RollingStockId]))
            .ToImmutableArray();
        return new SimulationUsageSnapshot(
            sessionId, trainId, usageRevision, savedRevision,
            usageSequence, savedSequence, tickSequence,
            train.Equipment, units, usageEvents);
    }
}

/// <summary>
/// Due flags measure use since the last maintenance, or since zero when none is recorded; for
/// example, a 50-hour plan with 200000 run seconds and no baseline gives 55.6 hours, so hours are
/// due, and a missing plan or interval leaves its flag false.
/// </summary>
private static SimulationUsageUnit UsageProjection(NativeSimulationUsageUnit unit)
{
    var baselineMiles = unit.LastMaintenance?.ScaleMiles ?? 0d;
    var baselineSeconds = unit.LastMaintenance?.RunSeconds ?? 0d;
    var milesDue = unit.Plan?.MilesInterval is { } miles
        && unit.ScaleMiles - baselineMiles >= miles;
    var hoursDue = unit.Plan?.HoursInterval is { } hours
        && (unit.RunSeconds - baselineSeconds) / 3600d >= hours;
    return new SimulationUsageUnit(
        unit.LocomotiveId,
        unit.ScaleMiles,
        unit.RunSeconds,
        unit.Plan,
        baselineMiles,
        baselineSeconds,
        milesDue,
        hoursDue,
        milesDue || hoursDue,
        unit.LinkedWorkOrderId,
        unit.LastMaintenance);
}
}
