/*
 * Turns train-engine state into movement speed limits, detector snapshots, passenger-reservation
 * checks and block placements. The internal entry points take the shared gate lock before they
 * read or change the trains, blocks, edges and passengerReservations collections; the private
 * helpers here do not lock on their own. ApplyPassengerReservations rebuilds the reservation table
 * from conductor job states, and the refusal helpers read that table to refuse equipment handling
 * or train movement. PlacementBoard lists trains for a chosen block, and PlaceOnBlock resolves a
 * head position inside the block and tries candidate edges until Place accepts one.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Picks the operating mode in priority order: a train with a hostler owner is Hostler even
    /// when a coupling cut is given, a cut alone makes it Shoving, and otherwise it is Normal. An
    /// empty CurrentBlockId is passed to the rules as null.
    /// </summary>
    private NativeOperatingModeSpeedRules.Decision EvaluateMovementSpeed(
        Train train,
        Guid? couplingCut,
        DateTimeOffset operatingUtc)
    {
        RuntimeOperatingMode modeId = hostlerOwners.ContainsKey(train.Id)
            ? RuntimeOperatingMode.Hostler
            : couplingCut.HasValue ? RuntimeOperatingMode.Shoving : RuntimeOperatingMode.Normal;
        return movementSpeedRules.Evaluate(
            train.Id,
            train.CurrentBlockId == Guid.Empty ? null : train.CurrentBlockId,
            modeId,
            operatingUtc,
            NativeMovementTrainFacts.Of(train.Equipment, train.Forward));
    }

    /// <summary>
    /// Lowers speedCap one step at a time until the motion resolved at that step no longer exceeds
    /// the mph cap, converted to scale speed. A null cap leaves speedCap unchanged, and a zero cap
    /// or an unusable scale ratio forces 0.
    /// </summary>
    private int ApplyMovementSpeed(
        Train train,
        int speedCap,
        double? maximumMph)
    {
        if (maximumMph is not { } cap)
        {
            return speedCap;
        }

        if (cap == 0d)
        {
            return 0;
        }

        // A NaN, infinite or sub-1 ratio would make the division below meaningless, so the train
        // is held at 0 instead.
        double scale = speeds.GetScaleRatioForLoco(train.LocomotiveId);
        if (!double.IsFinite(scale) || scale < 1d)
        {
            return 0;
        }

        // Example: a 10 mph cap on a ratio of 87 gives 10 * 447.04 / 87 ≈ 51.38 as the ceiling
        // that resolved speeds are compared against.
        double maximumScaleMetersPerSecond = cap * 447.04d / scale;
        // Each probe calls ResolveMotion with remember: true. Epsilon keeps a speed that equals
        // the ceiling only through rounding from forcing another step down.
        while (speedCap > 1
            && ResolveMotion(
                train,
                speedCap,
                train.Forward,
                remember: true).Speed > maximumScaleMetersPerSecond + Epsilon)
        {
            speedCap--;
        }

        // If the loop gets down to step 1 without meeting the limit, 0 is returned instead.
        // Stopped also treats a step of 1 or less as standing still.
        return speedCap == 1 ? 0 : speedCap;
    }

    internal SimulationOccupancySnapshot CaptureSimulatedDetectors()
    {
        lock (gate)
        {
            return CaptureSimulatedDetectorsCore();
        }
    }

    /// <summary>
    /// Builds owner maps in a single pass over the trains, then emits one observation for each
    /// block and each edge, sorted by id so equal states give equal snapshots.
    /// </summary>
    private SimulationOccupancySnapshot CaptureSimulatedDetectorsCore()
    {
        Dictionary<Guid, List<Guid>> trainOwners = [];
        Dictionary<Guid, List<Guid>> trainEdgeOwners = [];
        // Blocks holding a saved obstacle state begin as unlocated. Blocks occupied by a train
        // that has no footprint are added below, because such a train cannot be placed on any
        // edge.
        HashSet<Guid> unlocatedBlocks = obstacles.Keys.ToHashSet();
        foreach (Train train in trains.Values)
        {
            HashSet<Guid> occupied = Occupied(train);
            foreach (Guid block in occupied)
            {
                AddOwner(trainOwners, block, train.Id);
            }

            foreach (Guid edge in train.Footprint.Select(span => span.EdgeId).Distinct())
            {
                AddOwner(trainEdgeOwners, edge, train.Id);
            }

            if (train.Footprint.Count == 0)
            {
                unlocatedBlocks.UnionWith(occupied);
            }
        }

        ImmutableArray<SimulationBlockObservation> blockObservations = blocks
            .Order()
            .Select(block =>
            {
                // A block with a saved obstacle is reported occupied whether or not any train owns
                // it. Its occupancy counts as known only if the saved state says so, while a block
                // without one always counts as known.
                bool steady = obstacles.TryGetValue(block, out SavedBlockState obstacle);
                ImmutableArray<Guid> owners = trainOwners.TryGetValue(block, out List<Guid> sharedOwners)
                    ? [.. sharedOwners.Order()]
                    : [];
                return new SimulationBlockObservation(
                    block,
                    !steady || obstacle.OccupancyKnown,
                    steady || owners.Length > 0,
                    owners);
            })
            .ToImmutableArray();
        ImmutableArray<SimulationEdgeObservation> edgeObservations = edges.Values
            .OrderBy(edge => edge.Id)
            .Select(edge =>
            {
                ImmutableArray<Guid> owners = trainEdgeOwners.TryGetValue(edge.Id, out List<Guid> sharedOwners)
                    ? [.. sharedOwners.Order()]
                    : [];
                // An edge can be given a body only when neither end node is an unlocated block.
                bool body = !unlocatedBlocks.Contains(edge.SourceNodeId) && !unlocatedBlocks.Contains(edge.TargetNodeId);
                return new SimulationEdgeObservation(edge.Id, body, owners.Length > 0, owners);
            })
            .ToImmutableArray();
        return new SimulationOccupancySnapshot(tickSequence, blockObservations, edgeObservations);
    }

    /// <summary>
    /// Creates the owner list the first time a resource is seen, then appends to it. Duplicate
    /// owners are not filtered here.
    /// </summary>
    private static void AddOwner(
        Dictionary<Guid, List<Guid>> ownersByResource,
        Guid resource,
        Guid owner)
    {
        if (!ownersByResource.TryGetValue(resource, out List<Guid> owners))
        {
            ownersByResource[resource] = owners = [];
        }

        owners.Add(owner);
    }

    /// <summary>
    /// Replaces the whole reservation table on each call. Jobs in a terminal conductor stage
    /// contribute nothing, so their units become unreserved.
    /// </summary>
    internal void ApplyPassengerReservations(
        IEnumerable<OrganizationConductorJobState> states,
        ISet<Guid>? live = null)
    {
        lock (gate)
        {
            passengerReservations.Clear();
            foreach (OrganizationConductorJobState state in states.Where(state =>
                !OrganizationOperatingSessionStateReader.ConductorTerminal(state.Stage)))
            {
                foreach (Guid unitId in OrganizationOperatingSessionStateReader.ServiceEquipmentIds(state))
                {
                    // Finds the parked cut, if any, that holds this unit. A unit that is in no
                    // parked cut depends only on the unsecured-unit list.
                    SimulationServiceParkedCut? cut = OrganizationOperatingSessionStateReader.ServiceEquipment(state)
                        .ParkedCuts
                        .FirstOrDefault(cut => cut.CarIds.Contains(unitId));
                    // Live is true only when a live set is given and contains the conductor job.
                    // Secured requires that the unit is not listed as unsecured and that its
                    // parked cut, if it has one, is secured for pickup. The two handling flags are
                    // true when an open window names this unit.
                    passengerReservations.Add(
                        unitId,
                        new PassengerReservation(
                            state.EngineerJobId,
                            state.ConductorJobId,
                            state.TrainId,
                            live?.Contains(state.ConductorJobId) == true,
                            !OrganizationOperatingSessionStateReader.ServiceEquipment(state).UnsecuredUnitIds.Contains(unitId)
                                && (cut is null || cut.SecuredForPickup),
                            state.Passenger?.Baggage?.Handling.Any(window =>
                                window.RollingStockId == unitId && window.Open) == true,
                            state.StationCargo?.Handling.Any(window =>
                                window.RollingStockId == unitId && window.Open) == true));
                }
            }
        }
    }

    /// <summary>
    /// Returns a copy of the train's footprint spans, or an empty array when the train is unknown.
    /// </summary>
    internal ImmutableArray<NativeSimulationTrackSpan> CapturePassengerBody(Guid trainId)
    {
        lock (gate)
        {
            return trains.TryGetValue(trainId, out Train? train)
                ? [.. train.Footprint]
                : ImmutableArray<NativeSimulationTrackSpan>.Empty;
        }
    }

    internal SimulationConductorEquipment? CapturePassengerEquipment(Guid id)
    {
        lock (gate)
        {
            // Looks the id up in the roster inventory, so a unit that is not in the roster yields
            // null.
            RuntimeRollingStock? stock = definition.Roster.Inventory.FirstOrDefault(row => row.Id == id);
            return stock is null ? null : Equipment(stock, null);
        }
    }

    /// <summary>
    /// Checks the ids in order and returns the first refusal code found, or null when all of them
    /// pass. Ids without a reservation pass every check.
    /// </summary>
    private string? PassengerEquipmentRefusal(
        IEnumerable<Guid> ids,
        Guid trainId,
        Guid? conductorJobId = null,
        bool pickup = false)
    {
        foreach (Guid id in ids)
        {
            // A reserved unit passes this check only when its reservation is live, belongs to this
            // train and conductor job, and the train has an active switching trip whose JobId
            // matches the engineer job. With the default null conductorJobId, a reserved unit
            // passes only if its ConductorJobId also compares equal to null.
            if (passengerReservations.TryGetValue(id, out PassengerReservation reservation)
                && (!reservation.Live
                    || reservation.TrainId != trainId
                    || reservation.ConductorJobId != conductorJobId
                    || !(conductorSwitching.TryGetValue(trainId, out ConductorSwitchingTrip? trip)
                        && trip.Active
                        && trip.JobId == reservation.EngineerJobId)))
            {
                return "simulation_passenger_equipment_reserved";
            }

            if (reservation?.CargoHandlingOpen == true)
            {
                return "simulation_station_cargo_handling_open";
            }

            if (reservation?.HandlingOpen == true)
            {
                return "simulation_baggage_handling_open";
            }

            // The securing requirement applies only to pickups. Other handling of an unsecured
            // reserved unit is not refused here.
            if (pickup && reservation?.Secured == false)
            {
                return "simulation_passenger_parked_clearance_required";
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the whole consist. Open cargo windows are reported before baggage, and baggage before
    /// reservation problems. Unlike PassengerEquipmentRefusal, this ignores the conductor job and
    /// switching trip, but always requires Secured.
    /// </summary>
    private string? PassengerMovementRefusal(Train train)
    {
        if (train.Equipment.Any(car => passengerReservations.TryGetValue(car.RollingStockId, out var reservation) && reservation.CargoHandlingOpen))
        {
            return "simulation_station_cargo_handling_open";
        }

        if (train.Equipment.Any(car => passengerReservations.TryGetValue(car.RollingStockId, out var reservation) && reservation.HandlingOpen))
        {
            return "simulation_baggage_handling_open";
        }

        if (train.Equipment.Any(car => passengerReservations.TryGetValue(car.RollingStockId, out var reservation)
            && (!reservation.Live || reservation.TrainId != train.Id || !reservation.Secured)))
        {
            return "simulation_passenger_equipment_reserved";
        }

        return null;
    }

    /// <summary>
    /// Keeps the reserved cars in input order and takes the job and train ids from the first one
    /// only. Example: cars A (secured), B (unreserved) and C (baggage open) give reserved [A, C],
    /// ids taken from A, and a final flag of false.
    /// </summary>
    private SimulationPassengerReservation? PassengerCutReservation(
        IEnumerable<Guid> carIds)
    {
        ImmutableArray<Guid> reserved = carIds
            .Where(passengerReservations.ContainsKey)
            .ToImmutableArray();
        if (reserved.IsEmpty)
        {
            return null;
        }

        PassengerReservation first = passengerReservations[reserved[0]];
        return new SimulationPassengerReservation(
            first.EngineerJobId,
            first.ConductorJobId,
            first.TrainId,
            reserved,
            reserved.All(id => passengerReservations[id].Secured
                && !passengerReservations[id].HandlingOpen
                && !passengerReservations[id].CargoHandlingOpen));
    }

    /// <summary>
    /// The block id is used only for validation and for the returned name. Every train is listed,
    /// not only those in that block, ordered by name ignoring case and then by id.
    /// </summary>
    internal (string? Refusal, string BlockName, ImmutableArray<TrainPlacementTrainRow> Trains) PlacementBoard(Guid blockNodeId)
    {
        lock (gate)
        {
            if (blockNodeId == Guid.Empty)
            {
                return ("block_node_id_required", string.Empty, ImmutableArray<TrainPlacementTrainRow>.Empty);
            }

            if (!nodes.TryGetValue(blockNodeId, out RuntimeGraphNode block))
            {
                return ("block_not_found", string.Empty, ImmutableArray<TrainPlacementTrainRow>.Empty);
            }

            if (!blocks.Contains(blockNodeId))
            {
                return ("node_is_not_block", string.Empty, ImmutableArray<TrainPlacementTrainRow>.Empty);
            }

            ImmutableArray<TrainPlacementTrainRow> rows = trains.Values.OrderBy(train => train.Name, StringComparer.OrdinalIgnoreCase).ThenBy(train => train.Id)
                .Select(train =>
                {
                    // A train with an empty CurrentBlockId has no head block, and its head name is
                    // null as well.
                    Guid? head = train.CurrentBlockId == Guid.Empty ? null : train.CurrentBlockId;
                    ImmutableArray<TrainPlacementBlockRow> spanned = [.. Occupied(train).OrderBy(id => BlockName(id), StringComparer.OrdinalIgnoreCase).ThenBy(id => id)
                        .Select(id => new TrainPlacementBlockRow(id, BlockName(id)))];
                    return new TrainPlacementTrainRow(
                        train.Id, train.Name, head, head is { } headBlock ? BlockName(headBlock) : null,
                        spanned, train.LegacyFacing == TrainFacingOrientation.TowardBlockEnd, Stopped(train));
                })
                .ToImmutableArray();
            return (null, BlockName(blockNodeId), rows);
        }
    }

    /// <summary>
    /// Convenience overload that throws away the resolved head position.
    /// </summary>
    internal NativeSimulationTrainResult PlaceOnBlock(
        Guid trainId,
        Guid blockNodeId,
        bool facingTowardBlockEnd,
        HeadPlacementRule? rule = null,
        Guid? markerCellId = null)
        => PlaceOnBlock(trainId, blockNodeId, facingTowardBlockEnd, rule, markerCellId, out _);

    internal NativeSimulationTrainResult PlaceOnBlock(
        Guid trainId,
        Guid blockNodeId,
        bool facingTowardBlockEnd,
        HeadPlacementRule? rule,
        Guid? markerCellId,
        out BlockHeadPosition head)
    {
        // Assigned before the lock so the out value is set on every early refusal.
        head = default;
        lock (gate)
        {
            if (blockNodeId == Guid.Empty)
            {
                return Result("block_node_id_required");
            }

            if (!nodes.ContainsKey(blockNodeId))
            {
                return Result("block_not_found");
            }

            if (!blocks.Contains(blockNodeId))
            {
                return Result("node_is_not_block");
            }

            if (!trains.ContainsKey(trainId))
            {
                return Result("simulation_train_unknown");
            }

            NativeSimulationTrainResult? lastRefusal = null;
            TrainFacingOrientation facing = facingTowardBlockEnd
                ? TrainFacingOrientation.TowardBlockEnd
                : TrainFacingOrientation.TowardBlockStart;
            bool ordered = BlockEndOrders.For(definition, blockNodeId).IsOrdered;
            // An ordered block gets end index 2 when facing its end and 1 when facing its start.
            // An unordered block gets null.
            head = BlockHeadPlacement.Resolve(
                definition, blockNodeId, ordered ? facingTowardBlockEnd ? 2 : 1 : null,
                rule, markerCellId);
            double inset = head.FromFacedEndMm;

            // Clamps the inset to the edge so the head stays on it. Example: an inset of 500 on a
            // 300 mm edge gives an offset of 299, which puts the head at 1 when it is at the
            // target and at 299 when it is not.
            NativeSimulationTrainResult Try(RuntimeGraphEdge edge, bool headAtTarget)
            {
                double headOffset = Math.Min(inset, Math.Max(0d, edge.LengthMm - 1d));
                return Place(
                    trainId,
                    edge.Id,
                    headAtTarget ? edge.LengthMm - headOffset : headOffset,
                    headAtTarget,
                    null,
                    blockNodeId);
            }

            // When arrival paths are derived for the requested facing, only
            // those paths are tried; if none is accepted, placement is refused
            // rather than guessing an orientation.
            if (BlockEndFacing.Behind(definition, blockNodeId, adjacency[blockNodeId], facing)
                is { } derived)
            {
                foreach (var (edge, headAtTarget) in derived)
                {
                    NativeSimulationTrainResult candidate = Try(edge, headAtTarget);
                    if (candidate.Success)
                    {
                        // LegacyFacing changes only after a successful Place, so a refused
                        // placement leaves the stored facing as it was.
                        trains[trainId].LegacyFacing = facing;
                        return candidate;
                    }

                    // The ??= keeps the first refusal, so that is the one reported when every path
                    // fails.
                    lastRefusal ??= candidate;
                }

                return lastRefusal ?? Result(FacingUnavailable);
            }

            // Otherwise keep the authored direction: edges into the block when
            // facing its end, edges out of it when not.
            foreach (RuntimeGraphEdge candidate in adjacency[blockNodeId])
            {
                bool targetsBlock = candidate.TargetNodeId == blockNodeId;
                bool sourcesBlock = candidate.SourceNodeId == blockNodeId;
                if (facingTowardBlockEnd ? targetsBlock : sourcesBlock)
                {
                    NativeSimulationTrainResult placed = Try(candidate, facingTowardBlockEnd);
                    if (placed.Success)
                    {
                        trains[trainId].LegacyFacing = facing;
                        return placed;
                    }

                    lastRefusal ??= placed;
                }
            }

            // Returns the first refusal, or FacingUnavailable when no adjacent edge matched the
            // requested direction.
            return lastRefusal ?? Result(FacingUnavailable);
        }
    }

    /// <summary>
    /// Counts a train as placed when it has footprint spans or a current block, so either one alone
    /// is enough.
    /// </summary>
    internal bool IsPlaced(Guid trainId)
    {
        lock (gate)
        {
            return trains.TryGetValue(trainId, out Train train)
                && (train.Footprint.Count > 0 || train.CurrentBlockId != Guid.Empty);
        }
    }

    /// <summary>
    /// Returns null for an unknown train instead of throwing.
    /// </summary>
    internal (string Name, double LengthMm)? TrainFacts(Guid trainId)
    {
        lock (gate)
        {
            return trains.TryGetValue(trainId, out Train train)
                ? (train.Name, train.LengthMm)
                : null;
        }
    }
    /// <summary>
    /// Both the applied and the requested step must be 1 or below; a train that has been asked to
    /// speed up counts as moving even before it responds.
    /// </summary>
    private static bool Stopped(Train train)
    {
        return train.EffectiveStep <= 1 && train.RequestedStep <= 1;
    }

    internal bool PlacementMoving(Guid trainId)
    {
        lock (gate)
        {
            return trains.TryGetValue(trainId, out Train train) && !Stopped(train);
        }
    }

    /// <summary>
    /// Falls back to "Block" when the node is missing or its name is blank, so the board always has
    /// a display name.
    /// </summary>
    private string BlockName(Guid blockNodeId)
    {
        return nodes.TryGetValue(blockNodeId, out RuntimeGraphNode node) && !string.IsNullOrWhiteSpace(node.Name)
            ? node.Name
            : "Block";
    }
}
