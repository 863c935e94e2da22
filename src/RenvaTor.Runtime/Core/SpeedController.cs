/*
 * Turns locomotive speed steps into physical speeds, step changes per tick and stopping distances
 * from immutable per-locomotive profiles, per-consist dynamic calibration points and optional
 * measured braking rows. The constructor validates and indexes all three, and nothing changes
 * afterwards. ResolveSpeed tries a dynamic point, then the calibrated curve (via MphAtStep and
 * CurveMph), then a linear 60 mph scale, and converts scale mph to millimetres per second through
 * the scale ratio. ResolveStoppingDistance tries a gated measured row, then the curve's stored
 * distance, then a ramp formula built on ResolveSpeed and the deceleration rate. The
 * step-selection methods run the curve the other way, from a target speed back to a step.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Per-locomotive speed handling on the fixed 100 ms motion tick: momentum
/// between speed steps, cruise and approach step selection, track speed
/// resolution and stopping-distance estimates. 128 speed steps; Step 1 is
/// the almost-stationary creep and never a running step.
/// Stopping distance is half the from-step speed times the ramp down time,
/// with no reaction term.
/// </summary>
internal sealed class SpeedController
{
    /// <summary>
    /// One scale mph is 447.04 mm/s at prototype size; dividing by the scale ratio gives model
    /// millimetres per second.
    /// </summary>
    internal const double PrototypeMmPerSecPerMph = 447.04;
    /// <summary>
    /// Provenance tags on a resolved speed: level curve, step curve, or a level mapped onto the
    /// step curve.
    /// </summary>
    internal const string LevelCurve = "speed_level_curve";
    internal const string StepCurve = "speed_step_curve";
    internal const string FloorStepMapped = "speed_floor_step_mapped";
    // Millimetres per second per km/h: 1,000,000 / 3600.
    internal const double PrototypeMmPerSecPerKmh = 277.77777777777777;
    /// <summary>
    /// Upper bound used by ValidRatio; valid ratios run from 1 to this value.
    /// </summary>
    internal const double MaximumScaleRatio = 1_000_000.0;
    /// <summary>
    /// Uncalibrated profiles map step 128 to this scale speed, linearly.
    /// </summary>
    internal const double DefaultMaxScaleMph = 60.0;
    /// <summary>
    /// Construction limits: profile count, total forward+reverse curve points, dynamic points and
    /// distinct consist hashes. MaximumDynamicConsists also caps the measured braking row count.
    /// </summary>
    internal const int MaximumProfiles = 65_536;
    internal const int MaximumCurvePoints = 1_048_576;
    internal const int MaximumDynamicPoints = 1_048_576;
    internal const int MaximumDynamicConsists = 4096;
    internal const string MinimumUnset = "speed_minimum_running_speed_unset";

    /// <summary>
    /// Keyed by LocomotiveId; the constructor rejects duplicate ids.
    /// </summary>
    private readonly ImmutableDictionary<Guid, LocomotiveSpeedProfile> profiles;
    /// <summary>
    /// One point per consist hash, step and direction; duplicates are rejected at construction.
    /// </summary>
    private readonly ImmutableDictionary<(string ConsistHash, int SpeedStep, bool Forward), SpeedCalibrationPoint> dynamicPoints;
    /// <summary>
    /// Rows and gate are kept only when both were supplied; otherwise rows are empty and the gate
    /// null, which turns every measured lookup off.
    /// </summary>
    private readonly ImmutableArray<NativeMeasuredBrakingRow> measuredBraking;
    private readonly Func<NativeMeasuredBrakingCandidate, bool>? measuredBrakingGate;

    /// <summary>Acceleration steps per tick: derived from the profile's CV3
    /// when set and non-zero, else 2.</summary>
    internal int GetAccelerationPerTick(Guid locomotiveId) =>
        MomentumRate(profiles.TryGetValue(locomotiveId, out var profile) ? profile.Cv3 : null, 2);

    /// <summary>Deceleration steps per tick: derived from the profile's CV4
    /// when set and non-zero, else 3.</summary>
    internal int GetDecelerationPerTick(Guid locomotiveId) =>
        MomentumRate(profiles.TryGetValue(locomotiveId, out var profile) ? profile.Cv4 : null, 3);

    /// <summary>True iff the effective deceleration rate comes from the
    /// profile's own non-zero CV4 rather than the fallback constant.</summary>
    internal bool DecelerationIsMeasured(Guid locomotiveId) =>
        profiles.TryGetValue(locomotiveId, out var profile) && (profile.Cv4 is not null and not 0);

    /// <summary>
    /// A missing or zero CV gives the fallback. Otherwise the rate is 128 / max(1, CV × 8.96),
    /// truncated and clamped to 1..20. Example: CV 5 gives 44.8, so 128/44.8 = 2.86, truncated to
    /// 2. CV 1 gives 14. CV 255 gives 0, clamped to 1. A negative CV hits the max(1, …) floor and
    /// gives 128, clamped to 20.
    /// </summary>
    private static int MomentumRate(int? cv, int fallback) =>
        cv is not { } value || value == 0
            ? fallback
            : Math.Clamp((int)(128.0 / Math.Max(1.0, value * 0.896 * 10.0)), 1, 20);

    /// <summary>One 100 ms tick: the step a locomotive moves to from
    /// `currentStep` toward `targetStep`. A target of 1 is the decoder's own
    /// almost-stationary creep; any other target moves at
    /// min(target, max(2, current + acceleration)) (up) or
    /// max(target, current − deceleration) (down), where landing on 1 stops.
    /// Up never creeps into 1. Pure.</summary>
    internal int AdvanceSpeedStep(Guid locomotiveId, int currentStep, int targetStep)
    {
        // Both steps must lie in 0..128; anything else throws rather than clamps.
        if (currentStep is < 0 or > 128 || targetStep is < 0 or > 128)
        {
            throw new InvalidDataException("speed_step_invalid");
        }

        // A creep target applies at once with no momentum and needs no profile.
        if (targetStep == 1)
        {
            return 1;
        }

        // Creep is treated as standstill, so accelerating from it starts at 0 and lands on step 2
        // or more. A target of 0 from creep returns 0 at the next check.
        if (currentStep == 1)
        {
            currentStep = 0;
        }

        if (currentStep == targetStep)
        {
            return currentStep;
        }

        if (targetStep > currentStep)
        {
            // Only acceleration needs a known locomotive. Deceleration for an unknown id falls
            // back to the rate of 3.
            if (!profiles.ContainsKey(locomotiveId))
            {
                throw new InvalidDataException("speed_locomotive_missing");
            }

            // Example: current 0, target 10, rate 2 gives max(2, 2) = 2, then min(10, 2) = 2. The
            // next tick gives 4.
            return Math.Min(
                targetStep,
                Math.Max(2, currentStep + GetAccelerationPerTick(locomotiveId)));
        }

        var next = Math.Max(targetStep, currentStep - GetDecelerationPerTick(locomotiveId));
        // Example: current 3, target 0, rate 2 gives max(0, 1) = 1, which becomes 0. Slowing down
        // therefore never settles in creep.
        return next == 1 ? 0 : next;
    }

    /// <summary>Cruise speed step from a runtime block limit.
    /// Uncalibrated uses the 60 mph default scale maximum, provided the scale
    /// ratio is valid. Calibrated picks the fastest curve step at/below the
    /// target, preferring the lower step on ties.</summary>
    internal int ComputeCruiseSpeedStep(Guid locomotiveId, int blockMaxSpeedMph, bool forward)
    {
        // A negative limit or an unknown locomotive yields 0, a stop.
        if (blockMaxSpeedMph < 0 || !profiles.TryGetValue(locomotiveId, out var profile))
        {
            return 0;
        }

        if (!profile.IsCalibrated)
        {
            if (!ValidRatio(profile.ScaleRatio))
            {
                return 0;
            }

            // A limit of 0 means unrestricted and gives the mid step 64. Otherwise the step is
            // floor(mph × 128 / 60): 30 mph gives 64, 45 mph gives 96, and 70 mph gives 149,
            // clamped to 128. A result below 2 normalises to 0.
            return blockMaxSpeedMph == 0 ? 64 : NormalizeMotionSpeedStep((int)Math.Clamp(
                Math.Floor(blockMaxSpeedMph * 128.0 / DefaultMaxScaleMph), 0, 128));
        }

        if (!ValidCurve(profile, forward))
        {
            return 0;
        }

        // A calibrated profile with no block limit cruises at 75% of the curve's top scale speed.
        return FindSpeedStepForMph(
            profile,
            blockMaxSpeedMph > 0 ? blockMaxSpeedMph : TopMph(profile, forward) * 0.75,
            forward);
    }

    /// <summary>
    /// Approach speed is a fixed step 32 when uncalibrated with a valid ratio, otherwise the curve
    /// step nearest to, without exceeding, 40% of the top scale speed. Invalid ratios, invalid
    /// curves and unknown locomotives give 0.
    /// </summary>
    internal int ComputeApproachSpeedStep(Guid locomotiveId, bool forward)
    {
        if (!profiles.TryGetValue(locomotiveId, out var profile))
        {
            return 0;
        }

        if (!profile.IsCalibrated)
        {
            return ValidRatio(profile.ScaleRatio) ? 32 : 0;
        }

        if (!ValidCurve(profile, forward))
        {
            return 0;
        }

        return FindSpeedStepForMph(profile, TopMph(profile, forward) * 0.4, forward);
    }

    /// <summary>
    /// Returns 0 when nothing on the curve is at or below the target.
    /// </summary>
    private static int FindSpeedStepForMph(
        LocomotiveSpeedProfile profile,
        double targetMph,
        bool forward)
    {
        if (!double.IsFinite(targetMph) || targetMph <= 0 || !ValidCurve(profile, forward))
        {
            return 0;
        }

        var bestStep = 0;
        var bestMph = -1.0;
        // Keeps the fastest point not above the target, within a 0.0001 tolerance; near-ties keep
        // the lower step. Example: 10@20, 12@20 and 14@25 mph with target 22: step 14 is skipped,
        // 10 is taken, and 12 ties but is not lower, so the result is 10.
        foreach (var (step, mph) in CurveSteps(profile, forward))
        {
            if (mph > targetMph + 0.0001)
            {
                continue;
            }

            if (mph > bestMph || (Math.Abs(mph - bestMph) <= 0.0001 && (bestStep == 0 || step < bestStep)))
            {
                bestStep = step;
                bestMph = mph;
            }
        }

        return bestStep;
    }

    /// <summary>
    /// Each curve point's mph comes from MphAtStep, so a level curve, when present, overrides the
    /// point's own stored speed. Points that resolve to no speed are dropped.
    /// </summary>
    private static IEnumerable<(int Step, double Mph)> CurveSteps(
        LocomotiveSpeedProfile profile,
        bool forward)
    {
        foreach (var point in Curve(profile, forward))
        {
            if (MphAtStep(profile, forward, point.Step, out _) is { } mph)
            {
                yield return (point.Step, mph);
            }
        }
    }

    /// <summary>
    /// 0 when no point resolves, which makes the 75% and 40% targets 0 and FindSpeedStepForMph
    /// return 0.
    /// </summary>
    private static double TopMph(LocomotiveSpeedProfile profile, bool forward) =>
        CurveSteps(profile, forward).Select(row => row.Mph).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Braking distance mm from `speedStep` to 0: the latest accepted measured
    /// braking row, else the calibrated curve's stopping distance, else half
    /// the resolved speed times the ramp down time (no reaction term).
    /// Unresolved speed is not zero distance; it is an explicit unavailable
    /// estimate.
    /// </summary>
    internal SpeedBrakingEstimate ResolveStoppingDistance(
        Guid locomotiveId, int speedStep, bool forward, string consistHash = "",
        NativeTrainMotionContext? context = null)
    {
        // Steps outside 0..128 are unresolved, not zero distance.
        if (speedStep is < 0 or > 128)
        {
            return UnresolvedBraking("speed_step_invalid");
        }

        // Standstill and creep need no braking distance.
        if (speedStep <= 1)
        {
            return new SpeedBrakingEstimate(0, true, false, null);
        }

        if (!profiles.TryGetValue(locomotiveId, out var profile))
        {
            return UnresolvedBraking("speed_locomotive_missing");
        }

        if (MeasuredStoppingDistance(locomotiveId, speedStep, forward, context) is { } measured)
        {
            return measured;
        }

        if (profile.IsCalibrated)
        {
            if (!ValidCurve(profile, forward))
            {
                return UnresolvedBraking("speed_calibration_invalid");
            }

            // A stored distance is used only for an exact step match with a positive value.
            // Anything else falls through to the ramp formula.
            foreach (var point in Curve(profile, forward))
            {
                if (point.Step == speedStep && point.StoppingDistanceMm > 0)
                {
                    return new SpeedBrakingEstimate(point.StoppingDistanceMm, true, true, null);
                }
            }
        }

        // May use the consist's dynamic calibration point when consistHash is given.
        var speed = ResolveSpeed(locomotiveId, speedStep, forward, consistHash);
        if (!speed.IsResolved)
        {
            return UnresolvedBraking(speed.Reason);
        }

        // Ramp time is the ticks needed to reach 0 at the deceleration rate, times 0.1 s. Example:
        // step 60 at rate 3 takes 20 ticks, or 2 s. At 100 mm/s that gives 100 × 0.5 × 2 = 100 mm.
        var rampDownSeconds = speedStep / (double)GetDecelerationPerTick(locomotiveId) * 0.1;
        var distance = speed.MillimetresPerSecond * 0.5 * rampDownSeconds;
        return double.IsFinite(distance) && distance >= 0
            ? new SpeedBrakingEstimate(distance, true, false, null)
            : UnresolvedBraking("speed_stopping_distance_invalid");
    }

    /// <summary>
    /// Yields double.MaxValue when the estimate is unresolved.
    /// </summary>
    internal double GetStoppingDistanceMm(Guid locomotiveId, int speedStep, bool forward, string consistHash = "", NativeTrainMotionContext? context = null) =>
        ResolveStoppingDistance(locomotiveId, speedStep, forward, consistHash, context).DistanceMillimetres;

    /// <summary>
    /// Returns null to let the caller fall back to the curve or the formula. That happens when no
    /// rows or gate exist, no row matches, the gate refuses, or the row's distance is not finite
    /// and positive.
    /// </summary>
    private SpeedBrakingEstimate? MeasuredStoppingDistance(
        Guid locomotiveId,
        int speedStep,
        bool forward,
        NativeTrainMotionContext? context)
    {
        if (measuredBraking.IsDefaultOrEmpty || measuredBrakingGate is null)
        {
            return null;
        }

        NativeMeasuredBrakingRow? latest = null;
        foreach (var row in measuredBraking)
        {
            // Latest completion wins; on equal timestamps the earlier row in the list stays,
            // because the comparison is strict.
            if (row.LocomotiveId == locomotiveId && row.SpeedStep == speedStep && row.DecoderForward == forward &&
                (latest is null || row.CompletedAtUtc > latest.CompletedAtUtc))
            {
                latest = row;
            }
        }

        if (latest is null)
        {
            return null;
        }

        // Formation, grade and wear can only match when a context is present and carries no
        // refusal.
        var available = context is not null && context.Refusal is null;
        const bool filesUsable = true;
        const bool calibrationFresh = true;
        var formation = available && !string.IsNullOrEmpty(context!.FormationHash)
            && string.Equals(context.FormationHash, latest.FormationHash, StringComparison.Ordinal);
        // Either the current or the legacy grade may match the recorded one.
        var grade = available && (GradeMatches(context!.Grade, latest.Grade)
            || GradeMatches(context.LegacyGrade, latest.Grade));
        var wear = available && context!.BaselineIdentity is { Length: > 0 }
            && string.Equals(context.BaselineIdentity, latest.BaselineIdentity, StringComparison.Ordinal);
        var candidate = new NativeMeasuredBrakingCandidate(filesUsable, calibrationFresh, formation, grade, wear, latest.CompletedAtUtc);
        if (!measuredBrakingGate(candidate))
        {
            return null;
        }

        return double.IsFinite(latest.DistanceMillimetres) && latest.DistanceMillimetres > 0
            ? new SpeedBrakingEstimate(latest.DistanceMillimetres, true, true, null)
            : null;
    }

    /// <summary>
    /// True when connected power units do have measured rows but none was taken with this formation
    /// hash. Step, direction and the gate's verdict are not considered.
    /// </summary>
    internal bool MeasuredBrakingSetAside(SoftwareConsistDefinition consist, string formationHash)
    {
        ArgumentNullException.ThrowIfNull(consist);
        if (measuredBraking.IsDefaultOrEmpty || measuredBrakingGate is null || string.IsNullOrEmpty(formationHash))
        {
            return false;
        }

        var locomotives = consist.PowerUnits.Where(unit => !unit.WithoutConnection).Select(unit => unit.LocoId).ToHashSet();
        var selected = measuredBraking.Where(row => locomotives.Contains(row.LocomotiveId)).ToArray();
        return selected.Length != 0 && !selected.Any(row => string.Equals(row.FormationHash, formationHash, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when any connected power unit has at least one row, regardless of step, direction or
    /// formation.
    /// </summary>
    internal bool HasMeasuredBraking(SoftwareConsistDefinition consist) =>
        !measuredBraking.IsDefaultOrEmpty && measuredBrakingGate is not null &&
        consist.PowerUnits.Any(unit => !unit.WithoutConnection && measuredBraking.Any(row => row.LocomotiveId == unit.LocoId));

    /// <summary>
    /// Empty or "unknown" grades never match, even against an identical recorded value.
    /// </summary>
    private static bool GradeMatches(string current, string? recorded) =>
        !string.IsNullOrEmpty(current) && current != "unknown" &&
        string.Equals(current, recorded, StringComparison.Ordinal);

    /// <summary>
    /// The distance is double.MaxValue rather than 0, so an unresolved estimate cannot read as an
    /// instant stop.
    /// </summary>
    private static SpeedBrakingEstimate UnresolvedBraking(string reason) =>
        new(double.MaxValue, false, false, reason);

    /// <summary>
    /// Matches the 0.1 s per tick used in the ramp-down time.
    /// </summary>
    internal static TimeSpan TickDuration => TimeSpan.FromMilliseconds(100);

    internal SpeedController(
        IReadOnlyList<LocomotiveSpeedProfile> profiles,
        IReadOnlyList<SpeedCalibrationPoint>? dynamicCalibration = null,
        IReadOnlyList<NativeMeasuredBrakingRow>? measuredBraking = null,
        Func<NativeMeasuredBrakingCandidate, bool>? measuredBrakingGate = null)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        var profileCount = profiles.Count;
        if (profileCount is < 0 or > MaximumProfiles)
        {
            throw new InvalidDataException("speed_profile_limit");
        }

        var byId = ImmutableDictionary.CreateBuilder<Guid, LocomotiveSpeedProfile>();
        var curvePoints = 0;
        for (var index = 0; index < profileCount; index++)
        {
            var profile = profiles[index] ??
                          throw new InvalidDataException("speed_profile_missing");
            // The running total includes profiles later rejected as duplicates, since it is
            // checked before TryAdd.
            curvePoints += profile.Forward.Length + profile.Reverse.Length;
            if (curvePoints > MaximumCurvePoints)
            {
                throw new InvalidDataException("speed_curve_total_limit");
            }
            if (!byId.TryAdd(profile.LocomotiveId, profile))
            {
                throw new InvalidDataException("speed_locomotive_identity_ambiguous");
            }
        }

        this.profiles = byId.ToImmutable();

        var byPoint = ImmutableDictionary.CreateBuilder<(string, int, bool), SpeedCalibrationPoint>();
        if (dynamicCalibration is not null)
        {
            var pointCount = dynamicCalibration.Count;
            if (pointCount is < 0 or > MaximumDynamicPoints)
            {
                throw new InvalidDataException("speed_dynamic_point_limit");
            }

            var consists = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < pointCount; index++)
            {
                var point = dynamicCalibration[index];
                // A dynamic point needs a non-blank hash of at most 512 characters with no control
                // characters, a running step 2..128, and a non-negative measurement count.
                if (string.IsNullOrWhiteSpace(point.ConsistHash) ||
                    point.ConsistHash.Length > 512 ||
                    point.ConsistHash.Any(char.IsControl) ||
                    point.SpeedStep is < 2 or > 128 ||
                    point.MeasurementCount < 0)
                {
                    throw new InvalidDataException("speed_dynamic_identity_invalid");
                }
                consists.Add(point.ConsistHash);
                // Counted after adding, so the 4097th distinct hash throws.
                if (consists.Count > MaximumDynamicConsists)
                {
                    throw new InvalidDataException("speed_dynamic_consist_limit");
                }
                if (!byPoint.TryAdd((point.ConsistHash, point.SpeedStep, point.Forward), point))
                {
                    throw new InvalidDataException("speed_dynamic_identity_ambiguous");
                }
            }
        }

        dynamicPoints = byPoint.ToImmutable();
        if (measuredBraking is null || measuredBrakingGate is null)
        {
            this.measuredBraking = ImmutableArray<NativeMeasuredBrakingRow>.Empty;
            this.measuredBrakingGate = null;
        }
        else
        {
            if (measuredBraking.Count > MaximumDynamicConsists)
            {
                throw new InvalidDataException("speed_measured_braking_limit");
            }
            // ToArray makes a fresh copy and AsImmutableArray wraps it without another copy, so
            // later changes to the caller's list are not seen.
            this.measuredBraking = ImmutableCollectionsMarshal.AsImmutableArray(measuredBraking.ToArray());
            this.measuredBrakingGate = measuredBrakingGate;
        }
    }

    /// <summary>
    /// Builds profiles from locomotive rows only, with id and scale ratio, and supplies no dynamic
    /// calibration or measured braking. Duplicate ids throw in the constructor.
    /// </summary>
    internal static SpeedController FromRoster(RuntimeRosterDefinition roster)
    {
        ArgumentNullException.ThrowIfNull(roster);
        if (roster.Inventory.IsDefault || roster.Inventory.Length > MaximumProfiles)
        {
            throw new InvalidDataException("speed_roster_invalid");
        }

        var locomotives = roster.Inventory
            .Where(row => row.IsLocomotive)
            .Select(row => new LocomotiveSpeedProfile(row.Id, row.ScaleRatio))
            .ToArray();
        return new SpeedController(locomotives);
    }

    /// <summary>
    /// Returns 0 for an unknown locomotive or a ratio outside 1..1,000,000.
    /// </summary>
    internal double GetScaleRatioForLoco(Guid locomotiveId) =>
        profiles.TryGetValue(locomotiveId, out var profile) && ValidRatio(profile.ScaleRatio)
            ? profile.ScaleRatio
            : 0;

    internal bool TryGetProfile(Guid locomotiveId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LocomotiveSpeedProfile? profile) =>
        profiles.TryGetValue(locomotiveId, out profile);


    /// <summary>
    /// Only steps 2..128 are running steps; creep, 0 and out-of-range values give 0.
    /// </summary>
    internal static int NormalizeMotionSpeedStep(int speedStep) =>
        speedStep is >= 2 and <= 128 ? speedStep : 0;

    internal SpeedResolution ResolveSpeed(Guid locomotiveId, int speedStep, bool forward, string consistHash = "")
    {
        if (speedStep is < 0 or > 128)
        {
            return UnresolvedSpeed("speed_step_invalid");
        }

        if (speedStep <= 1)
        {
            return new SpeedResolution(0, SpeedResolutionSource.Stationary);
        }

        if (!profiles.TryGetValue(locomotiveId, out var profile))
        {
            return UnresolvedSpeed("speed_locomotive_missing");
        }

        // A dynamic point needs at least one measurement and a finite positive floor. It is
        // returned before the scale ratio is checked, so it works even with an invalid ratio.
        if (!string.IsNullOrEmpty(consistHash) &&
            dynamicPoints.TryGetValue((consistHash, speedStep, forward), out var point) &&
            point.MeasurementCount > 0 && double.IsFinite(point.SafetyFloorMmPerSec) && point.SafetyFloorMmPerSec > 0)
        {
            return new SpeedResolution(point.SafetyFloorMmPerSec, SpeedResolutionSource.DynamicCalibration);
        }

        if (!ValidRatio(profile.ScaleRatio))
        {
            return UnresolvedSpeed("speed_scale_unresolved");
        }

        string? provenance = null;
        double mmPerSecond;
        if (profile.IsCalibrated)
        {
            if (!ValidCurve(profile, forward))
            {
                return UnresolvedSpeed("speed_calibration_invalid");
            }

            if (MphAtStep(profile, forward, speedStep, out var scaleProvenance) is not { } mph)
            {
                return UnresolvedSpeed("speed_calibration_uncovered");
            }

            provenance = scaleProvenance;
            // Holds scale mph at this point; it becomes millimetres per second only at the
            // conversion below.
            mmPerSecond = mph;
        }
        else
        {
            // Example: step 64 gives 64/128 × 60 = 30 scale mph. At ratio 87 the conversion below
            // gives 30 × 447.04 / 87 ≈ 154.15 mm/s.
            mmPerSecond = speedStep / 128.0 * DefaultMaxScaleMph;
        }

        var physical = mmPerSecond * (PrototypeMmPerSecPerMph / profile.ScaleRatio);
        return double.IsFinite(physical) && physical > 0
            ? new SpeedResolution(
                physical,
                profile.IsCalibrated ? SpeedResolutionSource.StaticCalibration : SpeedResolutionSource.PrototypeRatio)
            { Provenance = provenance }
            : UnresolvedSpeed("speed_physical_value_invalid");
    }

    /// <summary>
    /// Accepts fractional steps and returns scale mph with no ratio applied. It is null for
    /// out-of-range steps, unknown or uncalibrated profiles, invalid curves or uncovered steps, and
    /// 0 for steps up to 1.
    /// </summary>
    internal double? ProfileScaleMph(Guid locomotiveId, double speedStep, bool forward)
    {
        if (!double.IsFinite(speedStep) || speedStep is < 0 or > 128)
        {
            return null;
        }

        if (speedStep <= 1)
        {
            return 0;
        }

        if (!profiles.TryGetValue(locomotiveId, out var profile) || !profile.IsCalibrated ||
            !ValidCurve(profile, forward))
        {
            return null;
        }

        return MphAtStep(profile, forward, speedStep, out _) is { } mph && double.IsFinite(mph) && mph >= 0
            ? mph
            : null;
    }

    internal double GetEffectiveSpeedMmPerSec(Guid locomotiveId, int speedStep, bool forward, string consistHash = "") =>
        ResolveSpeed(locomotiveId, speedStep, forward, consistHash).MillimetresPerSecond;

    /// <summary>
    /// A level curve, when present, takes precedence. It is indexed by level from origin 0, while
    /// the step curve is indexed by step from origin 1, so step 1 maps to 0 mph.
    /// </summary>
    private static double? MphAtStep(LocomotiveSpeedProfile profile, bool forward, double step, out string provenance)
    {
        var levels = Levels(profile, forward);
        if (!levels.IsEmpty)
        {
            provenance = LevelCurve;
            return CurveMph(levels, NativeSpeedLevelCurve.LevelOf(step), 0, point => point.Level, point => point.ScaleMilesPerHour);
        }

        provenance = StepCurve;
        return CurveMph(Curve(profile, forward), step, 1, point => point.Step, point => point.ScaleMilesPerHour);
    }

    private static double? MphAtLevel(LocomotiveSpeedProfile profile, bool forward, int level, out string provenance)
    {
        var levels = Levels(profile, forward);
        if (!levels.IsEmpty)
        {
            provenance = LevelCurve;
            return CurveMph(levels, level, 0, point => point.Level, point => point.ScaleMilesPerHour);
        }

        // Without a level curve the level is mapped onto the step curve.
        provenance = FloorStepMapped;
        // Levels 0..1000 map linearly onto steps 1..128: level 0 gives step 1 (0 mph), 500 gives
        // 64.5, and 1000 gives 128.
        var requestedStep = 1 + (level / 1000.0) * 127.0;
        return CurveMph(Curve(profile, forward), requestedStep, 1, point => point.Step, point => point.ScaleMilesPerHour);
    }

    /// <summary>
    /// Returns null for an empty curve, a non-finite position, or a position past the last point.
    /// At or below the origin it returns 0. Before the first point it interpolates from 0 mph at
    /// the origin. Example: origin 1, first point step 10 at 20 mph, position 5.5 gives 20 × 4.5 /
    /// 9 = 10 mph.
    /// </summary>
    private static double? CurveMph<TPoint>(
        ImmutableArray<TPoint> curve,
        double at,
        double origin,
        Func<TPoint, double> coordinate,
        Func<TPoint, double> mphOf)
    {
        if (curve.Length == 0 || !double.IsFinite(at))
        {
            return null;
        }

        if (at <= origin)
        {
            return 0;
        }

        var first = coordinate(curve[0]);
        if (at < first)
        {
            return mphOf(curve[0]) * (at - origin) / (first - origin);
        }

        // Walks the points in array order. An exact coordinate returns that point's speed;
        // otherwise it interpolates within the first adjacent pair that brackets the position.
        // Example: 10@20 and 20@40 at position 15 gives 30 mph.
        for (var index = 0; index < curve.Length; index++)
        {
            var step = coordinate(curve[index]);
            if (step == at)
            {
                return mphOf(curve[index]);
            }

            if (index != 0 && step >= at && coordinate(curve[index - 1]) <= at)
            {
                var previous = coordinate(curve[index - 1]);
                var fraction = (at - previous) / (step - previous);
                return mphOf(curve[index - 1]) + (mphOf(curve[index]) - mphOf(curve[index - 1])) * fraction;
            }
        }

        return null;
    }

    private static bool ValidRatio(double ratio) =>
        double.IsFinite(ratio) && ratio >= 1 && ratio <= MaximumScaleRatio;

    /// <summary>
    /// Uses validity flags precomputed on the profile.
    /// </summary>
    private static bool ValidCurve(LocomotiveSpeedProfile profile, bool forward) =>
        forward ? profile.ForwardCurveValid : profile.ReverseCurveValid;

    private static ImmutableArray<SpeedCurvePoint> Curve(LocomotiveSpeedProfile profile, bool forward) =>
        forward ? profile.Forward : profile.Reverse;

    private static ImmutableArray<SpeedLevelPoint> Levels(LocomotiveSpeedProfile profile, bool forward) =>
        forward ? profile.ForwardLevels : profile.ReverseLevels;

    // Unresolved speed is always zero with a reason.
    private static SpeedResolution UnresolvedSpeed(string reason) =>
        new(0, SpeedResolutionSource.Unresolved, reason);

    /// <summary>
    /// Needs a configured minimum level, a calibrated and valid curve, and a valid ratio. The level
    /// is turned into scale mph by MphAtLevel and then into millimetres per second.
    /// </summary>
    internal SpeedResolution MinimumRunningSpeed(Guid locomotiveId, bool forward)
    {
        if (!profiles.TryGetValue(locomotiveId, out var profile))
        {
            return UnresolvedSpeed("speed_locomotive_missing");
        }

        if (profile.Settings?.MinimumLevel(forward) is not { } level)
        {
            return UnresolvedSpeed(MinimumUnset);
        }

        if (!profile.IsCalibrated || !ValidCurve(profile, forward))
        {
            return UnresolvedSpeed("speed_calibration_invalid");
        }

        if (!ValidRatio(profile.ScaleRatio))
        {
            return UnresolvedSpeed("speed_scale_unresolved");
        }

        if (MphAtLevel(profile, forward, level, out var provenance) is not { } mph)
        {
            return UnresolvedSpeed("speed_calibration_uncovered");
        }

        var mmPerSecond = mph * (PrototypeMmPerSecPerMph / profile.ScaleRatio);
        return double.IsFinite(mmPerSecond) && mmPerSecond > 0
            ? new SpeedResolution(mmPerSecond, SpeedResolutionSource.StaticCalibration)
            { Provenance = provenance }
            : UnresolvedSpeed("speed_physical_value_invalid");
    }

    internal SpeedResolution MinimumRunningSpeed(SoftwareConsistDefinition consist, bool forward)
    {
        ArgumentNullException.ThrowIfNull(consist);
        // Units facing backwards are resolved for the opposite direction. Unresolved units are
        // ignored, and the fastest minimum wins, so the result is at least each resolved unit's
        // own minimum.
        var resolutions = consist.PowerUnits
            .Select(unit => MinimumRunningSpeed(unit.LocoId, unit.FacingForward ? forward : !forward))
            .Where(row => row.IsResolved)
            .ToArray();
        return resolutions.Length == 0
            ? UnresolvedSpeed(MinimumUnset)
            : resolutions.MaxBy(row => row.MillimetresPerSecond);
    }

    /// <summary>
    /// Only positive configured values count; anything else, including an unknown locomotive, gives
    /// 0.
    /// </summary>
    internal double BrakeCompensation(Guid locomotiveId, bool forward) =>
        profiles.TryGetValue(locomotiveId, out var profile) &&
        profile.Settings?.BrakeCompensation(forward) is { } compensation && compensation > 0
            ? compensation
            : 0;

    internal double BrakeCompensation(SoftwareConsistDefinition consist, bool forward)
    {
        ArgumentNullException.ThrowIfNull(consist);
        // Averages over every power unit, including those without a connection. Units giving 0
        // pull the average down: 0.2 and 0 give 0.1.
        return consist.PowerUnits.IsDefaultOrEmpty
            ? 0
            : consist.PowerUnits.Average(unit => BrakeCompensation(
                unit.LocoId,
                unit.FacingForward ? forward : !forward));
    }

    /// <summary>
    /// Returns 0 when the profile is unknown, uncalibrated or has an invalid curve or ratio, or
    /// when the speed is not finite and positive.
    /// </summary>
    internal int SpeedStepFor(Guid locomotiveId, double mmPerSecond, bool forward, bool atOrAbove)
    {
        if (!profiles.TryGetValue(locomotiveId, out var profile) || !profile.IsCalibrated ||
            !ValidCurve(profile, forward) || !ValidRatio(profile.ScaleRatio) ||
            !double.IsFinite(mmPerSecond) || mmPerSecond <= 0)
        {
            return 0;
        }

        // Inverts the ResolveSpeed conversion. Example: 154.15 mm/s at ratio 87 gives ≈30 scale
        // mph.
        var mph = mmPerSecond * profile.ScaleRatio / PrototypeMmPerSecPerMph;
        var highestStepAtOrBelow = 0;
        // Steps 2..128 are scanned upward, and the scan stops at the first step the curve does not
        // cover. With atOrAbove the first step reaching the target, within 0.0001, is returned, or
        // 0 if none does. Otherwise the last step before the first one exceeding the target is
        // returned.
        for (var step = 2; step <= 128; step++)
        {
            if (MphAtStep(profile, forward, step, out _) is not { } value)
            {
                break;
            }

            if (atOrAbove)
            {
                if (value >= mph - 0.0001)
                {
                    return step;
                }
            }
            else
            {
                if (value > mph + 0.0001)
                {
                    break;
                }

                highestStepAtOrBelow = step;
            }
        }

        return atOrAbove ? 0 : highestStepAtOrBelow;
    }
}
