/*
 * Loads and checks a saved JSON snapshot of industry work for one layout. Read limits the size,
 * then walks the parsed document to reject repeated property names and missing keys at each
 * checked level, deserializes with strict options and hands the record to Validate. Validate
 * checks every work entry against the cycle log. It replays the car assignments in array order to
 * derive each car's expected load state, then requires the stored cars, revision and cycles to
 * agree. It also reserves headroom for cycles and growth that active work may still need under the
 * byte limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationIndustryState([property: JsonRequired] int SchemaVersion, [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision, [property: JsonRequired] ImmutableArray<NativeSimulationIndustryWork> Work,
    [property: JsonRequired] ImmutableArray<SimulationIndustryCarState> Cars, [property: JsonRequired] ImmutableArray<SimulationIndustryCycle> Cycles)
{
    /// <summary>
    /// Web defaults give camelCase names, which the key lists in Read match. Strict number handling
    /// rejects quoted numbers, and the depth of 12 matches the document parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 12 };
    /// <summary>
    /// 262144 bytes is 256 KiB. It bounds both the incoming text and the projected future size in
    /// Validate.
    /// </summary>
    internal const int MaximumBytes = 262144;
    internal static NativeSimulationIndustryState Read(string json, Guid layoutId)
    {
        // Counts UTF-8 bytes rather than characters, so multi-byte text is measured at its encoded
        // size.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaximumBytes) throw Invalid();
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
            // This pre-pass rejects a repeated property name at any depth, so a duplicate cannot
            // be resolved silently by the deserializer.
            CheckProperties(document.RootElement);
            var root = document.RootElement;
            // Nested key presence is checked here explicitly; the finished fields are left out, so
            // they may be absent.
            foreach (var entry in root.GetProperty("work").EnumerateArray()) {
                var work = entry.GetProperty("work"); Required(work, "service", "startedSessionId", "startedBy", "startedTick", "dwellCycles",
                    "remainingCycles", "status"); Required(work.GetProperty("service"), "workId", "industryNodeId", "cutId", "carIds", "edgeId", "fromMm",
                        "toMm", "operation", "commodity", "minimumCycles", "maximumCycles"); }
            foreach (var entry in root.GetProperty("cars").EnumerateArray()) Required(entry, "rollingStockId", "loadState", "commodity");
            foreach (var entry in root.GetProperty("cycles").EnumerateArray()) Required(entry, "sequence", "sessionId", "operatorId", "tickSequence",
                "operationsTime");
            // A non-object root or a missing array has already thrown inside GetProperty, so the
            // null fallback only guards the deserializer's own result.
            var state = JsonSerializer.Deserialize<NativeSimulationIndustryState>(json, Json) ?? throw Invalid();
            Validate(state, layoutId); return state;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) {
            throw new InvalidDataException("simulation_industry_state_invalid", error); }
    }
    internal static void Validate(NativeSimulationIndustryState state, Guid layoutId)
    {
        if (state.SchemaVersion != 1 || layoutId == Guid.Empty || state.LayoutId != layoutId || state.Work.IsDefault || state.Cars.IsDefault ||
            state.Cycles.IsDefault) throw Invalid();
        // Exceeding a count limit raises the capacity code instead of the invalid code, so callers
        // can tell the two apart.
        if (state.Work.Length > 128 || state.Cars.Length > 1024 || state.Cycles.Length > 512) throw Capacity();
        // works catches duplicate work ids, assigned holds cars still held by non-terminal work,
        // and expectedCars tracks each car's latest derived state.
        var works = new HashSet<Guid>(); var assigned = new HashSet<Guid>();
        var expectedCars = new Dictionary<Guid, SimulationIndustryCarState>(); var completed = 0;
        foreach (var entry in state.Work)
        {
            var work = entry?.Work;
            // StartedCycleSequence may range from 0 to the current cycle count.
            if (work is null || !ValidService(work.Service) || !works.Add(work.Service.WorkId) || work.StartedSessionId == Guid.Empty ||
                work.StartedBy == Guid.Empty || work.StartedTick < 0 || work.DwellCycles < work.Service.MinimumCycles ||
                work.DwellCycles > work.Service.MaximumCycles || entry.StartedCycleSequence < 0 || entry.StartedCycleSequence > state.Cycles.Length ||
                work.Status is not ("working" or "ready" or "completed" or "cancelled")) throw Invalid();
            var terminal = work.Status is "completed" or "cancelled";
            // Terminal work needs all finish fields, with a finish sequence between the start and
            // the cycle count. Non-terminal work must have none of them.
            if (terminal) {
                completed++; if (work.FinishedSessionId is null || work.FinishedSessionId == Guid.Empty || work.FinishedBy is null ||
                    work.FinishedBy == Guid.Empty ||
                    work.FinishedTick is null or < 0 || entry.FinishedCycleSequence is not { } finishedSequence ||
                    finishedSequence < entry.StartedCycleSequence || finishedSequence > state.Cycles.Length) throw Invalid(); }
            else if (work.FinishedSessionId is not null || work.FinishedBy is not null || work.FinishedTick is not null ||
                entry.FinishedCycleSequence is not null) throw Invalid();
            // Example: started at 2, five cycles logged, not finished, dwell 4. Elapsed is 3 and
            // remaining must be 1, so the status must be working. With dwell 3, remaining is 0 and
            // the status must be ready.
            var finished = entry.FinishedCycleSequence ?? state.Cycles.Length; var elapsed = finished - entry.StartedCycleSequence;
            if (work.RemainingCycles != Math.Max(0, work.DwellCycles - elapsed) || work.Status == "working" && work.RemainingCycles == 0 ||
                work.Status is "ready" or "completed" && work.RemainingCycles != 0) throw Invalid();
            // Order matters: a car's first use fixes its incoming state, and later work must
            // expect the state left behind. For example, a completed load leaves the car loaded,
            // so a later unload of the same commodity matches.
            foreach (var id in work.Service.CarIds) { if (assigned.Contains(id)) throw Invalid(); var incoming = Incoming(work.Service, id);
                if (!expectedCars.TryAdd(id, incoming) && expectedCars[id] != incoming) throw Invalid(); if (!terminal) assigned.Add(id); if
                    (work.Status == "completed") expectedCars[id] = Outgoing(work.Service, id); }
        }
        // Revision must equal 1 plus works, cycles and completed entries. For example, two works
        // with one completed and three cycles gives 7. Remove makes each car id match only once,
        // so duplicate car rows fail.
        if (state.Revision != 1L + state.Work.Length + state.Cycles.Length + completed || state.Cars.Length != expectedCars.Count ||
            state.Cars.Any(car => car is null || !expectedCars.Remove(car.RollingStockId, out var expected) || car != expected))
            throw Invalid();
        for (var index = 0; index < state.Cycles.Length; index++) {
            // Cycles must be numbered 1 to n with no gaps and must carry UTC times.
            var cycle = state.Cycles[index]; if (cycle is null || cycle.Sequence != index + 1 || cycle.SessionId == Guid.Empty ||
                cycle.OperatorId == Guid.Empty || cycle.TickSequence < 0 || cycle.OperationsTime == DateTimeOffset.MinValue ||
                cycle.OperationsTime.Offset != TimeSpan.Zero) throw Invalid(); }
        var active = state.Work.Where(entry => entry.Work.Status is "working" or "ready").ToArray();
        // Headroom: the longest remaining dwell must fit under 512 cycles. Size must allow 384
        // bytes per future cycle and 256 per active work. Remaining 3 and 5 reserve 5*384+2*256 =
        // 2432 bytes.
        var maximumRemoval = active.Select(entry => entry.Work.RemainingCycles).DefaultIfEmpty(0).Max();
        if (maximumRemoval > 512 - state.Cycles.Length || JsonSerializer.SerializeToUtf8Bytes(state, Json).Length + maximumRemoval * 384L +
            active.Length * 256L > MaximumBytes) throw Capacity();
    }
    /// <summary>
    /// Car ids must be non-empty, distinct and at most 1024. The span needs ToMm &gt; FromMm &gt;=
    /// 0. The commodity is trimmed, at most 128 chars and free of control characters, with cycles
    /// between 0 and 365.
    /// </summary>
    internal static bool ValidService(SimulationIndustryServiceRequest service) => service is not null && service.WorkId != Guid.Empty &&
        service.IndustryNodeId != Guid.Empty && service.CutId != Guid.Empty && service.SpotId != Guid.Empty &&
        service.EdgeId != Guid.Empty && service.CarIds is { IsDefaultOrEmpty: false, Length: <= 1024 } carIds && carIds.All(id => id != Guid.Empty) &&
        carIds.Distinct().Count() == carIds.Length && double.IsFinite(service.FromMm) && double.IsFinite(service.ToMm) && service.FromMm >= 0 &&
        service.ToMm > service.FromMm && service.Operation is "load" or "unload" && !string.IsNullOrWhiteSpace(service.Commodity) &&
        service.Commodity.Length <= 128 && service.Commodity == service.Commodity.Trim() && !service.Commodity.Any(char.IsControl) &&
        service.MinimumCycles >= 0 && service.MaximumCycles >= service.MinimumCycles && service.MaximumCycles <= 365;
    /// <summary>
    /// A load expects an empty car and leaves it loaded with the commodity; an unload expects and
    /// produces the reverse.
    /// </summary>
    internal static SimulationIndustryCarState Incoming(SimulationIndustryServiceRequest service, Guid id) =>
        service.Operation == "load" ? new(id, "empty", null) : new(id, "loaded", service.Commodity);
    internal static SimulationIndustryCarState Outgoing(SimulationIndustryServiceRequest service, Guid id) =>
        service.Operation == "load" ? new(id, "loaded", service.Commodity) : new(id, "empty", null);
    private static InvalidDataException Invalid() => new("simulation_industry_state_invalid");
    private static InvalidDataException Capacity() => new("simulation_industry_capacity_exceeded");
    /// <summary>
    /// Fails unless the row is an object that has every listed name.
    /// </summary>
    private static void Required(JsonElement row, params string[] names) { if (row.ValueKind != JsonValueKind.Object || names.Any(name =>
        !row.TryGetProperty(name, out _))) throw Invalid(); }
    private static void CheckProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Ordinal comparison treats names differing only in case as distinct; the disallowed
            // unmapped members reject the stray one afterwards.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw Invalid(); CheckProperties(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) CheckProperties(item);
    }
}
/// <summary>
/// Positions a work entry in the cycle log. FinishedCycleSequence must be present as a key but may
/// be null for unfinished work.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationIndustryWork([property: JsonRequired] SimulationIndustryWork Work,
    [property: JsonRequired] long StartedCycleSequence, [property: JsonRequired] long? FinishedCycleSequence);
