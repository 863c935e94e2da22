/*
 * Adopts roster locomotives into the consist address registry, places and clears trains on blocks,
 * records powered turnout positions, and stores restricted-movement history inside the operational
 * JSON document. Every public path runs under the shared gate lock. Every path except the turnout
 * recorder first calls RequireLive; that recorder instead returns quietly once the world is
 * retired. Each path validates its input and builds the new state before assigning fields. A real
 * change bumps revision and sets requiresSave. Placement and removal append an audit report to the
 * roster data history, retire the train's world proof and then swap the train map.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Keeps only the cars that hold a passenger reservation, and returns null when none do. Every
    /// reserved car must share the first car's engineer job, conductor job and train, otherwise the
    /// call throws. The final flag is true only when each reserved car is secured and has neither
    /// handling nor cargo handling open. For example, two cars of one train where one has
    /// HandlingOpen yield false.
    /// </summary>
    private SimulationPassengerReservation PassengerCutReservation(IEnumerable<Guid> carIds)
    {
        var reserved = carIds.Where(passengerReservations.ContainsKey).ToImmutableArray();
        if (reserved.IsEmpty) return null;
        var owner = passengerReservations[reserved[0]];
        if (reserved.Any(id => passengerReservations[id].ConductorJobId != owner.ConductorJobId
            || passengerReservations[id].TrainId != owner.TrainId
            || passengerReservations[id].EngineerJobId != owner.EngineerJobId))
            throw Invalid("simulation_passenger_equipment_reserved");
        return new SimulationPassengerReservation(owner.EngineerJobId, owner.ConductorJobId, owner.TrainId, reserved,
            reserved.All(id => passengerReservations[id].Secured && !passengerReservations[id].HandlingOpen
                && !passengerReservations[id].CargoHandlingOpen));
    }

    /// <summary>
    /// Returns the registry's pool snapshot, read under the lock so it cannot interleave with an
    /// adoption.
    /// </summary>
    internal ConsistAddressPoolSnapshot SnapshotAddressPool() { lock (gate) return registry.SnapshotPool(); }

    internal ImmutableDictionary<TurnoutIdentity, RestoredTurnoutPlacement> RestoredTurnoutPlacements()
    { lock (gate) return restoredTurnouts; }

    /// <summary>
    /// Updates only turnouts already present in restoredTurnouts, and only when the reported
    /// position is Normal or Reverse and differs from the stored one. Unknown turnouts and other
    /// positions are ignored, and a null snapshot or a retired world does nothing.
    /// </summary>
    internal void RecordPoweredTurnouts(PoweredTurnoutSnapshot snapshot)
    {
        if (snapshot is null) return;
        lock (gate)
        {
            if (retired) return;
            var current = restoredTurnouts;
            foreach (var (turnout, placement) in snapshot.Positions)
                if (placement.Position is TurnoutPosition.Normal or TurnoutPosition.Reverse
                    && current.TryGetValue(turnout, out var restored) && restored.Position != placement.Position)
                    current = current.SetItem(turnout, new RestoredTurnoutPlacement(turnout, placement.Position));
            // SetItem runs only for a real change, so an unchanged reference means nothing moved
            // and revision is not bumped.
            if (ReferenceEquals(current, restoredTurnouts)) return;
            restoredTurnouts = current; revision++; requiresSave = true;
        }
    }

    /// <summary>
    /// A document without the property yields an empty array. Stored rows are validated again on
    /// read, so a malformed document throws instead of returning rows.
    /// </summary>
    internal ImmutableArray<NativePhysicalRestrictedState> ReadRestrictedMovement()
    {
        lock (gate)
        {
            using var document = JsonDocument.Parse(operationalData);
            if (!document.RootElement.TryGetProperty("nativeRestrictedMovement", out var element))
                return ImmutableArray<NativePhysicalRestrictedState>.Empty;
            var result = JsonSerializer.Deserialize<ImmutableArray<NativePhysicalRestrictedState>>(element, AccountProtocol.Json);
            ValidateRestrictedMovement(result);
            return result;
        }
    }

    /// <summary>
    /// Rows are validated before the lock is taken. The whole property is replaced, not merged.
    /// </summary>
    internal void RecordRestrictedMovement(ImmutableArray<NativePhysicalRestrictedState> rows)
    {
        ValidateRestrictedMovement(rows);
        lock (gate)
        {
            RequireLive();
            var root = JsonNode.Parse(operationalData)!.AsObject();
            root["nativeRestrictedMovement"] = JsonSerializer.SerializeToNode(rows, AccountProtocol.Json);
            var encoded = root.ToJsonString(AccountProtocol.Json);
            // The 8,388,608-byte (8 MiB) cap applies to the whole encoded document, not just these
            // rows, and it is checked before any field is assigned, so a rejected write leaves
            // operationalData as it was.
            if (Encoding.UTF8.GetByteCount(encoded) > 8_388_608)
                throw Invalid("restricted_movement_history_capacity");
            // Identical output is a no-op, so rewriting the same history does not force a save.
            if (encoded == operationalData) return;
            operationalData = encoded;
            revision++;
            requiresSave = true;
        }
    }

    /// <summary>
    /// Rejects a default array, more than 500 rows, or duplicate EncounterIds. Each row then gets
    /// field checks, a parse of its context JSON, and a walk through its reports.
    /// </summary>
    private static void ValidateRestrictedMovement(ImmutableArray<NativePhysicalRestrictedState> rows)
    {
        if (rows.IsDefault || rows.Length > 500 || rows.Select(row => row.EncounterId).Distinct().Count() != rows.Length)
            throw Invalid("restricted_movement_history_invalid");
        foreach (var row in rows)
        {
            // The nullable Guid and offset checks let null through, because null neither equals
            // Guid.Empty nor matches the range patterns. The four designated fields must be all
            // null or all set. ReleasedRuleIds and TurnoutPath are capped by
            // MaximumBootstrapConsists and ContextJson by MaximumBootstrapMembers. ContextJson may
            // be absent only for SignalAspectChanged, and every timestamp must carry a zero
            // offset.
            if (row.TrainId == Guid.Empty || row.SessionId == Guid.Empty || row.EncounterId == Guid.Empty
                || row.Revision <= 0 || row.SignalId == Guid.Empty || row.IncomingEdgeId == Guid.Empty
                || row.OutgoingEdgeId == Guid.Empty
                || (row.PassedAtUtc is { } passedAt && passedAt.Offset != TimeSpan.Zero)
                || row.PositionOffsetMm is < 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity
                || row.PositionBlockId == Guid.Empty || row.PositionEntryEdgeId == Guid.Empty
                || row.FormationRevision < 0 || row.ProtectedBlockId == Guid.Empty
                || row.DesignatedRunId == Guid.Empty || row.DesignatedEdgeId == Guid.Empty
                || row.DesignatedLegIndex < 0
                || row.DesignatedOffsetMm is < 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity
                || (row.DesignatedRunId is null) != (row.DesignatedEdgeId is null)
                || (row.DesignatedRunId is null) != (row.DesignatedLegIndex is null)
                || (row.DesignatedRunId is null) != (row.DesignatedOffsetMm is null)
                || row.ReleasedRuleIds.IsDefault || row.ReleasedRuleIds.Length > MaximumBootstrapConsists
                || row.ReleasedRuleIds.Any(id => id == Guid.Empty)
                || row.ReleasedRuleIds.Distinct().Count() != row.ReleasedRuleIds.Length
                || row.TurnoutPath.IsDefault || row.TurnoutPath.Length > MaximumBootstrapConsists
                || row.TurnoutPath.Any(part => part.EdgeId == Guid.Empty
                    || !TurnoutIdentity.TryParse(part.TurnoutId, out _))
                || row.TriggerType is not ("SignalAspectChanged" or "TrainSpeedChanged" or "TrainEnteredBlock"
                    or "TurnoutPositionChanged")
                || row.ContextPhase is not null and not ("candidate" or "requested")
                || row.ContextJson?.Length > MaximumBootstrapMembers || (row.TriggerType != "SignalAspectChanged"
                    && row.ContextJson is null)
                || row.Stage is not ("approach" or "passed" or "retired")
                || row.Reports.IsDefault || row.Reports.Length > 256
                || new[] { row.Aspect, row.AspectName, row.SignalSystemCode, row.CatalogDigest }
                    .Any(text => text?.Length > 2048))
                throw Invalid("restricted_movement_history_invalid");
            // The parsed result is discarded; the call is used only to check that the stored
            // context can be read.
            if (row.ContextJson is not null)
                NativeRuleExpressionContext.ReadJson(Encoding.UTF8.GetBytes(row.ContextJson), null);
            // Report sequences must run 1, 2, 3 with no gap, so 1, 2, 4 fails on the third. Each
            // report is also checked against the row's own encounter and revision.
            long sequence = 0;
            foreach (var report in row.Reports)
                if (report.Sequence != ++sequence || report.EncounterId != row.EncounterId
                    || report.PhysicalSessionId == Guid.Empty || report.ReporterUserId == Guid.Empty
                    || report.AtUtc.Offset != TimeSpan.Zero
                    || (report.SourceRequirementSha256 is { } sha
                        && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
                    || !PhysicalControlProtocol.ValidRestrictedReport(new PhysicalRestrictedReport(
                        report.EncounterId, row.Revision, report.Kind, report.VisibleDistanceMm,
                        report.TargetTrainId)))
                    throw Invalid("restricted_movement_history_invalid");
        }
    }

    /// <summary>
    /// If the stock is already bound, the call is idempotent: it requires the same output
    /// connection, the same DCC address and a decoder that is not AmbiguousLearned, then returns
    /// the existing registry binding. Otherwise the new software consist is first tried on a
    /// scratch registry, and live state changes only after that succeeds.
    /// </summary>
    internal ConsistAddressBinding AdoptLocomotive(Guid rollingStockId, Guid outputConnectionId, Guid operatorId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive(); UsageJson.RequireUtc(now);
            // Only this specific restore failure blocks adoption. Other failures still allow it
            // and are retried after the commit.
            if (restoreFailure == "native_physical_state_definition_changed")
                throw Invalid(restoreFailure);
            // A pending operation or an empty operator id refuses the request.
            if (operatorId == Guid.Empty || pending is not null) throw Invalid("native_physical_roster_request_invalid");
            var row = input.Definition.Roster.Inventory.SingleOrDefault(value => value.Id == rollingStockId)
                ?? throw Invalid("native_physical_locomotive_missing");
            var existing = rosterBindings.SingleOrDefault(candidate => candidate.RollingStockId == rollingStockId);
            if (existing is not null)
            {
                RequireNativeOutput(row, outputConnectionId);
                if (existing.OutputConnectionId != outputConnectionId || existing.DccAddress != row.DccAddress
                    || row.DecoderResolution == RosterDecoderResolution.AmbiguousLearned)
                    throw Invalid("native_physical_roster_binding_changed");
                return registry.FindByTrainId(existing.TrainId) ?? throw Invalid("native_physical_roster_registration_failed");
            }
            var refusal = AdoptionRefusal(row);
            if (refusal is not null) throw Invalid(refusal);
            RequireNativeOutput(row, outputConnectionId);
            ReadRosterBindings(operationalData);
            var definition = SoftwareConsistFactory.FromLocomotive(
                row, row.Id, Guid.NewGuid(), outputConnectionId, 9800);
            // The scratch registry spans virtual addresses 9800 to 9899 and is seeded with known
            // real decoder addresses, so a new consist cannot take one of them.
            var verification = new ConsistAddressRegistry(9800, 9899);
            verification.SetKnownRealDecoderAddresses(SavedConsistRestoreValidator.Build(
                ImmutableArray<SavedConsistState>.Empty, input.Definition.Roster, input.Definition.HardwareConfiguration,
                scope.LayoutId).KnownRealDecoderAddresses);
            // Every existing consist must re-register at its current virtual address. If adding
            // the new definition would shift any of them, adoption is refused.
            foreach (var saved in registry.Snapshot())
            {
                var migrated = verification.Register(saved.Definition);
                if (!migrated.Success || migrated.Binding.Definition.VirtualAddress != saved.Definition.VirtualAddress)
                    throw Invalid(migrated.Reason ?? "native_physical_roster_address_changed");
            }
            var registration = verification.Register(definition);
            if (!registration.Success) throw Invalid(registration.Reason ?? "native_physical_roster_registration_failed");
            // Keeps the definition carrying the virtual address that the scratch registry
            // assigned.
            definition = registration.Binding.Definition;
            var binding = new NativePhysicalRosterBinding(
                row.Id, row.Id, definition.ConsistId, row.DccAddress, outputConnectionId, definition.VirtualAddress,
                operatorId, now);
            var bindings = rosterBindings.Add(binding);
            var data = RosterData(bindings);
            // rosterBindings, operationalData and consists are assigned only after the live
            // registry accepts the definition.
            RestoreConsists(null, bindings);
            var actual = registry.Register(definition);
            if (!actual.Success) throw Invalid(actual.Reason ?? "native_physical_roster_registration_failed");
            rosterBindings = bindings; operationalData = data; rosterMetadataDirty = true;
            consists = consists.Add(definition.ConsistId, new NativeWorldConsist(actual.Binding, false, []));
            knownTrains = knownTrains.Add(row.Id, new KnownRestoreTrain(row.Id, row.Name, row.DccAddress));
            PublishBlockSharing(); revision++; requiresSave = true;
            // A remaining restore failure is retried now that the new binding is committed.
            if (restoreFailure is not null) TryResolveRosterRestoration(now);
            return registry.FindByTrainId(row.Id) ?? throw Invalid("native_physical_roster_registration_failed");
        }
    }

    /// <summary>
    /// Lists locomotives sorted case-insensitively by name, then by Id so equal names keep a stable
    /// order. Each entry carries whether it can be adopted and the refusal reason.
    /// </summary>
    private ImmutableArray<NativePhysicalRosterLocomotive> CaptureAvailableLocomotives() =>
        input.Definition.Roster.Inventory.Where(row => row.IsLocomotive).OrderBy(row => row.Name,
            StringComparer.OrdinalIgnoreCase).ThenBy(row => row.Id).Select(row =>
        { var reason = AdoptionRefusal(row); return new NativePhysicalRosterLocomotive(row.Id, row.Name,
            row.RoadName, row.RoadNumber, row.DccAddress, reason is null, reason); }).ToImmutableArray();

    /// <summary>
    /// Returns null unless the train is both registered and known.
    /// </summary>
    internal string PlaceableTrainName(Guid trainId)
    {
        lock (gate) return registry.FindByTrainId(trainId) is null
            || !knownTrains.TryGetValue(trainId, out var train) ? null : train.Name;
    }

    /// <summary>
    /// A manual placement must carry an operator and no import row.
    /// </summary>
    internal NativeWorldTrain PlaceTrain(Guid trainId, Guid currentBlockId, ImmutableArray<Guid> occupiedBlockIds,
        TrainFacingOrientation facing, bool forwardCommanded, Guid operatorId, DateTimeOffset now) =>
        PlaceTrainCore(trainId, currentBlockId, occupiedBlockIds, facing, forwardCommanded, now, operatorId, null);

    /// <summary>
    /// An import without a block passes an empty occupied list, which the core then rejects as an
    /// invalid placement.
    /// </summary>
    internal NativeWorldTrain PlaceImportedTrain(TrainStartingPosition row, TrainFacingOrientation facing,
        DateTimeOffset now) =>
        PlaceTrainCore(row.RuntimeTrainId, row.BlockNodeId ?? Guid.Empty,
            row.BlockNodeId is { } block ? [block] : [], facing, true, now, null, row);

    private NativeWorldTrain PlaceTrainCore(Guid trainId, Guid currentBlockId, ImmutableArray<Guid> occupiedBlockIds,
        TrainFacingOrientation facing, bool forwardCommanded, DateTimeOffset now, Guid? operatorId,
        TrainStartingPosition imported)
    {
        lock (gate)
        {
            RequireLive(); UsageJson.RequireUtc(now);
            if (restoreFailure != null) throw Invalid("native_physical_saved_state_recovery_required");
            // Exactly one of imported and operatorId must be supplied. Both null gives true ==
            // true, and the call throws. Occupied blocks must be non-empty, no more than the
            // layout's block count, free of duplicates, and must include the current block.
            if (pending != null || (imported == null) == operatorId is not { } || operatorId == Guid.Empty
                || !Enum.IsDefined(facing)
                || occupiedBlockIds.IsDefaultOrEmpty || occupiedBlockIds.Length > input.Definition.Blocks.Count
                || !occupiedBlockIds.Contains(currentBlockId)
                || occupiedBlockIds.Distinct().Count() != occupiedBlockIds.Length)
                throw Invalid("native_physical_placement_invalid");
            var binding = registry.FindByTrainId(trainId) ?? throw Invalid("native_physical_train_missing");
            var known = knownTrains.GetValueOrDefault(trainId) ?? throw Invalid("native_physical_train_missing");
            // Each occupied block must exist in the stationary observation. It must also not be
            // held by another placed train or reported by its detector as carrying another
            // consist.
            var observation = Stationary();
            foreach (var block in occupiedBlockIds)
            {
                if (!observation.Blocks.ContainsKey(block))
                    throw Invalid("native_physical_placement_block_missing");
                if (trains.Any(pair => pair.Key != trainId && pair.Value.Placement.OccupiedBlockIds.Contains(block))
                    || BlockTrains.Other(observation.Detectors.GetValueOrDefault(block),
                        binding.Definition.ConsistId.ToString("D")))
                    throw Invalid("native_physical_placement_block_owned");
            }
            var placement = new RestoredTrainPlacement(trainId, known.Name, known.DccAddress, currentBlockId,
                occupiedBlockIds, facing, forwardCommanded, binding.Definition.OutputConnectionId);
            // Only manual placements look up and later record a superseded import. Imported
            // placements record an applied import instead.
            var placementTime = imported is null ? SupersededImport(trainId) : null;
            var report = imported is null
                ? JsonSerializer.SerializeToNode(new { operatorId, placedAtUtc = now, scope,
                    placement, placementTime }, AccountProtocol.Json)
                : JsonSerializer.SerializeToNode(new { source = imported.Source,
                    fileName = imported.SourceFileName, importId = imported.Id,
                    importedAtUtc = imported.ImportedAt, placedAtUtc = now, scope, placement },
                    AccountProtocol.Json);
            // The report is encoded before any field changes, so a failure at this point leaves
            // the world as it was.
            var root = ParseRosterData();
            AddHistory(root, "nativePhysicalPlacementReports", Guid.NewGuid().ToString("D"), report);
            var data = EncodeRosterData(root);
            var added = new NativeWorldTrain(placement, binding.Definition.ConsistId, binding.RegistrationId, now);
            // The old world proof is retired before the train map is replaced.
            RetireTrainWorldProof(trainId);
            SetTrains(trains.SetItem(trainId, added)); operationalData = data; revision++; requiresSave = true;
            // Facing evidence is reset from the placement itself, with the flag set to true.
            facingEvidence = facingEvidence.SetItem(trainId, new PhysicalFacingEvidence(
                currentBlockId, facing, now, true));
            if (imported is not null) appliedImports = appliedImports.SetItem(trainId,
                new PhysicalAppliedImport(imported.ImportedAt, now, false));
            else RecordSupersededImport(trainId, placementTime, now);
            return added;
        }
    }

    /// <summary>
    /// The block id only confirms that the train sits there. The train's whole placement is
    /// removed, not just that block.
    /// </summary>
    internal void RemoveTrainPlacement(Guid trainId, Guid blockNodeId, Guid operatorId,
        DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive(); UsageJson.RequireUtc(now);
            if (restoreFailure != null) throw Invalid("native_physical_saved_state_recovery_required");
            if (pending != null || operatorId == Guid.Empty || trainId == Guid.Empty || blockNodeId == Guid.Empty)
                throw Invalid("native_physical_placement_invalid");
            if (registry.FindByTrainId(trainId) is null) throw Invalid("native_physical_train_missing");
            // A registered train with no placement, or one not occupying the given block, both
            // report train_not_in_block.
            if (!trains.TryGetValue(trainId, out var current))
                throw Invalid("train_not_in_block");
            if (!current.Placement.OccupiedBlockIds.Contains(blockNodeId))
                throw Invalid("train_not_in_block");
            var placementTime = SupersededImport(trainId);
            var report = JsonSerializer.SerializeToNode(new { operatorId, clearedAtUtc = now, scope,
                placement = current.Placement, placementTime }, AccountProtocol.Json);
            var root = ParseRosterData();
            AddHistory(root, "nativePhysicalPlacementReports", Guid.NewGuid().ToString("D"), report);
            var data = EncodeRosterData(root);
            RetireTrainWorldProof(trainId);
            SetTrains(trains.Remove(trainId)); operationalData = data; revision++; requiresSave = true;
            facingEvidence = facingEvidence.Remove(trainId);
            RecordSupersededImport(trainId, placementTime, now);
        }
    }
}
