/*
 * Lists the active operating sessions from the catalog, filtered to the current layout when one is
 * set, and drives this station through create, join, operate and leave. Each command sets IsBusy
 * while it runs, and IsBusy and ActiveSession together decide which commands are enabled: create
 * and join need no active session, leave and operate need one. A layout change reloads the list,
 * and a new selection reloads its participants. Joining activates the session on this station;
 * EnterOperate then connects the realtime channel and raises EnterOperateRequested. Dispose
 * cancels the shared token, which ends every pending call.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The multiplayer lobby: lists the active operating sessions (of the current layout when one is
/// chosen), creates and joins them, and hands a joined session to the operate console.
/// </summary>
public sealed partial class OpsSessionPanelViewModel : ViewModelBase, IDisposable
{
    private readonly IOpsSessionCatalog _catalog;
    /// <summary>
    /// Optional. Without it, CanOperate is false and the operate command stays disabled.
    /// </summary>
    private readonly IOpsSessionRealtime? _realtime;
    /// <summary>
    /// Optional. Without it, CurrentLayoutId is null, so every session is listed and Create refuses
    /// to run.
    /// </summary>
    private readonly ICurrentLayoutContext? _layoutContext;
    /// <summary>
    /// Optional. Without it, join and leave only change ActiveSession and skip activation on this
    /// station.
    /// </summary>
    private readonly ISessionContextCoordinator? _sessionContext;
    private readonly IOpsReadinessCatalog? _readiness;
    /// <summary>
    /// Every catalog, readiness, activation and connection call takes this token, so cancelling it
    /// in Dispose ends them all.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;

    public OpsSessionPanelViewModel(
        IOpsSessionCatalog catalog,
        IOpsSessionRealtime? realtime,
        ICurrentLayoutContext? layoutContext,
        ISessionContextCoordinator? sessionContext,
        IOpsReadinessCatalog? readiness = null)
    {
        _catalog = catalog;
        _realtime = realtime;
        _layoutContext = layoutContext;
        _sessionContext = sessionContext;
        _readiness = readiness;
        // Subscribed only when a layout context exists; Dispose removes the same handler.
        if (_layoutContext is not null)
        {
            _layoutContext.Changed += OnLayoutChanged;
        }
        // Starts the first load at once and keeps its task in Ready for callers to await.
        // RefreshAsync handles its expected failures itself, so only other exception types fault
        // this task.
        Ready = RefreshAsync();
    }

    /// <summary>The first load of the lobby.</summary>
    public Task Ready { get; }

    /// <summary>Raised when the joined session should open in the operate console.</summary>
    public event EventHandler<OpsEnterOperateArgs>? EnterOperateRequested;

    public ObservableCollection<OpsSessionSummary> Sessions { get; } = [];

    public ObservableCollection<OpsParticipant> Participants { get; } = [];

    /// <summary>
    /// A new selection re-evaluates JoinCommand and, through OnSelectedSessionChanged, reloads
    /// Participants.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(JoinCommand))]
    private OpsSessionSummary? _selectedSession;

    /// <summary>
    /// The session this station has joined. Setting or clearing it re-evaluates the four session
    /// commands and the derived display properties.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInSession), nameof(ActiveSessionRichness), nameof(ActiveSessionName))]
    [NotifyCanExecuteChangedFor(nameof(EnterOperateCommand), nameof(LeaveCommand), nameof(JoinCommand), nameof(CreateCommand))]
    private OpsSessionSummary? _activeSession;

    public bool IsInSession => ActiveSession is not null;

    public SessionRichness? ActiveSessionRichness => ActiveSession?.Richness;

    public string ActiveSessionName => ActiveSession?.Name ?? string.Empty;

    /// <summary>
    /// Every command's CanExecute checks this flag, so a running operation disables all of them
    /// until it clears.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(JoinCommand), nameof(CreateCommand), nameof(EnterOperateCommand), nameof(LeaveCommand), nameof(RefreshCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string? _readinessNote;

    [ObservableProperty]
    private string? _newSessionName;

    public bool CanOperate => _realtime is not null;

    /// <summary>
    /// Null when there is no layout context or no layout has been chosen.
    /// </summary>
    private Guid? CurrentLayoutId => _layoutContext?.Current?.LayoutId;

    private void OnLayoutChanged(object? sender, EventArgs e)
    {
        // Ignored while busy or after Dispose. Otherwise the refresh is posted to the UI thread,
        // because it rewrites the bound collections.
        if (!_disposed && !IsBusy)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        }
    }

    /// <summary>
    /// Fire-and-forget; LoadParticipantsAsync catches its own expected exceptions.
    /// </summary>
    partial void OnSelectedSessionChanged(OpsSessionSummary? value) => _ = LoadParticipantsAsync(value);

    private async Task LoadParticipantsAsync(OpsSessionSummary? session)
    {
        // Cleared before the await, so the old session's participants never sit beside the new
        // selection. The list stays empty when the selection is null.
        Participants.Clear();
        if (session is null)
        {
            return;
        }
        try
        {
            var participants = await _catalog.GetParticipantsAsync(session.Id, _lifetime.Token);
            // The selection may change during the await. For example, select A and then B before
            // A's list arrives: A's result is dropped, and B's own load fills the list.
            if (ReferenceEquals(SelectedSession, session))
            {
                foreach (var participant in participants)
                {
                    Participants.Add(participant);
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or OperationCanceledException)
        {
            // After Dispose, the cancellation lands here and Status is left as it was.
            Status = _disposed ? Status : "Could not read who is in this session: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task Refresh() => RefreshAsync();

    private bool CanRefresh() => !IsBusy;

    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Read once before the await, so the filter and the readiness check use the same
            // layout.
            var layoutId = CurrentLayoutId;
            var sessions = await _catalog.ListActiveAsync(_lifetime.Token);
            var selectedId = SelectedSession?.Id;
            Sessions.Clear();
            // With no layout chosen, every session passes. Example: sessions A (layout L1), B (L2)
            // and C (L1) with L1 current give the list [A, C].
            foreach (var session in sessions.Where(s => layoutId is null || s.LayoutId == layoutId))
            {
                Sessions.Add(session);
            }
            // Keeps the previous selection by Id, otherwise takes the first entry, or null on an
            // empty list. In the example, a previous selection of B becomes A.
            SelectedSession = Sessions.FirstOrDefault(s => s.Id == selectedId) ?? Sessions.FirstOrDefault();
            if (ActiveSession is { } active)
            {
                // Takes the fresh summary so its name and richness update. A session no longer
                // listed keeps its old summary, and the station stays in it.
                ActiveSession = Sessions.FirstOrDefault(s => s.Id == active.Id) ?? active;
            }
            Status = Sessions.Count == 0 ? "No operating session is running. Create one to start." : null;
            // Readiness failures fall into the catches below, and their message replaces the
            // status set above.
            await LoadReadinessAsync(layoutId);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            Status = "Could not read the running sessions: " + ex.Message;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every outcome. A cancellation from Dispose is swallowed silently; a
            // cancellation from any other source passes on to the caller.
            IsBusy = false;
        }
    }

    private async Task LoadReadinessAsync(Guid? layoutId)
    {
        // The note is cleared when there is no readiness catalog or no chosen layout.
        if (_readiness is null || layoutId is not { } id)
        {
            ReadinessNote = null;
            return;
        }
        var report = await _readiness.GetAsync(id, _lifetime.Token);
        // No report gives no note. A layout without operations support gets the first message, one
        // missing essentials gets the second, and a ready layout gets no note.
        ReadinessNote = report is null ? null
            : !report.SupportsOperations
            ? report.LayoutName + " is not set up for operations yet."
            : !report.EssentialsMet
                ? report.LayoutName + " is missing essentials for operations; see Ops Readiness."
                : null;
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task Create()
    {
        // CanCreate does not look at the layout, so the command stays enabled and explains itself
        // here instead of sending anything.
        if (CurrentLayoutId is not { } layoutId)
        {
            Status = "Choose a layout first: a session runs on one layout.";
            return;
        }
        IsBusy = true;
        try
        {
            // A blank or whitespace-only name is sent as null; any other name is trimmed.
            var name = string.IsNullOrWhiteSpace(NewSessionName) ? null : NewSessionName.Trim();
            // The richness is always OperatingSession, and the third argument is always null.
            var created = await _catalog.CreateAsync(layoutId, name, null, SessionRichness.OperatingSession, _lifetime.Token);
            if (!created.Success)
            {
                Status = created.Error ?? "The session was not created.";
                return;
            }
            NewSessionName = null;
            Status = "Session created.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            Status = "The session was not created: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
        // Reached after success or a caught exception; a rejected create returns inside the try
        // and skips the reload. IsBusy is already false here because RefreshAsync sets and clears
        // it itself.
        await RefreshAsync();
    }

    private bool CanCreate() => !IsBusy && !IsInSession;

    [RelayCommand(CanExecute = nameof(CanJoin))]
    private async Task Join()
    {
        // CanJoin already requires a selection; this check covers direct calls.
        if (SelectedSession is not { } session)
        {
            return;
        }
        IsBusy = true;
        try
        {
            var joined = await _catalog.JoinAsync(session.Id, _lifetime.Token);
            if (!joined.Success)
            {
                Status = joined.Error ?? "Could not join the session.";
                return;
            }
            // In the session before it is taken on this station, so the session's kind is held when it is taken.
            ActiveSession = session;
            if (_sessionContext is not null)
            {
                var activation = await _sessionContext.ActivateAsync(session.Id, session.LayoutId, _lifetime.Token);
                if (!activation.Success)
                {
                    // Activation failed, so ActiveSession is cleared again and the station does
                    // not show as joined.
                    ActiveSession = null;
                    Status = activation.Error ?? "Could not take this session on this station.";
                    return;
                }
            }
            Status = "Joined " + session.Name + ".";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            Status = "Could not join the session: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanJoin() => !IsBusy && !IsInSession && SelectedSession is not null;

    [RelayCommand(CanExecute = nameof(CanEnterOperate))]
    private async Task EnterOperate()
    {
        if (_realtime is null || ActiveSession is not { } session)
        {
            return;
        }
        IsBusy = true;
        try
        {
            // Always Operator; the same value goes to the connection and to the event args.
            const AuthorityLevel authority = AuthorityLevel.Operator;
            var connected = await _realtime.ConnectAsync(session.Id, authority, _lifetime.Token);
            if (!connected.Success)
            {
                Status = connected.Error ?? "Could not connect to the session.";
                return;
            }
            // Raised only after a successful connect, and it hands subscribers the connected
            // realtime service.
            EnterOperateRequested?.Invoke(this, new OpsEnterOperateArgs(_realtime, authority));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            Status = "Could not connect to the session: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanEnterOperate() => !IsBusy && IsInSession && _realtime is not null;

    [RelayCommand(CanExecute = nameof(CanLeave))]
    private Task Leave() => LeaveAsync();

    private bool CanLeave() => !IsBusy && IsInSession;

    /// <summary>
    /// Returns true when there is nothing to release or the release succeeded. On false,
    /// ActiveSession stays set, so a caller such as PrepareForNavigationAsync can stay on the
    /// lobby.
    /// </summary>
    private async Task<bool> LeaveAsync()
    {
        if (ActiveSession is not { } session)
        {
            return true;
        }
        IsBusy = true;
        try
        {
            if (_sessionContext is not null)
            {
                var released = await _sessionContext.DeactivateAsync(session.Id, _lifetime.Token);
                if (!released.Success)
                {
                    Status = released.Error ?? "The session has not been released yet.";
                    return false;
                }
            }
            // Cleared only after the station released the session, or straight away when no
            // session context exists.
            ActiveSession = null;
            Status = "Left " + session.Name + ".";
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            Status = "The session has not been released yet: " + ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Leaving the lobby while in a session releases the session first.</summary>
    public Task<bool> PrepareForNavigationAsync() => LeaveAsync();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set before unsubscribing and cancelling, so OnLayoutChanged and the participants error
        // path already see it.
        _disposed = true;
        if (_layoutContext is not null)
        {
            _layoutContext.Changed -= OnLayoutChanged;
        }
        // Pending awaits then end with OperationCanceledException: RefreshAsync swallows it, and
        // LoadParticipantsAsync leaves Status untouched.
        _lifetime.Cancel();
    }
}
