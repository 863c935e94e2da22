using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;

namespace NorraTia.Domain.RenvaTor.ConfigJson;
#nullable enable

/// <summary>The committed block facts trains and movement authority use.</summary>
public sealed record BlockTrackMetadata
{
    /// <summary>The empty metadata value a caller gets when a block has no config to read.</summary>
    public static BlockTrackMetadata None { get; } = new();

    /// <summary>The length the author stated (mm), when one was recorded.</summary>
    public double? AuthoredLengthMm { get; init; }
    /// <summary>The geometry rail-length measurement, when one was recorded.</summary>
    public BlockMeasuredLength? MeasuredLength { get; init; }
    /// <summary>Maximum speed (mph), when recorded and greater than zero.</summary>
    public double? MaxSpeedMph { get; init; }
    /// <summary>Restricted-approach speed (mph), when recorded and greater than zero.</summary>
    public double? RestrictedSpeedMph { get; init; }
    /// <summary>Gradient percent, when recorded.</summary>
    public double? GradePercent { get; init; }
    /// <summary>Which way the gradient runs; the raw stored value.</summary>
    public string? GradeDirection { get; init; }
    /// <summary>Elevation at End 1, when recorded.</summary>
    public double? ElevationEnd1 { get; init; }
    /// <summary>Elevation at End 2, when recorded.</summary>
    public double? ElevationEnd2 { get; init; }

    /// <summary>The length in force: the measured value when one exists, otherwise the authored one.</summary>
    public double? EffectiveLengthMm
    {
        get
        {
            // A measured length of zero or below is not a measurement, so it falls through to the
            // authored value rather than masking it.
            if (MeasuredLength is { LengthMm: > 0 } measured)
            {
                return measured.LengthMm;
            }

            // A non-positive authored length yields null, so callers never see a zero or negative
            // length in force.
            return AuthoredLengthMm is > 0 ? AuthoredLengthMm : null;
        }
    }

    /// <summary>The signed grade: positive when the block rises from End 1 to End 2.</summary>
    public double? SignedGradePercentEnd1ToEnd2
    {
        get
        {
            // NaN or infinity gives null rather than a signed grade, since the direction cannot
            // make such a value usable.
            if (GradePercent is not { } envelope || !double.IsFinite(envelope))
            {
                return null;
            }

            var magnitude = Math.Abs(envelope);
            // A zero magnitude is level whatever the direction says; level wins before any
            // direction is checked.
            if (magnitude == 0 || string.Equals(GradeDirection, "Level", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            // Direction words compare case-insensitively; the sign comes only from the direction,
            // so a stored -2 ascending still reads +2.
            if (string.Equals(GradeDirection, "AscendingAtoB", StringComparison.OrdinalIgnoreCase))
            {
                return magnitude;
            }

            if (string.Equals(GradeDirection, "DescendingAtoB", StringComparison.OrdinalIgnoreCase))
            {
                return -magnitude;
            }

            // An unknown or missing direction with a non-zero grade is unknown, not level: null,
            // never a guessed sign.
            return null;
        }
    }

    /// <summary>Reads the committed metadata out of a persisted block configuration.</summary>
    public static BlockTrackMetadata Read(string? configJson)
    {
        // Null, empty or whitespace-only input returns the shared None value rather than throwing.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return None;
        }

        JsonObject root;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, also reads as
            // None.
            if (JsonNode.Parse(configJson) is not JsonObject parsed)
            {
                return None;
            }

            root = parsed;
        }
        catch (JsonException)
        {
            return None;
        }

        // The one accepted reading for authored length and operating speeds - the same projection
        // the operating surfaces share, so two readers cannot disagree about whether a committed
        // length is plausible.
        var configuration = BlockConfigurationProjection.Read(configJson, BlockNeedsReviewSurface.BlockList);

        // Speeds of zero or below become null; a measured length outside 0 to 1,000,000 mm is
        // dropped, so the authored length is used instead.
        return new BlockTrackMetadata
        {
            AuthoredLengthMm = configuration.LengthMm,
            MeasuredLength = BlockConfigurationProjection.ReadGovernedConfig(configJson)
                             ?.MeasuredLength is { LengthMm: > 0 and <= 1_000_000 } measured
                                 ? measured
                                 : null,
            MaxSpeedMph = configuration.MaxSpeedMph is > 0 ? configuration.MaxSpeedMph : null,
            RestrictedSpeedMph = configuration.RestrictedSpeedMph is > 0
                                     ? configuration.RestrictedSpeedMph
                                     : null,
            GradePercent = Number(root, "gradePercent"),
            GradeDirection = GovernedJsonKeys.String(root, "gradeDirection"),
            ElevationEnd1 = GovernedJsonKeys.Double(root, BlockEndStoredKeys.Elevation(Domain.Enums.RenvaTor.BlockEnd.End1)),
            ElevationEnd2 = GovernedJsonKeys.Double(root, BlockEndStoredKeys.Elevation(Domain.Enums.RenvaTor.BlockEnd.End2))
        };
    }

    /// <summary>
    /// Returns null for a missing key, a non-number value or a non-finite number.
    /// </summary>
    private static double? Number(JsonObject root, string key)
    {
        // Any JSON number kind counts: a hand-edited save writing 406457 or 1e3 is still a measurement.
        if (GovernedJsonKeys.Value(root, key) is not JsonValue value ||
            !value.TryGetValue<double>(out var number) ||
            !double.IsFinite(number))
        {
            return null;
        }

        return number;
    }
}
