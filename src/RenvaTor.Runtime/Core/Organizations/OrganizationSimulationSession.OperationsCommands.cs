/*
 * Schedule and operations commands enter the session here. Each takes the lifecycle semaphore
 * without waiting, answering "simulation_busy" if it is held. It then checks session identity and
 * status and applies the command under the gate lock, incrementing revision when state moved. The
 * save runs outside the gate but still inside the lifecycle semaphore, so saves stay serialized
 * with other lifecycle work.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Simulation command coordinator — owns the session, lifecycle lock and
/// save path for schedule and operations commands. Schedule commands are
/// measured as runtime boundary spans.
/// </summary>
internal sealed partial class OrganizationSimulationSession : ISimulationTickProgram, IAsyncDisposable
{
    /// <summary>
    /// Measures every schedule command as one runtime boundary span covering
    /// the lifecycle-lock wait and the serialized command/save outcome.
    /// </summary>
    public async Task<string?> CommandScheduleAsync(SimulationScheduleCommand command, CancellationToken cancellationToken)
    {
        RuntimeBoundaryTrace.RuntimeBoundarySpan boundarySpan = RuntimeBoundaryTrace.Measure(
            diagnostic,
            diagnosticOwner,
            RuntimeBoundaryKind.SessionLifecycle,
            9);
        try
        {
            // A zero timeout makes WaitAsync return at once; false means another lifecycle call
            // holds the semaphore.
            if (!await lifecycle.WaitAsync(0).ConfigureAwait(false))
            {
                // The span records the refusal so busy rejections are measured as well.
                boundarySpan.Refused();
                return "simulation_busy";
            }
            boundarySpan.Acquired();
            try
            {
                bool switchChanged;
                string? scheduleError;
                lock (gate)
                {
                    if (disposed || command.SessionId != sessionId) return "simulation_session_changed";
                    if (!scopeCurrent()) Hold("simulation_scope_changed");
                    if (status is not ("running" or "paused")) return reason ?? "simulation_session_ended";
                    // A paused session accepts schedule commands other than start or resume.
                    if (status != "running" && command.Action is "start" or "resume") return "simulation_session_paused";
                    // Without an explicit train, the train comes from the run matching RunId; if
                    // no run matches, the ownership check below is skipped.
                    Guid? dispatchTrainId = command.TrainId
                        ?? schedules.Capture().Runs.FirstOrDefault(run => run.RunId == command.RunId)?.TrainId;
                    if (command.Action is "start" or "resume" && dispatchTrainId is { } scheduledTrain)
                        if (operations?.OwnsTrain(scheduledTrain) == true) return "simulation_operations_train_owned";
                    // Capturing manual switches before and after the command shows whether it
                    // touched dispatch state, which decides the save.
                    SimulationManualSwitchState before = dispatch.Capture().ManualSwitches;
                    scheduleError = schedules.Command(command);
                    switchChanged = dispatch.Capture().ManualSwitches != before;
                    // A failed command still bumps revision when it changed switches.
                    if (scheduleError is null || switchChanged) revision++;
                }
                // Only switch changes are persisted; any other outcome returns without saving.
                if (!switchChanged) return scheduleError;
                // A save error takes precedence over the schedule error.
                return await SaveCoreAsync(false).ConfigureAwait(false) ?? scheduleError;
            }
            finally
            {
                lifecycle.Release();
            }
        }
        finally
        {
            boundarySpan.Dispose();
        }
    }

    /// <summary>
    /// Applies an operations command under the lifecycle lock, saves the
    /// session, and returns the freight snapshot of the train loaded by an
    /// executed conductor or ground order.
    /// </summary>
    public async Task<(string? Error, SimulationFreightSnapshot? Freight)> CommandFreightAsync(SimulationOperationsCommand command, CancellationToken cancellationToken)
    {
        if (!await lifecycle.WaitAsync(0).ConfigureAwait(false)) return ("simulation_busy", null);
        try
        {
            string? result;
            Guid? loadedTrain = null;
            lock (gate)
            {
                if (disposed || command.SessionId != sessionId) return ("simulation_session_changed", null);
                if (!scopeCurrent()) Hold("simulation_scope_changed");
                if (status is not ("running" or "paused")) return (reason ?? "simulation_session_ended", null);
                if (operations is null) return ("simulation_operations_profile_required", null);
                long freightRevision = operations.Capture().Revision;
                result = operations.Command(command);
                // A failure that left the freight revision unchanged has nothing to save; a
                // failure that moved it falls through and is saved.
                if (result is not null && operations.Capture().Revision == freightRevision) return (result, null);
                if (result is null && command.Action is "execute-conductor-order" or "execute-ground-order")
                    loadedTrain = operations.Capture().Jobs.Single(job => job.JobId == command.JobId).TrainId;
                revision++;
            }
            // A save error replaces the command result.
            result = await SaveCoreAsync(false).ConfigureAwait(false) ?? result;
            lock (gate)
                return (result, loadedTrain is { } train ? CaptureFreight(train) : null);
        }
        finally
        {
            lifecycle.Release();
        }
    }
}
