/*
 * Loads a layout's freight ledger from JSON through three gates: a byte-size check on the raw
 * text, a scan of the parsed tree that rejects repeated property names at any depth, and strict
 * deserialization followed by Validate. Each failure becomes an InvalidDataException, which is
 * capacity-exceeded for counts or serialized size over the limits and invalid for everything else.
 * A JsonException is wrapped rather than passed on. Validate can also be called on its own, so a
 * ledger built in memory is held to the same rules.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The saved freight ledger of one layout: the moves made so far, in sequence, and (before schema
/// 4) the standing cuts that schema 4 turns into engineless trains. Like the formation state it is
/// all-required and fail-closed.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationFreightState(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] Guid LayoutId,
    [property: JsonRequired] long Revision,
    [property: JsonRequired] ImmutableArray<NativeSimulationFreightCut> Cuts,
    [property: JsonRequired] ImmutableArray<SimulationFreightMove> Moves)
{
    /// <summary>
    /// Strict number handling refuses numbers written as quoted strings. Depth 8 matches the
    /// JsonDocument parse in Read, so both passes accept the same nesting.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8
    };

    /// <summary>
    /// MaximumBytes is 524288 bytes of UTF-8. It limits the incoming text and is checked again on
    /// the re-serialized state.
    /// </summary>
    internal const int CurrentSchemaVersion = 4, MaximumBytes = 512 * 1024, MaximumCuts = 128, MaximumMoves = 128;

    /// <summary>A new ledger starts at revision 1 with no cuts and no moves.</summary>
    internal static NativeSimulationFreightState Empty(Guid layoutId) => new(CurrentSchemaVersion, layoutId, 1,
        ImmutableArray<NativeSimulationFreightCut>.Empty, ImmutableArray<SimulationFreightMove>.Empty);

    internal static NativeSimulationFreightState Read(string json, Guid layoutId)
    {
        if (string.IsNullOrWhiteSpace(json) || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes)
            throw new InvalidDataException("simulation_freight_state_invalid");
        try
        {
            // Parsing to a document first gives a tree to scan before the typed read runs. A
            // JsonException from either step is turned into the invalid code below.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
            RejectDuplicateProperties(document.RootElement);
            var state = JsonSerializer.Deserialize<NativeSimulationFreightState>(json, Json)
                ?? throw new InvalidDataException("simulation_freight_state_invalid");
            // Deserialization checks only shape; the match with the requested layout, ranges and
            // uniqueness are checked here.
            Validate(state, layoutId);
            return state;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("simulation_freight_state_invalid", exception);
        }
    }

    /// <summary>
    /// Schema 1 to 4 is read; schema 4 holds no cuts. Moves are numbered 1, 2, 3 … in order, and a
    /// car stands in at most one cut.
    /// </summary>
    internal static void Validate(NativeSimulationFreightState state, Guid layoutId)
    {
        // Revision must be at least 1 and below long.MaxValue, so one more increment cannot
        // overflow. Only schemas before 4 may carry cuts.
        if (state is null || state.SchemaVersion is < 1 or > CurrentSchemaVersion || layoutId == Guid.Empty || state.LayoutId != layoutId ||
            state.Revision is < 1 or >= long.MaxValue || state.Cuts.IsDefault || state.Moves.IsDefault ||
            state.SchemaVersion == CurrentSchemaVersion && !state.Cuts.IsEmpty)
            throw new InvalidDataException("simulation_freight_state_invalid");
        if (state.Cuts.Length > MaximumCuts || state.Moves.Length > MaximumMoves)
            throw new InvalidDataException("simulation_freight_capacity_exceeded");
        var cutIds = new HashSet<Guid>();
        // One set spans all cuts, so a car listed in two cuts fails even if each cut alone is well
        // formed.
        var carIds = new HashSet<Guid>();
        foreach (var cut in state.Cuts)
        {
            if (cut is null || cut.CutId == Guid.Empty || !cutIds.Add(cut.CutId) || cut.CarIds.IsDefaultOrEmpty ||
                !double.IsFinite(cut.LengthMm) || cut.LengthMm <= 0 || cut.Footprint.IsDefault ||
                cut.CarIds.Any(id => id == Guid.Empty || !carIds.Add(id)))
                throw new InvalidDataException("simulation_freight_state_invalid");
        }
        for (int index = 0; index < state.Moves.Length; index++)
        {
            var move = state.Moves[index];
            // Index 0 must hold Sequence 1 and index 2 must hold Sequence 3, so a gap or
            // reordering fails. A move's car list may be empty but not default.
            if (move is null || move.Sequence != index + 1 || move.TrainId == Guid.Empty || move.CarIds.IsDefault)
                throw new InvalidDataException("simulation_freight_state_invalid");
        }
        // A ledger within the count limits can still exceed 512 KiB once serialized with the same
        // options.
        if (JsonSerializer.SerializeToUtf8Bytes(state, Json).Length > MaximumBytes)
            throw new InvalidDataException("simulation_freight_capacity_exceeded");
    }

    /// <summary>
    /// Recurses through objects and arrays. Names are compared ordinally, so "id" and "Id" count as
    /// different.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind is JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("simulation_freight_state_invalid");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind is JsonValueKind.Array)
            foreach (var item in element.EnumerateArray()) RejectDuplicateProperties(item);
    }
}
