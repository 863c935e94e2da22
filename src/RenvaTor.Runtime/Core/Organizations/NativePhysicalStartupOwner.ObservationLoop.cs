/*
 * Runs the physical-layout observation loop, one pass per fixed-step timer tick, until it is
 * stopped or fails. Each pass holds the worldObservation semaphore while it renews authority,
 * observes hardware and control, and advances block occupancy inside a world pass. After releasing
 * the semaphore, it saves state and tries the automatic reset, succession and schedule steps.
 * Cancellation ends the loop quietly. Any other exception suspends the world clock, holds control
 * and marks the owner as observation_failed.
 */
using System.Numerics;
using Makaretu.Dns;
using RenvaTor.Runtime.Contracts;
using Microsoft.Data.Sqlite;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    public async Task ObservationAsync()
    {
        PeriodicTimer timer = new(FixedStepClock.Period, OwnerClock);
        // Pre-incremented before TickOccupancy, so the first pass reports tick 1.
        long tick = 0;
        try
        {
            while (await NextObservationPassAsync(timer).ConfigureAwait(false))
            {
                // Waiting with the stop token means a stop during this wait ends the loop through
                // the cancellation handler.
                await worldObservation.WaitAsync(observationStop.Token).ConfigureAwait(false);
                ObservationPassBegun();
                try
                {
                    RequireSource();
                    // A rejected renewal for this SessionId and generation throws, which takes the
                    // failure path rather than the quiet stop.
                    if (!authority.Renew(SessionId, generation).Accepted) throw Invalid(
                        "native_physical_authority_changed");
                    DateTimeOffset observedAt = OwnerNow();
                    await SlowObservationPassAsync(observationStop.Token).ConfigureAwait(false);
                    await HoldSignalsOnConnectAsync().ConfigureAwait(false);
                    PublishPhysicalAutomationOwnerFacts();
                    BlockOccupancyTick occupancy = world.TickOccupancy(++tick, observedAt);
                    OccupancyTickSeam?.Invoke();
                    using IDisposable pass = world.EnterPass(occupancy);
                    InsidePassSeam?.Invoke();
                    await ObserveControlAsync(occupancy, observedAt).ConfigureAwait(false);
                    ObserveSwitchThrows();
                    RecordPoweredTurnoutHistory();
                }
                finally
                {
                    // Released in finally, so a throw mid-pass still frees the semaphore before
                    // the catch handlers run.
                    worldObservation.Release();
                }
                world.RefreshBlockExits(BlockExitDefinitions());
                await SaveSchedulesAsync(observationStop.Token).ConfigureAwait(false);
                await SaveOperationsAsync(observationStop.Token).ConfigureAwait(false);
                await SaveLapsAsync(observationStop.Token).ConfigureAwait(false);
                await SaveSwitchThrowsAsync(observationStop.Token).ConfigureAwait(false);
                // Rule notifications are saved only on ticks 100, 200 and so on.
                if (tick % 100 == 0)
                    await SaveRuleNotificationsAsync(observationStop.Token).ConfigureAwait(false);
                await SaveDynamicCalibrationAsync(observationStop.Token).ConfigureAwait(false);
                await TryStartAutomaticResetAsync().ConfigureAwait(false);
                await TryAdvancePhysicalSuccessionsAsync().ConfigureAwait(false);
                await TryStartQueuedSchedulesAsync().ConfigureAwait(false);
                ObservationPassCompleted();
            }
        }
        catch (OperationCanceledException) when (observationStop.IsCancellationRequested)
        {           ObservationEnded("native_physical_observation_stopped");
      }        catch (Exception exception)
        {
            RuntimeTrace.Write($"physical observation failed: {exception.GetType().Name} in " +
                $"{exception.TargetSite?.DeclaringType?.Name}.{exception.TargetSite?.Name}: " +
                $"{RuntimeTrace.Bounded(exception.Message)}");
            ObservationEnded("native_physical_observation_failed");
            lock (gate) { physicalObservationFailed = true; world.SuspendClock();
                world.ReleaseOccupancyTicker(); }
            // Awaited outside the gate lock, because C# does not allow await inside a lock block.
            await HoldControlAsync("native_physical_observation_failed").ConfigureAwait(false);
            lock (gate) { phase = "observation_failed"; reason =
                "native_physical_observation_failed"; revision++; resetStop?.Cancel(); }
        }
        finally
        {
          // The timer is disposed on every exit path.
          ObservationEnded("native_physical_observation_stopped");           timer.Dispose();
        }
    }
}
