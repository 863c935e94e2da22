using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The map's straight-line scale speed limit for one locomotive, in the same
/// millimeters-per-second that curve rows are stored and displayed in.
///
/// A scale speed predicts a real rendered speed by the running-gear ratio
/// alone. 150 scale miles per hour is the fixed ceiling; a calibrated curve
/// proposes a higher one, and a curve measured up to the top step sets its
/// own ceiling instead. A locomotive with no calibrated profile keeps the
/// fixed ceiling.
/// </summary>
internal static class NativePhysicalSpeedPlausibility
{
	internal const double ScaleCeilingMph = 150.0;
	internal const double CurveMargin = 1.5;
	// A rendered speed divides by elapsed time: two samples in the same frame
	// predict an absurd speed while meaning nothing at all.
	internal const double MinimumIntervalSeconds = 0.5;
	internal const string IntervalTooShort = "dynamic_calibration_interval_too_short";
	internal const string SpeedImplausible = "dynamic_calibration_speed_implausible";
	/// <summary>
	/// The consist's newest evidence is still implausible and no curve it owns
	/// exists: calibrating further would fit a wrong curve.
	/// </summary>
	internal const string SpeedStaysImplausible = "dynamic_calibration_speed_stays_implausible";

	internal static string? SampleRejection(
		double elapsedSeconds, double speedMmPerSecond, double ceilingMmPerSecond)
	{
		// The interval is checked first, so a too-short sample reports that even when its speed is
		// also too high.
		if (elapsedSeconds < MinimumIntervalSeconds)
			return IntervalTooShort;
		// A speed equal to the ceiling passes. A NaN speed fails the comparison and is reported
		// implausible.
		return speedMmPerSecond <= ceilingMmPerSecond ? null : SpeedImplausible;
	}

	internal static double CeilingMmPerSecond(
		SpeedController speeds, Guid locomotiveId)
	{
		ArgumentNullException.ThrowIfNull(speeds);
		var ratio = speeds.GetScaleRatioForLoco(locomotiveId);
		// With no usable ratio the ceiling is infinite, so only the interval rule can reject a
		// sample.
		if (!double.IsFinite(ratio) || ratio < 1.0) return double.PositiveInfinity;
		var ceiling = ScaleCeilingMph;
		if (speeds.TryGetProfile(locomotiveId, out var profile) && profile.IsCalibrated)
		{
			var values = (new[]
				{
					(profile.ForwardCurveValid, profile.Forward),
					(profile.ReverseCurveValid, profile.Reverse)
				})
				.Where(row => row.Item1)
				.SelectMany(row => row.Item2)
				.ToArray();
			// With no valid curve rows this yields 0, and the fixed ceiling is kept.
			var fastest = values.Select(point => point.ScaleMilesPerHour).DefaultIfEmpty(0).Max();
			// With a fastest point of 80 mph, a curve reaching step 128 gives 120 mph. Otherwise
			// the result is max(150, 120) = 150.
			if (double.IsFinite(fastest) && fastest > 0)
				ceiling = values.Any(point => point.Step == 128)
					? fastest * CurveMargin
					: Math.Max(ScaleCeilingMph, fastest * CurveMargin);
		}
		// 1 mph is 447.04 mm/s. For example, 150 mph at ratio 87 gives about 770.8 mm/s.
		return ceiling * 447.04 / ratio;
	}

	internal static double CeilingMmPerSecond(
		SpeedController speeds, SoftwareConsistDefinition consist)
	{
		ArgumentNullException.ThrowIfNull(consist);
		// Without power units the train id is used as the locomotive id. The fastest unit's
		// ceiling governs the consist.
		var powerUnits = consist.PowerUnits.IsDefaultOrEmpty
			? [consist.TrainId]
			: consist.PowerUnits.Select(row => row.LocoId).ToArray();
		return powerUnits.Select(id => CeilingMmPerSecond(speeds, id)).Max();
	}
}
