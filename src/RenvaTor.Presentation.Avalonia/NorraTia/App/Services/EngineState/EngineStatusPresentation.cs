/*
 * Keeps a UI-bound copy of an engine reachability verdict in step with an optional source. Reads
 * happen on one background worker, and results reach the UI through a caller-supplied dispatcher.
 * The constructor, the source's Changed event, RefreshAsync and freed capacity each record a
 * request under _gate and start the worker if it is idle. The worker samples the source and wraps
 * a changed verdict in a Publication for the dispatcher. Publish applies the verdict and raises
 * PropertyChanged only while no newer revision exists. Failures are recorded in LastFailure and
 * retried after short delays, and Dispose makes the worker unsubscribe and complete DrainAsync.
 */
using System.ComponentModel;

namespace NorraTia.App.Services.EngineState;

public sealed class EngineStatusPresentation : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Each publication raises PropertyChanged once per name here, in this order, to each listener,
    /// so a new bindable property that reads Current is refreshed only if it is listed.
    /// </summary>
    private static readonly string[] Properties = ["Current", "IsVisible",
        "Message", "ReasonToken", "Severity", "LastFailure"];
    /// <summary>
    /// Indexed by _automaticRetries: after successive failed passes the worker waits 250 ms, then
    /// 500 ms, then 1 s.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(1)
    ];

    private readonly IEngineReachability? _source;
    /// <summary>
    /// Posts an action to the UI context and returns a receipt task; the worker awaits it before
    /// choosing whether to retry.
    /// </summary>
    private readonly Func<Action, Task> _dispatch;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards every mutable field below; listeners, the dispatcher and the source's event accessors
    /// are invoked outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Publications whose dispatcher call has not yet returned a receipt, thrown or run its action;
    /// at UnknownSubmissionLimit entries the worker stops publishing and sets _capacityBlocked.
    /// </summary>
    private readonly HashSet<Publication> _unknownSubmissions = new();
    private const int UnknownSubmissionLimit = 4;
    /// <summary>
    /// Completes when retirement has run, and faults if detaching from the source failed.
    /// </summary>
    private readonly TaskCompletionSource _drained = NewCompletion();
    /// <summary>
    /// Awaited by RefreshAsync callers; it is replaced when a worker is claimed or a retry wait
    /// begins, and completed when the worker idles, starts waiting or retires.
    /// </summary>
    private TaskCompletionSource _work = NewCompletion();
    /// <summary>
    /// Non-null only while the worker sleeps between retries; completing it ends the sleep early.
    /// </summary>
    private TaskCompletionSource? _retryWake;
    private bool _capacityBlocked;
    private PropertyChangedEventHandler? _propertyChanged;
    private EngineReachabilityVerdict _current;
    private Exception? _lastFailure;
    /// <summary>
    /// Increased by source changes, by refreshes that do not join a running pass, and by capacity
    /// releases; a pass or publication holding an older value is abandoned.
    /// </summary>
    private long _revision;
    /// <summary>
    /// Increased per recorded failure; a mismatch with _notifiedFailureVersion forces an unchanged
    /// verdict to be republished.
    /// </summary>
    private long _failureVersion;
    private long _notifiedFailureVersion;
    /// <summary>
    /// True only after a current publication reached every listener without error.
    /// </summary>
    private bool _notified;
    private bool _workerRunning;
    private bool _requested;
    private int _automaticRetries;
    /// <summary>
    /// Set before attaching the handler, so a partial or failed attach is still detached later.
    /// </summary>
    private bool _subscriptionAttempted;
    private bool _subscribed;
    private bool _disposed;

    /// <summary>
    /// Accepts a fire-and-forget dispatcher; TrackLegacy turns it into one whose task completes
    /// after the posted action has run.
    /// </summary>
    public EngineStatusPresentation(
        IEngineReachability? source,
        Action<Action> dispatch,
        TimeProvider? timeProvider = null)
        : this(source, TrackLegacy(dispatch), timeProvider)
    {
    }

    public EngineStatusPresentation(
        IEngineReachability? source,
        Func<Action, Task> dispatch,
        TimeProvider? timeProvider = null)
    {
        _source = source;
        _dispatch = dispatch
            ?? throw new ArgumentNullException(nameof(dispatch));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // With no source there is nothing to read, so the first verdict is ReadFailed.
        _current = source is null
            ? EngineReachabilityVerdict.ReadFailed
            : EngineReachabilityVerdict.Starting;
        // Construction already starts a background pass that subscribes and samples.
        Request(sourceChanged: true);
    }

    public EngineReachabilityVerdict Current
    {
        get
        {
            lock (_gate)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// Each of these takes the lock separately, so two reads can see different verdicts if a
    /// publication lands between them.
    /// </summary>
    public bool IsVisible => !Current.IsClear;

    public string Message => Current.Message;

    public string ReasonToken => Current.ReasonToken;

    public EngineStateBannerSeverity Severity => Current.Severity;

    public Exception? LastFailure
    {
        get
        {
            lock (_gate)
            {
                return _lastFailure;
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
            lock (_gate)
            {
                // Handlers added after Dispose are dropped, because no further notifications will
                // run.
                if (!_disposed)
                {
                    _propertyChanged += value;
                }
            }
        }
        remove
        {
            lock (_gate)
            {
                _propertyChanged -= value;
            }
        }
    }

    /// <summary>
    /// Completes when the worker next idles, enters a retry wait or retires, which is not always
    /// after a fresh read; it faults with ObjectDisposedException after Dispose, and cancelling
    /// only stops the wait.
    /// </summary>
    public Task RefreshAsync(
        CancellationToken cancellationToken = default)
    {
        var refresh = Request(sourceChanged: false);
        return cancellationToken.CanBeCanceled
            ? refresh.WaitAsync(cancellationToken)
            : refresh;
    }

    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        return cancellationToken.CanBeCanceled
            ? _drained.Task.WaitAsync(cancellationToken)
            : _drained.Task;
    }

    public void Dispose()
    {
        bool worker;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _requested = false;
            // The Retired verdict is stored without notifying, since the listeners are cleared in
            // the same step.
            _current = EngineReachabilityVerdict.Retired;
            _propertyChanged = null;
            _retryWake?.TrySetResult();
            // When no worker is running, one is started solely to unsubscribe and settle the
            // drain; a running worker instead sees _disposed at its next loop check.
            worker = !_workerRunning;
            if (worker)
            {
                ClaimWorker();
            }
        }

        if (worker)
        {
            Start();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return new ValueTask(_drained.Task);
    }

    private Task Request(bool sourceChanged)
    {
        bool start;
        Task completion;
        lock (_gate)
        {
            if (_disposed)
            {
                // Source changes after disposal are dropped silently, while an explicit refresh
                // reports the disposal.
                return sourceChanged
                    ? Task.CompletedTask
                    : Task.FromException(
                        new ObjectDisposedException(nameof(
                            EngineStatusPresentation)));
            }

            // A refresh during an active pass joins that pass; source changes, idle starts and
            // refreshes during a retry wait force a new pass and make older publications stale.
            if (sourceChanged || !_workerRunning || _retryWake is not null)
            {
                _requested = true;
                _revision++;
            }

            if (!sourceChanged)
            {
                _retryWake?.TrySetResult();
            }

            start = !_workerRunning;
            if (start)
            {
                // A newly started worker gets the full set of automatic retries again.
                _automaticRetries = 0;
                ClaimWorker();
            }

            completion = _work.Task;
        }

        if (start)
        {
            Start();
        }

        return completion;
    }

    private void ClaimWorker()
    {
        _workerRunning = true;
        _work = NewCompletion();
    }

    private void Start()
    {
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                bool cleanup;
                // The pass clears _requested first, so a request that arrives during the pass sets
                // it again and causes one more pass instead of being lost.
                lock (_gate)
                {
                    cleanup = _disposed;
                    if (!cleanup && !_requested)
                    {
                        _workerRunning = false;
                        _work.TrySetResult();
                        return;
                    }

                    _requested = false;
                }

                if (cleanup)
                {
                    CompleteRetirement(Unsubscribe());
                    return;
                }

                var subscribed = EnsureSubscribed();
                // A null source is not treated as failing: it yields ReadFailed without retries.
                var sourceFailed = _source is not null && !subscribed;
                long revision;
                lock (_gate)
                {
                    if (_disposed) continue;
                    revision = _revision;
                }

                EngineReachabilityVerdict sampled;
                try
                {
                    sampled = !subscribed
                        ? EngineReachabilityVerdict.ReadFailed
                        : _source!.Current ?? throw new InvalidOperationException(
                            "engine_status_source_returned_null");
                }
                catch (Exception failure)
                {
                    RecordFailure(failure);
                    sourceFailed = true;
                    sampled = EngineReachabilityVerdict.ReadFailed;
                }

                Publication? publication = null;
                lock (_gate)
                {
                    // A stale sample is dropped; whatever bumped the revision also set _requested,
                    // so the loop reads again.
                    if (_disposed || revision != _revision)
                    {
                        continue;
                    }

                    // Publishes when the verdict differs, when the last publication did not fully
                    // reach listeners, or when a failure was recorded since; a repeated verdict
                    // after a clean delivery dispatches nothing.
                    if (_current != sampled || !_notified
                        || _notifiedFailureVersion != _failureVersion)
                    {
                        // The pass stops here; with _requested clear the worker idles until
                        // ReleaseUnknownSubmission restarts it.
                        if (_unknownSubmissions.Count
                            >= UnknownSubmissionLimit)
                        {
                            _capacityBlocked = true;
                            continue;
                        }

                        _capacityBlocked = false;
                        publication = new Publication(
                            revision,
                            sampled,
                            _failureVersion);
                        _unknownSubmissions.Add(publication);
                    }
                }

                if (publication is not null)
                {
                    await DispatchAsync(publication)
                        .ConfigureAwait(false);
                }

                lock (_gate)
                {
                    if (_disposed || revision != _revision)
                    {
                        continue;
                    }
                }

                // A clean pass resets the retry count, and the next iteration idles unless another
                // request came in.
                if (!sourceFailed && publication?.Failure is null)
                {
                    _automaticRetries = 0;
                    continue;
                }

                // After three failed passes the waits were 250 ms, 500 ms and 1 s; a fourth
                // failure skips waiting, and the worker idles with _requested clear.
                if (_automaticRetries < RetryDelays.Length)
                {
                    var delay = RetryDelays[_automaticRetries++];
                    lock (_gate)
                    {
                        if (_unknownSubmissions.Count
                            >= UnknownSubmissionLimit)
                        {
                            _capacityBlocked = true;
                            continue;
                        }
                    }

                    await WaitForRetryAsync(delay)
                        .ConfigureAwait(false);
                }
                publication = null;
            }
        }
        catch (Exception failure)
        {
            // An unexpected loop failure retires the instance, and the drain task carries it
            // together with any unsubscribe failure.
            RecordFailure(failure);
            Dispose();
            CompleteRetirement(Combine(failure, Unsubscribe()));
        }
    }

    /// <summary>
    /// Completes the current _work so refresh callers are not held through the delay. It then
    /// sleeps until the timer fires or a refresh or Dispose completes the wake source. Afterwards
    /// it requests another pass unless disposed.
    /// </summary>
    private async Task WaitForRetryAsync(TimeSpan delay)
    {
        var wake = NewCompletion();
        var timerDone = NewCompletion();
        lock (_gate)
        {
            if (_disposed) return;
            _retryWake = wake;
            _work.TrySetResult();
            _work = NewCompletion();
        }

        var timer = _timeProvider.CreateTimer(
            static state => ((TaskCompletionSource)state!).TrySetResult(),
            timerDone,
            delay,
            Timeout.InfiniteTimeSpan);
        Exception? failure = null;
        try
        {
            await Task.WhenAny(wake.Task, timerDone.Task)
                .ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
        }

        // The timer is disposed before any failure is rethrown, and ExceptionDispatchInfo keeps
        // the original stack trace.
        await timer.DisposeAsync().ConfigureAwait(false);
        if (failure is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo
                .Capture(failure)
                .Throw();
        }

        lock (_gate)
        {
            _retryWake = null;
            if (!_disposed)
            {
                _requested = true;
            }
        }
    }

    private bool EnsureSubscribed()
    {
        if (_source is null)
        {
            return false;
        }

        bool attempted;
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            if (_subscribed)
            {
                return true;
            }

            attempted = _subscriptionAttempted;
        }

        // An earlier attempt that never finished is detached first, so the handler is not attached
        // twice; if detaching throws, this pass reports failure.
        if (attempted && Unsubscribe() is not null)
        {
            return false;
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            _subscriptionAttempted = true;
        }

        try
        {
            _source.Changed += OnSourceChanged;
            lock (_gate)
            {
                _subscribed = true;
            }

            return true;
        }
        catch (Exception failure)
        {
            RecordFailure(failure);
            return false;
        }
    }

    /// <summary>
    /// Returns null if nothing was attempted or detaching worked; otherwise the failure is returned
    /// and the flags stay set, so a later call tries again.
    /// </summary>
    private Exception? Unsubscribe()
    {
        lock (_gate)
        {
            if (!_subscriptionAttempted)
            {
                return null;
            }
        }

        try
        {
            _source!.Changed -= OnSourceChanged;
            lock (_gate)
            {
                _subscriptionAttempted = false;
                _subscribed = false;
            }
            return null;
        }
        catch (Exception failure)
        {
            RecordFailure(failure);
            return failure;
        }
    }

    /// <summary>
    /// Final worker step: it releases the worker flag and RefreshAsync waiters, drops outstanding
    /// submissions and settles DrainAsync.
    /// </summary>
    private void CompleteRetirement(Exception? cleanupFailure)
    {
        lock (_gate)
        {
            _workerRunning = false;
            _retryWake = null;
            _unknownSubmissions.Clear();
            _work.TrySetResult();
            if (cleanupFailure is null)
            {
                _drained.TrySetResult();
                return;
            }

            _drained.TrySetException(cleanupFailure);
            // Reading Exception marks the fault as observed even if nobody awaits DrainAsync.
            _ = _drained.Task.Exception;
        }
    }
    private void OnSourceChanged(object? sender, EventArgs args)
    {
        Request(sourceChanged: true);
    }

    /// <summary>
    /// Waits until both the dispatcher receipt and any Publish call have finished. The queued
    /// action holds only a weak reference, so a pending UI action does not keep this instance
    /// alive.
    /// </summary>
    private async Task DispatchAsync(Publication publication)
    {
        Task? submission = null;
        Exception? failure = null;
        var weakOwner = new WeakReference<EngineStatusPresentation>(this);

        try
        {
            submission = _dispatch(() =>
            {
                if (weakOwner.TryGetTarget(out var owner))
                {
                    owner.Publish(publication);
                }
            });
            if (submission is null)
            {
                throw new InvalidOperationException(
                    "engine_status_dispatch_receipt_missing");
            }

            // With a receipt in hand the submission is no longer unknown; a later removal by
            // Publish finds nothing.
            lock (_gate)
            {
                _unknownSubmissions.Remove(publication);
            }

            await submission.ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
            // A dispatch that threw or gave no receipt will not be answered, so it no longer
            // counts toward the limit.
            lock (_gate)
            {
                _unknownSubmissions.Remove(publication);
            }
        }

        lock (_gate)
        {
            publication.DispatchFinished = true;
            // The receipt finished but the action never ran, so Publish will return early; this
            // side finishes the publication and counts it as undelivered unless disposed.
            if (publication.State == PublicationState.Queued)
            {
                publication.State = PublicationState.Finished;
                if (!_disposed && failure is null)
                {
                    failure = new InvalidOperationException(
                        "engine_status_dispatch_not_delivered");
                }
            }

            // A cancelled receipt after disposal is not recorded as a failure.
            if (!_disposed || failure is not OperationCanceledException)
            {
                publication.Failure = Combine(publication.Failure, failure);
            }

            CompletePublication(publication);
        }

        // If Publish is still notifying listeners, this waits for its finally block.
        await publication.Completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// The task completes after the action runs, even if the action throws, so it never faults; if
    /// the dispatcher never runs the action, the task never completes.
    /// </summary>
    private static Func<Action, Task> TrackLegacy(Action<Action> dispatch)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        return action =>
        {
            var completed = NewCompletion();
            dispatch(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    completed.TrySetResult();
                }
            });
            return completed.Task;
        };
    }

    /// <summary>
    /// If this removal frees a worker that stopped at the limit, it forces a new pass and starts
    /// the worker when idle.
    /// </summary>
    private void ReleaseUnknownSubmission(Publication publication)
    {
        bool start = false;
        lock (_gate)
        {
            if (_unknownSubmissions.Remove(publication)
                && _capacityBlocked && !_disposed)
            {
                _capacityBlocked = false;
                _requested = true;
                _revision++;
                start = !_workerRunning;
                if (start)
                {
                    ClaimWorker();
                }
            }
        }

        if (start)
        {
            Start();
        }
    }
    /// <summary>
    /// Runs on the dispatcher's context. The verdict is applied only if the publication is still
    /// queued and current. Every listener is then notified for each name, with disposal and
    /// revision rechecked before each call. Listener exceptions are collected without skipping
    /// later listeners.
    /// </summary>
    private void Publish(Publication publication)
    {
        ReleaseUnknownSubmission(publication);
        PropertyChangedEventHandler? handler;
        lock (_gate)
        {
            if (publication.State != PublicationState.Queued)
            {
                return;
            }

            if (_disposed || publication.Revision != _revision)
            {
                publication.State = PublicationState.Finished;
                CompletePublication(publication);
                return;
            }

            publication.State = PublicationState.Running;
            publication.Admitted = true;
            _current = publication.Verdict;
            // Stays false until CompletePublication confirms a clean, current delivery, so the
            // next pass repeats an interrupted one.
            _notified = false;
            handler = _propertyChanged;
        }

        Exception? listenerFailure = null;
        try
        {
            if (handler is not null)
            {
                foreach (var property in Properties)
                {
                    var args = new PropertyChangedEventArgs(property);
                    foreach (PropertyChangedEventHandler listener
                        in handler.GetInvocationList())
                    {
                        lock (_gate)
                        {
                            if (_disposed || publication.Revision
                                != _revision)
                            {
                                // The finally block still finishes the publication, but
                                // CompletePublication will not mark it notified because it is
                                // superseded.
                                return;
                            }
                        }

                        try
                        {
                            listener(this, args);
                        }
                        catch (Exception failure)
                        {
                            listenerFailure = Combine(
                                listenerFailure,
                                failure);
                        }
                    }
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                publication.Failure = Combine(
                    publication.Failure,
                    listenerFailure);
                publication.State = PublicationState.Finished;
                CompletePublication(publication);
            }
        }
    }

    /// <summary>
    /// Called under _gate. Completes a publication once, only after both the dispatch side and the
    /// Publish side are finished. A failure is recorded, which makes the next pass publish again; a
    /// clean, applied, current delivery marks the verdict as notified.
    /// </summary>
    private void CompletePublication(Publication publication)
    {
        if (!publication.DispatchFinished
            || publication.State != PublicationState.Finished
            || publication.Completed)
        {
            return;
        }

        publication.Completed = true;
        var failure = publication.Failure;
        if (failure is not null)
        {
            RecordFailure(failure);
        }
        else if (publication.Admitted && !_disposed
            && publication.Revision == _revision)
        {
            _notified = true;
            _notifiedFailureVersion = publication.FailureVersion;
        }

        publication.Completion.TrySetResult();
    }

    /// <summary>
    /// Callers may already hold _gate, and C# locks are re-entrant; the version bump makes the next
    /// pass republish so LastFailure watchers are told.
    /// </summary>
    private void RecordFailure(Exception error)
    {
        lock (_gate)
        {
            _lastFailure = error;
            _failureVersion++;
            _notified = false;
        }
    }

    /// <summary>
    /// Returns whichever is non-null, or an AggregateException of both; repeated calls nest
    /// aggregates.
    /// </summary>
    private static Exception? Combine(Exception? first, Exception? second)
    {
        return first is null
            ? second
            : second is null
            ? first
            : new AggregateException(first, second);
    }

    /// <summary>
    /// Asynchronous continuations mean that completing these sources inside _gate never runs
    /// awaiting code while the lock is held.
    /// </summary>
    private static TaskCompletionSource NewCompletion() => new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private enum PublicationState
    {
        Queued,
        Running,
        Finished
    }

    /// <summary>
    /// Revision and FailureVersion capture the state at sampling time; State follows the Publish
    /// side, DispatchFinished the receipt side, and Completion is set when both are done.
    /// </summary>
    private sealed class Publication
    {
        internal readonly long Revision;
        internal readonly EngineReachabilityVerdict Verdict;
        internal readonly long FailureVersion;
        internal readonly TaskCompletionSource Completion = NewCompletion();
        internal PublicationState State;
        /// <summary>
        /// Set only when the verdict was actually copied into _current.
        /// </summary>
        internal bool Admitted;
        internal bool DispatchFinished;
        internal bool Completed;
        internal Exception? Failure;

        public Publication(
            long revision,
            EngineReachabilityVerdict verdict,
            long failureVersion)
        {
            Revision = revision;
            Verdict = verdict;
            FailureVersion = failureVersion;
        }
    }
}
