/*
 * Holds the stored mechanic work-order log for one layout and rebuilds its current state by
 * replaying the events. Read bounds and pre-checks the raw JSON, deserializes it with strict
 * options, then calls Validate, which runs Project and applies capacity limits. Project replays
 * the events of all work orders in one global revision order, enforcing claims, protections and
 * status steps. It returns the per-order work, the per-locomotive conditions and the active
 * protections. Rule breaks surface as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationMechanicState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeSimulationMechanicWork> Work)
{
    /// <summary>
    /// Caps both the raw input in Read and, in Validate, the serialized size plus the reserved
    /// allowance.
    /// </summary>
    internal const int MaximumBytes = 131_072;
    /// <summary>
    /// Web defaults give camelCase names. Case-sensitive matching, strict numbers (no quoted
    /// numbers) and disallowed unknown members reject loose input, and MaxDepth is reused for the
    /// pre-parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };
    internal static NativeSimulationMechanicState Read(string json, Guid layoutId)
    {
        // Size is counted in UTF-8 bytes rather than characters, so non-ASCII text counts at its
        // encoded length.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw Invalid();
        try
        {
            // The raw pass runs before typed deserialization so that duplicate keys and missing
            // event keys are caught on the JSON itself.
            using var document = JsonDocument.Parse(json, new() { MaxDepth = Json.MaxDepth });
            CheckProperties(document.RootElement);
            // Each event object must contain every listed key, even one whose value is null. A
            // missing work or events key, or a non-array value, throws KeyNotFoundException or
            // InvalidOperationException, which is wrapped below.
            foreach (var item in document.RootElement.GetProperty("work").EnumerateArray())
                foreach (var row in item.GetProperty("events").EnumerateArray())
                    Required(row, "eventId", "revision", "workOrderId", "sessionId", "tick", "operatorId",
                        "assignmentGeneration", "kind", "text", "outcome", "serviceability", "maximumSpeedMph");
            var parsed = JsonSerializer.Deserialize<NativeSimulationMechanicState>(json, Json) ?? throw Invalid();
            Validate(parsed, layoutId);
            return parsed;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Parser and lookup failures are wrapped under the same code Invalid uses. An
            // InvalidDataException from the checks is not in the filter and passes through
            // unchanged.
            throw new InvalidDataException("simulation_mechanic_state_invalid", exception);
        }
    }
    /// <summary>
    /// Replays first, so capacity is computed only for a consistent log; the projection is used
    /// here only for statuses.
    /// </summary>
    internal static void Validate(NativeSimulationMechanicState state, Guid layoutId)
    {
        var projected = Project(state, layoutId);
        var renderableEvents = 0L;
        var renderableWork = 0L;
        foreach (var work in projected.Work.Where(row => row.Status != "released"))
        {
            // Each unreleased order reserves room for later events: reported gets 3 units,
            // test-passed gets 1, others get 2. For example, one reported order adds 3*3600+3000 =
            // 13800 bytes and 3+5 = 8 revisions.
            var units = work.Status == "reported" ? 3 : work.Status == "test-passed" ? 1 : 2;
            renderableEvents += units * 3600L + 3000L;
            renderableWork += units + 5;
        }
        // At most 32 orders are allowed. The event count (Revision - 1) plus reserved revisions
        // must be at most 512, and the serialized size plus reserved bytes must stay within
        // MaximumBytes.
        if (state.Work.Length > 32 ||
            state.Revision - 1L + renderableWork > 512L ||
            JsonSerializer.SerializeToUtf8Bytes(state, Json).Length + renderableEvents > MaximumBytes)
            throw new InvalidDataException("simulation_mechanic_capacity_exceeded");
    }
    internal static (ImmutableArray<SimulationMechanicWork> Work, ImmutableArray<SimulationMechanicCondition> Conditions,
        ImmutableArray<SimulationMechanicProtection> Protections) Project(
        NativeSimulationMechanicState state, Guid layoutId)
    {
        if (state.SchemaVersion != 1 || layoutId == Guid.Empty || state.LayoutId != layoutId || state.Work.IsDefault)
            throw Invalid();
        var works = new Dictionary<Guid, SimulationMechanicWork>();
        var protections = new Dictionary<Guid, SimulationMechanicProtection>();
        var conditions = new Dictionary<Guid, SimulationMechanicCondition>();
        // openLocomotives keeps at most one unreleased order per locomotive, and owners holds the
        // latest claimer of each order.
        var openLocomotives = new Dictionary<Guid, Guid>();
        var owners = new Dictionary<Guid, Guid>();
        var eventIds = new HashSet<Guid>();
        // Registers each order as an empty "reported" projection at generation 0. Duplicate
        // WorkOrderIds fail TryAdd, and every event must carry its parent's WorkOrderId.
        foreach (var work in state.Work)
        {
            if (work is null || work.WorkOrderId == Guid.Empty || work.LocomotiveId == Guid.Empty ||
                work.Events.IsDefaultOrEmpty || !SimulationMechanicProtocol.WorkKinds.Contains(work.WorkKind) ||
                !SimulationMechanicProtocol.SystemAreas.Contains(work.SystemArea) ||
                work.Events.Any(entry => entry is null || entry.WorkOrderId != work.WorkOrderId) ||
                !works.TryAdd(work.WorkOrderId, new(
                    work.WorkOrderId, work.LocomotiveId, work.WorkKind, work.SystemArea, "reported", null, 0,
                    ImmutableArray<SimulationMechanicEvent>.Empty, ImmutableArray<string>.Empty, null)))
                throw Invalid();
        }
        // Revisions run across all orders: the first event must be 2 and each later one 1 higher.
        // So three events must be 2, 3 and 4, and state.Revision must then be 4.
        long version = 1;
        foreach (var entry in state.Work.SelectMany(work => work.Events).OrderBy(entry => entry.Revision))
        {
            // A released order accepts no further events.
            if (entry is null || !works.TryGetValue(entry.WorkOrderId, out var work) || !eventIds.Add(entry.EventId) ||
                entry.EventId == Guid.Empty || entry.Revision != ++version || entry.Tick < 0 || entry.SessionId == Guid.Empty ||
                entry.OperatorId == Guid.Empty || entry.AssignmentGeneration < 0 || work.Status == "released") throw Invalid();
            var creation = entry.Kind == "create";
            // Rebuilds the command that produced the event, which expected the prior revision. A
            // claim expected the generation before its own; create carries no generation but
            // supplies the locomotive, kind and area.
            var command = new SimulationMechanicCommand(
                entry.SessionId, entry.Revision - 1, entry.Kind, work.LocomotiveId, work.WorkOrderId,
                creation ? null : entry.Kind == "claim" ? entry.AssignmentGeneration - 1 : entry.AssignmentGeneration,
                creation ? work.LocomotiveId : null,
                creation ? work.WorkKind : null, creation ? work.SystemArea : null,
                entry.Text, entry.Outcome, entry.Serviceability, entry.MaximumSpeedMph, true);
            if (!SimulationMechanicProtocol.ValidCommand(command)) throw Invalid();
            if (creation)
            {
                // Create must be the order's first event, at generation 0, and it fails while the
                // locomotive already has an unreleased order.
                if (work.Events.Length != 0 || entry.AssignmentGeneration != 0 || !openLocomotives.TryAdd(work.LocomotiveId, work.WorkOrderId))
                    throw Invalid();
                conditions[work.LocomotiveId] = new(work.LocomotiveId, "held", null, work.WorkOrderId, entry.Text);
            }
            else
            {
                // work is the accumulating projection, so its Events are only those already
                // replayed.
                if (work.Events.Length == 0 || work.Events[0].Kind != "create") throw Invalid();
                if (entry.Kind == "claim")
                {
                    // A claim raises the generation by exactly one and makes the claimer the
                    // owner. For example, the first claim after create must carry 1.
                    if (entry.AssignmentGeneration != work.AssignmentGeneration + 1) throw Invalid();
                    work = work with { AssignmentGeneration = entry.AssignmentGeneration };
                    owners[work.WorkOrderId] = entry.OperatorId;
                }
                else if (entry.AssignmentGeneration != work.AssignmentGeneration ||
                    !owners.TryGetValue(work.WorkOrderId, out var owner) ||
                    (entry.Kind != "release-protection" && owner != entry.OperatorId)) throw Invalid();
            }
            switch (entry.Kind)
            {
                case "protect":
                    // An order holds at most one protection at a time.
                    if (!protections.TryAdd(work.WorkOrderId, new(work.WorkOrderId, work.LocomotiveId, entry.OperatorId))) throw Invalid();
                    break;
                case "release-protection":
                    if (!protections.Remove(work.WorkOrderId, out var protection) || protection.OwnerOperatorId != entry.OperatorId) throw Invalid();
                    break;
                case "diagnose": case "record-repair": case "test":
                    // These steps need the acting operator to hold the protection, and only
                    // diagnose may follow the reported status.
                    if (!protections.TryGetValue(work.WorkOrderId, out var owner) || owner.OwnerOperatorId != entry.OperatorId ||
                        entry.Kind != "diagnose" && work.Status == "reported") throw Invalid();
                    work = work with { Status = entry.Kind == "diagnose" ? "diagnosed" :
                        entry.Kind == "record-repair" ? "repair-recorded" : entry.Outcome == "passed" ? "test-passed" : "test-failed" };
                    break;
                case "release-to-service":
                    // Needs a passing test and no held protection. It frees the locomotive for a
                    // new create and records the final condition with any speed limit.
                    if (work.Status != "test-passed" || protections.ContainsKey(work.WorkOrderId)) throw Invalid();
                    work = work with { Status = "released" };
                    openLocomotives.Remove(work.LocomotiveId);
                    conditions[work.LocomotiveId] = new(work.LocomotiveId, entry.Serviceability, entry.MaximumSpeedMph, work.WorkOrderId, entry.Text);
                    break;
                // Create and claim have no further effect here.
                default: break;
            }
            // The event is appended only after every check passes.
            works[work.WorkOrderId] = work with { Events = work.Events.Add(entry) };
        }
        // state.Revision must equal the last replayed revision.
        if (state.Revision != version || works.Values.Any(work => work.Events.Length == 0)) throw Invalid();
        // Work keeps input order, while conditions and protections are sorted so the output does
        // not depend on dictionary enumeration.
        return ([..state.Work.Select(work => works[work.WorkOrderId])], [..conditions.Values.OrderBy(row => row.LocomotiveId)],
            [..protections.Values.OrderBy(row => row.WorkOrderId)]);
    }
    private static InvalidDataException Invalid() => new("simulation_mechanic_state_invalid");
    private static void Required(JsonElement row, params string[] names)
    {
        if (row.ValueKind != JsonValueKind.Object || names.Any(name => !row.TryGetProperty(name, out _))) throw Invalid();
    }
    /// <summary>
    /// Rejects any object with a repeated property name, at any depth, using ordinal comparison.
    /// </summary>
    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw Invalid();
                CheckProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) CheckProperties(item);
    }
}
