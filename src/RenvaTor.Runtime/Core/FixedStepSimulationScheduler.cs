/*
 * Drives a tick program in fixed-length steps, either from its own background loop started by
 * RunAsync or from caller-driven Poll calls; once one mode is chosen the other is refused. Each
 * frame runs the maintenance phases, captures the program's execution scope, runs as many fixed
 * steps as the clock's backlog allows (each running FixedPhases in order), then the once-per-frame
 * motion, fast-clock and snapshot phases and finally TickEnd. frameGate serialises frames with
 * pause, resume and stop reconciliation, while stateGate guards the values published through
 * Snapshot. A generation counter is bumped on every lifecycle change so that tick contexts issued
 * earlier report themselves stale. Faults are sticky and end the loop, and callbacks into the
 * program are tracked so they cannot await the scheduler's own lifecycle methods.
 */
using System.Collections.Concurrent;

namespace RenvaTor.Runtime.Core;

internal sealed class FixedStepSimulationScheduler : IAsyncDisposable
{
    /// <summary>
    /// Run at the start of every frame with no scope and no step sequence, so they still run while
    /// paused or when the program supplies no scope.
    /// </summary>
    private static readonly SimulationPhase[] Maintenance =
    [
        SimulationPhase.AutomaticResetAdmission,
        SimulationPhase.DeviceReset,
        SimulationPhase.OperationalAutosave
    ];
    /// <summary>
    /// Run in this order once per fixed step; if any phase's Execute returns false, the rest of the
    /// frame is abandoned.
    /// </summary>
    private static readonly SimulationPhase[] FixedPhases =
    [
        SimulationPhase.BlockOccupancy,
        SimulationPhase.SignalCalculation,
        SimulationPhase.SignalOutput,
        SimulationPhase.SafetyKernel,
        SimulationPhase.SwitchRequests,
        SimulationPhase.TurntableMoves,
        SimulationPhase.TurntableAlignRequests,
        SimulationPhase.AutomationObjects,
        SimulationPhase.RuleEvaluator,
        SimulationPhase.Scheduler,
        SimulationPhase.AutoTrainSequencer,
        SimulationPhase.TrainControl,
        SimulationPhase.UsageFacts,
        SimulationPhase.Calibration
    ];
    /// <summary>
    /// Chain of active program calls on the current async flow, walked by RequireOutsideProgram;
    /// stop.Cancel runs token callbacks synchronously on the cancelling thread, so those are
    /// tracked in the thread-static chain below instead.
    /// </summary>
    private static readonly AsyncLocal<CallbackFrame?> programCallbacks = new();
    [ThreadStatic]
    private static CallbackFrame? cancellationCallbacks;
    private readonly RuntimeBoundaryTrace? diagnostic;
    private readonly long diagnosticOwner;
    /// <summary>
    /// Held by exactly one of: a frame, a pause or resume, or stop reconciliation.
    /// </summary>
    private readonly SemaphoreSlim frameGate = new(1, 1);
    /// <summary>
    /// Maximum count of one, so several wake signals before the loop waits collapse into a single
    /// wake.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Continuations run asynchronously so waiters are not resumed inline inside RequestStop's
    /// finally block.
    /// </summary>
    private readonly TaskCompletionSource stopCallbacksCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object stateGate = new();
    private readonly Queue<SimulationTimingSample> timing = new();
    private readonly ISimulationTickProgram program;
    private readonly TimeProvider time;
    private readonly FixedStepClock timeline;
    private readonly int maxCatchUpSteps;
    private readonly int timingCapacity;
    private Task? loop;
    /// <summary>
    /// Starts at 1 and is bumped on pause, resume, stop, fault and on each change of whether steps
    /// may execute; a context compares it with the epoch it captured.
    /// </summary>
    private long generation = 1;
    private bool manual;
    private bool observed;
    private bool paused;
    private bool stepExecuting;
    /// <summary>
    /// Read by the validity delegate handed to program code, outside any lock.
    /// </summary>
    private volatile bool lastExecutionAllowed;
    private bool disposed;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can make the first stop request the only
    /// one that acts.
    /// </summary>
    private int stopRequested;
    private int pauseRequested;
    /// <summary>
    /// Time of the first pending pause request; ApplyPause accrues backlog only up to this point.
    /// </summary>
    private long pauseTimestamp;
    private long frameSequence;
    private long previousFrameTimestamp;
    private long lastStarted;
    private long lastCompleted;
    private long backlog;
    private SimulationExecutionScope? boundScope;
    private SimulationSchedulerFault? fault;
    private Exception? cancellationFailure;

    internal FixedStepSimulationScheduler(
        ISimulationTickProgram program,
        int maxCatchUpSteps,
        long lastCompletedTick = 0,
        int timingCapacity = 2048,
        TimeProvider? time = null,
        RuntimeBoundaryTrace? diagnostic = null)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Accepted ranges are 1 to 10,000 catch-up steps, 1 to 100,000 timing samples and a
        // non-negative starting tick; every violation is reported under the maxCatchUpSteps
        // parameter name.
        if (maxCatchUpSteps is < 1 or > 10_000 || timingCapacity is < 1 or > 100_000 || lastCompletedTick < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxCatchUpSteps), "Scheduler bounds are invalid.");
        }

        this.diagnostic = diagnostic ?? RuntimeBoundaryTrace.Current;
        diagnosticOwner = this.diagnostic?.NewOwner() ?? 0;
        this.program = program;
        this.time = time ?? TimeProvider.System;
        this.maxCatchUpSteps = maxCatchUpSteps;
        this.timingCapacity = timingCapacity;
        // Anchored at construction; the first frame re-observes with accrual off, so time spent
        // before the first frame never becomes backlog.
        timeline = new FixedStepClock(
            this.time.TimestampFrequency, this.time.GetTimestamp());
        // The next step's sequence is lastCompletedTick + 1, so numbering continues from a
        // restored tick.
        lastStarted = lastCompleted = lastCompletedTick;
    }

    internal SimulationSchedulerState Snapshot
    {
        get
        {
            lock (stateGate)
            {
                // The fourth value is the inverse of stepExecuting, true whenever no step is
                // between its start and completion.
                return new SimulationSchedulerState(
                    loop is not null,
                    paused,
                    Volatile.Read(in stopRequested) != 0,
                    !stepExecuting,
                    Interlocked.Read(in generation),
                    lastStarted,
                    lastCompleted,
                    backlog,
                    fault);
            }
        }
    }
    internal IReadOnlyList<SimulationTimingSample> TimingSamples
    {
        get
        {
            lock (stateGate)
            {
                // Copied under the lock, so callers get a stable list while the queue keeps
                // changing.
                return [.. timing];
            }
        }
    }

    internal Task RunAsync(CancellationToken cancellationToken = default)
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The background loop starts only once, never after Poll has claimed manual mode, and
            // a stopped or faulted scheduler cannot be restarted.
            if (loop is not null || manual || stopRequested != 0 || fault is not null)
            {
                throw new InvalidOperationException("Scheduler cannot start in its current state.");
            }

            // The returned task completes when the loop exits and faults with the scheduler's
            // fault code, if there is one.
            loop = Task.Run(() => RunCore(cancellationToken));
            return loop;
        }
    }

    internal SimulationSchedulerState Poll()
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (loop is not null)
            {
                throw new InvalidOperationException(
                    "Autonomous scheduler owns its frame pump.");
            }

            // Permanent: from here on RunAsync refuses to start.
            manual = true;
        }

        using var frameBoundary = RuntimeBoundaryTrace.Measure(
            diagnostic, diagnosticOwner,
            RuntimeBoundaryKind.SchedulerFrame);
        // Non-blocking attempt, so a Poll that overlaps another frame or a control method throws
        // instead of waiting.
        if (!frameGate.Wait(0))
        {
            frameBoundary.Refused();
            throw new InvalidOperationException("A simulation frame is already executing.");
        }
        frameBoundary.Acquired();
        try
        {
            PollCore();
            // Read before releasing the gate, so the state reflects exactly this frame.
            return Snapshot;
        }
        finally
        {
            frameGate.Release();
        }
    }

    internal void RequestPause()
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only the first request records a timestamp; repeated requests before the pause is
            // applied keep the earliest time.
            if (pauseRequested == 0)
            {
                pauseTimestamp = time.GetTimestamp();
                Volatile.Write(ref pauseRequested, 1);
            }
        }

        // Wakes the background loop so the pause is applied now rather than after the current
        // delay.
        SignalWake();
    }

    /// <summary>
    /// Requests the pause, then takes the gate so it lands between frames; if the loop already
    /// applied it, ApplyPause returns without effect.
    /// </summary>
    internal async Task PauseAsync()
    {
        using var boundary = RuntimeBoundaryTrace.Measure(
            diagnostic, diagnosticOwner,
            RuntimeBoundaryKind.SchedulerControl, 1);
        RequireOutsideProgram();
        RequestPause();
        await frameGate.WaitAsync().ConfigureAwait(false);
        boundary.Acquired();
        try
        {
            ApplyPause();
        }
        catch (Exception ex)
        {
            // Any failure while pausing becomes a sticky scheduler fault before it is rethrown.
            Fail("pause_failed", ex);
            throw;
        }
        finally
        {
            frameGate.Release();
        }
    }

    internal async Task ResumeAsync()
    {
        using var boundary = RuntimeBoundaryTrace.Measure(
            diagnostic, diagnosticOwner,
            RuntimeBoundaryKind.SchedulerControl, 2);
        RequireOutsideProgram();
        await frameGate.WaitAsync().ConfigureAwait(false);
        boundary.Acquired();
        try
        {
            lock (stateGate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (stopRequested != 0 || fault is not null)
                {
                    throw new InvalidOperationException(
                        "Stopped or faulted scheduler requires a reconciled replacement.");
                }

                // Neither paused nor pending: returns without re-anchoring the clock or bumping
                // the generation.
                if (!paused && pauseRequested == 0)
                {
                    return;
                }
            }
            try
            {
                // A pause still pending is applied first, so time up to the request is accounted
                // before the clock is re-anchored.
                if (Volatile.Read(in pauseRequested) != 0)
                {
                    ApplyPause();
                }

                var now = time.GetTimestamp();
                // Re-anchors at the current time without accrual, so time spent paused produces no
                // catch-up steps; the next frame's elapsed time also starts from here.
                timeline.Observe(now, false);
                previousFrameTimestamp = now;
                // Execution counts as allowed only if the program still reports the scope the
                // scheduler first bound.
                lastExecutionAllowed = boundScope is not null &&
                    CaptureScope() == boundScope;
            }
            catch (Exception ex)
            {
                Fail("resume_failed", ex);
                throw;
            }

            lock (stateGate)
            {
                paused = false;
                Volatile.Write(ref pauseRequested, 0);
                // Contexts issued before the resume become stale.
                Interlocked.Increment(ref generation);
            }
        }
        finally
        {
            frameGate.Release();
            // Runs on every path, including the early return and failures, so the loop
            // re-evaluates its state promptly.
            SignalWake();
        }
    }

    internal void RequestStop()
    {
        // Only the first caller cancels the token and completes stopCallbacksCompleted; later
        // callers return at once.
        if (Interlocked.Exchange(ref stopRequested, 1) != 0)
        {
            return;
        }

        Interlocked.Increment(ref generation);
        // Pushes a thread-static frame so token callbacks running inside Cancel are seen by
        // RequireOutsideProgram.
        var frame = new CallbackFrame(this, cancellationCallbacks);
        cancellationCallbacks = frame;
        try
        {
            // User code may register callbacks on this token.
            // Cancellation is therefore outside the state lock, and any throw
            // surfaces as an ordinary lifecycle fault at reconciliation.
            stop.Cancel();
        }
        catch (Exception ex)
        {
            lock (stateGate)
            {
                // Saved and turned into a cancellation_callback_failed fault later, under
                // frameGate, by RunCore's exit or StopAsync.
                cancellationFailure = ex;
            }
        }
        finally
        {
            frame.Active = false;
            cancellationCallbacks = frame.Parent;
            // Completed even when Cancel threw, so StopAsync and the loop's exit never wait
            // forever.
            stopCallbacksCompleted.TrySetResult();
            SignalWake();
        }
    }

    internal async Task StopAsync()
    {
        using var boundary = RuntimeBoundaryTrace.Measure(
            diagnostic, diagnosticOwner,
            RuntimeBoundaryKind.SchedulerControl, 3);
        RequireOutsideProgram();
        RequestStop();
        // Another thread may still be running the token callbacks; waiting here ensures
        // cancellationFailure is final before it is read.
        await stopCallbacksCompleted.Task.ConfigureAwait(false);
        Task? task;
        lock (stateGate)
        {
            task = loop;
        }

        if (task is not null)
        {
            // If the loop ended with a fault, its exception is thrown here instead of the one
            // below.
            await task.ConfigureAwait(false);
        }
        else
        {
            // Manual schedulers have no frame pump to acknowledge the stop.
            await frameGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (cancellationFailure is not null)
                {
                    Fail("cancellation_callback_failed", cancellationFailure);
                }
            }
            finally
            {
                frameGate.Release();
            }
        }

        // Reached on the manual path or after a loop that ended cleanly; a fault recorded by then
        // is thrown.
        var failed = Snapshot.Fault;
        if (failed is not null)
        {
            throw new InvalidOperationException(
                "Simulation scheduler failed: " + failed.Code, failed.Cause);
        }
    }

    private async Task RunCore(CancellationToken external)
    {
        // External cancellation becomes an ordinary stop request; the registration is removed when
        // the loop exits.
        using var registration = external.Register(RequestStop);
        try
        {
            while (Volatile.Read(in stopRequested) == 0)
            {
                TimeSpan delay;
                using (var boundary = RuntimeBoundaryTrace.Measure(
                    diagnostic, diagnosticOwner,
                    RuntimeBoundaryKind.SchedulerFrame))
                {
                    await frameGate.WaitAsync().ConfigureAwait(false);
                    boundary.Acquired();
                    try
                    {
                        // Holds the time remaining until the next step is due.
                        delay = PollCore();
                    }
                    finally
                    {
                        frameGate.Release();
                    }
                }

                // Snapshot reads the fault under stateGate.
                if (Snapshot.Fault is not null || Volatile.Read(in stopRequested) != 0)
                {
                    break;
                }

                await WaitForWake(delay).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any unexpected exception, such as from the wake wait, becomes a loop_wait_failed
            // fault, recorded under the gate like every other fault.
            await frameGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Fail("loop_wait_failed", ex);
            }
            finally
            {
                frameGate.Release();
            }
        }
        finally
        {
            // Waits for the token callbacks to finish so a callback's exception is seen before it
            // is checked.
            if (Volatile.Read(in stopRequested) != 0)
            {
                await stopCallbacksCompleted.Task.ConfigureAwait(false);
            }

            await frameGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (cancellationFailure is not null)
                {
                    Fail("cancellation_callback_failed", cancellationFailure);
                }
            }
            finally
            {
                frameGate.Release();
            }
        }

        // Makes the task returned by RunAsync fault with the fault code and cause.
        var failed = Snapshot.Fault;
        if (failed is not null)
        {
            throw new InvalidOperationException(
                "Simulation scheduler failed: " + failed.Code, failed.Cause);
        }
    }

    private TimeSpan PollCore()
    {
        // A stopped or faulted scheduler runs no phases; one period is returned only as a wait
        // interval.
        if (Snapshot.Fault is not null || Volatile.Read(in stopRequested) != 0)
        {
            return FixedStepClock.Period;
        }

        try
        {
            // A pause requested since the last frame is applied before time is read.
            ApplyPause();

            var now = time.GetTimestamp();
            // The first frame reports zero elapsed time and re-anchors the clock.
            var frameElapsed = observed
                ? timeline.Elapsed(previousFrameTimestamp, now)
                : TimeSpan.Zero;
            if (!observed)
            {
                timeline.Observe(now, false);
                observed = true;
            }

            previousFrameTimestamp = now;
            // Overflow throws and is recorded as phase_or_clock_failed.
            frameSequence = checked(frameSequence + 1);

            foreach (var phase in Maintenance)
            {
                if (!Execute(phase, null, frameElapsed, null))
                {
                    return FixedStepClock.Period;
                }
            }

            // Applied again in case a pause was requested while the maintenance phases ran.
            ApplyPause();
            var scope = CaptureScope();
            // A null scope is allowed and only means no steps run; a non-null scope that reports
            // itself invalid is an error.
            if (scope is { IsValid: false })
            {
                throw new InvalidDataException(
                    "Runtime supplied an invalid scheduling scope.");
            }

            // Once a scope is bound, any different non-null scope faults; a null scope does not.
            if (scope is not null && boundScope is not null && scope != boundScope)
            {
                Fail("execution_scope_replaced");
                return FixedStepClock.Period;
            }

            var execute = scope is not null && !Snapshot.Paused;
            // Zero when the previous frame did not execute, so motion and snapshot never integrate
            // an idle gap.
            var frameDelta = execute && lastExecutionAllowed
                ? frameElapsed
                : TimeSpan.Zero;
            // Time accrues only if the previous frame also executed; the first executing frame
            // after idling starts accruing from now.
            timeline.Observe(
                time.GetTimestamp(), execute && lastExecutionAllowed);
            if (execute && boundScope is null)
            {
                boundScope = scope;
            }

            if (execute != lastExecutionAllowed)
            {
                Interlocked.Increment(ref generation);
            }

            lastExecutionAllowed = execute;
            PublishBacklog();
            // A backlog above the limit faults instead of catching up; for example, with a limit
            // of 5, a backlog of 6 steps fails with catch_up_limit_exceeded.
            if (execute && timeline.BacklogSteps > maxCatchUpSteps)
            {
                Fail("catch_up_limit_exceeded");
                return FixedStepClock.Period;
            }

            var consumed = 0;
            // The pause check runs before every step, so a pause lands between steps; consumed
            // caps the steps run per frame.
            while (execute
                && timeline.BacklogSteps != 0
                && Volatile.Read(in pauseRequested) == 0
                && consumed < maxCatchUpSteps)
            {
                // Time spent on earlier steps can push the backlog past the limit, which fails
                // with execution_overrun.
                if (!ObserveExecutionTime())
                {
                    return FixedStepClock.Period;
                }

                var sequence = checked(lastCompleted + 1);
                var stepStarted = time.GetTimestamp();
                // Backlog and lateness are captured before the step runs and stored in its timing
                // sample.
                var captured = timeline.BacklogSteps;
                var lateness = timeline.Lateness;
                lock (stateGate)
                {
                    lastStarted = sequence;
                    stepExecuting = true;
                }

                // If a phase aborts the step, lastStarted is ahead of lastCompleted and the step
                // counts as started but never completed; the finally block clears stepExecuting.
                foreach (var phase in FixedPhases)
                {
                    if (!Execute(phase, sequence, frameElapsed, scope))
                    {
                        return FixedStepClock.Period;
                    }
                }

                // Covers all fixed phases of this step.
                var execution = timeline.Elapsed(stepStarted, time.GetTimestamp());
                timeline.ConsumeStep();
                consumed++;
                lock (stateGate)
                {
                    lastCompleted = sequence;
                    stepExecuting = false;
                    // Bounded history: at capacity the oldest sample is dropped before the new one
                    // is added.
                    if (timing.Count == timingCapacity)
                    {
                        timing.Dequeue();
                    }

                    timing.Enqueue(new SimulationTimingSample(
                        sequence, lateness, execution, captured));
                }

                PublishBacklog();
            }

            // Motion, the fast clock and snapshot run once per frame, after all steps, and only if the scope did
            // not change during the steps; the fast clock advances by the steps this frame ran, in whole milliseconds.
            if (execute && CaptureScope() == scope)
            {
                if (!Execute(
                        SimulationPhase.TrainMotion,
                        null,
                        frameElapsed,
                        scope,
                        frameDelta)
                    || !Execute(
                        SimulationPhase.FastClock,
                        null,
                        frameElapsed,
                        scope,
                        FixedStepClock.Period * consumed)
                    || !Execute(
                        SimulationPhase.DesktopSnapshot,
                        null,
                        frameElapsed,
                        scope,
                        frameDelta))
                {
                    return FixedStepClock.Period;
                }
            }

            // Runs on every frame that gets this far, executing or not; its result is ignored
            // because the frame ends anyway.
            Execute(SimulationPhase.TickEnd, null, frameElapsed, null);
            var elapsed = timeline.PeekElapsed(time.GetTimestamp());
            // While steps run and no pause is pending, the wait targets the next due step;
            // otherwise the loop re-checks after one period.
            var next = execute && Volatile.Read(in pauseRequested) == 0
                ? timeline.UntilNextStep
                : FixedStepClock.Period;
            // Work done this frame shortens the wait, and an overdue step gives zero, so the loop
            // only yields.
            return elapsed >= next ? TimeSpan.Zero : next - elapsed;
        }
        catch (OperationCanceledException) when (Volatile.Read(in stopRequested) != 0)
        {
            // Cancellation after a stop request is a normal exit, not a fault.
            return FixedStepClock.Period;
        }
        catch (Exception ex)
        {
            Fail("phase_or_clock_failed", ex);
            return FixedStepClock.Period;
        }
        finally
        {
            lock (stateGate)
            {
                // Cleared on every exit, including aborted steps and exceptions.
                stepExecuting = false;
            }
        }
    }

    private bool Execute(
        SimulationPhase phase,
        long? sequence,
        TimeSpan frameElapsed,
        SimulationExecutionScope? scope,
        TimeSpan? delta = null)
    {
        // No phase runs once a stop is requested or a fault is recorded.
        if (Volatile.Read(in stopRequested) != 0 || Snapshot.Fault is not null)
        {
            return false;
        }

        if (scope is not null)
        {
            // The scope is re-captured before each scoped phase; a change faults with a code that
            // says whether a step or the per-frame phases were running.
            var before = CaptureScope();
            if (Volatile.Read(in stopRequested) != 0)
            {
                return false;
            }

            if (before != scope)
            {
                Fail(sequence is null
                    ? "execution_scope_changed_during_frame"
                    : "execution_scope_changed_during_step");
                return false;
            }
        }

        // Step phases re-check the overrun limit before each phase, not only before each step.
        if (sequence is not null && !ObserveExecutionTime())
        {
            return false;
        }

        var epoch = Interlocked.Read(in generation);
        // Step phases get one period as their delta unless one is given, frame phases get the
        // frame's elapsed time; the delegate reports the context valid only while the generation
        // is unchanged, no stop or fault exists and, for scoped calls, the scheduler is unpaused
        // and executing.
        var context = new SimulationTickContext(
            frameSequence,
            sequence,
            epoch,
            delta ?? (sequence is null ? frameElapsed : FixedStepClock.Period),
            frameElapsed,
            time.GetTimestamp(),
            time.GetUtcNow(),
            scope,
            stop.Token,
            () => Interlocked.Read(in generation) == epoch
                && Volatile.Read(in stopRequested) == 0
                && Snapshot.Fault is null
                && (scope is null
                    || (!Snapshot.Paused && lastExecutionAllowed)));
        // Marks this flow as inside the program, so a program that awaits PauseAsync, ResumeAsync,
        // StopAsync or DisposeAsync is refused.
        var frame = EnterProgram();
        try
        {
            using var boundary = RuntimeBoundaryTrace.Measure(
                diagnostic, diagnosticOwner,
                RuntimeBoundaryKind.SchedulerProgram, (int)phase,
                sequence ?? -1);
            program.Execute(phase, context);
        }
        finally
        {
            LeaveProgram(frame);
        }

        // False if the program requested a stop during the phase, which ends the frame.
        return Volatile.Read(in stopRequested) == 0;
    }

    private void ApplyPause()
    {
        long requested;
        lock (stateGate)
        {
            // Without effect unless a pause is pending and the scheduler is not already paused,
            // stopped or faulted.
            if (pauseRequested == 0 || paused || stopRequested != 0 || fault is not null)
            {
                return;
            }

            requested = pauseTimestamp;
        }

        // Backlog is accrued only up to the request time, never behind the clock's last timestamp;
        // for example, a request at timestamp 100 applied at 130 accrues to 100 only, and only if
        // execution was allowed under the bound scope.
        timeline.Observe(
            Math.Max(requested, timeline.LastTimestamp),
            observed && lastExecutionAllowed
            && CaptureScope() == boundScope);

        lock (stateGate)
        {
            paused = true;
            Interlocked.Increment(ref generation);
        }

        PublishBacklog();
    }

    private void PublishBacklog()
    {
        lock (stateGate)
        {
            // Published copy for Snapshot, which must not read the clock itself.
            backlog = timeline.BacklogSteps;
        }
    }

    private SimulationExecutionScope? CaptureScope()
    {
        // Scope capture is program code too, so it is tracked like a phase callback.
        var frame = EnterProgram();
        try
        {
            using var boundary = RuntimeBoundaryTrace.Measure(
                diagnostic, diagnosticOwner,
                RuntimeBoundaryKind.SchedulerScope);
            return program.CaptureExecutionScope();
        }
        finally
        {
            LeaveProgram(frame);
        }
    }

    private bool ObserveExecutionTime()
    {
        timeline.Observe(time.GetTimestamp(), true);
        PublishBacklog();
        if (timeline.BacklogSteps <= maxCatchUpSteps)
        {
            return true;
        }

        Fail("execution_overrun");
        return false;
    }

    /// <summary>
    /// The first fault wins; later calls return without changing it.
    /// </summary>
    private void Fail(string code, Exception? cause = null)
    {
        SimulationSchedulerFault? next;
        lock (stateGate)
        {
            if (fault is not null)
            {
                return;
            }

            fault = new SimulationSchedulerFault(
                code, lastStarted, lastCompleted, cause);
            next = fault;
            // Contexts issued before the fault become stale.
            Interlocked.Increment(ref generation);
        }

        var frame = EnterProgram();
        try
        {
            // The program is notified outside the lock; if that throws, the recorded cause gains
            // the new exception, combined with the original cause when there is one.
            program.SchedulerFaulted(next);
        }
        catch (Exception saveFailure)
        {
            lock (stateGate)
            {
                fault = next with
                {
                    Cause = cause is null
                        ? saveFailure
                        : new AggregateException(cause, saveFailure)
                };
            }
        }
        finally
        {
            LeaveProgram(frame);
        }
    }

    private async Task WaitForWake(TimeSpan delay)
    {
        using var boundary = RuntimeBoundaryTrace.Measure(
            diagnostic, diagnosticOwner,
            RuntimeBoundaryKind.SchedulerWake,
            (int)Math.Clamp(delay.TotalMilliseconds, 0, int.MaxValue));
        // With no wait left, only yields so other work can run before the next frame.
        if (delay <= TimeSpan.Zero)
        {
            await Task.Yield();
            return;
        }

        using var requestOrTimerStop =
            CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var timer = Task.Delay(delay, time, requestOrTimerStop.Token);
        var signal = wake.WaitAsync(requestOrTimerStop.Token);
        await Task.WhenAny(timer, signal).ConfigureAwait(false);
        // Cancels whichever wait is still pending; awaiting both then observes the cancellation,
        // which is swallowed.
        requestOrTimerStop.Cancel();
        try
        {
            await Task.WhenAll(timer, signal).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            requestOrTimerStop.IsCancellationRequested)
        {
        }
    }

    private void SignalWake()
    {
        try
        {
            // When a wake is already pending, Release throws SemaphoreFullException, which is
            // ignored because the wake will still happen.
            wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    private void RequireOutsideProgram()
    {
        // Both chains are checked: program calls tracked per async flow and token callbacks
        // tracked per thread.
        if (IsActiveOwner(programCallbacks.Value)
            || IsActiveOwner(cancellationCallbacks))
        {
            throw new InvalidOperationException(
                "A simulation callback cannot await its own scheduler lifecycle. " +
                "Use a request method.");
        }
    }

    /// <summary>
    /// Walks up the parent chain; frames that are inactive or belong to another scheduler are
    /// skipped, so nested schedulers do not block each other.
    /// </summary>
    private bool IsActiveOwner(CallbackFrame? frame) =>
        frame is { }
            ? frame.Active && ReferenceEquals(frame.Owner, this)
                ? true
                : IsActiveOwner(frame.Parent)
            : false;

    private CallbackFrame EnterProgram()
    {
        // Pushes a frame whose parent is the current chain; LeaveProgram restores that parent.
        var frame = new CallbackFrame(this, programCallbacks.Value);
        programCallbacks.Value = frame;
        return frame;
    }

    private static void LeaveProgram(CallbackFrame frame)
    {
        // Deactivated as well as popped, because tasks started inside the callback keep the flowed
        // frame and must not be treated as inside the program after it returns.
        frame.Active = false;
        programCallbacks.Value = frame.Parent;
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing from inside a program callback is refused like the other lifecycle waits.
        RequireOutsideProgram();
        lock (stateGate)
        {
            if (disposed)
            {
                return;
            }
        }

        try
        {
            // The scheduler is marked disposed even if stopping throws, for example with a
            // recorded fault.
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            lock (stateGate)
            {
                // Re-checked because concurrent dispose calls can both pass the first check; only
                // one disposes the token source.
                if (!disposed)
                {
                    disposed = true;
                    stop.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// One node of a callback chain, recording which scheduler made the call and the enclosing
    /// frame.
    /// </summary>
    private sealed class CallbackFrame(
        FixedStepSimulationScheduler owner,
        CallbackFrame? parent)
    {
        /// <summary>
        /// Cleared when the call returns; read from other flows and threads without a lock.
        /// </summary>
        internal volatile bool Active = true;

        internal FixedStepSimulationScheduler Owner { get; } = owner;

        internal CallbackFrame? Parent { get; } = parent;
    }
}
