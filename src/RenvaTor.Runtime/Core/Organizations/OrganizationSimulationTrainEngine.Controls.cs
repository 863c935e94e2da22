/*
 * Holds the train engine's mutable world state and its first operator controls: placing a train,
 * setting its throttle, stopping trains and throwing turnouts. The constructor checks the layout
 * definition against size limits and graph consistency. It builds node, edge and adjacency
 * lookups, seeds every known turnout as Unknown, then restores each saved state in a fixed
 * sequence. Each control takes the gate lock, runs a chain of refusals and returns a result code
 * instead of throwing. Train or turnout state changes only after every check passes, so a refused
 * command leaves the schedule and position untouched.
 */
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private readonly NativeTrainTypeTrace civilTrainTypeTrace = new();
    private readonly Dictionary<Guid, ConductorSwitchingTrip> conductorSwitching = new();
    private readonly Dictionary<Guid, ConductorFreightPermission> conductorFreightPermissions = new();
    private NativeCompositionTrain[] compositionStarting = [];
    private HashSet<Guid> compositionPowered = [];
    private readonly Dictionary<Guid, string> pairEndings = new();
    /// <summary>
    /// Lock object that every control in this part takes before reading or changing trains,
    /// turnouts or dispatch flags.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Train> trains = new();
    private readonly Dictionary<TurnoutIdentity, TurnoutPosition> turnouts = new();
    private readonly Dictionary<Guid, SavedBlockState> obstacles = new();
    private readonly HashSet<Guid> convertedCuts = [];
    private ImmutableArray<(Guid Id, SimulationGroundProtection Protection)> groundProtections = ImmutableArray<(Guid, SimulationGroundProtection)>.Empty;
    private ImmutableHashSet<Guid> groundAcceptanceTrains = ImmutableHashSet<Guid>.Empty;
    private readonly Dictionary<Guid, HostlerEnvelope> hostlerOwners = new();
    private readonly Dictionary<(Guid Car, string Function), bool> macroFunctions = new();
    private readonly Dictionary<(Guid Car, int Item), bool> looseFunctions = new();
    private readonly Dictionary<Guid, PassengerReservation> passengerReservations = new();
    private readonly Dictionary<TurnoutIdentity, long> restrictedVirtualPointObservations = new();
    internal ImmutableArray<SimulationExcludedTrain> ExcludedTrains { get; private set; } = ImmutableArray<SimulationExcludedTrain>.Empty;
    private readonly object schedulePlanOwner = new();
    /// <summary>
    /// Entries are keyed on the plan objects themselves, so an entry lives only as long as its plan
    /// instance is reachable elsewhere.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        NativeSimulationSchedulePathPlan, object> traversalPlans = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        NativeSimulationScheduleTurnbackCandidate, PreparedTurnback> turnbacks = new();
    private readonly Dictionary<Guid, NativeSimulationUsageUnit> usageUnits = [];
    private readonly Dictionary<Guid, double> usageScales = [];
    private readonly Dictionary<Guid, PendingStep> pendingSteps = new();
    private ImmutableArray<SimulationUsageEvent> usageEvents = ImmutableArray<SimulationUsageEvent>.Empty;
    /// <summary>
    /// Starts at 1 rather than 0.
    /// </summary>
    private long usageRevision = 1;

    internal OrganizationSimulationTrainEngine(
        LayoutRuntimeDefinition definition,
        SavedOperationalState? restored = null,
        NativeSimulationMovementCheckpoint? movement = null,
        SpeedController? speeds = null,
        NativeSimulationFormationState? formation = null,
        NativeSimulationFreightState? freight = null,
        NativeSimulationIndustryState? industry = null,
        NativeSimulationInspectionState? inspection = null,
        NativeSimulationMechanicState? mechanic = null,
        NativeSimulationUsageState? usage = null,
        NativeSimulationTrackWorkState? trackWork = null,
        OrganizationRuntimeLayoutCapture? operatingCapture = null,
        Func<DateTimeOffset>? operatingClock = null,
        TimeProvider? switchThrowClock = null,
        NativeCompositionState? composition = null)
    {
        // Construction validates, builds lookups, then restores; any inconsistency throws through
        // Invalid with a code instead of leaving a half-built engine.
        ArgumentNullException.ThrowIfNull(definition);
        this.definition = definition;
        // Rejects an empty layout id, node or edge catalogs over MaximumCatalogMembers, and more
        // than 4096 blocks.
        if (definition.LayoutId == Guid.Empty
            || definition.Nodes.Count > MaximumCatalogMembers
            || definition.Edges.Count > MaximumCatalogMembers
            || definition.Blocks.Count > 4096)
        {
            throw Invalid("simulation_layout_invalid");
        }
        // The capture must come from this exact definition instance (reference equality, not an
        // equal copy), and a capture without an operating clock is refused.
        if (operatingCapture is not null
            && (!ReferenceEquals(operatingCapture.Definition, definition) || operatingClock is null))
        {
            throw Invalid("movement_speed_rule_scope_changed");
        }
        // Without a capture, movement and civil speed rules fall back to product defaults, while
        // the train movement, speed limit, restricted and turnout rule sets stay null.
        movementSpeedRules = operatingCapture is null
            ? NativeOperatingModeSpeedRules.ProductDefaults(definition.LayoutId)
            : new(operatingCapture);
        movementOperatingClock = operatingClock;
        trainMovementRules = operatingCapture is null ? null : new(operatingCapture);
        trainSpeedLimitRules = operatingCapture is null ? null : new(operatingCapture);
        restrictedSpeedRules = operatingCapture is null ? null : new(operatingCapture);
        civilSpeedRules = operatingCapture is null
            ? NativeCivilSpeedRules.ProductDefaults(definition.LayoutId)
            : new(operatingCapture);
        turnoutSpeedRules = operatingCapture is null ? null : new(operatingCapture);
        movementOrganizationId = operatingCapture?.OrganizationId ?? Guid.Empty;
        nodes = definition.Nodes.ToDictionary(row => row.Id);
        // Authored edges keep the definition's own lengths and flags; each RequiredTurnoutStates
        // is spread into a new collection so later edits don't reach the definition's lists.
        authoredEdges = definition.Edges.ToDictionary(
            row => row.Id,
            row => row with
            {
                RequiredTurnoutStates = [.. row.RequiredTurnoutStates],
            });
        // Materialized geometry can change lengths relative to the authored edges;
        // RequiresBlockLength compares the two.
        edges = NativeSimulationTrackGeometry.Materialize(definition)
            .ToDictionary(
                row => row.Key,
                row => row.Value with
                {
                    RequiredTurnoutStates = [.. row.Value.RequiredTurnoutStates],
                });
        // An edge is invalid if either endpoint is not a known node, if it loops back to its own
        // source, or if its length is negative; zero length still passes here.
        var missingNode = edges.Values.Any(row =>
            !nodes.ContainsKey(row.SourceNodeId)
            || !nodes.ContainsKey(row.TargetNodeId)
            || row.SourceNodeId == row.TargetNodeId
            || row.LengthMm < 0);
        if (nodes.ContainsKey(Guid.Empty) || edges.ContainsKey(Guid.Empty) || missingNode)
        {
            throw Invalid("simulation_graph_invalid");
        }
        // Each edge is listed under both of its endpoints, so adjacency is undirected.
        var linked = edges.Values
            .SelectMany(edge => new[]
            {
                (edge.SourceNodeId, edge),
                (edge.TargetNodeId, edge),
            })
            .ToLookup(item => item.Item1, item => item.edge);
        // Edges are ordered by id so traversal order is stable between runs; a node with no edges
        // gets an empty array, because a lookup returns an empty sequence for a missing key.
        adjacency = nodes.Keys.ToDictionary(
            id => id,
            id => linked[id].OrderBy(edge => edge.Id).ToArray());
        // Block ids must be unique (the set count must equal the list count), and every block must
        // also be a graph node.
        blocks = definition.Blocks.Select(row => row.BlockId).ToHashSet();
        if (blocks.Count != definition.Blocks.Count || blocks.Any(id => !nodes.ContainsKey(id)))
        {
            throw Invalid("simulation_blocks_invalid");
        }
        // Keeps only the lengthless blocks that the simulated track geometry does not cover.
        lengthlessBlocks = NativePhysicalBlockGeometry.Lengthless(definition, blocks)
            .Except(NativeSimulationTrackGeometry.SimulatedBlocks(definition, blocks)).ToHashSet();
        // Cells sharing a cell id across panels must all point to one graph node; Single throws if
        // they name two different nodes.
        cellNodes = definition.PanelDocument.Panels
            .SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId is not null)
            .GroupBy(cell => cell.CellId)
            .ToDictionary(group => group.Key, group => group
                .Select(cell => cell.GraphNodeId!.Value).Distinct().Single());
        turnoutSpeedDefinitions = RuntimeTurnoutDefinitions.Build(definition);
        switchThrows = new(definition.LayoutId, turnoutSpeedDefinitions, switchThrowClock);
        turnoutSpeedGeometry = new(definition);
        // Turnouts come from three sources: runtime turnout definitions, point 1 of every junction
        // node, and turnout cells named in edge constraints; TryAdd lets the later sources overlap
        // earlier ones without throwing.
        foreach (var id in turnoutSpeedDefinitions.Keys)
        {
            turnouts.Add(id, TurnoutPosition.Unknown);
        }
        foreach (var node in nodes.Values.Where(node => node.Kind == RuntimeGraphNodeKind.Junction))
        {
            turnouts.TryAdd(new(node.Id, 1), TurnoutPosition.Unknown);
        }
        foreach (var constraint in edges.Values.SelectMany(edge => edge.RequiredTurnoutStates))
        {
            if (TryTurnout(constraint.TurnoutCellId, out var turnoutIdentity))
            {
                turnouts.TryAdd(turnoutIdentity, TurnoutPosition.Unknown);
            }
        }
        // The 4096 limit applies after all three sources are merged.
        if (turnouts.Count > 4096)
        {
            throw Invalid("simulation_turnout_limit");
        }
        // Turnout points are grouped per node and ordered by their Points number.
        turnoutSpeedPoints = turnouts.Keys.GroupBy(point => point.NodeId)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(point => point.Points).ToImmutableArray());
        this.speeds = speeds ?? NativeEffectiveSpeedProfiles.Create(definition, null);
        this.trackWork = new(definition.LayoutId);
        // A restored snapshot must pass codec validation and belong to the same layout before it
        // becomes the baseline.
        if (restored is not null)
        {
            SavedOperationalStateCodec.Validate(restored);
            if (restored.LayoutId != definition.LayoutId)
            {
                throw Invalid("simulation_restore_layout_mismatch");
            }
        }
        // With nothing restored, the baseline is an empty state stamped at the Unix epoch.
        baseline = restored ?? new(
            definition.LayoutId, DateTimeOffset.UnixEpoch, [], [], [], [],
            DateTimeOffset.UnixEpoch, 1, false, [], Guid.Empty, "", [], [], [], [], []);
        // Composition is restored with the formation input before formation itself, and freight is
        // validated only after movement state and switch throws have been restored.
        BuildCatalog(restored);
        compositionState = RestoreComposition(composition, formation);
        formationState = RestoreFormation(formation);
        freightState = RestoreFreight(freight);
        Restore(restored, movement);
        BaselineSwitchThrows();
        ValidateFreightWorld(restored);
        industryState = RestoreIndustry(industry);
        this.inspection = new(definition.LayoutId);
        RestoreInspection(inspection);
        mechanicOwner = new(definition.LayoutId);
        RestoreMechanic(mechanic);
        RestoreUsage(usage);
        RestoreTrackWork(trackWork);
    }

    /// <summary>
    /// True only when the materialized edge has no positive length, its authored edge is
    /// unmeasured, and either endpoint is a lengthless block; for example, a 0 mm unmeasured edge
    /// whose source is such a block returns true, while a measured 0 mm edge returns false.
    /// </summary>
    private bool RequiresBlockLength(RuntimeGraphEdge edge)
    {
        var original = authoredEdges[edge.Id];
        return edge.LengthMm <= 0 && original is
        {
            IsMeasured: false,
            SourceNodeId: var source,
            TargetNodeId: var target,
        } && (lengthlessBlocks.Contains(source) || lengthlessBlocks.Contains(target));
    }

    /// <summary>
    /// Puts a stopped train onto an edge at an offset and facing, replacing its footprint and
    /// resetting its motion and decision state.
    /// </summary>
    internal NativeSimulationTrainResult Place(
        Guid trainId, Guid edgeId, double offsetMm, bool facingAlongEdge, double? lengthMm = null,
        Guid? headBlock = null)
    {
        lock (gate)
        {
            // Refused while a dispatch point is being committed or while dispatch movement carries
            // a hold reason.
            if (committingDispatchPoint)
            {
                return Result("simulation_dispatch_changing");
            }
            if (dispatchMovement?.HoldReason is { } dispatchPlacementHold)
            {
                return Result(dispatchPlacementHold);
            }
            if (!trains.TryGetValue(trainId, out var train))
            {
                return Result("simulation_train_unknown");
            }
            var movementRefusal = TrainMovementRefusal(train);
            if (movementRefusal is not null)
            {
                return Result(movementRefusal);
            }
            var ownershipRefusal = HostlerOwnershipRefusal(trainId);
            if (ownershipRefusal is not null)
            {
                return Result(ownershipRefusal);
            }
            // Steps 0 and 1 both count as stopped, since SetThrottle turns step 1 into an
            // emergency stop at 0.
            if (train.EffectiveStep > 1 || train.RequestedStep > 1)
            {
                return Result("train_must_be_stopped");
            }
            var length = lengthMm ?? train.LengthMm;
            // Length must be finite and within (0, 1,000,000] mm; it defaults to the train's
            // current length.
            if (!double.IsFinite(length) || length <= 0 || length > 1_000_000)
            {
                return Result("simulation_train_length_required");
            }
            // If the formation lists this train, the requested length must match it within
            // Epsilon.
            if (formationState.Trains.Any(row =>
                row.TrainId == trainId && Math.Abs(row.LengthMm - length) > Epsilon))
            {
                return Result("simulation_formation_length_mismatch");
            }
            // The offset must be finite and lie between 0 and the edge length inclusive.
            if (!edges.TryGetValue(edgeId, out var edge)
                || !double.IsFinite(offsetMm) || offsetMm < 0 || offsetMm > edge.LengthMm)
            {
                return Result("simulation_placement_invalid");
            }
            if (edge.LengthMm <= 0)
            {
                return Result("simulation_edge_length_required");
            }
            var footprint = BuildFootprint(
                edge, offsetMm, facingAlongEdge, length, out var placementReason);
            if (placementReason is not null)
            {
                return Result(placementReason);
            }
            // Caps the footprint spans across all trains; for example, with 4000 in use, a current
            // footprint of 10 and a new one of 120, the total would be 4110 and the placement is
            // refused.
            if (totalFootprintEdges - train.Footprint.Count + footprint.Count > 4096)
            {
                return Result("simulation_world_footprint_limit");
            }
            // A given head block must be a known block and one of the edge's two endpoint nodes.
            if (headBlock is not null
                && (!blocks.Contains(headBlock.Value)
                || edge.SourceNodeId != headBlock.Value && edge.TargetNodeId != headBlock.Value))
            {
                return Result("simulation_placement_invalid");
            }
            // Guid.Empty means no head block hint was given; an Empty result means no block could
            // be located.
            var current = FindCurrentBlock(footprint, headBlock ?? Guid.Empty);
            if (current == Guid.Empty || headBlock is not null && current != headBlock.Value)
            {
                return Result("simulation_block_location_required");
            }
            if (Blocked(trainId, footprint, current, out var blockReason))
            {
                return Result(blockReason);
            }
            // Runs only after every check, so a refused placement keeps the train's schedule.
            ClearSchedule(train);
            // The running total is adjusted using the old footprint count before the footprint is
            // replaced.
            totalFootprintEdges += footprint.Count - train.Footprint.Count;
            train.Footprint = footprint;
            train.CurrentBlockId = current;
            train.LengthMm = length;
            // A placed train always starts facing its forward direction at step 0 with no hold,
            // governing speed or cached civil and turnout decisions.
            train.RequestedForward = train.Forward = true;
            train.RequestedStep = train.EffectiveStep = 0;
            train.LegacyBlocks = [];
            train.HoldReason = null;
            train.GoverningSpeed = null;
            train.RestrictedEncounters.Clear();
            train.ScenarioVisibilityMm = null;
            train.ScenarioObserver = null;
            train.CivilOccupancyEvents.Clear();
            train.CivilObservedBlocks.Clear();
            train.CivilEvaluatedEvents.Clear();
            train.CivilDecision = null;
            train.TurnoutDecision = null;
            return Result();
        }
    }

    /// <summary>
    /// Sets the requested speed step (0 to 128) and direction; step 1 is an emergency stop.
    /// </summary>
    internal NativeSimulationTrainResult SetThrottle(
        Guid trainId,
        int requestedStep,
        bool forward,
        Guid? hostlerJobId = null,
        long? hostlerGeneration = null)
    {
        lock (gate)
        {
            if (committingDispatchPoint)
            {
                return Result("simulation_dispatch_changing");
            }
            if (!trains.TryGetValue(trainId, out var train))
            {
                return Result("simulation_train_unknown");
            }
            if (requestedStep is < 0 or > 128)
            {
                return Result("simulation_speed_step_invalid");
            }
            // Every refusal below applies only to steps above 1, so a stop or emergency stop is
            // accepted for any known train, even under a dispatch hold or without a placement.
            if (requestedStep > 1 && DriveRefusal(train) is { } drive)
            {
                return Result(drive);
            }
            if (requestedStep > 1 && TrainMovementRefusal(train) is { } movementRefusal)
            {
                return Result(movementRefusal);
            }
            if (requestedStep > 1 && HostlerThrottleRefusal(
                train, hostlerJobId, hostlerGeneration) is { } ownership)
            {
                return Result(ownership);
            }
            if (requestedStep > 1 && dispatchMovement?.HoldReason is { } hold)
            {
                return Result(hold);
            }
            if (requestedStep > 1 && train.Footprint.Count == 0)
            {
                return Result("simulation_placement_required");
            }
            if (requestedStep > 1 && MotionRefusal(train, requestedStep, forward)
                is { } requestedMotionRefusal)
            {
                return Result(requestedMotionRefusal);
            }
            // Any accepted throttle change drops the train's schedule and its cached turnout
            // decision.
            ClearSchedule(train);
            train.RequestedStep = requestedStep;
            train.RequestedForward = forward;
            train.TurnoutDecision = null;
            // An emergency stop zeroes both requested and effective steps at once and marks the
            // hold, instead of leaving the train to slow down.
            if (requestedStep == 1)
            {
                train.EffectiveStep = 0;
                train.RequestedStep = 0;
                train.HoldReason = "simulation_emergency_stop";
            }
            else
            {
                train.HoldReason = null;
            }
            return Result();
        }
    }

    /// <summary>
    /// With no id every train is stopped; unlike the other controls this is not refused while a
    /// dispatch point is committing.
    /// </summary>
    internal NativeSimulationTrainResult Stop(Guid? trainId = null)
    {
        lock (gate)
        {
            if (trainId is not null && !trains.ContainsKey(trainId.Value))
            {
                return Result("simulation_train_unknown");
            }
            foreach (var train in trains.Values.Where(train =>
                trainId is null || train.Id == trainId))
            {
                ClearSchedule(train);
                // Effective step is forced to 0 immediately, along with the request.
                train.RequestedStep = train.EffectiveStep = 0;
                train.HoldReason = "simulation_stopped";
                train.TurnoutDecision = null;
            }
            return Result();
        }
    }

    /// <summary>
    /// Throws a turnout to Normal or Reverse; Unknown can't be set through this call.
    /// </summary>
    internal NativeSimulationTrainResult SetTurnout(TurnoutIdentity id, TurnoutPosition position)
    {
        lock (gate)
        {
            if (committingDispatchPoint)
            {
                return Result("simulation_dispatch_changing");
            }
            if (dispatchMovement?.HoldReason is { } dispatchTurnoutHold)
            {
                return Result(dispatchTurnoutHold);
            }
            if (!turnouts.ContainsKey(id)
                || position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
            {
                return Result("simulation_turnout_invalid");
            }
            if (TrackWorkFouls(id))
            {
                return Result("simulation_track_work_protected");
            }
            // Refused if any train's footprint includes an edge whose source or target is the
            // turnout's node, regardless of which point at that node is being thrown.
            if (trains.Values.Any(train => train.Footprint.Any(span =>
                edges[span.EdgeId].SourceNodeId == id.NodeId
                || edges[span.EdgeId].TargetNodeId == id.NodeId)))
            {
                return Result("simulation_turnout_occupied");
            }
            // The position is committed before the restricted virtual point observation is
            // recorded.
            CommitTurnout(id, position);
            RecordRestrictedVirtualPoint(id);
            return Result();
        }
    }
}
