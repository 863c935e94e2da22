using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>OSTOP-1a's destination-stop braking authority for one native leg.
/// A valid authored geometry is taken as given: the distance to command zero is measured
/// from the authored reference, and the braking begins at its own authored position.
/// This type never throttles directly; it returns the desired step for the loop that
/// applies it.</summary>
internal sealed class NativePhysicalScheduleBraking
{
    internal static volatile bool TraceForTests;

    internal string DescribeForTests()
    {
        return string.Join(" | ", recentForTests);
    }

    /// <summary>Whether the validated destination entry came true this run.</summary>
    internal bool HasEntry
    {
        get { return entry != null; }
    }

    private readonly SpeedController speeds;
    private readonly NativePhysicalScheduleLeg leg;
    private readonly Guid trainId;
    private readonly Guid locomotiveId;
    private double? stopDistance;
    /// <summary>The point inside the destination block at which zero command is acceptable
    /// when the block has no measured length. Null without one.</summary>
    private double? entryFallbackStop;
    /// <summary>Marker-band search bound in millimetres; null for a measured block.</summary>
    private double? searchMm;
    private bool searchDecided;
    private OrganizationBlockMarkerStop? markers;
    private bool brakingForEntryFallback;
    private double? authoredBrake;
    private BrakeRamp? ramp;
    private bool conditionedBraking;
    private ConditionedActivation? rampOrigin;
    private NativePhysicalScheduleDetectorTransition? entry;
    private NativePhysicalPositionEstimate? previousPosition;
    private DateTimeOffset? lastObservedAt;
    private double distance;
    private bool braking;
    private long brakeRampCarryTicks;
    private bool arrived;
    private string? failure;
    private readonly List<(NativeMarkerPracticeOutcome Outcome, DateTimeOffset ObservedAtUtc)> activations = new();
    private readonly HashSet<int> activated = new();
    private readonly List<(double From, NativeMarkerRampAct Act)> pendingRamps = new();
    private readonly List<ConditionedActivation> conditioned = new();
    private readonly Guid darkEpoch = Guid.NewGuid();
    private readonly Queue<string> recentForTests = new();

    /// <summary>One marker's conditioned activation, withheld while its condition does not
    /// hold and acted at its completion. From is the braking distance at the detection.</summary>
    private sealed class ConditionedActivation
    {
        public ConditionedActivation(OrganizationBlockEventMarker marker,
            NativeMarkerPracticeOutcome outcome, DateTimeOffset observedAtUtc,
            Func<NativeMarkerConditionRules.Verdict> condition,
            double completionMm, Action<DateTimeOffset> completed)
        {
            Marker = marker;
            Outcome = outcome;
            ObservedAtUtc = observedAtUtc;
            Condition = condition;
            CompletionMm = completionMm;
            Completed = completed;
            First = true;
        }

        internal OrganizationBlockEventMarker Marker { get; }
        internal NativeMarkerPracticeOutcome Outcome { get; }
        internal DateTimeOffset ObservedAtUtc { get; }
        internal Func<NativeMarkerConditionRules.Verdict> Condition { get; }
        internal double CompletionMm { get; }
        internal Action<DateTimeOffset> Completed { get; }
        internal double? From { get; set; }
        internal bool Holds { get; set; }
        internal bool First { get; set; }
        internal bool Final { get; set; }
        internal bool RampStarted { get; set; }
    }

    /// <summary>A running marker ramp (practice RampAct).</summary>
    private sealed class BrakeRamp
    {
        public BrakeRamp(double startMm, NativeMarkerRampAct act)
        {
            StartMm = startMm;
            Act = act;
            LastDistanceMm = startMm;
        }

        internal double StartMm { get; }
        internal NativeMarkerRampAct Act { get; }
        internal double LengthMm
        {
            get { return Act.LengthMm; }
        }

        /// <summary>Odometer-estimated travel since activation, integrated at the measured
        /// speed between observations.</summary>
        internal double ProgressMm { get; set; }
        /// <summary>Distance at the previous observation; the ramp's start until the first one.</summary>
        internal double LastDistanceMm { get; set; }
        /// <summary>Speed at the previous observation (null just after start): the whole
        /// interval elapsed at the speed just departed.</summary>
        internal double? LastSpeedMmPerSecond { get; set; }

        /// <summary>The speed this ramp's remaining distance is planned from; null until the
        /// ramp first plans.</summary>
        internal double? LevelMmPerSecond { get; set; }
        /// <summary>The level the next planned step drops to.</summary>
        internal double NextMmPerSecond { get; set; }
        /// <summary>When the next planned level is due; null when none is pending.</summary>
        internal DateTimeOffset? NextAt { get; set; }
        internal int CommandStep { get; set; }
        internal bool Done { get; set; }
    }

    internal NativePhysicalScheduleBraking(SpeedController speeds, NativePhysicalScheduleLeg leg,
        Guid trainId, Guid locomotiveId)
    {
        ArgumentNullException.ThrowIfNull(speeds);
        ArgumentNullException.ThrowIfNull(leg);
        // The leg must end in its destination block and must stop there; any other leg cannot be
        // braked by this type.
        if (trainId == Guid.Empty || locomotiveId == Guid.Empty || leg.Spans.IsDefaultOrEmpty ||
            !leg.StopAtDestination || leg.DestinationBlockId == Guid.Empty ||
            leg.Spans[leg.Spans.Length - 1].EndNodeId != leg.DestinationBlockId)
            throw new InvalidDataException("native_physical_schedule_brake_leg_invalid");
        this.speeds = speeds;
        this.leg = leg;
        this.trainId = trainId;
        this.locomotiveId = locomotiveId;
        if (leg.StopTarget is { } target)
        {
            // The far detector's trigger is a reference along the track; the sign follows the
            // leg's own travel direction.
            var sign = leg.AlongEdge ? 1.0 : -1.0;
            // A stop behind the reference in the direction of travel would give a negative
            // distance and is rejected.
            if (target.BlockId != leg.DestinationBlockId || target.EdgeId != leg.EntryEdgeId ||
                target.AlongEdge != leg.AlongEdge ||
                sign * (target.StopOffsetMm - target.ReferenceOffsetMm) < 0.0)
                throw new InvalidDataException("native_physical_schedule_stop_geometry_changed");
            stopDistance = sign * (target.StopOffsetMm - target.ReferenceOffsetMm);
            // A brake point behind the reference is clamped to zero, so braking starts
            // immediately.
            authoredBrake = target.BrakeOffsetMm is { } brake
                ? Math.Max(0.0, sign * (brake - target.ReferenceOffsetMm))
                : null;
            // An authored stop target takes precedence, and any marker stop is then ignored
            // entirely.
            return;
        }
        if (leg.MarkerStop is { } marker)
        {
            if (marker.BlockId != leg.DestinationBlockId ||
                !double.IsFinite(marker.BlockLengthMm) ||
                (marker.IsBlockMeasured ? marker.BlockLengthMm <= 0.0 : marker.BlockLengthMm != 0.0) ||
                marker.Markers.IsDefaultOrEmpty)
                throw new InvalidDataException("native_physical_schedule_stop_geometry_changed");
            markers = marker;
        }
    }

    /// <summary>OSTOP-4's way-on decision; exactly one decision for the run.</summary>
    private bool? wayOnClear;
    /// <summary>The confirmed cruise speed (mm/s) handed to <see cref="DecideWayOn"/>, kept for
    /// the marker reach; zero until decided.</summary>
    private double cruiseMmPerSecond;

    /// <param name="cruiseSpeedMmPerSecond">The way-on pulse's confirmed cruise speed, fed
    /// into the marker reach.</param>
    internal void DecideWayOn(bool clear, double cruiseSpeedMmPerSecond)
    {
        // Only the first decision counts; later calls are ignored and do not validate their
        // argument.
        if (wayOnClear != null) return;
        if (!double.IsFinite(cruiseSpeedMmPerSecond) || cruiseSpeedMmPerSecond < 0.0)
            throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
        wayOnClear = clear;
        cruiseMmPerSecond = cruiseSpeedMmPerSecond;
    }

    internal bool WayOnDecided
    {
        get { return wayOnClear != null; }
    }

    /// <summary><paramref name="distanceMm"/> is the whole linked-block search bound from MARKER-1's
    /// chain-proven result; null where the chain could not be followed or where exact measured-block
    /// geometry owns the distance. It is not a marker placement.</summary>
    internal void DecideSearch(double? distanceMm)
    {
        // Only the first call settles the bound. An invalid value arriving after that is not
        // checked.
        if (searchDecided) return;
        if (distanceMm is { } measured)
        {
            if (!double.IsFinite(measured) || measured <= 0.0)
                throw new InvalidDataException("native_physical_schedule_marker_bound_invalid");
        }
        searchDecided = true;
        // The bound is kept only for unmeasured marker blocks, because measured geometry owns the
        // distance there.
        searchMm = markers != null && !markers.IsBlockMeasured ? distanceMm : null;
    }

    /// <summary>Whether the search bound is settled.</summary>
    internal bool SearchDecided
    {
        get { return searchDecided; }
    }

    /// <summary>The search bound, once settled and in marker mode; null otherwise.</summary>
    internal double? SearchMm
    {
        get { return markers != null ? searchMm : null; }
    }

    /// <summary>Whether the marker stop bound placed at entry knew the block's extent; null
    /// until bound.</summary>
    internal bool? MarkerExtentKnown { get; private set; }

    private void BoundMarkersAtEntry()
    {
        if (markers == null) return;
        var reach = NativePhysicalPositionEstimator.MarkerReachMm(cruiseMmPerSecond);
        var (endMm, extentKnown) = NativePhysicalPositionEstimator.MarkerStopBoundMm(markers.BlockLengthMm,
            markers.ArrivalTrackMm, wayOnClear == true, reach, markers.IsBlockMeasured, searchMm);
        // In a measured block the marker bound can only shorten an existing stop. In an unmeasured
        // block it becomes the entry fallback instead.
        if (markers.IsBlockMeasured)
            stopDistance = Math.Min(stopDistance ?? double.PositiveInfinity, endMm);
        else
            entryFallbackStop = endMm;
        MarkerExtentKnown = extentKnown;
    }

    internal OrganizationBlockMarkerStop? MarkerStop
    {
        get { return markers; }
    }

    internal void Activate(OrganizationBlockEventMarker marker, NativeMarkerPracticeOutcome outcome,
        DateTimeOffset observedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentNullException.ThrowIfNull(outcome);
        // Observation times must be in UTC, because they are later compared with and subtracted
        // from input.Now.
        if (markers == null || !markers.Markers.Contains(marker) || observedAtUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("native_physical_schedule_marker_activation_invalid");
        // Only the first activation of a marker index counts; repeats are ignored. The two
        // overloads share this set, so a marker activated one way cannot also be activated the
        // other.
        if (activated.Add(marker.Index))
            activations.Add((outcome, observedAtUtc));
    }

    /// <summary>Activates a marker whose acts are withheld while <paramref name="condition"/>
    /// does not hold, settled once the train has run <paramref name="completionMm"/> past it.</summary>
    internal void Activate(OrganizationBlockEventMarker marker, NativeMarkerPracticeOutcome outcome,
        DateTimeOffset observedAtUtc, Func<NativeMarkerConditionRules.Verdict> condition,
        double completionMm, Action<DateTimeOffset> completed)
    {
        ArgumentNullException.ThrowIfNull(marker);
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(condition);
        ArgumentNullException.ThrowIfNull(completed);
        if (markers == null || !markers.Markers.Contains(marker) || observedAtUtc.Offset != TimeSpan.Zero ||
            !double.IsFinite(completionMm) || completionMm < 0.0)
            throw new InvalidDataException("native_physical_schedule_marker_activation_invalid");
        if (activated.Add(marker.Index))
            conditioned.Add(new ConditionedActivation(marker, outcome, observedAtUtc, condition,
                completionMm, completed));
    }

    internal IReadOnlyList<(int Index, bool Holds, bool Final)> ConditionedForTests()
    {
        return [.. conditioned.Select(row => (row.Marker.Index, row.Holds, row.Final))];
    }

    internal string? MarkerReason { get; private set; }

    internal void NotRun(string reason)
    {
        if (MarkerReason == null)
            MarkerReason = reason;
    }

    /// <summary>Drops marker braking for the rest of the run, recording the first reason.</summary>
    internal void WithoutMarkers(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // Once markers are dropped, later calls keep the first reason and change nothing.
        if (markers == null) return;
        markers = null;
        activations.Clear();
        conditioned.Clear();
        conditionedBraking = false;
        stopDistance = null;
        entryFallbackStop = null;
        searchMm = null;
        if (MarkerReason == null)
            MarkerReason = reason;
        // If the destination was already entered, dropping markers leaves the train braking, so it
        // does not resume cruising.
        if (entry != null)
            braking = true;
    }

    internal bool AnyMarkerActivated
    {
        get { return activated.Count > 0; }
    }

    internal bool Activated(OrganizationBlockEventMarker marker)
    {
        return activated.Contains(marker.Index);
    }

    /// <summary>Restarts the observation clock so the next observation does not integrate
    /// the time that passed without one.</summary>
    internal void ResumeObservation()
    {
        // Clearing the previous position as well keeps the next observation from measuring travel
        // across the gap.
        lastObservedAt = null;
        previousPosition = null;
    }

    internal bool MarkerRampShort { get; private set; }

    private static string? NoteReason(string note)
    {
        return note switch
        {
            "slowestRunningSpeedUnset" => "organization_stop_geometry_marker_ramp_target_unknown",
            _ => null
        };
    }

    /// <summary>Advances the credited ramp to this observation and returns the step to command,
    /// or null when the target step is below running. The elapsed interval is integrated at
    /// the speed just departed before this observation plans anything.</summary>
    private int? RampCommandStep(BrakeRamp runningRamp, NativePhysicalScheduleBrakeInput input,
        double speedMmPerSecond, bool decoderForward)
    {
        var act = runningRamp.Act;
        double ratio = speeds.GetScaleRatioForLoco(locomotiveId);
        // Converts the act's target from km/h at scale to model mm/s: km/h times 1,000,000 over
        // 3600 gives mm/s, then divided by the scale ratio. For example, 36 km/h with a ratio of
        // 87 gives 10,000 mm/s over 87, which is about 114.9 mm/s.
        double target = act.TargetKmh * 1000000.0 / 3600.0 / ratio;
        // Integrates the interval just ended before anything is planned, using the speed held at
        // the previous observation. The first observation after start uses the current speed.
        // Distance going backwards adds nothing.
        runningRamp.ProgressMm += NativePhysicalPositionEstimator.MarkerRampProgressMm(
            Math.Max(0, distance - runningRamp.LastDistanceMm), runningRamp.LastSpeedMmPerSecond ?? speedMmPerSecond,
            speedMmPerSecond,
            act.CompensationMmPerKmh, ratio);
        runningRamp.LastDistanceMm = distance;
        runningRamp.LastSpeedMmPerSecond = speedMmPerSecond;
        int step = speeds.SpeedStepFor(locomotiveId, target, decoderForward, true);
        // A target below step 2 cannot be held as running, so the ramp finishes at once and the
        // caller gets null.
        if (step < 2)
        {
            runningRamp.Done = true;
            return null;
        }
        // A planned step has fallen due. The command never drops below the target step, even if
        // the planned level maps lower.
        if (runningRamp.NextAt is { } inDue && input.Now >= inDue)
        {
            runningRamp.LevelMmPerSecond = runningRamp.NextMmPerSecond;
            runningRamp.CommandStep = Math.Max(step, speeds.SpeedStepFor(locomotiveId,
                runningRamp.NextMmPerSecond, decoderForward, false));
            runningRamp.NextAt = null;
        }
        if (!runningRamp.Done)
        {
            var current = speeds.ResolveSpeed(locomotiveId, input.CompletedAppliedStep, decoderForward, "");
            // The first plan starts from the speed of the step actually applied, when it resolves
            // to a positive speed, and otherwise from the measured speed.
            var level = runningRamp.LevelMmPerSecond ?? (
                current.IsResolved && current.MillimetresPerSecond > 0 ? current.MillimetresPerSecond : speedMmPerSecond);
            var plan = NativePhysicalPositionEstimator.MarkerRampPlanFor(level, speedMmPerSecond,
                    target, runningRamp.LengthMm - runningRamp.ProgressMm, act.CompensationMmPerKmh,
                    act.Improve, ratio, act.Cadence);
            if (plan.Done)
            {
                runningRamp.Done = true;
                var final = speeds.ResolveSpeed(locomotiveId, step, decoderForward, "");
                // Progress reached the ramp's end while the physical speed is still above the
                // target step's speed.
                if (runningRamp.LengthMm > 0.0 && plan.RemainingMm <= 0.0 &&
                    final.IsResolved && speedMmPerSecond > final.MillimetresPerSecond * 1.000000001)
                    MarkerRampShort = true;
            }
            else if (runningRamp.NextAt is null)
            {
                if (runningRamp.LevelMmPerSecond == null)
                {
                    runningRamp.LevelMmPerSecond = level;
                    // On the first plan the command holds at the step already applied, or higher.
                    // This keeps the ramp from raising speed and keeps it from cutting straight to
                    // the target.
                    runningRamp.CommandStep = Math.Max(step, input.CompletedAppliedStep);
                }
                runningRamp.NextMmPerSecond = plan.NextSpeedMmPerSecond;
                runningRamp.NextAt = input.Now + TimeSpan.FromSeconds(plan.NextInSeconds);
            }
        }
        // A finished ramp always commands exactly the target step.
        if (runningRamp.Done) runningRamp.CommandStep = step;
        return runningRamp.CommandStep;
    }

    /// <summary>Advances conditioned marker activations. One that completes while its
    /// condition holds settles its acts into the schedule; returns the stop and
    /// brake-to-stand bounds of the still-running ones that hold, plus whether any holding
    /// one was withdrawn.</summary>
    private (double? Stop, double? Brake, bool Withdrawn) ConditionedActivations(
        NativePhysicalScheduleBrakeInput input, double mmPerSecond)
    {
        double? stop = null;
        double? brake = null;
        bool withdrawn = false;
        // Iterates a copy because completed rows are removed from the list inside the loop.
        foreach (var row in conditioned.ToArray())
        {
            if (row.From is null)
            {
                // From is where the braking profile stood when its detector fired, not the
                // live front-position estimate.
                var elapsed = Math.Max(0, (input.Now - row.ObservedAtUtc).TotalSeconds);
                // Back-dates the detection point by the distance covered at the current speed
                // since the detector fired, so a late evaluation still anchors the marker's
                // offsets where the train actually was. Clamped at zero so a long delay cannot
                // place it before the profile's start.
                row.From = Math.Max(0.0, distance - mmPerSecond * elapsed);
            }
            var verdict = row.Condition();
            var acts = verdict?.Acts ?? true;
            // The 1e-6 mm tolerance keeps floating-point drift in the accumulated distance from
            // holding completion back by one observation.
            var completionReached = distance >= row.From.Value + row.CompletionMm - 1e-6;
            // Logs and records only when the verdict flips, or on the first evaluation so every
            // conditioned marker reports once. A null verdict counts as acting.
            if (acts != row.Holds || row.First)
            {
                RuntimeTrace.Write($"{(acts ? "marker_condition_placed" : "marker_condition_withdrawn")} marker={row.Marker.MarkerId?.ToString("D") ?? "-"} " +
                    $"type={row.Marker.Type} train={trainId:D}: " +
                    NativeMarkerConditionRules.Words(verdict!, row.Marker.Type) +
                    (acts ? ", so what it decided is placed" : ", so what it decided is withdrawn")
                    + (completionReached ? " at its completion" : " until its completion"));
                // A withdrawal is reported only when a verdict that previously held now fails; a
                // verdict that never held is not a withdrawal.
                withdrawn |= row.Holds && !acts;
                row.Holds = acts;
                row.First = false;
            }
            // At completion the row is settled for good and leaves the list whether or not it
            // holds; a failed condition at this point discards its acts permanently.
            if (completionReached)
            {
                row.Final = true;
                conditioned.Remove(row);
                if (acts)
                {
                    double completionMeasure = row.From!.Value;
                    // Settled bounds only ever tighten: each is the minimum of the existing value
                    // and the new one, so a later marker can bring the stop closer but never push
                    // it further away.
                    if (row.Outcome.StopAt is { } cstop)
                        stopDistance = Math.Min(stopDistance ?? double.PositiveInfinity, completionMeasure + cstop.AtMm);
                    if (row.Outcome.BrakeToStand is { } cbrake)
                    {
                        authoredBrake = Math.Min(authoredBrake ?? double.PositiveInfinity,
                            completionMeasure + cbrake.FromMm);
                        if (NoteReason(cbrake.Note) is { } creason && MarkerReason == null)
                            MarkerReason = creason;
                    }
                    // A ramp that was already started while the condition was pending is not
                    // queued a second time.
                    if (row.Outcome.Ramp is { } cramp && !row.RampStarted)
                        pendingRamps.Add((completionMeasure + cramp.StartMm, cramp));
                    if (!row.Outcome.Refusals.IsEmpty && MarkerReason == null)
                        MarkerReason = "organization_stop_geometry_marker_practice_refused";
                    row.Completed(input.Now);
                }
            }
            else if (acts)
            {
                // Rows still running contribute provisional bounds only, returned to the caller,
                // and they are not written into stopDistance or authoredBrake, so a later
                // withdrawal leaves no trace.
                if (row.Outcome.StopAt is { } s)
                    stop = Math.Min(stop ?? double.PositiveInfinity, row.From.Value + s.AtMm);
                if (row.Outcome.BrakeToStand is { } b)
                    brake = Math.Min(brake ?? double.PositiveInfinity, row.From.Value + b.FromMm);
            }
        }
        return (stop, brake, withdrawn);
    }

    /// <summary>One pass of the brake law: latches the destination entry, integrates the travel
    /// since the reference, settles marker acts, and returns the step the loop should command
    /// (cruise, a marker ramp's step, or the braking step), plus arrival or failure.</summary>
    internal NativePhysicalScheduleBrakeProgress Evaluate(NativePhysicalScheduleBrakeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        RequireInput(input);
        var position = input.Position;
        var forward = input.CompletedForward;
        var applied = speeds.ResolveSpeed(locomotiveId, input.CompletedAppliedStep, forward, "");
        double mmPerSecond = applied.IsResolved && double.IsFinite(applied.MillimetresPerSecond)
            ? Math.Max(0.0, applied.MillimetresPerSecond) : 0.0;
        var measuredSpeed = speeds.ResolveSpeed(locomotiveId, position.EstimatedSpeedStep, forward, "");
        double measuredMmPerSecond = measuredSpeed.IsResolved && double.IsFinite(measuredSpeed.MillimetresPerSecond)
            ? Math.Max(0.0, measuredSpeed.MillimetresPerSecond) : mmPerSecond;
        // The step the law may run at when it does not brake: cruise under the safety ceiling.
        int cruise = Math.Max(0, Math.Min(input.CruiseSpeedStep, input.SafetyCeilingStep ?? input.CruiseSpeedStep));
        if (cruise < 2) cruise = 0;
        var elapsed = lastObservedAt is { } last && input.Now > last ? input.Now - last : TimeSpan.Zero;
        NativePhysicalScheduleAnchor? suggestion = null;

        // A failed or arrived law is final for the run; later passes only repeat it.
        if (failure != null || arrived)
        {
            Observe(input);
            return Result(input, 0, stopDistance, authoredBrake, false, arrived, null, failure);
        }

        // Travel since the reference: the estimate's own odometer while it stays on one anchor,
        // otherwise the time since the last observation at the applied step's speed.
        if (entry != null)
        {
            // A held dark entry reports its own distance past the entry each pass.
            if (entry.InputEpoch == darkEpoch && input.DarkEntryMm is { } darkPast)
                distance = darkPast;
            else if (previousPosition is { } prev && prev.AnchorId == position.AnchorId &&
                position.DistanceSinceAnchorMm >= prev.DistanceSinceAnchorMm)
                distance += position.DistanceSinceAnchorMm - prev.DistanceSinceAnchorMm;
            else if (lastObservedAt != null)
                distance += mmPerSecond * elapsed.TotalSeconds;
        }
        else if (input.Detector is { } detector && detector.BlockId == leg.DestinationBlockId &&
                 (input.AttributedTrainId is not { } owner || owner == trainId))
        {
            // The detector fired at ObservedAtUtc after its latency; the train ran on since.
            entry = detector;
            var latencyMm = mmPerSecond * detector.DetectionLatency.TotalSeconds;
            distance = latencyMm + mmPerSecond * Math.Max(0.0, (input.Now - detector.ObservedAtUtc).TotalSeconds);
            suggestion = leg.StopTarget is { } target
                ? new NativePhysicalScheduleAnchor(target.EdgeId, target.ReferenceOffsetMm, target.AlongEdge,
                    detector.ObservedAtUtc, latencyMm, true)
                : new NativePhysicalScheduleAnchor(position.EdgeId, position.OffsetMm, position.ForwardAlongEdge,
                    detector.ObservedAtUtc, latencyMm, false);
            BoundMarkersAtEntry();
            RuntimeTrace.Write($"schedule_brake_entry train={trainId:D} block={leg.DestinationBlockId:D} tick={detector.TickSequence} distance={distance:0.#}");
        }
        else if (input.DarkDestination && input.DarkHeld && input.DarkEntryMm is { } darkEntry)
        {
            // A dark destination has no detector: the held entry is its proof, and the distance
            // past the entry is the estimate's.
            entry = new NativePhysicalScheduleDetectorTransition(leg.DestinationBlockId, darkEpoch,
                Math.Max(1L, input.DarkTick), input.Now, TimeSpan.Zero);
            distance = darkEntry;
            BoundMarkersAtEntry();
            RuntimeTrace.Write($"schedule_brake_dark_entry train={trainId:D} block={leg.DestinationBlockId:D} distance={distance:0.#}");
        }

        double? stop = stopDistance;
        double? arm = authoredBrake;
        int? rampStep = null;
        bool settledDemand = false;
        bool provisionalDemand = false;
        SpeedBrakingEstimate estimate = default;
        double? armAt = null;
        if (entry != null)
        {
            // Plain marker activations settle at once, anchored where the profile stood when
            // their detector fired.
            foreach (var (outcome, observedAtUtc) in activations)
            {
                var from = Math.Max(0.0, distance - measuredMmPerSecond *
                    Math.Max(0.0, (input.Now - observedAtUtc).TotalSeconds));
                if (outcome.StopAt is { } stopAt)
                    stopDistance = Math.Min(stopDistance ?? double.PositiveInfinity, from + stopAt.AtMm);
                if (outcome.BrakeToStand is { } toStand)
                {
                    authoredBrake = Math.Min(authoredBrake ?? double.PositiveInfinity, from + toStand.FromMm);
                    if (NoteReason(toStand.Note) is { } noted && MarkerReason == null)
                        MarkerReason = noted;
                }
                if (outcome.Ramp is { } rampAct)
                    pendingRamps.Add((from + rampAct.StartMm, rampAct));
                if (!outcome.Refusals.IsEmpty && MarkerReason == null)
                    MarkerReason = "organization_stop_geometry_marker_practice_refused";
            }
            activations.Clear();
            var (conditionedStop, conditionedBrake, withdrawn) = ConditionedActivations(input, measuredMmPerSecond);

            // Ramps: queued ones start at their point; a holding conditioned one may start its
            // ramp before completion, and its withdrawal cancels that ramp.
            foreach (var pending in pendingRamps.ToArray())
            {
                if (distance < pending.From - 1e-6 || (ramp != null && !ramp.Done)) continue;
                pendingRamps.Remove(pending);
                ramp = new BrakeRamp(pending.From, pending.Act);
                rampOrigin = null;
            }
            foreach (var row in conditioned)
            {
                if (!row.Holds || row.RampStarted || row.Outcome.Ramp is not { } act || row.From is not { } rowFrom ||
                    distance < rowFrom + act.StartMm - 1e-6 || (ramp != null && !ramp.Done)) continue;
                ramp = new BrakeRamp(rowFrom + act.StartMm, act);
                row.RampStarted = true;
                rampOrigin = row;
            }
            if (rampOrigin is { } origin)
            {
                if (!origin.Holds)
                {
                    origin.RampStarted = false;
                    ramp = null;
                }
                if (!origin.Holds || origin.Final) rampOrigin = null;
            }
            if (ramp is { Done: false } running)
            {
                if (speeds.GetScaleRatioForLoco(locomotiveId) < 1.0)
                {
                    running.Done = true;
                    if (MarkerReason == null) MarkerReason = "organization_stop_geometry_marker_ramp_target_unknown";
                }
                else if (RampCommandStep(running, input, measuredMmPerSecond, forward) is { } commanded)
                    rampStep = commanded;
                else
                    braking = true; // the ramp's target cannot be held as running: brake to stand
            }

            // The governing stop and brake arm: settled bounds, then the provisional ones of
            // holding conditioned markers; the entry fallback bounds an unmeasured block.
            stop = Min(Min(stopDistance, entryFallbackStop), conditionedStop);
            arm = Min(authoredBrake, conditionedBrake);
            estimate = speeds.ResolveStoppingDistance(locomotiveId, input.CompletedAppliedStep, forward, "", input.Motion);
            if (stop is { } stopMm && estimate.IsResolved)
                armAt = arm ?? stopMm - Reach(mmPerSecond, estimate.DistanceMillimetres);
            else
                armAt = arm;
            if (!braking && stop != null && arm == null && !estimate.IsResolved)
            {
                failure = estimate.Reason ?? "speed_stopping_distance_invalid";
                RuntimeTrace.Write($"schedule_brake_failed train={trainId:D} reason={failure}");
                Observe(input);
                return Result(input, 0, stop, armAt, false, false, suggestion, failure);
            }
            settledDemand = Demands(Min(stopDistance, entryFallbackStop), authoredBrake, estimate, mmPerSecond);
            provisionalDemand = Demands(stop, arm, estimate, mmPerSecond);
            if (!braking)
            {
                if (settledDemand || provisionalDemand)
                {
                    braking = true;
                    conditionedBraking = !settledDemand;
                    brakingForEntryFallback = stopDistance == null && entryFallbackStop != null;
                    // The first braking pass may drop one deceleration tick at once.
                    brakeRampCarryTicks = TimeSpan.FromMilliseconds(100).Ticks;
                    RuntimeTrace.Write($"schedule_brake_latched train={trainId:D} distance={distance:0.#} " +
                        $"stop={(stop is { } s ? s.ToString("0.#") : "-")} arm={(armAt is { } a ? a.ToString("0.#") : "-")}" +
                        (conditionedBraking ? " conditioned" : "") + (brakingForEntryFallback ? " entry_fallback" : ""));
                }
            }
            else if (conditionedBraking)
            {
                if (settledDemand)
                    conditionedBraking = false;
                else if (withdrawn && !provisionalDemand)
                {
                    // The conditioned bound that began the braking was withdrawn: cruise resumes.
                    braking = false;
                    conditionedBraking = false;
                    brakeRampCarryTicks = 0L;
                }
            }
        }

        int desired = cruise;
        if (rampStep is { } rampCommand)
            desired = Math.Min(desired, rampCommand);
        if (braking)
            desired = BrakeStep(input, Math.Min(desired, Math.Max(input.CompletedAppliedStep, 0)), stop, arm, forward, elapsed);
        var remaining = stop is { } governing && entry != null ? governing - distance : (double?)null;

        // The stand is settled once the zero went out after the entry, was accepted and applied,
        // and the estimate stands still.
        bool settled = braking && entry != null && desired == 0 && input.CompletedAppliedStep == 0 &&
                       input.AcceptedZeroAtUtc is { } zeroAt && zeroAt >= entry.ObservedAtUtc &&
                       position.EstimatedSpeedStep <= 1;
        if (settled)
        {
            arrived = true;
            RuntimeTrace.Write($"schedule_brake_arrived train={trainId:D} distance={distance:0.#} " +
                $"remaining={(remaining is { } r ? r.ToString("0.#") : "-")}");
        }
        Observe(input);
        if (TraceForTests)
        {
            recentForTests.Enqueue($"d={distance:0.#} stop={(stop is { } ts ? ts.ToString("0.#") : "-")} " +
                $"arm={(armAt is { } ta ? ta.ToString("0.#") : "-")} step={desired} braking={braking} " +
                $"ramp={(rampStep?.ToString() ?? "-")} fallback={brakingForEntryFallback} arrived={arrived}");
            while (recentForTests.Count > 16) recentForTests.Dequeue();
        }
        return Result(input, desired, stop, armAt, braking || rampStep != null, settled, suggestion, null,
            estimate.IsMeasured);
    }

    private NativePhysicalScheduleBrakeProgress Result(NativePhysicalScheduleBrakeInput input, int desired,
        double? stop, double? armAt, bool brakingNow, bool settled, NativePhysicalScheduleAnchor? suggestion,
        string? reason, bool measured = false)
    {
        return new NativePhysicalScheduleBrakeProgress(desired, entry != null, brakingNow || braking, settled,
            settled && entry != null && reason == null,
            entry != null ? distance : null,
            entry != null && stop is { } s ? s - distance : null,
            armAt, measured, entry, suggestion, reason);
    }

    /// <summary>Keeps this observation for the next pass's travel and deceleration.</summary>
    private void Observe(NativePhysicalScheduleBrakeInput input)
    {
        previousPosition = input.Position;
        lastObservedAt = input.Now;
    }

    private static double? Min(double? a, double? b)
    {
        return a is { } x ? (b is { } y ? Math.Min(x, y) : x) : b;
    }

    /// <summary>How far the train runs from the decision to a stand: the stopping distance plus
    /// the command lead, and one clock period before the stop is sampled.</summary>
    private static double Reach(double mmPerSecond, double stoppingMm)
    {
        if (!double.IsFinite(mmPerSecond) || mmPerSecond < 0.0 || !double.IsFinite(stoppingMm) || stoppingMm < 0.0)
            return double.PositiveInfinity;
        return NativePhysicalManualSafety.ReachBeyondStopMm(mmPerSecond,
            stoppingMm + mmPerSecond * NativePhysicalPositionEstimator.CommandLeadSeconds);
    }

    /// <summary>Whether the stop or arm given require braking at the current distance.</summary>
    private bool Demands(double? stop, double? arm, SpeedBrakingEstimate estimate, double mmPerSecond)
    {
        if (arm is { } armMm && distance >= armMm) return true;
        // Without any stop geometry the entry itself is the stop.
        if (stop is not { } stopMm) return arm == null && entry != null;
        if (distance >= stopMm) return true;
        return arm == null && estimate.IsResolved && stopMm - distance <= Reach(mmPerSecond, estimate.DistanceMillimetres);
    }

    /// <summary>The braking step: the highest step at or below <paramref name="ceiling"/> that can
    /// still stand within the remaining distance (step 2 past an authored arm), reached from the
    /// applied step no faster than the locomotive's deceleration per 100 ms, the unspent time
    /// carried to the next pass.</summary>
    private int BrakeStep(NativePhysicalScheduleBrakeInput input, int ceiling, double? stop, double? arm,
        bool forward, TimeSpan elapsed)
    {
        int target = 0;
        if (entry != null && stop is { } stopMm && stopMm - distance > 0.0)
        {
            var remaining = stopMm - distance;
            int top = arm is { } armMm && distance >= armMm ? Math.Min(ceiling, 2) : ceiling;
            for (int step = top; step >= 2; step--)
            {
                var speed = speeds.ResolveSpeed(locomotiveId, step, forward, "");
                var stopping = speeds.ResolveStoppingDistance(locomotiveId, step, forward, "", input.Motion);
                if (!speed.IsResolved || !stopping.IsResolved) continue;
                if (Reach(speed.MillimetresPerSecond, stopping.DistanceMillimetres) <= remaining)
                {
                    target = step;
                    break;
                }
            }
        }
        int current = input.CompletedAppliedStep;
        if (current <= target) return target;
        long period = TimeSpan.FromMilliseconds(100).Ticks;
        long total = brakeRampCarryTicks + Math.Max(0L, elapsed.Ticks);
        long ticks = total / period;
        brakeRampCarryTicks = total % period;
        // Past the stop point the zero goes out at once.
        if (stop is { } passed && distance >= passed) return 0;
        for (long tick = 0; tick < ticks && current > target; tick++)
            current = speeds.AdvanceSpeedStep(locomotiveId, current, target);
        return current;
    }

    /// <summary>Rejects input that does not belong to this train and leg or whose clocks,
    /// steps or distances are out of range.</summary>
    private void RequireInput(NativePhysicalScheduleBrakeInput input)
    {
        var position = input.Position;
        // Step values are limited to 0 to 128. Cruise must be at least 2, the lowest running step
        // used here. An accepted zero needs both its time and its dispatch id, or neither.
        if (input.Now.Offset != TimeSpan.Zero || input.Now == DateTimeOffset.MinValue ||
            position == null || position.TrainId != trainId || position.LocomotiveId != locomotiveId ||
            position.EstimatedAtUtc > input.Now || position.EstimatedAtUtc.Offset != TimeSpan.Zero ||
            position.EstimatedSpeedStep is < 0 or > 128 ||
            !double.IsFinite(position.DistanceSinceAnchorMm) || position.DistanceSinceAnchorMm < 0.0 ||
            input.CompletedAppliedStep is < 0 or > 128 ||
            input.CruiseSpeedStep is < 2 or > 128 ||
            input.Target == null || input.Target.BlockId != leg.DestinationBlockId ||
            (input.AcceptedZeroAtUtc is { } acceptedAt &&
                (acceptedAt.Offset != TimeSpan.Zero || acceptedAt > input.Now)) ||
            input.AcceptedZeroDispatchId.HasValue != input.AcceptedZeroAtUtc.HasValue ||
            (input.DarkEntryMm is { } darkEntry && (!double.IsFinite(darkEntry) || darkEntry < 0.0)) ||
            input.DarkTick < 0L ||
            !((input.DarkEntryMm == null && !input.DarkHeld) || input.DarkDestination) ||
            (input.DarkDestination && input.ComposedDestination))
            throw new InvalidDataException("native_physical_schedule_brake_input_invalid");
        if (input.Detector is { } detector &&
            (detector.BlockId == Guid.Empty || detector.InputEpoch == Guid.Empty || detector.TickSequence <= 0L ||
             detector.ObservedAtUtc.Offset != TimeSpan.Zero || detector.ObservedAtUtc == DateTimeOffset.MinValue ||
             detector.ObservedAtUtc > input.Now || detector.DetectionLatency < TimeSpan.Zero ||
             detector.DetectionLatency > TimeSpan.FromSeconds(10) ||
             input.Now - detector.ObservedAtUtc > TimeSpan.FromSeconds(10)))
            throw new InvalidDataException("native_physical_schedule_detector_invalid");
    }
}
