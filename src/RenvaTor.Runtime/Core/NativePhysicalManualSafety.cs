using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The manual-control safety envelope of one physical train. A request is admitted at the highest
/// step, at or below the requested one, whose stopping distance (command lead included) fits in the
/// clear track ahead and whose scale speed keeps within every speed cap in force. The clear track
/// ends at the first obstruction the walk ahead meets: a block that is occupied, unknown or another
/// train's, a route that does not let this train in, a signal at stop, or the end of the track.
/// Holds, worker protection and a refused direction change stop the train outright.
/// </summary>
internal sealed class NativePhysicalManualSafety
{
    private readonly LayoutRuntimeDefinition definition;
    private readonly SpeedController speeds;
    private readonly NativeOperatingModeSpeedRules modeRules;
    private readonly NativeCivilSpeedRules civilRules;
    private readonly Func<NativeDirectionChangeFacts, DateTimeOffset, NativeDirectionChangeDecision> directionChange;
    private readonly NativePhysicalManualGraph graph;
    private readonly NativePhysicalBlockGeometry blocks;

    internal NativePhysicalManualSafety(
        LayoutRuntimeDefinition definition,
        SpeedController speeds,
        NativeOperatingModeSpeedRules modeRules,
        NativeCivilSpeedRules civilRules,
        Func<NativeDirectionChangeFacts, DateTimeOffset, NativeDirectionChangeDecision> directionChange)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(speeds);
        ArgumentNullException.ThrowIfNull(modeRules);
        ArgumentNullException.ThrowIfNull(civilRules);
        ArgumentNullException.ThrowIfNull(directionChange);
        this.definition = definition;
        this.speeds = speeds;
        this.modeRules = modeRules;
        this.civilRules = civilRules;
        this.directionChange = directionChange;
        graph = new NativePhysicalManualGraph(definition);
        blocks = new NativePhysicalBlockGeometry(definition);
    }

    /// <summary>The civil rules the owner composed this envelope with.</summary>
    internal NativeCivilSpeedRules CivilRules => civilRules;

    /// <summary>
    /// How far a train running at the cruise speed goes past the point where its stop is decided:
    /// the travel during the command lead, plus one clock period before the stop is sampled.
    /// </summary>
    internal static double ReachBeyondStopMm(double cruiseMmPerSecond, double leadMm)
    {
        if (!double.IsFinite(cruiseMmPerSecond) || cruiseMmPerSecond < 0 || !double.IsFinite(leadMm) || leadMm < 0)
            throw new InvalidDataException("native_physical_manual_speed_unresolved");
        return leadMm + cruiseMmPerSecond * FixedStepClock.Period.TotalSeconds;
    }

    internal NativePhysicalManualSafetyDecision Evaluate(NativePhysicalManualSafetyInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var requested = input.RequestedStep;
        var forward = input.Forward;
        if (requested is < 0 or > 128)
            return Stop(input, "native_physical_manual_speed_step_invalid");
        if (input.HoldReason is { } hold)
            return Stop(input, hold);
        if (input.WorkerProtection)
            return Stop(input, "native_physical_manual_worker_protection");
        var position = input.Position;
        if (position is null)
            return Stop(input, "native_physical_manual_estimate_invalid");
        if (position.Reason is { } estimate)
            return Stop(input, estimate);

        var at = input.OperatingTimeUtc ?? DateTimeOffset.UtcNow;
        // Reversing a train that is still moving is decided by the direction-change rules.
        var moving = input.PreviousDispatchedStep > 1 || position.EstimatedSpeedStep > 1;
        if (forward != input.PreviousForward && moving)
        {
            var change = directionChange(
                new NativeDirectionChangeFacts(input.TrainId, requested <= 1, moving, requested), at);
            if (!change.Allowed)
                return Stop(input, "native_physical_manual_direction_change_stop_required");
        }
        // A stop or idle step is always admitted.
        if (requested <= 1)
        {
            return new NativePhysicalManualSafetyDecision(
                requested, requested, forward, null!,
                new SpeedResolution(0, SpeedResolutionSource.Stationary), 0, null, false,
                ImmutableArray<NativePhysicalManualPathSegment>.Empty)
            {
                BoundaryReason = null!,
            };
        }

        // Speed caps: the protection limit, the operating mode's limit and the governing signal.
        double? cap = input.MaximumSpeedMph;
        string capReason = "native_physical_manual_work_speed_limit";
        var mode = modeRules.Evaluate(
            input.TrainId, input.CurrentBlockId, input.OperatingMode, at,
            NativeMovementTrainFacts.Of(input.RunningOrder.IsDefault ? [] : input.RunningOrder, forward));
        if (mode.Reason is { } modeRefusal)
            return Stop(input, modeRefusal);
        if (mode.MaximumSpeedMph is { } modeMph && (cap is null || modeMph < cap))
        {
            cap = modeMph;
            capReason = "native_physical_manual_operating_mode_limit";
        }
        if (input.GoverningSignalSpeed?.MaximumSpeedMph is { } signalMph && (cap is null || (double)signalMph < cap))
        {
            cap = (double)signalMph;
            capReason = "native_physical_manual_signal_speed_limit";
        }

        // The clear track ahead is walked as far as the requested step needs to stop.
        var locomotive = input.LocomotiveId;
        var requestedSpeed = speeds.ResolveSpeed(locomotive, requested, forward);
        if (!requestedSpeed.IsResolved)
            return Stop(input, requestedSpeed.Reason ?? "native_physical_manual_speed_unresolved");
        var need = Envelope(input, requested, requestedSpeed);
        if (need is not { } envelope)
            return Stop(input, "native_physical_manual_braking_unresolved");
        var ahead = WalkAhead(input, Math.Min(envelope, NativePhysicalManualGraph.MaximumDistanceMm));
        if (ahead.SignalMph is { } passedMph && (cap is null || passedMph < cap))
        {
            cap = passedMph;
            capReason = "native_physical_manual_signal_speed_limit";
        }

        // The highest step whose envelope fits the clear distance and whose speed keeps to the cap.
        var allowed = 1;
        SpeedResolution speed = new(0, SpeedResolutionSource.Stationary);
        double? stopping = 0;
        string? limitReason = null;
        for (var step = requested; step > 1; step--)
        {
            var resolved = step == requested ? requestedSpeed : speeds.ResolveSpeed(locomotive, step, forward);
            if (!resolved.IsResolved)
            {
                limitReason ??= resolved.Reason ?? "native_physical_manual_speed_unresolved";
                continue;
            }
            if (cap is { } limit && ScaleMph(locomotive, step, forward, resolved) is { } mph && mph > limit + 1e-9)
            {
                limitReason ??= capReason;
                continue;
            }
            var needed = Envelope(input, step, resolved);
            if (needed is not { } distance)
            {
                limitReason ??= "native_physical_manual_braking_unresolved";
                continue;
            }
            if (ahead.Obstruction is not null && distance > ahead.ClearMm)
            {
                limitReason ??= "native_physical_manual_braking_boundary";
                continue;
            }
            allowed = step;
            speed = resolved;
            stopping = distance;
            break;
        }

        var stops = allowed <= 1;
        // A stop names what stopped the train: the obstruction ahead when there is one.
        var reason = stops
            ? ahead.Obstruction ?? limitReason ?? "native_physical_manual_safety_stop"
            : allowed < requested ? limitReason : null;
        return new NativePhysicalManualSafetyDecision(
            requested,
            allowed,
            forward,
            reason!,
            speed,
            stops ? null : stopping,
            ahead.Obstruction is null ? null : ahead.ClearMm,
            stops,
            ahead.Path)
        {
            BoundaryReason = ahead.Obstruction!,
            BoundaryNodeId = ahead.ObstructionNodeId,
        };
    }

    /// <summary>
    /// Stopping distance at the step plus the travel during the command lead; null when the speed
    /// profile cannot give a stopping distance.
    /// </summary>
    private double? Envelope(NativePhysicalManualSafetyInput input, int step, SpeedResolution speed)
    {
        var braking = speeds.GetStoppingDistanceMm(input.LocomotiveId, step, input.Forward, "", input.Motion);
        if (!double.IsFinite(braking) || braking < 0) return null;
        var lead = Math.Max(0, input.CommandLeadSeconds) * speed.MillimetresPerSecond;
        return ReachBeyondStopMm(speed.MillimetresPerSecond, braking + lead);
    }

    private double? ScaleMph(Guid locomotive, int step, bool forward, SpeedResolution speed)
    {
        var profile = speeds.ProfileScaleMph(locomotive, step, forward);
        if (profile is { } mph) return mph;
        var ratio = speeds.GetScaleRatioForLoco(locomotive);
        return ratio > 0 && double.IsFinite(ratio)
            ? speed.MillimetresPerSecond * ratio / SpeedController.PrototypeMmPerSecPerMph
            : null;
    }

    private sealed record Ahead(
        double ClearMm,
        string? Obstruction,
        Guid? ObstructionNodeId,
        double? SignalMph,
        ImmutableArray<NativePhysicalManualPathSegment> Path);

    /// <summary>
    /// Walks the track ahead of the train in the direction of travel and stops at the first
    /// obstruction: the walk's own refusal (track end, direction, points), a block that may not be
    /// entered, or a signal at stop. The distance up to it is the clear distance.
    /// </summary>
    private Ahead WalkAhead(NativePhysicalManualSafetyInput input, double distanceMm)
    {
        var position = input.Position;
        var own = input.OccupiedBlockIds.IsDefault ? [] : input.OccupiedBlockIds;
        double? signalMph = null;
        if (position.BlockId is { } startBlock && position.BlockEntryEdgeId is { } entry)
        {
            // Inside a block the offset counts from the entry edge; travel away from the entry
            // increases it.
            var increasing = position.ForwardAlongEdge == input.Forward;
            var walk = blocks.Walk(startBlock, entry, position.OffsetMm, increasing, distanceMm, input.TurnoutPositions);
            var segments = ImmutableArray.CreateBuilder<NativePhysicalManualPathSegment>();
            Guid? previousEdge = null;
            foreach (var step in walk.Steps)
            {
                if (step.EdgeId is { } edge)
                {
                    segments.Add(new NativePhysicalManualPathSegment(edge, step.FromMm, step.ToMm, step.EndNodeId));
                    if (step.EndNodeId is { } node && SignalAt(input, node, edge, null) is { } signal)
                    {
                        if (signal.Stop)
                            return new(step.EndDistanceMm, "native_physical_manual_signal_stop", node, signalMph, segments.ToImmutable());
                        signalMph ??= signal.Mph;
                    }
                    previousEdge = edge;
                    continue;
                }
                if (step.BlockId is { } block && block != startBlock && !own.Contains(block)
                    && BlockRefusal(input, block) is { } refusal)
                    return new(step.StartDistanceMm, refusal, block, signalMph, segments.ToImmutable());
                // Unknown connector lengths make every later distance a lower bound only.
                if (!step.DistanceKnown)
                    return new(step.StartDistanceMm, "native_physical_manual_braking_boundary", step.EndNodeId, signalMph, segments.ToImmutable());
            }
            return walk.Reason is { } reason
                ? new(walk.TravelledMm, reason, null, signalMph, segments.ToImmutable())
                : new(walk.TravelledMm, null, null, signalMph, segments.ToImmutable());
        }

        if (!graph.ValidPosition(position.EdgeId, position.OffsetMm))
            return new(0, "native_physical_manual_position_invalid", null, null, []);
        var along = position.ForwardAlongEdge == input.Forward;
        var path = graph.Walk(position.EdgeId, position.OffsetMm, along, distanceMm, input.TurnoutPositions);
        if (path is null)
            return new(0, "native_physical_manual_position_invalid", null, null, []);
        // A walk crossing carries the distance walked to its node.
        foreach (var crossing in path.Crossings)
        {
            if (SignalAt(input, crossing.NodeId, crossing.IncomingEdgeId, crossing.OutgoingEdgeId) is { } signal)
            {
                if (signal.Stop)
                    return new(crossing.DistanceSinceAnchorMm, "native_physical_manual_signal_stop", crossing.NodeId, signalMph,
                        Upto(path.Segments, crossing.IncomingEdgeId));
                signalMph ??= signal.Mph;
            }
            if (graph.BlockIds.Contains(crossing.NodeId) && !own.Contains(crossing.NodeId)
                && BlockRefusal(input, crossing.NodeId) is { } refusal)
                return new(crossing.DistanceSinceAnchorMm, refusal, crossing.NodeId, signalMph,
                    Upto(path.Segments, crossing.IncomingEdgeId));
        }
        return new(path.TravelledMm, path.Reason, path.ReasonNodeId, signalMph, path.Segments);
    }

    private static ImmutableArray<NativePhysicalManualPathSegment> Upto(
        ImmutableArray<NativePhysicalManualPathSegment> segments, Guid edgeId)
    {
        var index = segments.IndexOf(segments.LastOrDefault(row => row.EdgeId == edgeId)!);
        return index < 0 ? segments : segments.RemoveRange(index + 1, segments.Length - index - 1);
    }

    /// <summary>Why the train may not enter the block, or null when it may.</summary>
    private static string? BlockRefusal(NativePhysicalManualSafetyInput input, Guid block)
    {
        if (input.RouteBlocks.IsDefault is false
            && input.RouteBlocks.FirstOrDefault(row => row.BlockId == block) is { MovementAllowed: false })
            return "native_physical_manual_route_not_ready";
        if (input.BlockOwners is not null && input.BlockOwners.TryGetValue(block, out var owners)
            && !owners.IsDefaultOrEmpty && owners.Any(owner => owner != input.TrainId))
            return "native_physical_manual_block_other_train";
        if (input.OwnDarkBlockIds.Contains(block))
            return null;
        // A block without a detector has no occupancy state; only its owners guard it.
        if (input.Occupancy?.Blocks is not { } states || !states.TryGetValue(block, out var state))
            return null;
        if (!state.Known)
            return "native_physical_manual_block_unknown";
        return state.Occupied ? "native_physical_manual_block_occupied" : null;
    }

    /// <summary>
    /// The signal governing a passage through the node, when one does: a signal that is unknown,
    /// held or showing no speed is at stop.
    /// </summary>
    private static (bool Stop, double? Mph)? SignalAt(
        NativePhysicalManualSafetyInput input, Guid node, Guid incomingEdgeId, Guid? outgoingEdgeId)
    {
        if (input.SignalLimits.IsDefaultOrEmpty) return null;
        var matches = input.SignalLimits.Where(row => row.NodeId == node && row.IncomingEdgeId == incomingEdgeId
            && (outgoingEdgeId is null || row.OutgoingEdgeId == outgoingEdgeId)).ToArray();
        if (matches.Length == 0) return null;
        var stop = matches.Any(row => !row.Known || row.Held || row.MaxSpeedMph is null or <= 0);
        double? mph = matches.Select(row => row.MaxSpeedMph).Where(value => value is > 0).Min();
        return (stop, mph);
    }

    private static NativePhysicalManualSafetyDecision Stop(NativePhysicalManualSafetyInput input, string reason) =>
        new(input.RequestedStep, Math.Min(input.RequestedStep, 1), input.Forward, reason,
            new SpeedResolution(0, SpeedResolutionSource.Stationary, reason), 0, null, true,
            ImmutableArray<NativePhysicalManualPathSegment>.Empty)
        {
            BoundaryReason = null!,
        };
}
