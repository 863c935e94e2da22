/*
 * Keeps a bindable view of a workspace status source by polling it on a background worker and
 * handing changed snapshots to the owner's dispatch delegate for publication. The worker loop
 * samples the source, turns new observations into snapshots and keeps at most one pending
 * publication; Publish runs wherever the dispatcher puts it, sets Current and raises change
 * notifications. The latest sample, the last fully notified snapshot, failure versions and request
 * counters share one lock, and the request counters let RefreshAsync callers learn when a sample
 * taken after their call was published or found unchanged. Dispose retires the status and wakes
 * the worker, and DisposeAsync or DrainAsync then wait for the worker to settle.
 */
using System.ComponentModel;
using RenvaTor.Presentation.Hosting;

namespace NorraTia.App.Services.Workspace;

/// <summary>
/// Presents the trusted workspace status as bindable properties, sampled on a background worker.
/// </summary>
public sealed class WorkspaceStatusPresentation : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Names raised by each publication, in this order, for every handler, so bindings on any
    /// derived property refresh together.
    /// </summary>
    private static readonly string[] Properties =
    [
        nameof(Current),
        nameof(Message),
        nameof(ReasonToken),
        nameof(AuthenticationText),
        nameof(LayoutText),
        nameof(IsAvailable),
        nameof(LastFailure)
    ];
    /// <summary>
    /// Bound on publications whose dispatch threw before they ran; once four are outstanding, no
    /// new publication starts and refresh requests complete against the sample alone.
    /// </summary>
    private const int UnknownSubmissionCapacity = 4;

    private readonly object _gate = new();
    private readonly IWorkspaceObservationSource _source;
    private readonly Func<Action, Task> _dispatch;
    private readonly TimeSpan _pollInterval;
    private readonly Task _worker;
    /// <summary>
    /// Holds revoked publications the dispatcher may still invoke later; a late invocation removes
    /// its entry and wakes the worker, freeing a slot.
    /// </summary>
    private readonly HashSet<Publication> _unknown = [];
    private PropertyChangedEventHandler? _changed;
    /// <summary>
    /// Completed to cut the worker's poll wait short; the worker replaces it before each sample so
    /// an earlier wake is not reused.
    /// </summary>
    private TaskCompletionSource _wake = Signal();
    private TaskCompletionSource _refresh = Signal();
    /// <summary>
    /// Snapshots are compared by reference, so _current is what Publish last set, _sample is the
    /// worker's latest read and _notified is the last snapshot delivered to every handler without
    /// error.
    /// </summary>
    private WorkspaceStatusSnapshot _current = WorkspaceStatusSnapshot.Unknown;
    private WorkspaceStatusSnapshot _sample = WorkspaceStatusSnapshot.Unknown;
    private WorkspaceStatusSnapshot _notified = WorkspaceStatusSnapshot.Unknown;
    private Publication? _pending;
    private Exception? _failure;
    /// <summary>
    /// RefreshAsync increments this; _sampledRequest records the value seen when the latest sample
    /// was taken.
    /// </summary>
    private long _request;
    private long _sampledRequest;
    private long _failureVersion;
    private long _notifiedFailure;
    private bool _disposed;

    /// <summary>Creates a presentation derivation with a local poll floor instead of events.</summary>
    public WorkspaceStatusPresentation(
        IWorkspaceObservationSource source,
        Func<Action, Task> dispatch,
        TimeSpan? pollInterval = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        _pollInterval = pollInterval ?? TimeSpan.FromMilliseconds(250);
        // Any interval outside 10 ms to 5 s is rejected, including an explicit value when the
        // default of 250 ms is not used.
        if (_pollInterval < TimeSpan.FromMilliseconds(10) || _pollInterval > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }
        _worker = Task.Run(RunAsync);
    }

    /// <summary>Status snapshot last published to the owner.</summary>
    public WorkspaceStatusSnapshot Current
    {
        get { lock (_gate) { return _current; } }
    }

    /// <summary>Diagnostic text for Current.</summary>
    public string Message => Current.Message;

    /// <summary>Stable reason token for Current.</summary>
    public string ReasonToken => Current.ReasonToken;

    /// <summary>Authentication presentation text for Current.</summary>
    public string AuthenticationText => Current.AuthenticationText;

    /// <summary>Layout presentation text for Current.</summary>
    public string LayoutText => Current.LayoutText;

    /// <summary>True when Current comes from trusted observation values.</summary>
    public bool IsAvailable => Current.IsAvailable;

    /// <summary>Latest failure recorded while sampling or delivering.</summary>
    public Exception? LastFailure
    {
        get { lock (_gate) { return _failure; } }
    }

    /// <summary>Owner-dispatched change notification for Current properties.</summary>
    public event PropertyChangedEventHandler? PropertyChanged
    {
        // Handlers added after disposal are dropped, since Dispose has already cleared the list.
        add { lock (_gate) { if (!_disposed) _changed += value; } }
        remove { lock (_gate) _changed -= value; }
    }

    /// <summary>Requests a fresh sample; completes once it has been published or found unchanged.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Bumping the counter means only a sample taken after this call can complete the
            // refresh; a completed signal is replaced so a new caller does not return at once,
            // while concurrent callers share one pending signal.
            _request++;
            if (_refresh.Task.IsCompleted) _refresh = Signal();
            _wake.TrySetResult();
            return _refresh.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>Stops the local sampling worker, ignores further deliveries, and drops handlers.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Readers see a retired, unavailable status after disposal, but handlers are cleared
            // first, so no notification announces it.
            _current = WorkspaceStatusSnapshot.Unavailable("workspace_status_retired", null);
            _changed = null;
            _wake.TrySetResult();
        }
    }

    /// <summary>
    /// Faults with the worker's exception if the loop ended by throwing.
    /// </summary>
    public Task DrainAsync(CancellationToken cancellationToken = default) =>
        _worker.WaitAsync(cancellationToken);

    public ValueTask DisposeAsync()
    {
        Dispose();
        return new ValueTask(DrainAsync());
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                long request;
                lock (_gate)
                {
                    if (_disposed) return;
                    request = _request;
                    // Reset before sampling so a wake raised during this pass still ends the next
                    // wait early.
                    _wake = Signal();
                }
                WorkspaceStatusSnapshot sample;
                try
                {
                    var observation = _source.Current
                        ?? throw new InvalidOperationException("workspace_status_source_null");
                    // Reusing the same snapshot object for an unchanged observation keeps
                    // reference equality with _notified and avoids a needless publication.
                    sample = ReferenceEquals(observation, _sample.Observation)
                        ? _sample
                        : WorkspaceStatusSnapshot.Describe(observation);
                }
                catch (Exception ex)
                {
                    RecordFailure(ex);
                    // Repeated read failures reuse one unavailable snapshot, so only the
                    // incremented failure version, not a new snapshot, triggers a republish.
                    sample = _sample.ReasonToken == "workspace_status_read_failed"
                        ? _sample
                        : WorkspaceStatusSnapshot.Unavailable("workspace_status_read_failed", null);
                }
                lock (_gate)
                {
                    if (_disposed) return;
                    _sample = sample;
                    _sampledRequest = request;
                }
                // Settles a publication whose receipt finished during the wait before deciding
                // whether a new one is needed.
                await FinishPendingAsync().ConfigureAwait(false);
                Publication? publication = null;
                lock (_gate)
                {
                    if (_disposed) return;
                    // A publication starts only when none is pending and either the sample or the
                    // failure version differs from what handlers last saw; with nothing to
                    // publish, the refresh is answered directly.
                    if (_pending is null
                        && (!ReferenceEquals(_sample, _notified)
                            || _failureVersion != _notifiedFailure))
                    {
                        if (_unknown.Count < UnknownSubmissionCapacity)
                        {
                            publication = new Publication();
                            _pending = publication;
                        }
                        else
                        {
                            CompleteRefreshLocked(_sampledRequest);
                        }
                    }
                    else if (_pending is null) CompleteRefreshLocked(_sampledRequest);
                }
                // Submitted outside the lock because the dispatcher may run Publish inline, and
                // Publish takes the lock itself.
                if (publication is not null) Submit(publication);
                // Catches an inline dispatch whose receipt is already complete, so its refresh
                // waiters are released without another poll.
                await FinishPendingAsync().ConfigureAwait(false);

                // Waits for the poll interval, a wake, or the pending receipt, whichever comes
                // first.
                await WaitForNextAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A fault escaping the loop records the error, retires the presentation and faults the
            // worker task.
            RecordFailure(ex);
            Dispose();
            throw;
        }
        finally
        {
            Publication? pending;
            lock (_gate) pending = _pending;
            try
            {
                // On exit, waits for any in-flight publication to finish, then releases refresh
                // waiters so none hang on a stopped worker.
                if (pending?.Receipt is { } receipt)
                {
                    try
                    {
                        await receipt.ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        RecordFailure(ex);
                    }
                }
                if (pending is { Invoked: true }) await pending.Done.Task.ConfigureAwait(false);
            }
            finally
            {
                lock (_gate) _refresh.TrySetResult();
            }
        }
    }

    private void Submit(Publication publication)
    {
        try
        {
            // A null receipt counts as a dispatch failure.
            publication.Receipt = _dispatch(() => Publish(publication))
                ?? throw new InvalidOperationException("workspace_status_receipt_missing");
        }
        catch (Exception ex)
        {
            RecordFailure(ex);
            lock (_gate)
            {
                // Revoked so a late invocation is ignored; an uninvoked publication may still run,
                // so it is tracked, and the receipt becomes something FinishPendingAsync can
                // settle.
                publication.Revoked = true;
                if (!publication.Invoked) _unknown.Add(publication);
                publication.Receipt = publication.Invoked
                    ? publication.Done.Task
                    : Task.CompletedTask;
            }
        }
    }

    private void Publish(Publication publication)
    {
        WorkspaceStatusSnapshot snapshot;
        PropertyChangedEventHandler? changed;
        long failureVersion;
        lock (_gate)
        {
            // Late, duplicate or post-disposal invocations do nothing except free their tracking
            // slot and wake the worker to re-evaluate.
            if (publication.Revoked || _disposed || publication.Invoked)
            {
                _unknown.Remove(publication);
                _wake.TrySetResult();
                return;
            }
            // Publishes whatever the worker sampled most recently, not necessarily the sample that
            // caused the submission, and records its request for refresh completion.
            publication.Invoked = true;
            snapshot = _sample;
            publication.Request = _sampledRequest;
            failureVersion = _failureVersion;
            _current = snapshot;
            changed = _changed;
        }
        var delivered = true;
        try
        {
            foreach (var property in Properties)
            {
                // With no handlers the loop ends at once, and the finally block still marks the
                // snapshot as notified.
                if (changed is null) return;
                foreach (PropertyChangedEventHandler handler in changed.GetInvocationList())
                {
                    // Disposal between handlers stops delivery, and the finally block then leaves
                    // _notified unchanged.
                    lock (_gate) { if (_disposed) return; }
                    // A throwing handler does not stop the others, but it leaves the snapshot
                    // unnotified and bumps the failure version, so the worker publishes again.
                    try { handler(this, new(property)); }
                    catch (Exception ex) { delivered = false; RecordFailure(ex); }
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                // Marks notified only if no newer sample replaced this snapshot during delivery.
                if (delivered && !_disposed && ReferenceEquals(_sample, snapshot))
                {
                    _notified = snapshot;
                    _notifiedFailure = failureVersion;
                }
                publication.Done.TrySetResult();
            }
        }
    }

    private async Task FinishPendingAsync()
    {
        Publication? pending;
        lock (_gate) pending = _pending;
        // Returns while the receipt is still running, leaving the publication pending for a later
        // pass.
        if (pending?.Receipt is not { IsCompleted: true } receipt) return;
        try { await receipt.ConfigureAwait(false); }
        catch (Exception ex) { RecordFailure(ex); }
        // A receipt can finish before Publish does, so Done is awaited to see the final delivery
        // state.
        if (pending.Invoked) await pending.Done.Task.ConfigureAwait(false);
        lock (_gate)
        {
            // A receipt that succeeded without ever invoking Publish is recorded as a failure.
            if (receipt.IsCompletedSuccessfully && !pending.Invoked
                && !pending.Revoked && !_disposed)
            {
                RecordFailure(new InvalidOperationException("workspace_status_delivery_missing"));
            }
            // Revoking here makes any later invocation of this publication a no-op.
            pending.Revoked = true;
            _pending = null;
            // Uses the request Publish actually served, or the current sample's request when
            // nothing was published.
            CompleteRefreshLocked(pending.Invoked ? pending.Request : _sampledRequest);
        }
    }

    private void CompleteRefreshLocked(long request)
    {
        // For example, with _request at 3 a publication of a sample taken at request 2 leaves the
        // signal open until a later sample.
        if (request >= _request) _refresh.TrySetResult();
    }

    private async Task WaitForNextAsync()
    {
        Task wake;
        Task? receipt;
        lock (_gate)
        {
            if (_disposed) return;
            wake = _wake.Task;
            receipt = _pending?.Receipt;
        }
        using var delayCancellation = new CancellationTokenSource();
        var delay = Task.Delay(_pollInterval, delayCancellation.Token);
        object? failure = null;
        try
        {
            if (receipt is null) await Task.WhenAny(delay, wake).ConfigureAwait(false);
            else await Task.WhenAny(delay, wake, receipt).ConfigureAwait(false);
        }
        catch (Exception ex) { failure = ex; }

        // Cancelling and then awaiting the delay releases its timer before returning, whichever
        // task ended the wait.
        await delayCancellation.CancelAsync().ConfigureAwait(false);
        try { await delay.ConfigureAwait(false); }
        catch (OperationCanceledException) when (delayCancellation.IsCancellationRequested) { }
        // Rethrows a wait fault with its original stack so the loop's handler records it.
        if (failure is Exception error)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    private void RecordFailure(Exception error)
    {
        lock (_gate)
        {
            _failure = error;
            _failureVersion++;
        }
    }

    /// <summary>
    /// Continuations run asynchronously, so completing a signal under the lock never runs awaiting
    /// code on that thread while the lock is held.
    /// </summary>
    private static TaskCompletionSource Signal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Tracks one dispatch attempt: Revoked and Invoked guard against late or repeated invocation,
    /// Receipt is the dispatcher's task, and Done completes when delivery ends.
    /// </summary>
    private sealed class Publication
    {
        internal bool Revoked;
        internal bool Invoked;
        internal long Request;
        internal Task? Receipt;
        internal TaskCompletionSource Done { get; } = Signal();
    }
}
