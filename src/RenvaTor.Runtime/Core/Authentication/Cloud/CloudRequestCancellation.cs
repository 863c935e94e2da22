/*
 * Runs one request under a single cancellation source, with a background deadline timer that
 * cancels it when the timeout passes. RequestAsync and the deadline both go through one cached
 * cancellation task guarded by the gate lock, so the source is cancelled at most once. CloseAsync
 * sets the closing flag so no new cancellation can start. On a thread-pool task it then stops the
 * timer, waits for the timer and any cancellation already begun, and disposes both sources. If any
 * of those steps failed, it throws one cleanup error.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>Runs one deadline-bounded request behind one cancellation boundary.</summary>
internal sealed class CloudRequestCancellation
{
    private readonly object gate = new();
    private readonly CancellationTokenSource source = new();
    /// <summary>
    /// Separate source used only to stop the deadline timer, so closing never cancels the request's
    /// own token.
    /// </summary>
    private readonly CancellationTokenSource deadlineStop = new();
    private readonly Task deadline;
    private Task? cancellation;
    private Task? closed;
    private bool closing;

    internal CloudRequestCancellation(TimeSpan timeout)
    {
        // The timer starts in the constructor, so the timeout is measured from creation rather
        // than from the first use of Token.
        deadline = WatchDeadlineAsync(timeout);
    }

    internal CancellationToken Token => source.Token;

    /// <summary>Cancels once and returns only after the cancellation has returned.</summary>
    internal Task RequestAsync()
    {
        lock (gate)
        {
            // A request already in flight keeps its receipt; a caller
            // racing close cannot start a new cancellation behind it.
            if (closing) return cancellation ?? Task.CompletedTask;
            // The first call stores the CancelAsync task and later calls get that same task, so
            // every caller awaits the one cancellation.
            return cancellation ??= source.CancelAsync();
        }
    }

    /// <summary>Stops the deadline registration and releases the source.</summary>
    internal Task CloseAsync()
    {
        Task? receipt;

        lock (gate)
        {
            // Repeated close calls return the first close task and never run cleanup twice.
            if (closed is not null) return closed;

            closing = true;
            // The receipt is captured under the lock after closing is set, so close awaits any
            // cancellation already started, and no later one can begin.
            receipt = cancellation;
            return closed = Task.Run(() => CloseCoreAsync(receipt));
        }
    }

    private async Task WatchDeadlineAsync(TimeSpan timeout)
    {
        try
        {
            await Task.Delay(timeout, deadlineStop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (deadlineStop.IsCancellationRequested)
        {
            // This quiet exit happens only when close stopped the timer; any other failure of the
            // delay faults the deadline task instead.
            return;
        }

        // The timeout elapsed, so cancel through the same path a caller would use, which also
        // respects the closing flag.
        await RequestAsync().ConfigureAwait(false);
    }

    private async Task CloseCoreAsync(Task? receipt)
    {
        bool failed = false;

        try
        {
            await deadlineStop.CancelAsync().ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }

        try
        {
            // Waiting for the watcher means it has stopped using deadlineStop's token and calling
            // RequestAsync before either source is disposed.
            await deadline.ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }

        if (receipt is not null)
        {
            try
            {
                // The source is not disposed until its CancelAsync call has returned.
                await receipt.ConfigureAwait(false);
            }
            catch
            {
                failed = true;
            }
        }

        try
        {
            source.Dispose();
        }
        catch
        {
            failed = true;
        }

        try
        {
            deadlineStop.Dispose();
        }
        catch
        {
            failed = true;
        }

        // Every cleanup step runs even after an earlier one fails; all failures collapse into one
        // exception with a fixed code, and the original exceptions are dropped.
        if (failed) throw new CloudAuthException("cloud_auth_cleanup_failed");
    }
}
