/*
 * Edits one train's formation inside the world's JSON operational data, and builds freight
 * snapshots from that same data. ChangeFormation holds the gate lock and runs a long chain of
 * refusals before it changes anything. It then writes the new formation and an appended report
 * into the JSON, reads the result back through the load path, and only then commits.
 * ReadFormationData and FormationOwners serve both paths: the first parses and checks the
 * formation and freight sections, and the second derives one owning train per car. CaptureFreight
 * reads the same state, falls back to empty formation and freight when that state is unreadable,
 * and reports for each nearby cut whether pickup is allowed and why not.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Every refusal throws before any field is assigned, so a failed call leaves operationalData,
    /// revision and requiresSave exactly as they were.
    /// </summary>
    internal void ChangeFormation(Guid trainId, SimulationFormationRequest request, Guid operatorId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            UsageJson.RequireUtc(now);
            // Lifecycle refusals come before request checks, so a retired world reports that state
            // even when the request is also malformed.
            var reason = FormationEditReason();
            if (reason is not null) throw Invalid(reason);
            // Search must already be trimmed and at most 80 characters; " yard" is refused rather
            // than trimmed.
            if (request is null || operatorId == Guid.Empty || request.Page < 0 ||
                request.Search is null || request.Search != request.Search.Trim() || request.Search.Length > 80)
                throw Invalid("native_physical_formation_request_invalid");
            if (!knownTrains.ContainsKey(trainId)) throw Invalid("native_physical_train_missing");
            // Only the formation and the report history are needed here; the freight part of the
            // tuple is discarded.
            var (formation, _, report) = ReadFormationData(operationalData);
            // The caller must send the formation revision it last saw, so if another edit lands in
            // between, the revision has moved and this edit fails.
            if (request.ExpectedRevision != formation.Revision)
                throw Invalid("simulation_formation_revision_changed");
            // The length must be finite and in the range (0, 1,000,000] mm; NaN, 0 and 1,000,001
            // are all refused.
            if (!request.LengthMm.HasValue || !double.IsFinite(request.LengthMm.Value) ||
                request.LengthMm.Value <= 0 || request.LengthMm.Value > 1_000_000)
                throw Invalid("simulation_train_length_required");
            // An empty car list passes here; the check further down refuses it only when the train
            // also has no power units.
            if (request.CarIds.IsDefault || request.CarIds.Length > 512 || request.CarIds.Any(id => id == Guid.Empty) ||
                request.CarIds.Distinct().Count() != request.CarIds.Length)
                throw Invalid("simulation_formation_cars_invalid");
            // A receipt is appended on success, so at most 256 reports are ever stored; with 256
            // present the edit is refused.
            if (report.Reports.Length >= 256)
                throw Invalid("native_physical_formation_history_capacity");
            var before = Capture();
            var conductor = NativePhysicalOperatingEquipment.Capture(input.Definition, before, trainId);
            if (conductor.Reason is not null) throw Invalid(conductor.Reason);
            // Both the stock the train currently carries and the requested cars are checked for
            // ground-equipment protection.
            var protectedStock = GroundEquipmentRefusal(
                conductor.Equipment.Select(row => row.RollingStockId).Concat(request.CarIds));
            if (protectedStock is not null) throw Invalid(protectedStock);
            var inspectionRefusal = InspectionFormationRefusal(conductor.Equipment, request.CarIds);
            if (inspectionRefusal is not null) throw Invalid(inspectionRefusal);
            var actual = consists.Values.Select(row => row.Binding.Definition).ToArray();
            // Single throws if the train has no live consist or has more than one.
            var actualTrain = actual.Single(row => row.TrainId == trainId);
            if (actualTrain.PowerUnits.Length + request.CarIds.Length > 512)
                throw Invalid("simulation_formation_member_limit");
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            // Each requested car must still exist in the roster inventory and must not be a
            // locomotive.
            if (request.CarIds.Any(id => !inventory.TryGetValue(id, out var item) || item.IsLocomotive))
                throw Invalid("simulation_formation_source_changed");
            if (actualTrain.PowerUnits.Length + request.CarIds.Length == 0)
                throw Invalid("native_train_vehicle_required");
            // The reference scale comes from the first power unit, or from the first requested car
            // when there are none; the zero-member case was refused just above, so index 0 exists.
            var ratioSource = actualTrain.PowerUnits.Length == 0
                ? request.CarIds[0]
                : actualTrain.PowerUnits[0].LocoId;
            var ratio = inventory[ratioSource].ScaleRatio;
            // Scales must match exactly, so a car at 87.1 in a train whose lead unit is 87.0 is
            // refused.
            if (!double.IsFinite(ratio) || ratio <= 0 ||
                actualTrain.PowerUnits.Any(unit => inventory[unit.LocoId].ScaleRatio != ratio) ||
                request.CarIds.Any(id => inventory[id].ScaleRatio != ratio))
                throw Invalid("simulation_formation_scale_mismatch");
            var requested = request.CarIds.ToHashSet();
            // A requested car that sits in another train's engineless cut is refused, even if the
            // formation data does not assign it.
            if (before.Engineless.Any(cut => cut.TrainId != trainId && cut.CarIds.Any(requested.Contains)))
                throw Invalid("simulation_freight_car_detached");
            var owners = FormationOwners(formation, actual);
            // Cars this train already owns may be listed again; only ownership by a different
            // train refuses.
            if (request.CarIds.Any(id => owners.TryGetValue(id, out var owner) && owner != trainId))
                throw Invalid("simulation_formation_car_assigned");
            // This train's entry is replaced and the other entries are kept, sorted by TrainId so
            // the stored order does not depend on edit order; checked throws on overflow.
            var next = formation with
            {
                Revision = checked(formation.Revision + 1),
                Trains = formation.Trains
                    .Where(row => row.TrainId != trainId)
                    .Append(new NativeSimulationTrainFormation(trainId, request.CarIds, request.LengthMm.Value))
                    .OrderBy(row => row.TrainId)
                    .ToImmutableArray()
            };
            NativeSimulationFormationState.Validate(next, scope.LayoutId);
            // Called only for its exceptions: it throws if the new formation gives one car to two
            // trains or names an unknown or locomotive id.
            FormationOwners(next, actual);
            var receipt = new NativePhysicalFormationReport(
                Guid.NewGuid(), trainId, next.Revision, operatorId, now,
                request.CarIds, request.LengthMm.Value);
            // The stored JSON is edited as a tree, so only the two formation properties are
            // replaced and every other property is carried through unchanged.
            var node = (JsonNode.Parse(operationalData) as JsonObject) ??
                throw Invalid("native_physical_formation_state_invalid");
            node["nativeFormation"] = JsonSerializer.SerializeToNode(next, AccountProtocol.Json);
            node["nativePhysicalFormationReports"] = JsonSerializer.SerializeToNode(
                report with { Reports = report.Reports.Add(receipt) }, AccountProtocol.Json);
            var updated = node.ToJsonString(AccountProtocol.Json);
            // The whole document is capped at 8,388,608 UTF-8 bytes, counted after serialization.
            if (Encoding.UTF8.GetByteCount(updated) > 8_388_608)
                throw Invalid("native_physical_formation_state_capacity");
            // The candidate document goes through the same read path as stored data, so a document
            // that would not read back is refused before commit.
            ValidatePhysicalFormationData(updated, actual);
            // Runs only after every check, including the read-back, has passed, just before the
            // new data is stored.
            RetireTrainWorldProof(trainId);
            operationalData = updated;
            revision++;
            requiresSave = true;
        }
    }

    /// <summary>
    /// Reasons are returned in a fixed order: retired, then failed restore, then pending
    /// checkpoint; null means edits are allowed.
    /// </summary>
    private string? FormationEditReason()
    {
        if (retired) return "native_physical_world_retired";
        if (restoreFailure is not null) return "native_physical_saved_state_recovery_required";
        return pending is null ? null : "native_physical_checkpoint_pending";
    }

    private (NativeSimulationFormationState Formation,
             NativeSimulationFreightState Freight,
             NativePhysicalFormationReportState Reports)
        ReadFormationData(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw Invalid("native_physical_formation_state_invalid");
        // Property names must be unique ignoring case, and any of the four session properties must
        // be spelled exactly.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sessionProperties = new[]
        {
            "nativeFormation", "nativeFreight", "nativePhysicalFormationReports", "nativePhysicalFreightReports"
        };
        foreach (var property in root.EnumerateObject())
        {
            // For example, "NativeFormation" is refused, so the case-sensitive TryGetProperty
            // calls below cannot miss a differently cased copy.
            if (!names.Add(property.Name) || sessionProperties.Any(name =>
                name.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && name != property.Name))
                throw Invalid("native_physical_formation_state_invalid");
        }
        // A document without the section gets a default formation with revision 1 and no trains.
        var formation = root.TryGetProperty("nativeFormation", out var value)
            ? NativeSimulationFormationState.Read(value.GetRawText(), scope.LayoutId)
            : new NativeSimulationFormationState(1, scope.LayoutId, 1, []);
        var freight = root.TryGetProperty("nativeFreight", out var freightValue)
            ? NativeSimulationFreightState.Read(freightValue.GetRawText(), scope.LayoutId)
            : NativeSimulationFreightState.Empty(scope.LayoutId);
        // Freight reports are read only to check them against the freight state; the result is
        // discarded and a failure throws.
        NativePhysicalFreightReportState.Read(root, freight);
        return (formation, freight, NativePhysicalFormationReportState.Read(root, formation));
    }

    /// <summary>
    /// Throws when the JSON does not read back, ownership conflicts, or freight validation fails;
    /// returns nothing on success.
    /// </summary>
    private void ValidatePhysicalFormationData(
        string json, IEnumerable<SoftwareConsistDefinition> actual)
    {
        var (formation, freight, _) = ReadFormationData(json);
        FormationOwners(formation, actual);
        ValidatePhysicalFreight(freight);
    }

    /// <summary>
    /// Builds a car-to-train map. Imported roster consists give their non-locomotive members,
    /// ordered by position and then by id. Live trains with no imported consist get an empty list,
    /// and saved formation entries replace either source. For example, a car imported into train A
    /// and listed in a formation entry for B throws car_assigned, unless A also has a formation
    /// entry that drops it.
    /// </summary>
    private Dictionary<Guid, Guid> FormationOwners(
        NativeSimulationFormationState formation,
        IEnumerable<SoftwareConsistDefinition> actual)
    {
        var inventoryItems = input.Definition.Roster.Inventory;
        // Duplicate inventory ids are refused before ToDictionary, so they surface as
        // source_changed rather than a dictionary exception.
        if (inventoryItems.Select(row => row.Id).Distinct().Count() != inventoryItems.Length)
            throw Invalid("simulation_formation_source_changed");
        var inventory = inventoryItems.ToDictionary(row => row.Id);
        var imported = new Dictionary<Guid, ImmutableArray<Guid>>();
        foreach (var previous in input.Definition.Roster.Consists)
        {
            if (previous.TrainId == Guid.Empty || previous.Members.IsDefault ||
                previous.Members.Any(row => !inventory.ContainsKey(row.RollingStockId)))
                throw Invalid("simulation_formation_source_changed");
            // Two imported consists with the same train id are refused.
            if (!imported.TryAdd(previous.TrainId,
                previous.Members
                    .Where(row => !inventory[row.RollingStockId].IsLocomotive)
                    .OrderBy(row => row.Position)
                    .ThenBy(row => row.RollingStockId)
                    .Select(row => row.RollingStockId)
                    .ToImmutableArray()))
                throw Invalid("simulation_formation_source_changed");
        }
        foreach (var train in actual) _ = imported.TryAdd(train.TrainId, []);
        foreach (var train in formation.Trains) imported[train.TrainId] = train.CarIds;
        var owners = new Dictionary<Guid, Guid>();
        foreach (var (trainId, cars) in imported)
            foreach (var id in cars)
            {
                if (!inventory.TryGetValue(id, out var item) || item.IsLocomotive)
                    throw Invalid("simulation_formation_source_changed");
                if (!owners.TryAdd(id, trainId))
                    throw Invalid("simulation_formation_car_assigned");
            }
        return owners;
    }

    /// <summary>
    /// Returns 0 when the saved JSON has no formation section, which is distinct from the default
    /// revision of 1 used when reading live data.
    /// </summary>
    private long ReadSavedFormationRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("nativeFormation", out var value)
            ? NativeSimulationFormationState.Read(value.GetRawText(), scope.LayoutId).Revision
            : 0;
    }

    private static SimulationConductorEquipment FormationEquipment(
        RuntimeRollingStock item, int? position) =>
        new(item.Id, item.Name, item.RoadName, item.RoadNumber, item.RollingStockType,
            item.IsLocomotive, position);

    /// <summary>
    /// Corrupt stored state does not throw; it becomes a refusal in the snapshot. The method throws
    /// only for empty ids, an unknown train, null points, or a cut car missing from the inventory.
    /// </summary>
    internal SimulationFreightSnapshot CaptureFreight(
        Guid sessionId,
        Guid trainId,
        PhysicalFreightPosition? position,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points,
        string? outerRefusal = null,
        Guid? conductorJobId = null,
        NativePhysicalWorldSnapshot? state = null)
    {
        lock (gate)
        {
            if (sessionId == Guid.Empty || trainId == Guid.Empty || !knownTrains.ContainsKey(trainId))
                throw Invalid("native_physical_train_missing");
            ArgumentNullException.ThrowIfNull(points);
            // A caller may pass an already captured world state so the snapshot matches it;
            // otherwise it is captured here under the lock.
            var before = state ?? Capture();
            var conductor = NativePhysicalOperatingEquipment.Capture(input.Definition, before, trainId);
            string? fatal = null;
            NativeSimulationFormationState formation;
            NativeSimulationFreightState freight;
            try
            {
                var data = ReadFormationData(operationalData);
                formation = data.Formation;
                freight = data.Freight;
                var actual = consists.Values.Select(row => row.Binding.Definition);
                ValidatePhysicalFreight(freight);
                _ = FormationOwners(formation, actual);
            }
            catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or ArgumentException)
            {
                // InvalidDataException keeps its own message; JSON and argument errors share one
                // generic reason. The fallback states reuse the saved revisions but never go below
                // 1.
                fatal = ex is InvalidDataException ? ex.Message : "native_physical_freight_state_invalid";
                var fallbackFormation = Math.Max(1L, savedFormationRevision);
                formation = new NativeSimulationFormationState(
                    1, scope.LayoutId, fallbackFormation, []);
                freight = new NativeSimulationFreightState(
                    4, scope.LayoutId,
                    Math.Max(1L, savedFreightRevision), [], []);
            }
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            // The train length is measured only when the stored state was readable; otherwise it
            // stays null and the refusal below names it.
            double? length = fatal is null
                ? NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, before, trainId)
                : null;
            NativePhysicalFreightBody? body = null;
            string? positionReason = null;
            // The body is reconstructed only when a position was given, the state is readable, the
            // conductor has no reason and a length exists.
            if (fatal is null && position is not null && conductor.Reason is null && length is { } measuredBeforePassengers)
            {
                try
                {
                    body = Geometry().Reconstruct(
                        position.EdgeId, position.OffsetMm, position.ForwardAlongEdge, measuredBeforePassengers, points);
                    if (body.CrossesUnmeasured)
                    {
                        positionReason = "native_physical_freight_body_over_unmeasured_track";
                        body = null;
                    }
                    else if (trains.TryGetValue(trainId, out var currentTrain) &&
                        !body.TouchedBlockIds.Any(currentTrain.Placement.OccupiedBlockIds.Contains))
                    {
                        positionReason = "native_physical_freight_position_mismatch";
                        body = null;
                    }
                }
                catch (InvalidDataException ex)
                {
                    positionReason = ex.Message;
                }
            }
            else if (position is not null && fatal is null)
            {
                // A position was given but a prerequisite was missing, so the conductor reason is
                // used, or a generic one.
                positionReason = conductor.Reason ?? "native_physical_freight_position_invalid";
            }
            // The first non-null reason wins, in this order: outer, freight edit, fatal,
            // conductor, inspection, missing length, position, unknown block, then capacity at 128
            // moves.
            var refusal = outerRefusal ?? FreightEditReason() ?? fatal ?? conductor.Reason ??
                (fatal is null && conductor.Reason is null
                    ? InspectionProtectionRefusal(conductor.Equipment.Select(row => row.RollingStockId))
                    : null) ??
                (!length.HasValue ? "simulation_train_length_required" : null) ??
                (position is not null ? positionReason : null) ??
                (body is not null ? UnknownBlockRefusal(before, body.TouchedBlockIds) : null) ??
                (freight.Moves.Length >= 128 ? "simulation_freight_capacity_exceeded" : null);
            // When the state is unreadable, no cuts are listed. Otherwise cuts of other trains
            // with a non-empty footprint are listed, sorted by train id.
            var cuts = (fatal is null ? before.Engineless : ImmutableArray<NativeEnginelessTrain>.Empty)
                .Where(row => row.TrainId != trainId && !row.Footprint.IsDefaultOrEmpty)
                .OrderBy(row => row.TrainId)
                .Select(cut =>
                {
                    // The footprint's last span is treated as the contact end and its first span
                    // as the far end; each direction flag compares the span's ends.
                    var contactSpan = cut.Footprint[^1];
                    var oppositeSpan = cut.Footprint[0];
                    var footprint = Geometry().Occupancy(cut.Footprint);
                    ImmutableArray<Guid> probedPickup = [];
                    SimulationFreightCutEnd? pairEnd = null;
                    var localRefusal = refusal;
                    // A coupling probe runs only when no train-wide refusal exists and a body was
                    // reconstructed; a probe failure becomes this cut's own reason.
                    if (localRefusal is null && body is not null)
                    {
                        try
                        {
                            var pickup = Geometry().AttachToRear(
                                body.Spans, cut);
                            probedPickup = pickup.PickedCarIds;
                            pairEnd = new SimulationFreightCutEnd(
                                pickup.ContactFace.EdgeId,
                                pickup.ContactFace.ToMm,
                                pickup.ContactFace.ToMm > pickup.ContactFace.FromMm);
                        }
                        catch (InvalidDataException ex) { localRefusal = ex.Message; }
                    }
                    else if (localRefusal is null)
                    {
                        localRefusal = positionReason ?? "native_physical_freight_position_required";
                    }
                    // An unknown car id throws for the whole snapshot instead of refusing only
                    // this cut.
                    if (cut.CarIds.Any(id => !inventory.ContainsKey(id)))
                        throw Invalid("simulation_formation_source_changed");
                    var passengerReservation = PassengerCutReservation(cut.CarIds);
                    // Cut-specific reasons take precedence over the train-wide one, and a cut is
                    // pickable only when all of them are null.
                    var passengerRefusal =
                        PassengerEquipmentRefusal(cut.CarIds, trainId, conductorJobId, pickup: true) ??
                        InspectionProtectionRefusal(cut.CarIds) ??
                        IndustryPickupRefusal(probedPickup) ??
                        UnknownBlockRefusal(before, footprint.TouchedBlockIds) ??
                        localRefusal;
                    return new SimulationFreightCut(
                        cut.TrainId,
                        cut.CarIds.Select((id, index) => FormationEquipment(inventory[id], index)).ToImmutableArray(),
                        cut.LengthMm,
                        contactSpan.EdgeId,
                        contactSpan.ToMm,
                        contactSpan.ToMm > contactSpan.FromMm,
                        footprint.TouchedBlockIds,
                        passengerRefusal is null,
                        passengerRefusal)
                    {
                        PassengerReservation = passengerReservation,
                        CouplingCarIds = probedPickup,
                        CouplingEnd = pairEnd,
                        OppositeEnd = new SimulationFreightCutEnd(
                            oppositeSpan.EdgeId,
                            oppositeSpan.FromMm,
                            oppositeSpan.FromMm > oppositeSpan.ToMm),
                        IsSet = cut.IsSet
                    };
                })
                .ToImmutableArray();
            // The length is reported as 0 when it could not be measured. Both the stored and the
            // saved freight revisions are included, and the snapshot is allowed only when refusal
            // is null.
            return new SimulationFreightSnapshot(
                sessionId, trainId, freight.Revision, savedFreightRevision, formation.Revision,
                length ?? 0,
                conductor.Equipment, cuts, freight.Moves, refusal is null, refusal);
        }
    }
}
