/*
 * Three leases that each place one panel inside the shell's window, and share one lifecycle
 * pattern. CreateView builds the control once and watches it join and leave the visual tree.
 * ActivateAsync marks a load as pending, and Load builds a fresh view model only once the control
 * is attached, then rebinds DataContext. BeginDepartureAsync answers the shell with a reservation
 * that either releases or refuses leaving, and DisposeAsync unhooks everything and can safely be
 * called again. The session surface also swaps a lobby and an operate console inside one
 * ContentControl and raises Changed so the shell rereads Current.
 */
using Avalonia.Controls;
using NorraTia.App.Services;
using NorraTia.App.Views;

namespace NorraTia.App.Navigation;

/// <summary>
/// Hosts a designed role panel inside the one shell window. It never reports an open dialog.
/// </summary>
public sealed class RolePanelSurface : IDesktopSurfaceLease
{
    /// <summary>
    /// Resolved through _resolver on every Load and passed to each new view model, so one surface
    /// always shows the same role.
    /// </summary>
    private readonly string _roleKey;
    private readonly string _displayName;
    private readonly IRolePanelCatalogResolver _resolver;
    private readonly Services.ICurrentLayoutContext? _layoutContext;
    /// <summary>
    /// Null until the first Load, then replaced by a new instance on every later load; DisposeAsync
    /// sets it back to null.
    /// </summary>
    private NorraTia.App.ViewModels.RolePanelViewModel? _model;
    private RolePanelView? _view;
    private bool _disposed;
    /// <summary>
    /// _pendingLoad and _attached together defer Load until the view is in the visual tree. An
    /// activation before attachment only sets _pendingLoad, and OnAttached performs the load later.
    /// </summary>
    private bool _pendingLoad;
    private bool _attached;

    public RolePanelSurface(
        string roleKey,
        string displayName,
        Services.IRolePanelCatalogResolver resolver,
        Services.ICurrentLayoutContext? layoutContext = null)
    {
        _roleKey = roleKey;
        _displayName = displayName;
        _resolver = resolver;
        _layoutContext = layoutContext;
        // A new Guid per instance; every reservation this surface returns carries it as
        // SourceLeaseId.
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    public DesktopSurfaceView Current => new(_displayName, CanEndSession: false);

    /// <summary>
    /// Subscriptions are discarded, so handlers never run. Current depends only on the display name
    /// fixed in the constructor, so there is nothing to announce.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    /// <summary>
    /// Builds the view only on the first call and returns the same instance afterwards. If no
    /// activation has loaded a model yet, it is bound to a null DataContext until Load sets one.
    /// </summary>
    public Control CreateView()
    {
        if (_view is null)
        {
            _view = new RolePanelView { DataContext = _model };
            _view.AttachedToVisualTree += OnAttached;
            _view.DetachedFromVisualTree += OnDetached;
        }
        return _view;
    }

    /// <summary>
    /// Each call rebuilds the model. If the view is attached, it loads now; otherwise OnAttached
    /// loads it. Calls after DisposeAsync throw instead of marking a load.
    /// </summary>
    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed)
        {
            throw new InvalidOperationException(_displayName + " has closed. Open it again.");
        }
        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads only when an activation is still waiting, so reattaching after a load keeps the
    /// existing model.
    /// </summary>
    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = true;
        if (_pendingLoad && !_disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = false;
    }

    /// <summary>
    /// Clearing _pendingLoad first stops a later attach from loading a second time. The catalog is
    /// resolved again on every call, so a reactivation picks up the resolver's current answer.
    /// </summary>
    private void Load()
    {
        _pendingLoad = false;
        _model = new NorraTia.App.ViewModels.RolePanelViewModel(
            _roleKey, _displayName, _resolver.Resolve(_roleKey), _layoutContext);
        if (_view is not null)
        {
            _view.DataContext = _model;
        }
    }

    public NorraTia.App.ViewModels.RolePanelViewModel? Model => _model;

    /// <summary>
    /// The property pattern is true both when no model exists and when IsDecisionBusy is false.
    /// Leaving is refused only while a loaded model is recording a decision.
    /// </summary>
    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(
            LeaseId,
            accepted: _model is not { IsDecisionBusy: true }));
    }

    /// <summary>
    /// Only the first call has an effect. It drops the model and unhooks the attach handlers, so a
    /// view that is later reattached cannot trigger a load, but the view instance itself is kept.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        _model = null;
        if (_view is not null)
        {
            _view.AttachedToVisualTree -= OnAttached;
            _view.DetachedFromVisualTree -= OnDetached;
            _view.DataContext = null;
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Its decision is fixed when it is built. Commit and abort have nothing to undo, so they only
    /// complete, and commit first observes cancellation.
    /// </summary>
    private sealed class Reservation : IDesktopDepartureReservation
    {
        private readonly Guid _leaseId;
        private readonly bool _accepted;

        public Reservation(Guid leaseId, bool accepted)
        {
            _leaseId = leaseId;
            _accepted = accepted;
        }

        public Guid SourceLeaseId => _leaseId;
        public DesktopDepartureDisposition Disposition =>
            _accepted ? DesktopDepartureDisposition.Release : DesktopDepartureDisposition.Refuse;
        public string? Refusal => _accepted
            ? null
            : "That decision is still being recorded. Try again in a moment.";
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        public Task AbortAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>
/// Hosts the lobby as a workspace. Entering operation swaps the operate console into the
/// same host; leaving the console reloads the lobby.
/// </summary>
public sealed class OpsSessionPanelSurface : IDesktopSurfaceLease
{
    private readonly Services.IOpsSessionCatalog _catalog;
    private readonly Services.ICurrentLayoutContext? _layoutContext;
    private readonly Services.ISessionContextCoordinator? _sessionContext;
    private readonly Services.IOpsReadinessCatalog? _readiness;
    private readonly Func<Services.IOpsSessionRealtime?>? _realtimeFactory;
    private readonly Services.ILayoutEditorCatalog? _editorCatalog;
    private readonly Services.ICtcPanelCatalog? _localState;
    private readonly Services.IMovableDeviceCatalog? _movableDevices;
    private readonly NativeSessionProfileChoice? _sessionProfile;
    private readonly Services.ITrainPlacementControl? _trainPlacement;
    private readonly Services.ViewerDisplayPreferences? _display;
    /// <summary>
    /// The lobby model and the console model are never both set. Load closes the console before
    /// building a lobby, and OnEnterOperate disposes the lobby before building a console.
    /// </summary>
    private NorraTia.App.ViewModels.OpsSessionPanelViewModel? _model;
    private NorraTia.App.ViewModels.OpsOperateConsoleViewModel? _console;
    private NorraTia.App.Views.OpsSessionPanelView? _view;
    private NorraTia.App.Views.OpsOperateConsoleView? _consoleView;
    /// <summary>
    /// The attach handlers are hooked on this host rather than on the two views. Swapping Content
    /// between lobby and console therefore does not clear _attached or trigger a load.
    /// </summary>
    private ContentControl? _host;
    private bool _disposed;
    private bool _pendingLoad;
    private bool _attached;

    public OpsSessionPanelSurface(
        Services.IOpsSessionCatalog catalog,
        Services.ICurrentLayoutContext? layoutContext = null,
        Services.ISessionContextCoordinator? sessionContext = null,
        Services.IOpsReadinessCatalog? readiness = null,
        Func<Services.IOpsSessionRealtime?>? realtimeFactory = null,
        Services.ILayoutEditorCatalog? editorCatalog = null,
        Services.ICtcPanelCatalog? localState = null,
        Services.IMovableDeviceCatalog? movableDevices = null,
        NativeSessionProfileChoice? sessionProfile = null,
        Services.ITrainPlacementControl? trainPlacement = null,
        Services.ViewerDisplayPreferences? display = null)
    {
        _catalog = catalog;
        _layoutContext = layoutContext;
        _sessionContext = sessionContext;
        _readiness = readiness;
        _realtimeFactory = realtimeFactory;
        _editorCatalog = editorCatalog;
        _localState = localState;
        _movableDevices = movableDevices;
        _sessionProfile = sessionProfile;
        _trainPlacement = trainPlacement;
        _display = display;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }

    /// <summary>
    /// While the console is open, its title is shown and ending the session is always offered.
    /// Otherwise it is offered only when a lobby exists and reports IsInSession.
    /// </summary>
    public DesktopSurfaceView Current =>
        _console is null
            ? new DesktopSurfaceView("Multiplayer Session", _model?.IsInSession ?? false)
            : new DesktopSurfaceView(_console.Title, CanEndSession: true);
    /// <summary>
    /// Raised when the console opens or closes and when the lobby's IsInSession changes. These are
    /// the transitions that alter Current.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Builds the lobby view and its host once. The host is what the shell places, and later swaps
    /// change only its Content.
    /// </summary>
    public Control CreateView()
    {
        if (_host is null)
        {
            _view = new NorraTia.App.Views.OpsSessionPanelView { DataContext = _model };
            _host = new ContentControl { Content = _view };
            _host.AttachedToVisualTree += OnAttached;
            _host.DetachedFromVisualTree += OnDetached;
        }
        return _host;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed)
        {
            throw new InvalidOperationException("The multiplayer lobby has closed. Open it again.");
        }
        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }
        return Task.CompletedTask;
    }

    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = true;
        if (_pendingLoad && !_disposed)
        {
            Load();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = false;
    }

    /// <summary>
    /// Closes any open console, then builds a new lobby, with a fresh realtime client from the
    /// factory on each call. The new model is subscribed and bound before the previous one is
    /// unsubscribed and disposed, so the view is never left bound to a disposed model.
    /// </summary>
    private void Load()
    {
        _pendingLoad = false;
        CloseConsole();
        var previous = _model;
        _model = new NorraTia.App.ViewModels.OpsSessionPanelViewModel(
            _catalog, _realtimeFactory?.Invoke(), _layoutContext, _sessionContext, readiness: _readiness);
        _model.PropertyChanged += OnModelChanged;
        _model.EnterOperateRequested += OnEnterOperate;
        if (_view is not null)
        {
            _view.DataContext = _model;
        }
        if (_host is not null)
        {
            // Puts the lobby view back into the host, in case the console view was showing.
            _host.Content = _view;
        }
        if (previous is not null)
        {
            previous.PropertyChanged -= OnModelChanged;
            previous.EnterOperateRequested -= OnEnterOperate;
            previous.Dispose();
        }
    }

    /// <summary>
    /// Replaces the lobby with the operate console, built from the realtime client and authority
    /// the lobby handed over. The lobby is unsubscribed and disposed first, so none of its events
    /// reach this surface once the console is shown.
    /// </summary>
    private void OnEnterOperate(object? sender, NorraTia.App.ViewModels.OpsEnterOperateArgs args)
    {
        if (_disposed)
        {
            return;
        }
        var lobby = _model;
        if (lobby is not null)
        {
            lobby.PropertyChanged -= OnModelChanged;
            lobby.EnterOperateRequested -= OnEnterOperate;
            lobby.Dispose();
            _model = null;
        }
        CloseConsole();
        // Server access is required only when the realtime client's composition policy is
        // ServerProjected.
        _console = new NorraTia.App.ViewModels.OpsOperateConsoleViewModel(
            args.Realtime, args.Authority, _editorCatalog, _layoutContext, _localState,
            movableDevices: _movableDevices,
            requireServerAccess:
                args.Realtime.AuthorityCompositionPolicy ==
                    Services.OpsAuthorityCompositionPolicy.ServerProjected,
            trainPlacement: _trainPlacement,
            display: _display);
        _console.LeaveRequested += OnConsoleLeft;
        _consoleView = new NorraTia.App.Views.OpsOperateConsoleView { DataContext = _console };
        if (_host is not null)
        {
            _host.Content = _consoleView;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// If the host is attached, the lobby is rebuilt at once. If not, only the console is closed,
    /// and because _pendingLoad stays true the lobby is built on the next attach. In the meantime
    /// both models are null.
    /// </summary>
    private void OnConsoleLeft(object? sender, EventArgs args)
    {
        if (_disposed)
        {
            return;
        }
        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }
        else
        {
            CloseConsole();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Can be called when nothing is open. The handler is removed before Dispose, so leaving the
    /// console cannot re-enter OnConsoleLeft.
    /// </summary>
    private void CloseConsole()
    {
        var open = _console;
        if (open is not null)
        {
            open.LeaveRequested -= OnConsoleLeft;
            open.Dispose();
            _console = null;
        }
        if (_consoleView is not null)
        {
            _consoleView.DataContext = null;
            _consoleView = null;
        }
    }

    /// <summary>
    /// Reacts only to IsInSession; every other property change is ignored. The sender is checked as
    /// a lobby because the handler can be attached to more than one lobby across loads.
    /// </summary>
    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (_disposed || args.PropertyName != nameof(NorraTia.App.ViewModels.OpsSessionPanelViewModel.IsInSession))
        {
            return;
        }
        // Joining holds the session profile; leaving releases it.
        if (_sessionProfile is not null &&
            sender is NorraTia.App.ViewModels.OpsSessionPanelViewModel lobby)
        {
            if (lobby.IsInSession)
            {
                _sessionProfile.Hold(lobby.ActiveSessionRichness);
            }
            else
            {
                _sessionProfile.Release();
            }
        }
        // Raised even when no session profile was supplied, because Current's CanEndSession
        // follows IsInSession.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Null while no lobby exists, for example before the first load or while the console is open.
    /// </summary>
    public Task? Ready => _model?.Ready;

    public NorraTia.App.ViewModels.OpsSessionPanelViewModel? Model => _model;
    public NorraTia.App.ViewModels.OpsOperateConsoleViewModel? Console => _console;

    /// <summary>
    /// With the console open, the answer is whatever the console's PrepareForNavigationAsync
    /// returns, and its LeaveError is the refusal text. Otherwise there are three cases: a busy
    /// lobby is refused without being asked, a missing lobby is accepted, and an idle lobby decides
    /// through its own PrepareForNavigationAsync. ConfigureAwait(true) resumes on the captured
    /// context.
    /// </summary>
    public async Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var open = _console;
        if (open is not null)
        {
            var left = await open.PrepareForNavigationAsync().ConfigureAwait(true);
            return new Reservation(LeaseId, left, open.LeaveError);
        }
        var accepted = _model is null || (!_model.IsBusy &&
            await _model.PrepareForNavigationAsync().ConfigureAwait(true));
        return new Reservation(LeaseId, accepted, _model?.Status);
    }

    /// <summary>
    /// Closes the console, then disposes the lobby and detaches the host and views. Setting Changed
    /// to null drops every subscriber, so nothing fires after disposal.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        CloseConsole();
        if (_model is not null)
        {
            _model.PropertyChanged -= OnModelChanged;
            _model.EnterOperateRequested -= OnEnterOperate;
            _model.Dispose();
            _model = null;
        }
        if (_host is not null)
        {
            _host.AttachedToVisualTree -= OnAttached;
            _host.DetachedFromVisualTree -= OnDetached;
            _host.Content = null;
        }
        if (_view is not null)
        {
            _view.DataContext = null;
        }
        Changed = null;
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        private readonly Guid _leaseId;
        private readonly bool _accepted;
        private readonly string? _refusal;

        public Reservation(Guid leaseId, bool accepted, string? refusal)
        {
            _leaseId = leaseId;
            _accepted = accepted;
            _refusal = refusal;
        }

        public Guid SourceLeaseId => _leaseId;
        public DesktopDepartureDisposition Disposition =>
            _accepted ? DesktopDepartureDisposition.Release : DesktopDepartureDisposition.Refuse;
        /// <summary>
        /// A blank or missing refusal from the lobby or console is replaced with a generic message,
        /// so a refused departure always carries text.
        /// </summary>
        public string? Refusal => _accepted
            ? null
            : string.IsNullOrWhiteSpace(_refusal)
                ? "The operating session has not been released yet. Try again in a moment."
                : _refusal;
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        public Task AbortAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>Hosts the engineer cab as a non-modal workspace.</summary>
public sealed class EngineerCabSurface : IDesktopSurfaceLease
{
    /// <summary>
    /// Passed unchanged to each cab view model that Load builds. Any of them may be null.
    /// </summary>
    private readonly Services.IHardwareTelemetryService? _telemetry;
    private readonly Services.IThrottleService? _throttles;
    private readonly Services.IOpsSessionRealtime? _realtime;
    private readonly Services.ISwitchAttestationClient? _attest;
    private readonly Services.ITurntableAttestationClient? _turntableAttest;
    private readonly Services.EngineState.IEngineProcessLivenessProbe? _engineLiveness;
    private readonly Services.ITrainMovementControl? _movement;
    private NorraTia.App.ViewModels.EngineerCabViewModel? _model;
    private NorraTia.App.Views.EngineerCabView? _view;
    private bool _disposed;
    private bool _pendingLoad;
    private bool _attached;

    public EngineerCabSurface(
        Services.IHardwareTelemetryService? telemetry = null,
        Services.IThrottleService? throttles = null,
        Services.IOpsSessionRealtime? realtime = null,
        Services.ISwitchAttestationClient? attest = null,
        Services.ITurntableAttestationClient? turntableAttest = null,
        Services.EngineState.IEngineProcessLivenessProbe? engineLiveness = null,
        Services.ITrainMovementControl? movement = null)
    {
        _telemetry = telemetry;
        _throttles = throttles;
        _realtime = realtime;
        _attest = attest;
        _turntableAttest = turntableAttest;
        _engineLiveness = engineLiveness;
        _movement = movement;
        LeaseId = Guid.NewGuid();
    }

    public Guid LeaseId { get; }
    public DesktopSurfaceView Current => new("Engineer Cab", CanEndSession: false);
    /// <summary>
    /// Subscriptions are discarded. Current is constant, so the cab has no changes to announce.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }

    public Control CreateView()
    {
        if (_view is null)
        {
            _view = new NorraTia.App.Views.EngineerCabView { DataContext = _model };
            _view.AttachedToVisualTree += OnAttached;
            _view.DetachedFromVisualTree += OnDetached;
        }
        return _view;
    }

    public Task ActivateAsync(DesktopSurfaceActivation activation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed)
        {
            throw new InvalidOperationException("The Engineer Cab has closed. Open it again.");
        }
        _pendingLoad = true;
        if (_attached)
        {
            Load();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A pending activation loads a new model, which Load also activates. Otherwise any existing
    /// model is reactivated, pairing with the Deactivate in OnDetached so the model is active only
    /// while its view is attached.
    /// </summary>
    private void OnAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = true;
        if (_pendingLoad && !_disposed)
        {
            Load();
        }
        else
        {
            _model?.Activate();
        }
    }

    private void OnDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs args)
    {
        _attached = false;
        _model?.Deactivate();
    }

    /// <summary>
    /// The new model is activated before the previous one is deactivated. The dispatcher radio is
    /// built only when a realtime client exists, and it wraps that same client, which is also
    /// passed to the cab directly.
    /// </summary>
    private void Load()
    {
        _pendingLoad = false;
        var previous = _model;
        _model = new NorraTia.App.ViewModels.EngineerCabViewModel(
            _telemetry, _realtime, _throttles, _realtime is null ? null : new NorraTia.App.ViewModels.DispatcherRadioViewModel(new Services.OpsRelayDispatcherRadioClient(_realtime), string.Empty), _attest, _turntableAttest, _engineLiveness, _movement);
        if (_view is not null)
        {
            _view.DataContext = _model;
        }
        // Activated here because OnAttached skips its own Activate call when it triggers a load.
        _model.Activate();
        previous?.Deactivate();
    }

    /// <summary>
    /// Null until a model has been loaded, and null again after disposal.
    /// </summary>
    public Task? Ready => _model?.LastRefresh;

    public NorraTia.App.ViewModels.EngineerCabViewModel? Model => _model;

    /// <summary>
    /// Always releases: the cab never refuses leaving, so its reservation has no refusal text.
    /// </summary>
    public Task<IDesktopDepartureReservation> BeginDepartureAsync(
        DesktopDepartureRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<IDesktopDepartureReservation>(new Reservation(LeaseId));
    }

    /// <summary>
    /// Deactivates the model before dropping it and unhooks the view, so a later attach neither
    /// reactivates nor reloads anything.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }
        _disposed = true;
        _model?.Deactivate();
        _model = null;
        if (_view is not null)
        {
            _view.AttachedToVisualTree -= OnAttached;
            _view.DetachedFromVisualTree -= OnDetached;
            _view.DataContext = null;
        }
        return ValueTask.CompletedTask;
    }

    private sealed class Reservation : IDesktopDepartureReservation
    {
        private readonly Guid _leaseId;

        public Reservation(Guid leaseId)
        {
            _leaseId = leaseId;
        }

        public Guid SourceLeaseId => _leaseId;
        public DesktopDepartureDisposition Disposition => DesktopDepartureDisposition.Release;
        public string? Refusal => null;
        public Task CommitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
        public Task AbortAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync()
        {
            return ValueTask.CompletedTask;
        }
    }
}
