/*
 * Runs a caller-supplied upload pass on a background task whenever the TimeProvider's time reaches
 * a due moment, checking it on each tick of a PeriodicTimer set to the check period. Start sets
 * the first due time one interval ahead, and after each pass, whether it failed or not, the next
 * due time is one interval from when that pass finished. Each tick counts as a check, and one lock
 * guards the check counters, the ended flag and a signal that is replaced after every check, which
 * WaitForFreshChecksAsync waits on. StopAsync cancels the loop and awaits it; once ended, the
 * instance cannot start again.
 */
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>Runs an upload pass once per interval (5 minutes by default), checking
/// the clock at a fixed period. TimeProvider is the authority.</summary>
internal sealed class SwitchThrowUploadLoop {
    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan DefaultCheckPeriod = TimeSpan.FromSeconds(5);
    private readonly TimeProvider clock;
    private readonly TimeSpan checkPeriod;
    private readonly Func<CancellationToken, Task> pass;
    private readonly object gate = new();
    private readonly CancellationTokenSource stop = new();
    private Task loop = Task.CompletedTask;
    private long checksBegun;
    private long checksCompleted;
    private TaskCompletionSource checkedSignal = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private long passes;
    private bool ended;
    internal SwitchThrowUploadLoop(TimeProvider clock, TimeSpan interval, TimeSpan checkPeriod,
        Func<CancellationToken, Task> pass) {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(pass);
        // Both periods must be positive; a failure of either is reported under the interval
        // argument name.
        if (interval <= TimeSpan.Zero || checkPeriod <= TimeSpan.Zero) {
            throw new ArgumentOutOfRangeException(nameof(interval));
        }
        this.clock = clock;
        Interval = interval;
        this.checkPeriod = checkPeriod;
        this.pass = pass;
    }

    internal TimeSpan Interval { get; }
    internal long Passes => Interlocked.Read(ref passes);

    internal void Start() {
        DateTimeOffset due;
        lock (gate) {
            // A second Start while running, or any Start after StopAsync or after the loop has
            // ended, throws.
            if (ended || !loop.IsCompleted) {
                throw new InvalidOperationException("switch_throw_upload_loop_started");
            }
            due = clock.GetUtcNow() + Interval;
            loop = Task.Run(() => RunAsync(due));
        }
    }

    private async Task RunAsync(DateTimeOffset due) {
        try {
            using PeriodicTimer timer = new(checkPeriod);
            // Ticks follow the PeriodicTimer's own timing; only the due comparison reads the
            // clock.
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false)) {
                Interlocked.Increment(ref checksBegun);
                if (clock.GetUtcNow() >= due) {
                    try {
                        await pass(stop.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested) {
                        throw;
                    }
                    catch (Exception error) {
                        RuntimeTrace.Write("switch throw count upload pass failed: " + RuntimeTrace.Bounded(error.Message));
                    }
                    Interlocked.Increment(ref passes);
                    due = clock.GetUtcNow() + Interval;
                }
                Checked();
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) {
        }
        finally {
            TaskCompletionSource done;
            lock (gate) {
                ended = true;
                // Completing the current signal wakes any waiter, so it sees ended and throws
                // instead of waiting forever.
                done = checkedSignal;
            }
            done.TrySetResult();
        }
    }

    /// <summary>Completes once count timer checks begun after this call have completed.
    /// A pass in progress does not satisfy it.</summary>
    internal async Task WaitForFreshChecksAsync(int count, CancellationToken cancellation = default) {
        // For example, with 5 checks begun and 4 completed, a count of 2 gives a target of 7, so
        // checks 6 and 7 must complete beyond the one in progress.
        long target = Interlocked.Read(ref checksBegun) + count;
        while (true) {
            Task wait;
            lock (gate) {
                if (checksCompleted >= target) {
                    return;
                }
                if (ended) {
                    throw new InvalidOperationException("switch_throw_upload_loop_stopped");
                }
                wait = checkedSignal.Task;
            }
            // The condition is rechecked after each wake, because every completed check wakes all
            // waiters.
            await wait.WaitAsync(cancellation).ConfigureAwait(false);
        }
    }

    private void Checked() {
        TaskCompletionSource current;
        lock (gate) {
            checksCompleted++;
            current = checkedSignal;
            // A fresh signal is installed under the lock and the old one is completed outside it;
            // RunContinuationsAsynchronously keeps waiter continuations off the loop's thread.
            checkedSignal = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        current.TrySetResult();
    }

    internal async Task StopAsync() {
        Task running;
        lock (gate) {
            // Setting ended before cancelling makes a concurrent Start throw; calling this before
            // Start only awaits the already completed task.
            ended = true;
            running = loop;
        }
        stop.Cancel();
        await running.ConfigureAwait(false);
    }

    internal bool Stopped {
        get {
            lock (gate) {
                // This is true only when ended is set and the loop task has finished, which both
                // hold once StopAsync returns.
                return ended && loop.IsCompleted;
            }
        }
    }
}
