/*
 * Validates and applies one freight move on a placed train: either setting out its tail cars as a
 * standing engineless cut, or picking up cars from such a cut onto its rear. Under the world lock,
 * the request, revisions, history capacity and equipment refusals are checked, and the train body
 * is rebuilt on the track geometry from the reported position. Each action branch produces a
 * proposed composition state, formation, ledger move, engineless-train list, body, footprint and
 * consist definitions, plus a replace closure that writes the world changes. The shared tail
 * checks limits and conflicts, encodes and validates the payload, and only then, unless
 * previewing, runs replace and updates freight state, protection, revision and the save flag.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Every refusal is raised through Invalid with a reason code, and this method writes no world
    /// field before replace runs near its end, so a refusal up to that point leaves the world as it
    /// was.
    /// </summary>
    internal void ChangeFreight(
        Guid sessionId,
        Guid trainId,
        string action,
        SimulationFreightRequest request,
        PhysicalFreightPosition position,
        Guid operatorId,
        DateTimeOffset now,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        ImmutableArray<NativePhysicalManualRouteBlock> routeBlocks,
        Func<SimulationFreightMove, ImmutableArray<SimulationConductorEquipment>, ImmutableArray<NativeEnginelessTrain>, string?>? beforeCommit = null,
        Guid? conductorJobId = null,
        bool previewOnly = false,
        Guid? groundJobId = null,
        Guid? groundOrderId = null,
        Func<string, string?>? validateProposedPayload = null)
    {
        // Millimetre tolerance used to keep the set-out separation strictly inside the train and
        // to match the retained body's end against the reported offset.
        const double tolerance = 1e-6;
        // All checks and the commit share this lock, so trains, consists and operational data
        // cannot change between validation and the writes at the end.
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(position);
            ArgumentNullException.ThrowIfNull(points);
            if (FreightEditReason() is { } editReason) throw Invalid(editReason);
            // The cut id has two roles: for a set-out it is the id the new cut will take, and for
            // a pickup it names the existing cut.
            if (sessionId == Guid.Empty || operatorId == Guid.Empty || trainId == Guid.Empty ||
                !knownTrains.ContainsKey(trainId) || !request.Confirmed || request.CutId is not { } cutId || cutId == Guid.Empty)
                throw Invalid("simulation_freight_confirmation_required");
            // The offset must be finite and lie in 0..1,000,000 mm inclusive, so NaN, infinity and
            // negative values are refused.
            if (position.EdgeId == Guid.Empty ||
                !double.IsFinite(position.OffsetMm) ||
                position.OffsetMm is < 0 or > 1_000_000)
                throw Invalid("native_physical_freight_position_invalid");
            if (!trains.TryGetValue(trainId, out var placed) || placed.Placement.OccupiedBlockIds.IsDefaultOrEmpty)
                throw Invalid("simulation_placement_required");

            var (formation, freight, _) = ReadFormationData(operationalData);
            ValidatePhysicalFreight(freight);
            // The caller must echo the freight and formation revisions it last saw, so a request
            // built on stale data fails instead of overwriting newer changes.
            if (request.ExpectedRevision != freight.Revision || request.ExpectedFormationRevision != formation.Revision)
                throw Invalid("simulation_freight_revision_changed");

            using var document = JsonDocument.Parse(operationalData);
            var priorReports = NativePhysicalFreightReportState.Read(document.RootElement, freight);
            // Checked before a report and a move are added, so the stored history holds at most
            // 256 reports and 128 moves.
            if (priorReports.Reports.Length >= 256 || freight.Moves.Length >= 128)
                throw Invalid("native_physical_freight_history_capacity");
            var captured = Capture();
            var capture = NativePhysicalOperatingEquipment.Capture(input.Definition, captured, trainId);
            if (capture.Reason is { } capturedEquipmentReason) throw Invalid(capturedEquipmentReason);
            var (_, _, oldTrains) = CurrentComposition();
            var before = PhysicalMakeup(trainId, oldTrains, captured);
            if (GroundEquipmentRefusal(
                capture.Equipment.Select(static row => row.RollingStockId), groundJobId, operatorId, groundOrderId) is { } groundReason)
                throw Invalid(groundReason);
            if (InspectionProtectionRefusal(capture.Equipment.Select(static row => row.RollingStockId)) is { } equipmentReason)
                throw Invalid(equipmentReason);
            var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, captured, trainId) ??
                throw Invalid("simulation_train_length_required");
            // Cars only, in captured order: the set-out tail count and the pickup append both act
            // on this list, never on locomotives.
            var unitOrder = capture.Equipment.Where(static row => !row.IsLocomotive).Select(static row => row.RollingStockId).ToImmutableArray();
            var geometry = Geometry();
            NativePhysicalFreightBody geometryAfter;
            try
            {
                // Lays a body of the measured length from the reported point along the edge
                // direction through the given turnout points; geometry errors become refusals
                // carrying their message.
                geometryAfter = geometry.Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, length, points);
            }
            catch (InvalidDataException exception)
            {
                throw Invalid(exception.Message);
            }
            if (geometryAfter.CrossesUnmeasured) throw Invalid("native_physical_freight_body_over_unmeasured_track");
            // The reconstructed body must touch at least one block the train's placement already
            // occupies, tying the reported position to the known placement.
            if (!geometryAfter.TouchedBlockIds.Any(placed.Placement.OccupiedBlockIds.Contains))
                throw Invalid("native_physical_freight_position_mismatch");
            var inventory = input.Definition.Roster.Inventory.ToDictionary(static row => row.Id);
            // Single throws unless exactly one consist is bound to this train.
            var power = consists.Values.Single(row => row.Binding.TrainId == trainId).Binding.Definition.PowerUnits;
            var enginelessTrains = captured.Engineless.Where(row => row.TrainId != trainId).ToImmutableArray();
            NativeCompositionState proposedState;
            SoftwareConsistDefinition[] proposedDefinitions;
            ImmutableArray<Guid> returnedCars;
            double returnedLength;
            Guid? returningCut = null;
            Action<string> replace;
            SimulationFreightMove move;
            ImmutableArray<NativeSimulationTrackSpan> proposedBody;
            ImmutableArray<NativeSimulationTrackSpan> footprint;
            if (action == "setout-cars")
            {
                // A set-out needs no pickup ids, a tail count in 1..unitOrder.Length, and a
                // separation strictly between tolerance and length minus tolerance (with length
                // 2000, 500 passes and 2000 fails). It also needs no earlier ledger move for this
                // train, an unpowered cut id, and no engine among the last count units of the
                // makeup.
                if (request.PickupCarIds is not null ||
                    request.TailCarCount is not { } count || count <= 0 || count > unitOrder.Length ||
                    request.CutLengthMm is not { } separation || !double.IsFinite(separation) ||
                    separation <= tolerance || separation >= length - tolerance ||
                    freight.Moves.Any(row => row.TrainId == trainId) || PoweredTrain(cutId) ||
                    before.Engines.TakeLast(count).Any(static engine => engine))
                    throw Invalid("simulation_freight_setout_invalid");
                if (PassengerEquipmentRefusal(unitOrder.TakeLast(count), trainId, conductorJobId, false) is { } passengerReason)
                    throw Invalid(passengerReason);
                // Units kept are all captured equipment minus the tail: with two locomotives and
                // six cars and a count of 2, six units stay with the train.
                var plan = PlanSplit(trainId, capture.Equipment.Length - count, cutId, separation, null, false, geometryAfter, conductorJobId);
                // The retained body must end exactly at the reported position, within tolerance,
                // or the plan does not describe the reported split.
                if (plan.Retained[^1].EdgeId != position.EdgeId ||
                    Math.Abs(plan.Retained[^1].ToMm - position.OffsetMm) > tolerance)
                    throw Invalid("native_physical_freight_split_invalid");
                move = SplitMove(sessionId, operatorId, plan);
                proposedState = plan.Composition;
                formation = plan.Formation;
                returnedCars = unitOrder.Take(unitOrder.Length - count).ToImmutableArray();
                // The separation is the cut's length, so a 2000 mm train setting out 500 mm keeps
                // 1500 mm.
                returnedLength = length - separation;
                proposedBody = plan.Retained;
                footprint = plan.Retained.AddRange(plan.Detached);
                // The detached cars become a standing engineless train under the cut id, left by
                // this train.
                enginelessTrains = enginelessTrains.Add(new NativeEnginelessTrain(
                    cutId, trainId, plan.LeavingVehicles, plan.LeavingLengthMm,
                    plan.LeavingCurrent, plan.LeavingBlocks, plan.LeavingBody, false));
                proposedDefinitions = plan.Registered(consists);
                replace = encoded => CommitSplit(plan, encoded, now);
            }
            else if (action == "pickup-cars")
            {
                // Pickup names the cut by its id (the train id the set-out gave it), and the cut must
                // have a recorded footprint.
                if (request.TailCarCount is not null ||
                    enginelessTrains.FirstOrDefault(row => row.TrainId == cutId) is not { Footprint.IsDefaultOrEmpty: false } cut)
                    throw Invalid("simulation_freight_cut_unknown");
                // A cut sharing cars with this train means the makeup is inconsistent, so the
                // pickup is refused.
                if (cut.CarIds.Any(unitOrder.Contains))
                    throw Invalid("simulation_freight_makeup_required");
                if (GroundEquipmentRefusal(cut.CarIds, groundJobId, operatorId, groundOrderId) is { } cutGroundReason)
                    throw Invalid(cutGroundReason);
                if (InspectionProtectionRefusal(cut.CarIds) is { } cutEquipmentReason)
                    throw Invalid(cutEquipmentReason);
                NativePhysicalFreightPickup pickup;
                try
                {
                    // Attaches the cut, or the subset chosen by the pickup ids and length, behind
                    // the current body, giving the picked cars, the combined body, the contact
                    // face and any residual that stays behind.
                    pickup = geometry.AttachToRear(geometryAfter.Spans, cut, request.PickupCarIds, request.CutLengthMm);
                }
                catch (InvalidDataException exception)
                {
                    throw Invalid(exception.Message);
                }
                if (IndustryPickupRefusal(pickup.PickedCarIds) is { } industryStateReason)
                    throw Invalid(industryStateReason);
                if (PassengerEquipmentRefusal(pickup.PickedCarIds, trainId, conductorJobId, true) is { } pickedPassengerReason)
                    throw Invalid(pickedPassengerReason);
                returnedCars = unitOrder.AddRange(pickup.PickedCarIds);
                returnedLength = pickup.TrainLengthMm;
                // The formation may hold at most 512 members, counting locomotives and cars
                // together.
                if (power.Length + returnedCars.Length > 512)
                    throw Invalid("simulation_formation_member_limit");
                // Refuses a car that would be both kept and picked, or one already held by another
                // engineless train.
                if (returnedCars.Any(proposed => (unitOrder.Contains(proposed) && pickup.PickedCarIds.Contains(proposed)) || enginelessTrains.Any(row =>
                    row.TrainId != cutId && row.CarIds.Contains(proposed))))
                    throw Invalid("simulation_formation_source_changed");
                // The reference scale comes from the first locomotive, or the first car when there
                // is no power; every unit must match it within 1e-9.
                var ratio = inventory[power.Length == 0 ? returnedCars[0] : power[0].LocoId].ScaleRatio;
                if (!double.IsFinite(ratio) || ratio <= 0 ||
                    power.Any(unit => Math.Abs(inventory[unit.LocoId].ScaleRatio - ratio) > 1e-9) ||
                    returnedCars.Any(id => Math.Abs(inventory[id].ScaleRatio - ratio) > 1e-9))
                    throw Invalid("simulation_formation_scale_mismatch");
                var (currentState, currentTrains, _) = CurrentComposition();
                NativeEnginelessTrain? residual = pickup.Residual;
                // With no residual, the cut joins this train; otherwise the cut keeps standing on
                // the residual footprint.
                proposedState = residual is null
                    ? NativeCompositionFold.Join(currentTrains, currentState, trainId, cutId, before.Locomotives, null, before.LeadControllingLocomotive)
                    : NativeCompositionFold.Standing(currentTrains, currentState, cutId, trainId, residual.Footprint);
                // The formation drops both old entries, adds the train's new car list and any
                // residual cut, and sorts by train id; the checked increment throws on overflow.
                var forms = formation.Trains.Where(row => row.TrainId != trainId && row.TrainId != cutId)
                    .Append(new(trainId, returnedCars, returnedLength));
                if (residual is not null) forms = forms.Append(new(cutId, residual.CarIds, residual.LengthMm));
                formation = formation with
                {
                    Revision = checked(formation.Revision + 1),
                    Trains = [.. forms.OrderBy(static row => row.TrainId)]
                };
                NativeSimulationFormationState.Validate(formation, scope.LayoutId);
                // Moves are numbered from 1 by ledger length and record where the cut met the
                // train; the remainder's flag is true when its last span runs toward higher
                // offsets.
                move = new(freight.Moves.Length + 1, sessionId, lastTick, operatorId, action, trainId, cutId, pickup.PickedCarIds, pickup.PickedLengthMm, pickup.ContactFace.EdgeId, pickup.ContactFace.ToMm)
                {
                    Remainder = residual is null ? null : new(
                        residual.CarIds, residual.LengthMm,
                        residual.Footprint[^1].EdgeId,
                        residual.Footprint[^1].ToMm,
                        residual.Footprint[^1].ToMm > residual.Footprint[^1].FromMm)
                };
                proposedBody = pickup.CombinedBody;
                footprint = residual is null ? proposedBody : proposedBody.AddRange(residual.Footprint);
                // A residual keeps only those of the cut's former blocks that its footprint still
                // touches; if none remain, it does not sit where the cut was, and the pickup is
                // refused.
                var residualBlocks = residual is null ? [] : geometry.Occupancy(residual.Footprint).TouchedBlockIds
                    .Where(cut.BlockIds.Contains).Order().ToImmutableArray();
                if (residual is not null && residualBlocks.IsEmpty) throw Invalid("native_physical_freight_position_mismatch");
                // The residual keeps its current block when that block is still among its blocks;
                // otherwise FrontBlock chooses one from the residual footprint.
                var residualCurrent = residual is null ? Guid.Empty
                    : residualBlocks.Contains(cut.CurrentBlockId) ? cut.CurrentBlockId : FrontBlock(residual.Footprint, residualBlocks);
                // The picked cut's entry is replaced by its residual, if there is one.
                enginelessTrains = [.. enginelessTrains.Where(row => row.TrainId != cutId)];
                if (residual is not null)
                    enginelessTrains = enginelessTrains.Add(cut with
                    {
                        LeftBy = trainId,
                        CarIds = residual.CarIds,
                        LengthMm = residual.LengthMm,
                        CurrentBlockId = residualCurrent,
                        BlockIds = residualBlocks,
                        Footprint = residual.Footprint
                    });
                // The train takes every block it held plus those of the cut's blocks that its new
                // body touches.
                var trainBlocks = placed.Placement.OccupiedBlockIds.Union(cut.BlockIds.Where(geometryAfter.TouchedBlockIds.Contains))
                    .Order().ToImmutableArray();
                var existingDefinitions = AdoptedDefinitions();
                var existingSurvivor = consists.Values.Single(row => row.Binding.TrainId == trainId).Binding.Definition;
                var cutDefinition = consists.Values.Single(row => row.Binding.TrainId == cutId).Binding.Definition;
                // A partial pickup keeps the survivor definition unchanged; a full pickup
                // recomposes it from the applied state while keeping the old virtual address.
                var survivor = residual is not null
                    ? existingSurvivor
                    : ComposedDefinitions(NativeCompositionFold.Apply(currentTrains, proposedState), existingDefinitions)
                        .Single(row => row.TrainId == trainId) with { VirtualAddress = existingSurvivor.VirtualAddress };
                // The cut's definition is dropped from the proposed set only when the whole cut is
                // absorbed.
                var definitions = consists.Values.Select(static row => row.Binding.Definition)
                    .Where(row => row.TrainId != trainId && (residual is not null || row.TrainId != cutDefinition.TrainId))
                    .ToList();
                definitions = [.. definitions, survivor];
                proposedDefinitions = [.. definitions];
                returningCut = cutId;
                // When the cut has no placed entry, only this train's placement is updated.
                var cutPlaced = trains.GetValueOrDefault(cutId);
                replace = encoded =>
                {
                    if (residual is not null)
                    {
                        // Part of the cut stays: both trains are written with the same timestamp
                        // in one SetTrains call, the cut keeping the residual blocks.
                        var stays = trains.SetItem(trainId, placed with
                        {
                            Placement = placed.Placement with { OccupiedBlockIds = trainBlocks },
                            LastUpdatedUtc = now
                        });
                        SetTrains(cutPlaced is null ? stays : stays.SetItem(cutId, cutPlaced with
                        {
                            Placement = cutPlaced.Placement with { CurrentBlockId = residualCurrent, OccupiedBlockIds = residualBlocks },
                            LastUpdatedUtc = now
                        }));
                    }
                    else
                    {
                        // The whole cut is absorbed: its registration goes before the survivor
                        // registers (and comes back if the survivor is refused), and no trace of
                        // the cut id remains.
                        registry.Unregister(cutDefinition.ConsistId);
                        var registration = registry.Register(survivor);
                        // At this point only the registry has changed: the cut is registered again
                        // and the refusal propagates before consists or trains are touched.
                        if (!registration.Success)
                        {
                            registry.Register(cutDefinition);
                            throw Invalid(registration.Reason ?? "native_physical_composition_address_changed");
                        }
                        consists = consists.Remove(cutDefinition.ConsistId).SetItem(survivor.ConsistId,
                            new NativeWorldConsist(registration.Binding, false, ImmutableArray<string>.Empty));
                        // Removing the cut from known trains, placements and facing evidence
                        // leaves nothing keyed by its id.
                        knownTrains = knownTrains.Remove(cutId);
                        SetTrains(trains.Remove(cutId).SetItem(trainId, new NativeWorldTrain(
                            placed.Placement with { OccupiedBlockIds = trainBlocks }, survivor.ConsistId,
                            registration.Binding.RegistrationId, now)));
                        facingEvidence = facingEvidence.Remove(cutId);
                    }
                    // Runs in both cases, since the cut's world proof no longer matches either a
                    // residual or a removed cut.
                    RetireTrainWorldProof(cutId);
                    // On this path the closure stores the encoded payload itself; on the set-out
                    // path CommitSplit receives it.
                    operationalData = encoded;
                };
            }
            else throw Invalid("simulation_freight_action_invalid");

            // Both branches assign move before reaching here; any other action has already thrown.
            var proposedFreight = WithLedgerMove(freight, move!);
            // The body may have at most 256 spans, and the body plus every engineless footprint
            // must stay within MaximumBootstrapConsists.
            if (proposedBody.Length > 256 || proposedBody.Length + enginelessTrains.Sum(static row => row.Footprint.Length) > MaximumBootstrapConsists)
                throw Invalid("simulation_world_footprint_limit");
            NativePhysicalFreightBody proposedGeometry;
            try
            {
                // Rebuilds the body at the new length from the same point and turnouts; it must
                // equal the planned body, or the planner and the current points disagree.
                proposedGeometry = geometry.Reconstruct(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, returnedLength, points);
            }
            catch (InvalidDataException exception)
            {
                throw Invalid(exception.Message);
            }
            if (!SameCanonicalBody(proposedGeometry.Spans, proposedBody))
                throw Invalid("native_physical_freight_point_misaligned");
            // Conflicts are checked against every block the whole footprint touches, including the
            // detached cut or residual, not just the train body.
            var footprintBlocks = geometry.Occupancy(footprint).TouchedBlockIds.ToHashSet();
            RefuseConflicts(trainId, placed, proposedBody, enginelessTrains, returningCut, footprintBlocks, routeBlocks);
            if (beforeCommit is not null)
            {
                // Locomotives are numbered by their Position, then cars continue from
                // power.Length: with two locomotives, the first car is 2.
                var operatingUnits = power.OrderBy(static unit => unit.Position)
                    .Select(unit => FormationEquipment(inventory[unit.LocoId], unit.Position))
                    .Concat(returnedCars.Select((id, offset) => FormationEquipment(inventory[id], power.Length + offset)))
                    .ToImmutableArray();
                // The callback sees the new ledger move, the resulting equipment and the
                // engineless list, and can veto the change with a reason.
                if (beforeCommit(proposedFreight.Moves[^1], operatingUnits, enginelessTrains) is { } settlementReason)
                    throw Invalid(settlementReason);
            }
            var report = new NativePhysicalFreightReport(
                Guid.NewGuid(), trainId, proposedFreight.Revision, formation.Revision, operatorId,
                now, action, cutId, position,
                move!.CarIds, move.LengthMm);
            NativePhysicalFreightReportState reportState = priorReports with
            {
                Reports = priorReports.Reports.Add(report)
            };
            // The encoded payload is checked against the proposed definitions and then the
            // optional caller validator, both before anything is committed.
            var encoded = EncodeChange(proposedState, formation, proposedFreight, reportState);
            ValidatePhysicalFormationData(encoded, proposedDefinitions);
            if (validateProposedPayload?.Invoke(encoded) is { } proposedPayloadReason)
                throw Invalid(proposedPayloadReason);
            // A preview stops here, after every check has passed but before any world state
            // changes.
            if (previewOnly) return;
            // The action's writes go first; the train's proof, freight state, protection, revision
            // and save flag follow so they reflect the committed move.
            replace(encoded);
            RetireTrainWorldProof(trainId);
            freightState = proposedFreight;
            freightProtection = occupancy.SetFreightProtection(ProtectionFrom());
            revision++;
            requiresSave = true;
        }
    }
}
