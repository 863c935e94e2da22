/*
 * Checks a persisted schedule history before it is used, and provides the locked entry points that
 * read, command, advance, pause and resume the schedule runtime. ValidateHistory rejects any
 * malformed history by throwing InvalidDataException with one code, and accepts each field only
 * from the schema version that allows it. Capture and CaptureState read the shared run table,
 * queue and retry lists under gate, ordering runs by RunId. Command, Execute, Pause and
 * ResumeSession change that same state under gate. Command advances revision only on success, and
 * Execute makes no progress while paused until ResumeSession clears the paused state.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationScheduleRuntime
{
    /// <summary>
    /// Validates a saved history against the current layout: it returns normally on null and
    /// otherwise passes or throws. The per-run helper checks run before the cross-run checks at the
    /// end.
    /// </summary>
    internal static void ValidateHistory(OrganizationSimulationScheduleState history, Guid layoutId)
    {
        if (history is null) return;
        // Row-level rules: a schema version within 1..15 and the current layout; at most 128 runs
        // with unique RunIds; non-empty identifiers; a source hash of exactly 64 hex characters;
        // LegIndex inside [0, LegCount); a speed step within 2..128; and a stage that KnownStage
        // accepts.
        if (history.SchemaVersion is < 1 or > 15 || history.LayoutId != layoutId ||
            history.Runs.IsDefault || history.Runs.Length > 128 ||
            history.Runs.Select(row => row.RunId).Distinct().Count() != history.Runs.Length ||
            history.Runs.Any(row => row.RunId == Guid.Empty || row.ScheduleId == Guid.Empty ||
                row.TrainId == Guid.Empty || row.SourceSha256 is null || row.SourceSha256.Length != 64 ||
                row.SourceSha256.Any(c => !Uri.IsHexDigit(c)) || row.LegCount is <= 0 or > 4096 ||
                row.LegIndex < 0 || row.LegIndex >= row.LegCount ||
                row.SpeedStep is < 2 or > 128 || row.RemainingDelayMs < 0 ||
                (row.Reason is not null && row.Reason.Length > 120) || !KnownStage(row.Stage)))
            throw new InvalidDataException("simulation_schedule_state_invalid");
        foreach (OrganizationSimulationScheduleRunState state in history.Runs)
        {
            ValidateStartRetry(state, history.SchemaVersion);
            ValidateCycleHistory(state, history.SchemaVersion);
            ValidateShuttleHistory(state, history.SchemaVersion);
            var traversal = state.Traversal;
            if (traversal is null) continue;
            var movement = traversal.Movement;
            // A traversal needs schema 2 and a movement. Both offsets must be finite as well as
            // non-negative, because NaN would pass the < 0 test. The head leg must also lie inside
            // the run's legs.
            if (history.SchemaVersion < 2 || movement is null ||
                state.LegCount > MaximumQueuedStarts ||
                movement.StartEdgeId == Guid.Empty || movement.StartBlockId == Guid.Empty ||
                !double.IsFinite(movement.StartOffsetMm) || movement.StartOffsetMm < 0 ||
                !double.IsFinite(movement.HeadOffsetMm) || movement.HeadOffsetMm < 0 ||
                movement.HeadLegIndex < 0 || movement.HeadLegIndex >= state.LegCount ||
                movement.HeadSpanIndex is < 0 or >= MaximumQueuedStarts)
                throw new InvalidDataException("simulation_schedule_state_invalid");
            // For runs without a cycle or shuttle, the retained legs may not start after the head
            // leg. The one exception is a terminal run whose retained index equals LegCount.
            // Example: with LegCount 5, head leg 3 and FirstRetainedLegIndex 5, the row passes
            // only in a terminal stage.
            if (traversal.FirstRetainedLegIndex < 0 ||
                (movement is not null && state.Cycle is null && state.Shuttle is null &&
                 traversal.FirstRetainedLegIndex > movement.HeadLegIndex &&
                 (!Terminal(state.Stage) || traversal.FirstRetainedLegIndex != state.LegCount)))
                throw new InvalidDataException("simulation_schedule_state_invalid");
            if (movement is not null && state.Shuttle is null)
            {
                // The objective leg is the marker's leg if a marker exists, otherwise the head
                // leg.
                int objectiveIndex = movement.Marker?.ObjectiveLegIndex ?? movement.HeadLegIndex;
                var marker = movement.Marker;
                // A marker requires schema 3 and a hex geometry hash. A binding, when given, must
                // be non-empty. The objective occurrence must equal the head occurrence or be one
                // past it.
                if (marker is not null && (history.SchemaVersion < 3 ||
                    marker.GeometrySha256 is null || marker.GeometrySha256.Length != MaximumQueuedStarts ||
                    marker.GeometrySha256.Any(c => !Uri.IsHexDigit(c)) ||
                    marker.TargetBindingId is Guid { } binding && binding == Guid.Empty ||
                    movement.ObjectiveOccurrence < movement.HeadOccurrence ||
                    movement.ObjectiveOccurrence > movement.HeadOccurrence + 1 ||
                    objectiveIndex >= state.LegCount))
                    throw new InvalidDataException("simulation_schedule_state_invalid");
                // LegIndex must agree with the objective. For cycles it is ObjectiveOccurrence
                // modulo LegCount or the next occurrence's leg; for other runs it is the objective
                // leg or one beyond. Only the waiting-route, cancelling, cancelled, taking-over
                // and taken-over stages may hold the later value. Example: a cycle with LegCount 3
                // and ObjectiveOccurrence 7 allows LegIndex 1 or 2, and a moving run must be at 1.
                if ((state.Cycle is not null && state.LegIndex != movement.ObjectiveOccurrence % state.LegCount &&
                        state.LegIndex != (movement.ObjectiveOccurrence + 1L) % state.LegCount) ||
                    (state.Cycle is null && (state.LegIndex < objectiveIndex || state.LegIndex > objectiveIndex + 1)) ||
                    (state.LegIndex != (state.Cycle is null ? objectiveIndex : movement.ObjectiveOccurrence % state.LegCount) &&
                     state.Stage is not ("waiting-route" or "cancelling" or "cancelled" or "taking-over" or "taken-over")))
                    throw new InvalidDataException("simulation_schedule_state_invalid");
            }
        }
        // Windowed runs need schema 7, and point-to-point windows need schema 8. They cannot be
        // cycles or shuttles. LegCount must equal the inclusive window size, so legs 2..5 give
        // LegCount 4.
        foreach (OrganizationSimulationScheduleRunState state in history.Runs.Where(row => row.Window is not null))
        {
            if (history.SchemaVersion < 7 || state.Window is not { } window ||
                window.FirstLegIndex < 0 || window.LastLegIndex < window.FirstLegIndex ||
                window.LastLegIndex > 4095 || state.LegCount != window.LastLegIndex - window.FirstLegIndex + 1 ||
                (window.PointToPoint && history.SchemaVersion < 8) ||
                state.Cycle is not null || state.Shuttle is not null)
                throw new InvalidDataException("simulation_schedule_state_invalid");
        }
        // RunTo and the direct-path schedule id go together: a row without RunTo must not use that
        // id. A run-to row must be a single-leg direct-path run with no window, retry, traversal,
        // cycle or shuttle, and its start and end blocks must differ. Reversals (0..4) need schema
        // 12. A template needs schema 14 and must be non-empty and not the direct-path id. A stop
        // point needs schema 15, no refusal, and no reversing at the end.
        foreach (OrganizationSimulationScheduleRunState state in history.Runs)
            if ((state.RunTo is { } runTo) ? history.SchemaVersion < 9 ||
                state.ScheduleId != ScheduleRunToProtocol.DirectPathScheduleId ||
                state.LegCount != 1 || state.Window is not null || state.StartRetry is not null ||
                state.Traversal is not null || state.Cycle is not null || state.Shuttle is not null ||
                runTo.StartBlockId == Guid.Empty || runTo.DestinationBlockId == Guid.Empty ||
                runTo.EndBlockId == Guid.Empty || runTo.StartBlockId == runTo.EndBlockId ||
                state.SourceSha256 != DirectPathSource || (runTo.ReversesAtEnd || runTo.Reversals != 0) &&
                history.SchemaVersion < 12 || runTo.Reversals is < 0 or > 4 ||
                (runTo.ReversesAtEnd && runTo.EndBlockId == runTo.DestinationBlockId) ||
                runTo.TemplateScheduleId is { } template && (history.SchemaVersion < 14 || template == Guid.Empty ||
                    template == ScheduleRunToProtocol.DirectPathScheduleId) ||
                runTo.StopPoint is { } stopPoint && (history.SchemaVersion < 15 || stopPoint.Refusal is not null ||
                    runTo.ReversesAtEnd)
                : state.ScheduleId == ScheduleRunToProtocol.DirectPathScheduleId)
                throw new InvalidDataException("simulation_schedule_state_invalid");
        foreach (OrganizationSimulationScheduleRunState state in history.Runs) if (state.Successor is { } successor)
        {
            // A successor is allowed only on a completed, non-run-to run from schema 10, with
            // LinkId and ScheduleId both present or both absent. Each stage fixes its fields:
            // pending has no link, run, delay or reason; waiting has a link but no run or reason;
            // started has a link and run with zero delay; ended has a reason, no run and zero
            // delay.
            if (history.SchemaVersion < 10 || state.Stage != "completed" || state.RunTo is not null ||
                !SuccessorStages.Contains(successor.Stage) || successor.RemainingDelayMs < 0 ||
                successor.Reason is not null and { Length: > 120 } || successor.LinkId == Guid.Empty ||
                successor.ScheduleId == Guid.Empty || successor.RunId == Guid.Empty ||
                ((successor.LinkId is null) != (successor.ScheduleId is null)) ||
                successor.Stage switch
                {
                    "pending" => successor.LinkId is not null || successor.RunId is not null ||
                        successor.RemainingDelayMs != 0 || successor.Reason is not null,
                    "waiting" => successor.LinkId is null || successor.RunId is not null ||
                        successor.Reason is not null,
                    "started" => successor.LinkId is null || successor.RunId is null ||
                        successor.RemainingDelayMs != 0,
                    "ended" => successor.RunId is not null || successor.Reason is null ||
                        successor.RemainingDelayMs != 0,
                    _ => false
                })
                throw new InvalidDataException("simulation_schedule_state_invalid");
        }
        // A link path (schema 11) gives exactly one non-negative link index per leg and cannot be
        // combined with a window or run-to.
        foreach (OrganizationSimulationScheduleRunState state in history.Runs)
            if (state.Path is { } path && (history.SchemaVersion < 11 || path.StartMemberId == Guid.Empty ||
                path.LinkIndexes.IsDefaultOrEmpty || path.LinkIndexes.Length != state.LegCount ||
                path.LinkIndexes.Length > MaximumQueuedStarts || path.LinkIndexes.Any(index => index < 0) ||
                state.Window is not null || state.RunTo is not null))
                throw new InvalidDataException("simulation_schedule_state_invalid");
        // A default Queued array counts as no queue and skips these checks. A present queue needs
        // schema 7 and must stay within MaximumQueuedStarts, with non-null rows that have a
        // schedule id and a speed step of 2..128.
        if (!history.Queued.IsDefault && (history.SchemaVersion < 7 ||
            history.Queued.Length > MaximumQueuedStarts || history.Queued.Any(row =>
                row is null || row.ScheduleId == Guid.Empty || row.SpeedStep is < 2 or > 128)))
            throw new InvalidDataException("simulation_schedule_state_invalid");
        // Across runs, a train may have at most one non-terminal run, and a schedule may have at
        // most one run in the starting stage.
        if (history.Runs.Where(row => !Terminal(row.Stage)).GroupBy(row => row.TrainId).Any(group => group.Count() > 1) ||
            history.Runs.Where(row => row.Stage == "starting").GroupBy(row => row.ScheduleId).Any(group => group.Count() > 1))
            throw new InvalidDataException("simulation_schedule_state_invalid");
        ValidateGateRetries(history);
    }

    /// <summary>
    /// Builds the read-only view under gate, listing runs sorted by RunId. A retired runtime
    /// reports its retirement in place of the unsupported reason.
    /// </summary>
    internal SimulationScheduleSnapshot Capture()
    {
        lock (gate) return new SimulationScheduleSnapshot(revision, definition.AuthoredSchedules.IsPresent,
            CatalogWithQueue(), runs.Values.OrderBy(row => row.State.RunId).Select(ObserveRun).ToImmutableArray(),
            retired ? "simulation_schedule_retired" : definition.AuthoredSchedules.UnsupportedReason);
    }

    internal OrganizationSimulationScheduleState CaptureState()
    {
        lock (gate)
        {
            // Always writes version 15, the upper bound ValidateHistory accepts.
            const int schemaVersion = 15;
            // Empty queue and retry lists are stored as default arrays, which ValidateHistory
            // treats as absent.
            var history = new OrganizationSimulationScheduleState(schemaVersion,
                definition.LayoutId, runs.Values.OrderBy(row => row.State.RunId).Select(ObserveTraversalState)
                    .ToImmutableArray())
            {
                Queued = queued.Count is 0 ? default : [.. queued],
                Retrying = gateRetries.Count is 0 ? default : [.. gateRetries]
            };
            return history;
        }
    }

    /// <summary>
    /// Applies one command and returns null on success or an error code. The command must name the
    /// current session and the revision the caller last saw, so a caller with outdated state gets
    /// simulation_schedule_changed.
    /// </summary>
    internal string? Command(SimulationScheduleCommand command)
    {
        lock (gate)
        {
            if (retired) return "simulation_schedule_retired";
            if (command.SessionId != scope.SessionId) return "simulation_session_changed";
            if (command.ExpectedRevision != revision) return "simulation_schedule_changed";
            // Refusing at long.MaxValue keeps the revision increment below from overflowing.
            if (revision == long.MaxValue) return "simulation_schedule_revision_capacity";
            // Stop points and the reverse option apply only to run-to, so any other action
            // carrying them is rejected.
            if (command.StopPoint is not null && command.Action != "run-to") return "simulation_schedule_command_invalid";
            if (command.Reverse.HasValue && command.Action != "run-to") return "simulation_schedule_command_invalid";
            string? result;
            switch (command.Action)
            {
                // Start needs a schedule and a train id that is not Guid.Empty. The speed step
                // must be 2..128, and may be left out only when no train is named. The paused
                // check follows this shape check, so a malformed command is reported as invalid
                // even while paused.
                case "start" when command.ScheduleId is { } scheduleId && command.TrainId != Guid.Empty &&
                    (command.SpeedStep is >= 2 and <= 128 || command.SpeedStep is null && command.TrainId is null) &&
                    command.RunId is null && command.DestinationBlockId is null:
                    if (paused) return "simulation_session_paused";
                    result = Start(scheduleId, command.TrainId, ScheduleStartSpeed.Resolve(command.SpeedStep), null);
                    break;
                // Run-to names a train and a non-empty destination block instead of a schedule or
                // run; Reverse defaults to false.
                case "run-to" when command.TrainId is { } trainId && trainId != Guid.Empty &&
                    command.DestinationBlockId is { } destination && destination != Guid.Empty &&
                    command.ScheduleId is null && command.RunId is null &&
                    command.SpeedStep is null or >= 2 and <= 128:
                    if (paused) return "simulation_session_paused";
                    result = RunTo(trainId, destination, ScheduleStartSpeed.Resolve(command.SpeedStep), command.StopPoint,
                        command.Reverse ?? false);
                    break;
                // Cancelling by schedule, with no run named, withdraws that schedule's waiting
                // starts.
                case "cancel" when command.ScheduleId is { } scheduleId && command.RunId is null &&
                    command.TrainId is null && command.SpeedStep is null &&
                    command.DestinationBlockId is null:
                    result = WithdrawWaitingStarts(scheduleId);
                    break;
                case "cancel" or "resume" when command.RunId is { } runId && command.ScheduleId is null &&
                    command.TrainId is null && command.SpeedStep is null && command.DestinationBlockId is null:
                    if (!runs.TryGetValue(runId, out var run)) return "simulation_schedule_run_unknown";
                    // Cancelling a terminal run whose successor is still pending or waiting ends
                    // only the successor, with SuccessorCancelled as its reason. Other cancels go
                    // through Cancel, and resume is refused while paused.
                    if (command.Action == "cancel" && Terminal(run.State.Stage) &&
                        run.State.Successor is { Stage: "pending" or "waiting" } successor)
                    {
                        run.State = run.State with
                        {
                            Successor = successor with { Stage = "ended", RemainingDelayMs = 0, Reason = SuccessorCancelled }
                        };
                        result = null;
                    }
                    else if (command.Action == "cancel")
                    {
                        Cancel(run, "cancelling", null);
                        result = null;
                    }
                    else result = paused ? "simulation_session_paused" : Resume(run);
                    break;
                default:
                    return "simulation_schedule_command_invalid";
            }
            // Finished runs are noted even when the command failed. Revision advances only on
            // success.
            NoteFinishedRuns();
            if (result is null) revision++;
            return result;
        }
    }

    /// <summary>
    /// Advances every active run by one fixed tick.
    /// </summary>
    internal void Execute(SimulationTickContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context.ThrowIfSchedulingStale();
        lock (gate)
        {
            // Staleness is checked again after taking gate, since the context may have gone stale
            // while this call waited for the lock.
            context.ThrowIfSchedulingStale();
            // Ticks must come in a strictly increasing sequence, at exactly FixedStepClock.Period,
            // from the same scope, and with a positive scheduling generation no older than the
            // last one seen. Anything else throws.
            if (retired || context.ExecutionScope != scope || context.TickSequence is not > 0 || context.TickSequence.Value <= tick ||
                context.Delta != FixedStepClock.Period || context.SchedulingGeneration <= 0 ||
                context.SchedulingGeneration < schedulingGeneration)
                throw new InvalidDataException("simulation_schedule_stale");
            // While paused, tick and schedulingGeneration are left unchanged, so the first tick
            // after resuming is compared with the last tick actually executed.
            if (paused) return;
            context.ThrowIfSchedulingStale();
            // Runs are advanced in RunId order over a copied array, which keeps the order fixed
            // and keeps the loop apart from changes made to runs during Advance. Runs awaiting
            // resume and terminal runs are skipped.
            foreach (Run state in runs.Values.OrderBy(row => row.State.RunId).ToArray())
                if (!state.ResumeRequired && !Terminal(state.State.Stage)) Advance(state);
            NoteFinishedRuns();
            // Recorded only after every run has advanced, so an exception in Advance leaves the
            // previous tick and generation in place.
            tick = context.TickSequence.Value;
            schedulingGeneration = context.SchedulingGeneration;
        }
    }

    /// <summary>
    /// Stops scheduling progress. Runs still starting, and cycle or shuttle runs waiting for a
    /// route, get their PendingGeneration incremented and their current state kept as
    /// PendingInterruption. Moving runs have their train motion paused.
    /// </summary>
    internal void Pause()
    {
        lock (gate)
        {
            paused = true;
            foreach (Run run in runs.Values.Where(row => row.State.Stage == "starting" ||
                (row.State.Cycle is not null || row.State.Shuttle is not null) && row.State.Stage == "waiting-route"))
            {
                run.PendingGeneration++;
                run.PendingInterruption = run.State;
            }
            foreach (Run run in runs.Values.Where(row => !row.ResumeRequired && row.State.Stage == "moving"))
                trains.PauseScheduleMotion(run.State.RunId, run.State.TrainId);
        }
    }

    /// <summary>
    /// Restarts motion for each active run that is moving or still has a captured traversal. A run
    /// whose motion fails to resume is cancelled into taking-over with that error. A retired
    /// runtime returns early and stays paused.
    /// </summary>
    internal void ResumeSession()
    {
        lock (gate)
        {
            if (retired) return;
            foreach (Run run in runs.Values.Where(row => !row.ResumeRequired && !Terminal(row.State.Stage) &&
                (row.State.Stage == "moving" ||
                row.State.Traversal is not null && trains.CaptureScheduleTraversal(row.State.RunId, row.State.TrainId) is not null)))
                if (trains.ResumeScheduleMotion(run.State.RunId, run.State.TrainId) is { } resumeError)
                    Cancel(run, "taking-over", resumeError);
            // Paused is cleared only after motion has resumed, inside gate, so Execute cannot run
            // a tick in between.
            paused = false;
        }
    }
}
