namespace NorraTia.App.Services;

/// <summary>The repeating ticks that are live, by the tokens their
/// registrations hold.</summary>
public static class SurfaceTickRegistry
{
    /// <summary>Token to surface, for live ticks only.</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<long, string> Live = new();

    /// <summary>
    /// Incremented atomically, so tokens are unique and rise in registration order, starting at 1.
    /// LiveTicks sorts by them to list the oldest first.
    /// </summary>
    private static long s_nextToken;

    /// <summary>Enrol <paramref name="surface"/>'s tick and return the token the
    /// enrolment must be released by.</summary>
    public static long Register(string surface)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(surface);
        var token = Interlocked.Increment(ref s_nextToken);
        // Tokens never repeat, so this only ever adds a new entry.
        Live[token] = surface;
        return token;
    }

    /// <summary>Release one enrolment.</summary>
    public static void Release(long token) => Live.TryRemove(token, out _);

    /// <summary>Every live enrolment's surface, oldest first.</summary>
    public static IReadOnlyList<string> LiveTicks
        => Live.ToArray().OrderBy(entry => entry.Key).Select(entry => entry.Value).ToArray();

    /// <summary>Drop every enrolment.</summary>
    public static void Forget() => Live.Clear();
}

/// <summary>A registered tick that runs a callback once per interval until it is
/// disposed.</summary>
public sealed class RepeatingTick : IDisposable
{
    private readonly long _registration;

    private int _stopped;        // 1 once disposed
    private readonly CancellationTokenSource _cts = new();

    private RepeatingTick(
        string surface,
        TimeSpan interval,
        Func<CancellationToken, Task> onTick,
        Func<CancellationToken, Task>? sampleNow,
        TimeProvider time,
        bool clockStartsAtConstruction)
    {
        // Registered before the loop starts, so the loop's own release in finally always has an
        // entry to remove.
        _registration = SurfaceTickRegistry.Register(surface);
        Completion = RunAsync(interval, onTick, sampleNow, time, clockStartsAtConstruction, _cts.Token);
    }

    /// <summary>The running tick: its <paramref name="sampleNow"/> sample, if any,
    /// first and then one <paramref name="onTick"/> run per
    /// <paramref name="interval"/>, timed by <paramref name="time"/>.</summary>
    public static RepeatingTick Start(
        string surface,
        TimeSpan interval,
        Func<CancellationToken, Task> onTick,
        Func<CancellationToken, Task>? sampleNow = null,
        TimeProvider? time = null,
        // When true, the interval is counted from construction rather than from
        // after the sample.
        bool clockStartsAtConstruction = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(surface);
        ArgumentNullException.ThrowIfNull(onTick);
        return new RepeatingTick(surface, interval, onTick, sampleNow, time ?? TimeProvider.System, clockStartsAtConstruction);
    }

    /// <summary>The loop: it completes when the tick is stopped, and faults when a
    /// sample or a tick body fails.</summary>
    public Task Completion { get; }

    /// <summary>Stop the tick: the enrolment is released and the loop is
    /// cancelled. Repeatable and safe against the loop's own exit.</summary>
    public void Dispose()
    {
        // Only the first Dispose gets past this. Later calls, and calls from several threads at
        // once, do nothing.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        // The loop releases the same token on its way out. Releasing twice does nothing, so the
        // order between the two does not matter.
        SurfaceTickRegistry.Release(_registration);
        // The continuation runs whether the loop completed, was cancelled or faulted, so the token
        // source is disposed in every case.
        var cts = _cts;
        cts.Cancel();
        // The token source is disposed once the loop has finished, without
        // waiting for it here.
        Completion.ContinueWith(
            static (_, state) => ((CancellationTokenSource)state!).Dispose(),
            cts,
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private async Task RunAsync(
        TimeSpan interval,
        Func<CancellationToken, Task> onTick,
        Func<CancellationToken, Task>? sampleNow,
        TimeProvider time,
        bool clockStartsAtConstruction,
        CancellationToken ct)
    {
        // Created before the sample, so the interval counts from construction.
        var started = clockStartsAtConstruction ? new PeriodicTimer(interval, time) : null;
        try
        {
            if (sampleNow is not null)
                await sampleNow(ct).ConfigureAwait(false);
            // A timer made at construction is used here if there is one; otherwise the interval
            // starts only after the sample has finished.
            using var timer = started ?? new PeriodicTimer(interval, time);
            // Ownership passes to the using, so the finally block disposes a timer only if the
            // sample failed or was cancelled before this point.
            started = null;
            // PeriodicTimer does not queue ticks. Ticks missed during a slow onTick collapse into
            // one, so runs never overlap.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await onTick(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Disposal — expected.
        }
        finally
        {
            started?.Dispose();
            // Also runs when a sample or tick faults, so a dead loop does not stay listed as live
            // even before Dispose.
            SurfaceTickRegistry.Release(_registration);
        }
    }
}
