using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.StringComparer;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The pure train-motion model over dynamic-calibration samples: the lead's selected speed step
/// becomes a physical driven speed, its interpolated factor applied to the direction's static
/// step speed, and a stopping distance proved from the driven speed.
/// </summary>
/// <remarks>
/// <para>
/// A sample pairs a lead speed step with the factor measured at that step against the step's
/// static speed.
/// </para>
/// <para>
/// One distinct sampled step gives a constant factor, two the line through them, three or more the
/// monotone piecewise-cubic Hermite curve with the Fritsch-Carlson slopes. Outside the sampled steps
/// the nearest end's factor holds, and no driven speed exceeds the motion context's ceiling.
/// </para>
/// <para>
/// A refused projection is unresolved, with a zero speed and a named reason; a ride without a motion
/// context or without samples in its direction keeps its static speed.
/// </para>
/// </remarks>
internal static class NativeTrainMotion
{
    internal const string AbsentKind = "absent";
    internal const string ConstantKind = "constant";
    internal const string LinearKind = "linear";
    internal const string PchipKind = "pchip";
    internal const string HoldKind = "hold";
    internal const string IndependentKind = "independent";
    internal const string UnresolvedKind = "unresolved";

    /// <summary>The unit of a planned ride that commands its lead locomotive.</summary>
    /// <remarks>
    /// The unit is absent when the plan carries no units or none for the lead locomotive.
    /// </remarks>
    internal static NativeManualSpeedUnit? LeadUnit(NativeManualSpeedPlan plan)
    {
        return plan.Units.IsDefaultOrEmpty ? null : plan.Units.FirstOrDefault(row => row.Command.LocomotiveId == plan.LeadLocomotiveId);
    }

    /// <summary>
    /// The motion a planned ride has, from its dispatch plan and its motion context.
    /// </summary>
    internal static NativeTrainMotionResolution Project(NativeManualSpeedPlan plan, NativeTrainMotionContext? motion, SpeedController? speeds = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.RequestedSpeedStep <= 1)
        {
            // Step 0 and step 1 both mean stop: the result is stationary with factor 1, whatever
            // the plan's dispatch state.
            return new NativeTrainMotionResolution(new SpeedResolution(0, SpeedResolutionSource.Stationary), 1, IndependentKind, "stop");
        }

        if (!plan.CanDispatch || plan.Units.IsDefaultOrEmpty)
        {
            return Unresolved(plan.Reason ?? "native_physical_manual_speed_unresolved");
        }

        NativeManualSpeedUnit? lead = LeadUnit(plan);
        if (lead is null)
        {
            return Unresolved("native_physical_manual_speed_unresolved");
        }

        // The step actually commanded to the lead takes precedence over the requested one, because
        // the factor is sampled against the lead's actual step.
        int step = lead.Command.SpeedStep ?? plan.RequestedSpeedStep;
        Func<int, SpeedResolution>? staticAtStep = speeds is null
            ? null
            : candidate => speeds.ResolveSpeed(plan.LeadLocomotiveId, candidate, plan.LeadDecoderForward, "");
        // The static resolver pins the lead's decoder direction and is looked up per step, so each
        // anchor's baseline can be checked against the static speed at its own step.
        return Project(lead.Speed, step, plan.RequestedForward, motion, staticAtStep, plan);
    }

    /// <summary>
    /// The projection itself: the static speed of the lead's resolution scaled by the interpolated
    /// factor at the lead's actual step, over one direction's surviving measurements.
    /// </summary>
    internal static NativeTrainMotionResolution Project(SpeedResolution staticLead, int actualLeadStep, bool forward, NativeTrainMotionContext? motion, Func<int, SpeedResolution>? staticAtStep = null, NativeManualSpeedPlan? plan = null)
    {
        if (actualLeadStep <= 1)
        {
            return new NativeTrainMotionResolution(new SpeedResolution(0, SpeedResolutionSource.Stationary), 1, IndependentKind, "stop");
        }

        if (!staticLead.IsResolved)
        {
            return Unresolved(staticLead.Reason ?? "native_physical_manual_speed_unresolved");
        }

        if (motion is null)
        {
            return new NativeTrainMotionResolution(staticLead, 1, AbsentKind, staticLead.Source.ToString());
        }

        if (motion.Refusal is { } refusal)
        {
            return Unresolved(refusal);
        }

        // a driven speed is never projected from evidence the loader did not admit: a tenure proof
        // that has lapsed, a plan whose fan-out the motion context does not carry, and a direction
        // the context was not measured in all hold at halt authority rather than scaling a speed
        // that is not the train's
        if (motion.Proof is not { IsValid: true })
        {
            return Unresolved("native_physical_authority_changed");
        }

        if (plan is not null && plan.CanDispatch && !motion.CompatibleFanout(plan))
        {
            return Unresolved("dynamic_calibration_motion_unresolved");
        }

        if (motion.Forward != forward)
        {
            return Unresolved("dynamic_calibration_motion_unresolved");
        }

        // Anchors are ordered by step so that interpolation sees them ascending; only the
        // requested direction's anchors take part.
        NativeTrainMotionAnchor[] anchors = motion.Anchors.Where(row => row.Forward == forward).OrderBy(static row => row.ActualLeadStep).ToArray();
        if (anchors.Length == 0)
        {
            return new NativeTrainMotionResolution(staticLead, 1, AbsentKind, staticLead.Source.ToString());
        }

        // an anchor's factor multiplies its own step's static speed, which is not any one of
        // the static speeds across its surviving window: the whole window must agree on theirs
        if (staticAtStep is not null)
        {
            foreach (NativeTrainMotionAnchor anchor in anchors)
            {
                SpeedResolution speed = staticAtStep(anchor.ActualLeadStep);
                if (!speed.IsResolved || !Agree(speed.MillimetresPerSecond, anchor.BaselineMmPerSec))
                {
                    return Unresolved("dynamic_calibration_motion_unresolved");
                }
            }
        }
        else
        {
            // With no per-step resolver, only an anchor at the requested step can be checked,
            // against the lead's own static speed.
            NativeTrainMotionAnchor? own = anchors.FirstOrDefault(row => row.ActualLeadStep == actualLeadStep);
            if (own is not null && !Agree(staticLead.MillimetresPerSecond, own.BaselineMmPerSec))
            {
                return Unresolved("dynamic_calibration_motion_unresolved");
            }
        }

        double factor = InterpolateFactor(anchors, actualLeadStep, out string kind);
        // A factor that is not finite or is not positive means the samples do not form a model, so
        // the ride is unresolved rather than driven at a zero or reversed speed.
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return Unresolved("dynamic_calibration_motion_unresolved");
        }

        double speedMillimetresPerSecond = staticLead.MillimetresPerSecond * factor;
        if (!double.IsFinite(speedMillimetresPerSecond) || speedMillimetresPerSecond < 0)
        {
            return Unresolved("dynamic_calibration_motion_unresolved");
        }

        // Clamping happens after the factor, so a factor of 1.5 on 200 mm/s gives 300 mm/s, which
        // a ceiling of 250 cuts to 250; the factor reported is still 1.5.
        if (speedMillimetresPerSecond > motion.CeilingMmPerSecond)
        {
            speedMillimetresPerSecond = motion.CeilingMmPerSecond;
        }

        return new NativeTrainMotionResolution(new SpeedResolution(speedMillimetresPerSecond, SpeedResolutionSource.DynamicCalibration), factor, kind, "DynamicCalibration");
    }

    /// <summary>
    /// The stopping distance from a driven speed: half the speed over its stopping time, never
    /// below the static bound.
    /// </summary>
    internal static SpeedBrakingEstimate Stopping(int actualLeadStep, NativeTrainMotionResolution motion, SpeedBrakingEstimate staticBound, int decelerationPerTick)
    {
        if (actualLeadStep <= 1)
        {
            return new SpeedBrakingEstimate(0, true, false);
        }

        if (!staticBound.IsResolved)
        {
            return staticBound;
        }

        if (!motion.Speed.IsResolved)
        {
            // An unresolved speed gives an unbounded distance so that a planner never treats the
            // stop as short.
            return new SpeedBrakingEstimate(double.MaxValue, false, false, motion.Reason);
        }

        // When no calibration scaled the speed, the static estimate already applies unchanged.
        if (motion.Kind is AbsentKind or IndependentKind)
        {
            return staticBound;
        }

        if (decelerationPerTick <= 0)
        {
            return new SpeedBrakingEstimate(double.MaxValue, false, false, "speed_stopping_distance_invalid");
        }

        // The speed falls by decelerationPerTick steps each tick, where a tick is taken as 0.1 s.
        // For example, step 40 at 4 per tick takes 10 ticks, or 1 s; at 300 mm/s, half the speed
        // times that gives 150 mm.
        double stoppingSeconds = actualLeadStep / (double)decelerationPerTick * 0.1;
        double distance = 0.5 * motion.Speed.MillimetresPerSecond * stoppingSeconds;
        if (!double.IsFinite(distance) || distance < 0)
        {
            return new SpeedBrakingEstimate(double.MaxValue, false, false, "speed_stopping_distance_invalid");
        }

        // The calibrated distance can only lengthen the stop, never shorten it below the static
        // bound.
        return new SpeedBrakingEstimate(Math.Max(staticBound.DistanceMillimetres, distance), true, false);
    }
    /// <summary>
    /// The driven-speed factor at <paramref name="step"/>: a constant below two distinct steps,
    /// piecewise linear between two, the fritsch-carlson cubic above. <see cref="Agree"/> decides
    /// whether two samples at one step fold into one.
    /// </summary>
    /// <param name="anchors">Every anchor of one direction.</param>
    /// <param name="step">The step the factor is asked at, held at the ends of the sampled window.</param>
    /// <param name="kind">Which shape produced the factor, <see cref="AbsentKind"/> when there are no anchors.</param>
    internal static double InterpolateFactor(IReadOnlyList<NativeTrainMotionAnchor> anchors, int step, out string kind)
    {
        kind = UnresolvedKind;
        if (anchors.Count == 0)
        {
            kind = AbsentKind;
            return 1;
        }

        // one factor per step: a read-through is the same physical point again, two rows at one step
        // that agree fold into it, and two that disagree are no model at all
        (int Step, double Factor)?[] distinct = anchors
            .GroupBy(static row => row.ActualLeadStep)
            .Select(group =>
            {
                double factor = group.First().Factor;
                // Any disagreement within one step marks the whole set invalid, and the null is
                // caught by the check below.
                return group.All(row => Agree(row.Factor, factor)) ? (group.Key, factor)! : ((int, double)?)null;
            })
            .ToArray();

        if (distinct.Any(static row => row is null) || distinct.Any(static row => row is not null && (row.Value.Item2 <= 0 || !double.IsFinite(row.Value.Item2))))
        {
            return double.NaN;
        }

        (int Step, double Factor)[] xs = distinct.Select(static row => row!.Value).OrderBy(static row => row.Step).ToArray();

        // below a second distinct step there is nothing to draw a line through: the one factor
        // holds for every step
        if (xs.Length == 1)
        {
            kind = ConstantKind;
            return xs[0].Factor;
        }

        // Steps outside the sampled range hold the end factor rather than extrapolating, so a
        // curve can never run past its measured values.
        if (step <= xs[0].Step)
        {
            kind = HoldKind;
            return xs[0].Factor;
        }

        if (step >= xs[^1].Step)
        {
            kind = HoldKind;
            return xs[^1].Factor;
        }

        for (int index = 0; index < xs.Length; index++)
        {
            // An exact sampled step returns its measured factor, which avoids rounding in the
            // curve formula.
            if (xs[index].Step == step)
            {
                kind = xs.Length == 2 ? LinearKind : PchipKind;
                return xs[index].Factor;
            }
        }

        if (xs.Length == 2)
        {
            kind = LinearKind;
            int span = xs[1].Step - xs[0].Step;
            if (span <= 0)
            {
                return double.NaN;
            }

            double fraction = (step - xs[0].Step) / (double)span;
            return xs[0].Factor + fraction * (xs[1].Factor - xs[0].Factor);
        }

        kind = PchipKind;
        return Pchip(xs, step);
    }

    /// <summary>
    /// The zone that applies at <paramref name="edgeId"/>: the edge lies on the zone's path, and the
    /// zone's node before it is the edge's source exactly when <paramref name="alongEdge"/>. More
    /// than one such zone is no model.
    /// </summary>
    internal static NativeDynamicCalibrationZone? SelectZone(ImmutableArray<NativeDynamicCalibrationZone> zones, Guid edgeId, bool alongEdge, LayoutRuntimeDefinition definition)
    {
        if (zones.IsDefaultOrEmpty || edgeId == Guid.Empty)
        {
            return null;
        }

        RuntimeGraphEdge? edge = definition.Edges.FirstOrDefault(row => row.Id == edgeId);
        if (edge is null)
        {
            return null;
        }

        NativeDynamicCalibrationZone? match = null;
        foreach (NativeDynamicCalibrationZone zone in zones)
        {
            // A zone with a diagnostic, no edges, or a node list that is not one longer than its
            // edge list is skipped, because the node before each edge could not be read.
            if (zone.Diagnostic is not null || zone.EdgeIds.IsDefaultOrEmpty || zone.NodeIds.Length != zone.EdgeIds.Length + 1)
            {
                continue;
            }

            int index = -1;
            for (int i = 0; i < zone.EdgeIds.Length; i++)
            {
                if (zone.EdgeIds[i] == edgeId)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                continue;
            }

            Guid atEnd = zone.NodeIds[index];
            bool isForwardEnd = edge.SourceNodeId == atEnd;
            if (isForwardEnd != alongEdge)
            {
                continue;
            }

            // Two matching zones make the result ambiguous, so none is chosen instead of taking
            // the first.
            if (match is not null)
            {
                return null;
            }

            match = zone;
        }

        return match;
    }

    /// <summary>
    /// The Fritsch-Carlson monotone cubic Hermite factor at <paramref name="step"/>.
    /// </summary>
    /// <remarks>
    /// The slopes: the weighted harmonic mean of the two secants for interior points (zero where
    /// secants meet at an extreme or either secant is zero), one-sided three-point secants at the
    /// ends, zeroed when they turn against their secant and limited to three times it. The segment's
    /// hermite basis then forms the factor.
    /// <para>
    /// The terms are summed in the order written.
    /// </para>
    /// </remarks>
    private static double Pchip((int Step, double Factor)[] xs, int step)
    {
        int n = xs.Length;
        double[] h = new double[n - 1];
        double[] delta = new double[n - 1];
        for (int index = 0; index < n - 1; index++)
        {
            h[index] = xs[index + 1].Step - xs[index].Step;
            if (h[index] <= 0)
            {
                return double.NaN;
            }

            delta[index] = (xs[index + 1].Factor - xs[index].Factor) / h[index];
        }

        double[] m = new double[n];
        for (int index = 1; index < n - 1; index++)
        {
            if (delta[index - 1] == 0 || delta[index] == 0 || Math.Sign(delta[index - 1]) != Math.Sign(delta[index]))
            {
                m[index] = 0;
                continue;
            }

            double w1 = 2 * h[index] + h[index - 1];
            double w2 = h[index] + 2 * h[index - 1];
            // The weighted harmonic mean keeps the slope between the two secants and with their
            // sign, so the curve does not overshoot between samples.
            m[index] = (w1 + w2) / (w1 / delta[index - 1] + w2 / delta[index]);
        }

        // This end slope formula reads three points; Pchip is only reached with three or more
        // distinct steps, so h[1] and h[n-3] exist.
        m[0] = ((2 * h[0] + h[1]) * delta[0] - h[0] * delta[1]) / (h[0] + h[1]);
        if (m[0] * delta[0] <= 0)
        {
            m[0] = 0;
        }
        else if (Math.Abs(m[0]) > 3 * Math.Abs(delta[0]))
        {
            // Capping the end slope at three times its secant keeps the end segment monotone,
            // following Fritsch-Carlson.
            m[0] = 3 * delta[0];
        }

        m[^1] = ((2 * h[n - 2] + h[n - 3]) * delta[n - 2] - h[n - 2] * delta[n - 3]) / (h[n - 3] + h[n - 2]);
        if (m[n - 1] * delta[n - 2] <= 0)
        {
            m[n - 1] = 0;
        }
        else if (Math.Abs(m[n - 1]) > 3 * Math.Abs(delta[n - 2]))
        {
            m[n - 1] = 3 * delta[n - 2];
        }

        int segment = 0;
        // The search stops at n-2, so the step is placed in the last segment at most; the callers'
        // hold checks keep it strictly inside the sampled range.
        while (segment < n - 2 && step > xs[segment + 1].Step)
        {
            segment++;
        }

        double fraction = (step - xs[segment].Step) / h[segment];
        double fraction2 = fraction * fraction;
        double fraction3 = fraction2 * fraction;
        // This sum takes the Hermite basis at t = 0 as the left factor and at t = 1 as the right
        // one, so the curve passes through every sample.
        return (2 * fraction3 - 3 * fraction2 + 1) * xs[segment].Factor + (fraction3 - 2 * fraction2 + fraction) * h[segment] * m[segment]
            + (-2 * fraction3 + 3 * fraction2) * xs[segment + 1].Factor + (fraction3 - fraction2) * h[segment] * m[segment + 1];
    }

    /// <summary>
    /// Whether two computed measurements are one model's: both finite and apart by no more than one
    /// part in a billion of the larger magnitude, or of one when both are smaller.
    /// </summary>
    internal static bool Agree(double left, double right) =>
        double.IsFinite(left) && double.IsFinite(right) && Math.Abs(left - right) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));

    /// <summary>
    /// A NaN factor marks a result that was never projected, so it can be told apart from any real
    /// factor.
    /// </summary>
    private static NativeTrainMotionResolution Unresolved(string reason) => new(new SpeedResolution(0, SpeedResolutionSource.Unresolved, reason), double.NaN, UnresolvedKind, reason, reason);
}
