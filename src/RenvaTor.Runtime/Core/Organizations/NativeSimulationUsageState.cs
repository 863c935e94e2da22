/*
 * Holds usage counters and maintenance plans for the locomotives of one layout, plus an event log
 * whose replay must reproduce those unit snapshots. Read checks the raw JSON text strictly,
 * deserializes it and hands the result to Validate. Validate replays the events to check
 * revisions, plans and maintenance links, then enforces capacity limits. PrepareMaintenanceCredit
 * builds the next state when a mechanic release-to-service closes a linked maintenance work order.
 * ValidateMechanicLinks cross-checks the usage log against the work orders of the mechanic state.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationUsageState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] long UsageSequence,
    [property: JsonRequired] ImmutableArray<NativeSimulationUsageUnit> Units,
    [property: JsonRequired] ImmutableArray<SimulationUsageEvent> Events)
{
    /// <summary>
    /// Web defaults give camelCase names, but matching stays case-sensitive, numbers quoted as
    /// strings are rejected, and the depth limit equals the JsonDocument limit used in Read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };
    /// <summary>
    /// Upper bound on serialized state size, growing per unit with extra allowances capped at 256
    /// and 32 units; e.g. 10 units gives 1024+2560+960+6400+131072 = 142016 bytes, and 0 units
    /// gives 132096.
    /// </summary>
    internal static int CapacityBytes(int unitCount) =>
        checked(1024 + unitCount * 256 + Math.Min(unitCount, 256) * 96 + Math.Min(unitCount, 32) * 640 + 131072);

    internal static NativeSimulationUsageState Read(string json, Guid layoutId)
    {
        // Rejects empty or whitespace input and anything over 8 MiB of UTF-8 before parsing.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > 8388608) throw Invalid();
        try
        {
            // A separate document pass catches what the deserializer alone does not: duplicate
            // property names at any depth, and keys that must be present even when their value is
            // null.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
            CheckProperties(document.RootElement);
            // GetProperty throws KeyNotFoundException when "units" or "events" is missing; the
            // catch below rewraps it.
            foreach (var element in document.RootElement.GetProperty("units").EnumerateArray())
            {
                var plan = element.GetProperty("plan");
                // A null plan or lastMaintenance is allowed; only object values are checked for
                // their full key set here.
                if (plan.ValueKind is JsonValueKind.Object)
                    Required(plan, "milesInterval", "hoursInterval");
                var maintenance = element.GetProperty("lastMaintenance");
                if (maintenance.ValueKind is JsonValueKind.Object)
                    Required(maintenance, "workOrderId", "mechanicEventId", "mechanicRevision", "sessionId", "tick", "operatorId", "usageSequence", "scaleMiles", "runSeconds");
            }
            foreach (var element in document.RootElement.GetProperty("events").EnumerateArray())
                Required(element, "eventId", "revision", "sessionId", "tick", "operatorId", "kind", "locomotiveId", "milesInterval", "hoursInterval", "workOrderId", "mechanicRevision");
            // A JSON null literal deserializes to null and is rejected.
            var state = JsonSerializer.Deserialize<NativeSimulationUsageState>(json, Json)
                ?? throw Invalid();
            Validate(state, layoutId);
            return state;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new InvalidDataException("simulation_usage_state_invalid", exception);
        }
    }

    internal static void Validate(NativeSimulationUsageState state, Guid layoutId)
    {
        // Structural rules: schema 1, matching non-empty layout id, initialized arrays, at most
        // 65536 units, Revision equal to event count plus one (3 events means revision 4), finite
        // non-negative counters, and a plan that has at least one valid interval.
        if (state.SchemaVersion != 1 || layoutId == Guid.Empty || state.LayoutId != layoutId
            || state.Units.IsDefault || state.Events.IsDefault || state.Units.Length > 65536
            || state.Revision < 1 || state.UsageSequence < 0 || state.Revision != state.Events.Length + 1L
            || state.Units.Any(unit => unit is null || unit.LocomotiveId == Guid.Empty || !Counter(unit.ScaleMiles)
                || !Counter(unit.RunSeconds) || unit.LinkedWorkOrderId == Guid.Empty || unit.Plan is { } plan
                && (plan.MilesInterval is null && plan.HoursInterval is null
                    || !SimulationUsageProtocol.ValidInterval(plan.MilesInterval, 1e9)
                    || !SimulationUsageProtocol.ValidInterval(plan.HoursInterval, 1e6))))
            throw Invalid();
        // Locomotive ids must be unique across units.
        if (state.Units.Select(unit => unit.LocomotiveId).Distinct().Count() != state.Units.Length) throw Invalid();
        var units = state.Units.Select(unit => unit.LocomotiveId).ToHashSet();
        var eventIds = new HashSet<Guid>();
        // open maps each locomotive to its currently linked work order; openWorkOrders is never
        // shrunk, so a work order id can be linked only once in the whole log.
        var open = new Dictionary<Guid, Guid>();
        var openWorkOrders = new HashSet<Guid>();
        var plans = new Dictionary<Guid, SimulationUsagePlan?>();
        var credits = new Dictionary<Guid, SimulationUsageEvent>();
        // Pre-incremented below, so the first event must carry revision 2, matching the Revision =
        // events + 1 rule.
        long expectedRevision = 1;
        foreach (var entry in state.Events)
        {
            if (entry is null || entry.EventId == Guid.Empty || !eventIds.Add(entry.EventId)
                || entry.Revision != ++expectedRevision
                || entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty || entry.Tick < 0
                || !units.Contains(entry.LocomotiveId)) throw Invalid();
            // A configure event replaces the locomotive's plan; both intervals null clears it to
            // null.
            if (entry.Kind == "configure")
            {
                if (entry.WorkOrderId is not null || entry.MechanicRevision is not null
                    || !SimulationUsageProtocol.ValidInterval(entry.MilesInterval, 1e9)
                    || !SimulationUsageProtocol.ValidInterval(entry.HoursInterval, 1e6))
                    throw Invalid();
                plans[entry.LocomotiveId] = entry.MilesInterval is null && entry.HoursInterval is null
                    ? null : new(entry.MilesInterval, entry.HoursInterval);
                continue;
            }
            // Every other kind carries no intervals but needs a non-empty work order and a
            // mechanic revision of at least 1.
            if (entry.MilesInterval is not null || entry.HoursInterval is not null || entry.WorkOrderId is null || entry.WorkOrderId == Guid.Empty
                || entry.MechanicRevision is null or < 1) throw Invalid();
            switch (entry.Kind)
            {
                case "open-maintenance" or "link-maintenance":
                    // Fails if the locomotive already has an open link or the work order was
                    // linked before.
                    if (!open.TryAdd(entry.LocomotiveId, entry.WorkOrderId.Value) || !openWorkOrders.Add(entry.WorkOrderId.Value))
                        throw Invalid();
                    break;
                case "maintenance-credited":
                    // A credit must close the exact work order open for that locomotive; only the
                    // latest credit per locomotive is kept for the snapshot check.
                    if (!open.Remove(entry.LocomotiveId, out var opened) || opened != entry.WorkOrderId) throw Invalid();
                    credits[entry.LocomotiveId] = entry;
                    break;
                default:
                    throw Invalid();
            }
        }
        foreach (var unit in state.Units)
        {
            // The stored plan and link must equal what replay produced; a never-configured
            // locomotive must have no plan and an unlinked one no link.
            if (unit.Plan != plans.GetValueOrDefault(unit.LocomotiveId)
                || unit.LinkedWorkOrderId != (open.TryGetValue(unit.LocomotiveId, out var linked) ? linked : null))
                throw Invalid();
            if (unit.LastMaintenance is { } credit)
            {
                // The stored credit must mirror the last credited event, with a usage sequence and
                // counters not beyond the unit's current values.
                if (!credits.TryGetValue(unit.LocomotiveId, out var entry) || credit.WorkOrderId != entry.WorkOrderId
                    || credit.MechanicRevision != entry.MechanicRevision || credit.MechanicEventId == Guid.Empty
                    || credit.SessionId != entry.SessionId || credit.Tick != entry.Tick || credit.OperatorId != entry.OperatorId
                    || credit.UsageSequence < 0 || credit.UsageSequence > state.UsageSequence || !Counter(credit.ScaleMiles)
                    || !Counter(credit.RunSeconds) || credit.ScaleMiles > unit.ScaleMiles || credit.RunSeconds > unit.RunSeconds)
                    throw Invalid();
            }
            else if (credits.ContainsKey(unit.LocomotiveId)) throw Invalid();
        }
        // Capacity limits use a distinct error code: at most 256 planned units, events plus open
        // links at most 256, and serialized size within CapacityBytes.
        if (state.Units.Count(unit => unit.Plan is not null) > 256 || state.Events.Length + open.Count > 256
            || JsonSerializer.SerializeToUtf8Bytes(state, Json).Length > CapacityBytes(state.Units.Length))
            throw new InvalidDataException("simulation_usage_capacity_exceeded");
    }

    /// <summary>
    /// Returns null with next left null when nothing applies, an error code when the credit is
    /// refused, and null with next set on success.
    /// </summary>
    internal static string? PrepareMaintenanceCredit(
        NativeSimulationUsageState usage,
        NativeSimulationMechanicState nextMechanic,
        SimulationMechanicEvent release,
        Guid layoutId,
        out NativeSimulationUsageState? next)
    {
        next = null;
        if (release.Kind != "release-to-service") return null;
        // Single throws if the released work order does not appear exactly once in
        // nextMechanic.Work.
        var work = nextMechanic.Work.Single(row => row.WorkOrderId == release.WorkOrderId);
        var unit = usage.Units.SingleOrDefault(row => row.LocomotiveId == work.LocomotiveId);
        // Releases of work not linked to a usage unit leave usage unchanged.
        if (unit is null || unit.LinkedWorkOrderId != work.WorkOrderId) return null;
        if (work.WorkKind != "maintenance") return "simulation_usage_active_maintenance_required";
        // The credit snapshots the unit's current counters and the current usage sequence, tying
        // it to the release event's identity.
        var credit = new SimulationUsageMaintenanceCredit(
            work.WorkOrderId, release.EventId, release.Revision, release.SessionId, release.Tick,
            release.OperatorId, usage.UsageSequence, unit.ScaleMiles, unit.RunSeconds);
        unit = unit with { LinkedWorkOrderId = null, LastMaintenance = credit };
        // The event's revision equals the new state's Revision, which keeps the replay numbering
        // consistent.
        var entry = new SimulationUsageEvent(
            Guid.NewGuid(), usage.Revision + 1, release.SessionId, release.Tick, release.OperatorId,
            "maintenance-credited", unit.LocomotiveId, null, null, work.WorkOrderId, release.Revision);
        // Units are re-sorted by locomotive id after replacing the credited one.
        next = new NativeSimulationUsageState(
            1, layoutId, usage.Revision + 1, usage.UsageSequence,
            usage.Units.Select(row => row.LocomotiveId == unit.LocomotiveId ? unit : row)
                .OrderBy(row => row.LocomotiveId).ToImmutableArray(), usage.Events.Add(entry));
        // Any validation failure, such as the event limit being reached, turns into its message
        // code with next cleared.
        try { Validate(next, layoutId); return null; }
        catch (InvalidDataException exception) { next = null; return exception.Message; }
    }

    internal static void ValidateMechanicLinks(NativeSimulationUsageState usage, NativeSimulationMechanicState mechanic, Guid layoutId)
    {
        // Work items come from the mechanic state projected for this layout.
        var work = NativeSimulationMechanicState.Project(mechanic, layoutId).Work;
        foreach (var entry in usage.Events.Where(row => row.WorkOrderId is not null))
        {
            var item = work.SingleOrDefault(row => row.WorkOrderId == entry.WorkOrderId);
            // Each event naming a work order must match a maintenance item for the same locomotive
            // and not reference a mechanic revision newer than the mechanic state.
            if (item is null || item.LocomotiveId != entry.LocomotiveId || item.WorkKind != "maintenance"
                || entry.MechanicRevision > mechanic.Revision) throw new InvalidDataException("simulation_usage_maintenance_history_invalid");
            // An open-maintenance event must match the work item's first mechanic event;
            // link-maintenance events get only the general check above.
            if (entry.Kind == "open-maintenance" && (item.Events[0].Revision != entry.MechanicRevision
                || item.Events[0].SessionId != entry.SessionId || item.Events[0].Tick != entry.Tick || item.Events[0].OperatorId != entry.OperatorId))
                throw new InvalidDataException("simulation_usage_maintenance_history_invalid");
            // A credited event must match some release-to-service event of that work item.
            if (entry.Kind == "maintenance-credited" && !item.Events.Any(row => row.Kind == "release-to-service"
                && row.Revision == entry.MechanicRevision && row.SessionId == entry.SessionId && row.Tick == entry.Tick
                && row.OperatorId == entry.OperatorId)) throw new InvalidDataException("simulation_usage_maintenance_history_invalid");
        }
        foreach (var unit in usage.Units)
        {
            // A current link must point at maintenance work for this locomotive that is not yet
            // released.
            if (unit.LinkedWorkOrderId is { } link && !work.Any(row => row.WorkOrderId == link && row.LocomotiveId == unit.LocomotiveId
                && row.WorkKind == "maintenance" && row.Status != "released"))
                throw new InvalidDataException("simulation_usage_maintenance_history_invalid");
            // The stored credit must match one specific release-to-service event, including its
            // event id.
            if (unit.LastMaintenance is { } credit && !work.Any(row => row.WorkOrderId == credit.WorkOrderId
                && row.LocomotiveId == unit.LocomotiveId && row.WorkKind == "maintenance"
                && row.Events.Any(entry => entry.EventId == credit.MechanicEventId && entry.Kind == "release-to-service"
                    && entry.Revision == credit.MechanicRevision && entry.SessionId == credit.SessionId
                    && entry.Tick == credit.Tick && entry.OperatorId == credit.OperatorId)))
                throw new InvalidDataException("simulation_usage_maintenance_history_invalid");
        }
    }
    private static bool Counter(double value) => double.IsFinite(value) && value >= 0;
    private static InvalidDataException Invalid() => new("simulation_usage_state_invalid");
    /// <summary>
    /// Checks presence only, so a property with a null value still passes.
    /// </summary>
    private static void Required(JsonElement row, params string[] names)
    {
        if (row.ValueKind is not JsonValueKind.Object || names.Any(name => !row.TryGetProperty(name, out _))) throw Invalid();
    }
    /// <summary>
    /// Walks every object and array recursively; names compare ordinally, so names differing only
    /// in case are not duplicates.
    /// </summary>
    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind is JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw Invalid(); CheckProperties(property.Value); }
        }
        else if (element.ValueKind is JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) CheckProperties(item);
    }
}
