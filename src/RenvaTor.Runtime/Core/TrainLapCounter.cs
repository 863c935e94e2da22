/*
 * Counts laps for trains on one layout. Each counting train has a row naming its lap block and an
 * optional direction edge, and Observe updates that row as the train moves between blocks. A lap
 * is counted when the train enters its lap block through an accepted edge, timed from the previous
 * counted entry. Capture and Write save the rows as JSON, Read checks saved JSON before the
 * constructor restores it, and the last-entry map stays in memory only.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record TrainLapRow(
    Guid TrainId,
    Guid BlockId,
    Guid? DirectionEdgeId,
    int Laps,
    bool InBlock,
    long? LastLapMilliseconds,
    DateTimeOffset? LastEntryUtc);

internal sealed record TrainLapState(
    int SchemaVersion,
    Guid LayoutId,
    ImmutableArray<TrainLapRow> Trains);

/// <summary>The per-layout lap counter.</summary>
internal sealed class TrainLapCounter
{
    internal const string OperationalKey = "nativeLapCounters";
    internal const int CurrentSchemaVersion = 1;
    private const int HeaderBytes = 128, RowBytes = 320;
    private readonly Guid layoutId;
    private readonly Dictionary<Guid, TrainLapRow> rows = new();
    private readonly Dictionary<Guid, (Guid Block, Guid Edge, bool Forward)> entries = new();

    /// <summary>
    /// Restored rows whose train or block a supplied callback rejects are skipped. Clearing
    /// LastEntryUtc means the first counted entry after a restore adds a lap but no new lap time,
    /// so the saved time is kept.
    /// </summary>
    internal TrainLapCounter(Guid layoutId, TrainLapState? restored = null,
        Func<Guid, bool>? trainKnown = null, Func<Guid, bool>? blockKnown = null)
    {
        if (layoutId == Guid.Empty)
            throw new InvalidDataException("lap_counter_layout_required");
        this.layoutId = layoutId;
        if (restored is null) return;
        if (restored.LayoutId != layoutId)
            throw new InvalidDataException("lap_counter_state_invalid");
        foreach (var row in restored.Trains)
        {
            if (trainKnown is not null && !trainKnown(row.TrainId)) continue;
            if (blockKnown is not null && !blockKnown(row.BlockId)) continue;
            rows[row.TrainId] = row with { LastEntryUtc = null };
        }
    }

    /// <summary>
    /// For example, 3 trains give 128 + 3 * 320 = 1088 bytes. Counts above 500 are capped, the same
    /// row limit that Start and Read apply.
    /// </summary>
    internal static int CapacityBytes(int trains) =>
        HeaderBytes + Math.Min(trains, 500) * RowBytes;

    internal bool IsCounting(Guid trainId) => rows.ContainsKey(trainId);
    internal Guid? LapBlock(Guid trainId) => rows.TryGetValue(trainId, out var row) ? row.BlockId : null;
    internal IReadOnlyCollection<Guid> CountingTrains => rows.Keys;

    internal string? Start(Guid trainId, Guid blockId, Guid? directionEdgeId)
    {
        if (trainId == Guid.Empty) return "lap_train_unknown";
        if (blockId == Guid.Empty) return "lap_train_not_in_block";
        // A train that is already counting may restart at the cap. Its row is replaced and its
        // laps go back to zero.
        if (!rows.ContainsKey(trainId) && rows.Count >= 500)
            return "lap_train_unknown";
        // An empty direction edge is stored as null, so the first entry through any edge counts
        // and then fixes the direction.
        rows[trainId] = new(trainId, blockId,
            directionEdgeId == Guid.Empty ? null : directionEdgeId,
            0, true, null, null);
        return null;
    }

    internal string? Reset(Guid trainId) => rows.TryGetValue(trainId, out var row)
        ? ((Func<string?>)(() => { rows[trainId] = row with { Laps = 0, LastLapMilliseconds = null, LastEntryUtc = null }; return null; }))()
        : "lap_not_counting";

    internal string? Stop(Guid trainId) => rows.Remove(trainId) ? null : "lap_not_counting";

    /// <summary>Updates whether a counting train is inside its lap block; true
    /// means the saved state should change even though no lap was counted.</summary>
    internal bool Relocated(Guid trainId, Guid blockId)
    {
        if (!rows.TryGetValue(trainId, out var row)) return false;
        var inBlock = blockId == row.BlockId;
        if (row.InBlock == inBlock) return false;
        rows[trainId] = row with { InBlock = inBlock };
        return true;
    }

    /// <summary>
    /// Returns true only when the row changed, which tells the caller to save state. Leaving the
    /// lap block only clears InBlock.
    /// </summary>
    internal bool Observe(Guid trainId, Guid blockId, Guid? entryEdgeId, DateTimeOffset at)
    {
        if (!rows.TryGetValue(trainId, out var row)) return false;
        if (blockId != row.BlockId)
        {
            if (!row.InBlock) return false;
            rows[trainId] = row with { InBlock = false };
            return true;
        }
        // A train already in the block is a continuing dwell, not a new lap.
        if (row.InBlock) return false;
        // An entry with no usable edge, or through an edge other than the fixed direction, marks
        // the train inside without counting. Leaving and coming back that way therefore adds no
        // lap.
        if (entryEdgeId is not { } entry || entry == Guid.Empty
            || row.DirectionEdgeId is { } direction && direction != entry)
        {
            rows[trainId] = row with { InBlock = true };
            return true;
        }
        // Example: a previous entry at 10:00:00.000 and this one at 10:01:30.250 give 90250 ms. If
        // the clock went backwards, no time is computed and the last lap time is kept.
        long? lapMilliseconds = row.LastEntryUtc is { } previous && at >= previous
            ? (long)Math.Round((at - previous).TotalMilliseconds)
            : null;
        rows[trainId] = row with
        {
            InBlock = true,
            DirectionEdgeId = entry,
            Laps = Math.Min(row.Laps + 1, 1_000_000_000),
            LastLapMilliseconds = lapMilliseconds ?? row.LastLapMilliseconds,
            LastEntryUtc = at,
        };
        return true;
    }

    /// <summary>Remembers the train's last observed entry.</summary>
    internal void RememberEntry(Guid trainId, Guid blockId, Guid entryEdgeId, bool forward)
    {
        if (trainId == Guid.Empty || blockId == Guid.Empty || entryEdgeId == Guid.Empty)
            return;
        // Trains beyond 500 are ignored, but known trains are still updated. These entries are not
        // part of Capture.
        if (!entries.ContainsKey(trainId) && entries.Count >= 500) return;
        entries[trainId] = (blockId, entryEdgeId, forward);
    }

    internal (Guid Block, Guid Edge, bool Forward)? LastEntry(Guid trainId) =>
        entries.TryGetValue(trainId, out var entry) ? entry : null;

    /// <summary>A train's displayable lap state; null if it is not counting.</summary>
    internal TrainLapObservation? Observation(Guid trainId, Func<Guid, string> blockName)
    {
        if (!rows.TryGetValue(trainId, out var row)) return null;
        var name = blockName(row.BlockId);
        // Block names are bounded before display, and blank names fall back to a fixed phrase.
        name = string.IsNullOrWhiteSpace(name) ? "the lap block" : Bounded(name);
        return new(row.BlockId, name, row.Laps, row.LastLapMilliseconds);
    }

    /// <summary>
    /// Rows are ordered by train id, so the same rows always serialize in the same order.
    /// </summary>
    internal TrainLapState Capture() => new(CurrentSchemaVersion, layoutId,
        rows.Values.OrderBy(row => row.TrainId).ToImmutableArray());

    internal JsonNode Write() => JsonSerializer
        .SerializeToNode(Capture(), AccountProtocol.Json)!;

    /// <summary>
    /// Throws InvalidDataException for a null node, bad JSON, a wrong schema or layout, more than
    /// 500 rows, empty ids, out-of-range values or duplicate train ids. The train and block checks
    /// happen later, in the constructor.
    /// </summary>
    internal static TrainLapState Read(JsonNode? node, Guid layoutId)
    {
        TrainLapState? state;
        try
        {
            state = node is null
                ? null
                : JsonSerializer.Deserialize<TrainLapState>(node, AccountProtocol.Json);
        }
        catch (JsonException) { throw new InvalidDataException("lap_counter_state_invalid"); }
        if (state is null || state.SchemaVersion != CurrentSchemaVersion
            || state.LayoutId != layoutId || state.Trains.IsDefault
            || state.Trains.Length > 500
            || state.Trains.Any(row =>
                row is null || row.TrainId == Guid.Empty || row.BlockId == Guid.Empty
                || row.DirectionEdgeId == Guid.Empty || row.Laps is < 0 or > 1_000_000_000
                || row.LastLapMilliseconds is < 0)
            || state.Trains.Select(row => row.TrainId).Distinct().Count() != state.Trains.Length)
            throw new InvalidDataException("lap_counter_state_invalid");
        return state;
    }

    /// <summary>
    /// Keeps at most 240 characters, turns control characters into spaces and trims the result. For
    /// example, "\tMain loop\n" becomes "Main loop".
    /// </summary>
    private static string Bounded(string value)
    {
        var clean = new string(value.Take(240).Select(character =>
            char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        return clean.Length == 0 ? "the lap block" : clean;
    }
}
