/*
 * Lets a stopped simulated train have its cars replaced, restores saved formations when loading,
 * and reports the freight cuts a train could pick up. Every public entry point takes `gate` before
 * it reads or changes the shared `trains`, `formationState`, `freightState` and
 * `totalFootprintEdges`. `ChangeFormation` runs `FormationRefusal`, then its own request checks,
 * then `FormationEquipment` to build the new member list. It then validates the next formation
 * revision and re-lays the footprint from the nose, and it writes train state only after every
 * check has passed. `RestoreFormation` applies the same equipment rules to saved rows but throws
 * instead of returning a refusal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Returns null on success, or the first refusal code found. All refusals are returned before
    /// the commit steps at the end, so a refused request leaves the train, the footprint count and
    /// `formationState` unchanged.
    /// </summary>
    internal string? ChangeFormation(Guid trainId, SimulationFormationRequest request)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)) return "simulation_train_unknown";
            var refusal = FormationRefusal(train);
            if (refusal is not null) return refusal;
            // The client must send the revision it last saw. Each success adds one to the
            // revision, so a second request built on the old revision is refused here.
            if (request.ExpectedRevision != formationState.Revision) return "simulation_formation_revision_changed";
            // The length is in millimetres and must be finite and in the range (0, 1,000,000].
            // NaN, 0 or 1,000,001 are all refused.
            if (request.LengthMm is not { } length || !double.IsFinite(length) || length <= 0
                || length > 1000000) return "simulation_train_length_required";
            // `IsDefault` is tested first because reading `Length` on a default `ImmutableArray`
            // throws. Duplicates are caught by count: [a, b, a] has 2 distinct ids against a
            // length of 3.
            if (request.CarIds.IsDefault || request.CarIds.Length > MaximumDirectPathEdges
                || request.CarIds.Any(id => id == Guid.Empty) || request.CarIds.Distinct().Count() != request.CarIds.Length)
                return "simulation_formation_cars_invalid";
            if (train.Equipment.Select(car => car.RollingStockId).Concat(request.CarIds).Any(passengerReservations.ContainsKey))
                return "simulation_passenger_equipment_reserved";
            var inspectionRefusal = InspectionFormationRefusal(train, request.CarIds);
            if (inspectionRefusal is not null) return inspectionRefusal;
            var roster = definition.Roster.Inventory.ToDictionary(item => item.Id);
            var equipmentRefusal = FormationEquipment(train, request.CarIds, roster, out var equipment);
            if (equipmentRefusal is not null) return equipmentRefusal;
            var requested = request.CarIds.ToHashSet();
            // This check must come before the general assignment check below. Cars held by an
            // engineless train would also match that check, so this order gives them the more
            // specific detached code.
            if (trains.Values.Any(other => other.Id != trainId && Engineless(other)
                && other.Equipment.Any(item => requested.Contains(item.RollingStockId))))
                return "simulation_freight_car_detached";
            if (trains.Values.Any(other => other.Id != trainId
                && other.Equipment.Any(item => requested.Contains(item.RollingStockId))))
                return "simulation_formation_car_assigned";
            // Replaces only this train's row and keeps the rows sorted by train id. The result is
            // committed only after the checks that follow.
            var next = formationState with
            {
                Revision = formationState.Revision + 1,
                Trains = [.. formationState.Trains.Where(row => row.TrainId != trainId)
                    .Append(new NativeSimulationTrainFormation(trainId, request.CarIds, length))
                    .OrderBy(row => row.TrainId)],
            };
            // A validation failure becomes a refusal carrying the exception message, not a thrown
            // error.
            try { NativeSimulationFormationState.Validate(next, definition.LayoutId); }
            catch (InvalidDataException error) { return error.Message; }

            // When the train has no footprint, `footprint` stays null. Only the equipment, the
            // length and the formation state are then updated.
            List<NativeSimulationTrackSpan>? footprint = null;
            var blockId = train.CurrentBlockId;
            if (train.Footprint.Count > 0)
            {
                // The last span is the nose. The new footprint is built from the nose's end point,
                // in the direction given by `ToMm > FromMm`, with the new length.
                var nose = train.Footprint[^1];
                footprint = BuildFootprint(edges[nose.EdgeId], nose.ToMm,
                    nose.ToMm > nose.FromMm, length, out var footprintRefusal);
                if (footprintRefusal is not null) return footprintRefusal;
                // The world-wide edge count must stay within 4096. For example, a total of 4000
                // with an old footprint of 10 and a new one of 120 gives 4110, which is refused.
                if (totalFootprintEdges - train.Footprint.Count + footprint.Count > 4096)
                    return "simulation_world_footprint_limit";
                // Both footprints are cut to the shorter of the old and new lengths by `TrimRear`.
                // They must then match span for span, within `Epsilon`, or the request is refused.
                var trimTo = Math.Min(train.LengthMm, length);
                var before = train.Footprint.ToList();
                var after = footprint.ToList();
                TrimRear(before, trimTo);
                TrimRear(after, trimTo);
                if (before.Count != after.Count || before.Where((span, index) =>
                    span.EdgeId != after[index].EdgeId
                    || System.Math.Abs(span.FromMm - after[index].FromMm) > Epsilon
                    || System.Math.Abs(span.ToMm - after[index].ToMm) > Epsilon).Any())
                    return "simulation_formation_footprint_changed";
                // `Guid.Empty` means no current block could be found for the new footprint.
                blockId = FindCurrentBlock(footprint, train.CurrentBlockId);
                if (blockId == Guid.Empty) return "simulation_block_location_required";
                if (Blocked(trainId, footprint, blockId, out var blocked)) return blocked;
            }
            if (footprint is not null)
            {
                // The global edge count is adjusted by the difference, so it keeps matching the
                // sum of all footprints.
                totalFootprintEdges += footprint.Count - train.Footprint.Count;
                train.Footprint = footprint;
                train.CurrentBlockId = blockId;
            }
            train.Equipment = equipment;
            train.LengthMm = length;
            formationState = next;
            return null;
        }
    }
    /// <summary>
    /// Checks run in a fixed order and the first refusal wins. The optional ids are only passed to
    /// the ground-equipment check, and `ownSchedule` lets a caller that owns the schedule skip the
    /// final ownership test.
    /// </summary>
    private string? FormationRefusal(Train train, Guid? groundJobId = null, Guid? actor = null,
        Guid? orderId = null, bool ownSchedule = false)
    {
        var groundRefusal = GroundEquipmentRefusal(train.Equipment.Select(car => car.RollingStockId),
            groundJobId, actor, orderId);
        if (groundRefusal is not null) return groundRefusal;
        var protectionRefusal = InspectionProtectionRefusal(train.Equipment.Select(car => car.RollingStockId));
        if (protectionRefusal is not null) return protectionRefusal;
        if (PassengerMovementRefusal(train) is { } passengerRefusal) return passengerRefusal;
        if (MechanicMovementRefusal(train) is { } mechanicRefusal) return mechanicRefusal;
        if (HostlerOwnershipRefusal(train.Id) is { } hostlerRefusal) return hostlerRefusal;
        if (committingDispatchPoint) return "simulation_dispatch_changing";
        if (dispatchMovement?.HoldReason is { } dispatchHold) return dispatchHold;
        // A step above 1, whether effective or requested, counts as moving.
        if (train.EffectiveStep > 1 || train.RequestedStep > 1) return "train_must_be_stopped";
        return train.Schedule is not null && !ownSchedule ? "simulation_formation_train_owned" : null;
    }
    /// <summary>
    /// With no saved state, this starts from revision 1 with no rows. Every row is resolved and
    /// checked before any train is changed, so a throw leaves all trains as they were.
    /// </summary>
    private NativeSimulationFormationState RestoreFormation(NativeSimulationFormationState? saved)
    {
        var state = saved ?? new NativeSimulationFormationState(1, definition.LayoutId, 1,
            ImmutableArray<NativeSimulationTrainFormation>.Empty);
        NativeSimulationFormationState.Validate(state, definition.LayoutId);
        var roster = definition.Roster.Inventory.ToDictionary(item => item.Id);
        var replacements = new Dictionary<Guid, ImmutableArray<SimulationConductorEquipment>>();
        foreach (var row in state.Trains)
        {
            if (!trains.TryGetValue(row.TrainId, out var train)) throw Invalid("simulation_formation_train_unresolved");
            var refusal = FormationEquipment(train, row.CarIds, roster, out var equipment);
            if (refusal is not null) throw Invalid(refusal);
            replacements.Add(row.TrainId, equipment);
        }
        // Each train contributes its replacement equipment if it has a row, or else its current
        // equipment. A car moved between trains by the saved state is therefore not counted
        // against its old train.
        var assigned = trains.Values.SelectMany(train => replacements.GetValueOrDefault(train.Id, train.Equipment)
            .Select(item => (Car: item.RollingStockId, Train: train.Id))).ToLookup(row => row.Car, row => row.Train);
        // Each car named in a saved row must end up on exactly one train.
        foreach (var car in state.Trains.SelectMany(row => row.CarIds))
            if (assigned[car].Distinct().Count() != 1) throw Invalid("simulation_formation_car_assigned");
        foreach (var row in state.Trains)
        {
            trains[row.TrainId].Equipment = replacements[row.TrainId];
            trains[row.TrainId].LengthMm = row.LengthMm;
        }
        return state;
    }
    /// <summary>
    /// Keeps the train's current locomotives and replaces everything else with `carIds`. On any
    /// refusal, `members` is left empty.
    /// </summary>
    private string? FormationEquipment(Train train, ImmutableArray<Guid> carIds,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory, out ImmutableArray<SimulationConductorEquipment> members)
    {
        members = [];
        var locomotives = train.Equipment.Where(item => item.IsLocomotive).ToArray();
        if (locomotives.Length + carIds.Length > MaximumDirectPathEdges) return "simulation_formation_member_limit";
        // Locomotive ids must be unique and still listed as locomotives in the roster. Each car
        // must exist in the roster and must not be a locomotive.
        if (locomotives.Select(item => item.RollingStockId).Distinct().Count() != locomotives.Length
            || locomotives.Any(item => !inventory.TryGetValue(item.RollingStockId, out var value) || !value.IsLocomotive)
            || carIds.Any(id => !inventory.TryGetValue(id, out var value) || value.IsLocomotive))
            return "simulation_formation_source_changed";
        if (locomotives.Length + carIds.Length == 0) return "native_train_vehicle_required";
        // The scale comes from the first locomotive, or from the first car when the train has no
        // locomotive. Only the cars are compared against it.
        var scale = inventory[locomotives.Length > 0 ? locomotives[0].RollingStockId : carIds[0]].ScaleRatio;
        if (carIds.Any(id => inventory[id].ScaleRatio != scale)) return "simulation_formation_scale_mismatch";
        ImmutableArray<NativeCompositionVehicle> sequence;
        try
        {
            // When the composition fold has an entry for this train, its units are used. Otherwise
            // each locomotive becomes one unit. The units' locomotive ids must match the
            // locomotive order exactly.
            var units = NativeCompositionFold.Apply(compositionStarting, compositionState).Trains.TryGetValue(train.Id, out var fold)
                ? fold.Units : [.. locomotives.Select(item => new NativeCompositionUnit(item.RollingStockId, true))];
            if (!units.Select(unit => unit.LocomotiveId).SequenceEqual(locomotives.Select(item => item.RollingStockId)))
                return "simulation_formation_source_changed";
            sequence = new NativeCompositionMakeup(units, carIds).Sequence;
        }
        catch (InvalidDataException error) { return error.Message; }
        var locomotiveById = locomotives.ToDictionary(item => item.RollingStockId);
        // Each member's position is its index in the makeup sequence. Locomotives keep their
        // existing record with only the position updated, while cars are built fresh from the
        // roster.
        members = [.. sequence.Select((item, position) =>
            item.Unit is { } unit ? locomotiveById[unit.LocomotiveId] with { DeclaredPosition = position }
            : Equipment(inventory[item.CarId!.Value], position))];
        return null;
    }
    private static SimulationConductorEquipment Equipment(RuntimeRollingStock item, int? position) =>
        new(item.Id, item.Name, item.RoadName, item.RoadNumber, item.RollingStockType, item.IsLocomotive, position);

    internal NativeSimulationFreightState CaptureFreightState()
    {
        lock (gate) return freightState;
    }
    /// <summary>
    /// Returns null for an unknown train. A supplied `outerRefusal` takes the place of
    /// `FreightRefusal` for the whole snapshot.
    /// </summary>
    internal SimulationFreightSnapshot? CaptureFreight(Guid sessionId, Guid trainId, long savedRevision, string? outerRefusal = null)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train)) return null;
            var refusal = outerRefusal ?? FreightRefusal(train);
            var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
            // Standing engineless cuts are listed by id with members in declared order; members
            // without a position sort last.
            // Each cut reports where its head end stands, the blocks it occupies, and whether this
            // train could pick it up now: it must stand at the train's rear and the pickup move
            // must be clear.
            var cuts = StandingEngineless(trainId).OrderBy(item => item.Id).Select(other =>
            {
                // The last footprint span gives the edge, the offset and the direction reported
                // for the cut's head end.
                var standing = Standing(other);
                var contact = other.Footprint[^1];
                // A cut that is not in contact at the rear is refused without running the
                // eligibility check. The coupling car ids come from the contact check.
                var pickupRefusal = !FreightContact(train, standing, out _, out var couplingCars, out _, out _)
                    ? "simulation_freight_rear_not_adjacent"
                    : PickupEligibility(train, standing);
                return new SimulationFreightCut(other.Id,
                    other.Equipment.OrderBy(item => item.DeclaredPosition ?? int.MaxValue)
                        .Select(item => Equipment(inventory[item.RollingStockId], item.DeclaredPosition)).ToImmutableArray(),
                    other.LengthMm, contact.EdgeId, contact.ToMm, contact.ToMm > contact.FromMm,
                    [.. Occupied(other).Order()], pickupRefusal is null, pickupRefusal)
                {
                    CouplingCarIds = couplingCars,
                };
            }).ToImmutableArray();
            // The snapshot carries three separate revisions: the live freight revision, the
            // caller's saved revision, and the formation revision.
            return new SimulationFreightSnapshot(sessionId, trainId, freightState.Revision, savedRevision,
                formationState.Revision, train.LengthMm, train.Equipment, cuts, freightState.Moves, refusal is null, refusal);
        }
    }
    /// <summary>
    /// Forwards to the shared core with its three trailing options set to null.
    /// </summary>
    internal string? ChangeFreight(Guid sessionId, Guid operatorId, string action, Guid trainId,
        SimulationFreightRequest request) => ChangeFreightCore(sessionId, operatorId, action, trainId, request, null, null, null);

}
