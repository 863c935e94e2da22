using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The shell's main menu: the actions the root offers, and the workspace and account state it
/// shows beside them. A chosen action is raised through <see cref="ActionRequested"/>; the
/// navigation owner admits it against the menu revision it was chosen at.
/// </summary>
public sealed partial class MainMenuViewModel : ViewModelBase, IDisposable
{
    private readonly object _gate = new();
    private readonly IDesktopScopeSource _scope;
    private readonly IOpsReadinessCatalog? _opsReadiness;
    private readonly IBriefcaseContext? _briefcase;
    private readonly ISessionContextCoordinator? _sessionContext;
    private MainMenuActionCatalog _actions;
    private long _revision;
    private bool _disposed;
    private Task _refresh = Task.CompletedTask;

    public MainMenuViewModel(
        IDesktopScopeSource scope,
        IOpsReadinessCatalog? opsReadiness = null,
        IBriefcaseContext? briefcase = null,
        MainMenuActionCatalog? actions = null,
        ISessionContextCoordinator? sessionContext = null)
    {
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _opsReadiness = opsReadiness;
        _briefcase = briefcase;
        _sessionContext = sessionContext;
        _actions = actions ?? MainMenuActionCatalog.Empty;
        RequestActionCommand = new RelayCommand<MainMenuActionRequest?>(Request, CanRequest);
    }

    /// <summary>Raised on the UI thread when the operator chooses an offered action.</summary>
    public event EventHandler<MainMenuActionRequest>? ActionRequested;

    public IRelayCommand<MainMenuActionRequest?> RequestActionCommand { get; }

    public MainMenuActionCatalog Actions => _actions;

    /// <summary>Raised when the offered actions or their enabled state change; menus built from
    /// <see cref="Destinations"/> are rebuilt then.</summary>
    public event EventHandler? GatingChanged;

    /// <summary>The offered actions as menu destinations, in action order.</summary>
    public IReadOnlyList<MainMenuItem> Destinations
    {
        get
        {
            MainMenuActionCatalog actions;
            bool restoring;
            lock (_gate)
            {
                if (_disposed) return [];
                actions = _actions;
                restoring = IsRestoringAccountFiles;
            }
            return actions.Requests
                .OrderBy(request => request.Action)
                .ThenBy(request => request.RolePanelKey, StringComparer.Ordinal)
                .Select(request => new MainMenuItem(
                    request.Action,
                    request.RolePanelKey ?? Label(request.Action),
                    IsVisible: true,
                    IsEnabled: !restoring,
                    RolePanelKey: request.RolePanelKey))
                .ToArray();
        }
    }

    /// <summary>Asks for an offered action as the menu's command does; an action no longer offered is ignored.</summary>
    public Task RequestActionAsync(MainMenuActionRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Request(request);
            return Task.CompletedTask;
        }
        return Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => Request(request)).GetTask();
    }

    private static string Label(MainMenuAction action)
    {
        var name = action.ToString();
        if (name.StartsWith("Open", StringComparison.Ordinal) && name.Length > 4) name = name[4..];
        var label = new System.Text.StringBuilder(name.Length + 4);
        foreach (var c in name)
        {
            if (char.IsUpper(c) && label.Length > 0) label.Append(' ');
            label.Append(label.Length == 0 ? c : char.ToLowerInvariant(c));
        }
        return label.ToString();
    }

    public WorkspaceObservation? WorkspaceObservation { get; private set; }

    public UserAccountObservation? AccountObservation { get; private set; }

    /// <summary>True while the account's files are being restored; the menu shows it as busy.</summary>
    public bool IsRestoringAccountFiles { get; private set; }

    /// <summary>The last readiness read for the current layout, or null where none was read.</summary>
    public OpsReadinessReport? OpsReadiness { get; private set; }

    /// <summary>Replaces the offered actions. Admissions captured before this stop being current.</summary>
    public void UpdateActions(MainMenuActionCatalog actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        lock (_gate)
        {
            if (_disposed) return;
            _actions = actions;
            _revision++;
        }
        OnPropertyChanged(nameof(Actions));
        OnPropertyChanged(nameof(Destinations));
        RequestActionCommand.NotifyCanExecuteChanged();
        GatingChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetWorkspaceObservation(WorkspaceObservation? observation)
    {
        WorkspaceObservation = observation;
        OnPropertyChanged(nameof(WorkspaceObservation));
    }

    public void SetAccountObservation(UserAccountObservation? observation)
    {
        AccountObservation = observation;
        OnPropertyChanged(nameof(AccountObservation));
    }

    public void SetAccountFilesRestoring(bool restoring)
    {
        if (IsRestoringAccountFiles == restoring) return;
        IsRestoringAccountFiles = restoring;
        OnPropertyChanged(nameof(IsRestoringAccountFiles));
        OnPropertyChanged(nameof(Destinations));
        RequestActionCommand.NotifyCanExecuteChanged();
        GatingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads the current layout's operating readiness again, when a catalog was given.</summary>
    public Task RefreshAsync()
    {
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            return _refresh = RefreshCoreAsync();
        }
    }

    private async Task RefreshCoreAsync()
    {
        var layoutId = (_scope as ICurrentLayoutContext)?.Current?.LayoutId;
        if (_opsReadiness is null || layoutId is not { } id || id == Guid.Empty)
        {
            OpsReadiness = null;
            OnPropertyChanged(nameof(OpsReadiness));
            return;
        }
        var report = await _opsReadiness.GetAsync(id).ConfigureAwait(true);
        if (_disposed) return;
        OpsReadiness = report;
        OnPropertyChanged(nameof(OpsReadiness));
    }

    /// <summary>Records the menu revision a navigation to <paramref name="request"/> started at.</summary>
    public MainMenuActionAdmission CaptureAdmission(MainMenuActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate) return new MainMenuActionAdmission(this, _revision, request);
    }

    /// <summary>
    /// True while the admission was issued by this menu, the actions have not been replaced since,
    /// and the action is still offered.
    /// </summary>
    public bool IsCurrent(MainMenuActionAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        lock (_gate)
            return !_disposed
                && ReferenceEquals(admission.Owner, this)
                && admission.Revision == _revision
                && _actions.Contains(admission.Request);
    }

    private bool CanRequest(MainMenuActionRequest? request)
    {
        lock (_gate) return !_disposed && request is not null && _actions.Contains(request);
    }

    private void Request(MainMenuActionRequest? request)
    {
        if (!CanRequest(request)) return;
        ActionRequested?.Invoke(this, request!);
    }

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        ActionRequested = null;
        GatingChanged = null;
    }

    /// <summary>Completes once a refresh that was running at disposal has finished.</summary>
    public Task DrainAsync()
    {
        lock (_gate) return _refresh.ContinueWith(static _ => { }, TaskScheduler.Default);
    }
}
