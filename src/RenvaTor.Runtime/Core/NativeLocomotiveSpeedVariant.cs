/*
 * Holds one recorded locomotive speed profile, read strictly from JSON: core fields are required
 * and unknown members are rejected. Validate checks the whole record before use, throwing
 * InvalidDataException with a code string at the first broken rule. It delegates the checks on
 * each direction's measurements, on the optional Source and on the optional SensorCalibration.
 * Matches and AppliesTo decide whether the variant fits the current rolling stock.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Core;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedVariant(
    [property: JsonRequired] Guid VariantId,
    [property: JsonRequired] string Name,
    [property: JsonRequired] Guid OperatorId,
    [property: JsonRequired] DateTimeOffset RecordedAtUtc,
    [property: JsonRequired] NativeLocomotiveSpeedBinding Binding,
    [property: JsonRequired] ImmutableArray<NativeLocomotiveSpeedMeasurement> Forward,
    [property: JsonRequired] ImmutableArray<NativeLocomotiveSpeedMeasurement> Reverse,
    NativeSensorCalibrationEvidence? SensorCalibration = null,
    NativeLocomotiveSpeedVariantSource? Source = null)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeSensorCalibrationEvidence? SensorCalibration { get; init; } = SensorCalibration;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeLocomotiveSpeedVariantSource? Source { get; init; } = Source;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeSpeedLevels? Levels { get; init; }

    internal const string LevelsInvalid = "native_speed_profile_levels_invalid";

    internal bool Matches(NativeLocomotiveSpeedBinding current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // When Source is set, only LocomotiveId and ScaleRatio are compared; otherwise the whole
        // comparison is left to Binding.Matches.
        return Source is null ? Binding.Matches(current) : Binding.LocomotiveId == current.LocomotiveId
            && Binding.ScaleRatio.Equals(current.ScaleRatio);
    }

    /// <summary>
    /// Stock whose scale ratio is unknown never matches, and the short-circuit skips capturing a
    /// binding for it.
    /// </summary>
    internal bool AppliesTo(RuntimeRollingStock stock, RuntimeDecoderCatalog catalog)
        => stock.ScaleRatioKnown
        && Matches(NativeLocomotiveSpeedBinding.Capture(stock, catalog));

    internal void Validate()
    {
        if (VariantId == Guid.Empty)
        {
            throw new InvalidDataException("native_speed_profile_variant_invalid");
        }

        // Name must be 1 to 100 characters with no leading or trailing whitespace and no control
        // characters, so " Shunter" fails the Trim comparison.
        if (Name is null
            || Name != Name.Trim()
            || Name.Length is > 100 or 0
            || Name.Any(char.IsControl))
        {
            throw new InvalidDataException("native_speed_profile_name_invalid");
        }

        // The timestamp must carry a zero offset and cannot be default(DateTimeOffset), whose
        // UtcTicks is 0; these timestamp failures share the operator error code.
        if (OperatorId == Guid.Empty
            || RecordedAtUtc.Offset != TimeSpan.Zero
            || RecordedAtUtc.UtcTicks <= 0)
        {
            throw new InvalidDataException("native_speed_profile_operator_invalid");
        }

        ArgumentNullException.ThrowIfNull(Binding);
        Binding.Validate(Binding.LocomotiveId);
        // At least one direction must hold measurements, so a forward-only or reverse-only profile
        // passes; imported tells RequireDirection whether the variant came from a Source.
        var populated = 0;
        var imported = Source is not null;
        if (!Forward.IsDefaultOrEmpty)
        {
            NativeLocomotiveSpeedCurves.RequireDirection(Forward, Binding.ScaleRatio, imported);
            populated++;
        }

        if (!Reverse.IsDefaultOrEmpty)
        {
            NativeLocomotiveSpeedCurves.RequireDirection(Reverse, Binding.ScaleRatio, imported);
            populated++;
        }

        if (populated == 0)
        {
            throw new InvalidDataException("native_speed_profile_measurement_invalid");
        }

        // Levels are accepted only on variants with a Source, and each direction's levels must
        // reproduce that direction's measurements exactly.
        if (Levels is not null
            && (Source is null
                || !DerivedFrom(Levels.Forward, Forward)
                || !DerivedFrom(Levels.Reverse, Reverse)))
        {
            throw new InvalidDataException(LevelsInvalid);
        }

        // The built profile is discarded; any exception thrown while building it propagates out of
        // Validate.
        _ = NativeLocomotiveSpeedCurves.ToSpeedProfile(this);

        if (Source is not null)
        {
            Source.Validate();
            // A Source and SensorCalibration evidence cannot both be present.
            if (SensorCalibration is not null)
            {
                throw new InvalidDataException("native_speed_profile_source_invalid");
            }
        }

        if (SensorCalibration is null)
        {
            return;
        }

        // The evidence must carry this variant's id as its RunId, the same operator and the same
        // timestamp as RecordedAtUtc.
        if (SensorCalibration.RunId != VariantId
            || SensorCalibration.OperatorId != OperatorId
            || SensorCalibration.CompletedAtUtc != RecordedAtUtc)
        {
            throw new InvalidDataException("sensor_calibration_evidence_invalid");
        }

        SensorCalibration.Validate(Binding, Forward, Reverse);
    }

    /// <summary>
    /// Empty levels match only empty measurements. Otherwise each point derived from the levels
    /// must pair by position with a measurement of the same step, where the distance equals the
    /// derived mm/s and the elapsed time is exactly 1 second. For example, a derived step 5 at 120
    /// mm/s matches a step 5 measurement of 120 mm over 1 s.
    /// </summary>
    private static bool DerivedFrom(
        ImmutableArray<NativeSpeedLevelPoint> levels,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> measurements)
    {
        if (levels.IsDefaultOrEmpty)
        {
            return measurements.IsDefaultOrEmpty;
        }

        if (!NativeSpeedLevelCurve.Valid(levels))
        {
            return false;
        }

        var derived = NativeSpeedLevelCurve.Derive(levels).Measurements;
        // A default array is swapped for an empty one because reading Length on a default
        // ImmutableArray throws.
        var source = measurements.IsDefault ? [] : measurements;
        return derived.Length == source.Length && derived.Zip(source).All(pair =>
            pair.First.Step == pair.Second.Step
            && pair.First.MillimetresPerSecond.Equals(pair.Second.DistanceMm)
            && pair.Second.ElapsedSeconds.Equals(1d));
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedVariantSource(
    [property: JsonRequired] string Kind,
    [property: JsonRequired] Guid SourceRecordId,
    [property: JsonRequired] string SourceDigest,
    [property: JsonRequired] int TranslatorVersion,
    [property: JsonRequired] int EstimatedPoints)
{
    internal const string TrainControllerImport = "traincontroller-import";
    internal const string JmriImport = "jmri-import";

    internal void Validate()
    {
        // Kind must be one of the two constants, and the digest must be exactly 64 lowercase hex
        // characters, so uppercase letters fail. TranslatorVersion must be at least 1, and
        // EstimatedPoints may be zero.
        if (Kind is not (TrainControllerImport or JmriImport)
            || SourceRecordId == Guid.Empty
            || SourceDigest is null or { Length: not 64 }
            || SourceDigest.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
            || TranslatorVersion < 1
            || EstimatedPoints < 0)
        {
            throw new InvalidDataException("native_speed_profile_source_invalid");
        }
    }
}

/// <summary>
/// A plain value pair with no validation of its own.
/// </summary>
internal sealed record NativeLocomotiveSpeedWriteResult(
    long CatalogRevision,
    NativeLocomotiveSpeedLibrary Library);
