/*
 * Builds and validates an immutable per-locomotive speed profile: decoder momentum CVs, an
 * optional native configuration identity, one step curve per direction and one level table per
 * direction. Malformed identity, CV or level input throws, but curve points that break ordering or
 * range rules are still kept and only flagged through ForwardCurveValid and ReverseCurveValid.
 * WithSettings and WithLevels return new instances instead of mutating. Each copy re-runs the
 * constructor on the existing fields and then copies across whatever the constructor does not set.
 */
using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

internal sealed class LocomotiveSpeedProfile
{
    // Maximum distinct points in one direction: steps 2..128.
    internal const int MaximumDirectionPoints = 127;
    // Conversion rounding should not make an otherwise authenticated non-decreasing curve fail.
    internal const double CurveToleranceMph = 0.0001;

    internal Guid LocomotiveId { get; }
    internal double ScaleRatio { get; }
    internal bool IsCalibrated { get; }
    internal int? Cv3 { get; }
    internal int? Cv4 { get; }
    internal ImmutableArray<SpeedCurvePoint> Forward { get; }
    internal ImmutableArray<SpeedCurvePoint> Reverse { get; }
    // Runtime-owned proof, not a display convention.
    internal bool ForwardCurveValid { get; }
    internal bool ReverseCurveValid { get; }
    internal string? NativeConfigurationIdentity { get; }
    // A configured native Loco Control runtime owns this typed projection. A profile without it is
    // a valid desired state below a native owner, not a distinct non-powering mode.
    internal NativeLocomotiveSpeedSettings? Settings { get; private init; }
    /// <summary>
    /// A null argument returns this same instance, so this method cannot clear existing Settings.
    /// Otherwise the level tables must be copied explicitly, because the constructor leaves them
    /// empty.
    /// </summary>
    internal LocomotiveSpeedProfile WithSettings(NativeLocomotiveSpeedSettings? settings) => settings is null
        ? this
        : new(LocomotiveId, ScaleRatio, IsCalibrated, Forward, Reverse, Cv3, Cv4,
            NativeConfigurationIdentity) { Settings = settings, ForwardLevels = ForwardLevels,
                ReverseLevels = ReverseLevels };
    internal LocomotiveSpeedProfile WithLevels(IReadOnlyList<SpeedLevelPoint> forward,
        IReadOnlyList<SpeedLevelPoint> reverse)
    {
        ArgumentNullException.ThrowIfNull(forward);
        ArgumentNullException.ThrowIfNull(reverse);
        return new(LocomotiveId, ScaleRatio, IsCalibrated, Forward, Reverse, Cv3, Cv4, NativeConfigurationIdentity)
        {
            Settings = Settings,
            ForwardLevels = CaptureLevels(forward),
            ReverseLevels = CaptureLevels(reverse)
        };
    }
    private static ImmutableArray<SpeedLevelPoint> CaptureLevels(IReadOnlyList<SpeedLevelPoint> source)
    {
        // At most 16 rows are accepted. Levels must rise strictly within 1..1000, because previous
        // starts at 0. Speeds must be finite and non-negative, and any breach throws instead of
        // flagging.
        if (source.Count > 16) throw new InvalidDataException("speed_level_curve_invalid");
        var previous = 0;
        foreach (var point in source)
        {
            if (point.Level <= previous || point.Level > 1000
                || !double.IsFinite(point.ScaleMilesPerHour) || point.ScaleMilesPerHour < 0)
                throw new InvalidDataException("speed_level_curve_invalid");
            previous = point.Level;
        }
        // A short speed table must not synthesize the remaining operating steps. Keep a compact
        // authenticated-continuous prefix: trailing transport rows that still report zero maximum
        // speed are padding absent from the enclosing native block.
        var final = -1;
        // final ends at the last row with a positive speed. For speeds [10, 20, 0, 0] it is 1, so
        // two rows are kept. For [10, 0, 20] all three rows stay, because only trailing zeros are
        // cut. For all-zero or empty input, final stays -1 and the result is empty.
        for (var index = 0; index < source.Count; index++)
            if (source[index].ScaleMilesPerHour > 0) final = index;
        return [.. source.Take(final + 1)];
    }
    /// <summary>
    /// The constructor never sets these, so a fresh profile has empty level tables until WithLevels
    /// supplies them.
    /// </summary>
    internal ImmutableArray<SpeedLevelPoint> ForwardLevels { get; private init; } = [];
    internal ImmutableArray<SpeedLevelPoint> ReverseLevels { get; private init; } = [];

    internal LocomotiveSpeedProfile(Guid locomotiveId, double scaleRatio, bool isCalibrated = false,
        IReadOnlyList<SpeedCurvePoint>? forward = null, IReadOnlyList<SpeedCurvePoint>? reverse = null,
        int? cv3 = null, int? cv4 = null, string? nativeConfigurationIdentity = null)
    {
        if (locomotiveId == Guid.Empty) throw new InvalidDataException("speed_locomotive_identity_invalid");
        if (cv3 is < 0 or > 255 || cv4 is < 0 or > 255)
            throw new InvalidDataException("speed_decoder_momentum_invalid");
        // The length and control-character checks apply only to non-empty text. An empty string is
        // later stored as null.
        if (nativeConfigurationIdentity is { Length: > 0 }
            && (nativeConfigurationIdentity.Length > 128
                || nativeConfigurationIdentity.Any(char.IsControl)))
            throw new InvalidDataException("speed_native_configuration_identity_invalid");

        LocomotiveId = locomotiveId;
        ScaleRatio = scaleRatio;
        IsCalibrated = isCalibrated;
        Cv3 = cv3;
        Cv4 = cv4;
        NativeConfigurationIdentity = string.IsNullOrEmpty(nativeConfigurationIdentity)
            ? null : nativeConfigurationIdentity;
        (Forward, ForwardCurveValid) = Capture(forward);
        (Reverse, ReverseCurveValid) = Capture(reverse);
    }

    private static (ImmutableArray<SpeedCurvePoint> Points, bool Valid) Capture(
        IReadOnlyList<SpeedCurvePoint>? source)
    {
        // A missing or empty curve yields no points and is marked invalid. Only more than 127
        // points throws.
        if (source is null) return ([], false);
        var length = source.Count;
        if (length is < 0 or > MaximumDirectionPoints)
            throw new InvalidDataException("speed_curve_point_limit");
        if (length == 0) return ([], false);

        var copy = new SpeedCurvePoint[length];
        for (var i = 0; i < length; i++) copy[i] = source[i];
        // Sorting by step puts duplicate steps next to each other, so comparing with lastStep is
        // enough to catch them.
        Array.Sort(copy, (a, b) => a.Step.CompareTo(b.Step));

        var lastStep = -1;
        var lastSpeed = -1d;
        var valid = true;
        foreach (var point in copy)
        {
            var step = point.Step;
            // The speed may fall by at most CurveToleranceMph. After 10.0, a value of 9.99995
            // passes because 9.99995 + 0.0001 ≥ 10, while 9.9 fails. The first point cannot fail
            // this check, because lastSpeed starts at -1.
            if (step < 2 || step > 128 || point.Step == lastStep
                || !double.IsFinite(point.ScaleMilesPerHour) || point.ScaleMilesPerHour <= 0
                || !double.IsFinite(point.StoppingDistanceMm) || point.StoppingDistanceMm < 0
                || point.ScaleMilesPerHour + CurveToleranceMph < lastSpeed) valid = false;
            lastStep = point.Step;
            lastSpeed = point.ScaleMilesPerHour;
        }
        // The sorted copy is returned even when valid is false, so callers must check the validity
        // flag before trusting the points.
        return ([.. copy], valid);
    }
}
