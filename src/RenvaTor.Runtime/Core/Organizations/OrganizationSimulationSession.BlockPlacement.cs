/*
 * Handles operator placement of trains on blocks, per-train usage commands, and reads of the
 * session clock. Placement and changing usage commands follow the same sequence: take the
 * lifecycle semaphore without waiting, then check and change engine state under the gate lock and
 * bump the revision. They then release the lock to await a checkpoint save, and take the lock
 * again to build the returned snapshot. Removal from a block only ever reports a reason.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    /// <summary>Places a train on a block while the session is running or paused.</summary>
    internal async Task<(string? Reason, TrainPlacementBoardSnapshot? Placement)> PlaceOnBlockAsync(
        Guid layoutId,
        Guid blockNodeId,
        Guid trainId,
        bool facingTowardBlockEnd,
        bool requireAlreadyInBlock,
        Guid? facingEdgeId = null)
    {
        // A zero timeout makes this a try-acquire, so a call that overlaps another lifecycle
        // operation gets "simulation_busy" at once instead of queuing.
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            string? checkpointReason;
            // Checks and the engine change stay inside one lock so the board cannot change between
            // them; the lock is let go before the save because a lock cannot be held across an
            // await.
            lock (gate)
            {
                var scope = PlacementScope(layoutId);
                if (scope is not null) return (scope, null);
                // With requireAlreadyInBlock the call acts as a re-placement and only succeeds for
                // a train that already occupies this block.
                if (requireAlreadyInBlock && !Occupies(blockNodeId, trainId))
                    return ("train_not_in_block", null);
                var refusal = PlacementAdmissionLocked(trainId);
                // Unlike the other checks, an admission refusal leaves as an exception rather than
                // a returned reason.
                if (refusal is not null) throw new TrainPlacementRefusedException(refusal);
                // The facing check runs only when the block's board is readable; otherwise
                // PlaceOnBlock reports its own reason.
                if (engine.PlacementBoard(blockNodeId).Refusal is null)
                {
                    var facingRefusal = BlockEndDirections.FacingRefusal(
                        input.Definition,
                        blockNodeId,
                        facingEdgeId,
                        facingTowardBlockEnd);
                    if (facingRefusal is not null) return (facingRefusal, null);
                }
                var created = engine.PlaceOnBlock(trainId, blockNodeId, facingTowardBlockEnd, null, null);
                if (!created.Success)
                    return (created.Reason ?? "train_placement_unavailable", null);
                // After a successful placement the operator-placed mark is set, and operations and
                // schedules, when present, hand the train to human control.
                OperatorPlacedLocked(trainId);
                operations?.HumanTakeover(trainId);
                schedules?.HumanTakeover(trainId);
                // Checked arithmetic makes a revision overflow throw instead of wrapping.
                revision = checked(revision + 1);
            }
            // A non-null checkpoint reason is returned in place of the board, but nothing here
            // undoes the placement already made in the engine.
            checkpointReason = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate)
                return checkpointReason is not null
                    ? (checkpointReason, null)
                    : PlacementBoardLocked(blockNodeId);
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>Reports why a train cannot be removed from a block.</summary>
    internal (string? Reason, TrainPlacementBoardSnapshot? Placement) RemoveFromBlock(
        Guid layoutId,
        Guid blockNodeId,
        Guid trainId)
    {
        // Nothing is removed: the result is the scope reason, then the board's refusal, then
        // PlacementRemoveUnsupported for a train in the block, else "train_not_in_block".
        lock (gate)
        {
            var scope = PlacementScope(layoutId);
            if (scope is not null) return (scope, null);
            var reason = engine.PlacementBoard(blockNodeId).Refusal;
            if (reason is not null) return (reason, null);
            return Occupies(blockNodeId, trainId)
                ? (PlacementRemoveUnsupported, null)
                : ("train_not_in_block", null);
        }
    }

    /// <summary>Decides whether the train may be placed now.</summary>
    private TrainPlacementRefusal? PlacementAdmissionLocked(Guid trainId)
    {
        // Facts are whether the engine sees the train moving and the name of any running schedule
        // for it.
        var facts = new TrainPlacementFacts(
            engine.PlacementMoving(trainId),
            schedules?.RunningScheduleName(trainId),
            null);
        return TrainPlacementAdmission.Decide(facts, Guid.Empty);
    }

    /// <summary>
    /// A board refusal yields only the reason; otherwise the snapshot adds block-end directions and
    /// starting positions for the block.
    /// </summary>
    private (string? Reason, TrainPlacementBoardSnapshot? Placement) PlacementBoardLocked(Guid blockNodeId)
    {
        var (reason, blockName, rows) = engine.PlacementBoard(blockNodeId);
        return reason is null
            ? (null, new TrainPlacementBoardSnapshot(
                input.Definition.LayoutId,
                "simulation",
                blockNodeId,
                blockName,
                rows)
            {
                BlockEnds = BlockEndDirections.Project(input.Definition, blockNodeId),
                StartingPositions = StartingPositionsForBlockLocked(blockNodeId)
            })
            : (reason, null);
    }

    /// <summary>True when the train's place is this block.</summary>
    private bool Occupies(Guid blockNodeId, Guid trainId)
    {
        var (reason, _, rows) = engine.PlacementBoard(blockNodeId);
        // For example, a train whose row lists occupied blocks A and B occupies both A and B,
        // while a refused board reports no occupant at all.
        return reason is null && rows.Any(row =>
            row.TrainId == trainId
            && row.OccupiedBlocks.Any(block => block.BlockNodeId == blockNodeId));
    }

    /// <summary>Authority common to create, remove, and report of a block's trains.</summary>
    private string? PlacementScope(Guid layoutId)
    {
        // Checks run in this order, so a disposed session or a different layout is reported before
        // any status.
        if (disposed) return "simulation_session_changed";
        if (input.Definition.LayoutId != layoutId) return "layout_data_mismatch";
        // Hold does not return a result here; the status check that follows decides what the
        // caller sees.
        if (!scopeCurrent()) Hold("simulation_scope_changed");
        // Only "running" and "paused" admit placement work; any other status reports the stored
        // reason, or "simulation_session_ended" when none is stored.
        if (status is not "running" and not "paused")
            return reason ?? "simulation_session_ended";
        return null;
    }

    /// <summary>Reads or applies one usage command for a train.</summary>
    internal async Task<(string? Reason, SimulationUsageSnapshot? Snapshot)>
        UsageAsync(SimulationUsageCommand command)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            return ("simulation_busy", null);
        try
        {
            string? checkpointReason;
            lock (gate)
            {
                // Usage commands must name this session's id, not just the layout.
                if (disposed || command.SessionId != sessionId)
                    return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not "running" and not "paused")
                    return (reason ?? "simulation_session_ended", null);
                if (!SimulationUsageProtocol.ValidCommand(command))
                    return ("simulation_usage_command_invalid", null);
                // A read changes nothing, so it neither bumps the revision nor saves; an unknown
                // train gives a null snapshot with "simulation_train_unknown".
                if (command.Action == "read")
                {
                    var current = engine.CaptureUsage(
                        sessionId,
                        command.TrainId,
                        savedUsageRevision,
                        savedUsageSequence);
                    return (current is null
                        ? "simulation_train_unknown"
                        : null, current);
                }
                // A refused change returns the reason together with the train's current usage, and
                // skips the revision bump and the save.
                var shownReason = engine.ChangeUsage(command, operatorId);
                if (shownReason is not null)
                    return (shownReason, engine.CaptureUsage(
                        sessionId,
                        command.TrainId,
                        savedUsageRevision,
                        savedUsageSequence));
                revision++;
            }
            // The snapshot is captured after the save, paired with any checkpoint reason.
            checkpointReason = await SaveCoreAsync(false, false).ConfigureAwait(false);
            lock (gate)
                return (checkpointReason, engine.CaptureUsage(
                    sessionId,
                    command.TrainId,
                    savedUsageRevision,
                    savedUsageSequence));
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Only this helper throws when no clock is set; the helpers below assume a clock and
    /// dereference it directly.
    /// </summary>
    private DateTimeOffset VisibilityAt() => (clock
        ?? throw new InvalidOperationException(
            "movement_speed_rule_clock_required")).Capture(status == "running").Time;

    /// <summary>
    /// Each helper captures the clock, passing whether the status is "running", and takes the Time
    /// or Ratio part.
    /// </summary>
    private double VisibilityVisibleRatio() => clock!.Capture(status == "running").Ratio;

    private DateTimeOffset WorkAtMoment() => clock!.Capture(
        status == "running").Time;

    private DateTimeOffset ActivationAtMoment() => clock!.Capture(
        status == "running").Time;

    private DateTimeOffset UsageAtMoment() => clock!.Capture(
        status == "running").Time;

    private DateTimeOffset OperatingAtMoment() => clock!.Capture(
        status == "running").Time;

    private DateTimeOffset RuleNotificationAtMoment() => clock!.Capture(
        status == "running").Time;

    /// <summary>
    /// Copies the engine row's fields into an observation, passing the name through Label and
    /// taking Lap from the session's lap state.
    /// </summary>
    private SimulationTrainObservation TrainObservation(NativeSimulationTrain row) => new(
        row.TrainId,
        Label(row.Name),
        row.RequestedStep,
        row.EffectiveStep,
        row.Forward,
        row.EdgeId,
        row.OffsetMm,
        row.SpeedMmPerSecond,
        row.HoldReason,
        row.LengthMm)
    {
        RestrictedMovements = row.RestrictedMovements,
        SimulatedVisibleDistanceMm = row.SimulatedVisibleDistanceMm,
        CivilSpeed = row.CivilSpeed,
        TurnoutSpeed = row.TurnoutSpeed,
        Symbol = row.Symbol,
        Tag = row.Tag,
        Lap = LapObservationLocked(row.TrainId),
        Coupling = row.Coupling,
        DriveRefusal = row.DriveRefusal
    };
}
