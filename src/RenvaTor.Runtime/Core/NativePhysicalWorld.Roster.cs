/*
 * Keeps the native physical roster, meaning locomotives adopted as single-unit software consists,
 * inside the world's operationalData JSON, and rebuilds world state from a saved record.
 * TryResolveRosterRestoration is the main path: it decodes the source record, RestoreConsists
 * merges the stored roster bindings with the saved consists, BindNativePlacements points placed
 * trains at their bound decoder and output, and only then are the world fields swapped. Methods
 * that touch operationalData share it with other keys such as rule notifications and schedules, so
 * they rewrite only their own key and bump revision and requiresSave. Reads and writes of live
 * state go through the gate lock.
 */
#pragma warning disable CS0618
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Returns the first refusal code in a fixed order, or null when the locomotive may be adopted.
    /// Callers see only one reason even when several checks would fail.
    /// </summary>
    private string? AdoptionRefusal(RuntimeRollingStock item)
    {
        // Of all restore failures, only a definition change blocks adoption here.
        if (restoreFailure == "native_physical_state_definition_changed")
            return restoreFailure;
        // The decoder address must be in 1..9999, so 0 or 10000 is refused, and the stock must be
        // a locomotive with a non-empty id.
        if (!item.IsLocomotive || item.Id == Guid.Empty
            || item.DccAddress is < 1 or > 9999)
            return "native_physical_locomotive_decoder_required";
        if (item.DecoderResolution == RosterDecoderResolution.AmbiguousLearned)
            return "native_physical_locomotive_decoder_ambiguous";
        // The stock counts as assigned if it already has a roster binding, is a known train, is a
        // power unit of a live consist, or is a member of an authored consist.
        if (rosterBindings.Any(row => row.RollingStockId == item.Id)
            || knownTrains.ContainsKey(item.Id) || consists.Values.Any(row =>
                row.Binding.Definition.PowerUnits.Any(unit => unit.LocoId == item.Id))
            || input.Definition.Roster.Consists.Any(row => row.Members.Any(unit =>
                unit.RollingStockId == item.Id)))
            return "native_physical_locomotive_assigned";
        // This is a decoder-level clash: different stock with the same real DCC address as a live
        // power unit is still refused.
        if (consists.Values.Any(row => row.Binding.Definition.PowerUnits.Any(unit =>
            unit.RealDccAddress == item.DccAddress)))
            return "native_physical_decoder_assigned";
        return null;
    }

    /// <summary>
    /// Throws instead of returning a code; used during restore, where any invalid output aborts the
    /// whole restore.
    /// </summary>
    private void RequireNativeOutput(RuntimeRollingStock item, Guid connectionId)
    {
        // The catalog is rebuilt from the hardware configuration and layout on every call, so it
        // reflects the current configuration.
        LocomotiveConnection? connection = LocomotiveConnectionCatalog.Build(
            input.Definition.HardwareConfiguration, scope.LayoutId).Find(connectionId);
        if (connectionId == Guid.Empty || connection is null
            || !connection.OutputEnabled
            || !connection.Capability!.LocomotiveOutputAvailable
            || !connection.Capability.AcceptsDecoder(item.DccAddress))
            throw Invalid("native_physical_output_connection_invalid");
    }

    /// <summary>
    /// With no id, lists every connection that can drive locomotives. With an id, only outputs
    /// whose capability accepts that locomotive's decoder address are listed.
    /// </summary>
    internal ImmutableArray<NativePhysicalOutputConnection> SelectableOutputs(Guid? rollingStockId = null)
    {
        lock (gate)
        {
            LocomotiveConnectionCatalog catalog = LocomotiveConnectionCatalog.Build(
                input.Definition.HardwareConfiguration, scope.LayoutId);
            // SingleOrDefault throws if two inventory rows match the id, rather than choosing one.
            RuntimeRollingStock? locomotive = rollingStockId is { } selectedId
                ? input.Definition.Roster.Inventory.SingleOrDefault(row =>
                    row.Id == selectedId && row.IsLocomotive)
                : null;
            // An unknown or non-locomotive id returns an empty list, not the unfiltered list.
            if (rollingStockId is not null && locomotive is null)
                return ImmutableArray<NativePhysicalOutputConnection>.Empty;
            // Connections whose id is not a parseable Guid are skipped. Sorting by name ignoring
            // case, then by id, keeps the order stable when names repeat.
            return [.. input.Definition.HardwareConfiguration.Connections
                .Where(row =>
                    Guid.TryParse(row.ConnectionId, out Guid connectionId)
                    && catalog.Find(connectionId) is { Capability: { } capability } connection
                    && connection.OutputEnabled
                    && capability.LocomotiveOutputAvailable
                    && (locomotive is null || connection.Capability!.AcceptsDecoder(locomotive.DccAddress)))
                .Select(row => new NativePhysicalOutputConnection(
                    Guid.Parse(row.ConnectionId), row.DisplayName, row.DriverType))
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(row => row.ConnectionId)];
        }
    }

    /// <summary>
    /// Reads the roster key from the operational JSON. A missing key means no bindings; a present
    /// but malformed key fails the whole read.
    /// </summary>
    private ImmutableArray<NativePhysicalRosterBinding> ReadRosterBindings(string json)
    {
        JsonObject? root = JsonNode.Parse(json) as JsonObject;
        _ = root ?? throw Invalid("native_physical_roster_state_invalid");
        // A key that matches RosterField only when case is ignored is rejected, so a case variant
        // cannot sit beside the real field.
        if (root.Any(row => string.Equals(
            row.Key, RosterField, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(row.Key, RosterField, StringComparison.Ordinal)))
            throw Invalid("native_physical_roster_state_invalid");
        // An explicit JSON null value is found here and then rejected below as a null state.
        if (!root.TryGetPropertyValue(RosterField, out JsonNode? stateNode))
            return ImmutableArray<NativePhysicalRosterBinding>.Empty;
        // Unknown members and missing required constructor parameters become errors instead of
        // being silently ignored.
        JsonSerializerOptions deserializeOptions = new JsonSerializerOptions(AccountProtocol.Json)
        {
            UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true
        };
        NativePhysicalRosterState? state = stateNode is null ? null
            : JsonSerializer.Deserialize<NativePhysicalRosterState>(stateNode, deserializeOptions);
        // Only schema version 1 for this layout is accepted, with a non-default array of at most
        // MaximumBootstrapConsists rows and no null rows.
        if (state is null || state.SchemaVersion != 1 || state.LayoutId != scope.LayoutId
            || state.Bindings.IsDefault || state.Bindings.Length > MaximumBootstrapConsists
            || state.Bindings.Any(row => row is null))
            throw Invalid("native_physical_roster_state_invalid");
        return state.Bindings;
    }

    /// <summary>
    /// Produces one restore plan from two sources: saved consists validated by
    /// SavedConsistRestoreValidator, and consists rebuilt from native bindings. Any conflict
    /// between them throws Invalid instead of picking a side.
    /// </summary>
    private SavedConsistRestorePlan RestoreConsists(
        SavedOperationalState? saved, ImmutableArray<NativePhysicalRosterBinding> bindings)
    {
        var nativeIds = bindings.Select(row => row.ConsistId).ToHashSet();
        ImmutableDictionary<Guid, KnownRestoreTrain> roster = SavedConsistRestoreValidator.BuildKnownTrains(
            input.Definition.Roster.Consists);
        // These sets catch duplicates across bindings, because Add returns false on a repeat
        // consist, stock id or decoder address.
        var consistIds = new HashSet<Guid>();
        var rollingStocks = new HashSet<Guid>();
        var decoders = new HashSet<int>();
        var bound = new List<(NativePhysicalRosterBinding Row, RuntimeRollingStock Train,
            SoftwareConsistDefinition Definition)>();
        foreach (NativePhysicalRosterBinding row in bindings)
        {
            // A binding's train id must equal its stock id, and its timestamp must be set and in
            // UTC. Its ids and address must not collide with another binding, a known authored
            // train, or any authored consist or member.
            if (row.RollingStockId == Guid.Empty || row.TrainId != row.RollingStockId
                || row.ConsistId == Guid.Empty || row.OperatorId == Guid.Empty
                || row.RecordedAtUtc == default || row.RecordedAtUtc.Offset != TimeSpan.Zero
                || !consistIds.Add(row.ConsistId)
                || !rollingStocks.Add(row.RollingStockId) || !decoders.Add(row.DccAddress)
                || roster.ContainsKey(row.TrainId)
                || input.Definition.Roster.Consists.Any(authored => authored.Id == row.ConsistId
                    || authored.Members.Any(unit => unit.RollingStockId == row.RollingStockId
                        || unit.DccAddress == row.DccAddress)))
                throw Invalid("native_physical_roster_identity_conflict");
            RuntimeRollingStock? train = input.Definition.Roster.Inventory.SingleOrDefault(
                item => item.Id == row.RollingStockId);
            // The inventory must still agree with the binding. For example, a locomotive
            // readdressed from 3 to 4 after binding fails with source_changed.
            if (train is null || !train.IsLocomotive || train.DccAddress != row.DccAddress
                || train.DccAddress is < 1 or > 9999
                || train.DecoderResolution == RosterDecoderResolution.AmbiguousLearned)
                throw Invalid("native_physical_roster_source_changed");
            RequireNativeOutput(train, row.OutputConnectionId);
            bound.Add((row, train, SoftwareConsistFactory.FromLocomotive(
                train, row.TrainId, row.ConsistId, row.OutputConnectionId, row.VirtualAddress)));
        }
        ImmutableArray<SoftwareConsistDefinition> nativeDefinitions =
            [.. bound.Select(row => row.Definition)];
        // When composition folding yields a result, the consist ids it touches are left out of
        // both the imported saved consists and the native definitions added below.
        // RestoreComposition handles them at the end.
        NativeCompositionResult? composition = FoldComposition(nativeDefinitions);
        ImmutableHashSet<Guid> touched = composition is null
            ? ImmutableHashSet.Create<Guid>()
            : CompositionConsistIds();
        // Saved consists with unparseable ids stay in the imported set, and the validator then
        // rules on them. Only native or touched ids are withheld.
        var owned = saved?.Consists.Where(row =>
            !Guid.TryParse(row.ConsistId, out Guid id) || (!nativeIds.Contains(id) && !touched.Contains(id)))
            ?? [];
        SavedConsistRestorePlan imported = SavedConsistRestoreValidator.Build(
            [.. owned], input.Definition.Roster, input.Definition.HardwareConfiguration, scope.LayoutId);
        ImmutableDictionary<Guid, KnownRestoreTrain>.Builder knownBuilder = imported.KnownTrains.ToBuilder();
        ImmutableArray<SoftwareConsistDefinition>.Builder definitions = imported.Consists.ToBuilder();
        foreach ((NativePhysicalRosterBinding row, RuntimeRollingStock train, SoftwareConsistDefinition definition) in bound)
        {
            // Trains that the composition retires are not registered as known trains.
            if (composition is null || !composition.Retired.Contains(row.TrainId))
                knownBuilder.Add(row.TrainId, new KnownRestoreTrain(row.TrainId, train.Name, train.DccAddress));
            if (!touched.Contains(row.ConsistId))
            {
                SavedConsistState? currentState = saved?.Consists.SingleOrDefault(entry =>
                    Guid.TryParse(entry.ConsistId, out Guid id) && id == row.ConsistId);
                // A saved checkpoint for a native consist must describe exactly the binding's
                // single-locomotive shape. That means no throttle bus, zero length and weight, and
                // one matching power unit. Any drift is treated as a changed checkpoint.
                if (currentState is not null && (currentState.TrainId != row.TrainId
                    || currentState.OutputConnectionId != row.OutputConnectionId
                    || currentState.ThrottleBusConnectionId != Guid.Empty
                    || currentState.VirtualAddress != row.VirtualAddress
                    || currentState.TotalLengthFeet != 0 || currentState.TotalWeightTons != 0
                    || currentState.PowerUnits.Length != 1
                    || currentState.PowerUnits[0] != new SavedConsistUnit(
                        train.Id, train.DccAddress, row.OutputConnectionId, true, 0, false, false)))
                    throw Invalid("native_physical_roster_checkpoint_changed");
                definitions.Add(definition);
            }
        }
        // Replays virtual address allocation in the 9800..9899 range against the known real
        // decoders. Each definition must get back the address it already holds; for example, a
        // consist stored at 9805 must register as 9805, or the restore fails.
        var native = new ConsistAddressRegistry(9800, 9899);
        native.SetKnownRealDecoderAddresses(imported.KnownRealDecoderAddresses);
        foreach (SoftwareConsistDefinition definition in definitions)
        {
            ConsistAddressRegistrationResult addressResult = native.Register(definition);
            if (!addressResult.Success || addressResult.Binding!.Definition.VirtualAddress != definition.VirtualAddress)
                throw Invalid(addressResult.Reason ?? "native_physical_roster_address_changed");
        }
        // Position recoveries from the imported saved state are carried into the merged plan.
        var merged = new SavedConsistRestorePlan(
            knownBuilder.ToImmutable(), definitions.ToImmutable(), imported.KnownRealDecoderAddresses)
        {
            Recovered = imported.Recovered
        };
        return composition is not null ? RestoreComposition(
            merged, composition, nativeDefinitions, touched, saved) : merged;
    }

    /// <summary>
    /// For each native binding with a placed train, replaces the placement's decoder address and
    /// connection with the binding's values. Trains without a placement are left as they are.
    /// </summary>
    private static SavedPlacementRestorePlan BindNativePlacements(
        SavedPlacementRestorePlan placement, ImmutableArray<NativePhysicalRosterBinding> bindings)
    {
        ImmutableDictionary<Guid, RestoredTrainPlacement> rows = placement.Trains;
        foreach (NativePhysicalRosterBinding binding in bindings)
            if (rows.TryGetValue(binding.TrainId, out RestoredTrainPlacement? restored))
                rows = rows.SetItem(binding.TrainId, restored with
                {
                    DccAddress = binding.DccAddress,
                    ConnectionId = binding.OutputConnectionId
                });
        return placement with { Trains = rows };
    }

    /// <summary>
    /// Does nothing without a source record. The world fields are assigned only after definition
    /// checks, decoding, consist planning and placement planning have succeeded, so an early
    /// failure leaves the previous world untouched.
    /// </summary>
    private void TryResolveRosterRestoration(DateTimeOffset now)
    {
        if (sourceRecord is null)
            return;
        try
        {
            // Checks the live state's definition revision, or the imported state's when there is
            // no live state.
            if ((input.State is not null
                    && !OrganizationIndustrySpots.CompatibleState(
                        input.Definition, scope.DefinitionRevision, input.State.DefinitionRevision))
                || (input.State is null && input.ImportedState is not null
                    && !OrganizationIndustrySpots.CompatibleState(
                        input.Definition, scope.DefinitionRevision, input.ImportedState.DefinitionRevision)))
                throw Invalid("native_physical_state_definition_changed");
            SavedOperationalState parsed = SavedOperationalStateCodec.DecodeRecord(sourceRecord, scope.LayoutId);
            SavedConsistRestorePlan consistPlan = RestoreConsists(parsed, rosterBindings);
            ValidatePhysicalFormationData(operationalData, consistPlan.Registered);
            SavedPlacementRestorePlan placement = WithConvertedPlacements(
                SavedPlacementRestoreValidator.Build(parsed, sourceRecord.SchemaVersion, input.Definition,
                    consistPlan.KnownTrains, consistPlan.Engineless));
            placement = BindNativePlacements(placement, rosterBindings);
            (ConsistAddressRegistry bootstrapRegistry,
                ImmutableDictionary<Guid, NativeWorldConsist> bootstrapConsists)
                = BootstrapConsists(input.Definition, consistPlan);
            ImmutableDictionary<Guid, NativeWorldTrain> trains = placement.Trains.ToImmutableDictionary(
                pair => pair.Key,
                pair => new NativeWorldTrain(
                    pair.Value, bootstrapRegistry.FindByTrainId(pair.Key)?.Definition.ConsistId
                    ?? throw Invalid("native_physical_train_consist_missing"),
                    bootstrapRegistry.FindByTrainId(pair.Key)!.RegistrationId, now));
            ManualTurnoutRuntime manual = ManualTurnoutRuntime.Restore(
                input.Definition, scope.RuntimeId, placement.Turnouts);
            // The swap order matters: old train proofs and manual turnouts are retired before the
            // new registry, consists and trains are installed.
            occupancyTicker = occupancy.Attach(placement.Blocks, lastTick, now);
            RetireAllTrainWorldProofs();
            ManualTurnouts.Retire();
            ManualTurnouts = manual;
            registry = bootstrapRegistry;
            consists = bootstrapConsists;
            knownTrains = consistPlan.KnownTrains;
            SetTrains(trains);
            restoredTurnouts = placement.Turnouts;
            history = parsed;
            restoreFailure = null;
            positionRecoveries = consistPlan.Recovered;
            TracePositionRecoveries();
            // Freight, industry and track work are initialized last, once trains and history are
            // in place.
            InitializeFreight(true);
            InitializeIndustry(true);
            InitializeTrackWork(true);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or ArgumentException)
        {
            // Only InvalidDataException keeps its own code. JSON and argument errors collapse into
            // one generic code, and any other exception type propagates. AdoptionRefusal later
            // consults the recorded code.
            restoreFailure = exception is InvalidDataException
                ? exception.Message : "native_physical_saved_state_invalid";
        }
    }

    /// <summary>
    /// Replaces only the roster key, so the other keys in operationalData are kept.
    /// </summary>
    private string RosterData(ImmutableArray<NativePhysicalRosterBinding> bindings)
    {
        JsonObject data = ParseRosterData();
        data[RosterField] = JsonSerializer.SerializeToNode(
            new NativePhysicalRosterState(1, scope.LayoutId, bindings), AccountProtocol.Json);
        return EncodeRosterData(data);
    }

    private JsonObject ParseRosterData()
    {
        return JsonNode.Parse(operationalData!) as JsonObject
            ?? throw Invalid("native_physical_roster_state_invalid");
    }

    private static string EncodeRosterData(JsonObject data)
    {
        string encoded = data.ToJsonString(AccountProtocol.Json);
        // The encoded document is capped at 8 MiB measured in UTF-8 bytes, not in characters.
        if (System.Text.Encoding.UTF8.GetByteCount(encoded) > 8 * 1024 * 1024)
            throw Invalid("native_physical_roster_state_capacity");
        return encoded;
    }

    /// <summary>
    /// Allowed only when roster metadata is dirty, a source record exists and no operator attests.
    /// There must be no pending checkpoint, and savedRevision must be below long.MaxValue so that
    /// the increment below cannot overflow.
    /// </summary>
    private NativePhysicalWorldCheckpoint PrepareRosterRecoveryCheckpoint(
        Guid checkpointId, string name, DateTimeOffset now, Guid? attestingOperatorId)
    {
        if (!rosterMetadataDirty || sourceRecord is null || attestingOperatorId is not null)
            throw Invalid("native_physical_saved_state_recovery_required");
        if (checkpointId == Guid.Empty || name is null || pending is not null || savedRevision == long.MaxValue)
            throw Invalid("native_physical_checkpoint_invalid");
        JsonObject data = ParseRosterData();
        // The source record is copied into retained history, keyed by the record id, unless it has
        // already been retained.
        if (!sourceRetained)
            AddHistory(data, "nativePhysicalRetainedStates", sourceRecord.Id.ToString("D"),
                JsonSerializer.SerializeToNode(new
                {
                    sourceRecord,
                    definitionRevision = input.State?.DefinitionRevision
                        ?? input.ImportedState?.DefinitionRevision,
                    AutomationLineage = input.State?.AutomationLineage,
                    FinalSession = input.State?.FinalSession
                }, AccountProtocol.Json));
        var record = new OrganizationStateCheckpoint(
            scope.OrganizationId, scope.LayoutId, scope.DefinitionRevision, savedRevision + 1,
            sourceRecord, EncodeRosterData(data));
        OrganizationFileStore.ValidateCheckpoint(record, scope.OrganizationId);
        (ImmutableDictionary<Guid, BlockOccupancyState> blocks,
            ImmutableDictionary<Guid, ImmutableArray<string>> conflicts,
            ImmutableDictionary<Guid, BridgeOccupancyObservation> bridgeRows) = Stationary();
        // Setting pending makes later prepares fail until it is cleared.
        pending = new NativePhysicalWorldCheckpoint(
            this, revision, ManualTurnouts.Snapshot().PositionVersion, blocks, savedRevision, record, attestingOperatorId);
        return pending;
    }

    /// <summary>
    /// Uses optimistic concurrency. The base is read under the lock, merged and encoded outside it,
    /// and committed only if operationalData has not changed meanwhile.
    /// </summary>
    internal void RecordRuleNotifications(string encoded)
    {
        while (true)
        {
            string original;
            lock (gate)
            {
                RequireLive();
                original = operationalData!;
            }

            JsonObject data = (JsonNode.Parse(original)!).AsObject();
            data["nativeRuleNotifications"] = JsonNode.Parse(encoded);
            string updated = data.ToJsonString(AccountProtocol.Json);
            // The capacity check runs outside the lock, so an oversized result throws without
            // touching state.
            if (System.Text.Encoding.UTF8.GetByteCount(updated) > 8 * 1024 * 1024)
                throw Invalid("rule_notification_history_capacity");
            lock (gate)
            {
                RequireLive();
                // Another update can interleave here.
                // Retry against the new base rather than overwriting it.
                if (original != operationalData) continue;
                // Writing identical content does not bump revision or mark the world for saving.
                if (updated != operationalData)
                {
                    operationalData = updated;
                    revision++;
                    requiresSave = true;
                }
            }
            break;
        }
    }

    /// <summary>
    /// Parses under the lock so the snapshot cannot change during the read. A missing key yields an
    /// empty list.
    /// </summary>
    internal ImmutableArray<PhysicalScheduleRun> ReadPhysicalSchedules()
    {
        lock (gate)
        {
            using JsonDocument document = JsonDocument.Parse(operationalData!);
            if (!document.RootElement.TryGetProperty("nativePhysicalSchedules", out JsonElement encoded))
                return ImmutableArray<PhysicalScheduleRun>.Empty;
            ImmutableArray<PhysicalScheduleRun>? rows = JsonSerializer.Deserialize<
                ImmutableArray<PhysicalScheduleRun>>(encoded, AccountProtocol.Json);
            // Accepts at most 128 runs with non-empty ids and unique RunIds, each with LegIndex in
            // [0, LegCount). For example, LegCount 3 allows indices 0 to 2.
            if (rows is null || rows.Value.IsDefault || rows.Value.Length > 128 || rows.Value.Any(row =>
                    row.RunId == Guid.Empty || row.TrainId == Guid.Empty || row.ScheduleId == Guid.Empty
                    || row.LegIndex < 0 || row.LegIndex >= row.LegCount)
                || rows.Value.Select(row => row.RunId).Distinct().Count() != rows.Value.Length)
                throw Invalid("native_physical_schedule_history_invalid");
            return rows.Value;
        }
    }

    /// <summary>
    /// Replaces the whole schedule key in one locked step, so no retry loop is needed, and always
    /// bumps revision.
    /// </summary>
    internal void RecordPhysicalSchedules(ImmutableArray<PhysicalScheduleRun> rows)
    {
        lock (gate)
        {
            RequireLive();
            JsonObject data = (JsonNode.Parse(operationalData!) as JsonObject)
                ?? throw Invalid("native_physical_history_invalid");
            data["nativePhysicalSchedules"] = JsonSerializer.SerializeToNode(rows, AccountProtocol.Json);
            operationalData = data.ToJsonString(AccountProtocol.Json);
            revision++;
            requiresSave = true;
        }
    }
}
