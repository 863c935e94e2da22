/*
 * Manages freight cuts (engineless trains) inside the train engine. It checks restored cut
 * occupancy, tests whether a body would collide with a cut, and searches ahead for the nearest
 * standing cut. It also builds a pickup that merges chosen cars into a locomotive's body and may
 * leave a residual cut behind. Ground protection and hostler plans are kept here too, and both can
 * hold trains by zeroing their steps and setting a hold reason. The internal entry points that
 * read or change shared state take the gate lock; the private helpers do not lock themselves.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Runs once over the cuts recorded in convertedCuts, then empties that set so later calls only
    /// see newly converted cuts. A cut is rejected if any block it occupies is an obstacle, or,
    /// when saved state is supplied, if any occupied block is missing from it or not recorded as
    /// known-occupied.
    /// </summary>
    private void ValidateFreightWorld(SavedOperationalState? saved)
    {
        // When saved is null the null-forgiving operator only silences the compiler, so
        // savedBlocks stays null and the saved-state comparison is skipped. ToDictionary throws if
        // two saved rows share a BlockId.
        Dictionary<string, SavedBlockState> savedBlocks = saved?.Blocks
            .ToDictionary(row => row.BlockId, StringComparer.Ordinal)!;
        foreach (Guid cutId in convertedCuts)
        {
            Train cut = trains[cutId];
            HashSet<Guid> occupied = Occupied(cut);
            if (occupied.Any(obstacles.ContainsKey) ||
                (savedBlocks is not null && occupied.Any(
                    block => !savedBlocks.TryGetValue(block.ToString("D"), out SavedBlockState? row) ||
                             !row.Occupied ||
                             !row.OccupancyKnown)))
                throw Invalid("simulation_freight_occupancy_mismatch");
            // The final true argument and the discarded reason mean only the collision outcome
            // matters here.
            if (Blocked(cutId, cut.Footprint, cut.CurrentBlockId, out _, true)
            )
                throw Invalid("simulation_freight_restore_collision");
        }
        convertedCuts.Clear();
    }

    private bool EnginelessOccupies(Guid blockId) =>
        StandingEngineless().Any(train => Occupied(train).Contains(blockId));

    private bool FreightBlocked(Guid trainId, IReadOnlyList<NativeSimulationTrackSpan> body,
        Guid current, bool allowSharing, Guid? target, Guid? ignored, out string? reason,
        Guid? conductorJobId = null)
    {
        reason = null;
        // An unknown mover is never reported as blocked.
        if (!trains.TryGetValue(trainId, out Train? mover)) return false;
        HashSet<Guid> cutZones = Occupied(body, current, null);
        // moverLocomotive and otherLocomotive hold whether each train is engineless, whatever
        // their names suggest.
        bool moverLocomotive = Engineless(mover);
        foreach (Train other in trains.Values)
        {
            if (other.Id == trainId || other.Id == ignored || other.Footprint.Count == 0) continue;
            if (MayShare(trainId, other.Id)) continue;
            bool otherLocomotive = Engineless(other);
            // Pairs where neither train is engineless are skipped here.
            if (!otherLocomotive && !moverLocomotive) continue;
            // A pair is only examined when it shares a block or its spans physically overlap.
            if (!cutZones.Overlaps(Occupied(other)) && !FreightBodiesOverlap(body, other.Footprint)) continue;
            // Sharing a block is tolerated when both are engineless or MayStandBeside allows it,
            // but any real span overlap is always refused. The powered train is passed first and
            // the engineless one second; allowSharing, target and conductorJobId only apply when
            // the mover is powered.
            if (((otherLocomotive && moverLocomotive) ||
                (otherLocomotive
                    ? MayStandBeside(mover, other, allowSharing, target, conductorJobId)
                    : MayStandBeside(other, mover, false))) &&
                !FreightBodiesOverlap(body, other.Footprint)
            ) continue;
            reason = "simulation_freight_cut_occupied";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Overlap is measured per edge with each span's ends sorted, so direction does not matter.
    /// Example: spans 100→300 and 250→200 on one edge give min(300,250) − max(100,200) = 50, which
    /// counts as overlap; spans that only touch end to end give 0 and do not.
    /// </summary>
    internal static bool FreightBodiesOverlap(IEnumerable<NativeSimulationTrackSpan> first,
        IEnumerable<NativeSimulationTrackSpan> second) =>
        first.Any(a => second.Any(b => a.EdgeId == b.EdgeId &&
            Math.Min(Math.Max(a.FromMm, a.ToMm), Math.Max(b.FromMm, b.ToMm)) -
            Math.Max(Math.Min(a.FromMm, a.ToMm), Math.Min(b.FromMm, b.ToMm)) > Epsilon));

    /// <summary>
    /// Finds the nearest span of a standing engineless cut on this edge within the distance to end,
    /// in the direction of travel, as PartnerBoundary does for a coupling partner; boundary stays
    /// at end and the cut is null when nothing qualifies.
    /// </summary>
    private bool FreightBoundary(Guid trainId, Guid edgeId, double offset, double end, bool along,
        out double boundary, out Guid? cutId)
    {
        boundary = end;
        cutId = null;
        // Adding Epsilon lets a span that starts exactly at end still qualify.
        var bound = Math.Abs(end - offset) + Epsilon;
        var found = false;
        foreach (Train cut in trains.Values.Where(other => other.Id != trainId && Engineless(other))
                     .OrderBy(other => other.Id))
        {
            foreach (NativeSimulationTrackSpan span in cut.Footprint.Where(span => span.EdgeId == edgeId))
            {
                // The near end is the lower offset when travelling along the edge and the higher
                // one otherwise. Example: offset 100, along, end 1000, spans starting at 400 then
                // 250 end with boundary 250.
                double near = along ? Math.Min(span.FromMm, span.ToMm) : Math.Max(span.FromMm, span.ToMm);
                var progress = (near - offset) * (along ? 1 : -1);
                // Spans behind the offset or beyond the current bound are ignored; each hit
                // tightens the bound so the nearest wins.
                if (progress < -Epsilon || progress > bound)
                    continue;
                // Max clamps spans that lie within Epsilon behind the offset. Because progress
                // equal to bound still passes, on a tie the cut later in Id order wins.
                bound = Math.Max(0, progress);
                boundary = near;
                cutId = cut.Id;
                found = true;
            }
        }
        return found;
    }

    private Guid? FreightApproachCut(Train train)
    {
        // Only unscheduled trains that are not moving Forward and are placed are searched.
        if (train.Schedule is not null || train.Forward || train.Footprint.Count == 0)
            return null;
        NativeSimulationTrackSpan current = train.Footprint[^1];
        RuntimeGraphEdge edge = edges[current.EdgeId];
        // The search starts at the end of the last span and runs in that span's direction.
        bool up = current.ToMm > current.FromMm;
        double distance = current.ToMm;
        HashSet<Guid> visited = [];
        // Stops after 64 edges or on re-entering an edge already visited, so loops in the graph
        // end.
        for (int guard = 0; guard < 64 && visited.Add(edge.Id); guard++)
        {
            if (FreightBoundary(train.Id, edge.Id, distance,
                    up ? edge.LengthMm : 0d, up, out double _,
                    out Guid? cutId))
                return cutId;
            Guid boundary = up ? edge.TargetNodeId : edge.SourceNodeId;
            RuntimeGraphEdge? next = NextEdge(edge.Id, boundary, false,
                out string? reason);
            // A dead end means there is no cut ahead.
            if (next is null) return null;
            edge = next;
            // Entering through the source node means travel runs up from 0; entering through the
            // target means it runs down from LengthMm.
            up = edge.SourceNodeId == boundary;
            distance = up ? 0 : edge.LengthMm;
        }
        return null;
    }

    private string? PickupEligibility(Train train, NativeEnginelessTrain standing)
    {
        // The first edge under the train whose requirements refuse returns that requirement as the
        // refusal.
        foreach (NativeSimulationTrackSpan span in train.Footprint)
            if (!RequirementsAllow(edges[span.EdgeId], out string? requirement))
                return requirement;
        // The standing cut is passed as the ignored train, so touching the cut being picked up
        // does not count as blocked.
        if (!Blocked(train.Id, train.Footprint, train.CurrentBlockId, out string? reason,
                true, standing.TrainId, standing.TrainId))
            return null;
        return reason;
    }

    private bool FreightContact(Train train, NativeEnginelessTrain standing,
        out List<NativeSimulationTrackSpan> oriented,
        out ImmutableArray<Guid> cars, out double gap, out bool opposite)
    {
        oriented = [];
        cars = ImmutableArray<Guid>.Empty;
        gap = 0;
        opposite = false;
        if (train.Footprint.Count == 0 || standing.Footprint.IsDefaultOrEmpty) return false;
        NativeSimulationTrackSpan active = LocomotiveEndBody(train)[0];
        oriented = [.. standing.Footprint];
        // First tries the cut as stored: its last span must meet the first span of the locomotive
        // end.
        if (CouplingGap(oriented[^1], active, out gap))
        {
            cars = standing.CarIds;
            return true;
        }
        // Otherwise the body is reversed and the car list is reversed with it, so oriented and
        // cars keep the same order; opposite records this.
        oriented = ReverseFreightBody(oriented);
        if (!CouplingGap(oriented[^1], active, out gap))
        {
            // On failure the outputs are reset so callers never see a half-built contact.
            oriented = [];
            gap = 0;
            return false;
        }
        cars = [.. standing.CarIds.Reverse()];
        opposite = true;
        return true;
    }

    private string? PreparePickup(Train train, NativeEnginelessTrain standing,
        ImmutableArray<Guid>? selectedCars, double? measuredLengthMm,
        out PickupMutation? pickup)
    {
        pickup = null;
        if (train.Footprint.Count == 0) return "simulation_placement_required";
        if (!FreightContact(train, standing, out List<NativeSimulationTrackSpan> body,
                out ImmutableArray<Guid> rearCars, out double gap, out bool opposite))
            return "simulation_freight_rear_not_adjacent";
        // A null selection takes the whole cut. Otherwise it must be a non-empty prefix of
        // rearCars: with [A,B,C], [A,B] is accepted and [B] is refused.
        ImmutableArray<Guid> selected = selectedCars ?? rearCars;
        if (selected.IsDefaultOrEmpty || selected.Length > rearCars.Length ||
            !selected.SequenceEqual(rearCars.Take(selected.Length)))
            return "simulation_freight_pickup_selection_invalid";
        // Inspection protection is checked against every car of the standing cut; industry refusal
        // is checked only against the selected cars.
        string? protection = InspectionProtectionRefusal(standing.CarIds);
        if (protection is not null) return protection;
        string? protectedCar = IndustryPickupRefusal(selected);
        if (protectedCar is not null) return protectedCar;
        bool isPartial = selected.Length < rearCars.Length;
        // A partial pickup needs a finite measured length strictly between Epsilon and the cut
        // length minus Epsilon; a full pickup must not supply one.
        if (isPartial
                ? !measuredLengthMm.HasValue || !double.IsFinite(measuredLengthMm.Value) ||
                  measuredLengthMm.Value <= Epsilon || measuredLengthMm.Value >= standing.LengthMm - Epsilon
                : measuredLengthMm.HasValue)
            return "simulation_freight_pickup_length_required";
        double pickedLength = isPartial ? measuredLengthMm!.Value : standing.LengthMm;
        // Example: a 200000 mm train picking up 150000 mm across a 12 mm gap gives total 350012,
        // which must stay within 1,000,000.
        double total = train.LengthMm + pickedLength + gap;
        if (total > 1_000_000d ||
            train.Equipment.Length + selected.Length > MaximumDirectPathEdges)
            return "simulation_formation_member_limit";
        // previous keeps the cut's coupling-end span as it was before any split or extension.
        NativeSimulationTrackSpan previous = body[^1];
        PickupResidual? residual = null;
        if (isPartial)
        {
            // The split point is the residual length. Example: 300000 standing with 120000 picked
            // splits at 180000.
            SplitFreightBody(body, standing.LengthMm - pickedLength, out List<NativeSimulationTrackSpan> residualBody,
                out List<NativeSimulationTrackSpan> pickedBody);
            List<NativeSimulationTrackSpan> residualSource = opposite
                ? ReverseFreightBody(residualBody) : residualBody;
            Guid residualCurrent = FindCurrentBlock(residualSource, standing.CurrentBlockId);
            if (residualCurrent == Guid.Empty) return "simulation_block_location_required";
            // When opposite, rearCars is reversed, so the remaining cars are the leading ones of
            // CarIds. Example: CarIds [A,B,C,D] with one car picked leaves [B,C,D] normally and
            // [A,B,C] when opposite.
            residual = new PickupResidual(
                [.. opposite
                    ? standing.CarIds.Take(standing.CarIds.Length - selected.Length)
                    : standing.CarIds.Skip(selected.Length)],
                standing.LengthMm - pickedLength, residualCurrent,
                [.. residualSource]);
            body = pickedBody;
        }
        List<NativeSimulationTrackSpan> actual = LocomotiveEndBody(train);
        // A positive gap is closed by stretching the cut's last span to the locomotive's first
        // FromMm, keeping the merged body continuous.
        if (gap > Epsilon)
            body[^1] = body[^1] with { ToMm = actual[0].FromMm };
        foreach (NativeSimulationTrackSpan span in actual)
        {
            // Locomotive spans that continue the previous span on the same edge are merged into it
            // instead of being added as separate spans.
            if (body[^1].EdgeId == span.EdgeId && Math.Abs(body[^1].ToMm - span.FromMm) <= Epsilon)
                body[^1] = body[^1] with { ToMm = span.ToMm };
            else body.Add(span);
        }
        // The merged body runs from the cut to the locomotive and is reversed unless the train
        // runs Forward.
        List<NativeSimulationTrackSpan> movement = train.Forward ? body : ReverseFreightBody(body);
        if (movement.Any(span => !RequirementsAllow(edges[span.EdgeId], out _)))
            return "simulation_path_alignment_required";
        // The moved body must not overlap the cars left behind.
        if (residual is not null && FreightBodiesOverlap(movement, residual.Footprint))
            return "simulation_freight_cut_occupied";
        if (Blocked(train.Id, movement, FindCurrentBlock(movement, train.CurrentBlockId),
                out string? reason, true, standing.TrainId, standing.TrainId))
            return reason;
        // Nothing in the engine is changed here; the mutation is only returned.
        pickup = new PickupMutation(movement, selected, total, pickedLength, previous, residual);
        return null;
    }

    private static SimulationFreightRemainder FreightRemainder(PickupResidual residual)
    {
        NativeSimulationTrackSpan current = residual.Footprint[^1];
        // The remainder is described by its last span's edge, end offset and direction.
        return new SimulationFreightRemainder(residual.CarIds, residual.LengthMm,
            current.EdgeId, current.ToMm, current.ToMm > current.FromMm);
    }

    internal Guid? CaptureGroundBlock(Guid trainId)
    {
        lock (gate)
            return trains.TryGetValue(trainId, out Train? train) &&
                train.Footprint.Count > 0 && train.CurrentBlockId != Guid.Empty
                ? train.CurrentBlockId : null;
    }

    internal void ApplyGroundProtection(IEnumerable<OrganizationConductorJobState> rows)
    {
        lock (gate)
        {
            // Both protection lists are replaced wholesale on each call rather than merged.
            OrganizationConductorJobState[] activeRows = [.. rows.Where(row => row.GroundWork is not null)];
            groundProtections = [.. activeRows
                .Where(row => row.GroundWork!.Protection is not null)
                .Select(row => (row.GroundWork!.GroundJobId, row.GroundWork.Protection!))];
            // A train needs ground acceptance while any of its orders is at the performed or clear
            // stage.
            groundAcceptanceTrains = [.. activeRows
                .Where(row => row.GroundWork!.Orders.Any(order =>
                    order.Stage is "performed" or "clear"))
                .Select(row => row.TrainId)];
            foreach (Train train in trains.Values)
            {
                string? refusal = GroundMovementRefusal(train);
                if (refusal is not null)
                {
                    // A refused train is brought to a stop by zeroing both its requested and
                    // effective steps.
                    train.RequestedStep = train.EffectiveStep = 0;
                    train.HoldReason = refusal;
                    continue;
                }
                // Only the two ground hold reasons are cleared, so holds set for other causes stay
                // in place.
                if (train.HoldReason is "simulation_ground_protection_active" or
                    "simulation_ground_acceptance_required")
                    train.HoldReason = null;
            }
        }
    }

    private string? GroundEquipmentRefusal(IEnumerable<Guid> equipment, Guid? jobId = null,
        Guid? actor = null, Guid? orderId = null)
    {
        HashSet<Guid> ids = equipment.ToHashSet();
        // Equipment is refused when any protection covers it, unless the call names exactly that
        // row's job, owner and order.
        return groundProtections.Any(row => row.Protection.EquipmentIds.Any(ids.Contains) &&
                !(row.Id == jobId &&
                  row.Protection.OwnerOperatorId == actor &&
                  row.Protection.OrderId == orderId))
            ? "simulation_ground_protection_active" : null;
    }

    private string? GroundMovementRefusal(Train train)
    {
        // No job, actor or order is passed here, and an equipment refusal takes precedence over
        // the acceptance check.
        string? refusal = GroundEquipmentRefusal(train.Equipment.Select(car => car.RollingStockId));
        if (refusal is null && groundAcceptanceTrains.Contains(train.Id))
            refusal = "simulation_ground_acceptance_required";
        return refusal;
    }

    internal string? PrepareConductorGround(Guid sessionId, Guid actor,
        Guid trainId, Guid conductorJobId, SimulationConductorFreightOrder order,
        SimulationConductorFreightExecution execution,
        out ImmutableArray<SimulationConductorEquipment> equipment,
        Guid? groundJobId = null)
    {
        lock (gate)
        {
            equipment = ImmutableArray<SimulationConductorEquipment>.Empty;
            if (!trains.TryGetValue(trainId, out Train? targetTrain)) return "simulation_train_unknown";
            ImmutableArray<SimulationConductorEquipment> targetedEquipment =
                targetTrain.Equipment;
            // For a pickup, the supply cut's cars are appended once each with DeclaredPosition
            // cleared, so the prepared list already includes them.
            if (order.Action == "pickup-cars" &&
                trains.TryGetValue(order.CutId, out Train? supply) && Engineless(supply))
            {
                HashSet<Guid> existing = targetedEquipment
                    .Select(car => car.RollingStockId).ToHashSet();
                targetedEquipment = targetedEquipment.AddRange(supply.Equipment
                    .Where(car => !existing.Contains(car.RollingStockId))
                    .Select(car => car with { DeclaredPosition = null }));
            }
            if (targetedEquipment.Length > 1024)
                return "simulation_operations_capacity";
            // The callback's sentinel is treated as success; any other result, including null, is
            // returned as a refusal, and equipment is only filled in after success.
            string? refusal = ChangeConductorFreight(sessionId, actor, trainId, conductorJobId,
                order, execution, (_, _, _) => "simulation_ground_prepared",
                groundJobId);
            if (refusal != "simulation_ground_prepared")
                return refusal ?? "simulation_ground_preparation_required";
            equipment = targetedEquipment;
            return null;
        }
    }

    internal string? PreflightHostler(Guid trainId, SimulationHostlerPlan plan)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out Train? train)) return "simulation_train_unknown";
            // A step above 1 is treated as moving.
            if (train.RequestedStep > 1 || train.EffectiveStep > 1) return "train_must_be_stopped";
            if (hostlerOwners.ContainsKey(trainId) || train.Schedule is not null)
                return "simulation_hostler_train_owned";
            return HostlerPlanRefusal(train, plan);
        }
    }

    private string? HostlerPlanRefusal(Train train, SimulationHostlerPlan plan)
    {
        // Every piece of equipment must be a locomotive, and there must be at least one and no
        // more than MaximumDirectPathEdges.
        if (!SimulationHostlerProtocol.ValidPlan(plan) || train.Equipment.IsDefaultOrEmpty ||
            train.Equipment.Length > MaximumDirectPathEdges || train.Equipment.Any(car => !car.IsLocomotive))
            return "simulation_hostler_power_required";
        if (train.Footprint.Count == 0 || train.LengthMm <= 0)
            return "simulation_placement_required";
        // Both the service and ready windows must lie within their edges and be at least as long
        // as the train, with Epsilon tolerance.
        if (plan.TerminalEdgeIds.Any(id => !edges.TryGetValue(id, out RuntimeGraphEdge? edge) ||
                edge.LengthMm <= 0) ||
            plan.ServiceToMm > edges[plan.ServiceEdgeId].LengthMm ||
            plan.ReadyToMm > edges[plan.ReadyEdgeId].LengthMm ||
            plan.ServiceToMm - plan.ServiceFromMm + Epsilon < train.LengthMm ||
            plan.ReadyToMm - plan.ReadyFromMm + Epsilon < train.LengthMm)
            return "simulation_hostler_track_fit_required";
        // Every span of the train must already be on a terminal edge, which also places the
        // starting edge of the search below inside the terminal set.
        if (train.Footprint.Any(span => !plan.TerminalEdgeIds.Contains(span.EdgeId)))
            return "simulation_hostler_terminal_required";
        HashSet<Guid> terminals = plan.TerminalEdgeIds.ToHashSet();
        HashSet<Guid> seen = [];
        Queue<Guid> queue = new();
        queue.Enqueue(train.Footprint[0].EdgeId);
        // Breadth-first search over terminal edges that share a node; the plan is refused unless
        // every distinct terminal edge is reached.
        while (queue.TryDequeue(out Guid current))
        {
            if (!seen.Add(current)) continue;
            foreach (RuntimeGraphEdge next in adjacency[edges[current].SourceNodeId]
                .Concat(adjacency[edges[current].TargetNodeId]))
                if (terminals.Contains(next.Id) && !seen.Contains(next.Id))
                    queue.Enqueue(next.Id);
        }
        if (seen.Count != terminals.Count) return "simulation_hostler_terminal_disconnected";
        return null;
    }

    internal void ApplyHostlerOwnership(OrganizationHostlerJobState state,
        bool assigned = false, bool paused = false)
    {
        lock (gate)
        {
            // A hand-off only releases ownership held by the same hostler job, and then clears
            // only hostler hold reasons.
            if (state.Stage == "handed-off")
            {
                if (!hostlerOwners.TryGetValue(state.TrainId, out HostlerEnvelope? owner) ||
                    owner.State.HostlerJobId != state.HostlerJobId) return;
                hostlerOwners.Remove(state.TrainId);
                if (trains.TryGetValue(state.TrainId, out Train? released) &&
                    released.HoldReason?.StartsWith("simulation_hostler_", StringComparison.Ordinal) ==
                    true)
                    released.HoldReason = null;
                return;
            }
            // Any mismatch between the saved job and the live train throws. Servicing and ready
            // stages also require the train to stand in their planned windows.
            if (!trains.TryGetValue(state.TrainId, out Train? train) ||
                !state.Equipment.SequenceEqual(train.Equipment) ||
                HostlerPlanRefusal(train, state.Plan) is not null ||
                train.Schedule is not null ||
                (hostlerOwners.TryGetValue(state.TrainId, out HostlerEnvelope? existing) &&
                 existing.State.HostlerJobId != state.HostlerJobId) ||
                (state.Stage == "servicing" &&
                 !HostlerAt(train, state.Plan.ServiceEdgeId, state.Plan.ServiceFromMm,
                     state.Plan.ServiceToMm)) ||
                (state.Stage == "ready" &&
                 !HostlerAt(train, state.Plan.ReadyEdgeId, state.Plan.ReadyFromMm,
                     state.Plan.ReadyToMm)))
                throw Invalid("simulation_hostler_source_changed");
            double scale = definition.Roster.Inventory
                .FirstOrDefault(car => car.Id == train.LocomotiveId)?.ScaleRatio ?? 0;
            if (scale <= 0) throw Invalid("simulation_speed_profile_unresolved");
            // 447.04 converts mph to mm/s, and dividing by the scale ratio gives model speed.
            // Example: 10 mph at ratio 87 gives about 51.4. The envelope is active only when
            // assigned and not paused.
            hostlerOwners[state.TrainId] = new HostlerEnvelope(state, assigned && !paused,
                state.Plan.TerminalEdgeIds.ToHashSet(), state.Plan.MaximumSpeedMph * 447.04 / scale);
            // A train refused by the new envelope is stopped and held; otherwise any earlier
            // hostler hold is lifted.
            string? refusal = HostlerMovementRefusal(train);
            if (refusal is not null)
            {
                train.RequestedStep = train.EffectiveStep = 0;
                train.HoldReason = refusal;
                return;
            }
            if (train.HoldReason?.StartsWith("simulation_hostler_", StringComparison.Ordinal) == true)
                train.HoldReason = null;
        }
    }
}
