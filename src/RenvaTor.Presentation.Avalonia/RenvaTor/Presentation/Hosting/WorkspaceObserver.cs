using System.Runtime.ExceptionServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

// One persistent local workspace observation loop used as the Presentation Host's sole model source (Specs 009 §6.1/§6.3).
// The HTTP request is launched off the synchronization context, is bounded, and is cancellation-independent. Stop closes that
// exchange on its owned cancellation path, suppressing only the expected cancellation; any other cleanup failure is an owned
// read failure rather than completion of shutdown.
internal sealed class WorkspaceObserver : IDisposable, IAsyncDisposable
{
    private readonly object gate = new();
    private readonly IWorkspaceTransport transport;
    private readonly WorkspaceObservationOwner observation;
    private readonly long epoch;
    private readonly Guid instanceId;
    private readonly TimeSpan requestTimeout;
    private readonly TimeSpan retryDelay;
    private readonly OwnedWorkspaceCancellation stop = new OwnedWorkspaceCancellation();
    private readonly CancellationToken stopToken;
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task worker = Task.CompletedTask;
    private bool started;
    private bool stopping;

    // A test hook may shorten timing through configuration only; the JSON contract remains unchanged.
    internal WorkspaceObserver(IWorkspaceTransport transport, WorkspaceObservationOwner observation, long epoch,
        Guid instanceId, TimeSpan? requestTimeout = null, TimeSpan? retryDelay = null)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(observation);
        this.transport = transport;
        this.observation = observation;
        this.epoch = epoch;
        this.instanceId = instanceId;
        this.requestTimeout = requestTimeout ?? TimeSpan.FromSeconds(10);
        this.retryDelay = retryDelay ?? TimeSpan.FromMilliseconds(250);
        if (instanceId == Guid.Empty || this.requestTimeout <= TimeSpan.Zero ||
            this.requestTimeout > TimeSpan.FromSeconds(30) || this.retryDelay <= TimeSpan.Zero ||
            this.retryDelay > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentException("workspace_observer_configuration_invalid");
        }
        this.stopToken = this.stop.Token;
    }

    internal Task Drained
    {
        get
        {
            return this.drained.Task;
        }
    }

    internal void Start()
    {
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.stopping, this);
            if (this.started)
            {
                return;
            }

            this.started = true;
            this.worker = Task.Run(async () =>
            {
                try
                {
                    await RunAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Any escape from the loop first withdraws the view, so a crashed worker never
                    // leaves a stale snapshot published as current.
                    this.observation.Withdraw(this.epoch, "workspace_cleanup_failed");
                    throw new WorkspaceReadException("workspace_cleanup_failed");
                }
            });
            // The continuation only reads the fault so a failed worker is never left as an
            // unobserved exception; success and cancellation skip it.
            this.worker.ContinueWith(failed => { _ = failed.Exception; },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    private async Task RunAsync()
    {
        WorkspaceSnapshot? captured = null;
        while (!this.stopToken.IsCancellationRequested)
        {
            // Each exchange gets its own cancellation linked to stop, so a failed exchange can be
            // aborted without stopping the whole loop.
            await using var exchangeCancellation = new OwnedWorkspaceCancellation(this.stopToken);
            object? requestFailure = null;
            var requestToken = exchangeCancellation.Token;
            var previous = captured;
            Task<WorkspaceSnapshot> request;
            lock (this.gate)
            {
                if (this.stopping)
                {
                    return;
                }

                // Keep the HTTP-capable request away from callers that marshal back to a UI message loop;
                // cancellation is still independent of that scheduler while the caller awaits its result.
                request = Task.Run(() => previous is null
                    ? this.transport.GetSnapshotAsync(requestToken)
                    : this.transport.PollAsync(this.instanceId, previous.Revision, 8000, requestToken));
            }

            try
            {
                // The timeout and stop token bound only the wait, not the request itself, which
                // keeps running until its own token is cancelled below.
                var snapshot = await request.WaitAsync(this.requestTimeout, this.stopToken).ConfigureAwait(false);

                // A snapshot arriving just as stop is requested is treated as a failure, so it is
                // never published after Stop.
                this.stopToken.ThrowIfCancellationRequested();
                // Publish on the owned loop, not in the sender's context. The owner itself ignores publication
                // after Stop/Dispose and clears Running; the order fence prevents an exchange from outlasting Stop.
                if (!this.observation.Publish(this.epoch, snapshot))
                {
                    // A refused publication ends the loop; the owner no longer accepts this epoch.
                    return;
                }
                captured = snapshot;
            }
            catch (Exception failure)
            {
                requestFailure = failure;
            }

            if (requestFailure is not null)
            {
                var failure = (Exception)requestFailure;
                // A timed-out/cancelled/unavailable observation is not a Source of Truth change. Clear freshness
                // and running in one coordinated transition; do not retain or replace the last snapshot. Stop keeps
                // its coordinated stopped reason when its own cancellation drops an in-flight request.
                object? normalizeFailure = null;
                // Stop wins over every other cause, so a request dropped by shutdown reports
                // stopped rather than timeout or unavailable.
                var reason = this.stopToken.IsCancellationRequested
                    ? "workspace_stopped"
                    : failure is TimeoutException or OperationCanceledException
                        ? "workspace_timeout"
                        : failure is WorkspaceReadException read ? read.Reason : "workspace_unavailable";
                this.observation.Withdraw(this.epoch, reason);
                // Clearing the capture makes the next pass a full fetch instead of a poll from a
                // revision the view no longer holds.
                captured = null;
                // Suppress only this exchange's expected cancellation. Any other cleanup failure becomes the loop's
                // owned failure below; the drained task is its observable consequence rather than an unobserved fault.
                var abort = exchangeCancellation.RequestAsync();
                try
                {
                    // The abandoned request is awaited so it cannot outlive this exchange; its own
                    // failure is only kept for the check below.
                    await request.ConfigureAwait(false);
                }
                catch (Exception cleanupFailure)
                {
                    normalizeFailure = cleanupFailure;
                }

                await abort.ConfigureAwait(false);
                // Only a cleanup failure from either the request or the awaited request ends the
                // loop; other failures retry after the delay.
                if ((failure as WorkspaceReadException)?.Reason == "workspace_cleanup_failed" ||
                    (normalizeFailure as WorkspaceReadException)?.Reason == "workspace_cleanup_failed")
                {
                    throw new WorkspaceReadException("workspace_cleanup_failed");
                }
            }

            if (this.stopToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // After a failure the loop waits the retry delay; after a successful publish it
                // re-polls after 50 ms.
                await Task.Delay(captured is null ? this.retryDelay : TimeSpan.FromMilliseconds(50), this.stopToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (this.stopToken.IsCancellationRequested)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        Task pending;
        lock (this.gate)
        {
            if (this.stopping)
            {
                return;
            }

            this.stopping = true;
            // Retiring under the lock makes the owner ignore this epoch before any in-flight
            // exchange can publish.
            this.observation.Retire(this.epoch);
            pending = this.worker;
        }

        // Returned Stop is not a caller wait. This protected off-lane waiter becomes the only place where the
        // generation's complete process-exchange and cleanup failure are owned and broadcast.
        _ = Task.Run(async () =>
        {
            Exception? failure = null;
            var abort = this.stop.RequestAsync();
            try
            {
                await Task.WhenAll(pending, abort).ConfigureAwait(false);
            }
            catch (Exception loopFailure)
            {
                failure = loopFailure;
            }

            try
            {
                await this.stop.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception disposeFailure)
            {
                // The first failure wins; a dispose failure is reported only when the loop itself
                // ended cleanly.
                failure ??= disposeFailure;
            }

            if (failure is null)
            {
                this.drained.TrySetResult();
            }
            else
            {
                // Every failure is reported with one reason, so callers see a single cleanup
                // failure rather than the inner exception.
                this.drained.TrySetException(new WorkspaceReadException("workspace_cleanup_failed"));
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Repeated calls return from Dispose early but still wait on the same drained task.
        await this.drained.Task.ConfigureAwait(false);
    }
}

internal sealed class WorkspaceReadException : Exception
{
    public WorkspaceReadException(string reason) : base(reason)
    {
        this.Reason = reason;
    }

    internal string Reason { get; }
}
