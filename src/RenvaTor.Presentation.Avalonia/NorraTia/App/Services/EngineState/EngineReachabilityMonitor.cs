/*
 * Keeps a long-lived reachability verdict by running EngineReachabilityProjection.Describe on a
 * background worker. Each request bumps a revision counter, and a single worker keeps re-running
 * passes until one finishes with no newer request. The first pass subscribes to projection changes
 * and starts a periodic timer, so the elapsed patience is re-checked. A verdict that differs from
 * the stored one raises a version, and observers are told outside the lock. Disposal publishes
 * Retired at once, then a drain task waits for the worker before unsubscribing and disposing the
 * timer.
 */
using Microsoft.Extensions.Logging;

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Promotes <see cref="EngineReachabilityProjection"/> from a one-shot function to a long-lived value a host can
/// hold and observe.
///
/// One lazily created worker, a latest-wins <see cref="Reevaluate"/> mailbox, and no idle worker without a
/// pending request. A sample or a probe that failed outright is reported as
/// <see cref="EngineReachabilityVerdict.ReadFailed"/>; <see cref="LastFailure"/> keeps the exception for audit.
/// </summary>
public sealed class EngineReachabilityMonitor : IEngineReachability, IDisposable, IAsyncDisposable
{
    /// <summary>Re-evaluation period, so elapsed patience is noticed even without a projection change.</summary>
    public static readonly TimeSpan DefaultTick = TimeSpan.FromSeconds(2);

    readonly IEngineStateProjection _projection;
    readonly IEngineProcessLivenessProbe? _process;
    readonly TimeProvider _time;
    readonly TimeSpan _patience;
    readonly TimeSpan _period;
    readonly string? _target;
    readonly ILogger<EngineReachabilityMonitor>? _log;
    readonly object _gate = new();

    /// <summary>
    /// Raised by every request; the worker compares its snapshot with this to tell whether its pass
    /// is already outdated.
    /// </summary>
    long _requestedRevision;
    /// <summary>
    /// Raised only when the stored verdict actually changes, so handlers can tell a stale delivery
    /// from a current one.
    /// </summary>
    long _valueVersion;
    /// <summary>
    /// The pass in progress, shared by every caller waiting on it; null when no worker is running.
    /// </summary>
    Work? _work;
    bool _disposed;
    bool _subscriptionAttempted;
    bool _subscribed;
    bool _initialized;
    DateTimeOffset? _startedAt;
    ITimer? _timer;
    Task? _drain;
    Exception? _lastFailure;

    EngineReachabilityVerdict _current = EngineReachabilityVerdict.Starting;
    /// <summary>
    /// The last version whose handlers all ran without throwing. Starting at -1 means the first
    /// pass notifies even when its verdict equals Starting, since version 0 differs from -1.
    /// </summary>
    long _notifiedVersion = -1;

    public EngineReachabilityMonitor(
        IEngineStateProjection projection,
        IEngineProcessLivenessProbe? processLiveness = null,
        TimeProvider? timeProvider = null,
        TimeSpan? patience = null,
        string? connectionTarget = null,
        ILogger<EngineReachabilityMonitor>? logger = null,
        TimeSpan? tick = null)
    {
        ArgumentNullException.ThrowIfNull(projection);

        _projection = projection;
        _process = processLiveness;
        _time = timeProvider ?? TimeProvider.System;
        _patience = patience ?? EngineReachabilityProjection.DefaultPatience;
        _period = tick ?? DefaultTick;
        _target = connectionTarget;
        _log = logger;

        // Queue the first evaluation right away; until it completes, Current reads the Starting verdict.
        Reevaluate();
    }

    /// <summary>The current verdict. Does not touch the projection or the probe.</summary>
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

    /// <summary>The most recent failure; not cleared by later successes.</summary>
    public Exception? LastFailure => Volatile.Read(ref _lastFailure);

    public event EventHandler? Changed;

    public void Reevaluate()
    {
        lock (_gate)
        {
            // Unlike ReevaluateAsync, a request after disposal is silently ignored, which keeps
            // late timer and projection callbacks harmless.
            if (_disposed) return;
            _requestedRevision += 1;
            EnsureWorkLocked();
        }
    }

    public Task ReevaluateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _requestedRevision += 1;
            // Cancelling abandons only this wait; the pass itself keeps running.
            return EnsureWorkLocked().WaitAsync(cancellationToken);
        }
    }

    Task EnsureWorkLocked()
    {
        // When a worker already exists, the raised revision alone makes its loop run another pass;
        // the captured instance lets RunWorker complete exactly this Work.
        if (_work is null)
        {
            _work = new Work();
            var current = _work;
            _ = Task.Run(() => RunWorker(current));
        }
        return _work.Completion.Task;
    }

    void InitializeSources()
    {
        // If a step below throws, _initialized stays false and the next pass retries; _subscribed
        // prevents a second subscription, and ??= keeps the first start time.
        if (_initialized) return;

        if (!_subscribed)
        {
            // Undoes any registration left by an earlier attempt whose subscription threw after
            // the flag was set.
            RemoveProjectionRegistration();
            _subscriptionAttempted = true;
            _projection.Changed += OnProjectionChanged;
            _subscribed = true;
        }

        _startedAt ??= _time.GetUtcNow();

        // A zero or negative tick creates no timer, so elapsed patience is only noticed on
        // projection changes or explicit requests.
        if (_period > TimeSpan.Zero)
        {
            _timer = _time.CreateTimer(
                _ => Reevaluate(),
                state: null,
                dueTime: _period,
                period: _period);
        }
        _initialized = true;
    }

    void RunWorker(Work work)
    {
        try
        {
            while (true)
            {
                long requested;
                bool disposedNow;
                lock (_gate)
                {
                    requested = _requestedRevision;
                    disposedNow = _disposed;
                }

                // Once disposed, sources are not read and the pass publishes Retired.
                EngineReachabilityVerdict next = EngineReachabilityVerdict.Retired;
                if (!disposedNow)
                {
                    try
                    {
                        InitializeSources();
                        var view = _projection.Current;
                        var process = _process?.Liveness ?? EngineProcessLiveness.Unknown;
                        // InitializeSources, just above, has already set _startedAt.
                        var elapsed = _time.GetUtcNow() - _startedAt!.Value;
                        next = EngineReachabilityProjection.Describe(view, process, elapsed, _patience, _target);
                    }
                    catch (Exception failure)
                    {
                        Volatile.Write(ref _lastFailure, failure);
                        next = EngineReachabilityVerdict.ReadFailed;
                    }
                }

                EngineReachabilityVerdict previous;
                long version;
                bool notify;
                lock (_gate)
                {
                    // A request that arrived during the read discards this result and starts over,
                    // so only the latest request's answer is published.
                    if (requested != _requestedRevision) continue;

                    previous = _current;
                    // A disposal that happened during the read overrides the computed verdict.
                    SetCurrentLocked(_disposed ? EngineReachabilityVerdict.Retired : next);
                    version = _valueVersion;
                    // Also true when an earlier delivery of this same version had a throwing
                    // handler, so that delivery is retried.
                    notify = _notifiedVersion != version;
                }

                if (notify)
                {
                    // Only a reachability TRANSITION is an audit event, not every two-second tick that
                    // merely re-composes the same answer.
                    if (previous != next)
                    {
                        try
                        {
                            _log?.LogInformation(
                                "Engine reachability {Previous} to {Current} ({Message}).",
                                previous.Kind, next.Kind, next.Message ?? "no banner");
                        }
                        catch (Exception logFailure)
                        {
                            Volatile.Write(ref _lastFailure, logFailure);
                        }
                    }
                    // Runs outside the lock, so handlers may read Current or call Reevaluate
                    // without deadlocking.
                    NotifyObservers(version);
                }

                lock (_gate)
                {
                    // A request made during notification, including one from a handler, forces
                    // another pass instead of completing.
                    if (requested != _requestedRevision) continue;
                    // Clearing _work and completing under the lock means any later request either
                    // joins this worker or starts a new one.
                    _work = null;
                    work.Completion.TrySetResult();
                    return;
                }
            }
        }
        catch (Exception failure)
        {
            // After an unexpected failure, waiters get the exception, and the next request starts
            // a fresh worker.
            Volatile.Write(ref _lastFailure, failure);
            lock (_gate)
            {
                SetCurrentLocked(_disposed ? EngineReachabilityVerdict.Retired : EngineReachabilityVerdict.ReadFailed);
                _work = null;
                work.Completion.TrySetException(failure);
            }
        }
    }

    void SetCurrentLocked(EngineReachabilityVerdict next)
    {
        // Records compare by value, so an equal verdict leaves the version unchanged and triggers
        // no notification.
        if (_current == next) return;
        _current = next;
        _valueVersion += 1;
    }

    void NotifyObservers(long version)
    {
        var handlers = Changed;
        bool complete = true;
        if (handlers is not null)
        {
            foreach (EventHandler handler in handlers.GetInvocationList())
            {
                lock (_gate)
                {
                    // A newer value has been published; its own pass delivers it, and returning
                    // here leaves this version unmarked.
                    if (_valueVersion != version) return;
                }
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (Exception failure)
                {
                    // Later handlers still run, but the version stays un-notified, so the next
                    // pass notifies every handler again.
                    complete = false;
                    Volatile.Write(ref _lastFailure, failure);
                }
            }
        }

        if (complete)
        {
            lock (_gate)
            {
                if (_valueVersion == version) _notifiedVersion = version;
            }
        }
    }

    void OnProjectionChanged(object? sender, EventArgs e)
    {
        // Re-evaluate rather than delivering a value: this monitor OWNS the composition with the clock and
        // the probe, so a raw projection value must never reach Current.
        Reevaluate();
    }

    void RemoveProjectionRegistration()
    {
        // Nothing to undo if subscribing was never attempted.
        if (!_subscriptionAttempted) return;
        _projection.Changed -= OnProjectionChanged;
        _subscriptionAttempted = false;
        _subscribed = false;
    }

    public void Dispose()
    {
        Task worker;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Makes a running worker throw away its in-flight result.
            _requestedRevision += 1;
            SetCurrentLocked(EngineReachabilityVerdict.Retired);
            // Guarantees a worker pass that publishes Retired and tells observers, even when no
            // worker was running.
            worker = EnsureWorkLocked();
            _drain = Task.Run(() => DrainCoreAsync(worker));
        }
    }

    async Task DrainCoreAsync(Task worker)
    {
        Exception? failure = null;
        try
        {
            // A worker failure is recorded but does not skip unsubscribing or disposing the timer.
            await worker.ConfigureAwait(false);
        }
        catch (Exception worked)
        {
            failure = worked;
        }

        try
        {
            RemoveProjectionRegistration();
        }
        catch (Exception unsubscribed)
        {
            // Only the first failure is kept and rethrown.
            failure ??= unsubscribed;
        }

        // Read without the lock, but the worker that sets it has finished by this point.
        if (_timer is not null)
        {
            try
            {
                await _timer.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception disposed)
            {
                failure ??= disposed;
            }
        }

        if (failure is not null)
        {
            Volatile.Write(ref _lastFailure, failure);
            // The failure reaches DrainAsync and DisposeAsync callers; Dispose does not observe
            // it.
            throw failure;
        }
    }

    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        // Dispose starts draining even when the caller abandons the wait, because an explicit drain may live
        // in another owner that can lose interest first.
        Dispose();
        lock (_gate)
        {
            // Non-null because the first Dispose call sets it under the same lock.
            return _drain!.WaitAsync(cancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // DrainAsync returns after disposal has begun. Awaiting that join is how IAsyncDisposable drains the
        // worker and timer-handler path instead of merely requesting it.
        await DrainAsync().ConfigureAwait(false);
    }

    sealed class Work
    {
        /// <summary>
        /// Keeps awaiting callers' continuations from running inline while the worker holds the
        /// lock in TrySetResult.
        /// </summary>
        internal readonly TaskCompletionSource Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
