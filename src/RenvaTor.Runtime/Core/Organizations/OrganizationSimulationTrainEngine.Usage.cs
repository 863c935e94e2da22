/*
 * Keeps the usage counters for each locomotive: scale miles, run seconds, an optional maintenance
 * plan and a linked work order, along with an event log and a revision and sequence number.
 * ChangeUsage checks a command under the gate, builds a candidate state with UsageNext, validates
 * it, may create mechanic work, and only then applies it with SetUsageState. Movement is applied
 * in two phases: PrepareUsageMovement computes new counters without touching shared fields, and
 * CommitUsageMovement stores them. RestoreUsage rebuilds the usage state from a snapshot. The rest
 * are helpers for yardmaster checks, industry sites, schedule path search and obstructions.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
/// <summary>
/// Returns null on success, otherwise an error code. "configure" sets or clears the plan; every
/// other accepted action attaches a work order and requires matching mechanic state.
/// </summary>
internal string? ChangeUsage(SimulationUsageCommand command, Guid actor)
    {
        lock (gate)
        {
            // "read" is rejected here because it changes nothing, and a command with an empty
            // actor is refused.
            if (!SimulationUsageProtocol.ValidCommand(command) || command.Action == "read" ||
                actor == Guid.Empty)
                return "simulation_usage_command_invalid";
            if (!trains.TryGetValue(command.TrainId, out Train? train))
                return "simulation_train_unknown";
            // Optimistic concurrency: the caller must have seen the current usage revision, so two
            // clients cannot both apply changes based on the same revision.
            if (command.ExpectedRevision != usageRevision)
                return "simulation_usage_revision_changed";
            // If LocomotiveId is null, no RollingStockId equals it, so Any is false and the
            // short-circuit never reaches the .Value access. The locomotive must be both in this
            // train and already tracked in usageUnits.
            if (!(train.Equipment.Any(unit => unit.IsLocomotive &&
                                               unit.RollingStockId == command.LocomotiveId) &&
                  usageUnits.TryGetValue(command.LocomotiveId!.Value, out NativeSimulationUsageUnit? unit)))
                return "simulation_usage_locomotive_not_in_train";
            // Stays null for "configure", so the recorded event carries no mechanic revision.
            long? mechanicRevision = null;
            if (command.Action == "configure")
            {
                // Clearing both intervals removes the plan entirely rather than storing an empty
                // one.
                unit = unit with
                {
                    Plan = (command.MilesInterval is not null || command.HoursInterval is not null)
                        ? new SimulationUsagePlan(command.MilesInterval, command.HoursInterval)
                        : null
                };
            }
            else
            {
                // A unit can hold only one linked work order at a time.
                if (unit.LinkedWorkOrderId is not null)
                    return "simulation_usage_maintenance_already_linked";
                if (command.ExpectedMechanicRevision != mechanicOwner.State.Revision)
                    return "simulation_mechanic_revision_changed";
                // A work order that appears in any earlier usage event cannot be attached again.
                if (usageEvents.Any(entry => entry.WorkOrderId == command.WorkOrderId))
                    return "simulation_usage_maintenance_already_credited";
                if (command.Action == "link-maintenance")
                {
                    // SingleOrDefault throws if more than one work row shares this id.
                    SimulationMechanicWork? work = mechanicOwner.Work.SingleOrDefault(row =>
                        row.WorkOrderId == command.WorkOrderId);
                    // Linking needs an existing maintenance job on this same locomotive that has
                    // not been released.
                    if (work is null || work.LocomotiveId != unit.LocomotiveId ||
                        work.WorkKind != "maintenance" || work.Status == "released")
                        return "simulation_usage_active_maintenance_required";
                    // Linking records the mechanic revision that was just checked.
                    mechanicRevision = mechanicOwner.State.Revision;
                }
                else mechanicRevision = mechanicOwner.State.Revision + 1;
                // ExpectedMechanicRevision already matched a non-null current revision above, so
                // it is non-null on every path that reaches the .Value below.
                unit = unit with { LinkedWorkOrderId = command.WorkOrderId };
            }
            // The event takes the next usage revision and the current tick, so events can be
            // ordered against both.
            SimulationUsageEvent entry = new(
                Guid.NewGuid(), usageRevision + 1, command.SessionId,
                tickSequence, actor, command.Action, unit.LocomotiveId,
                command.MilesInterval, command.HoursInterval, command.WorkOrderId, mechanicRevision);
            // Validation runs before any side effect, and its message is returned as the error
            // code.
            NativeSimulationUsageState next = UsageNext(unit, entry);
            try { NativeSimulationUsageState.Validate(next, definition.LayoutId); }
            catch (InvalidDataException exception) { return exception.Message; }
            // Mechanic work is created before SetUsageState, so a mechanic failure returns with
            // the usage state unchanged.
            if (command.Action == "open-maintenance" &&
                ChangeMechanic(new SimulationMechanicCommand(
                    command.SessionId, command.ExpectedMechanicRevision!.Value,
                    "create", train.Id, command.WorkOrderId,
                    null, unit.LocomotiveId, "maintenance",
                    command.SystemArea, command.Text, null, null, null, true), actor) is { } mechanicFailure)
                return mechanicFailure;
            // Commits only after every check and the mechanic create have succeeded.
            SetUsageState(next);
            return null;
        }
    }

/// <summary>
/// Replaces just the matching unit, sorts units by LocomotiveId to give a deterministic order, and
/// appends the event to a new array. usageSequence is carried over unchanged.
/// </summary>
private NativeSimulationUsageState UsageNext(NativeSimulationUsageUnit unit, SimulationUsageEvent entry) =>
        new(1, definition.LayoutId, usageRevision + 1, usageSequence,
            usageUnits.Values.Select(row => row.LocomotiveId == unit.LocomotiveId ? unit : row)
                .OrderBy(row => row.LocomotiveId).ToImmutableArray(), usageEvents.Add(entry));

    /// <summary>
    /// Computes the usage state that a mechanic release would credit, without applying it; the
    /// caller stores it through the out value.
    /// </summary>
    private string? PrepareUsageMaintenanceCredit(
        NativeSimulationMechanicState nextMechanic,
        SimulationMechanicEvent release,
        out NativeSimulationUsageState? next) =>
        NativeSimulationUsageState.PrepareMaintenanceCredit(
            CaptureUsageState(), nextMechanic, release, definition.LayoutId, out next);

    /// <summary>
    /// A null snapshot becomes an empty state with revision 1 and sequence 0. Invalid input throws
    /// instead of returning a code.
    /// </summary>
    private void RestoreUsage(NativeSimulationUsageState? saved)
    {
        NativeSimulationUsageState state = saved ??
            new NativeSimulationUsageState(1, definition.LayoutId, 1, 0,
                ImmutableArray<NativeSimulationUsageUnit>.Empty, ImmutableArray<SimulationUsageEvent>.Empty);
        NativeSimulationUsageState.Validate(state, definition.LayoutId);
        Dictionary<Guid, RuntimeRollingStock> inventory = definition.Roster.Inventory.ToDictionary(row => row.Id);
        // Every saved unit must name a roster item that is a locomotive.
        if (state.Units.Any(unit => !inventory.TryGetValue(unit.LocomotiveId, out RuntimeRollingStock? row) || !row.IsLocomotive))
            throw Invalid("simulation_usage_locomotive_unknown");
        SetUsageState(state);
        // Locomotives in current trains that have no saved unit start at zero; TryAdd keeps any
        // restored counters.
        foreach (Guid locomotiveId in trains.Values.SelectMany(train => train.Equipment).Where(unit => unit.IsLocomotive)
                     .Select(unit => unit.RollingStockId).Distinct())
        {
            usageUnits.TryAdd(locomotiveId, new NativeSimulationUsageUnit(locomotiveId, 0, 0, null, null, null));
        }
        // Caches each unit's roster scale ratio, which PrepareUsageMovement needs to convert model
        // distance.
        foreach (Guid locomotiveId in usageUnits.Keys) usageScales[locomotiveId] = inventory[locomotiveId].ScaleRatio;
        // Work-order links are checked against mechanic state, then the whole state is validated
        // again because units were added above.
        NativeSimulationUsageState.ValidateMechanicLinks(
            CaptureUsageState(), mechanicOwner.State, definition.LayoutId);
        NativeSimulationUsageState.Validate(CaptureUsageState(), definition.LayoutId);
    }

    /// <summary>
    /// Replaces units, revision, sequence and events wholesale. usageScales is left as it is.
    /// </summary>
    private void SetUsageState(NativeSimulationUsageState state)
    {
        usageUnits.Clear();
        foreach (NativeSimulationUsageUnit unit in state.Units) usageUnits.Add(unit.LocomotiveId, unit);
        usageRevision = state.Revision;
        usageSequence = state.UsageSequence;
        usageEvents = state.Events;
    }

    /// <summary>
    /// Computes new counters for each distinct locomotive in the train. Any failure returns an
    /// error with empty updates, so nothing is half-applied.
    /// </summary>
    private string? PrepareUsageMovement(Train train, double moved, out ImmutableArray<NativeSimulationUsageUnit> updates)
    {
        updates = [];
        if (moved <= Epsilon) return null;
        // Refusing at MaxValue keeps the increment in CommitUsageMovement from overflowing.
        if (usageSequence == long.MaxValue) return "simulation_usage_counter_exhausted";
        var prepared = ImmutableArray.CreateBuilder<NativeSimulationUsageUnit>();
        foreach (Guid locomotiveId in train.Equipment.Where(unit => unit.IsLocomotive).Select(unit => unit.RollingStockId).Distinct())
        {
            // The scale must be finite and between 1 and 1,000,000.
            if (!usageUnits.TryGetValue(locomotiveId, out NativeSimulationUsageUnit? unit) ||
                !usageScales.TryGetValue(locomotiveId, out double scale) || !double.IsFinite(scale) || scale is < 1 or > 1_000_000)
                return "simulation_usage_scale_unresolved";
            // Model millimetres times the scale, divided by 1,609,344 mm per mile. Example: 100 mm
            // at scale 87 is 8,700 mm, which adds about 0.0054 miles.
            double miles = unit.ScaleMiles + moved * scale / 1_609_344d;
            // Each call adds one fixed clock period of run time, however far the train moved.
            double seconds = unit.RunSeconds + FixedStepClock.Period.TotalSeconds;
            if (!double.IsFinite(miles) || !double.IsFinite(seconds)) return "simulation_usage_counter_exhausted";
            prepared.Add(unit with { ScaleMiles = miles, RunSeconds = seconds });
        }
        updates = prepared.ToImmutable();
        return null;
    }

    private void CommitUsageMovement(ImmutableArray<NativeSimulationUsageUnit> updates)
    {
        // A train without locomotives yields no updates, so the sequence does not advance.
        if (updates.IsEmpty) return;
        foreach (NativeSimulationUsageUnit unit in updates) usageUnits[unit.LocomotiveId] = unit;
        usageSequence++;
    }
/// <summary>
/// Takes one snapshot under the gate. DepartureFailure is null only when there is no departure
/// refusal and the supplied inspection id is this train's latest inspection, that inspection is
/// completed and its source still matches the train.
/// </summary>
internal (ImmutableArray<SimulationConductorEquipment> Equipment, double LengthMm,
        long FormationRevision, bool HasFootprint, Guid? InspectionId, string? DepartureFailure)
        CaptureYardmasterCondition(Guid trainId, Guid? inspectionId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train? train))
                return ([], 0, formationState.Revision, false, null, "simulation_train_unknown");
            // LastOrDefault picks the most recent inspection row for the train; an older
            // inspection id is refused.
            SimulationInspectionWork? work = inspection.Work.LastOrDefault(row => row.TrainId == trainId);
            string? failure = InspectionDepartureRefusal(train);
            if (failure is null)
                failure = work is not null && inspectionId is not null
                    ? work.InspectionId != inspectionId
                        ? "simulation_yardmaster_latest_inspection_required"
                        : work.Status != "completed" ||
                          !inspection.SourceMatches(work, Context(train))
                            ? "simulation_yardmaster_inspection_required"
                            : null
                    : "simulation_yardmaster_inspection_required";
            // HasFootprint needs a non-empty footprint, a requested step of at most 1, and an
            // effective step that is not above 1.
            return (train.Equipment, train.LengthMm, formationState.Revision,
                train.Footprint.Count > 0 && train.RequestedStep <= 1 && !(train.EffectiveStep > 1),
                work?.InspectionId, failure);
        }
    }

    private static readonly ConsistFunctionRoutingDefinition SimulatedFunctionRoutes = ConsistFunctionRouter.CreateDefault(false);

    /// <summary>
    /// Lists only the node's adjacent edges with positive length. Spots are filtered to this node
    /// and fall back to empty when no spot definition exists.
    /// </summary>
    private SimulationIndustrySite Site(RuntimeGraphNode node)
    {
        SimulationIndustrySite site = new(
            node.Id, IndustryLabel(node.Name, MaximumFootprintEdges),
            [.. adjacency[node.Id].Where(edge => edge.LengthMm > 0).Select(edge =>
                new SimulationPlacementEdge(edge.Id,
                    IndustryLabel($"{nodes[edge.SourceNodeId].Name} to {nodes[edge.TargetNodeId].Name}",
                        MaximumDirectPathEdges), edge.LengthMm, edge.IsBidirectional))])
        {
            Spots = definition.IndustrySpots?.Spots
                .Where(spot => spot.IndustryNodeId == node.Id).ToImmutableArray() ??
                ImmutableArray<IndustrySpotDefinition>.Empty
        };
        return site;
    }

    /// <summary>
    /// Builds the same label text that Site uses for its edges.
    /// </summary>
    private SimulationPlacementEdge Edge(RuntimeGraphEdge edge) => new(
        edge.Id, IndustryLabel(nodes[edge.SourceNodeId].Name + " to " + nodes[edge.TargetNodeId].Name,
        MaximumDirectPathEdges), edge.LengthMm, edge.IsBidirectional);

    internal static NativeSimulationSchedulePathResult SchedulePathResult(string reason) => new(false, reason, null);

    private SignalRoutePlan SignalPlan(SignalInterlockingDefinition row) => SignalRoutePlan.Read(row, blocks);

    /// <summary>
    /// Formats the id as 32 uppercase hex digits with no hyphens.
    /// </summary>
    internal static string DecimalId(Guid id) => id.ToString("N").ToUpperInvariant();

    /// <summary>
    /// Depth-first search that counts arrivals on the head edge in the required direction. The
    /// shared budget is charged for every node and every edge, and the search stops once more than
    /// one path is found, so an ambiguous result is detected early. Edges are marked visited only
    /// along the current path, so other branches can reuse them. Stop nodes end a branch without
    /// recursion, and the first failure reason is kept through ??=.
    /// </summary>
    private void Traverse(Guid nodeId, RuntimeGraphEdge? entering, int depth, ref PathSearch search)
    {
        if (--search.budget < 0 || search.found > 1) return;
        if (depth >= 64)
        {
            search.unresolved = "simulation_schedule_path_limit";
            return;
        }
        foreach (RuntimeGraphEdge edge in adjacency[nodeId])
        {
            if (--search.budget < 0 || search.found > 1) return;
            if (search.visited.Contains(edge.Id) || (!edge.IsBidirectional && edge.SourceNodeId != nodeId) ||
                (nodeId == search.start && search.departures is not null && !search.departures.Contains(edge.Id)))
                continue;
            // over is true when leaving from the edge's source, which makes the target the next
            // node; a two-way edge entered from its target goes back to its source.
            bool over = edge.SourceNodeId == nodeId;
            if (!ScheduleGeometry(edge, search.route, out string? geometryFailure, true, null))
            {
                search.unresolved ??= geometryFailure;
                continue;
            }
            if (nodes[nodeId].Kind == RuntimeGraphNodeKind.Junction &&
                !JunctionTraversal.Admits(nodeId, entering, edge,
                    TryTurnout, JunctionTraversal.AdmittedOnPath))
            {
                search.unresolved ??= "simulation_path_alignment_required";
                continue;
            }
            if (edge.Id == search.headEdge)
            {
                if (over == search.along) search.found++;
                continue;
            }
            Guid node = over ? edge.TargetNodeId : edge.SourceNodeId;
            bool stop = node == search.start || node == search.boundary || blocks.Contains(node) ||
                nodes[node].Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper;
            if (!stop)
            {
                search.visited.Add(edge.Id);
                Traverse(node, edge, depth + 1, ref search);
                search.visited.Remove(edge.Id);
            }
        }
    }

    /// <summary>
    /// An unknown id gets a default state. A stored state is copied with its BlockId set to the
    /// hyphenated "D" form of the id.
    /// </summary>
    private SavedBlockState Obstruction(Guid id)
    {
        if (!obstacles.TryGetValue(id, out SavedBlockState? state)) return new(id.ToString("D"), false, true, []);
        return state with { BlockId = id.ToString("D") };
    }

}
