using System.Text.Json.Nodes;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;
#nullable enable

/// <summary>
/// The governed commit form for a block's entered length and its per-end foul lengths: a finite
/// positive value is written, anything else withdraws the key.
/// </summary>
public static class BlockEnteredLength
{
    /// <summary>
    /// Stored keys; renaming any of them orphans lengths already saved under the old name.
    /// </summary>
    public const string LengthMmKey = "lengthMm";
    public const string LegacyTotalLengthKey = "totalLength";
    public const string LegacyLengthUnitKey = "lengthUnit";
    public const string LegacyLengthCmKey = "lengthCm";
    /// <summary>
    /// The same 0.0001 tolerance that BlockLengthUnits.Equivalent uses, so both agree on what
    /// counts as unchanged.
    /// </summary>
    public const double ToleranceMm = 0.0001;

    /// <summary>
    /// Returns true only when the stored config changed.
    /// </summary>
    public static bool WriteLengthMm(JsonObject config, double? lengthMm)
    {
        ArgumentNullException.ThrowIfNull(config);
        return Write(
            config,
            LengthMmKey,
            lengthMm,
            BlockConfigurationProjection.LengthMmOf);
    }

    public static bool WriteFoulLengthMm(JsonObject config, BlockEnd end, double? foulMm)
    {
        ArgumentNullException.ThrowIfNull(config);
        return Write(
            config,
            BlockEndStoredKeys.FoulLengthMm(end),
            foulMm,
            root => BlockConfigurationProjection.FoulLengthMmOf(root, end));
    }

    private static bool Write(
        JsonObject config,
        string key,
        double? requested,
        Func<JsonObject, double?> read)
    {
        // The one finite-positive admission for the commit: anything else is no claim, and the
        // key is then withdrawn rather than left beside a blank.
        double? value = requested is { } real && double.IsFinite(real) && real > 0 ? real : null;
        // Compares the value as the projection reads it back, so an equivalent value already
        // stored is not rewritten and the call reports no change.
        if (Same(read(config), value))
        {
            return false;
        }

        if (value is { } number)
        {
            GovernedJsonKeys.Set(config, key, number);
            return true;
        }

        GovernedJsonKeys.Remove(config, key);
        // If the projection still finds a length after removal, for example from another key it
        // reads, an explicit null is written so the blank holds.
        if (read(config) is not null)
        {
            GovernedJsonKeys.Set(config, key, null);
        }
        return true;
    }

    /// <summary>Two entered values are the same claim within <see cref="ToleranceMm"/>.</summary>
    public static bool Same(double? left, double? right) =>
        // NaN-safe: a not-equal comparison against NaN is true and would rewrite an identical claim
        // forever, which made idle commits report a change.
        left is null ? right is null : right is not null && Math.Abs(left.Value - right.Value) < ToleranceMm;
}
