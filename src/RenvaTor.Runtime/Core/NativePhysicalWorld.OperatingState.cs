/*
 * Keeps two kinds of state inside one operational-data JSON document: the simulation mechanic and
 * usage sections, and the native physical operations record with its history of earlier sessions.
 * Each writer parses the current document and replaces only its own section. It then enforces an
 * 8388608-byte UTF-8 ceiling, and only after that does it swap in the new text, bump the revision
 * and flag a save. Entry points take the gate lock, while the private and Unlocked helpers take
 * none of their own. The file also keeps per-train tenure proofs, and it republishes block sharing
 * and occupancy claims whenever the placed-train set changes.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Rejects a non-object root and duplicate property names, compared ignoring case. A document
    /// without the mechanic field gets a fresh state for this layout with an empty work list.
    /// </summary>
    private NativeSimulationMechanicState ReadMechanicState(string json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw Invalid("simulation_mechanic_state_invalid");
        // Case-insensitive, so properties named "a" and "A" count as duplicates and the document
        // is refused.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!tokens.Add(property.Name)) throw Invalid("simulation_mechanic_state_invalid");
            // TryGetProperty below matches the name exactly, so a near-miss spelling such as a
            // different letter case would otherwise be silently ignored instead of read.
            if (MechanicField.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && property.Name != MechanicField)
                throw Invalid("simulation_mechanic_state_invalid");
        }
        if (!document.RootElement.TryGetProperty(MechanicField, out var element))
            return new NativeSimulationMechanicState(1, scope.LayoutId, 1, []);
        return NativeSimulationMechanicState.Read(element.GetRawText(), scope.LayoutId);
    }

    /// <summary>
    /// Unlike ReadMechanicState, this does no duplicate or case checks and returns 1 when the field
    /// is absent. The nested Read still parses the section against this layout.
    /// </summary>
    private long ReadSavedMechanicRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(MechanicField, out var element)
            ? NativeSimulationMechanicState.Read(element.GetRawText(), scope.LayoutId).Revision
            : 1;
    }

    private bool TryReadUsageState(string json, out NativeSimulationUsageState usage)
    {
        // Assigned before parsing so the out value holds a layout-matched default when the method
        // returns false.
        usage = new NativeSimulationUsageState(1, scope.LayoutId, 1, 0, [], []);
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw Invalid("simulation_usage_state_invalid");
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!tokens.Add(property.Name)) throw Invalid("simulation_usage_state_invalid");
            if (UsageField.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && property.Name != UsageField)
                throw Invalid("simulation_usage_state_invalid");
        }
        // False means only that the field is absent; a present but malformed section throws
        // instead.
        if (!document.RootElement.TryGetProperty(UsageField, out var element)) return false;
        usage = NativeSimulationUsageState.Read(element.GetRawText(), scope.LayoutId);
        return true;
    }

    /// <summary>
    /// Validates the proposal before touching the document. When usage is null, the usage section
    /// already in the document is kept. The combined candidate is then re-read by
    /// ValidatePhysicalMechanic, so links between the new mechanic state and the new or retained
    /// usage are checked. Nothing is committed if any step throws.
    /// </summary>
    private void WriteMechanicState(
        NativeSimulationMechanicState proposed,
        NativeSimulationUsageState? usage)
    {
        NativeSimulationMechanicState.Validate(proposed, scope.LayoutId);
        var root = JsonNode.Parse(operationalData) as JsonObject
            ?? throw Invalid("simulation_mechanic_state_invalid");
        root[MechanicField] = JsonSerializer.SerializeToNode(
            proposed,
            AccountProtocol.Json);
        if (usage is not null)
        {
            NativeSimulationUsageState.Validate(usage, scope.LayoutId);
            root[UsageField] = JsonSerializer.SerializeToNode(usage, AccountProtocol.Json);
        }
        var candidate = root.ToJsonString(AccountProtocol.Json);
        // The ceiling counts UTF-8 bytes, not characters, so non-ASCII text uses it up faster than
        // its string length suggests.
        if (System.Text.Encoding.UTF8.GetByteCount(candidate) > 8388608)
            throw Invalid("simulation_mechanic_capacity_exceeded");
        ValidatePhysicalMechanic(candidate);
        // The three fields are changed only after every check has passed, so a failure leaves the
        // stored document and revision untouched.
        operationalData = candidate;
        revision++;
        requiresSave = true;
    }

    /// <summary>
    /// Re-parses the whole candidate and requires every work row to name a roster inventory entry
    /// that is a locomotive. Usage links are checked only when a usage section exists.
    /// </summary>
    private void ValidatePhysicalMechanic(string json)
    {
        var state = ReadMechanicState(json);
        NativeSimulationMechanicState.Validate(state, scope.LayoutId);
        if (!state.Work.IsDefaultOrEmpty)
        {
            // ToDictionary throws if two inventory rows share an Id.
            var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
            if (state.Work.Any(row => !inventory.TryGetValue(
                row.LocomotiveId,
                out var vehicle)
                || !vehicle.IsLocomotive))
                throw Invalid("simulation_mechanic_locomotive_unknown");
        }
        if (TryReadUsageState(json, out var usage))
            NativeSimulationUsageState.ValidateMechanicLinks(usage, state, scope.LayoutId);
    }

    internal (NativePhysicalWorldSnapshot State, SourceTenureProof Proof) CapturePlacedTrain(Guid trainId)
    {
        lock (gate)
        {
            // Captures against the Stationary() physical view.
            return CapturePlacedTrainUnlocked(trainId, Stationary());
        }
    }

    private (NativePhysicalWorldSnapshot State, SourceTenureProof Proof) CapturePlacedTrainUnlocked(
        Guid trainId,
        (ImmutableDictionary<Guid, BlockOccupancyState> blocks,
            ImmutableDictionary<Guid, ImmutableArray<string>> observations,
            ImmutableDictionary<Guid, BridgeOccupancyObservation> bridges) physical)
    {
        RequireLive();
        if (trainId == Guid.Empty || !trains.ContainsKey(trainId))
            throw Invalid("native_physical_train_missing");
        // A train whose proof has been retired counts as missing even while it is still in trains.
        if (trainWorldProofs.TryGetValue(trainId, out var existing) && !existing.IsValid)
            throw Invalid("native_physical_train_missing");
        return (CaptureUnlocked(physical), ProofFor(trainId));
    }

    /// <summary>
    /// Creates a proof lazily and returns that same instance on later calls until it is retired or
    /// cleared.
    /// </summary>
    private SourceTenureProof ProofFor(Guid trainId)
    {
        if (trainWorldProofs.TryGetValue(trainId, out var proof)) return proof;
        proof = new SourceTenureProof();
        trainWorldProofs[trainId] = proof;
        return proof;
    }

    /// <summary>
    /// Retires any existing proof and installs a fresh one, so later captures receive a new proof
    /// rather than the retired instance.
    /// </summary>
    private void RetireTrainWorldProof(Guid trainId)
    {
        if (trainId == Guid.Empty) return;
        if (trainWorldProofs.TryGetValue(trainId, out var proof)) proof.Retire();
        trainWorldProofs[trainId] = new SourceTenureProof();
    }

    private void RetireAllTrainWorldProofs()
    {
        // After the clear, ProofFor creates new proofs on demand.
        foreach (var proof in trainWorldProofs.Values) proof.Retire();
        trainWorldProofs.Clear();
    }

    private void SetTrains(ImmutableDictionary<Guid, NativeWorldTrain> placed)
    {
        // Assigned first because both following steps read trains.
        trains = placed;
        PublishBlockSharing();
        SyncOccupants();
    }

    /// <summary>
    /// For each distinct occupied block, the claim lists the consist ids of the trains on it,
    /// sorted by train id. A block is authoritative when some occupant's current block is that
    /// block. Example: T1 is current on B1 and occupies B1 and B2, while T2 is current on B3 and
    /// occupies B2 and B3. B2 then claims both consists but is not authoritative, whereas B1 and B3
    /// are.
    /// </summary>
    private void SyncOccupants()
    {
        var claims = new Dictionary<Guid, ImmutableArray<string>>();
        var authoritative = new List<Guid>();
        foreach (var block in trains.Values.SelectMany(row => row.Placement.OccupiedBlockIds).Distinct())
        {
            var occupants = trains.Values
                .Where(row => row.Placement.OccupiedBlockIds.Contains(block))
                .OrderBy(row => row.Placement.TrainId)
                .ToArray();
            claims[block] = [.. occupants.Select(row => row.ConsistId.ToString("D"))];
            if (occupants.Any(row => row.Placement.CurrentBlockId == block)) authoritative.Add(block);
        }
        occupancy.SyncClaims(claims, authoritative);
    }

    /// <summary>
    /// Collects consists whose registry definition exists and gets a non-null drivability refusal;
    /// trains missing from the registry are left out. Volatile.Write publishes the fully built set
    /// as one reference.
    /// </summary>
    private void PublishBlockSharing()
    {
        System.Threading.Volatile.Write(
            ref blockSharing,
            new(trains.Values.Where(row =>
            {
                var definition = registry.FindByTrainId(row.Placement.TrainId)?.Definition;
                return definition is not null && TrainDrivability.Refusal(definition) is not null;
            }).Select(row => row.ConsistId.ToString("D")).ToImmutableHashSet(StringComparer.Ordinal)));
    }

    internal NativePhysicalOperatingState? ReadPhysicalOperations()
    {
        lock (gate)
        {
            using var document = JsonDocument.Parse(operationalData);
            // Returns null when no operations section has been recorded yet.
            if (!document.RootElement.TryGetProperty("nativePhysicalOperations", out var element))
                return null;
            var state = JsonSerializer.Deserialize<NativePhysicalOperatingState>(
                element,
                AccountProtocol.Json);
            // Accepts schema versions 1 to 14 for this layout with a non-empty session id.
            // Revision must be at least 1, and there may be at most 128 jobs and 128 conductors.
            // Hostler or yardmaster jobs are refused in schemas older than 10 and 11 respectively,
            // and CompletedTick must be non-negative and below long.MaxValue.
            if (state is null ||
                state.SchemaVersion is not (1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 13 or 14) ||
                state.LayoutId != scope.LayoutId ||
                state.OperatingSessionId == Guid.Empty ||
                state.Revision < 1 ||
                state.Jobs.IsDefault ||
                state.Conductors.IsDefault ||
                state.Jobs.Length > 128 ||
                state.Conductors.Length > 128 ||
                (state.SchemaVersion < 10 && state.HostlerJobs is { IsDefaultOrEmpty: false }) ||
                (state.SchemaVersion < 11 && state.YardmasterJobs is { IsDefaultOrEmpty: false }) ||
                // Passenger work came with schema 2 and freight work with schema 3; the later
                // per-field additions live inside those two records on the current job type.
                (state.SchemaVersion == 1 && state.Conductors.Any(row => row.Passenger is not null)) ||
                (state.SchemaVersion < 3 && state.Conductors.Any(row => row.Freight is not null)) ||
                state.CompletedTick is < 0 or long.MaxValue)
                throw Invalid("native_physical_operations_history_invalid");
            ValidatePhysicalHostlerJobs(state);
            ValidatePhysicalYardmasterJobs(state);
            ValidatePhysicalCrewDuty(state);
            // Reading uses requireReceipts: true. Only the fit check uses false.
            ValidatePhysicalGround(state, requireReceipts: true);
            ValidatePhysicalGroundCoordinators(state);
            return state;
        }
    }

    /// <summary>
    /// Runs the same validators as reading, then encodes and size-checks the candidate. Passenger
    /// reservations and ground protection are applied only after those checks and before the new
    /// text replaces the stored document.
    /// </summary>
    internal void RecordPhysicalOperations(
        NativePhysicalOperatingState state,
        System.Collections.Generic.ISet<Guid>? livePassengerConductors = null,
        ImmutableArray<OrganizationHostlerJobState> consumedLegacyHostlers = default)
    {
        lock (gate)
        {
            RequireLive();
            ValidatePhysicalHostlerJobs(state);
            ValidatePhysicalYardmasterJobs(state);
            ValidatePhysicalCrewDuty(state);
            ValidatePhysicalGround(state, requireReceipts: true);
            ValidatePhysicalGroundCoordinators(state);
            var candidate = EncodePhysicalOperationsJson(
                state,
                consumedLegacyHostlers);
            if (System.Text.Encoding.UTF8.GetByteCount(candidate) > 8388608)
                throw Invalid("native_physical_operations_history_capacity");
            ApplyPassengerReservations(state.Conductors, livePassengerConductors);
            ApplyGroundProtection(state.Conductors);
            operationalData = candidate;
            revision++;
            requiresSave = true;
        }
    }

    /// <summary>
    /// Dry run that changes no stored fields. Ground receipts are not required here. Failures
    /// surfacing as InvalidDataException give false, while other exceptions propagate.
    /// </summary>
    internal bool PhysicalOperationsWouldFit(
        NativePhysicalOperatingState state,
        System.Collections.Generic.ISet<Guid> livePassengerConductors,
        ImmutableArray<OrganizationHostlerJobState> consumedLegacyHostlers = default,
        string? proposedOperationalData = null)
    {
        lock (gate)
        {
            try
            {
                ValidatePhysicalHostlerJobs(state);
                ValidatePhysicalYardmasterJobs(state);
                ValidatePhysicalCrewDuty(state);
                ValidatePhysicalGround(state, requireReceipts: false);
                ValidatePhysicalGroundCoordinators(state);
                var candidate = EncodePhysicalOperationsJson(
                    state,
                    consumedLegacyHostlers,
                    proposedOperationalData);
                var bytes = System.Text.Encoding.UTF8.GetByteCount(candidate);
                // The extra composite ceiling applies only when proposed data is given and a
                // ceiling is set. For example, 5,000,000 bytes against a 4,000,000 ceiling fails
                // only in that case.
                return bytes <= 8388608 &&
                       (proposedOperationalData is null || compositeCapacitySeamBytes is not { } ceiling ||
                        bytes <= ceiling);
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
    }

    private string EncodePhysicalOperationsJson(
        NativePhysicalOperatingState state,
        ImmutableArray<OrganizationHostlerJobState> consumedLegacyHostlers,
        string? proposedOperationalData = null)
    {
        // Builds on the proposed document when one is given, otherwise on the live one.
        var data = JsonNode.Parse(
            proposedOperationalData ?? operationalData) as JsonObject
            ?? throw Invalid("native_physical_history_invalid");
        // A section from a different operating session is archived before being overwritten. A
        // section without operatingSessionId compares null against the new id, so it is archived
        // too. A section from the same session is replaced in place.
        if (data["nativePhysicalOperations"] is JsonObject previous &&
            previous["operatingSessionId"]?.GetValue<Guid>() != state.OperatingSessionId)
        {
            var history = data["nativePhysicalOperationsHistory"] as JsonArray ?? [];
            // A newly created array has no parent until it is attached; an existing one is already
            // in the tree.
            if (history.Parent is null) data["nativePhysicalOperationsHistory"] = history;
            history.Add(previous.DeepClone());
        }
        data["nativePhysicalOperations"] = JsonSerializer.SerializeToNode(
            state,
            AccountProtocol.Json);
        SyncConsumedLegacyHostlers(data, state.LayoutId, consumedLegacyHostlers);
        return data.ToJsonString(AccountProtocol.Json);
    }

    /// <summary>
    /// Does nothing when no jobs were consumed or no operating-session section exists. Otherwise,
    /// each session hostler job with a matching id is swapped for its consumed row when the two are
    /// history-compatible. Consumed rows that are absent from the session are not added.
    /// </summary>
    private static void SyncConsumedLegacyHostlers(
        JsonObject data,
        Guid layoutId,
        ImmutableArray<OrganizationHostlerJobState> consumed)
    {
        if (consumed.IsDefaultOrEmpty || data["nativeOperatingSession"] is not { } root)
            return;
        var session = OrganizationOperatingSessionStateReader.Read(root.ToJsonString(AccountProtocol.Json), layoutId);
        // ToDictionary throws if two consumed rows share a HostlerJobId.
        var replacements = consumed.ToDictionary(row => row.HostlerJobId);
        var merged = (session.HostlerJobs.IsDefault
                ? ImmutableArray<OrganizationHostlerJobState>.Empty
                : session.HostlerJobs)
            .Select(row => replacements.TryGetValue(row.HostlerJobId, out var replacement) &&
                OrganizationOperatingSessionStateReader.HostlerHistoryCompatible(row, replacement)
                    ? replacement
                    : row)
            .ToImmutableArray();
        var synchronized = session with
        {
            HostlerJobs = merged
        };
        // Checked before the section is written back, so an oversized session leaves the document
        // unchanged.
        OrganizationOperatingSessionRuntime.RequireCapacity(synchronized);
        data["nativeOperatingSession"] = JsonSerializer.SerializeToNode(
            synchronized,
            OrganizationOperatingSessionStateReader.Json);
    }
}
