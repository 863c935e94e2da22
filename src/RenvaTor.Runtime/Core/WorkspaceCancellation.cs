/*
 * Requests cancellation of one token at most once and makes disposal wait for it. RequestAsync
 * starts a single CancelAsync and returns that same task to every later caller. After CloseAsync,
 * new requests do nothing, and CloseAsync awaits any pending cancellation before disposing the
 * source.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class WorkspaceCancellation
{
    private readonly object gate = new();
    private readonly CancellationTokenSource source = new();
    private Task? requested;
    private bool closed;

    internal WorkspaceCancellation() => Token = source.Token;

    internal CancellationToken Token { get; }

    internal Task RequestAsync()
    {
        lock (gate)
        {
            if (requested is not null) return requested;
            if (closed) return Task.CompletedTask;
            requested = Task.Run(async () => await source.CancelAsync().ConfigureAwait(false));
            // Reads a faulted task's exception so that a caller who drops the returned task does
            // not leave it unobserved.
            requested.ContinueWith(
                task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return requested;
        }
    }

    internal async Task CloseAsync()
    {
        Task work;
        lock (gate) { closed = true; work = requested ?? Task.CompletedTask; }
        try { await work.ConfigureAwait(false); }
        finally { source.Dispose(); }
    }

}
