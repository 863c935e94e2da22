using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal readonly record struct FreshOccupiedReport(
    Guid BlockId,
    Guid? InputEpoch,
    int SeenTicks);

internal readonly record struct SwitchOccupancy(
    bool HasDetector,
    bool Known,
    bool Occupied)
{
    /// <summary>
    /// No detector, known, and clear.
    /// </summary>
    internal static SwitchOccupancy None => new(false, true, false);

    /// <summary>
    /// With a detector, an unknown reading counts as occupied; a section without a detector never
    /// does.
    /// </summary>
    internal bool FailSafeOccupied => HasDetector && (!Known || Occupied);
    /// <summary>
    /// A section without a detector always counts as known, so callers need not special-case it.
    /// </summary>
    internal bool OccupancyKnown => !HasDetector || Known;
}

internal sealed class BlockOccupancyTicker
{
    private readonly BlockOccupancyEngine engine;

    internal BlockOccupancyTicker(BlockOccupancyEngine engine) =>
        this.engine = engine;

    internal bool Revoked { get; set; }

    /// <summary>Tick the detection fold through this ticker;
    /// throws once the ticker has been revoked.</summary>
    internal BlockOccupancyTick Tick(long sequence, DateTimeOffset now) =>
        engine.TickHeld(this, sequence, now) ??
        throw new InvalidOperationException("occupancy_ticker_revoked");

    /// <summary>
    /// Returns the null result that Tick turns into an exception.
    /// </summary>
    internal BlockOccupancyTick? TryTick(long sequence, DateTimeOffset now) =>
        engine.TickHeld(this, sequence, now);
}

/// <summary>
/// The temporary occupied hold a detector that has stopped firing leaves behind
/// (wheel-slip recovery): a block whose detector clears early stays occupied for
/// this long so the route and the remembered train are not torn down while the
/// wheels are still finding the rail. A block's own value wins; otherwise the
/// layout default applies; with neither, there is no hold (the release is
/// immediate). Pure resolution plus a reader for the per-layout default.
/// </summary>
internal static class BlockOccupancyHold
{
    internal const string Field = "occupancyHoldSeconds";
    internal const int MaximumSeconds = 600;
    internal const string BlockInvalid = "occupancy_hold_invalid:";
    internal const string LayoutInvalid = "layout_occupancy_hold_invalid";

    /// <summary>The per-layout default; a malformed value is reported as a
    /// diagnostic and yields no default.
    /// </summary>
    internal static TimeSpan? ReadLayoutDefault(JsonElement root, List<string> diagnostics)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var property = Member(root, Field);
        // An explicit null is treated the same as an absent field, with no diagnostic.
        if (property is null || property.Value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        var seconds = Seconds(property.Value);
        if (seconds is null)
        {
            diagnostics.Add(LayoutInvalid);
        }

        return seconds;
    }

    internal static TimeSpan? ReadBlock(
        Guid blockId,
        string nodeConfigJson,
        List<string> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(nodeConfigJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(
                nodeConfigJson,
                new JsonDocumentOptions { MaxDepth = 64 });
            // A non-object root, or an absent or explicit-null field, means the block sets no
            // value and is not reported.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                Member(document.RootElement, Field) is not { } property ||
                property.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            var seconds = Seconds(property);
            if (seconds is null)
            {
                // The diagnostic carries the block id in hyphenated form so the offending block
                // can be found.
                diagnostics.Add(BlockInvalid + blockId.ToString("D"));
            }

            return seconds;
        }
        catch (JsonException)
        {
            // Unparsable JSON, including nesting deeper than 64, yields no block value and adds no
            // diagnostic, unlike an out-of-range value.
            return null;
        }
    }

    /// <summary>
    /// Only a null block value falls through to the layout default, so an explicit block value of
    /// zero still wins and means no hold.
    /// </summary>
    internal static TimeSpan Resolve(TimeSpan? block, TimeSpan? layout) =>
        block ?? (layout ?? TimeSpan.Zero);

    /// <summary>Whole seconds left, rounded up, floored at zero.</summary>
    internal static int RemainingSeconds(DateTimeOffset heldUntilUtc, DateTimeOffset at)
    {
        var remaining = heldUntilUtc - at;
        // Partial seconds round up, so 1.2 s left reports 2; a time already reached or passed
        // reports 0.
        return remaining <= TimeSpan.Zero
            ? 0
            : (int)Math.Ceiling(remaining.TotalSeconds);
    }

    internal static string Describe(string blockName, int seconds)
    {
        var name = string.IsNullOrWhiteSpace(blockName) ? "The block" : blockName.Trim();
        // Any count of one or less, including zero, is worded as one more second.
        var wait = seconds <= 1
            ? "1 more second"
            : seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " more seconds";
        return name + " is held occupied for " + wait +
            " after its detector cleared. It clears when the time is up or the train is seen beyond it.";
    }

    private static TimeSpan? Seconds(JsonElement value)
    {
        // Only JSON numbers from 0 to 600 inclusive are accepted; a quoted "30", NaN or infinity
        // is rejected as invalid.
        if (value.ValueKind != JsonValueKind.Number ||
            !value.TryGetDouble(out var seconds) ||
            !double.IsFinite(seconds) ||
            seconds < 0 ||
            seconds > MaximumSeconds)
        {
            return null;
        }

        // The value is rounded to whole milliseconds, so 1.5 becomes 1500 ms and 0.0004 becomes
        // zero, which is no hold.
        return TimeSpan.FromMilliseconds(
            Math.Round(seconds * 1000, MidpointRounding.AwayFromZero));
    }

    private static JsonElement? Member(JsonElement element, string name)
    {
        foreach (var property in element.EnumerateObject())
        {
            // The name matches ignoring case, and the first matching property in document order
            // wins over any later duplicates.
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }
}

/// <summary>
/// One implementation of "the block is known clear" /
/// "the block is known occupied".
/// </summary>
internal static class BlockOccupancyJudgment
{
    /// <summary>True only when the block is known and reported clear; unknown or
    /// unmetered counts as not clear.</summary>
    internal static bool KnownClear(
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks, Guid block) =>
        blocks.TryGetValue(block, out var state) && state.Known && !state.Occupied;

    /// <summary>True only when the block is known and reported occupied; unknown
    /// is not occupied, so the guard stays false rather than fail-safe.</summary>
    internal static bool KnownOccupied(
        IReadOnlyDictionary<Guid, BlockOccupancyState> blocks, Guid block) =>
        blocks.TryGetValue(block, out var state) && state.Known && state.Occupied;
}

internal sealed record BlockOccupancySnapshot(
    Guid LayoutId,
    Guid RuntimeEpoch,
    long TickSequence,
    IReadOnlyDictionary<Guid, BlockOccupancyState> Blocks)
{
    internal FreightTrackProtection FreightProtection { get; init; } =
        FreightTrackProtection.Empty;

    internal TrackWorkTrackProtection TrackWorkProtection { get; init; } =
        TrackWorkTrackProtection.Empty;

    /// <summary>The sensor readings, keyed by sensor address.</summary>
    internal IReadOnlyDictionary<SensorAddress, SensorReading> Contacts { get; init; } =
        ImmutableDictionary<SensorAddress, SensorReading>.Empty;
}

internal sealed record BlockOccupancyState(
    Guid BlockId,
    bool Occupied,
    bool Known,
    DateTimeOffset LastStateChange,
    bool RawSensorState = false,
    int StableTicks = 0,
    Guid? InputEpoch = null)
{
    /// <summary>The end of the block's occupied hold, UTC: while now is earlier, a
    /// detector that stopped firing leaves the block occupied rather than
    /// clearing it on the bounce. Null = no hold.</summary>
    internal DateTimeOffset? HeldUntilUtc { get; init; }

    /// <summary>The block is held occupied by the placement layer and is not a
    /// detector reading.</summary>
    internal bool OccupiedByPlacementOnly { get; init; }

    /// <summary>The physical detector currently reads a clear section:
    /// Known and either unoccupied or held only by the placement layer.</summary>
    internal bool DetectorReadsClear => Known && (!Occupied || OccupiedByPlacementOnly);

    /// <summary>The physical detector currently reads the section occupied: Known,
    /// Occupied, and not merely held by the placement layer.</summary>
    internal bool DetectorReadsOccupied =>
        Known && Occupied && !OccupiedByPlacementOnly;

    /// <summary>The block is settling.</summary>
    internal bool Settling { get; init; }

    /// <summary>The settling length in ticks.</summary>
    internal int SettlingTicks { get; init; }
}
