/*
 * Snapshots simulated trains' block positions and facing, and turns their occupancy and planned
 * route into civil speed rule evaluations. Readers take the gate lock before touching train state.
 * Civil speed has two sides. RefreshCivilOccupancy records one event per newly occupied block, and
 * EvaluateCivilEvents re-evaluates those events. CivilScopes gathers the elements around the
 * footprint and the admitted route, and ApplyCivilCandidate lowers a speed step until the
 * admission rules accept it. New events and restored history share civilObservationVersion, so
 * event versions keep rising across a restore.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private long advancedMovements;
    private readonly NativeCivilSpeedRules civilSpeedRules;
    /// <summary>
    /// Increased with checked arithmetic for each new occupancy event, and raised to the highest
    /// version seen when history is restored.
    /// </summary>
    private long civilObservationVersion;
    private NativeCompositionState compositionState;
    private DateTimeOffset? lastTickUtc;
    private NativeCouplingRoutes.Graph couplingGraph;
    internal const int MaximumTrains = 4096;
    internal const int MaximumFootprintEdges = 256;
    internal const int MaximumTotalFootprintEdges = 4096;
    internal const int MaximumStateRows = 4096;
    private const int MaximumCatalogMembers = 65536;
    private const int MaximumLookAheadEdges = 64;
    private const double Epsilon = .000001;
    private const double BoundaryClearanceMm = 1;
    private readonly LayoutRuntimeDefinition definition;
    private readonly SpeedController speeds;
    private readonly Dictionary<Guid, RuntimeGraphNode> nodes;
    private readonly Dictionary<Guid, RuntimeGraphEdge> authoredEdges;
    private readonly Dictionary<Guid, RuntimeGraphEdge> edges;
    private readonly Dictionary<Guid, RuntimeGraphEdge[]> adjacency;
    private readonly HashSet<Guid> blocks; private readonly HashSet<Guid> lengthlessBlocks;
    private readonly Dictionary<Guid, Guid> cellNodes;
    private readonly SavedOperationalState baseline;
    private long tickSequence;
    private int totalFootprintEdges;
    private SimulationExecutionScope scope;
    private OrganizationSimulationDispatchMovement dispatchMovement;
    private bool committingDispatchPoint;
    internal const int MaximumFirstTrainCandidates = 32;
    private NativeSimulationFormationState formationState;
    private NativeSimulationFreightState freightState;
    private NativeSimulationIndustryState industryState;
    private NativeInspectionWorkOwner inspection;
    private NativeMechanicWorkOwner mechanicOwner;
    private readonly NativeOperatingModeSpeedRules movementSpeedRules;
    private readonly Func<DateTimeOffset> movementOperatingClock;
    private readonly NativeTrainMovementRules trainMovementRules;
    private readonly NativeTrainSpeedLimitRules trainSpeedLimitRules;
    private readonly Guid movementOrganizationId;
    internal const string FacingUnavailable = "simulation_placement_facing_unavailable";
    private const int MaximumRestrictedEncounters = 64;
    private readonly NativeRestrictedSpeedRules restrictedSpeedRules;
    private long restrictedPointRevision;
    internal const string RunToBlockNotHeld = "simulation_run_to_block_not_held";
    private const int MaximumScheduleLegs = 64;
    private const int MaximumScheduleSearch = 8192;
    private const int MaximumDirectPathEdges = 512;
    internal const int MaximumRetainedCycleOccurrences = 128;
    internal const string RerouteReserved = "simulation_schedule_reroute_reserved";
    internal const string RerouteUnsupported = "simulation_schedule_reroute_unsupported";
    private const string Done = "done";
    private readonly SwitchThrowCounter switchThrows;
    private NativeTrackWorkOwner trackWork;
    private readonly NativeTurnoutSpeedRules turnoutSpeedRules;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> turnoutSpeedDefinitions;
    private readonly IReadOnlyDictionary<Guid, ImmutableArray<TurnoutIdentity>> turnoutSpeedPoints;
    private readonly NativeTurnoutTraversalGeometry turnoutSpeedGeometry;
    private long usageSequence;

    internal long AdvancedMovements
    { get { lock (gate) return advancedMovements; } }

    /// <summary>
    /// Trains come out ordered by Id with their occupied blocks sorted, so the snapshot's order
    /// does not depend on dictionary order. A train counts as placed when it has a current block or
    /// any footprint span.
    /// </summary>
    internal ImmutableArray<NativeAutomationBlockFacts.TrainPosition> CaptureBlockPositions()
    {
        lock (gate)
            return [.. trains.Values.OrderBy(train => train.Id)
                .Select(train => new NativeAutomationBlockFacts.TrainPosition(
                    train.Id,
                    train.CurrentBlockId != Guid.Empty || train.Footprint.Count > 0,
                    train.CurrentBlockId,
                    [.. Occupied(train).Order()]) { DriveRefusal = DriveRefusal(train) })];
    }

    internal ImmutableDictionary<Guid, NativeAutomationBlockFacts.TrainTravel> CaptureBlockTravel()
    {
        lock (gate)
        {
            var result = ImmutableDictionary.CreateBuilder<Guid, NativeAutomationBlockFacts.TrainTravel>();
            // Trains with an empty current block are left out of the travel map.
            foreach (Train train in trains.Values.Where(row => row.CurrentBlockId != Guid.Empty))
                result[train.Id] = Travel(train);
            return result.ToImmutable();
        }
    }

    private NativeAutomationBlockFacts.TrainTravel Travel(Train train)
    {
        var facing = ImmutableDictionary.CreateBuilder<Guid, TrainFacingOrientation>();
        // A train with no footprint has facing only for its current block: LegacyFacing when
        // moving forward, and its opposite otherwise.
        if (train.Footprint.Count == 0)
        {
            facing[train.CurrentBlockId] = train.Forward ? train.LegacyFacing : TrainTagProjector.Opposite(train.LegacyFacing);
            return new NativeAutomationBlockFacts.TrainTravel(facing.ToImmutable(), train.Forward);
        }
        foreach (Guid block in Occupied(train))
        {
            // The scan starts from the last span, which is the head end, so each block takes its
            // facing from the span nearest the head whose edge touches it. Blocks with no touching
            // span get no entry.
            for (int index = train.Footprint.Count - 1; index >= 0; index--)
            {
                NativeSimulationTrackSpan span = train.Footprint[index];
                RuntimeGraphEdge edge = edges[span.EdgeId];
                // The span's direction is ToMm > FromMm. A span with ToMm 300 and FromMm 100 runs
                // toward the edge's increasing end.
                if (edge.SourceNodeId != block && edge.TargetNodeId != block) continue;
                facing[block] = BlockEndFacing.FromHead(definition, block, edge, span.ToMm > span.FromMm);
                break;
            }
        }
        return new(facing.ToImmutable(), train.Forward);
    }

    private void RefreshCivilOccupancy(Train train, DateTimeOffset at)
    {
        HashSet<Guid> occupied = Occupied(train);
        // Events for blocks the train has left are dropped. A block that is left and entered again
        // gets a fresh event with a new id and version.
        foreach (Guid block in train.CivilOccupancyEvents.Keys.ToArray())
            if (!occupied.Contains(block)) train.CivilOccupancyEvents.Remove(block);
        // Only blocks missing from the previous observation get events, so a block that stays
        // occupied keeps its original event.
        foreach (Guid block in occupied.Except(train.CivilObservedBlocks))
        {
            // The checked increment throws rather than wrapping when the version reaches
            // long.MaxValue.
            train.CivilOccupancyEvents[block] = new(Guid.NewGuid(), train.Id, block, at, checked(++civilObservationVersion), BlockDesignations.For(definition).SpeedLimit(block).Mph, CivilModelSpeedMph(train, train.EffectiveStep, train.Forward), formationState.Revision, train.Forward, null);
        }
        train.CivilObservedBlocks = occupied;
    }
    private decimal? CivilModelSpeedMph(Train train, int step, bool forward)
    {
        // Steps 0 and 1 give zero speed without asking the motion model.
        if (step <= 1) return 0m;
        Motion projected = ResolveMotion(train, step, forward, true);
        double ratio = speeds.GetScaleRatioForLoco(train.LocomotiveId);
        // For example, a projected Speed of 100 with a scale ratio of 87 gives 8700 / 447.04 ≈
        // 19.46.
        double mph = projected.Speed * ratio / 447.04;
        // Any non-finite or out-of-range input gives null instead of a speed. The upper bound
        // keeps the cast below decimal.MaxValue, about 7.92e28, so the conversion cannot overflow.
        return double.IsFinite(ratio) && ratio >= 1 && double.IsFinite(projected.Speed) && projected.Speed > 0
            && double.IsFinite(projected.Stopping) && projected.Stopping < double.MaxValue
            && double.IsFinite(mph) && mph > 0 && mph < 7.922816251426434e28
            ? (decimal)mph : null;
    }
    private static NativeCivilOccupancyFacts CivilEventFacts(NativeSimulationCivilOccupancyCheckpoint saved, NativeCivilOccupancyPhase phase) => new(saved.TrainId, saved.BlockId, true, saved.BlockSpeedLimitMph, saved.CurrentSpeedMph, saved.CurrentSpeedMph.HasValue ? NativeCivilCurrentSpeedProvenance.Simulation : null, phase, saved.EventId, saved.EventAtUtc, saved.ObservationVersion, null);
    private NativeCivilSpeedDecision EvaluateCivilEvents(Train train, DateTimeOffset at, NativeRuleEvaluationBudget budget)
    {
        NativeCivilSpeedDecision decision = null;
        // Events are ordered by block so the intersection is built in the same order on every
        // call.
        foreach (var saved in train.CivilOccupancyEvents.Values.OrderBy(row => row.BlockId).ToArray())
        {
            // The flag is true when this event id was evaluated on an earlier call. Only then is
            // the RetainedEvent phase evaluated as well and intersected with the Event phase.
            bool firstFailure = train.CivilEvaluatedEvents.Contains(saved.EventId);
            NativeCivilSpeedDecision current = civilSpeedRules.EvaluateOccupancy(CivilEventFacts(saved, NativeCivilOccupancyPhase.Event), at, CivilRuleScope(saved.BlockId, at), budget);
            if (firstFailure) current = NativeCivilSpeedDecision.Intersect(current, civilSpeedRules.EvaluateOccupancy(CivilEventFacts(saved, NativeCivilOccupancyPhase.RetainedEvent), at, CivilRuleScope(saved.BlockId, at), budget));
            train.CivilEvaluatedEvents.Add(saved.EventId);
            // The first catalog digest that selects a rule is stored on the event and is never
            // overwritten afterward.
            if (saved.OriginalSourceDigest == null && current.Provenance.SelectedCatalogDigest is { } digest)
                train.CivilOccupancyEvents[saved.BlockId] = saved with { OriginalSourceDigest = digest };
            decision = decision == null ? current : NativeCivilSpeedDecision.Intersect(decision, current);
        }
        // Pruning keeps the evaluated-id set from holding ids of events already removed. With no
        // events the method returns null.
        train.CivilEvaluatedEvents.IntersectWith(train.CivilOccupancyEvents.Values.Select(row => row.EventId));
        return decision;
    }
    private ImmutableArray<NativeCivilSpeedAdmissionFacts> CivilScopes(Train train, IReadOnlyList<AdmittedRouteSegment> route)
    {
        var designations = BlockDesignations.For(definition);
        var trainType = NativeTrainTypeClassifier.Classify(train.Equipment);
        var topSpeed = NativeTrainTopSpeed.Of(train.Equipment.Select(item => item.RollingStockId), definition.Roster.Inventory);
        var found = new Dictionary<(NativeCivilSpeedElementKind Kind, Guid Id), NativeCivilSpeedAdmissionFacts>();
        HashSet<Guid> occupied = Occupied(train);
        var traversals = new Dictionary<Guid, List<(Guid From, Guid? To)>>();
        var fouled = new List<Guid>();
        // Junctions crossed inside the footprint are recorded as moves and also as fouled.
        Traverse(train.Footprint, true);
        var scopeSpan = new List<NativeSimulationTrackSpan>();
        // The scope path starts at the head span, and route segments on the same edge are merged
        // into it. A head span ending at 500 followed by a segment on that edge ending at 900
        // becomes one span ending at 900, so no junction is recorded between them.
        if (train.Footprint.LastOrDefault() is { } head) scopeSpan.Add(head);
        foreach (var segment in route)
        {
            if (scopeSpan.Count != 0 && scopeSpan[^1].EdgeId == segment.Span.EdgeId)
            {
                scopeSpan[^1] = scopeSpan[^1] with { ToMm = segment.Span.ToMm };
                continue;
            }
            scopeSpan.Add(segment.Span);
        }
        Traverse(scopeSpan, false);
        // Order matters because Put keeps the first relation for an element. Occupied blocks and
        // fouled switches are added before footprint tracks, route tracks and approach nodes.
        foreach (var element in occupied.Order()) Context(element, NativeCivilSpeedScopeRelation.Occupied);
        foreach (var element in fouled.Where(designations.IsSwitch)) Context(element, NativeCivilSpeedScopeRelation.Occupied);
        var currentEdge = train.Footprint.LastOrDefault()?.EdgeId;
        // The head edge is marked Travel, and the train's other footprint edges are marked
        // Occupied.
        foreach (var span in train.Footprint) Put(Facts(span.EdgeId, NativeCivilSpeedElementKind.Track, span.EdgeId == currentEdge ? NativeCivilSpeedScopeRelation.Travel : NativeCivilSpeedScopeRelation.Occupied, TraversalOf(span.EdgeId), designations.EdgeFraClass(span.EdgeId)));
        // Each route edge is Travel if it is the head edge and Next otherwise. Both end nodes are
        // offered as Approach, which only applies when no earlier relation was recorded for them.
        foreach (var segment in route) { RuntimeGraphEdge edge = edges[segment.Span.EdgeId]; Put(Facts(edge.Id, NativeCivilSpeedElementKind.Track, edge.Id == currentEdge ? NativeCivilSpeedScopeRelation.Travel : NativeCivilSpeedScopeRelation.Next, TraversalOf(edge.Id), designations.EdgeFraClass(edge.Id))); Context(edge.SourceNodeId, NativeCivilSpeedScopeRelation.Approach); Context(edge.TargetNodeId, NativeCivilSpeedScopeRelation.Approach); }
        // Sorting by element id, then kind, makes the output order independent of insertion order.
        return [..found.Values.OrderBy(row => row.ElementId).ThenBy(row => row.ElementKind)];
        // Junctions between consecutive spans record the move through them; the train's own
        // footprint also fouls them.
        void Traverse(IReadOnlyList<NativeSimulationTrackSpan> spans, bool footprint)
        {
            for (var index = 1; index < spans.Count; index++)
            {
                var before = spans[index - 1];
                var after = spans[index];
                // Consecutive spans on the same edge, or spans with no junction found between
                // them, record nothing.
                if (before.EdgeId == after.EdgeId || designations.Junction(before.EdgeId, before.FromMm, before.ToMm, after.EdgeId) is not { } junction) continue;
                if (!traversals.TryGetValue(junction, out var moves)) traversals[junction] = moves = [];
                moves.Add((before.EdgeId, after.EdgeId));
                if (footprint) fouled.Add(junction);
            }
        }
        // An edge takes its track speed; a node takes the most restrictive move recorded through
        // it, or its own limit when no move was recorded.
        decimal? TraversalOf(Guid elementId)
        {
            if (edges.ContainsKey(elementId)) return designations.EdgeSpeedLimit(elementId).Mph;
            // A node with no recorded move falls back to its own speed limit.
            if (!traversals.TryGetValue(elementId, out var moves) || moves.Count == 0) return designations.NodeSpeedLimitMph(elementId);
            decimal? limit = null;
            foreach (var move in moves) limit = NativeCivilSpeedDecision.Minimum(limit, designations.TraversalSpeedLimitMph(elementId, move.From, move.To));
            return limit;
        }
        NativeCivilSpeedAdmissionFacts Facts(Guid elementId, NativeCivilSpeedElementKind kind, NativeCivilSpeedScopeRelation relation, decimal? limit, int? fraClass)
        {
            // Any element with an FRA class is reported to the train-type trace along with the
            // classified train type.
            if (fraClass is { } basis) civilTrainTypeTrace.UnknownOnFraScope(train.Id, elementId, kind, basis, trainType);
            return new(train.Id, elementId, kind, relation, limit, null, null, NativeCivilProjectionPhase.Requested, fraClass,
                trainType.Type, designations.TrackSpeedUnavailable(elementId, kind), topSpeed.Mph, topSpeed.Vehicle);
        }
        // The first relation recorded for an element is kept: occupied and travelled elements
        // are recorded before the ones ahead.
        void Put(NativeCivilSpeedAdmissionFacts facts) => found.TryAdd((facts.ElementKind, facts.ElementId), facts);
        void Context(Guid nodeId, NativeCivilSpeedScopeRelation relation)
        {
            // Ids that are not graph nodes, such as edge ids, are skipped.
            if (!nodes.ContainsKey(nodeId)) return;
            Put(Facts(nodeId, NativeCivilSpeedElementKind.Block, relation, TraversalOf(nodeId), designations.FraClass(nodeId)));
        }
    }
    private NativeCivilSpeedDecision EvaluateCivilAdmission(Train train, ImmutableArray<NativeCivilSpeedAdmissionFacts> scopes, int step, bool forward, NativeCivilProjectionPhase phase, DateTimeOffset at, NativeRuleEvaluationBudget budget)
    {
        decimal? projected = CivilModelSpeedMph(train, step, forward);
        NativeCivilSpeedDecision decision = null;
        foreach (var scope in scopes)
        {
            // Each scope is evaluated with the same projected speed. The provenance is set only
            // when a projection exists, and an empty scope list gives a null decision.
            var current = civilSpeedRules.EvaluateAdmission(scope with { ProjectedSpeedMph = projected, ProjectionProvenance = projected == null ? null : "SimulationModel", Phase = phase }, at, CivilRuleScope(scope.ElementId, at), budget);
            decision = decision == null ? current : NativeCivilSpeedDecision.Intersect(decision, current);
        }
        return decision;
    }
    private NativeRuleScope CivilRuleScope(Guid element, DateTimeOffset at)
        => movementOrganizationId == Guid.Empty ? null : MovementRuleScope(element, at);
    private int ApplyCivilCandidate(Train train, int candidate, ref NativeCivilSpeedDecision retained, ImmutableArray<NativeCivilSpeedAdmissionFacts> scopes, DateTimeOffset at, NativeRuleEvaluationBudget budget, out string refusal)
    {
        refusal = null;
        // Candidates of 1 or below are never evaluated and give 0 with no refusal.
        while (candidate > 1)
        {
            NativeCivilSpeedDecision model = EvaluateCivilAdmission(train, scopes, candidate, train.Forward, NativeCivilProjectionPhase.Candidate, at, budget);
            // retained is passed by reference and only narrows: each evaluation is intersected
            // into it, and the result is stored on the train as its civil decision.
            if (model != null) retained = retained == null ? model : NativeCivilSpeedDecision.Intersect(retained, model);
            train.CivilDecision = retained;
            string failure = retained?.CandidateRefusal(candidate, CivilModelSpeedMph(train, candidate, train.Forward));
            if (failure == null) return candidate;
            // The train stops with a refusal when no rule matched or when a projected speed is
            // required. Lowering the step cannot clear either case.
            if (retained?.Matched is null || failure == "civil_speed_rule_projection_required") { refusal = failure; return 0; }
            // The next candidate is at most one step lower, which guarantees the loop ends. For
            // example, if candidate 10 maps to 12 under the limit, the next try is 9. Reaching 1
            // ends the loop with 0 and no refusal.
            candidate = Math.Min(ApplyMovementSpeed(train, candidate, retained?.MaximumSpeedMph is { } limit ? (double)limit : null), candidate - 1);
        }
        return 0;
    }
    private CivilSpeedObservation CaptureCivilSpeed(Train train)
    {
        if (train.CivilDecision is not { } decision) return null;
        // The action with the lowest maximum speed is the limiting one, and its target names the
        // element shown.
        var limit = decision.Actions.OrderBy(row => row.MaximumSpeedMph).FirstOrDefault();
        // A node target shows the node name, an edge target shows a fixed label, and any other
        // target shows nothing.
        string element = limit?.Evidence.TargetId is { } id
            ? nodes.TryGetValue(id, out var node) ? node.Name : edges.ContainsKey(id) ? "Track segment" : null : null;
        element = element == null ? null : CivilDisplayText(element);
        if (string.IsNullOrWhiteSpace(element)) element = null;
        decimal? speed = CivilModelSpeedMph(train, train.EffectiveStep, train.Forward);
        // Provenance lines are de-duplicated by ordinal comparison and capped at
        // MaximumFootprintEdges entries.
        var provenance = decision.Actions
            .Select(row => CivilDisplayText($"{row.RuleNumber}: {row.Name} ({row.Citation})"))
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumFootprintEdges)
            .ToImmutableArray();
        return new(decision.Matched, decision.MaximumSpeedMph, decision.Reason, decision.Provenance.Kind, decision.Provenance.SelectedCatalogDigest, limit?.Evidence.TargetId, element,
            speed, speed == null ? null : "simulation", provenance) { LimitingVehicle = limit?.Vehicle == null ? null : CivilDisplayText(limit.Vehicle) };
    }
    private static string CivilDisplayText(string value, int maximum = 4096)
    {
        // Control characters become spaces before trimming, so the text stays on one line.
        string text = new([.. value.Select(character => char.IsControl(character) ? ' ' : character)]);
        text = text.Trim();
        // Long text is cut to maximum - 1 characters plus an ellipsis, so the result never exceeds
        // maximum. With maximum 5, "abcdefg" becomes "abcd…".
        return text.Length <= maximum ? text : $"{text[..(maximum - 1)].TrimEnd()}…";
    }
    private bool TryRestoreCivilHistory(Train train, ImmutableArray<NativeSimulationCivilOccupancyCheckpoint> rows, int schema)
    {
        HashSet<Guid> occupied = Occupied(train);
        // Observed blocks are set to the current occupancy before any validation. Blocks already
        // occupied therefore do not get new events on the next refresh, even when no history is
        // restored.
        train.CivilObservedBlocks = occupied;
        if (rows.IsDefaultOrEmpty) return true;
        // History is rejected when the schema is below 4 or there are more than 4096 rows.
        if (schema < 4 || rows.Length > 4096) return false;
        var events = new HashSet<Guid>();
        foreach (var row in rows)
        {
            // A row is rejected when any of these fail: it belongs to this train, has a unique
            // non-empty event id, names a currently occupied graph node, and has a formation
            // revision within 1 to the current revision. Its version must also be positive and
            // below long.MaxValue, its speed limit must match the block's current limit, its
            // retained-event facts must raise no refusal, and any digest must be 64 hex
            // characters. TryAdd also rejects a second row for the same block.
            if (row == null || row.TrainId != train.Id || row.EventId == Guid.Empty || !events.Add(row.EventId) || !occupied.Contains(row.BlockId) || !nodes.ContainsKey(row.BlockId)
                || row.FormationRevision <= 0 || row.FormationRevision > formationState.Revision || row.ObservationVersion <= 0 || row.ObservationVersion == long.MaxValue
                || row.BlockSpeedLimitMph != BlockDesignations.For(definition).SpeedLimit(row.BlockId).Mph
                || CivilEventFacts(row, NativeCivilOccupancyPhase.RetainedEvent).Refusal() != null
                || row.OriginalSourceDigest is { Length: not 64 } || row.OriginalSourceDigest?.Any(character => !Uri.IsHexDigit(character)) == true
                || !train.CivilOccupancyEvents.TryAdd(row.BlockId, row)) return false;
            // Raising the shared version to the restored maximum keeps new events numbered above
            // the restored ones. Rejecting long.MaxValue keeps the next checked increment from
            // overflowing.
            civilObservationVersion = Math.Max(civilObservationVersion, row.ObservationVersion);
            // Restored events are marked as evaluated, so their next evaluation also includes the
            // RetainedEvent phase.
            train.CivilEvaluatedEvents.Add(row.EventId);
        }
        train.CivilObservedBlocks = occupied;
        return true;
    }
    internal NativeCompositionState CaptureCompositionState()
    { lock (gate) return compositionState; }
}
