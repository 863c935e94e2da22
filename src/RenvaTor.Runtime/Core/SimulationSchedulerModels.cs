/*
 * Records carrying per-tick scheduling inputs, snapshots of scheduler status, and per-step timing
 * measurements. A tick context lets running work stop once its token is cancelled or its
 * IsSchedulingCurrent check returns false.
 */
using System;
using System.Threading;

namespace RenvaTor.Runtime.Core;

internal sealed record SimulationTickContext(
    long FrameSequence,
    long? TickSequence,
    long SchedulingGeneration,
    TimeSpan Delta,
    TimeSpan FrameElapsed,
    long Timestamp,
    DateTimeOffset UtcNow,
    SimulationExecutionScope ExecutionScope,
    CancellationToken CancellationToken,
    Func<bool> IsSchedulingCurrent)
{
    /// <summary>
    /// The token is checked first. A stale generation also throws OperationCanceledException, so
    /// callers can handle both cases with one catch.
    /// </summary>
    internal void ThrowIfSchedulingStale()
    {
        CancellationToken.ThrowIfCancellationRequested();

        if (!IsSchedulingCurrent())
        {
            throw new OperationCanceledException("Simulation scheduling generation is no longer current.");
        }
    }
}

internal sealed record SimulationSchedulerState(
    bool AutonomousLoopStarted,
    bool Paused,
    bool StopRequested,
    bool FixedStepQuiescent,
    long SchedulingGeneration,
    long LastStartedTick,
    long LastCompletedTick,
    long BacklogSteps,
    SimulationSchedulerFault Fault);

internal sealed record SimulationTimingSample(
    long TickSequence,
    TimeSpan Lateness,
    TimeSpan Duration,
    long BacklogBeforeStep);
