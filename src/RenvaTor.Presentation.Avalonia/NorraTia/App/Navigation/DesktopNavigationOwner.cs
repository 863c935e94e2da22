/*
 * Decides which desktop screen is shown: the main menu view, or a surface leased from a catalog
 * registration, with only one transition admitted at a time. Public requests check the target,
 * scope and lifecycle flags under _gate, then run TransitionAsync on the thread pool. That method
 * creates or reuses a lease, asks the departing surface for a departure reservation, activates the
 * target, publishes a new immutable Snapshot, and then commits or aborts the reservation. Lease
 * Changed events drive a coalescing refresh loop that republishes the title and end-session flag.
 * Closing cancels and awaits running work, requires every owned lease to release, and retires
 * them; cleanup that cannot be undone sets _failedCleanup, which blocks both navigation and
 * closing from then on.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Navigation;

/// <summary>
/// The reason for leaving the current screen, carried to the departing surface in a
/// DesktopDepartureRequest. Transfer comes from NavigateFromAsync and Close only from
/// CloseOwnedAsync; EndSession also needs the reservation to release.
/// </summary>
public enum DesktopDepartureKind
{
    Navigate,
    Transfer,
    Back,
    EndSession,
    Close,
}

public sealed partial class DesktopNavigationOwner : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Screen state replaced as a whole, so a reader never pairs the control of one screen with the
    /// title of another. A null LeaseId means the menu is shown, and Back drives ShowBackBar.
    /// </summary>
    private sealed record Snapshot(
        Control Control,
        string Title,
        bool Back,
        bool CanEnd,
        Guid? LeaseId,
        string? Refusal
    );

    /// <summary>
    /// Bookkeeping for one owned lease, keyed by the registration's lifetime key so a later
    /// navigation to the same key reuses the lease. Its mutable fields are filled step by step in
    /// TransitionAsync.
    /// </summary>
    private sealed class Entry(string key, IDesktopSurfaceLease lease)
    {
        internal string Key { get; } = key;
        internal IDesktopSurfaceLease Lease { get; } = lease;
        /// <summary>
        /// Read from the lease after creation; Guid.Empty or a value shared with another entry is
        /// rejected as an identity collision.
        /// </summary>
        internal Guid LeaseId;
        internal Control? Control;
        /// <summary>
        /// Set before the handler is attached, so RetireAsync still tries to detach it if
        /// CreateView throws afterwards.
        /// </summary>
        internal bool Subscribed;
        /// <summary>
        /// The last activation handed to this lease. NavigateFromAsync compares a caller's
        /// activation to it by reference, and CloseOwnedAsync uses its Scope.
        /// </summary>
        internal DesktopSurfaceActivation? Activation;
    }

    /// <summary>
    /// Guards the lifecycle flags, _active, _operation, the refresh counters and _lastFailure.
    /// </summary>
    private readonly object _gate = new();
    private readonly MainMenuViewModel _menu;
    private readonly DesktopSurfaceCatalog _catalog;
    private readonly IDesktopScopeSource _scope;
    private readonly DesktopUiWork _ui = new();
    /// <summary>
    /// Leases kept alive across navigations. Leaving a screen removes its entry only when the
    /// reservation disposition is Release and retirement succeeds.
    /// </summary>
    private readonly Dictionary<string, Entry> _owned = new(StringComparer.Ordinal);
    /// <summary>
    /// Reservations begun but not yet disposed. PrepareAsync adds them, and FinishReservationAsync
    /// removes one only after it is disposed successfully.
    /// </summary>
    private readonly List<IDesktopDepartureReservation> _reservations = [];
    private readonly Control _menuView;
    /// <summary>
    /// Cancellation source of the running transition, which RequestCloseAsync cancels; it is null
    /// when no transition is running.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// The most recent transition or close task, awaited by closing and DrainAsync.
    /// </summary>
    private Task _work = Task.CompletedTask;
    private Task _refresh = Task.CompletedTask;
    /// <summary>
    /// _busy admits one transition at a time, _closing marks a close in progress, and _closed is
    /// final. _failedCleanup is sticky and refuses all later navigation and closing.
    /// _refreshRunning keeps a single refresh loop.
    /// </summary>
    private bool _busy, _closing, _closed, _failedCleanup, _refreshRunning;
    /// <summary>
    /// Incremented for each Changed event, so the refresh loop can tell whether events arrived
    /// during its pass.
    /// </summary>
    private long _refreshRevision;
    /// <summary>
    /// Shared close task, so concurrent close requests await the same outcome.
    /// </summary>
    private Task<DesktopNavigationResult>? _close;
    private Entry? _active;
    /// <summary>
    /// Current snapshot. Publish writes it on the UI thread, and other threads read it through
    /// Volatile without taking _gate.
    /// </summary>
    private Snapshot _view;
    private Exception? _lastFailure;

    public DesktopNavigationOwner(
        MainMenuViewModel menu,
        DesktopSurfaceCatalog catalog,
        IDesktopScopeSource scope
    )
    {
        // Must be called on the UI thread because it builds the menu view control.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        _menu = menu ?? throw new ArgumentNullException(nameof(menu));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _menuView = new Views.MainMenuView { DataContext = menu };
        // Starts on the menu, with no back bar, no end-session, no lease and no refusal.
        _view = new(_menuView, "RenvaTor", false, false, null, null);
    }

    /// <summary>
    /// Each Publish replaces the whole record, so one read gives a consistent set of screen fields.
    /// </summary>
    private Snapshot View => Volatile.Read(in _view);
    public Control Current => View.Control;
    public string CurrentTitle => View.Title;
    public bool ShowBackBar => View.Back;
    public bool CanEndSession => View.CanEnd;
    public Guid? ActiveLeaseId => View.LeaseId;
    public string? Refusal => View.Refusal;
    public bool HasRefusal => Refusal is not null;
    /// <summary>
    /// Only the most recent recorded exception; each later failure overwrites it. DisposeAsync
    /// attaches it as the inner exception.
    /// </summary>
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
    /// <summary>
    /// Leaves whatever screen is active, if any, for the requested target.
    /// </summary>
    public Task<DesktopNavigationResult> NavigateAsync(
        MainMenuActionRequest request,
        CancellationToken cancellationToken = default
    ) => RequestAsync(DesktopDepartureKind.Navigate, request, null, cancellationToken);

    /// <summary>
    /// Accepted only while the given activation is, by reference, the one the active surface
    /// received and its scope is still current, so a stale screen cannot redirect navigation.
    /// </summary>
    public Task<DesktopNavigationResult> NavigateFromAsync(
        DesktopSurfaceActivation exactSourceActivation,
        MainMenuActionRequest request,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(exactSourceActivation);
        return RequestAsync(
            DesktopDepartureKind.Transfer,
            request,
            exactSourceActivation,
            cancellationToken
        );
    }

    /// <summary>
    /// A null target means the transition ends with no active entry and republishes the menu.
    /// </summary>
    public Task<DesktopNavigationResult> BackAsync(
        CancellationToken cancellationToken = default
    ) => RequestAsync(DesktopDepartureKind.Back, null, null, cancellationToken);

    /// <summary>
    /// The generated command discards the task. Observe only swallows faults, so refusals reach the
    /// user through the Refusal property instead.
    /// </summary>
    [RelayCommand]
    private void BackToMenu() => Observe(BackAsync());

    [RelayCommand]
    private void EndSession() => Observe(EndSessionAsync());

    public Task<DesktopNavigationResult> EndSessionAsync(
        CancellationToken cancellationToken = default
    ) => RequestAsync(DesktopDepartureKind.EndSession, null, null, cancellationToken);

    /// <summary>
    /// Runs every cheap check synchronously and returns refusals as completed tasks; only an
    /// admitted request starts background work. The caller's token only abandons the wait at the
    /// end. The transition itself is cancelled only through _operation, when closing.
    /// </summary>
    private Task<DesktopNavigationResult> RequestAsync(
        DesktopDepartureKind kind,
        MainMenuActionRequest? target,
        DesktopSurfaceActivation? emitter,
        CancellationToken cancellationToken
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The admission is captured now, so later IsCurrent checks can tell whether the menu has
        // since withdrawn this action.
        var admission = target is null ? null : _menu.CaptureAdmission(target);
        if (
            target is not null
            && (
                admission is null
                || !_catalog.TryGet(
                    target,
                    out _
                )
            )
        )
        {
            return Task.FromResult(
                DesktopNavigationResult.Refused("This screen is not available in the current workspace.")
            );
        }

        DesktopScope scope;
        try
        {
            // Scope capture happens outside the lock. A false result or a thrown exception becomes
            // the same refusal, and only the exception is recorded.
            if (!_scope.TryCapture(out scope))
                return Task.FromResult(
                    DesktopNavigationResult.Refused("Workspace identity is unavailable.")
                );
        }
        catch (Exception error)
        {
            RecordFailure(error);
            return Task.FromResult(
                DesktopNavigationResult.Refused("Workspace identity is unavailable.")
            );
        }

        lock (_gate)
        {
            // Closing and unfinished cleanup are checked before busy, so a closing workspace
            // reports that reason even while a transition runs.
            if (_closed || _closing || _failedCleanup)
                return Task.FromResult(
                    DesktopNavigationResult.Refused(
                        "The workspace is closing or retains unfinished cleanup."
                    )
                );
            if (_busy)
                return Task.FromResult(
                    DesktopNavigationResult.Refused("Another screen transition is still running.")
                );
            // Both the activation and its scope must match by reference. If the workspace scope
            // has since been replaced, an otherwise matching activation is refused.
            if (emitter is not null && (!ReferenceEquals(_active?.Activation, emitter) || !ReferenceEquals(scope, emitter.Scope)))
                return Task.FromResult(
                    DesktopNavigationResult.Refused("The originating screen is no longer current.")
                );
            // Relies on the last published CanEnd, which the refresh loop keeps up to date from
            // the lease.
            if (kind == DesktopDepartureKind.EndSession && !View.CanEnd)
                return Task.FromResult(
                    DesktopNavigationResult.Refused("The current screen cannot end a session.")
                );
            // The source is taken under the same lock that sets _busy, so the transition leaves
            // exactly the entry that was active at admission.
            var source = _active;
            _busy = true;
            _operation = new();
            var lifetime = _operation;
            // Any exception, including one from cleanup in TransitionAsync's finally, is recorded
            // and turned into a published refusal. Cancellation gets its own message.
            var work = Task.Run(async () =>
            {
                try
                {
                    return await TransitionAsync(kind, target, admission, scope, source, lifetime.Token)
                        .ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    RecordFailure(error);
                    return await RefuseAsync(
                            error is OperationCanceledException
                                ? "The screen transition was cancelled."
                                : "The screen transition failed. Recovery state is still owned by this workspace."
                        )
                        .ConfigureAwait(false);
                }
                finally
                {
                    // _busy is cleared before the token source is disposed. A close that cancels
                    // it in between sees ObjectDisposedException, which RequestCloseAsync ignores.
                    lock (_gate)
                    {
                        _busy = false;
                        _operation = null;
                    }
                    lifetime.Dispose();
                }
            });
            // Stored so that RequestCloseAsync and DrainAsync wait for this transition.
            _work = work;
            Observe(work);
            // If the caller's token fires, only this wait ends; the transition keeps running and
            // still owns its state.
            return work.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Returns false once closing. Otherwise the scope source must still return the same scope
    /// object by reference, and the menu must still accept any admission. It is called between
    /// awaited steps to catch changes during the awaits.
    /// </summary>
    private bool IsCurrent(DesktopScope scope, MainMenuActionAdmission? admission)
    {
        lock (_gate)
            if (_closing || _closed)
                return false;
        return _scope.TryCapture(out var current)
            && ReferenceEquals(scope, current)
            && (admission is null || _menu.IsCurrent(admission));
    }

    /// <summary>
    /// Performs the steps in order: acquire or reuse the lease, reserve the departure, activate,
    /// switch the snapshot, then commit. Each check between awaits can end with a refusal. The
    /// finally undoes what it can: before the snapshot switch it aborts the reservation and retires
    /// a lease it created. After the switch, an unfinished reservation cannot be aborted, so it
    /// only marks _failedCleanup.
    /// </summary>
    private async Task<DesktopNavigationResult> TransitionAsync(
        DesktopDepartureKind kind,
        MainMenuActionRequest? target,
        MainMenuActionAdmission? admission,
        DesktopScope scope,
        Entry? source,
        CancellationToken cancellationToken
    )
    {
        Entry? candidate = null;
        var created = false;
        IDesktopDepartureReservation? reservation = null;
        // Built once; its object identity is what NavigateFromAsync later compares against.
        DesktopSurfaceActivation? activation = target is null
            ? null
            : new(target, scope);
        // Becomes true only at the moment the snapshot switches, and decides which way the finally
        // cleans up.
        var adopted = false;
        try
        {
            if (!IsCurrent(scope, admission))
                return await RefuseAsync("Workspace identity changed. Choose the screen again.")
                    .ConfigureAwait(false);

            if (target is not null)
            {
                _catalog.TryGet(target, out var registration);
                // An existing lease for the same lifetime key is reused; created stays false, so a
                // failed transition leaves that lease owned.
                if (!_owned.TryGetValue(registration.LifetimeKey, out candidate))
                {
                    // The factory result must be non-null and not already owned. The entry joins
                    // _owned before its LeaseId is read, so a later failure here still retires it
                    // through the finally.
                    await _ui.RunAsync(async () =>
                    {
                        var acquired = await registration.CreateAsync(cancellationToken);
                        ArgumentNullException.ThrowIfNull(acquired);
                        if (_owned.Values.Any(entry => ReferenceEquals(entry.Lease, acquired)))
                            throw new InvalidOperationException(
                                "desktop_surface_factory_returned_existing_owner"
                            );
                        candidate = new(registration.LifetimeKey, acquired);
                        _owned.Add(registration.LifetimeKey, candidate);
                        created = true;
                    })
                        .ConfigureAwait(false);

                    var lease = candidate!.Lease;
                    candidate.LeaseId = await _ui.ReadAsync(() => lease.LeaseId).ConfigureAwait(false);
                    // Throwing here leaves created true, so the finally retires the new lease.
                    if (candidate.LeaseId == Guid.Empty
                        || _owned.Values.Any(entry => entry != candidate
                            && (entry.LeaseId == candidate.LeaseId || ReferenceEquals(entry.Lease, lease))))
                        throw new InvalidOperationException("desktop_surface_identity_collision");

                    // Subscribed is set before attaching the handler. A null view throws after the
                    // handler is attached, and the finally detaches it during retirement.
                    await _ui.ReadAsync(() =>
                    {
                        candidate.Subscribed = true;
                        lease.Changed += OnSurfaceChanged;
                        candidate.Control = lease.CreateView()
                            ?? throw new InvalidOperationException("desktop_surface_view_missing");
                        return true;
                    })
                        .ConfigureAwait(false);
                }
            }

            // Lease creation awaited, so cancellation, closing and scope are checked again before
            // the departing surface is contacted.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrent(scope, admission))
                return await RefuseAsync("Workspace identity changed. Choose the screen again.")
                    .ConfigureAwait(false);

            if (source is not null)
            {
                // A disposition equal to the enum's default value counts as a refusal. The
                // reservation stays non-null, so the finally aborts and disposes it.
                reservation = await PrepareAsync(source, kind, target, scope, cancellationToken)
                    .ConfigureAwait(false);
                if (reservation.Disposition == default)
                    return await RefuseAsync(
                            reservation.Refusal ?? "The current screen needs attention before leaving."
                        )
                        .ConfigureAwait(false);
                // Ending a session needs the source to release outright; any other accepted
                // disposition is refused and aborted.
                if (kind == DesktopDepartureKind.EndSession
                    && reservation.Disposition != DesktopDepartureDisposition.Release)
                    return await RefuseAsync(
                            reservation.Refusal ?? "The session has not acknowledged completion."
                        )
                        .ConfigureAwait(false);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!IsCurrent(scope, admission))
                return await RefuseAsync("Workspace identity changed. Choose the screen again.")
                    .ConfigureAwait(false);
            // The target is activated before anything is published. A menu target has no candidate
            // and skips this step.
            if (candidate is not null)
                await _ui.RunAsync(() => candidate.Lease.ActivateAsync(activation!, cancellationToken))
                    .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The swap runs inside one UI callback: read the lease's view, check once more, set
            // _active and adopted under the lock, then publish. A false result, from a scope
            // change or a close, becomes a refusal with nothing adopted.
            if (!await _ui.ReadAsync(() =>
            {
                var view = candidate?.Lease.Current;
                if (!IsCurrent(scope, admission))
                    return false;
                lock (_gate)
                {
                    if (_closing || _closed)
                        return false;
                    _active = candidate;
                    if (candidate is not null)
                        candidate.Activation = activation;
                    adopted = true;
                }
                Publish(
                    new(
                        candidate?.Control ?? _menuView,
                        view?.Title ?? "RenvaTor",
                        candidate is not null,
                        view?.CanEndSession ?? false,
                        candidate?.LeaseId,
                        null
                    )
                );
                return true;
            }).ConfigureAwait(false))
                return await RefuseAsync("Workspace identity changed. Choose the screen again.")
                    .ConfigureAwait(false);

            // The commit happens after the new screen is visible. If the disposition is Release,
            // the source lease is retired unless it is the same entry as the candidate, as when
            // navigating to the same lifetime key; with other dispositions the source stays in
            // _owned for reuse.
            if (reservation is not null)
            {
                await _ui.RunAsync(() => reservation.CommitAsync(CancellationToken.None))
                    .ConfigureAwait(false);
                var release = reservation.Disposition == DesktopDepartureDisposition.Release;
                await FinishReservationAsync(reservation, abort: false).ConfigureAwait(false);
                // Cleared so the finally does not treat a finished reservation as pending.
                reservation = null;
                if (release && source is not null && !ReferenceEquals(source, candidate))
                    await RetireAsync(source).ConfigureAwait(false);
            }
            return DesktopNavigationResult.Accepted;
        }
        finally
        {
            // Cleanup failures are collected and thrown as one AggregateException, which replaces
            // any result; RequestAsync then records it and refuses.
            var cleanup = new List<Exception>();
            if (reservation is not null)
            {
                // Adopted with a pending reservation means commit or finishing failed after the
                // switch; aborting would contradict the visible screen, so cleanup is marked
                // unfinished.
                if (adopted)
                    lock (_gate)
                        _failedCleanup = true;
                else
                    try
                    {
                        await FinishReservationAsync(reservation, abort: true).ConfigureAwait(false);
                    }
                    catch (Exception cleanupError)
                    {
                        cleanup.Add(cleanupError);
                    }
            }
            // Only a lease created by this transition and never shown is retired; reused leases
            // stay owned.
            if (!adopted && created && candidate is not null)
                try
                {
                    await RetireAsync(candidate).ConfigureAwait(false);
                }
                catch (Exception cleanupError)
                {
                    cleanup.Add(cleanupError);
                }
            if (cleanup.Count != 0)
                throw new AggregateException("desktop_transition_cleanup_failed", cleanup);
        }
    }

    /// <summary>
    /// Builds the departure request; for Close, CurrentScope is the scope captured at close time,
    /// which may be null, and otherwise the transition's scope. The reservation is tracked before
    /// it is validated, so one with a wrong source LeaseId or an undefined disposition is still
    /// aborted by the catch before the exception is rethrown.
    /// </summary>
    private async Task<IDesktopDepartureReservation> PrepareAsync(
        Entry source,
        DesktopDepartureKind kind,
        MainMenuActionRequest? target,
        DesktopScope scope,
        CancellationToken cancellationToken,
        DesktopScope? currentCloseScope = null
    )
    {
        IDesktopDepartureReservation? reservation = null;
        try
        {
            await _ui.RunAsync(async () =>
            {
                var request = new DesktopDepartureRequest(kind, source.LeaseId, target, scope)
                {
                    SourceActivation = source.Activation,
                    CurrentScope = kind == DesktopDepartureKind.Close ? currentCloseScope : scope,
                };
                reservation = await source.Lease.BeginDepartureAsync(request, cancellationToken);
                ArgumentNullException.ThrowIfNull(reservation);
                _reservations.Add(reservation);
                if (
                    reservation.SourceLeaseId != source.LeaseId
                    || !Enum.IsDefined(reservation.Disposition)
                )
                    throw new InvalidOperationException("desktop_departure_identity_invalid");
            })
                .ConfigureAwait(false);
            return reservation!;
        }
        catch
        {
            // If BeginDepartureAsync itself throws, nothing was assigned and there is nothing to
            // abort.
            if (reservation is not null)
                await FinishReservationAsync(reservation, abort: true).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Aborts first when asked, then disposes. The reservation leaves _reservations only after both
    /// succeed; any failure sets _failedCleanup and rethrows, leaving it tracked.
    /// </summary>
    private async Task FinishReservationAsync(
        IDesktopDepartureReservation reservation,
        bool abort
    )
    {
        try
        {
            if (abort)
                await _ui.RunAsync(() => reservation.AbortAsync(CancellationToken.None))
                    .ConfigureAwait(false);
            await _ui.RunAsync(() => reservation.DisposeAsync().AsTask()).ConfigureAwait(false);
            _reservations.Remove(reservation);
        }
        catch
        {
            lock (_gate)
                _failedCleanup = true;
            throw;
        }
    }

    /// <summary>
    /// Tries both to detach the handler and to dispose the lease, even if the first step fails. The
    /// entry leaves _owned only when both succeed; otherwise cleanup is marked unfinished and all
    /// failures are thrown together.
    /// </summary>
    private async Task RetireAsync(Entry entry)
    {
        var failures = new List<Exception>();
        if (entry.Subscribed)
            try
            {
                await _ui.ReadAsync(() =>
                {
                    entry.Lease.Changed -= OnSurfaceChanged;
                    return true;
                })
                    .ConfigureAwait(false);
                // Cleared only after a successful detach, so the flag keeps matching the real
                // subscription.
                entry.Subscribed = false;
            }
            catch (Exception error)
            {
                failures.Add(error);
            }

        try
        {
            await _ui.RunAsync(() => entry.Lease.DisposeAsync().AsTask()).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failures.Add(error);
        }

        if (failures.Count != 0)
        {
            lock (_gate)
                _failedCleanup = true;
            throw new AggregateException("desktop_surface_retirement_failed", failures);
        }

        _owned.Remove(entry.Key);
    }

    /// <summary>
    /// Can be raised on any thread. Each event increments the revision, but a loop is started only
    /// when none is running; a running loop sees the newer revision and makes another pass.
    /// </summary>
    private void OnSurfaceChanged(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            if (_closing || _closed)
                return;
            _refreshRevision++;
            if (_refreshRunning)
                return;
            _refreshRunning = true;
            _refresh = Task.Run(RefreshLoopAsync);
            Observe(_refresh);
        }
    }

    /// <summary>
    /// Republishes until a whole pass ran with no new event. For example, the revision is 1 when
    /// the loop reads it and three events arrive during the UI pass: the revision becomes 4, the
    /// comparison fails, one more pass reads 4, and the loop stops if nothing else arrived.
    /// </summary>
    private async Task RefreshLoopAsync()
    {
        try
        {
            while (true)
            {
                long revision;
                lock (_gate)
                {
                    if (_closing || _closed)
                    {
                        _refreshRunning = false;
                        return;
                    }
                    revision = _refreshRevision;
                }

                await _ui.ReadAsync(() =>
                {
                    Entry? current;
                    lock (_gate)
                    {
                        if (_closing || _closed)
                            return false;
                        current = _active;
                    }
                    if (current is null)
                        return true;
                    var view = current.Lease.Current;
                    // Only the title and end-session flag follow the lease; the control, lease id
                    // and any refusal are kept.
                    Publish(View with { Title = view.Title, CanEnd = view.CanEndSession });
                    return true;
                })
                    .ConfigureAwait(false);

                lock (_gate)
                {
                    // The comparison and the clearing of _refreshRunning share the lock with the
                    // increment, so an event arriving just before the loop stops still starts a
                    // new loop.
                    if (revision == _refreshRevision)
                    {
                        _refreshRunning = false;
                        return;
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Clearing the flag lets the next Changed event start a fresh loop; the rethrown fault
            // is swallowed by Observe.
            RecordFailure(error);
            lock (_gate)
                _refreshRunning = false;
            throw;
        }
    }

    /// <summary>
    /// Idempotent: after a successful close it returns Accepted, and while closing every caller
    /// awaits the shared _close. The caller's token only ends that wait.
    /// </summary>
    public Task<DesktopNavigationResult> RequestCloseAsync(
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_closed)
                return Task.FromResult(DesktopNavigationResult.Accepted);
            if (_closing)
                return _close!.WaitAsync(cancellationToken);
            // Set under the lock, so new requests are refused and the running transition's
            // IsCurrent checks fail at its next step.
            _closing = true;
            // The pending tasks and token source are taken under the same lock, so the ones
            // awaited are exactly those running when closing began.
            var previous = _work;
            var refresh = _refresh;
            var operation = _operation;
            _close = Task.Run(async () =>
            {
                try
                {
                    Exception? cancellationFailure = null;
                    if (operation is not null)
                        try
                        {
                            // The transition may dispose its source just before this call;
                            // ObjectDisposedException then only means it had already finished.
                            await operation.CancelAsync().ConfigureAwait(false);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                        catch (Exception error)
                        {
                            cancellationFailure = error;
                        }
                    try
                    {
                        // Failures of earlier work are recorded but do not stop the close;
                        // CloseOwnedAsync decides from ownership state.
                        await Task.WhenAll(previous, refresh).ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        RecordFailure(error);
                    }
                    if (cancellationFailure is not null)
                        RecordFailure(cancellationFailure);
                    return await CloseOwnedAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    RecordFailure(error);
                    return await RefuseAsync(
                            "The workspace still owns unfinished cleanup. It remains open."
                        )
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Always cleared. After a refused close the workspace accepts navigation
                    // again, unless cleanup was marked unfinished.
                    lock (_gate)
                        _closing = false;
                }
            });
            // Replaces _work so that DrainAsync waits for the close.
            _work = _close;
            Observe(_close);
            return _close.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Works in two phases. First every owned entry prepares a Close departure, and any disposition
    /// other than Release refuses and aborts all prepared reservations. Then all are committed,
    /// finished and retired before the menu is published and _closed is set.
    /// </summary>
    private async Task<DesktopNavigationResult> CloseOwnedAsync()
    {
        lock (_gate)
            if (_failedCleanup)
                return DesktopNavigationResult.Refused(
                    "Recovery ownership needs attention before this workspace can close."
                );

        var reservations = new List<IDesktopDepartureReservation>();
        var committed = new HashSet<IDesktopDepartureReservation>(
            ReferenceEqualityComparer.Instance
        );
        try
        {
            var owned = _owned.Values.ToArray();

            // Captured only when there are leases to ask; a failure is recorded and leaves the
            // scope null for the departure requests.
            DesktopScope? closeScope = null;
            if (owned.Length != 0)
                try
                {
                    if (_scope.TryCapture(out var current))
                        closeScope = current;
                }
                catch (Exception error)
                {
                    RecordFailure(error);
                }

            foreach (var entry in owned)
            {
                // An owned entry that was never activated cannot be asked to depart; throwing here
                // ends in a refused close.
                var activation = entry.Activation
                    ?? throw new InvalidOperationException("desktop_surface_activation_missing");
                // Each departure is requested with the scope the entry was activated in; the scope
                // captured at close time goes to CurrentScope.
                var reservation = await PrepareAsync(
                        entry,
                        DesktopDepartureKind.Close,
                        null,
                        activation.Scope,
                        CancellationToken.None,
                        closeScope
                    )
                    .ConfigureAwait(false);
                reservations.Add(reservation);
                if (reservation.Disposition != DesktopDepartureDisposition.Release)
                    return await RefuseAsync(
                            reservation.Refusal ?? "A retained screen needs attention before closing."
                        )
                        .ConfigureAwait(false);
            }

            foreach (var reservation in reservations)
            {
                // Added before CommitAsync, so a commit that throws partway is treated as
                // committed and is never aborted.
                committed.Add(reservation);
                await _ui.RunAsync(() => reservation.CommitAsync(CancellationToken.None))
                    .ConfigureAwait(false);
            }
            // A copy is iterated because finished reservations are removed, and the finally then
            // skips them.
            foreach (var reservation in reservations.ToArray())
            {
                await FinishReservationAsync(reservation, abort: false).ConfigureAwait(false);
                reservations.Remove(reservation);
            }

            var retirement = new List<Exception>();
            // Every entry is attempted, and all failures are reported together.
            foreach (var entry in _owned.Values.ToArray())
                try
                {
                    await RetireAsync(entry).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    retirement.Add(error);
                }

            if (retirement.Count != 0)
                throw new AggregateException("desktop_close_cleanup_failed", retirement);

            // The menu is published and _closed set in the same UI callback, after all leases are
            // gone.
            await _ui.ReadAsync(() =>
            {
                lock (_gate)
                {
                    _active = null;
                    _closed = true;
                }
                Publish(new(_menuView, "RenvaTor", false, false, null, null));
                return true;
            })
                .ConfigureAwait(false);
            return DesktopNavigationResult.Accepted;
        }
        finally
        {
            // Committed reservations left behind can no longer be aborted and mark cleanup as
            // unfinished; uncommitted ones are aborted, and failures are aggregated.
            var cleanup = new List<Exception>();
            foreach (var reservation in reservations)
                if (committed.Contains(reservation))
                {
                    lock (_gate)
                        _failedCleanup = true;
                }
                else
                    try
                    {
                        await FinishReservationAsync(reservation, abort: true).ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        cleanup.Add(error);
                    }
            if (cleanup.Count != 0)
                throw new AggregateException("desktop_close_preparation_cleanup_failed", cleanup);
        }
    }

    /// <summary>
    /// Waits for the task and refresh loop current when called; work started after that is not
    /// included.
    /// </summary>
    public Task DrainAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
            return Task.WhenAll(_work, _refresh).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A refused close becomes an InvalidOperationException carrying the refusal text and
    /// LastFailure. Draining runs only after a successful close.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        var result = await RequestCloseAsync().ConfigureAwait(false);
        if (!result.Success)
            throw new InvalidOperationException(result.Refusal, LastFailure);
        await DrainAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// UI thread only, because it publishes; it publishes only when a refusal is actually shown.
    /// </summary>
    public void ClearRefusal()
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        if (View.Refusal is not null)
            Publish(View with { Refusal = null });
    }

    /// <summary>
    /// Keeps the current screen and only adds the refusal text, then returns the same text as the
    /// result.
    /// </summary>
    private async Task<DesktopNavigationResult> RefuseAsync(string refusal)
    {
        await _ui.ReadAsync(() =>
        {
            Publish(View with { Refusal = refusal });
            return true;
        })
            .ConfigureAwait(false);
        return DesktopNavigationResult.Refused(refusal);
    }

    /// <summary>
    /// Requires the UI thread. Any field of the snapshot may change, so change notifications are
    /// raised for every derived property after the write.
    /// </summary>
    private void Publish(Snapshot snapshot)
    {
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        Volatile.Write(ref _view, snapshot);
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(CurrentTitle));
        OnPropertyChanged(nameof(ShowBackBar));
        OnPropertyChanged(nameof(CanEndSession));
        OnPropertyChanged(nameof(ActiveLeaseId));
        OnPropertyChanged(nameof(Refusal));
        OnPropertyChanged(nameof(HasRefusal));
    }

    /// <summary>
    /// Keeps only the latest failure.
    /// </summary>
    private void RecordFailure(Exception error)
    {
        lock (_gate)
            _lastFailure = error;
    }

    /// <summary>
    /// The continuation runs only for faulted tasks and reads Exception, which marks the fault
    /// observed. Awaiters of the original task are unaffected.
    /// </summary>
    private static void Observe(Task work) =>
        _ = work.ContinueWith(
            done => done.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default
        );
}
