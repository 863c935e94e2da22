/*
 * Handles block obstacles, fixed-step ticks, restoring saved desktop placements, desktop sync and
 * dispatch occupancy capture, and turnout changes made by dispatchers, other actors or automation.
 * Every entry point takes the shared `gate` lock before reading or changing trains, obstacles,
 * turnouts, the tick sequence or the bound scope. The `committingDispatchPoint` flag is set while
 * a turnout commit runs. Because C# locks are reentrant, a callback made during that commit could
 * re-enter on the same thread, so occupancy changes, ticks and other turnout requests are refused
 * while the flag is set. Ticks must share one execution scope and carry consecutive sequence
 * numbers.
 */
using System.Collections.Immutable;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// Refuses the change while a turnout commit or a movement hold is active, for an unknown
    /// block, or for a block any train occupies. So this path never puts an obstacle under a train.
    /// Marking a block occupied stores an obstacle keyed by the block id; clearing it removes the
    /// obstacle. Either way the turnout speed state is invalidated.
    /// </summary>
    internal NativeSimulationTrainResult SetBlockOccupancy(Guid blockId, bool occupied)
    {
        lock (gate)
        {
            if (committingDispatchPoint)
                return Result("simulation_dispatch_changing");
            string? movementHold = dispatchMovement?.HoldReason;
            if (movementHold != null)
                return Result(movementHold);
            if (!blocks.Contains(blockId))
                return Result("simulation_block_unknown");
            if (trains.Values.Any(train => Occupied(train).Contains(blockId)))
                return Result("simulation_block_has_train");
            if (occupied)
            {
                obstacles[blockId] = new(blockId.ToString("D"), true, true, ImmutableArray<string>.Empty);
            }
            else
            {
                obstacles.Remove(blockId);
            }

            InvalidateTurnoutSpeed();
            return Result(null);
        }
    }

    /// <summary>
    /// The operating time is read before taking the lock, from `movementOperatingClock` when set
    /// and otherwise from the context. Staleness is checked again after the lock is acquired,
    /// because waiting for the lock can make the context stale.
    /// </summary>
    internal void Tick(SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.ThrowIfSchedulingStale();
        DateTimeOffset operatingUtc = movementOperatingClock?.Invoke() ?? context.UtcNow;
        lock (gate)
        {
            context.ThrowIfSchedulingStale();
            if (committingDispatchPoint)
                throw Invalid("simulation_dispatch_changing");
            // A tick needs a positive sequence, a delta exactly equal to the fixed step period,
            // and a valid scope for this layout.
            if (!context.TickSequence.HasValue || context.TickSequence <= 0 ||
                context.Delta != FixedStepClock.Period ||
                context.ExecutionScope is not { IsValid: true } ||
                context.ExecutionScope.LayoutId != definition.LayoutId)
                throw Invalid("simulation_tick_invalid");
            // Once a scope is bound by the first accepted tick, a tick carrying any other scope
            // instance is rejected.
            if ((scope != null && scope != context.ExecutionScope))
                throw Invalid("simulation_scope_replaced");
            // With `tickSequence` at 0, any positive first tick is accepted, for example 7. After
            // that only 8 passes: another 7 or 8 is "repeated" and 10 is a "gap".
            if (context.TickSequence <= tickSequence)
                throw Invalid("simulation_tick_repeated");
            if (tickSequence != 0 && context.TickSequence != tickSequence + 1)
                throw Invalid("simulation_tick_gap");
            // When the dispatch movement has a dispatcher issuer, the advance runs inside its
            // `Observe` call instead of directly.
            var dispatcherIssuer = dispatchMovement?.DispatcherIssuer;
            if (dispatcherIssuer is not null)
                dispatcherIssuer.Observe(() => AdvanceTick(context, operatingUtc));
            else
                AdvanceTick(context, operatingUtc);
        }
    }

    /// <summary>
    /// One accepted tick, under the gate: the first tick binds the execution scope, every train
    /// advances once in train id order, and the tick's sequence becomes the engine's.
    /// </summary>
    private void AdvanceTick(SimulationTickContext context, DateTimeOffset operatingUtc)
    {
        scope ??= context.ExecutionScope;
        foreach (var train in trains.Values.OrderBy(row => row.Id).ToArray())
        {
            // A train removed by an earlier train's move in this tick is skipped.
            if (trains.ContainsKey(train.Id))
                Advance(train, operatingUtc);
        }
        // The sequence and time are stored only after every train has moved. If `Advance` throws,
        // the engine keeps its old sequence and the same tick number stays acceptable.
        tickSequence = context.TickSequence!.Value;
        lastTickUtc = context.UtcNow;
    }

    internal NativeSimulationTrainSnapshot Capture(bool includeOccupancy = false)
    {
        lock (gate)
        {
            return CaptureCore(includeOccupancy);
        }
    }

    /// <summary>
    /// Success is exactly a null reason; every result carries a snapshot without occupancy.
    /// </summary>
    private NativeSimulationTrainResult Result(string? reason = null)
    {
        return new(
            reason == null,
            reason,
            CaptureCore(false));
    }

    private static InvalidDataException Invalid(string reason)
    {
        return new InvalidDataException(reason);
    }

    /// <summary>
    /// Returns null for an unknown train. Speed is taken from the locomotive's power unit, or from
    /// the first unit when no unit matches. Direction is whether that unit's facing matches the
    /// train's direction, or the train's own direction when it has no units.
    /// </summary>
    internal double? DescriptionSpeedKmh(Guid trainId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train))
                return null;
            PowerUnit? unit =
                train.PowerUnits.FirstOrDefault(unit => unit.Id == train.LocomotiveId) ??
                train.PowerUnits.FirstOrDefault();
            return TrainDescriptionSpeed.CurrentKmh(
                speeds,
                unit?.Id,
                train.EffectiveStep,
                unit is null ? train.Forward : unit.FacingForward == train.Forward);
        }
    }

    /// <summary>
    /// Only trains with a saved placement and no current block are restored, and only if every
    /// referenced block and edge still exists. Trains go in id order, so when two placements
    /// conflict, the lower id keeps its place. A restored train is held as
    /// `simulation_restored_stopped`.
    /// </summary>
    internal void RestoreDesktopPlacements()
    {
        lock (gate)
        {
            foreach (var train in trains.Values.OrderBy(row => row.Id))
            {
                var placement = train.Package?.Placement;
                if (placement is null || train.CurrentBlockId != Guid.Empty ||
                    !blocks.Contains(placement.HeadBlockId) ||
                    placement.BlockIds.Any(block => !blocks.Contains(block)) ||
                    placement.Footprint.Any(span => !edges.ContainsKey(span.EdgeId)))
                    continue;
                // An empty footprint restores a block-only placement without any span checks.
                if (placement.Footprint.IsEmpty)
                {
                    train.CurrentBlockId = placement.HeadBlockId;
                    train.LegacyBlocks = placement.BlockIds;
                    train.HoldReason = "simulation_restored_stopped";
                }
                else
                {
                    var body = placement.Footprint
                        .Select(row => new NativeSimulationTrackSpan(
                            row.EdgeId, row.FromMm, row.ToMm))
                        .ToList();
                    if (!ValidReturnedBody(train, placement, body))
                        continue;
                    var priorBody = train.Footprint;
                    var priorBlock = train.CurrentBlockId;
                    // The body and block are installed before the `Blocked` check and put back if
                    // it fails, so a rejected placement leaves the train as it was.
                    train.Footprint = body;
                    train.CurrentBlockId = placement.HeadBlockId;
                    if (Blocked(
                        train.Id, body, placement.HeadBlockId,
                        out _, true, FreightApproachCut(train)))
                    {
                        train.Footprint = priorBody;
                        train.CurrentBlockId = priorBlock;
                        continue;
                    }
                    // This running total feeds the 4096-edge limit checked in `ValidReturnedBody`.
                    totalFootprintEdges += body.Count;
                    train.LegacyBlocks = ImmutableArray<Guid>.Empty;
                    train.HoldReason = "simulation_restored_stopped";
                }
            }
        }
    }

    /// <summary>
    /// Accepts a body only if it fits the per-train and global edge limits and every span is finite
    /// and within its edge. Each span must have nonzero length and continue from the node where the
    /// previous span ended. The summed length must be within 0.001 mm of the train length, unless
    /// that length is zero or less. The blocks the body covers must equal the saved block set
    /// exactly.
    /// </summary>
    private bool ValidReturnedBody(
        Train train,
        RuntimeTrainPlacement placement,
        List<NativeSimulationTrackSpan> body)
    {
        if (body.Count > MaximumFootprintEdges ||
            totalFootprintEdges + body.Count > 4096)
            return false;
        NativeSimulationTrackSpan? previous = null;
        foreach (var span in body)
        {
            var edge = edges[span.EdgeId];
            if (!double.IsFinite(span.FromMm) || !double.IsFinite(span.ToMm) ||
                span.FromMm is < 0 || span.FromMm > edge.LengthMm ||
                span.ToMm is < 0 || span.ToMm > edge.LengthMm ||
                Math.Abs(span.ToMm - span.FromMm) <= Epsilon)
                return false;
            if (previous != null)
            {
                var priorEdge = edges[previous.EdgeId];
                bool priorForward = previous.ToMm > previous.FromMm;
                bool forward = span.ToMm > span.FromMm;
                // Example: a prior edge of length 500 run forward from 200 to 500 ends at its
                // target node. A next span run backward must start at its own `LengthMm`, and its
                // target node must be that same node.
                if (Math.Abs(previous.ToMm - (priorForward ? priorEdge.LengthMm : 0)) > Epsilon ||
                    Math.Abs(span.FromMm - (forward ? 0 : edge.LengthMm)) > Epsilon ||
                    (priorForward ? priorEdge.TargetNodeId : priorEdge.SourceNodeId) !=
                    (forward ? edge.SourceNodeId : edge.TargetNodeId))
                    return false;
            }
            previous = span;
        }
        double measured = body.Sum(span => Math.Abs(span.ToMm - span.FromMm));
        return (train.LengthMm <= 0 ||
            Math.Abs(measured - train.LengthMm) <= 0.001) &&
            Occupied(body, placement.HeadBlockId, null).SetEquals(placement.BlockIds);
    }

    /// <summary>
    /// Folds the pending composition changes, then builds one sync state per train in id order.
    /// Trains whose member list comes out empty are left out.
    /// </summary>
    internal DesktopTrainSyncCapture CaptureDesktopTrainSync()
    {
        lock (gate)
        {
            var composition = NativeCompositionFold.Apply(
                compositionStarting, compositionState);
            // `DistinctBy` keeps the first inventory item for each duplicated id, so
            // `ToDictionary` cannot fail on duplicates.
            var inventory = definition.Roster.Inventory
                .DistinctBy(item => item.Id)
                .ToDictionary(item => item.Id);
            var trainStates = ImmutableArray.CreateBuilder<DesktopTrainSyncState>(
                trains.Count);
            foreach (var train in trains.Values.OrderBy(row => row.Id))
            {
                var pair = compositionState.Trains.FirstOrDefault(row => row.TrainId == train.Id);
                TrainNameOrigin origin = NameOriginOf(train);
                Dictionary<Guid, bool> commitUnits =
                    composition.Trains.TryGetValue(train.Id, out var committed)
                        ? committed.Units.ToDictionary(row => row.LocomotiveId, row => row.FacingForward)
                        : new Dictionary<Guid, bool>();
                ImmutableArray<DesktopTrainSyncMember> members;
                // The package's own members are reused only when the train has no composition
                // pair, no formation entry, and the builder reports it unchanged. Otherwise
                // members are rebuilt from the train's equipment.
                if (pair == null && formationState.Trains.All(row => row.TrainId != train.Id) &&
                    DesktopTrainSyncCaptureBuilder.Unchanged(
                        train.Package,
                        inventory,
                        train.Equipment.Where(row => row.IsLocomotive)
                            .Select(row => row.RollingStockId),
                        commitUnits) is { } unchanged)
                    members = unchanged;
                else
                    members = DesktopTrainSyncCaptureBuilder.Members(
                        definition,
                        train.Equipment.Select(row => row.RollingStockId),
                        commitUnits);
                if (members.IsEmpty)
                    continue;
                trainStates.Add(new DesktopTrainSyncState(
                    train.Id,
                    train.Name,
                    DesktopTrainSyncCaptureBuilder.Word(origin),
                    pair?.LeftBy,
                    pair?.IsSet == true,
                    members,
                    DesktopTrainSyncCaptureBuilder.Placement(
                        train.CurrentBlockId, Occupied(train), train.Footprint)));
            }
            // Retired trains have no survivor and removed trains name one. Removed entries come
            // after retired ones and the last entry per train wins, so a train listed in both
            // reports its survivor.
            var disposals = ImmutableArray.ToImmutableArray(compositionState.Retired
                .Select(row => (row.TrainId, default(Guid?)))
                .Concat(compositionState.Removed.Select(row => (row.TrainId, (Guid?)row.SurvivorTrainId)))
                .GroupBy(row => row.TrainId)
                .Select(group => group.Last())
                .OrderBy(row => row.TrainId));
            return new(trainStates.ToImmutable(), disposals);
        }
    }

    internal bool UsesDefinition(LayoutRuntimeDefinition candidate)
    {
        // Compares by reference, so an equal but separate definition does not count.
        return ReferenceEquals(definition, candidate);
    }

    /// <summary>
    /// Replaces the movement and invalidates turnout speed state, since the movement's hold affects
    /// later checks.
    /// </summary>
    internal void SetDispatchMovement(OrganizationSimulationDispatchMovement movement)
    {
        ArgumentNullException.ThrowIfNull(movement);
        lock (gate)
        {
            dispatchMovement = movement;
            InvalidateTurnoutSpeed();
        }
    }

    internal OrganizationSimulationDispatchMovement CaptureDispatchMovement()
    {
        lock (gate)
            return dispatchMovement!;
    }

    internal ImmutableDictionary<TurnoutIdentity, TurnoutPosition> CaptureTurnouts()
    {
        // Returns a copy, so later turnout commits do not show through it.
        lock (gate)
            return turnouts.ToImmutableDictionary();
    }

    /// <summary>
    /// `Guid.Empty` means either an unknown train or a train with no current block.
    /// </summary>
    internal Guid CaptureCurrentBlock(Guid trainId)
    {
        lock (gate)
            return trains.TryGetValue(trainId, out var train)
                ? train.CurrentBlockId
                : Guid.Empty;
    }

    /// <summary>
    /// Gives one body per train and a pair-holder callback. The callback returns the pair's holder
    /// of a block only when the train's composition pair names the other train, and null otherwise.
    /// </summary>
    internal ImmutableDictionary<Guid, RestoredBlockPlacement> CaptureDispatchOccupancy()
    {
        lock (gate)
        {
            var liveBlocks = blocks;
            var liveObstacles = obstacles;
            var bodyList = new List<DispatchBody>();
            bodyList.AddRange(trains.Values.Select(train => new DispatchBody(
                train.Id,
                Occupied(train),
                train.Footprint)));
            return DispatchPlacements(
                liveBlocks,
                liveObstacles,
                bodyList,
                (block, train, other) =>
                {
                    var pair = compositionState.PairOf(train);
                    return pair?.Names(other) != true ? null : pair.HolderOf(block);
                });
        }
    }

    /// <summary>
    /// Builds one placement per block. A free block takes its occupancy state from any obstacle. A
    /// block claimed by trains that also has an obstacle is reported occupied and unknown, with no
    /// trains listed. `ToDictionary` throws if two bodies share an id.
    /// </summary>
    internal static ImmutableDictionary<Guid, RestoredBlockPlacement> DispatchPlacements(
        IEnumerable<Guid> blocks,
        IReadOnlyDictionary<Guid, SavedBlockState> obstacles,
        IReadOnlyList<DispatchBody> trains,
        Func<Guid, Guid, Guid, Guid?> pairHolder)
    {
        var bodies = trains.ToDictionary(row => row.Id);
        var claims = trains.SelectMany(train => train.Blocks.Select(block => (block, train.Id)))
            .ToLookup(pair => pair.block, pair => pair.Id);
        var result = new Dictionary<Guid, RestoredBlockPlacement>();
        foreach (var block in blocks)
        {
            var obstacle = obstacles.GetValueOrDefault(block);
            var here = claims[block].Order().ToArray();
            if (here.Length == 0)
            {
                result[block] = obstacle is null
                    ? new(block, false, true, ImmutableArray<Guid>.Empty)
                    : new(block, true, obstacle.OccupancyKnown, ImmutableArray<Guid>.Empty);
                continue;
            }
            if (obstacle is not null)
            {
                result[block] = new(block, true, false, ImmutableArray<Guid>.Empty);
                continue;
            }
            // A train is dropped when another train on the block is the pair's holder. Example: A
            // and B both claim block X, and their pair makes A the holder. Then `pairHolder(X, B,
            // A) == A`, so only A is listed.
            var listed = here.Where(train => !here.Any(other =>
                other != train && pairHolder(block, train, other) == other)).ToArray();
            // Any overlap between the remaining bodies leaves the block occupied but marks its
            // occupancy as not known.
            bool conflict = listed.Any(train => listed.Any(other =>
                other != train && FreightBodiesOverlap(
                    bodies[train].Footprint, bodies[other].Footprint)));
            result[block] = new(
                block, true, !conflict,
                ImmutableArray.Create(listed));
        }
        return result.ToImmutableDictionary();
    }

    /// <summary>
    /// A turnout is occupied if any train span lies on an edge touching the turnout's node. For the
    /// `approaching` train, only spans that actually reach the node count, so it can set the point
    /// ahead of itself.
    /// </summary>
    internal string? CanSetDispatchTurnout(
        TurnoutIdentity id,
        Guid? approaching = null)
    {
        lock (gate)
        {
            if (!turnouts.ContainsKey(id))
                return "simulation_turnout_invalid";
            if (TrackWorkFouls(id))
                return "simulation_track_work_protected";
            return trains.Values.Any(train => train.Footprint.Any(span =>
                {
                    var edge = edges[span.EdgeId];
                    return (edge.SourceNodeId == id.NodeId || edge.TargetNodeId == id.NodeId) &&
                        (approaching != train.Id || ReachesNode(span, id.NodeId));
                }))
                ? "simulation_turnout_occupied"
                : null;
        }
    }

    /// <summary>
    /// A loop edge always counts as reaching. Otherwise the node sits at 0 when it is the source
    /// and at `LengthMm` when it is the target. Example: on an edge of length 1000, a span from 0
    /// to 400 reaches the source but not the target.
    /// </summary>
    private bool ReachesNode(NativeSimulationTrackSpan span, Guid node)
    {
        var edge = edges[span.EdgeId];
        if (edge.SourceNodeId == edge.TargetNodeId)
            return true;
        double mm = edge.TargetNodeId == node ? edge.LengthMm : 0;
        return mm >= Math.Min(span.FromMm, span.ToMm) - Epsilon &&
            mm <= Math.Max(span.FromMm, span.ToMm) + Epsilon;
    }

    /// <summary>
    /// Runs the same refusals as `CanSetDispatchTurnout` plus a position check, then records the
    /// previous position and sets the commit flag. The `finally` block clears the flag on every
    /// exit, including the throw below.
    /// </summary>
    internal string? SetDispatchTurnout(
        TurnoutIdentity id,
        TurnoutPosition position,
        ManualTurnoutRuntime virtualPoints,
        Guid epoch,
        ManualSwitchActor actor,
        Guid? requestId = null,
        Guid? approaching = null)
    {
        lock (gate)
        {
            if (committingDispatchPoint)
                return "simulation_dispatch_changing";
            string? movementHold = dispatchMovement?.HoldReason;
            if (movementHold != null)
                return movementHold;
            if (position is not (TurnoutPosition.Reverse or TurnoutPosition.Normal))
                return "simulation_turnout_invalid";
            string? movementRejection = CanSetDispatchTurnout(id, approaching);
            if (movementRejection != null)
                return movementRejection;
            var previous = turnouts[id];
            committingDispatchPoint = true;
            try
            {
                // For dispatcher actors, the virtual-point runtime calls back twice. The first
                // callback re-checks the hold, the turnout's availability and that its position is
                // still `previous`. The second commits and records the point. The result reason is
                // returned directly.
                if (actor.Dispatcher != null)
                {
                    return virtualPoints.CompleteDispatcherVirtualPoint(
                        epoch, id, position, actor, requestId,
                        () =>
                        {
                            string? commitHold = dispatchMovement?.HoldReason;
                            if (commitHold != null)
                                return commitHold;
                            // Comparing with `previous` catches a position change made while the
                            // virtual point call was running.
                            return CanSetDispatchTurnout(id, approaching) == null && turnouts[id] == previous
                                ? null
                                : "simulation_virtual_point_commit_changed";
                        },
                        () =>
                        {
                            CommitTurnout(id, position);
                            RecordRestrictedVirtualPoint(id);
                        }).Reason;
                }
                // Non-dispatcher actors are attested first, and the checks are re-run after
                // acceptance before committing.
                var authority = virtualPoints.Attest(epoch, id, position, actor, requestId);
                if (!authority.Accepted)
                    return authority.Reason;
                string? hold = dispatchMovement?.HoldReason;
                if (hold != null)
                    return hold;
                if (CanSetDispatchTurnout(id, approaching) != null ||
                    turnouts[id] != previous)
                {
                    // The client already received the accepted virtual-point
                    // attestation. A later fail-closed hazard is an attestation
                    // disconnect, not a second client-visible movement result.
                    throw new InvalidOperationException("simulation_virtual_point_commit_changed");
                }
                CommitTurnout(id, position);
                RecordRestrictedVirtualPoint(id);
                return null;
            }
            finally
            {
                committingDispatchPoint = false;
            }
        }
    }

    /// <summary>
    /// The call must target this engine instance. It goes through the same hold, position and
    /// availability checks as a dispatch request, but with no approaching train. The commit flag is
    /// held while the automation virtual point completes with the previous position, and only the
    /// acceptance result is returned.
    /// </summary>
    internal string? CommitAutomationPoint(
        NativeAutomationVirtualPointCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!ReferenceEquals(call.Trains, this))
                return "automation_turnout_authority_invalid";
            var id = call.Target;
            var position = call.Position;
            if (committingDispatchPoint)
                return "simulation_dispatch_changing";
            string? movementHold = dispatchMovement?.HoldReason;
            if (movementHold != null)
                return movementHold;
            if (position is not (TurnoutPosition.Reverse or TurnoutPosition.Normal) ||
                !turnouts.ContainsKey(id))
                return "simulation_turnout_invalid";
            string? movementRejection = CanSetDispatchTurnout(id);
            if (movementRejection != null)
                return movementRejection;
            var previous = turnouts[id];
            committingDispatchPoint = true;
            try
            {
                var result = call.Points.CompleteAutomationVirtualPoint(
                    call, previous);
                return result.Accepted ? null : result.Reason;
            }
            finally
            {
                committingDispatchPoint = false;
            }
        }
    }
}
