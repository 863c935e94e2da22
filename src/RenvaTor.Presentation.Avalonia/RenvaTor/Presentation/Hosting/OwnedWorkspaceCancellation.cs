/*
 * Cancels one token from three sources: the parent token's callback, an optional timer task, and
 * direct calls. All three go through RequestAsync, which uses a lock to start the source's
 * cancellation at most once and hands every caller the same task. DisposeAsync sets a closing flag
 * so later requests do nothing. It then waits for the parent registration to be released, the
 * timer to stop and any cancellation already started, and only then disposes both sources.
 */
namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// A cancellation for one piece of workspace work, raised by its parent token, by an optional deadline
/// of at most thirty seconds, or on request.
/// </summary>
internal sealed class OwnedWorkspaceCancellation : IAsyncDisposable
{
    private readonly object gate = new();
    private readonly CancellationTokenSource source = new();
    private readonly CancellationTokenSource timerStop = new();
    private readonly CancellationTokenRegistration parent;
    private readonly Task timer = Task.CompletedTask;
    private Task? cancellation;
    private Task? disposal;
    private bool closing;

    internal CancellationToken Token { get; }

    internal bool IsCancellationRequested => Token.IsCancellationRequested;

    internal OwnedWorkspaceCancellation(CancellationToken parentToken = default, TimeSpan? timeout = null)
    {
        // Null means no deadline. Otherwise the value must be above zero and no more than thirty
        // seconds: 30 s is accepted, while 0 s or 31 s throws.
        if (timeout is { } requested && (requested <= TimeSpan.Zero || requested > TimeSpan.FromSeconds(30)))
        {
            throw new ArgumentException("workspace_deadline_invalid");
        }

        Token = source.Token;
        // If the parent is already cancelled, the callback runs here, during construction. Field
        // initializers have already set up the gate and the source, so RequestAsync can run at
        // that point.
        parent = parentToken.UnsafeRegister(
            static state => _ = ((OwnedWorkspaceCancellation)state!).RequestAsync(),
            this);

        if (timeout is { } duration)
        {
            timer = Task.Run(async () =>
            {
                try
                {
                    // DisposeAsync cancels timerStop, which ends the wait early and returns
                    // without requesting cancellation.
                    await Task.Delay(duration, timerStop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                await RequestAsync().ConfigureAwait(false);
            });
            Observe(timer);
        }
    }

    internal Task RequestAsync()
    {
        lock (gate)
        {
            // A repeated request, from any source, returns the first cancellation task instead of
            // starting another.
            if (cancellation is not null)
            {
                return cancellation;
            }

            // Once disposal has begun, no new cancellation starts, so the source is never
            // cancelled while it is being disposed or after it has been disposed.
            if (closing)
            {
                return Task.CompletedTask;
            }

            cancellation = source.CancelAsync();
            Observe(cancellation);
            return cancellation;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            if (disposal is null)
            {
                closing = true;
                // Read under the lock after setting closing, so no later cancellation can appear
                // that this would miss.
                var pending = cancellation ?? Task.CompletedTask;
                disposal = Task.Run(async () =>
                {
                    try
                    {
                        // The sources are disposed only after the timer task and any cancellation
                        // have finished. Any failure among these tasks is rethrown as a single
                        // WorkspaceReadException carrying the token.
                        await Task.WhenAll(
                        [
                            parent.DisposeAsync().AsTask(),
                            timerStop.CancelAsync(),
                            timer,
                            pending,
                        ]).ConfigureAwait(false);
                    }
                    catch
                    {
                        throw new WorkspaceReadException("workspace_cleanup_failed");
                    }
                    finally
                    {
                        source.Dispose();
                        timerStop.Dispose();
                    }
                });
                Observe(disposal);
            }

            // Each call, first or repeated, wraps the same disposal task.
            return new ValueTask(disposal);
        }
    }

    /// <summary>
    /// Reads the exception of a faulted task so that a fault nobody awaits still counts as
    /// observed. Tasks that completed normally or were cancelled are skipped.
    /// </summary>
    private static void Observe(Task task) =>
        task.ContinueWith(
            static failed => { _ = failed.Exception; },
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
