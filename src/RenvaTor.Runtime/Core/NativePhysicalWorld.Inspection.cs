/*
 * Keeps the industry, inspection, mechanic and lap-counter states as named properties inside one
 * JSON object held in operationalData. It also gives lock-guarded access to the inspection owner,
 * the mechanic owner, marker contacts and the position and import records. Each state write
 * follows the same sequence: validate the proposed state, splice it into the parsed root,
 * serialize it, check the 8 MiB byte budget, re-read and validate the whole result, then commit
 * the string, bump revision and set requiresSave. Reads reject a root that is not an object, or
 * one whose property names collide when compared case-insensitively. The private helpers take no
 * lock of their own.
 */
namespace RenvaTor.Runtime.Core;

using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class NativePhysicalWorld
{
    /// <summary>
    /// Returns the stored industry state, or a fresh empty state at revision 1 for this layout when
    /// the property is absent. Two guards run before the field is read. A root holding both "a" and
    /// "A" fails because the second Add returns false. A lone property that matches IndustryField
    /// only when case is ignored also fails, so a mis-cased field is never silently treated as
    /// missing.
    /// </summary>
    private RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState ReadIndustryState(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("simulation_industry_state_invalid");
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Add(property.Name)
                || (IndustryField.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && property.Name != IndustryField))
            {
                throw Invalid("simulation_industry_state_invalid");
            }
        }
        if (!root.TryGetProperty(IndustryField, out var element))
        {
            return new RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState(1, scope.LayoutId, 1,
                System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryWork>.Empty,
                System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Contracts.SimulationIndustryCarState>.Empty,
                System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Contracts.SimulationIndustryCycle>.Empty);
        }
        // Only the property's raw JSON is passed to Read, which parses it against the current
        // layout id.
        return RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState.Read(element.GetRawText(), scope.LayoutId);
    }

    /// <summary>
    /// Yields the persisted industry revision, or 1 when the property is absent. Unlike
    /// ReadIndustryState, it does not check for duplicate or mis-cased names.
    /// </summary>
    private long ReadSavedIndustryRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(IndustryField, out var element)
            ? RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState.Read(element.GetRawText(), scope.LayoutId).Revision
            : 1;
    }

    private void WriteIndustryState(RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState proposed)
    {
        RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState.Validate(proposed, scope.LayoutId);
        var root = (JsonNode.Parse(operationalData) as JsonObject) ?? throw Invalid("simulation_industry_state_invalid");
        root[IndustryField] = JsonSerializer.SerializeToNode(proposed, RenvaTor.Runtime.Contracts.AccountProtocol.Json);
        var next = root.ToJsonString(RenvaTor.Runtime.Contracts.AccountProtocol.Json);
        var bytes = Encoding.UTF8.GetByteCount(next);
        // Active work means entries whose status is "working" or "ready". The remaining value is
        // the largest RemainingCycles among them, or 0 when there are none.
        var active = proposed.Work.Where(entry => entry.Work.Status is "working" or "ready").ToArray();
        var remaining = active.Select(entry => entry.Work.RemainingCycles).DefaultIfEmpty(0).Max();
        // The budget reserves 384 bytes for each remaining cycle of the longest active job and 256
        // bytes for each active job. For example, an 8,000,000-byte document with 2 active jobs
        // and 1000 remaining cycles needs 8,384,512 bytes and passes. With 1011 remaining cycles
        // it needs 8,388,736, which exceeds 8,388,608 and throws.
        if (bytes > 8388608
            || bytes + remaining * 384L
                + active.Length * 256L
                > 8388608L)
        {
            throw Invalid("simulation_industry_capacity_exceeded");
        }
        // The full candidate document is validated before anything is assigned. A throw here
        // leaves operationalData, revision and requiresSave untouched.
        ValidatePhysicalIndustry(next);
        operationalData = next;
        revision++;
        requiresSave = true;
    }

    /// <summary>
    /// Re-reads the candidate document and validates its industry state. RestorePhysicalIndustry is
    /// called only when at least one of work, cars or cycles is non-empty.
    /// </summary>
    private void ValidatePhysicalIndustry(string json)
    {
        var state = ReadIndustryState(json);
        RenvaTor.Runtime.Core.Organizations.NativeSimulationIndustryState.Validate(state, scope.LayoutId);
        if (state.Work.IsDefaultOrEmpty && state.Cars.IsDefaultOrEmpty && state.Cycles.IsDefaultOrEmpty)
        {
            return;
        }
        this.RestorePhysicalIndustry(state);
    }

    /// <summary>
    /// Falls back to "Industry track" when no node has the id. SingleOrDefault throws if two nodes
    /// share it.
    /// </summary>
    private string NodeName(Guid id)
        => input.Definition.Nodes.SingleOrDefault(node => node.Id == id)?.Name ?? "Industry track";

    /// <summary>
    /// Removes control characters, trims, then cuts to maximum characters. For example, "\tYard
    /// A\n" with maximum 4 becomes "Yard A" and then "Yard". Text that is empty after cleaning
    /// becomes "Industry track".
    /// </summary>
    private static string IndustryLabel(string value, int maximum)
    {
        var clean = new string(value.Where(character => !char.IsControl(character)).ToArray()).Trim();
        return clean.Length == 0 ? "Industry track" : clean[..Math.Min(clean.Length, maximum)];
    }

    internal RenvaTor.Runtime.Core.Organizations.NativeSimulationInspectionState CaptureInspectionState()
    {
        lock (gate) return inspection.State;
    }

    /// <summary>
    /// Returns the last work row listed for the train, or null when it has none.
    /// </summary>
    internal RenvaTor.Runtime.Contracts.SimulationInspectionWork? LatestInspectionWork(Guid trainId)
    {
        lock (gate) return inspection.Work.LastOrDefault(row => row.TrainId == trainId);
    }

    /// <summary>
    /// Both arrays are read under one lock, so they come from the same moment.
    /// </summary>
    internal (ImmutableArray<RenvaTor.Runtime.Contracts.SimulationInspectionProtection> Protections, ImmutableArray<RenvaTor.Runtime.Contracts.SimulationInspectionFinding> Findings) InspectionProjection()
    {
        lock (gate) return (inspection.Protections, inspection.Findings);
    }

    internal void ReleaseInspectionAssignments()
    {
        lock (gate) inspection.ReleaseAssignments();
    }

    internal string? InspectionProtectionRefusal(IEnumerable<Guid> equipment)
    {
        lock (gate) return inspection.ProtectionRefusal(equipment);
    }

    internal string? InspectionDepartureRefusal(RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext train)
    {
        lock (gate) return inspection.DepartureRefusal(train);
    }

    internal bool InspectionSourceMatches(RenvaTor.Runtime.Contracts.SimulationInspectionWork? current,
        RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext train)
    {
        lock (gate) return inspection.SourceMatches(current, train);
    }

    internal string? InspectionFormationRefusal(ImmutableArray<RenvaTor.Runtime.Contracts.SimulationConductorEquipment> current, IEnumerable<Guid> nextCars)
    {
        lock (gate) return inspection.FormationRefusal(current, nextCars);
    }

    internal bool InspectionBadOrder(Guid carId)
    {
        lock (gate) return inspection.BadOrder(carId);
    }

    /// <summary>
    /// Passes savedInspectionRevision, the revision read at initialization, to the owner's capture.
    /// </summary>
    internal RenvaTor.Runtime.Contracts.SimulationInspectionSnapshot CaptureInspection(Guid sessionId, Guid trainId, Guid operatorId,
        RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext selected,
        Func<Guid, RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext?> resolve)
    {
        lock (gate) return inspection.Capture(sessionId, trainId, savedInspectionRevision, operatorId, selected, resolve);
    }

    /// <summary>
    /// Returns null on success or a refusal code. The new state is written to operationalData
    /// before CommitChange runs. If the write throws, the owner is never advanced past what was
    /// persisted.
    /// </summary>
    internal string? ChangeInspection(RenvaTor.Runtime.Contracts.SimulationInspectionCommand command, Guid operatorId,
        RenvaTor.Runtime.Core.Organizations.NativeInspectionTrainContext train)
    {
        lock (gate)
        {
            RequireLive();
            // While FreightEditReason gives a reason, every inspection edit is refused with that
            // reason.
            if (FreightEditReason() is { } lockedReason) return lockedReason;
            var refusal = inspection.ProposeChange(command, operatorId, train, lastTick, out var updated);
            // A proposal with no refusal and no updated state still counts as a failure and gets
            // the generic invalid code.
            if (refusal is not null || updated is null) return refusal ?? "simulation_inspection_command_invalid";
            WriteInspectionState(updated);
            inspection.CommitChange(updated, command, operatorId);
            return null;
        }
    }

    /// <summary>
    /// A new session starts the saved revision at 1. A restored session rebuilds the owner from
    /// operationalData, checking its work against the roster inventory and the train ids of known
    /// trains and bound consists. An empty work list restores as null.
    /// </summary>
    private void InitializeInspection(bool restored)
    {
        inspection = new(scope.LayoutId);
        if (!restored) { savedInspectionRevision = 1; return; }
        var restoredState = ReadInspectionState(operationalData);
        // ToDictionary throws if the roster repeats an id.
        var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
        var trainIds = knownTrains.Keys.Concat(consists.Values.Select(row => row.Binding.Definition.TrainId)).ToHashSet();
        inspection.Restore(restoredState.Work.IsDefaultOrEmpty ? null : restoredState, inventory, trainIds);
        savedInspectionRevision = ReadSavedInspectionRevision(operationalData);
    }

    /// <summary>
    /// Follows the same duplicate and case rules as ReadIndustryState. When the inspection property
    /// is absent, it returns an empty state at revision 1.
    /// </summary>
    private NativeSimulationInspectionState ReadInspectionState(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw Invalid("simulation_inspection_state_invalid");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
            if (!names.Add(property.Name) || (InspectionField.Equals(property.Name, StringComparison.OrdinalIgnoreCase) && property.Name != InspectionField))
                throw Invalid("simulation_inspection_state_invalid");
        if (!root.TryGetProperty(InspectionField, out var element))
            return new(1, scope.LayoutId, 1, ImmutableArray<NativeSimulationInspectionWork>.Empty);
        return NativeSimulationInspectionState.Read(element.GetRawText(), scope.LayoutId);
    }

    /// <summary>
    /// Yields the stored inspection revision, or 1 when the property is absent.
    /// </summary>
    private long ReadSavedInspectionRevision(string json)
    {
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty(InspectionField, out var element)
            ? NativeSimulationInspectionState.Read(element.GetRawText(), scope.LayoutId).Revision : 1;
    }

    private void WriteInspectionState(NativeSimulationInspectionState proposed)
    {
        NativeSimulationInspectionState.Validate(proposed, scope.LayoutId);
        var root = JsonNode.Parse(operationalData) as JsonObject ?? throw Invalid("simulation_inspection_state_invalid");
        root[InspectionField] = JsonSerializer.SerializeToNode(proposed, RenvaTor.Runtime.Contracts.AccountProtocol.Json);
        var next = root.ToJsonString(RenvaTor.Runtime.Contracts.AccountProtocol.Json);
        // Inspection writes check only the raw 8 MiB size, with no per-work reserve.
        if (Encoding.UTF8.GetByteCount(next) > 8388608)
            throw Invalid("simulation_inspection_capacity_exceeded");
        ValidatePhysicalInspection(next);
        operationalData = next;
        revision++;
        requiresSave = true;
    }

    /// <summary>
    /// Every work row must name a known or bound train. Every car in it must exist in the roster
    /// with a matching IsLocomotive flag. A state with no work skips these checks entirely.
    /// </summary>
    private void ValidatePhysicalInspection(string json)
    {
        var state = ReadInspectionState(json);
        if (state.Work.IsDefaultOrEmpty) return;
        var inventory = input.Definition.Roster.Inventory.ToDictionary(row => row.Id);
        // A null knownTrains is treated as empty, so only bound consists supply train ids.
        var trainIds = (knownTrains?.Keys ?? []).Concat(consists.Values.Select(row => row.Binding.Definition.TrainId)).ToHashSet();
        NativeSimulationInspectionState.Validate(state, scope.LayoutId);
        if (state.Work.Any(row => !trainIds.Contains(row.TrainId) || row.Equipment.Any(car =>
            !inventory.TryGetValue(car.RollingStockId, out var rolling) || rolling.IsLocomotive != car.IsLocomotive)))
            throw Invalid("simulation_inspection_equipment_unknown");
    }

    internal System.Collections.Immutable.ImmutableDictionary<Guid, PhysicalFacingEvidence> FacingEvidence()
    {
        lock (gate) return facingEvidence;
    }

    internal System.Collections.Immutable.ImmutableDictionary<Guid, PhysicalAppliedImport> AppliedImports()
    {
        lock (gate) return appliedImports;
    }

    /// <summary>
    /// Returns the newest ImportedAt among confirmed starting positions bound to the train, or null
    /// when none match.
    /// </summary>
    private DateTimeOffset? SupersededImport(Guid trainId) => input.Definition.StartingPositions.Rows.Where(row => row.Confirmed && row.RuntimeTrainId == trainId).Select(row => (DateTimeOffset?)row.ImportedAt).Max();

    /// <summary>
    /// Records the import only when it has a timestamp that is not older than the one stored. An
    /// equal timestamp overwrites the entry and refreshes its record time to now.
    /// </summary>
    private void RecordSupersededImport(Guid trainId, DateTimeOffset? importedAt, DateTimeOffset now)
    {
        if (importedAt is { } value && (!appliedImports.TryGetValue(trainId, out var current) || value >= current.ImportedAtUtc))
            appliedImports = appliedImports.SetItem(trainId, new(value, now, true));
    }

    /// <summary>
    /// Keeps, for each train, the newest facing evidence derived from its position. Trains without
    /// a position, or whose position yields no evidence, leave their entry as it was. Equal
    /// timestamps replace the stored entry.
    /// </summary>
    private void RecordControlPositions(PhysicalControlSnapshot snapshot)
    {
        foreach (var row in snapshot.Trains)
            if (row.Position is { } position && PhysicalKnownPositions.FromPosition(input.Definition, position, true) is { } evidence
                && (!facingEvidence.TryGetValue(row.TrainId, out var current) || evidence.AtUtc >= current.AtUtc))
                facingEvidence = facingEvidence.SetItem(row.TrainId, evidence);
    }

    /// <summary>
    /// Reads the lap counters only from the exact key "nativeLapCounters". A differently cased copy
    /// makes the state invalid, and an absent key yields null. Parse failures from TrainLapCounter
    /// are rethrown as the lap-state error.
    /// </summary>
    internal TrainLapState? ReadLapCounters()
    {
        lock (gate)
        {
            var root = JsonNode.Parse(operationalData) as JsonObject ?? throw Invalid("native_physical_history_invalid");
            if (root.Any(row => row.Key.Equals("nativeLapCounters", StringComparison.OrdinalIgnoreCase)
                                && row.Key != "nativeLapCounters"))
            {
                throw Invalid("native_physical_lap_state_invalid");
            }
            if (!root.TryGetPropertyValue("nativeLapCounters", out var node))
            {
                return null;
            }
            try { return TrainLapCounter.Read(node, input.Definition.LayoutId); }
            catch (InvalidDataException) { throw Invalid("native_physical_lap_state_invalid"); }
        }
    }

    /// <summary>
    /// When the serialized state deep-equals the stored node, the method returns early. An
    /// unchanged state then neither bumps revision nor marks the session for saving.
    /// </summary>
    internal void RecordLapCounters(TrainLapState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        lock (gate)
        {
            RequireLive();
            var root = JsonNode.Parse(operationalData) as JsonObject
                ?? throw Invalid("native_physical_history_invalid");
            var replacement = JsonSerializer.SerializeToNode(
                state, RenvaTor.Runtime.Contracts.AccountProtocol.Json);
            if (root.TryGetPropertyValue("nativeLapCounters", out var current)
                && JsonNode.DeepEquals(current, replacement)) return;
            root["nativeLapCounters"] = replacement;
            operationalData = root.ToJsonString(RenvaTor.Runtime.Contracts.AccountProtocol.Json);
            revision++;
            requiresSave = true;
        }
    }

    internal void ActivateMarkerContact(Guid? markerId, DateTimeOffset now)
    {
        lock (gate)
        {
            RequireLive();
            markerContacts.Activate(markerId, now);
        }
    }

    internal bool? MarkerContactLevel(Guid markerId)
    {
        lock (gate) return markerContacts.Level(markerId);
    }

    /// <summary>
    /// Returns null when automation has not been created.
    /// </summary>
    internal int? AutomationCounterValueForTests(Guid counterId)
    {
        lock (gate) return automation?.CounterValueForTests(counterId);
    }

    internal bool ResetMarkerContact(Guid markerId)
    {
        lock (gate)
        {
            RequireLive();
            return markerContacts.RequestReset(markerId);
        }
    }

    /// <summary>
    /// An id counts as a marker indicator if it is an occupancy contact, an automation flagman or a
    /// layout object.
    /// </summary>
    private bool MarkerIndicatorExists(Guid id)
        => occupancy.Contacts.ContainsKey(id) || automation?.FlagmanLevel(id) is not null
            || layoutObjects.Contains(id);

    internal RenvaTor.Runtime.Core.Organizations.NativeSimulationMechanicState CaptureMechanicState()
    {
        lock (gate) return mechanicOwner.State;
    }

    internal (ImmutableArray<RenvaTor.Runtime.Contracts.SimulationMechanicProtection> Protections,
        ImmutableArray<RenvaTor.Runtime.Contracts.SimulationMechanicCondition> Conditions) MechanicProjection()
    {
        lock (gate) return (mechanicOwner.Protections, mechanicOwner.Conditions);
    }

    internal void ReleaseMechanicAssignments()
    {
        lock (gate) mechanicOwner.ReleaseAssignments();
    }

    internal Guid? MechanicLocomotiveId(Guid workOrderId)
    {
        lock (gate) return mechanicOwner.LocomotiveId(workOrderId);
    }

    /// <summary>
    /// Lists each train whose bound consist has a power unit with this locomotive id, once per
    /// train.
    /// </summary>
    internal ImmutableArray<Guid> TrainsContainingLocomotive(Guid locomotiveId)
    {
        lock (gate) return [.. consists.Values.Select(row => row.Binding.Definition)
            .Where(row => row.PowerUnits.Any(unit => unit.LocoId == locomotiveId)).Select(row => row.TrainId).Distinct()];
    }

    /// <summary>
    /// A default Equipment array is replaced with an empty one before filtering, because
    /// enumerating a default ImmutableArray throws. The locomotive ids then feed both the movement
    /// refusal and the speed limit passed to the capture.
    /// </summary>
    internal RenvaTor.Runtime.Contracts.SimulationMechanicSnapshot CaptureMechanic(Guid sessionId, Guid trainId,
        Guid operatorId, RenvaTor.Runtime.Core.Organizations.NativeMechanicTrainContext selected,
        Func<Guid, bool> unitStopped)
    {
        lock (gate)
        {
            var locomotives = (selected.Equipment.IsDefault ? ImmutableArray<RenvaTor.Runtime.Contracts.SimulationConductorEquipment>.Empty : selected.Equipment)
                .Where(unit => unit.IsLocomotive).Select(unit => unit.RollingStockId);
            return mechanicOwner.Capture(sessionId, trainId, savedMechanicRevision, operatorId, selected,
                unitStopped, mechanicOwner.MovementRefusal(locomotives), mechanicOwner.SpeedLimit(locomotives));
        }
    }

    /// <summary>
    /// Unlike the inspection path, success also requires a fault event. When a usage state is
    /// stored, a maintenance credit is prepared first, and any refusal from it aborts the change.
    /// The mechanic links are then checked against the updated usage, or against the baseline when
    /// no credit was produced. Both states are written before CommitChange runs.
    /// </summary>
    internal string? ChangeMechanic(RenvaTor.Runtime.Contracts.SimulationMechanicCommand command, Guid operatorId,
        RenvaTor.Runtime.Core.Organizations.NativeMechanicTrainContext train, Func<Guid, bool> unitStopped)
    {
        lock (gate)
        {
            RequireLive();
            if (FreightEditReason() is { } lockedReason) return lockedReason;
            var refusal = mechanicOwner.ProposeChange(command, operatorId, train.Equipment, lastTick, unitStopped,
                out var updated, out var faultEvent);
            if (refusal is not null || updated is null || faultEvent is null) return refusal ?? "simulation_mechanic_command_invalid";
            RenvaTor.Runtime.Core.Organizations.NativeSimulationUsageState? usage = null;
            if (TryReadUsageState(operationalData, out var baseline))
            {
                if (RenvaTor.Runtime.Core.Organizations.NativeSimulationUsageState.PrepareMaintenanceCredit(
                    baseline, updated, faultEvent, scope.LayoutId, out usage) is { } usageRefusal)
                    return usageRefusal;
                RenvaTor.Runtime.Core.Organizations.NativeSimulationUsageState.ValidateMechanicLinks(
                    usage ?? baseline, updated, scope.LayoutId);
            }
            WriteMechanicState(updated, usage);
            mechanicOwner.CommitChange(updated, command, operatorId);
            return null;
        }
    }

    /// <summary>
    /// Restores the mechanic owner much as inspection is restored, but checks only the roster
    /// inventory. When a usage state is stored, its mechanic links are validated against the
    /// restored mechanic state.
    /// </summary>
    private void InitializeMechanic(bool restored)
    {
        mechanicOwner = new(scope.LayoutId);
        if (!restored) { savedMechanicRevision = 1; return; }
        var state = ReadMechanicState(operationalData);
        mechanicOwner.Restore(state.Work.IsDefaultOrEmpty ? null : state,
            input.Definition.Roster.Inventory.ToDictionary(row => row.Id));
        savedMechanicRevision = ReadSavedMechanicRevision(operationalData);
        if (TryReadUsageState(operationalData, out var usage))
            RenvaTor.Runtime.Core.Organizations.NativeSimulationUsageState.ValidateMechanicLinks(usage, mechanicOwner.State, scope.LayoutId);
    }
}
