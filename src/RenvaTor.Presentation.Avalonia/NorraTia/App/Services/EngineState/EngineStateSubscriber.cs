using Microsoft.Extensions.Logging;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Keeps an <see cref="EngineStateProjectionCache"/> a replica of the engine's state: seed
/// from a snapshot, long-poll the event log window, fold. It holds the only write path into the
/// cache; view models read it and bind to it. Three checks keep the replica honest: the epoch
/// check catches an engine restart, the gap flag catches a lapsed cursor, and the periodic
/// re-snapshot is the backstop beneath both.
/// Backoff: a failed contact or a held step is retried every <see cref="ContactRetryDelay"/>.
/// Logging: the first contact failure of a streak is information (a slow engine start is
/// routine); recovery is logged only after a failure streak, and healthy steady-state steps
/// do not log at all.
/// Notifications produced by the cache are invoked outside the subscriber's lock and only
/// while the run that produced them is still the current one.
/// </summary>
public sealed class EngineStateSubscriber : IDisposable, IAsyncDisposable
{
    // The long-poll horizon.
    public const int LongPollTimeoutMs = 8000;

    public static readonly TimeSpan SafetyResnapshotInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan ContactRetryDelay = TimeSpan.FromSeconds(2);

    private readonly IEngineStateTransport _transport;
    private readonly EngineStateProjectionCache _cache;
    private readonly TimeProvider _time;
    private readonly TimeSpan _safetyInterval;
    private readonly ILogger<EngineStateSubscriber>? _log;
    private SubscriptionRun? _run;
    private bool _disposed;
    private global::System.Exception? _lastFailure;

    public global::System.Exception? LastFailure => Volatile.Read(ref _lastFailure);

    private readonly object _gate = new();
    private Task _lastDrain = Task.CompletedTask;
    private bool _needSnapshot = true;
    private long _cursor;
    private string? _epoch;
    private DateTimeOffset? _lastSnapshotAt;
    private bool _healthyBaselineLogged;
    private int _consecutiveContactFailures;

    public EngineStateSubscriber(
        IEngineStateTransport transport,
        EngineStateProjectionCache cache,
        TimeProvider? timeProvider = null,
        TimeSpan? safetyResnapshotInterval = null,
        ILogger<EngineStateSubscriber>? logger = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _time = timeProvider ?? TimeProvider.System;
        _safetyInterval = safetyResnapshotInterval ?? SafetyResnapshotInterval;
        _log = logger;
    }

    private void LogOutcome(EngineStatePumpOutcome outcome)
    {
        if (_log is null)
        {
            return;
        }

        if (outcome == EngineStatePumpOutcome.ContactFailed)
        {
            // The streak counter is only updated when a logger is present, and only the loop
            // thread calls this method, so it needs no lock.
            _consecutiveContactFailures++;
            // One information line per failure STREAK, not per attempt — the
            // retry cadence is ContactRetryDelay, so an every-attempt line would
            // flood the log.
            if (_consecutiveContactFailures == 1)
            {
                _log.LogInformation(
                    "Engine-state contact failed; retrying every {Delay}. The engine may still be starting.",
                    ContactRetryDelay);
            }

            return;
        }

        if (_consecutiveContactFailures > 0)
        {
            _log.LogInformation(
                "Engine-state contact restored after {Failures} consecutive failures; outcome now {Outcome}.",
                _consecutiveContactFailures,
                outcome);
            _consecutiveContactFailures = 0;
            // Recovery counts as the baseline line, so the next healthy steady-state step stays
            // silent.
            _healthyBaselineLogged = true;
        }
        else if (!_healthyBaselineLogged || outcome is not (EngineStatePumpOutcome.CaughtUp or EngineStatePumpOutcome.Applied))
        {
            // One ESTABLISHMENT line per subscriber, and every interesting transition
            // (gap / epoch-change / held cycles); healthy steady-state lines are not logged.
            _log.LogInformation(
                "Engine-state subscriber outcome {Outcome} (cursor {Cursor}).",
                outcome,
                Cursor);
            _healthyBaselineLogged = true;
        }
    }

    /// <summary>
    /// The last position folded. A restarted engine emits a different epoch, which the
    /// next poll detects.
    /// </summary>
    public long Cursor => Interlocked.Read(ref _cursor);

    /// <summary>The emitter epoch of the last applied snapshot, or null when none is held.</summary>
    public string? EmitterEpoch => Volatile.Read(ref _epoch);

    // ---------------------------------------------------------------------
    // lifecycle
    // ---------------------------------------------------------------------

    /// <summary>
    /// Starts the poll loop on the thread pool; the returned task is already complete.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A run that is still stopping has a cancelled token and a pending drain. Reusing it
            // would start a loop that ends at once.
            if (_run is { Stopping: true })
            {
                throw new InvalidOperationException("The previous engine-state subscription is still stopping.");
            }

            _run ??= new SubscriptionRun();
            if (_run.Loop is null)
            {
                var localRun = _run;
                // The run is captured locally so the loop checks against its own run, not whatever
                // _run holds later.
                _run.Loop = Task.Run(() => RunAsync(localRun));
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Cancels polling and waits for the current loop and any running pump to drain.
    /// Disposal and repeated stops share the same drain.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task drain;
        lock (_gate)
        {
            drain = BeginStopLocked();
        }

        // Cancelling this wait abandons only the wait. The drain keeps running and is handed back
        // to later stop and dispose calls.
        return drain.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Marks the current run as stopping, clears the cursor, epoch and cache, and starts
    /// one retained drain. All calls share the drain.
    /// </summary>
    private Task BeginStopLocked()
    {
        var run = _run;
        if (run is null)
        {
            // With no run, the last drain is returned so a repeated stop still waits for the
            // earlier shutdown to finish.
            return _lastDrain;
        }

        if (run.Drain is not null)
        {
            return run.Drain;
        }

        run.Stopping = true;
        Interlocked.Exchange(ref _cursor, 0);
        Volatile.Write(ref _epoch, null);
        _needSnapshot = true;
        _lastSnapshotAt = null;
        var withdrawn = _cache.ResetWithoutNotification();
        // Cursor, epoch and cache are cleared under the lock before the drain starts, so a later
        // StartAsync never resumes from the stopped run's position. The withdrawn notification
        // runs inside the drain, outside the lock.
        return _lastDrain = run.Drain = Task.Run(() => DrainRunAsync(run, withdrawn));
    }

    private async Task DrainRunAsync(SubscriptionRun run, Action? withdrawn)
    {
        // The cache's withdrawal callback is run on the thread pool and awaited with the loop and
        // the pump, so a slow subscriber to the cache cannot hold up cancellation.
        var notification = Task.Run(
            () =>
            {
                withdrawn?.Invoke();
            });

        try
        {
            try
            {
                await run.Source.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Cancel failures are recorded but do not stop the drain, so the source is still
                // disposed and _run is still cleared.
                Volatile.Write(ref _lastFailure, ex);
            }

            try
            {
                await Task.WhenAll(run.Loop ?? Task.CompletedTask, run.Pump ?? Task.CompletedTask, notification)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.Stopping)
            {
                // Requested shutdown drained cooperatively.
            }
            catch (Exception ex)
            {
                Volatile.Write(ref _lastFailure, ex);
            }
        }
        finally
        {
            run.Source.Dispose();
            lock (_gate)
            {
                // A new run can only be created once this one is cleared, because StartAsync
                // refuses while Stopping is set. The reference check still keeps a late drain from
                // clearing a run it does not own.
                if (ReferenceEquals(_run, run))
                {
                    _run = null;
                }
            }
        }
    }

    private bool IsCurrentLocked(SubscriptionRun run) =>
        !_disposed && !run.Stopping && ReferenceEquals(_run, run);

    private void NotifyIfCurrent(SubscriptionRun run, Action? notification)
    {
        lock (_gate)
        {
            if (!IsCurrentLocked(run))
            {
                return;
            }
        }

        notification?.Invoke();
    }

    private Task<EngineStatePumpOutcome> GetPumpLocked(SubscriptionRun run)
    {
        var pump = run.Pump;
        // One pump per run at a time. The loop and PumpOnceAsync share an unfinished pump instead
        // of starting a second one, so two polls never race on the cursor.
        if (pump is null || pump.IsCompleted)
        {
            run.Pump = Task.Run(() => PumpCoreAsync(run));
        }

        return run.Pump;
    }

    /// <summary>The poll loop. Each step is one pump; contact failures and held
    /// steps wait <see cref="ContactRetryDelay"/> before the next one instead of spinning.</summary>
    private async Task RunAsync(SubscriptionRun run)
    {
        while (true)
        {
            Task<EngineStatePumpOutcome> pump;
            EngineStatePumpOutcome outcome;
            lock (_gate)
            {
                if (!IsCurrentLocked(run))
                {
                    break;
                }

                pump = GetPumpLocked(run);
            }

            try
            {
                outcome = await pump.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.Stopping)
            {
                break;
            }
            catch (Exception ex)
            {
                // The loop never dies on a pump failure; only a stop ends it,
                // and then before any failure state or notification is published.
                Action? withdrawn;
                lock (_gate)
                {
                    // A failure after a stop began must not record a contact failure or notify,
                    // because the cache has already been reset for the stop.
                    if (!IsCurrentLocked(run))
                    {
                        break;
                    }

                    // Any unexpected pump exception is treated as lost contact, so the loop backs
                    // off and retries instead of ending.
                    withdrawn = _cache.NoteContactFailedWithoutNotification();
                }

                Volatile.Write(ref _lastFailure, ex);
                NotifyIfCurrent(run, withdrawn);
                outcome = EngineStatePumpOutcome.ContactFailed;
            }

            lock (_gate)
            {
                // A stop during the pump ends the loop before anything is logged, so the
                // failure-streak count does not grow after shutdown.
                if (!IsCurrentLocked(run))
                {
                    break;
                }
            }

            LogOutcome(outcome);

            if (outcome is EngineStatePumpOutcome.ContactFailed or EngineStatePumpOutcome.Held)
            {
                try
                {
                    // Only failures and held steps wait. CaughtUp, Applied, Gapped and
                    // EpochChanged loop at once, which lets a gap or epoch change get its repair
                    // snapshot right away. The long poll itself paces the steady state.
                    await Task.Delay(ContactRetryDelay, _time, run.Source.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    // ---------------------------------------------------------------------
    // one transaction
    // ---------------------------------------------------------------------

    /// <summary>
    /// One observe-verdict-apply transaction: a snapshot when one is due
    /// (start, epoch change, rejected fold, the safety timer), else one long poll.
    /// It returns the outcome instead of throwing on a contact failure, so tests drive it
    /// deterministically; the loop is the only caller that shapes it with backoff.
    /// </summary>
    internal Task<EngineStatePumpOutcome> PumpOnceAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_run is { Stopping: true })
            {
                throw new InvalidOperationException("The previous engine-state subscription is still stopping.");
            }

            _run ??= new SubscriptionRun();
            // This reuses the loop's pump when one is in flight. The wait token cancels only this
            // caller's wait, never the shared pump.
            return GetPumpLocked(_run).WaitAsync(cancellationToken);
        }
    }

    private async Task<EngineStatePumpOutcome> PumpCoreAsync(SubscriptionRun run)
    {
        bool snapshotDue;
        long cursor;
        lock (_gate)
        {
            if (!IsCurrentLocked(run))
            {
                // A stopped or replaced run must not touch the transport or the cache. Throwing
                // cancellation lets the loop's "when (run.Stopping)" filter end quietly.
                throw new OperationCanceledException();
            }

            // Any of the three conditions forces a snapshot: a pending request, the cache asking
            // for one, or the safety interval having passed. That interval is the backstop against
            // drift that neither the epoch check nor the gap flag detects.
            snapshotDue = _needSnapshot
                || _cache.RequiresSnapshot
                || SafetyResnapshotDue();
            cursor = _cursor;
        }

        // A step performs exactly one transport call: a snapshot when due, else a poll from the
        // cursor read under the lock. A null result from either call counts as a contact failure.
        var snapshot = snapshotDue
            ? await _transport.GetSnapshotAsync(run.Source.Token).ConfigureAwait(false)
            : null;
        var batch = snapshotDue
            ? null
            : await _transport.PollAsync(cursor, LongPollTimeoutMs, run.Source.Token)
                .ConfigureAwait(false);
        var now = _time.GetUtcNow();

        Action? notification;
        EngineStatePumpOutcome outcome;
        lock (_gate)
        {
            // The state is checked again after the await, because a stop or dispose during the
            // transport call has already reset the cache. Folding stale results into it would
            // bring back the withdrawn projection.
            if (!IsCurrentLocked(run))
            {
                throw new OperationCanceledException();
            }

            if (snapshotDue)
            {
                if (snapshot is null)
                {
                    notification = _cache.NoteContactFailedWithoutNotification();
                    outcome = EngineStatePumpOutcome.ContactFailed;
                }
                else
                {
                    // A null _epoch means no snapshot has been applied since start, stop or an
                    // epoch change, so the first snapshot never counts as a restart.
                    if (_epoch is not null
                        && !string.Equals(snapshot.EmitterEpoch, _epoch, StringComparison.Ordinal))
                    {
                        // The engine restarted since the last snapshot: drop the old
                        // projection before the new one is applied.
                        _cache.ResetWithoutNotification();
                    }

                    var snapshotFold = _cache.ApplySnapshotWithoutNotification(snapshot, now);
                    notification = snapshotFold.Notification;
                    // A rejected snapshot keeps _needSnapshot set, and epoch, cursor and timestamp
                    // keep their old values. The next step retries the snapshot after
                    // ContactRetryDelay.
                    _needSnapshot = !snapshotFold.Applied;
                    if (snapshotFold.Applied)
                    {
                        Volatile.Write(ref _epoch, snapshot.EmitterEpoch);
                        // NextSince from the snapshot is where the next poll resumes. Events
                        // before it are already part of the snapshot.
                        Interlocked.Exchange(ref _cursor, snapshot.NextSince);
                        _lastSnapshotAt = now;
                    }
                    outcome = snapshotFold.Applied ? EngineStatePumpOutcome.Applied : EngineStatePumpOutcome.Held;
                }
            }
            else if (batch is null)
            {
                notification = _cache.NoteContactFailedWithoutNotification();
                outcome = EngineStatePumpOutcome.ContactFailed;
            }
            else if (_epoch is not null
                && !string.Equals(batch.EmitterEpoch, _epoch, StringComparison.Ordinal))
            {
                // An emitter replaced while the transport was consulted: our cursor
                // indexes a log that no longer exists, and the projection we hold is
                // its past. Reset it; a snapshot is the repair.
                Interlocked.Exchange(ref _cursor, 0);
                Volatile.Write(ref _epoch, null);
                notification = _cache.ResetWithoutNotification();
                _needSnapshot = true;
                outcome = EngineStatePumpOutcome.EpochChanged;
            }
            else if (batch.Gap)
            {
                // The cursor stays put and the cache keeps the state it has until the next step's
                // snapshot replaces it. The missed events cannot be replayed from this log.
                notification = null;
                _needSnapshot = true;
                outcome = EngineStatePumpOutcome.Gapped;
            }
            else
            {
                // Every event in the batch - engine-state AND diagnostic - advances the
                // cursor; the fold sees only the engine-state kinds.
                var fold = _cache.ApplyEventsWithoutNotification(
                    EngineStateEventsOnly(batch.Events),
                    now);
                notification = fold.Notification;
                if (fold.Applied)
                {
                    // The cursor only advances on an applied fold. A rejected fold leaves it put
                    // and forces a snapshot, so no event is skipped. Diagnostic events advance the
                    // cursor even when they are filtered out of the fold.
                    Interlocked.Exchange(ref _cursor, batch.NextSince);
                }
                else
                {
                    _needSnapshot = true;
                }
                outcome = fold.Applied ? EngineStatePumpOutcome.CaughtUp : EngineStatePumpOutcome.Held;
            }
        }

        // Notifications are raised outside the lock, so handlers can read the subscriber or the
        // cache without deadlocking. They are dropped if a stop started after the lock was
        // released.
        NotifyIfCurrent(run, notification);
        return outcome;
    }

    /// <summary>
    /// True when no snapshot has been applied yet or the last one is at least the
    /// safety interval old.
    /// </summary>
    private bool SafetyResnapshotDue()
    {
        if (_lastSnapshotAt is not { } at)
        {
            return true;
        }
        // Example: with the default 15 s interval, a snapshot taken at 10:00:00 makes the next
        // step at or after 10:00:15 take a snapshot instead of a poll.
        return _time.GetUtcNow() - at >= _safetyInterval;
    }

    /// <summary>
    /// Only the engine-state kinds feed the projection and notification path;
    /// diagnostic kinds only advance the cursor.
    /// </summary>
    private static IReadOnlyList<EngineStateEvent> EngineStateEventsOnly(
        IReadOnlyList<EngineStateEvent> events)
    {
        List<EngineStateEvent>? kept = null;
        for (var i = 0; i < events.Count; i++)
        {
            if (EngineStateProjectionContract.IsEngineStateKind(events[i].Kind))
            {
                (kept ??= new List<EngineStateEvent>(events.Count)).Add(events[i]);
            }
        }

        // A batch with no engine-state events folds an empty list, which allocates nothing and
        // still lets the cursor advance.
        return kept ?? (IReadOnlyList<EngineStateEvent>)Array.Empty<EngineStateEvent>();
    }

    // ---------------------------------------------------------------------
    // disposal
    // ---------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        Task said;
        lock (_gate)
        {
            _disposed = true;
            said = BeginStopLocked();
        }
        await said.ConfigureAwait(false);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            // Synchronous disposal starts the stop but does not wait for it. The drain finishes on
            // the thread pool.
            BeginStopLocked();
        }
    }

    /// <summary>
    /// One started subscription: its poll loop, the current pump, the drain started
    /// by a stop, and the cancellation source shared by all of them.
    /// </summary>
    private sealed class SubscriptionRun
    {
        internal Task? Loop;
        internal Task<EngineStatePumpOutcome>? Pump;
        internal Task? Drain;
        internal bool Stopping;
        internal readonly CancellationTokenSource Source = new();
    }
}
