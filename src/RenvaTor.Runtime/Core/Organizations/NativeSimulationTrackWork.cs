/*
 * Loads and checks the saved state of simulated track work for one layout, and rejects any state
 * that cannot be replayed. Read checks the raw JSON shape, deserializes it and then calls
 * Validate. Validate replays every event through Project and then applies size and revision
 * budgets. Project rebuilds each work item from the events of all items, taken together in
 * sequence order. It enforces claim ownership and the status order requested, protected, working,
 * clear-reported, released, with cancel allowed only from requested.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Stored form of one work item; unknown JSON members are rejected.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTrackWork(
    [property: JsonRequired] Guid WorkId,
    [property: JsonRequired] ImmutableArray<Guid> BlockIds,
    [property: JsonRequired] string Description,
    [property: JsonRequired] ImmutableArray<SimulationTrackWorkEvent> Events);

/// <summary>
/// Root of the persisted state, with one Work entry per work item in stored order.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTrackWorkState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeSimulationTrackWork> Work)
{
    /// <summary>
    /// Upper bound in UTF-8 bytes, applied both to the incoming text and to the reserve that
    /// Validate projects.
    /// </summary>
    internal const int MaximumBytes = 262144;
    /// <summary>
    /// Web defaults give camelCase names, which the raw property checks in Read rely on; names must
    /// match exactly and numbers must not be quoted.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false, NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 12
    };
    internal static NativeSimulationTrackWorkState Read(string json, Guid layoutId)
    {
        // This throws before the try, so it leaves as the same invalid-state exception that the
        // catch filter produces.
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
            // Duplicate keys at any depth are rejected before the typed deserializer sees the
            // text.
            CheckProperties(document.RootElement);
            // A missing "work" key throws KeyNotFoundException and a non-array value throws
            // InvalidOperationException; the catch below maps both to invalid state.
            foreach (var work in document.RootElement.GetProperty("work").EnumerateArray())
            {
                Required(work, "workId", "blockIds", "description", "events");
                foreach (var entry in work.GetProperty("events").EnumerateArray()) Required(entry, "eventId", "sequence", "workId", "sessionId", "tick", "operatorId", "assignmentGeneration", "action", "role", "text");
            }
            var state = JsonSerializer.Deserialize<NativeSimulationTrackWorkState>(json, Json) ?? throw Invalid();
            Validate(state, layoutId);
            return state;
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { throw new InvalidDataException("simulation_track_work_state_invalid", exception); }
    }
    /// <summary>
    /// Reserves room for the events each unfinished item can still receive. For example, one item
    /// in "requested" adds 4*3600+1200 = 15600 bytes and 4+2 = 6 snapshots.
    /// </summary>
    internal static void Validate(NativeSimulationTrackWorkState state, Guid layoutId)
    {
        var projected = Project(state, layoutId);
        long growth = 0;
        long changedSnapshots = 0;
        foreach (var work in projected.Where(row => !SimulationTrackWorkProtocol.Finished(row.Status)))
        {
            var remaining = RemainingEvents(work.Status);
            growth += (remaining * 3600L) + 1200L;
            changedSnapshots += remaining + 2;
        }
        // The three capacity limits are at most 64 items, projected revision (Revision - 1 +
        // snapshots) of at most 1024, and serialized size plus reserve within MaximumBytes.
        if (state.Work.Length > 64 || state.Revision - 1 + changedSnapshots > 1024L || JsonSerializer.SerializeToUtf8Bytes(state, Json).LongLength + growth > MaximumBytes) throw Capacity();
    }
    internal static ImmutableArray<SimulationTrackWork> Project(NativeSimulationTrackWorkState state, Guid layoutId)
    {
        // The caller's layout must be non-empty and match the stored one.
        if (state.SchemaVersion != 1 || layoutId == Guid.Empty || state.LayoutId != layoutId || state.Work.IsDefault) throw Invalid();
        var works = new Dictionary<Guid, SimulationTrackWork>();
        var assignments = new Dictionary<Guid, (Guid Session, Guid Operator)>();
        var eventIds = new HashSet<Guid>();
        foreach (var work in state.Work)
        {
            // Each item needs a unique non-empty id, 1 to 64 distinct non-empty block ids, valid
            // text, and at least one event, all of whose events point back to it.
            if (work is null || work.WorkId == Guid.Empty || work.BlockIds.IsDefaultOrEmpty || work.BlockIds.Length > 64 || work.BlockIds.Any(id => id == Guid.Empty) || work.BlockIds.Distinct().Count() != work.BlockIds.Length || !SimulationTrackWorkProtocol.ValidText(work.Description) || work.Events.IsDefaultOrEmpty || work.Events.Any(entry => entry is null || entry.WorkId != work.WorkId) || !works.TryAdd(work.WorkId, new SimulationTrackWork(work.WorkId, work.BlockIds, work.Description, "requested", null, 0, ImmutableArray<string>.Empty, ImmutableArray<SimulationTrackWorkEvent>.Empty))) throw Invalid();
        }
        // Sequences must run 2, 3, 4 and so on without gaps or repeats, because of the
        // pre-increment. With three events (2, 3, 4), Revision must be 4, and with no work it must
        // be 1.
        var expected = 1L;
        foreach (var entry in state.Work.SelectMany(work => work.Events).OrderBy(entry => entry.Sequence))
        {
            // Events for an item that is already finished are rejected.
            if (entry is null || !works.TryGetValue(entry.WorkId, out var work) || !eventIds.Add(entry.EventId) ||
                entry.EventId == Guid.Empty || entry.Sequence != ++expected || entry.Tick < 0 ||
                entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty ||
                entry.AssignmentGeneration < 0 || entry.Role != SimulationTrackWorkProtocol.Role(entry.Action) ||
                SimulationTrackWorkProtocol.Finished(work.Status))
                throw Invalid();
            var request = entry.Action == "request";
            // Rebuilds the command each event implies, using sequence minus one, and checks it
            // with the shared protocol rules. A claim is checked against the generation it
            // replaced.
            var command = new SimulationTrackWorkCommand(
                request ? entry.SessionId : entry.SessionId, entry.Sequence - 1, entry.Action, request ? work.WorkId : work.WorkId,
                request ? null : entry.Action == "claim" ? entry.AssignmentGeneration - 1 : entry.AssignmentGeneration,
                request ? work.BlockIds : default, entry.Text, entry.Action is not ("request" or "claim" or "release-assignment"));
            if (!SimulationTrackWorkProtocol.ValidCommand(command)) throw Invalid();
            if (request)
            {
                // A request must be the item's first event, at generation 0, and its text must
                // repeat the description.
                if (!work.Events.IsEmpty || entry.AssignmentGeneration != 0 || entry.Text != work.Description) throw Invalid();
            }
            else if (work.Events.IsEmpty || work.Events[0].Action != "request")
            {
                throw Invalid();
            }
            else if (entry.Action == "claim")
            {
                // Each claim bumps the generation by exactly one and records the claiming session
                // and operator as owner.
                if (entry.AssignmentGeneration != work.AssignmentGeneration + 1) throw Invalid();
                work = work with { AssignmentGeneration = entry.AssignmentGeneration };
                assignments[work.WorkId] = (entry.SessionId, entry.OperatorId);
            }
            else
            {
                // Every other action must come from the current owner at the current generation.
                if (entry.AssignmentGeneration != work.AssignmentGeneration || !assignments.TryGetValue(work.WorkId, out var owner) || owner.Session != entry.SessionId || owner.Operator != entry.OperatorId) throw Invalid();
                if (entry.Action == "release-assignment") assignments.Remove(work.WorkId);
            }
            work = entry.Action switch
            {
                "protect" when work.Status == "requested" => work with { Status = "protected" },
                "start" when work.Status == "protected" => work with { Status = "working" },
                "report-clear" when work.Status == "working" => work with { Status = "clear-reported" },
                "release-protection" when work.Status == "clear-reported" => work with { Status = "released" },
                "cancel" when work.Status == "requested" => work with { Status = "cancelled" },
                "request" or "claim" or "release-assignment" => work,
                _ => throw Invalid()
            };
            // Finishing an item drops its owner.
            if (SimulationTrackWorkProtocol.Finished(work.Status)) assignments.Remove(work.WorkId);
            works[work.WorkId] = work with { Events = work.Events.Add(entry) };
        }
        if (state.Revision != expected || works.Values.Any(work => work.Events.Length == 0)) throw Invalid();
        // Returns the items in their stored order, not in event order.
        return [.. state.Work.Select(work => works[work.WorkId])];
    }
    /// <summary>
    /// Counts the events still needed to reach "released"; finished or unknown statuses count 0.
    /// </summary>
    internal static int RemainingEvents(string status) => status switch { "requested" => 4, "protected" => 3, "working" => 2, "clear-reported" => 1, _ => 0 };
    private static InvalidDataException Invalid() => new("simulation_track_work_state_invalid");
    private static InvalidDataException Capacity() => new("simulation_track_work_capacity_exceeded");
    private static void Required(JsonElement row, params string[] names)
    {
        // Only checks that the keys are present, so explicit nulls pass here and are left to the
        // later checks.
        if (row.ValueKind != JsonValueKind.Object || names.Any(name => !row.TryGetProperty(name, out _))) throw Invalid();
    }
    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw Invalid(); CheckProperties(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) CheckProperties(item);
    }
}
