using Avalonia.Threading;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.Services.EngineState;
using NorraTia.App.Services.Workspace;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

/// <summary>Owns one root presentation and its published status snapshot.
/// The shell provides buttons; this type is their intended effect.</summary>
public sealed class OwnedRootViewModel : IAsyncDisposable, INotifyPropertyChanged
{
    private readonly DesktopSurfaceCatalog _catalog;
    private readonly IDesktopScopeSource _scope;
    private readonly Action? _showAbout;
    private readonly Action? _showAccount;
    private readonly Func<UserAccountViewModel>? _accountSurface;
    private readonly Func<Task>? _signOutAccount;
    private readonly IUserAccountClient? _account;
    private UserAccountViewModel? _accountModel;
    private bool _hardwareConnectionsLandingPending;
    private Task<DesktopNavigationResult>? _accountClose;
    private CancellationTokenSource? _accountFilesRestoreStop;
    private Task _accountFilesRestore = Task.CompletedTask;
    private (Guid? RuntimeInstanceId, long Revision, Guid OrganizationId)?
        _restoredAccountFilesKey;
    private readonly Func<HardwareChecklistViewModel>? _systemCheck;
    private HardwareChecklistViewModel? _systemCheckModel;
    /// <summary>Timestamped panel simulation this workspace launched.</summary>
    private readonly SimulationTryItRequest? _tryIt;
    private readonly IDriveRunner? _driveRunner;
    private readonly ILayoutOperatingStyleContext? _style;
    private Guid? _landedLayout;
    private readonly object _gate = new();
    private Func<Task<DesktopNavigationResult>>? _closeWindow;
    private Task<DesktopNavigationResult>? _close;
    private bool _closing;
    private bool _closed;
    private Guid? _windowReservation;
    private Exception? _lastFailure;

    /// <summary>The drive is the root application object across single,
    /// master and trailing roots.
    /// Wherever no layout is being stepped to or away from the session ends on
    /// the drive with the layout and train loaded and the session idle, so the
    /// operator reaches the run controls without hunting for them. A window
    /// lease of its own — creating a layout from its drop-down, naming one
    /// before a Save As, or any other dialog — is something the operator did on
    /// purpose and is never displaced. Only the drive opens by itself.</summary>
    public OwnedRootViewModel(MainMenuViewModel menu, DesktopSurfaceCatalog catalog,
                              IDesktopScopeSource scope, EngineStatusPresentation status, IPlatformInfo platform,
                              RootWorkflowPresentation? workflow = null,
                              IInterfaceThemeProvider? themeProvider = null,
                              ICrtSettingsProvider? crtSettingsProvider = null,
                              WorkspaceStatusPresentation? workspaceStatus = null,
                              Action? showAbout = null,
                              IUserAccountClient? account = null,
                              Action? showAccount = null,
                              Func<Task>? signOutAccount = null,
                              Func<UserAccountViewModel>? accountSurface = null,
                              Func<HardwareChecklistViewModel>? systemCheck = null,
                              SimulationTryItRequest? tryIt = null,
                              IDriveRunner? driveRunner = null,
                              ILayoutOperatingStyleContext? style = null)
    {
        // Must be constructed on the UI thread, since the account and check state it owns is read
        // there.
        Dispatcher.UIThread.VerifyAccess();
        Menu = menu ?? throw new ArgumentNullException(nameof(menu));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        Status = status ?? throw new ArgumentNullException(nameof(status));
        Platform = platform ?? throw new ArgumentNullException(nameof(platform));
        Workflow = workflow;
        ThemeProvider = themeProvider;
        CrtSettingsProvider = crtSettingsProvider;
        WorkspaceStatus = workspaceStatus;
        _showAbout = showAbout;
        _account = account;
        _showAccount = showAccount;
        _accountSurface = accountSurface;
        _signOutAccount = signOutAccount;
        _systemCheck = systemCheck;
        _tryIt = tryIt;
        _driveRunner = driveRunner;
        _style = style;
        // Fire-and-forget. A failed close is recorded through Observe rather than thrown to the
        // command.
        CloseAccountCommand = new RelayCommand(() => Observe(CloseAccountAsync()));
        CloseSystemCheckCommand = new RelayCommand(CloseSystemCheck);
        Navigation = new DesktopNavigationOwner(menu, catalog, scope);
        Navigation.PropertyChanged += OnNavigationChanged;
        // The run and establishment rows are known here; handlers are not.
        // Roots are appended after a caller attached them, so populating from
        // the catalog's Default source would bind current state to handlers
        // that arrive later.
        menu.UpdateActions(Actions(false));
        if (workspaceStatus is not null)
        {
            workspaceStatus.PropertyChanged += OnWorkspaceChanged;
            menu.SetWorkspaceObservation(workspaceStatus.Current.Observation);
        }
        if (account is not null)
        {
            account.Changed += OnAccountChanged;
            menu.SetAccountObservation(account.Current);
            // Evaluated once at construction. It may defer, and later account changes or an
            // account close evaluate it again.
            TryRestoreAccountFiles();
        }
        menu.ActionRequested += OnActionRequested;
        if (_driveRunner is not null)
            (_style as ICurrentLayoutContext)?.Changed += OnStyleChanged;
    }

    /// <summary>Wherever no layout is being stepped to or away from the session
    /// ends on the drive with the layout and train loaded and the session idle,
    /// so the operator reaches the run controls without hunting for them.
    /// A window lease of its own — creating a layout from its drop-down, naming
    /// one before a Save As, or any other dialog — is something the operator
    /// did on purpose and is never displaced. Only the drive opens by
    /// itself. It is asked rather than held up: the wait would put a
    /// window in front of the one moment the operator is free to make.</summary>
    public bool IsHome => _driveRunner is not null && _style?.IsHome == true;

    /// <summary>The journey that ended above behind the account or check
    /// screen, or null. Exists to be observed: the navigation owner takes a
    /// record's close action before touching the lease, so without this the
    /// walk below raced the record it was meant to find. Everything after the
    /// close is continued once the record has had its say.</summary>
    public Task<DesktopNavigationResult>? LastLanding { get; private set; }

    private void OnStyleChanged(object? sender, EventArgs args)
        => Dispatcher.UIThread.Post(() =>
        {
            // This return leaves only the posted callback. A root that is closing or closed never
            // lands.
            lock (_gate) if (_closing || _closed) return;
            // Never displaces an open account or system check, or a lease the operator holds.
            if (!IsHome || IsAccountOpen || IsSystemCheckOpen || Navigation.ActiveLeaseId is not null)
                return;
            // Once per layout, so closing any dialog afterwards — or the
            // one just opened failing — never opens it again.
            var layout = (_style as ICurrentLayoutContext)?.Current?.LayoutId;
            // A missing layout, or the layout already landed on, leaves the current screen alone.
            if (layout is null || layout == _landedLayout) return;
            LandOnDrive();
        });

    private void LandOnDrive()
    {
        // Recorded before the navigation runs, so a landing that fails is not retried for the same
        // layout.
        _landedLayout = (_style as ICurrentLayoutContext)?.Current?.LayoutId;
        // Asynchronous so a record can refuse the walk without vetoing it.
        // Synchronous navigation would run the close above and then silently
        // cancel the type-school entry physical hardware needs.
        var landing = NavigateSettledAsync(new(MainMenuAction.Drive));
        LastLanding = landing;
        Observe(landing);
    }

    /// <summary>Navigates in the foreground. Defaults are consulted first so a
    /// landing completes the lease walk before the drive is shown; a
    /// journey refused at that moment is asked again shortly — the record named
    /// in the refusal finishes its own close a little later, under the modal.
    /// The operator walks the route back at worst, never a crash.</summary>
    public async Task<DesktopNavigationResult> NavigateSettledAsync(MainMenuActionRequest request)
    {
        var result = DesktopNavigationResult.Refused("The screen is not available yet.");
        // At most four attempts, each waiting after a refusal: 100, 200, 300 and 400 ms, about one
        // second in total. The last refusal is then returned.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            // Checked on every attempt, so a close that starts during the delays ends the loop
            // with its own refusal.
            lock (_gate) if (_closing || _closed) return DesktopNavigationResult
                .Refused("The workspace is closing.");
            // Re-derived before every attempt, so each retry navigates against the destinations as
            // they stand now.
            await Menu.RefreshAsync().ConfigureAwait(true);
            result = await Navigation.NavigateAsync(request).ConfigureAwait(true);
            if (result.Success) return result;
            await Task.Delay(TimeSpan.FromMilliseconds(100 * (attempt + 1)))
                      .ConfigureAwait(true);
        }
        return result;
    }

    /// <summary>The drive's controls. Each lands where the job it asks for is
    /// done — only after stepping away from the session that would refuse it,
    /// which is that surface's own rule and not the drive's.</summary>
    public Task<DesktopNavigationResult> OpenFromDriveAsync(DriveDestination destination)
        => NavigateSettledAsync(new(destination switch
        {
            DriveDestination.HardwareSetup => MainMenuAction.HardwareSetup,
            DriveDestination.LayoutLibrary => MainMenuAction.LayoutLibrary,
            _ => MainMenuAction.LayoutEditor,
        }));

    /// <summary>
    /// Null for roots without a drive runner. Otherwise it names the run left going, if any.
    /// </summary>
    public string? EditNotice => _driveRunner is null ? null
        : _driveRunner.LeftRunning is { } live
            ? DriveCopy.EditingWhileRunning(live)
            : "Editing. Your layout is not running while you edit. Choose Run to drive again.";

    /// <summary>Ends the edit and drives. Stays on the editor if the leave is
    /// refused, and never opens the run surface unsettled — the same rule as
    /// <see cref="LandOnDrive"/>.</summary>
    public Task<DesktopNavigationResult> RunFromEditAsync()
        => NavigateSettledAsync(new(MainMenuAction.Drive));

    /// <summary>The work whose running model no longer matches.</summary>
    private static bool StopsRunning(MainMenuAction action) => action is
        MainMenuAction.LayoutEditor
            or MainMenuAction.PanelEditor
            or MainMenuAction.LayoutLibrary
            or MainMenuAction.HardwareSetup
            or MainMenuAction.Login
            or MainMenuAction.Account
            or MainMenuAction.LayoutSetup
            or MainMenuAction.OpenFile
            or MainMenuAction.SwitchLayout;

    /// <summary>A run controller sampling the panels under the root we are about
    /// to close, with no block held, acts on state that is about to stop existing
    /// under it — that is how an occupancy event is lost. The end of the run is
    /// asked first, and the route continues only where it did too; the operator
    /// who declines is left exactly where the run stopped.</summary>
    private bool DriveRunning
        => _driveRunner?.State is DriveRunState.Running or DriveRunState.Starting;
    public MainMenuViewModel Menu { get; }
    public DesktopNavigationOwner Navigation { get; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Account and login page, owned by the desktop shell for as long
    /// as the screen is open. The local menu and recovery catalog behind it are
    /// not re-initialized by opening it.</summary>
    public UserAccountViewModel? Account => _accountModel;

    /// <summary>True when an account surface is presented. Owned here so a root
    /// has one place to either show a menu or a surface, never both.</summary>
    public bool IsAccountOpen => _accountModel is not null;
    public ICommand CloseAccountCommand { get; }

    /// <summary>The wiring diagnostic, presented over the running drive. It is a
    /// transient check of the electronics, so it opens over whichever layout is
    /// running and never stops it.</summary>
    public HardwareChecklistViewModel? SystemCheck => _systemCheckModel;
    public bool IsSystemCheckOpen => _systemCheckModel is not null;
    public ICommand CloseSystemCheckCommand { get; }

    public bool ShowNavigation => !IsAccountOpen && !IsSystemCheckOpen;

    public bool ShowBackBar => IsAccountOpen || IsSystemCheckOpen || Navigation.ShowBackBar;

    /// <summary>
    /// Account takes precedence over the system check, then the navigation owner's own back.
    /// </summary>
    public ICommand BackCommand => IsAccountOpen ? CloseAccountCommand
        : IsSystemCheckOpen ? CloseSystemCheckCommand
        : Navigation.BackToMenuCommand;

    public string BackTitle => IsAccountOpen ? _accountModel?.IsRunPage == true ? "Run a train"
            : _accountModel?.IsSetupPage == true ? "Layout setup"
            : "Account"
        : IsSystemCheckOpen ? "System check"
        : Navigation.CurrentTitle;

    public bool CanEndSession => !IsAccountOpen && !IsSystemCheckOpen
                                 && Navigation.CanEndSession;

    private void OnNavigationChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only these three owner properties affect the derived back-bar values, and NotifyBackBar
        // republishes all five together.
        if (args.PropertyName is nameof(DesktopNavigationOwner.ShowBackBar)
            or nameof(DesktopNavigationOwner.CurrentTitle)
            or nameof(DesktopNavigationOwner.CanEndSession))
            NotifyBackBar();
    }

    private void NotifyBackBar()
    {
        foreach (var name in new[]
        {
            nameof(ShowBackBar), nameof(BackCommand), nameof(BackTitle),
            nameof(CanEndSession), nameof(ShowNavigation),
        })
            PropertyChanged?.Invoke(this, new(name));
    }

    /// <summary>Presents account/login in this root. If one is already open or
    /// no surface was supplied, the call is a no-op. A leave from another
    /// route is asked before the request is accepted, so an unfinished
    /// account never closes on its own. <paramref name="page"/> chooses where
    /// the screen lands; an account already presented is moved instead of
    /// reopened.</summary>
    public void OpenAccount(AccountPage? page = null)
    {
        Dispatcher.UIThread.VerifyAccess();
        lock (_gate)
            if (_closing || _closed) return;
        // A previous account screen still disposing blocks a new one until its close settles.
        if (_accountSurface is null || _accountClose is not null) return;
        if (_accountModel is { } open)
        {
            // With no page given, an open account screen is left exactly where it is.
            if (page is { } choice)
                open.ShowPage(choice, closeBeforeLoad: true);
            return;
        }
        var model = _accountSurface();
        _accountModel = model;
        model.Completed += OnAccountCompleted;
        model.PropertyChanged += OnAccountModelChanged;
        // An explicit page is an answer to a question; setup readiness redirect
        // is reserved for landing and a refused direct route.
        if (page is { } chosen)
            model.ShowPage(chosen, closeBeforeLoad: true);
        else
            model.Land();
        Navigation.ClearRefusal();
        PropertyChanged?.Invoke(this, new(nameof(Account)));
        PropertyChanged?.Invoke(this, new(nameof(IsAccountOpen)));
        NotifyBackBar();
    }

    /// <summary>Closes a finished account screen, then lands on the drive or,
    /// away from it, opens the system check.</summary>
    private void OnAccountCompleted(object? sender, EventArgs args)
    {
        // A surface that finished after it was replaced below would otherwise
        // open the one standing in its place.
        if (!ReferenceEquals(sender, _accountModel)) return;
        // Not awaited. The model is already detached when this returns, so the landing below
        // starts while disposal may still be running.
        Observe(CloseAccountAsync());
        if (IsHome)
        {
            // The drive asks this now the close has settled, and is ignored
            // where the placement has moved while it was closing.
            LandOnDrive();
            return;
        }
        // Away from the drive, a finished account screen hands over to the system check.
        OpenSystemCheck();
    }

    /// <summary>Presents the wiring diagnostic in this root. Unlike the account
    /// page it never displaces a running layout and never leaves the drive, so
    /// it can be asked for at any point of a session.</summary>
    public void OpenSystemCheck()
    {
        Dispatcher.UIThread.VerifyAccess();
        lock (_gate)
            if (_closing || _closed) return;
        if (_systemCheck is null || _systemCheckModel is not null) return;
        var model = _systemCheck();
        _systemCheckModel = model;
        model.Completed += OnSystemCheckCompleted;
        Navigation.ClearRefusal();
        PropertyChanged?.Invoke(this, new(nameof(SystemCheck)));
        PropertyChanged?.Invoke(this, new(nameof(IsSystemCheckOpen)));
        NotifyBackBar();
    }

    private void OnSystemCheckCompleted(object? sender, EventArgs args)
    {
        if (ReferenceEquals(sender, _systemCheckModel)) CloseSystemCheck();
    }

    public void CloseSystemCheck()
    {
        Dispatcher.UIThread.VerifyAccess();
        // A second close, or one with no check open, does nothing.
        if (_systemCheckModel is not { } model) return;
        model.Completed -= OnSystemCheckCompleted;
        _systemCheckModel = null;
        PropertyChanged?.Invoke(this, new(nameof(SystemCheck)));
        PropertyChanged?.Invoke(this, new(nameof(IsSystemCheckOpen)));
        NotifyBackBar();
    }

    private void OnAccountModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(UserAccountViewModel.CurrentPage)
            && ReferenceEquals(sender, _accountModel)) NotifyBackBar();
        // A switch to the setup page (its own Setup link, the combined
        // sign-in+setup destination, or a Run redirect) also reveals any
        // connections the direct route reached before the page existed.
        if (ReferenceEquals(sender, _accountModel)) RevealHardwareConnections();
    }

    /// <summary>Keeps the pending Setup -> hardware reveal alive beyond one
    /// consumed notification and across portal round trips: the first matching
    /// page switch can arrive before the receiver is open or before a portal
    /// has validated, and the landing still must reveal there afterwards.
    /// Reveal-once: a later page visit stays where the operator left it.
    /// An already expanded list is read again through the Refresh command.</summary>
    private void RevealHardwareConnections()
    {
        if (!_hardwareConnectionsLandingPending
            || _accountModel is not { IsSetupPage: true } account
            || !account.CanReadHardwareConnections) return;
        // Cleared before the expansion below, so a change notification raised by it that re-enters
        // through OnAccountModelChanged stops at this flag.
        _hardwareConnectionsLandingPending = false;
        var wasExpanded = account.IsHardwareConnectionsExpanded;
        account.IsHardwareConnectionsExpanded = true;
        // Setting an already expanded list to true changes nothing, so the list is read again
        // explicitly.
        if (wasExpanded)
            account.RefreshHardwareConnectionsCommand.Execute(null);
    }

    /// <summary>Opens account on the layout-setup page with the discovered
    /// hardware list expanded.</summary>
    public void OpenDiscoveredHardware()
    {
        Dispatcher.UIThread.VerifyAccess();
        OpenAccount(AccountPage.Setup);
        // Null when OpenAccount did nothing, for example while the root is closing or a previous
        // account close is still pending.
        var model = _accountModel;
        if (model is not null)
            model.IsDiscoveredHardwareExpanded = true;
    }

    /// <summary>Opens account on the layout-setup portal with its established
    /// connections reveal already pending, so the first settled read of the
    /// live discovery begins that controller's own full read (TCP roles plus
    /// USB, directly or behind the portal sign-in). The reveal is a one-time
    /// expansion of the backend-owned connections disclosure and never
    /// substitutes for the discovery read it triggers for the same controller.</summary>
    public void OpenHardwareConnections()
    {
        Dispatcher.UIThread.VerifyAccess();
        OpenAccount(AccountPage.Setup);
        // Pending only when an account screen is actually open. If OpenAccount returned without
        // opening one, no reveal waits for a later screen.
        _hardwareConnectionsLandingPending = _accountModel is not null;
        RevealHardwareConnections();
    }

    /// <summary>Runs the established panel read in this root's own simulation,
    /// never displacing a running layout — the same rule as the system check. A
    /// layout already connected over the wire stays connected; only a
    /// simulation <i>this</i> root owns is replaced by a fresh one, so a second
    /// try-it neither stacks a listener nor touches any other root's simulation.</summary>
    public Task<DesktopNavigationResult> TryOnLayoutAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        lock (_gate)
            if (_closing || _closed)
                return Task.FromResult(DesktopNavigationResult
                    .Refused("The workspace is closing."));
        return _tryIt is null
            ? Task.FromResult(DesktopNavigationResult
                .Refused("The simulation is not available in this workspace."))
            : TryOnLayoutCoreAsync(_tryIt);
    }

    /// <summary>The fire-and-forget entry the menu's try-it link uses.</summary>
    public void TryOnLayout() => Observe(TryOnLayoutAsync());

    /// <summary>Toggled by the request itself, not by the session returning to
    /// Ready: rejected validation, OS-refused loopback and a stop can all leave
    /// the session idle without putting any panel profile on the wire.</summary>
    private async Task<DesktopNavigationResult> TryOnLayoutCoreAsync(
        SimulationTryItRequest request)
    {
        // Sampled before the request is raised: a simulation that owns a TCP
        // listener can be replaced only after this root lets go of it, and a
        // request raised first is running and too late to close behind.
        var live = request.IsLive;
        request.Request();
        try
        {
            // Landing on the session would blur the previous Account or System
            // check away as an unanswered leave of that route.
            var accountClose = await CloseAccountAsync().ConfigureAwait(true);
            // A refused account close is returned as is. The latch below is still cleared.
            if (!accountClose.Success) return accountClose;
            CloseSystemCheck();
            // A simulation that was already live is replaced by the request itself, so no session
            // navigation is started.
            return live
                ? DesktopNavigationResult.Accepted
                : await Navigation.NavigateAsync(
                    new MainMenuActionRequest(MainMenuAction.StartSession)).ConfigureAwait(true);
        }
        finally
        {
            // Once the session has been reached the latch has done its job —
            // the run now belongs to the session's toggle. Left armed instead,
            // it would park already-established hardware onto a simulation the
            // operator asked to open only when it is not.
            request.Clear();
        }
    }

    /// <summary>Opens the account screen on its Run page.</summary>
    public void OpenPhysicalSession()
    {
        Dispatcher.UIThread.VerifyAccess();
        OpenAccount(AccountPage.Run);
    }

    /// <summary>Closes the presented account surface and returns to the complete
    /// menu. Re-entrancy is coalesced on the same render cleanup; no blocking
    /// wait is performed.</summary>
    public Task<DesktopNavigationResult> CloseAccountAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // Re-entrant calls during a pending close all receive the same task.
        if (_accountClose is not null) return _accountClose;
        var model = _accountModel;
        if (model is null)
            return Task.FromResult(DesktopNavigationResult.Accepted);
        // Detached before disposal, so the model's own Completed or change events during dispose
        // cannot reach this root again.
        _hardwareConnectionsLandingPending = false;
        model.Completed -= OnAccountCompleted;
        model.PropertyChanged -= OnAccountModelChanged;
        _accountModel = null;
        PropertyChanged?.Invoke(this, new(nameof(Account)));
        PropertyChanged?.Invoke(this, new(nameof(IsAccountOpen)));
        NotifyBackBar();
        var close = CloseAccountCoreAsync(model);
        // Stored only while still pending. If the core close finished synchronously, its finally
        // has already cleared the field, and storing the completed task afterwards would leave
        // OpenAccount refusing every later open.
        if (!close.IsCompleted) _accountClose = close;
        return close;
    }

    private async Task<DesktopNavigationResult> CloseAccountCoreAsync(UserAccountViewModel model)
    {
        try
        {
            await model.DisposeAsync().ConfigureAwait(true);
            return DesktopNavigationResult.Accepted;
        }
        catch (Exception ex)
        {
            lock (_gate)
                _lastFailure = ex;
            return DesktopNavigationResult.Refused(
                "The account screen could not finish closing.");
        }
        finally
        {
            // Cleared on success and failure alike, so a failed close never blocks a later open.
            _accountClose = null;
            // The account screen deferred the files restore while it was open;
            // evaluate it again now that it is gone.
            Dispatcher.UIThread.Post(TryRestoreAccountFiles);
        }
    }

    public EngineStatusPresentation Status { get; }
    public WorkspaceStatusPresentation? WorkspaceStatus { get; }
    public bool HasWorkspaceStatus => WorkspaceStatus is not null;
    public IPlatformInfo Platform { get; }
    /// <summary>Workflow feedback for this root, disposed and drained when the
    /// root closes.</summary>
    public RootWorkflowPresentation? Workflow { get; }
    /// <summary>Persisted look-and-feel choice. Null only where a caller composes
    /// an owned root without one; the window then keeps no theme setting.</summary>
    public IInterfaceThemeProvider? ThemeProvider { get; }
    /// <summary>Persisted CRT-emulation settings, shared with the Settings
    /// panel. Null where no owned root carries one.</summary>
    public ICrtSettingsProvider? CrtSettingsProvider { get; }
    /// <summary>Most recent cleanup/reservation fault. A faulted reservation is
    /// retryable; a faulted active close must be retried until it succeeds.</summary>
    public Exception? LastFailure { get { lock (_gate) return _lastFailure; } }

    internal bool ReserveWindow(Guid reservation)
    {
        lock (_gate)
        {
            // At most one reservation at a time, and none once a window is attached or the root is
            // closing.
            if (_closing || _closed || _closeWindow is not null || _windowReservation is not null)
                return false;
            _windowReservation = reservation;
            return true;
        }
    }

    internal void ReleaseWindowReservation(Guid reservation)
    {
        lock (_gate)
            if (_windowReservation == reservation) _windowReservation = null;
    }

    internal void AttachWindow(Guid reservation, Func<Task<DesktopNavigationResult>> closeWindow)
    {
        Dispatcher.UIThread.VerifyAccess();
        ArgumentNullException.ThrowIfNull(closeWindow);
        lock (_gate)
        {
            // Attaching requires the reservation taken earlier. A mismatch, an existing window or
            // a close in progress throws instead of replacing the owner.
            if (_closing || _closed || _closeWindow is not null || _windowReservation != reservation)
                throw new InvalidOperationException(
                    "The root already belongs to a window or is closing.");
            _closeWindow = closeWindow;
            _windowReservation = null;
        }
        // A new window is usually a new shell over this same root; register its
        // About surface first, then offer the complete closeable menu once.
        Menu.UpdateActions(Actions(true));
        // Only a run-mode root drives the layout it is given to act on; the
        // editing roots of the same workspace are never landed on internally.
        if (_driveRunner is not null) OnStyleChanged(this, EventArgs.Empty);
    }

    private MainMenuActionCatalog Actions(bool includeExit)
    {
        // About and Exit are removed from the catalog and added back only with their handler, so
        // each appears at most once.
        var requests = _catalog.Actions.Requests
            .Where(request => request.Action is not (MainMenuAction.About or MainMenuAction.Exit));
        if (_showAbout is not null)
            requests = requests.Append(new MainMenuActionRequest(MainMenuAction.About));
        // A signed-in operator always has somewhere to sign in or out: until an
        // owner wires account/sign-out handlers the catalog omits the whole
        // token group, which leaves the operator with a menu and no door back
        // to the backend. Account owns the Setup/Run/Account portal and
        // SignOut is account/login's own handler — the Login group only — so
        // they travel together; absent again only where every real transition
        // (Account and SignOut) was removed from this root's catalog.
        if (_account is not null
            && (_showAccount is not null || _accountSurface is not null))
            requests = requests
                .Append(new MainMenuActionRequest(MainMenuAction.Login))
                .Append(new MainMenuActionRequest(MainMenuAction.Account));
        // Layout/network establishment lives on the layout-setup portal, but the
        // standalone access row stays only for a signed-in operator: signed out,
        // the shell swaps the whole menu for the sign-in screen.
        if (_account is not null && _accountSurface is not null)
            requests = requests.Append(new MainMenuActionRequest(MainMenuAction.LayoutSetup));
        // Sign-out is a track-access transition like account/login; a surface
        // that removed either one removes this request too, so the row and the
        // handler appear together or not at all.
        if (_account is not null && _signOutAccount is not null)
            requests = requests.Append(new MainMenuActionRequest(MainMenuAction.SignOut));
        if (includeExit) requests = requests.Append(new MainMenuActionRequest(MainMenuAction.Exit));
        return new MainMenuActionCatalog(requests);
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(WorkspaceStatusPresentation.Current)) return;
        // Only a finished close silences this. During closing, observations still reach the menu
        // until the handler is detached.
        lock (_gate) if (_closed) return;
        Menu.SetWorkspaceObservation(WorkspaceStatus!.Current.Observation);
    }

    private void OnAccountChanged(object? sender, EventArgs args)
    {
        lock (_gate) if (_closed) return;
        Menu.SetAccountObservation(_account!.Current);
        // Account state is owned by the client and can change on a timer or
        // activity path after the root has already attempted its one file
        // establishment. This evaluates every transition, including expiry,
        // without polling and starts at most once a key becomes eligible.
        // Sign-out or abort may complete downstream instead, so a busy account
        // is never the final edge: re-evaluate once that work settles.
        Dispatcher.UIThread.Post(TryRestoreAccountFiles);
    }

    /// <summary>Performs one read-only organization-files roundtrip for the
    /// authenticated account and the current file workspace. The later scope is
    /// deliberately not retained by the task: widening between query and result
    /// must not reject a page that is still valid. Repeats for the same
    /// client/session/account-version/workspace wait for that version to
    /// change or stop being current rather than retrying on every render.
    /// Opening account or System check aborts no running work. A new
    /// workspace version replaces the stale list; a failed collection stays in
    /// the backend status and leaves the last verified page untouched.</summary>
    private void TryRestoreAccountFiles()
    {
        Dispatcher.UIThread.VerifyAccess();
        lock (_gate)
            if (_closing || _closed) return;
        // Without an account client there is nothing to restore, and the busy phrase is cleared.
        if (_account is null) { Menu.SetAccountFilesRestoring(false); return; }
        var account = _account.Current;
        var organizationId = account.Snapshot.AuthorizedOrganizationId;
        if (!account.IsConnected
            || !UserAccountOperating.OperatesLocally(account.Snapshot)
            || organizationId is null
            || organizationId.Value == Guid.Empty)
        {
            // Forgetting the key means a later sign-in with the same values restores again.
            _restoredAccountFilesKey = null;
            Menu.SetAccountFilesRestoring(false);
            return;
        }
        // Evaluated here rather than at each call site, so an observation that
        // arrives while the scope is momentarily unreadable - the transition
        // can precede the workspace publication - is still answered when the
        // scope appears, as no caller need remember to ask again.
        if (_scope.TryCapture(out var scope) && scope.LayoutId is not null)
        {
            _restoredAccountFilesKey = (account.RuntimeInstanceId,
                account.Snapshot.Revision, organizationId.Value);
            Menu.SetAccountFilesRestoring(false);
            return;
        }
        var key = (account.RuntimeInstanceId, account.Snapshot.Revision, organizationId.Value);
        // The same runtime, revision and organization has already been answered. For example, a
        // revision moving from 4 to 5 forms a new key and allows one more attempt.
        if (_restoredAccountFilesKey == key) return;
        // An open account screen answers for this account version itself.
        if (IsAccountOpen)
        {
            _restoredAccountFilesKey = key;
            Menu.SetAccountFilesRestoring(false);
            return;
        }
        // A dialog, a lease or a restore still running defers the attempt.
        if (IsSystemCheckOpen || Navigation.ActiveLeaseId is not null
            || !_accountFilesRestore.IsCompleted) return;
        // Waiting for a busy account to finish is not "restored" yet, and
        // must not consume the key or leave the busy phrase standing.
        if (account.IsBusy) { Menu.SetAccountFilesRestoring(true); return; }
        // Marked before the request, so a repeat for the same key waits for
        // the account version to change.
        _restoredAccountFilesKey = key;
        Menu.SetAccountFilesRestoring(true);
        var stop = new CancellationTokenSource();
        // Published under the lock because the close path reads it from another thread to cancel
        // the restore.
        lock (_gate) _accountFilesRestoreStop = stop;
        _accountFilesRestore = RestoreAccountFilesAsync(_account, key, stop);
        Observe(_accountFilesRestore);
    }

    private async Task RestoreAccountFilesAsync(IUserAccountClient filesClient,
        (Guid? RuntimeInstanceId, long Revision, Guid OrganizationId) key,
        CancellationTokenSource stop)
    {
        OrganizationFilesResult? result = null;
        try
        {
            // Resumed on the owner thread: the finally below updates the menu, whose buttons refuse
            // a change from another thread.
            result = await filesClient.GetOrganizationFilesAsync(stop.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // The operator's own account, connection or tab transition owns
            // the outcome. The key below deliberately permits a later retry.
        }
        catch (Exception ex)
        {
            lock (_gate) _lastFailure = ex;
        }
        finally
        {
            lock (_gate)
                if (_accountFilesRestoreStop == stop) _accountFilesRestoreStop = null;
            stop.Dispose();
            Menu.SetAccountFilesRestoring(false);
        }
        // Posted, so the next evaluation runs once this restore has settled and
        // is stored; the authority gate remains the client, and the scope gate
        // the authority.
        Dispatcher.UIThread.Post(() =>
        {
            lock (_gate)
                if (_closing || _closed) return;
            // Another request won the race for this key. That is an acceptable
            // end for its own generation, but it must not mark this account
            // version restored: its navigation may not open the file workspace.
            if (result is { Success: false, ErrorMessage: "account_busy" or "auth_account_busy" })
                if (_restoredAccountFilesKey == key)
                    _restoredAccountFilesKey = null;
            TryRestoreAccountFiles();
        });
    }

    private void OnActionRequested(object? sender, MainMenuActionRequest request)
    {
        Func<Task<DesktopNavigationResult>>? close;
        lock (_gate)
        {
            if (_closing || _closed) return;
            close = _closeWindow;
        }
        // Only the actions listed in StopsRunning stop a run first. About, Exit and SignOut act on
        // a running layout directly.
        if (DriveRunning && StopsRunning(request.Action))
            Observe(StopThenAsync(request));
        else
            Dispatch(request, close);
    }

    private async Task StopThenAsync(MainMenuActionRequest request)
    {
        var stop = await _driveRunner!.StopAsync().ConfigureAwait(true);
        // A declined stop leaves the operator where they are, and the requested action is dropped.
        if (!stop.Stopped) return;
        // A record can keep the route; the menu is re-derived first so the
        // destinations of the session just left are what the record sees.
        await Menu.RefreshAsync().ConfigureAwait(true);
        Func<Task<DesktopNavigationResult>>? close;
        lock (_gate)
        {
            if (_closing || _closed) return;
            close = _closeWindow;
        }
        // Account destinations open their own screen; every other route is
        // walked as a settled navigation.
        if (request.Action is MainMenuAction.Login or MainMenuAction.Account or MainMenuAction.LayoutSetup)
            Dispatch(request, close);
        else await NavigateSettledAsync(request).ConfigureAwait(true);
    }

    private void Dispatch(MainMenuActionRequest request,
                          Func<Task<DesktopNavigationResult>>? close)
    {
        if (request.Action is MainMenuAction.About)
        {
            Dispatcher.UIThread.VerifyAccess();
            _showAbout?.Invoke();
            return;
        }
        // The account/login destination can open an integrated account page
        // instead of the top shell menu. Other handlers (sign out,
        // etc.) keep using _showAccount; no window, timer or token is created.
        if (request.Action is MainMenuAction.Login or MainMenuAction.Account
            && (_accountSurface is not null || _showAccount is not null))
        {
            Dispatcher.UIThread.VerifyAccess();
            if (_accountSurface is not null)
                OpenAccount();
            else
                _showAccount!();
            return;
        }
        // Without an account surface, LayoutSetup falls through to plain navigation.
        if (request.Action == MainMenuAction.LayoutSetup && _accountSurface is not null)
        {
            Dispatcher.UIThread.VerifyAccess();
            OpenAccount(AccountPage.Setup);
            return;
        }
        if (request.Action == MainMenuAction.SignOut && _signOutAccount is not null)
        {
            Dispatcher.UIThread.VerifyAccess();
            // Owned by account/login: it clears the signed-in directory so the
            // shell offers the sign-in screen again. No surface, close path or
            // privilege is invented here.
            Observe(_signOutAccount());
            return;
        }
        // Exit closes the window only once one is attached. Before that it is navigated like any
        // other request.
        Observe(request.Action == MainMenuAction.Exit && close is not null
            ? close()
            : Navigation.NavigateAsync(request));
    }

    /// <summary>Seals this root for exactly one queued close. Only the exact
    /// window close action completes a body close; repeated calls receive that
    /// same outcome and never retry the cleanup. Dispose uses the same work.</summary>
    public Task<DesktopNavigationResult> RequestCloseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_closed) return Task.FromResult(DesktopNavigationResult.Accepted);
            // While a close is in flight every caller shares the same task. The token cancels only
            // that caller's wait, never the cleanup itself.
            if (_closing) return _close!.WaitAsync(cancellationToken);
            _closing = true;
            _close = Task.Run(async () =>
            {
                try
                {
                    // The navigation owner is asked first. A refusal returns before anything is
                    // detached, so the root stays fully wired and the window open.
                    var close = await Navigation.RequestCloseAsync().ConfigureAwait(false);
                    if (!close.Success)
                        return close;
                    // CloseAccountAsync and CloseSystemCheck verify UI-thread access, so they are
                    // marshalled from this pool thread.
                    var accountClose = await Dispatcher.UIThread.InvokeAsync(
                        CloseAccountAsync).ConfigureAwait(false);
                    if (!accountClose.Success)
                        return accountClose;
                    await Dispatcher.UIThread.InvokeAsync(CloseSystemCheck);
                    // Handlers are detached before the presentations are disposed, so events
                    // raised during disposal no longer reach this root.
                    Menu.ActionRequested -= OnActionRequested;
                    if (_driveRunner is not null && _style is ICurrentLayoutContext current)
                        current.Changed -= OnStyleChanged;
                    if (WorkspaceStatus is not null)
                        WorkspaceStatus.PropertyChanged -= OnWorkspaceChanged;
                    if (_account is not null)
                        _account.Changed -= OnAccountChanged;
                    Navigation.PropertyChanged -= OnNavigationChanged;
                    Menu.Dispose();
                    Status.Dispose();
                    Workflow?.Dispose();
                    WorkspaceStatus?.Dispose();
                    CancellationTokenSource? restoreStop;
                    lock (_gate) restoreStop = _accountFilesRestoreStop;
                    // The restore's own finally may have disposed this source between the read
                    // above and this call. That only means the restore already ended, so the
                    // exception is ignored.
                    try { restoreStop?.Cancel(); } catch (ObjectDisposedException) { }
                    // The restore task is awaited too, so the close completes only after its
                    // finally has run. Its posted continuation sees _closing or _closed and does
                    // not start another restore.
                    await Task.WhenAll(Menu.DrainAsync(), Status.DrainAsync(),
                        Workflow?.DrainAsync() ?? Task.CompletedTask,
                        WorkspaceStatus?.DrainAsync() ?? Task.CompletedTask,
                        _accountFilesRestore).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // Set only after every drain has finished. Clearing the window close also
                        // removes Exit's route to it.
                        _closed = true;
                        _closeWindow = null;
                    }
                    return DesktopNavigationResult.Accepted;
                }
                catch (Exception ex)
                {
                    lock (_gate) _lastFailure = ex;
                    return DesktopNavigationResult
                        .Refused("The root still owns unfinished cleanup. The window remains open.");
                }
                finally
                {
                    // Runs on every outcome, including a refused navigation close. A later request
                    // then starts a fresh attempt, while a completed close stays sealed through
                    // _closed.
                    lock (_gate) _closing = false;
                }
            });
            return _close.WaitAsync(cancellationToken);
        }
    }

    // IDisposable cannot wait for the owned ViewModel stoppers. Disposal is the
    // same exactly-once cleanup as the command and throws a faulted task if it
    // could not finish.
    public async ValueTask DisposeAsync()
    {
        var result = await RequestCloseAsync().ConfigureAwait(false);
        // The refusal text is thrown with the recorded fault as its inner exception.
        if (!result.Success) throw new InvalidOperationException(result.Refusal, LastFailure);
    }

    /// <summary>
    /// Records only faulted work, not cancellation, and each fault replaces the previous one. The
    /// stored exception is the task's AggregateException.
    /// </summary>
    private void Observe(Task work) => work.ContinueWith(
        done => { lock (_gate) _lastFailure = done.Exception; },
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions
           .ExecuteSynchronously, TaskScheduler.Default);
}
