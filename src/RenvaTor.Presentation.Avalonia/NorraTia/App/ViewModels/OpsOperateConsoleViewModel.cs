/*
 * Runs a live operating console: it mounts the layout's authored panel from the editor catalog as
 * a live scene, then paints turnout positions, aspects, occupancy, exits, locks and train names
 * onto its cells. That state comes from a local live-state read, repeated on a timer, from
 * layout-state pushes by the realtime session, or from both. Operator actions (turnout throws,
 * turntable alignment, throttle, function toggles, emergency stops and train placement) go out
 * through the realtime session, and their failures become status text instead of exceptions. In
 * multiplayer mode a server access projection gates every ordinary control, and a projection is
 * refused if it would widen authority within the same admission generation. The constructor wires
 * the events and starts LoadAsync, exposed as Ready; Dispose unhooks them, stops the poll and
 * releases the session.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The operating console: the layout's live occupancy, aspects and turnouts
/// plus the operator's trains with throttle, functions and emergency stop.
/// </summary>
public sealed partial class OpsOperateConsoleViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    /// <summary>
    /// Headline prefixes that the failure callbacks passed to GuardActuationAsync put in front of
    /// the label, target and reason in Status.
    /// </summary>
    private const string EstopNotConfirmedHeadline = "E-STOP NOT CONFIRMED AT HARDWARE: verify the layout stopped; cut track power manually if unsure.";
    private const string ThrottleNotActuatedHeadline = "THROTTLE NOT ACTUATED AT HARDWARE: the locomotive did not respond.";
    private const string TurnoutNotThrownHeadline = "TURNOUT NOT THROWN: the layout host did not actuate it.";
    /// <summary>
    /// Status used when a local read reports the not-running case; ShowingHostStateStatus is public
    /// so views and callers can compare against it.
    /// </summary>
    private const string NotRunningStatus = "Not running, so the panel shows no live indications. Choose Start driving on the CTC Dispatcher.";
    public const string ShowingHostStateStatus = "Live: showing the session host's layout. Nothing runs on this computer; the host's computer runs the session.";

    /// <summary>Default local-read cadence: a caller that omits
    /// <c>safetyPollInterval</c> gets this (10 s).</summary>
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Empty fallbacks handed to BoardSignalKeys.KeyOf when a layout state carries no signal cell
    /// or slot map, so that lookup always receives a map.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, Guid> NoSignalCells = new Dictionary<Guid, Guid>();
    private static readonly IReadOnlyDictionary<(Guid PanelId, string Code, string MemberKey), Guid> NoSignalSlots = new Dictionary<(Guid, string, string), Guid>();
    /// <summary>
    /// The session channel: the source of pushed layout state, activity, connection and access
    /// events, and the target of every actuation and of the leave request.
    /// </summary>
    private readonly IOpsSessionRealtime _realtime;
    private readonly ILayoutEditorCatalog? _editorCatalog;
    /// <summary>
    /// Serialises ReleaseForExitAsync so Leave, navigation and Dispose never run LeaveAsync
    /// concurrently; once _releaseConfirmed is set, later callers return true without calling it
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _releaseGate = new(1, 1);
    /// <summary>
    /// When set, the console reads live state itself and polls it on _safetyPollInterval; when null
    /// it relies on realtime pushes only, and LoadAsync sets a connection-based status instead.
    /// </summary>
    private readonly ICtcPanelCatalog? _localState;
    private readonly IMovableDeviceCatalog? _movableDevices;
    private readonly Guid _layoutId;
    private readonly TimeSpan _safetyPollInterval;
    /// <summary>
    /// Multiplayer mode: ordinary controls are gated by _serverAccess instead of Authority, train
    /// rows follow the server's assignment, and a local not-running read switches to showing the
    /// host's pushed state.
    /// </summary>
    private readonly bool _requiresServerAccess;
    private readonly ILogger? _logger;
    private IDisposable? _liveSub;
    private RepeatingTick? _poll;
    private bool _disposed;
    private bool _releaseConfirmed;
    /// <summary>
    /// Coalescing flags for RefreshLocalStateAsync: a refresh asked for while one is running only
    /// sets _refreshPending, and one follow-up read runs when the current read ends.
    /// </summary>
    private bool _refreshInFlight;
    private bool _refreshPending;
    /// <summary>
    /// Set while the console mirrors the host's pushed state after a local not-running read;
    /// ShowHostState repaints only once per such spell, and the next usable local read clears it.
    /// </summary>
    private bool _showingHostState;
    /// <summary>True when the open layout ships an authored ops panel. The
    /// fallback turnout rows never coexist with an authored board.</summary>
    private bool _hasAuthoredPanel;
    /// <summary>
    /// Replaced only by TryApplyServerAccess and reset by ClearServerOperationalState; the
    /// capability properties read it on every evaluation.
    /// </summary>
    private OpsSessionAccess _serverAccess = OpsSessionAccess.Disconnected;
    /// <summary>
    /// The state most recently painted by ApplyState, kept so an access change can repaint without
    /// a new push and so TrainInBlock can find the train on a block.
    /// </summary>
    private OpsLayoutState _lastLayoutState = OpsLayoutState.Empty;
    /// <summary>
    /// Critical function warnings keyed by train id and function number, held apart from the rows
    /// so a train row that is removed and later recreated gets its warnings back.
    /// </summary>
    private readonly Dictionary<(Guid TrainId, int Number), string> _functionWarnings = [];
    /// <summary>
    /// Starts true whenever an editor catalog is given and stays so until LoadAsync mounts a panel;
    /// while true, turnout and align controls are off and VisibleStatus carries the reason.
    /// </summary>
    private bool _presentationUnavailable;
    private string? _presentationUnavailableReason;
    /// <summary>
    /// Set when the movable-device read fails; it disables only the align control and adds its
    /// reason to VisibleStatus.
    /// </summary>
    private bool _movableDevicesUnavailable;
    private string? _movableDevicesUnavailableReason;

    /// <summary>The latest leave failure, or null.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLeaveError))]
    private string? _leaveError;

    /// <summary>
    /// Receives every LeaveError value through OnLeaveErrorChanged, including null once a release
    /// succeeds.
    /// </summary>
    public SessionNoticeFold LeaveNotice { get; } = new();
    /// <summary>
    /// Raised by the Leave command only after the session release has been confirmed.
    /// </summary>
    public event EventHandler? LeaveRequested;
    public bool HasLeaveError => !string.IsNullOrEmpty(LeaveError);

    partial void OnLeaveErrorChanged(string? value) => LeaveNotice.Track(value);

    [ObservableProperty]
    private TrackEditorScene _scene;
    /// <summary>
    /// Optional viewer preferences; when absent, virtual signals are shown.
    /// </summary>
    private readonly ViewerDisplayPreferences? _display;
    public event EventHandler? SceneRefreshRequested;

    /// <summary>
    /// Every scene assigned to Scene takes the current virtual-signal preference, so switching
    /// panels keeps the viewer's choice.
    /// </summary>
    partial void OnSceneChanged(TrackEditorScene value) => value.HideVirtualSignals = _display?.HideVirtualSignals ?? false;

    /// <summary>
    /// Mounted .rcpkg panels are immutable runtime content. Selecting another
    /// panel changes only the monitor's local render state; it emits no package,
    /// catalog, or layout mutation.
    /// </summary>
    public ObservableCollection<EditorPanelModel> AvailablePanels { get; } = [];

    /// <summary>
    /// Changing the panel also re-raises the three review properties, which read straight from the
    /// selected panel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PanelReviewSummary)),
     NotifyPropertyChangedFor(nameof(PanelNeedsReview)), NotifyPropertyChangedFor(nameof(PanelBlocksOperation))]
    private EditorPanelModel? _selectedPanel;
    /// <summary>
    /// Keeps OnSelectedPanelChanged quiet while LoadAsync sets the first panel, because LoadAsync
    /// builds that scene itself and its own state reads follow.
    /// </summary>
    private bool _loadingInitialPanel;

    public string PanelReviewSummary => SelectedPanel?.ReviewSummary ?? string.Empty;
    public bool PanelNeedsReview => SelectedPanel?.NeedsAttention == true;
    public bool PanelBlocksOperation => SelectedPanel?.BlocksOperation == true;

    partial void OnSelectedPanelChanged(EditorPanelModel? value)
    {
        // Ignores a cleared selection, a change after Dispose and the initial selection made by
        // LoadAsync.
        if (value is null || _disposed || _loadingInitialPanel)
            return;
        // The new scene starts without dynamic cell state; the reseed started below repaints it.
        var scene = TrackEditorScene.FromModel(value.ToScene());
        scene.Mode = SwitchboardDisplayMode.Live;
        Scene = scene;
        // Not awaited: the handler returns at once and the reseed paints the board when its reads
        // finish.
        _ = ReseedAfterPanelSwitchAsync();
    }

    /// <summary>Re-reads the viewer's virtual-signal preference when it
    /// changes and asks the view to redraw.</summary>
    private void OnDisplayChanged(object? sender, EventArgs args)
    {
        // Preference events that arrive after Dispose are ignored.
        if (_disposed) return;
        // A missing preferences object compares as false here, so virtual signals are shown.
        Scene.HideVirtualSignals = _display?.HideVirtualSignals == true;
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Repaints a newly selected panel's scene from the same layout-wide sources that LoadAsync
    /// uses.
    /// </summary>
    private async Task ReseedAfterPanelSwitchAsync()
    {
        // The local control-state overlay is layout-scoped, not panel-scoped;
        // reseeding keeps throw gating source-accurate while rendering the
        // selected panel's own topology.
        await RefreshLocalStateAsync();
        // The pushed realtime state is applied unless a local catalog exists and the realtime
        // state is still the shared Empty instance, which would otherwise blank what the local
        // read just painted; OnStateReceived may still ignore it.
        if (_localState is null || !ReferenceEquals(_realtime.LayoutState, OpsLayoutState.Empty)) OnStateReceived(this, _realtime.LayoutState);
    }

    [ObservableProperty]
    private bool _hasMovableDevices;

    /// <summary>
    /// One row per readable movable device, rebuilt in full by LoadMovableDevicesAsync.
    /// </summary>
    public ObservableCollection<OpsMovableDeviceRow> MovableDevices { get; } = [];
    /// <summary>
    /// Reconciled in place by ApplyTrainRows, so row objects bound by the view, and their function
    /// buttons, survive each update.
    /// </summary>
    public ObservableCollection<OpsTrainRow> Trains { get; } = [];
    /// <summary>
    /// Turnout rows shown only when no authored panel is mounted; ApplyFallbackTurnouts keeps them
    /// in step with the reported positions.
    /// </summary>
    public ObservableCollection<OpsTurnoutRow> FallbackTurnouts { get; } = [];
    /// <summary>
    /// Session activity appended in the order the realtime events arrive.
    /// </summary>
    public ObservableCollection<OpsSessionActivity> Activity { get; } = [];

    /// <summary>
    /// The raw status line; views show VisibleStatus, which appends presentation and movable-device
    /// failure text.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VisibleStatus))]
    private string _status = "Loading the operating panel…";

    [ObservableProperty]
    private bool _sidePanelVisible = true;

    /// <summary>
    /// Together with PhysicalUnavailable this decides NotRunning through LiveSourceChip, so both
    /// re-raise the derived labels.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceLabel)),
     NotifyPropertyChangedFor(nameof(NotRunning)), NotifyPropertyChangedFor(nameof(PhysicalFeedUnavailable))]
    private string _unavailableReason = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceLabel))]
    private CtcLiveStateKind _source;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceLabel)),
     NotifyPropertyChangedFor(nameof(NotRunning)), NotifyPropertyChangedFor(nameof(PhysicalFeedUnavailable))]
    private bool _physicalUnavailable;

    /// <summary>
    /// Every capability property reads the connection state, so a change re-raises all of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConnectionLabel)), NotifyPropertyChangedFor(nameof(CanOperate)), NotifyPropertyChangedFor(nameof(CanSetThrottle)), NotifyPropertyChangedFor(nameof(CanSetFunction)), NotifyPropertyChangedFor(nameof(CanThrowTurnout)), NotifyPropertyChangedFor(nameof(CanAlignTurntable)), NotifyPropertyChangedFor(nameof(CanEmergencyStop))]
    private OpsConnectionState _connectionState;

    public string Title { get; }
    public AuthorityLevel Authority { get; }
    /// <summary>
    /// The LoadAsync task started by the constructor; awaiting it waits for the first panel,
    /// devices, reads and requests.
    /// </summary>
    public Task Ready { get; }
    /// <summary>
    /// The most recent local read, set before it is awaited so callers can wait for the read now in
    /// flight.
    /// </summary>
    public Task? LastRefreshTask { get; private set; }

    /// <summary>
    /// WaitingForAdmission, Reconnecting, AuthorityLost and the other states all count as not
    /// operational.
    /// </summary>
    private bool HasOperationalConnection => ConnectionState is OpsConnectionState.LocalConnected or OpsConnectionState.Connected;
    /// <summary>
    /// Always true outside multiplayer mode, because &amp;&amp; binds tighter than ||; inside it,
    /// needs a Connected state plus an admitted access with a non-empty session and a positive
    /// admission generation.
    /// </summary>
    private bool HasFreshServerAccess => !_requiresServerAccess || ConnectionState == OpsConnectionState.Connected
        && _serverAccess.IsAdmitted && _serverAccess.SessionId != Guid.Empty && _serverAccess.AdmissionGeneration > 0;
    /// <summary>
    /// Emergency stop is left out on purpose, since it follows its own rule in CanEmergencyStop.
    /// </summary>
    public bool CanOperate => CanSetThrottle || CanSetFunction || CanThrowTurnout || CanAlignTurntable;
    /// <summary>
    /// Outside multiplayer the local Authority must be Operator or higher; inside, the server's
    /// per-capability flag decides. An Observer in local mode cannot set throttle even while
    /// connected.
    /// </summary>
    public bool CanSetThrottle => HasOperationalConnection && HasFreshServerAccess && (!_requiresServerAccess
        ? Authority >= AuthorityLevel.Operator : _serverAccess.CanSetThrottle);
    public bool CanSetFunction => HasOperationalConnection && HasFreshServerAccess && (!_requiresServerAccess
        ? Authority >= AuthorityLevel.Operator : _serverAccess.CanSetFunction);
    /// <summary>
    /// Turnout throws also need the presentation to be available, because the cells that carry the
    /// node ids come from the mounted panel.
    /// </summary>
    public bool CanThrowTurnout => !_presentationUnavailable && HasOperationalConnection && HasFreshServerAccess
        && (!_requiresServerAccess
        ? Authority >= AuthorityLevel.Operator : _serverAccess.CanThrowTurnout);
    /// <summary>
    /// Alignment also needs a readable movable-device list on top of everything a turnout throw
    /// needs.
    /// </summary>
    public bool CanAlignTurntable => !_presentationUnavailable && !_movableDevicesUnavailable && HasOperationalConnection && HasFreshServerAccess && (!_requiresServerAccess
        ? Authority >= AuthorityLevel.Operator : _serverAccess.CanAlignTurntable);
    /// <summary>
    /// In multiplayer, emergency stop stays open while WaitingForAdmission and needs only a
    /// non-empty session and the server's flag, not admission; locally any operational connection
    /// suffices, whatever the Authority.
    /// </summary>
    public bool CanEmergencyStop => _requiresServerAccess
        ? ConnectionState is OpsConnectionState.Connected or OpsConnectionState.WaitingForAdmission
          && _serverAccess.SessionId != Guid.Empty && _serverAccess.CanEmergencyStop
        : HasOperationalConnection;

    public bool HasTrains => Trains.Count > 0;
    /// <summary>
    /// Fallback rows show only when there is no authored panel, the presentation is available and
    /// at least one row exists.
    /// </summary>
    public bool HasFallbackTurnouts => !_presentationUnavailable && !_hasAuthoredPanel && FallbackTurnouts.Count > 0;
    public string VisibleStatus => WithPresentationFailures(Status);
    /// <summary>
    /// NotRunning is the case LiveSourceChip picks out from the flag and reason;
    /// PhysicalFeedUnavailable is every other degraded read.
    /// </summary>
    public bool NotRunning => LiveSourceChip.IsNotRunning(PhysicalUnavailable, UnavailableReason);
    public bool PhysicalFeedUnavailable => PhysicalUnavailable && !NotRunning;

    /// <summary>
    /// Builds the refusal text for a blocked control; for example ControlBlockedText("turnout
    /// control") in the not-running case gives "Not running, so turnout control is disabled."
    /// </summary>
    private string ControlBlockedText(string control) => NotRunning
        ? "Not running, so " + control + " is disabled."
        : "Physical feed unavailable: " + control + " is disabled until the feed is live.";

    /// <summary>
    /// In multiplayer the label is fixed and the local Source is not shown.
    /// </summary>
    public string SourceLabel => _requiresServerAccess
        ? "Remote Session"
        : LiveSourceChip.Label(Source, NotRunning, "Not running. Choose Start driving on the CTC Dispatcher.");

    public string ConnectionLabel => ConnectionState switch
    {
        OpsConnectionState.Connecting => "Connecting…",
        OpsConnectionState.LocalConnected => "Live · This computer",
        OpsConnectionState.Connected => "Live · Multiplayer",
        OpsConnectionState.WaitingForAdmission => "Waiting · Crew Call",
        OpsConnectionState.Reconnecting => "Reconnecting…",
        OpsConnectionState.AuthorityLost => "HOST AUTHORITY LOST",
        _ => "Not connected",
    };

    /// <summary>
    /// Parameterless form: a NullRealtime session, Observer authority and no catalogs or layout, so
    /// no panel is loaded and the presentation never counts as unavailable.
    /// </summary>
    public OpsOperateConsoleViewModel() : this(new NullRealtime(), AuthorityLevel.Observer, null, null)
    {
    }

    /// <summary>
    /// Forwards with no local-state catalog, so this console depends on realtime pushes only and
    /// starts no poll.
    /// </summary>
    public OpsOperateConsoleViewModel(IOpsSessionRealtime realtime, AuthorityLevel authority,
        ILayoutEditorCatalog? editorCatalog, ICurrentLayoutContext? layoutContext) : this(
        realtime, authority, editorCatalog, layoutContext, localState: null)
    {
    }

    public OpsOperateConsoleViewModel(IOpsSessionRealtime realtime, AuthorityLevel authority,
        ILayoutEditorCatalog? editorCatalog, ICurrentLayoutContext? layoutContext,
        ICtcPanelCatalog? localState, TimeSpan? safetyPollInterval = null,
        IMovableDeviceCatalog? movableDevices = null, bool requireServerAccess = false, ILogger? logger = null,
        ITrainPlacementControl? trainPlacement = null, ViewerDisplayPreferences? display = null)
    {
        // Subscribes to preference changes and starts a load if the preferences are not loaded
        // yet, without waiting for it.
        _display = display;
        if (_display is not null)
        {
            _display.Changed += OnDisplayChanged;
            if (!_display.Loaded) _ = _display.RefreshAsync();
        }
        // The placement picker exists only when a placement control is given; otherwise
        // TrainPlacement stays null and placement gestures report that placement is unavailable.
        if (trainPlacement is not null)
        {
            TrainPlacement = new TrainPlacementPickerViewModel(trainPlacement, logger);
            TrainPlacement.Reported += OnTrainPlacementReported;
            TrainPlacement.Accepted += OnTrainPlacementAccepted;
        }
        _realtime = realtime;
        _editorCatalog = editorCatalog;
        // A caller that passes null gets the class default of 10 seconds.
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;
        _localState = localState;
        _movableDevices = movableDevices;
        _requiresServerAccess = requireServerAccess;
        _logger = logger;
        Authority = authority;
        LayoutSelection? layout = layoutContext?.Current;
        // Guid.Empty marks "no layout": LoadAsync then skips the panel and device reads, and local
        // reads are made with the empty id.
        _layoutId = layout?.LayoutId ?? Guid.Empty;
        // For example, layout "Yard" opened with Operator authority gives "Operating  •  Yard  •
        // Operator"; a blank name gives just "Operating".
        Title = string.IsNullOrWhiteSpace(layout?.LayoutName) ? "Operating" : $"Operating  •  {layout.LayoutName}  •  {authority}";
        // A minimal one-cell live scene stands in until LoadAsync mounts a panel.
        _scene = new TrackEditorScene(1, 1, 24)
        {
            Mode = SwitchboardDisplayMode.Live
        };
        _scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
        // With a catalog the presentation counts as unavailable until a panel is mounted; the
        // reason says whether a layout is missing or the panel is still loading.
        _presentationUnavailable = _editorCatalog is not null;
        _presentationUnavailableReason = _editorCatalog is null ? null
            : (_layoutId == Guid.Empty ? "no operating layout is selected" : "the operating panel is still loading");

        // Handlers are attached before State and Access are read, so an event raised after these
        // reads is not lost.
        _realtime.StateReceived += OnStateReceived;
        _realtime.ActivityReceived += OnActivity;
        _realtime.StateChanged += OnConnectionChanged;
        _realtime.AccessChanged += OnAccessChanged;
        _connectionState = _realtime.State;
        // Seeds access from the client's current projection; if the connection is not yet
        // Connected or Waiting, TryApplyServerAccess just clears the operational state.
        if (_requiresServerAccess)
            TryApplyServerAccess(_realtime.Access);
        // LoadAsync starts here, inside the constructor; everything before its first await runs
        // synchronously.
        Ready = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var document = await _editorCatalog.GetDocumentAsync(_layoutId);
                // A null document or one with no panels takes the else branch and leaves the
                // presentation marked unavailable.
                if (document?.Panels is { Count: > 0 } panels)
                {
                    AvailablePanels.Clear();
                    foreach (var panel in panels)
                        AvailablePanels.Add(panel);
                    // Prefers a panel whose name contains "Main Diagram", ignoring case, and
                    // otherwise takes the first panel listed.
                    var initial = panels.FirstOrDefault(p => p.Name.Contains("Main Diagram", StringComparison.OrdinalIgnoreCase))
                        ?? panels[0];
                    _loadingInitialPanel = true;
                    try
                    {
                        SelectedPanel = initial;
                    }
                    finally
                    {
                        _loadingInitialPanel = false;
                    }
                    // The scene for the first panel is built here rather than in
                    // OnSelectedPanelChanged, which the guard above kept silent.
                    var scene = TrackEditorScene.FromModel(initial.ToScene());
                    scene.Mode = SwitchboardDisplayMode.Live;
                    Scene = scene;
                    // From now on ApplyFallbackTurnouts returns early, so fallback rows are
                    // cleared here and never rebuilt while this console lives.
                    _hasAuthoredPanel = true;
                    SetPresentationUnavailable(false, null);
                    FallbackTurnouts.Clear();
                    OnPropertyChanged(nameof(HasFallbackTurnouts));
                }
                else
                {
                    SetPresentationUnavailable(true, "the mounted package contains no operating panel for this layout");
                }
            }
            catch (Exception exception)
            {
                // Any read failure keeps the placeholder scene and marks the presentation
                // unavailable, which disables turnout and align; the rest of the load still runs.
                _logger?.LogWarning(exception, "OpsOperateConsoleViewModel: reading the mounted package panel threw.");
                SetPresentationUnavailable(true, "the mounted package could not be read");
            }
        }

        // Order matters: devices first, then the local read, then any pushed state on top, then
        // fresh state and access requests, and the poll last.
        await LoadMovableDevicesAsync();
        await RefreshLocalStateAsync();
        // Same guard as in ReseedAfterPanelSwitchAsync: an Empty push must not blank what the
        // local read has just painted.
        if (_localState is null || !ReferenceEquals(_realtime.LayoutState, OpsLayoutState.Empty))
            OnStateReceived(this, _realtime.LayoutState);
        await _realtime.RequestStateAsync();
        if (_requiresServerAccess)
            await _realtime.RequestAccessAsync();
        // Without local state nothing has set a live status yet, so it is derived from connection
        // and capabilities; the first matching arm wins, so Connected with only CanEmergencyStop
        // gives the observing text.
        if (_localState is null)
        {
            Status = ConnectionState switch
            {
                OpsConnectionState.Connected when CanOperate => "Live: controls reflect the current server access projection.",
                OpsConnectionState.Connected when CanEmergencyStop => "Live: observing (emergency stop available).",
                OpsConnectionState.WaitingForAdmission when CanEmergencyStop => "Waiting for Crew Call admission: ordinary controls are disabled; emergency stop remains available.",
                OpsConnectionState.WaitingForAdmission => "Waiting for Crew Call admission: controls are disabled.",
                OpsConnectionState.Connecting => "Connecting to RenvaTor…",
                OpsConnectionState.Reconnecting => "Reconnecting: controls are disabled.",
                _ => "Not connected to an operating session: controls are disabled.",
            };
        }
        // The poll starts only with a local catalog and not if Dispose ran while the load was
        // awaiting.
        if (_localState is not null && !_disposed)
            StartSafetyPoll();
    }

    /// <summary>
    /// A single local read on demand, ignored after Dispose; also used after an accepted train
    /// placement.
    /// </summary>
    public Task RunSafetyPollOnce() => _disposed ? Task.CompletedTask : RefreshLocalStateAsync();

    private async Task RefreshLocalStateAsync()
    {
        if (_localState is null)
            return;
        // A read is already running: record the request and let the running call do one more read
        // when it ends.
        if (_refreshInFlight)
        {
            _refreshPending = true;
            return;
        }
        _refreshInFlight = true;
        // LastRefreshTask is set before awaiting so callers can wait on the read now in flight.
        var refresh = RunLocalRefreshCoreAsync();
        LastRefreshTask = refresh;
        try
        {
            await refresh;
        }
        finally
        {
            _refreshInFlight = false;
            // Every request that came in during the read is served by one re-run; three poll ticks
            // during one slow read give one extra read, not three. None runs after Dispose.
            if (_refreshPending && !_disposed)
            {
                _refreshPending = false;
                _ = RefreshLocalStateAsync();
            }
        }
    }

    /// <summary>
    /// Any exception from the read becomes an Unavailable state whose reason carries the message,
    /// so the board degrades instead of the poll failing.
    /// </summary>
    private async Task RunLocalRefreshCoreAsync()
    {
        CtcLiveState state;
        try
        {
            // The null-forgiving operator holds because RefreshLocalStateAsync returns early when
            // _localState is null.
            state = await _localState!.GetLiveStateAsync(_layoutId);
        }
        catch (Exception exception)
        {
            ApplyLocalState(CtcLiveState.Unavailable("Live-state read failed: " + exception.Message));
            return;
        }
        ApplyLocalState(state);
    }

    private void ApplyLocalState(CtcLiveState state)
    {
        // In multiplayer a local not-running read is expected, since the host runs the session, so
        // the console shows the host's pushed state instead of a degraded board.
        if (_requiresServerAccess && LiveSourceChip.IsNotRunning(state.IsUnavailable, state.Reason))
        {
            ShowHostState();
            return;
        }
        // Any other read ends host-state mode, so a later not-running read repaints the host state
        // again.
        _showingHostState = false;
        Source = state.Source;
        PhysicalUnavailable = state.IsUnavailable;
        UnavailableReason = state.Reason ?? string.Empty;
        // An unavailable feed blanks every cell and the train list, so no stale indications
        // remain.
        if (state.IsUnavailable)
        {
            foreach (var cell in Scene.AllCells())
                Scene.SetCell(cell, default(CellDynamicState));
            Trains.Clear();
            OnPropertyChanged(nameof(HasTrains));
            // Chosen after UnavailableReason is set, because NotRunning reads it.
            Status = NotRunning ? NotRunningStatus : "PHYSICAL FEED UNAVAILABLE: the panel is degraded; no live indications presented.";
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        ApplyState(MapLocalToLayoutState(state));
        Status = CanOperate ? "Live: click a turnout to throw it." : "Live: observing (emergency stop available).";
    }

    /// <summary>
    /// Turns a local live-state read into the same layout-state shape the realtime session pushes,
    /// so ApplyState paints both sources one way.
    /// </summary>
    private static OpsLayoutState MapLocalToLayoutState(CtcLiveState state)
    {
        // Each block that shows occupied with a non-empty train id gives one train, named after it
        // or, if unnamed, after the first six hex digits of its id (id 1a2b3c4d-… gives "1a2b3c"),
        // with speed 0 and direction "Unknown"; a train on several blocks keeps only its first
        // block.
        var trains = state.BlockStates
            .Where(kv => kv.Value.ShowsOccupied && kv.Value.OccupyingTrainId is { } trainId && trainId != Guid.Empty)
            .Select(kv => new OpsTrainState(
                kv.Value.OccupyingTrainId!.Value,
                string.IsNullOrWhiteSpace(kv.Value.OccupyingTrainName)
                    ? kv.Value.OccupyingTrainId.Value.ToString("N").Substring(0, 6)
                    : kv.Value.OccupyingTrainName,
                0, "Unknown", kv.Key))
            .GroupBy(t => t.TrainId)
            .Select(g => g.First())
            .ToList();
        // The turnout and aspect maps are copied into new dictionaries; blocks with unknown
        // occupancy are left out rather than reported clear, so their cells show no occupancy.
        return new OpsLayoutState(
            new Dictionary<Guid, string>(state.TurnoutPositions),
            state.BlockStates.Where(kv => !kv.Value.OccupancyUnknown).ToDictionary(kv => kv.Key, kv => kv.Value.IsOccupied),
            new Dictionary<Guid, string>(state.SignalAspects),
            trains,
            null)
        {
            SensorStates = state.SensorStates,
            BlockExits = state.BlockExits,
            BlockEndLocks = state.BlockEndLocks,
            SignalSlots = state.SignalSlots,
            SignalCells = state.SignalCells
        };
    }

    /// <summary>
    /// Paints one layout state onto every cell of the current scene, then reconciles train and
    /// fallback turnout rows and asks the view to redraw once.
    /// </summary>
    private void ApplyState(OpsLayoutState state)
    {
        // Stored first so a later access change or TrainInBlock sees the state now being painted.
        _lastLayoutState = state;
        foreach (var cell in Scene.AllCells())
        {
            // Contact cells show only sensor occupancy, with every other indication cleared;
            // without sensor data they show no occupancy.
            if (ContactCellState.IsContact(cell))
            {
                BlockOccupancy? contactOccupancy = state.SensorStates is { } sensors
                    ? ContactCellState.Occupancy(cell, sensors)
                    : null;
                Scene.SetCell(cell, new CellDynamicState(null, null, contactOccupancy, null, null, null, null, null, null,
                    BlockEndLockMarks.None, BlockEndLockMarks.None));
                continue;
            }
            // Cells that BoardSignalKeys maps to no graph node are skipped and keep whatever they
            // showed before.
            if (BoardSignalKeys.KeyOf(cell, state.SignalCells ?? NoSignalCells, state.SignalSlots ?? NoSignalSlots) is not { } nodeId)
                continue;

            TurnoutPosition? turnout = null;
            SignalAspect? aspect = null;
            BlockOccupancy? occupancy = null;
            // Positions and aspects arrive as text and are parsed ignoring case; an unknown name
            // leaves that indication null.
            if (state.TurnoutPositions.TryGetValue(nodeId, out var turnoutText)
                && Enum.TryParse<TurnoutPosition>(turnoutText, true, out var parsedTurnout))
                turnout = parsedTurnout;
            if (state.SignalAspects.TryGetValue(nodeId, out var aspectText)
                && Enum.TryParse<SignalAspect>(aspectText, true, out var parsedAspect))
                aspect = parsedAspect;
            // A block missing from the map keeps occupancy null, shown as unknown rather than
            // clear.
            if (state.BlockOccupancy.TryGetValue(nodeId, out var occupied))
                occupancy = occupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear;
            // occupied stays false when the block has no entry, so only occupied blocks get a
            // train name, taken from the first train whose BlockId matches.
            var trainName = occupied ? state.Trains.FirstOrDefault(t => t.BlockId == nodeId)?.Name : null;

            BlockEndIndication? startExit = null, endExit = null;
            // Exit indications are drawn only when the state carries BlockExits.
            if (state.BlockExits is { } exits)
                (startExit, endExit) = BoardBlockExits.For(exits, nodeId, cell.CellId);

            var startLock = BlockEndLockMarks.None;
            var endLock = BlockEndLockMarks.None;
            // The mirrored flag is true only when exits exist and BoardBlockEndLocks reports this
            // cell as mirrored; otherwise the marks come out unmirrored.
            if (state.BlockEndLocks is { } locks)
                (startLock, endLock) = BoardBlockEndLocks.Marks(locks, nodeId,
                    state.BlockExits is { } mirrorExits && BoardBlockEndLocks.IsMirrored(mirrorExits, nodeId, cell.CellId));

            Scene.SetCell(cell, new CellDynamicState(turnout, aspect, occupancy, trainName, null, startExit, endExit, null, null,
                startLock, endLock));
        }
        ApplyTrainRows(state);
        OnPropertyChanged(nameof(HasTrains));
        ApplyFallbackTurnouts(state.TurnoutPositions);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reconciles the Trains collection in place against one state, then pushes the current
    /// capability flags into every row.
    /// </summary>
    private void ApplyTrainRows(OpsLayoutState state)
    {
        // Empty train ids are dropped and the last entry per id wins.
        var live = state.Trains
            .Where(t => t.TrainId != Guid.Empty)
            .GroupBy(t => t.TrainId)
            .ToDictionary(g => g.Key, g => g.Last());
        // In multiplayer the rows follow the server's assignment, not telemetry: an assigned train
        // gets a row even without telemetry, and telemetry for unassigned trains is ignored.
        if (_requiresServerAccess)
        {
            // Missing or stale access gives an empty assignment list, which removes every row.
            var assigned = HasFreshServerAccess
                ? _serverAccess.AssignedTrains
                    .Where(t => t.TrainId != Guid.Empty)
                    .GroupBy(t => t.TrainId)
                    .Select(g => g.Last())
                    .ToList()
                : new List<OpsAssignedTrain>();
            var assignedIds = assigned.Select(t => t.TrainId).ToHashSet();
            // Removal runs backwards so the remaining indices stay valid.
            for (var i = Trains.Count - 1; i >= 0; i--)
            {
                if (!assignedIds.Contains(Trains[i].TrainId))
                    Trains.RemoveAt(i);
            }
            foreach (var assignment in assigned)
            {
                var row = Trains.FirstOrDefault(r => r.TrainId == assignment.TrainId);
                if (row is null)
                {
                    row = new OpsTrainRow(assignment.TrainId, assignment.DisplayName);
                    ApplyRetainedFunctionWarnings(row);
                    Trains.Add(row);
                }
                else
                {
                    row.ApplyAssignmentName(assignment.DisplayName);
                }
                // Assigned trains without telemetry have their live values cleared rather than
                // left stale.
                if (live.TryGetValue(assignment.TrainId, out var telemetry))
                    row.ApplyLiveTelemetry(telemetry);
                else
                    row.ClearLiveTelemetry();
                // Tags are replaced on every update and become null when the state carries none.
                row.Tag = state.TrainTags?.GetValueOrDefault(assignment.TrainId);
            }
            RefreshTrainCapabilities();
            return;
        }

        // Local mode: rows follow the telemetry alone; a train no longer reported loses its row.
        for (var i = Trains.Count - 1; i >= 0; i--)
        {
            if (!live.ContainsKey(Trains[i].TrainId))
                Trains.RemoveAt(i);
        }
        var known = Trains.Select(r => r.TrainId).ToHashSet();
        foreach (var train in live.Values)
        {
            var row = Trains.FirstOrDefault(r => r.TrainId == train.TrainId);
            if (row is not null)
            {
                row.ApplyLiveTelemetry(train);
                row.Tag = state.TrainTags?.GetValueOrDefault(train.TrainId);
            }
            else if (!known.Contains(train.TrainId))
            {
                // A train seen for the first time gets a row seeded from telemetry, and its
                // retained function warnings are restored.
                var added = new OpsTrainRow(train)
                {
                    Tag = state.TrainTags?.GetValueOrDefault(train.TrainId)
                };
                ApplyRetainedFunctionWarnings(added);
                Trains.Add(added);
            }
        }
        // Pushed after every reconcile, so both new and existing rows carry the current flags.
        RefreshTrainCapabilities();
    }

    private void ApplyFallbackTurnouts(IReadOnlyDictionary<Guid, string> turnoutPositions)
    {
        // With an authored panel or no presentation, fallback rows are dropped, and
        // HasFallbackTurnouts is re-raised only when something was removed.
        if (_hasAuthoredPanel || _presentationUnavailable)
        {
            if (FallbackTurnouts.Count > 0)
            {
                FallbackTurnouts.Clear();
                OnPropertyChanged(nameof(HasFallbackTurnouts));
            }
            return;
        }
        // Rows no longer reported are removed, existing rows are updated in place, and new ids are
        // appended in ascending Guid order; rows A and C with positions for B and C leave C
        // updated and B appended after it.
        var present = turnoutPositions.Keys.ToHashSet();
        for (var i = FallbackTurnouts.Count - 1; i >= 0; i--)
        {
            if (!present.Contains(FallbackTurnouts[i].NodeId))
                FallbackTurnouts.RemoveAt(i);
        }
        var rows = FallbackTurnouts.ToDictionary(r => r.NodeId);
        foreach (var (nodeId, position) in turnoutPositions.OrderBy(kv => kv.Key))
        {
            if (rows.TryGetValue(nodeId, out var row))
                row.ApplyPosition(position);
            else
                FallbackTurnouts.Add(new OpsTurnoutRow(nodeId, position, "powered", null));
        }
        OnPropertyChanged(nameof(HasFallbackTurnouts));
    }

    /// <summary>
    /// True when the candidate grants anything the current access lacks: new admission, a different
    /// role while both are admitted, any ordinary capability flag turning on, or any train not
    /// already assigned. Current throttle-only with T1 against a candidate that adds T2 gives true;
    /// losing rights gives false, and emergency stop is not compared.
    /// </summary>
    private static bool WidensOrdinaryAuthority(OpsSessionAccess current, OpsSessionAccess candidate)
    {
        if (!current.IsAdmitted && candidate.IsAdmitted)
            return true;
        if (current.IsAdmitted && candidate.IsAdmitted && !string.Equals(current.RoleCode, candidate.RoleCode, StringComparison.Ordinal))
            return true;
        if ((!current.CanSetThrottle && candidate.CanSetThrottle)
            || (!current.CanSetFunction && candidate.CanSetFunction)
            || (!current.CanThrowTurnout && candidate.CanThrowTurnout)
            || (!current.CanAlignTurntable && candidate.CanAlignTurntable)
            || (!current.CanControlSignals && candidate.CanControlSignals))
            return true;
        var currentTrainIds = current.AssignedTrains.Select(train => train.TrainId).ToHashSet();
        return candidate.AssignedTrains.Any(train => !currentTrainIds.Contains(train.TrainId));
    }

    // Train placement: the console delegates to the shared
    // TrainPlacementPickerViewModel (floating dialog, quick-select, manual
    // search, accept/reject feedback).
    public TrainPlacementPickerViewModel? TrainPlacement { get; }
    /// <summary>
    /// The latest block-menu read, exposed so callers can await it.
    /// </summary>
    public Task? LastBlockMenuTask { get; private set; }
    public event EventHandler<BlockActionMenu>? BlockMenuReady;

    /// <summary>Secondary click on a block cell: opens its train placement
    /// menu.</summary>
    public void HandleSecondaryCellInteraction(Guid cellId, SwitchboardBand band)
    {
        // ResolvePlacementBlock sets any refusal message; this handler just returns.
        if (ResolvePlacementBlock(cellId, band) is not ({ } blockId, var label) || TrainPlacement is not { } picker)
            return;
        LastBlockMenuTask = OpenBlockMenuAsync(picker, blockId, label, cellId);
    }

    private async Task OpenBlockMenuAsync(TrainPlacementPickerViewModel picker,
        Guid blockNodeId, string label, Guid cellId)
    {
        // The panel id is Guid.Empty when no panel is selected.
        var menu = await picker.ReadMenuAsync(blockNodeId, label, SelectedPanel?.PanelId ?? Guid.Empty, cellId);
        // The menu is raised only if the picker returned one and the console was not disposed
        // while reading it.
        if (menu is not null && !_disposed)
            BlockMenuReady?.Invoke(this, menu);
    }

    /// <summary>
    /// Drag-and-drop: the drop landed on the block cell under the pointer;
    /// present the same picker as the menu, seeded with the dragged train.
    /// </summary>
    public Task HandleTrainDrop(Guid cellId, SwitchboardBand band, Guid trainId)
        => ResolvePlacementBlock(cellId, band) is not ({ } blockId, var label) || TrainPlacement is not { } picker
            ? Task.CompletedTask
            : picker.OpenAsync(blockId, label, SelectedPanel?.PanelId ?? Guid.Empty, cellId, trainId);

    /// <summary>The train currently standing on the block under the pointer
    /// (for the train marker's own drag-to-block gesture); null if none.</summary>
    public (Guid TrainId, string Name)? TrainInBlock(Guid cellId)
    {
        // The Guid.Empty check stands for "no cell with this id"; a cell without a graph node has
        // no train either.
        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        if (cell.CellId == Guid.Empty || cell.GraphNodeId is not { } nodeId)
            return null;
        // Looks in the last painted state; the first train recorded on that node wins.
        var train = _lastLayoutState.Trains.FirstOrDefault(t => t.BlockId == nodeId);
        return train is null ? null : (train.TrainId, train.Name);
    }

    /// <summary>
    /// Validates a block cell for placement: band mismatches and non-block cells return null
    /// silently, while a missing picker, a degraded feed or an unbound node set a status message
    /// first.
    /// </summary>
    private (Guid BlockNodeId, string Label)? ResolvePlacementBlock(Guid cellId, SwitchboardBand band)
    {
        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        if (cell.CellId == Guid.Empty || cell.Band != band
            || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment))
            return null;
        if (TrainPlacement is null)
        {
            Status = "Train placement is not available on this console. Place trains from the CTC Dispatcher or Run a train.";
            return null;
        }

        if (PhysicalUnavailable)
        {
            Status = ControlBlockedText("train placement");
            return null;
        }
        if (cell.GraphNodeId is not { } nodeId || nodeId == Guid.Empty)
        {
            Status = "That block isn't bound to the operational graph yet (Save the layout to derive it).";
            return null;
        }
        // An unnamed block is labelled "Block" in the picker.
        return (nodeId, string.IsNullOrWhiteSpace(cell.Name) ? "Block" : cell.Name);
    }

    private void OnTrainPlacementReported(object? sender, string message)
    {
        // Picker reports that arrive after Dispose are dropped.
        if (!_disposed)
            Status = message;
    }

    private void OnTrainPlacementAccepted(object? sender, EventArgs args)
    {
        // Apply the authoritative result promptly instead of drawing an
        // optimistic marker the host might reject.
        if (!_disposed)
            _ = RunSafetyPollOnce();
    }

    // A cell was clicked (or its keyboard Activate fired): a turnout cell is
    // thrown through the session realtime.
    public void HandleCellInteraction(Guid cellId, SwitchboardBand band)
    {
        // Without turnout capability, or on a non-turnout band, the click is ignored silently.
        if (!CanThrowTurnout || band != SwitchboardBand.Turnout)
            return;
        if (PhysicalUnavailable)
        {
            Status = ControlBlockedText("turnout control");
            return;
        }

        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        // An id with no cell in the current scene is ignored.
        if (cell.CellId == Guid.Empty)
            return;
        Guid nodeId;
        if (cell.GraphNodeId is { } nodeIdValue)
            nodeId = nodeIdValue;
        else
        {
            Status = "That turnout isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        // The target position comes from LiveTurnoutThrow, given the cell and the position it
        // currently shows.
        var position = LiveTurnoutThrow.NextFor(cell, Scene.StateOf(cell).Turnout);
        var label = string.IsNullOrWhiteSpace(cell.Name) ? "turnout" : cell.Name;
        // Not awaited here; the task is exposed as LastTurnoutThrowTask, and a failure writes the
        // headline with the label, target and reason into Status.
        LastTurnoutThrowTask = GuardActuationAsync(
            () => _realtime.ThrowTurnoutAsync(nodeId, position),
            reason => Status = $"{TurnoutNotThrownHeadline} ({label} → {position}, reason: {reason})");
    }

    public Task? LastTurnoutThrowTask { get; private set; }

    /// <summary>
    /// Fallback turnout rows (no authored panel): normal / reverse throw buttons.
    /// </summary>
    [RelayCommand]
    private Task SetFallbackTurnoutNormal(OpsTurnoutRow row) => ThrowFallbackTurnoutAsync(row, TurnoutPosition.Normal);

    [RelayCommand]
    private Task SetFallbackTurnoutReverse(OpsTurnoutRow row) => ThrowFallbackTurnoutAsync(row, TurnoutPosition.Reverse);

    private Task ThrowFallbackTurnoutAsync(OpsTurnoutRow row, TurnoutPosition position)
    {
        // Refusals here are silent, unlike the cell path, which explains a degraded feed.
        if (!CanThrowTurnout || row is null || PhysicalUnavailable)
            return Task.CompletedTask;
        Status = $"Requesting {row.Label} → {position}…";
        return GuardActuationAsync(
            () => _realtime.ThrowTurnoutAsync(row.NodeId, position),
            reason => Status = $"{TurnoutNotThrownHeadline} ({row.Label} → {position}, reason: {reason})");
    }

    /// <summary>
    /// Awaits one actuation; cancellation is swallowed without a message, and any other exception
    /// is reported as type name and message, such as "TimeoutException: no reply". Success writes
    /// nothing.
    /// </summary>
    private static async Task GuardActuationAsync(Func<Task> actuate, Action<string> report)
    {
        try
        {
            await actuate();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            report(exception.GetType().Name + ": " + exception.Message);
        }
    }

    private async Task LoadMovableDevicesAsync()
    {
        // Cleared first so a reload never duplicates rows; with no catalog or no layout the list
        // stays empty and nothing is marked unavailable.
        MovableDevices.Clear();
        if (_movableDevices is null || _layoutId == Guid.Empty)
        {
            HasMovableDevices = false;
            return;
        }
        IReadOnlyList<MovableDeviceItem> items;
        try
        {
            items = await _movableDevices.GetDevicesAsync(_layoutId);
            // A successful read clears any earlier unavailability and re-enables alignment.
            SetMovableDevicesUnavailable(false, null);
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "OpsOperateConsoleViewModel: reading the layout's movable devices threw.");
            // The board stays available; only the align control degrades.
            SetMovableDevicesUnavailable(true, "the layout's movable devices could not be read (" + OperatorFailureText.CodeFor(exception) + ")");
            HasMovableDevices = false;
            // VisibleStatus still appends the movable-device failure after this text.
            Status = "The operating panel remains available.";
            return;
        }
        foreach (var item in items)
            MovableDevices.Add(new OpsMovableDeviceRow(item));
        HasMovableDevices = MovableDevices.Count > 0;
    }

    // unavailable == true: the capability is refused and the control disabled.
    // unavailable == false: a successful re-read re-enables the control.
    private void SetPresentationUnavailable(bool unavailable, string? reason)
    {
        _presentationUnavailable = unavailable;
        _presentationUnavailableReason = reason;
        // Rows are cleared only when becoming unavailable; on recovery ApplyFallbackTurnouts
        // rebuilds them on the next paint.
        if (unavailable && FallbackTurnouts.Count > 0)
            FallbackTurnouts.Clear();
        // These properties are computed, so each one has to be re-raised by hand.
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanThrowTurnout));
        OnPropertyChanged(nameof(CanAlignTurntable));
        OnPropertyChanged(nameof(HasFallbackTurnouts));
        OnPropertyChanged(nameof(VisibleStatus));
    }

    private void SetMovableDevicesUnavailable(bool unavailable, string? reason)
    {
        _movableDevicesUnavailable = unavailable;
        _movableDevicesUnavailableReason = reason;
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanAlignTurntable));
        OnPropertyChanged(nameof(VisibleStatus));
    }

    /// <summary>
    /// A presentation failure takes precedence; when both failed, only its text is appended, which
    /// already names align as disabled.
    /// </summary>
    private string WithPresentationFailures(string baseline)
    {
        if (_presentationUnavailable)
            return baseline + " Operating panel unavailable: " + (_presentationUnavailableReason ?? "package presentation unavailable") +
                   ". Turnout and align controls are disabled.";
        if (_movableDevicesUnavailable)
            return baseline + " Movable devices unavailable: " + (_movableDevicesUnavailableReason ?? "package content unavailable") +
                   ". Align control is disabled.";
        return baseline;
    }

    [RelayCommand]
    private void AlignMovableDevice(OpsMovableDeviceRow row)
    {
        // No align capability, or no row, ignores the command silently.
        if (!CanAlignTurntable || row is null)
            return;
        if (PhysicalUnavailable)
        {
            Status = ControlBlockedText("turntable control");
            return;
        }

        var selected = row.SelectedPosition;
        // No selection, or a position without its decoder number: refuse
        // rather than command the wrong position.
        if (selected is null || !selected.IsDecoderNumbered)
        {
            Status = row.SelectedPosition is null
                ? row.Name + ": pick a track before aligning."
                : row.Name + ": that position has no decoder number: re-run Assign before commanding it.";
            return;
        }

        Status = $"Aligning {row.Name} → {selected.Label}…";
        // The align call is not awaited; a failure is reported through the status line.
        _ = GuardActuationAsync(
            () => _realtime.AlignTurntableAsync(row.NodeId, selected.WireIndex),
            reason => Status = $"TURNTABLE NOT ALIGNED: the layout host did not actuate it. ({row.Name} → {selected.Label}, reason: {reason})");
    }

    /// <summary>
    /// Passes null as the train, the all-trains form of the stop.
    /// </summary>
    [RelayCommand]
    private Task EmergencyStopAll()
    {
            if (!CanEmergencyStop)
                return Task.CompletedTask;
            return GuardActuationAsync(
                () => _realtime.EmergencyStopAsync(null),
                reason => Status = $"{EstopNotConfirmedHeadline} (all-stop, reason: {reason})");
    }

    /// <summary>
    /// A per-train stop needs the row's own flag, which RefreshTrainCapabilities keeps in step with
    /// CanEmergencyStop.
    /// </summary>
    [RelayCommand]
    private Task EmergencyStopTrain(OpsTrainRow train)
        => train is not null && train.CanEmergencyStop
        ? GuardActuationAsync(() => _realtime.EmergencyStopAsync(train.TrainId),
            reason => Status = $"{EstopNotConfirmedHeadline} ({train.Name} per-loco stop, reason: {reason})")
        : Task.CompletedTask;

    [RelayCommand]
    private Task ApplyThrottle(OpsTrainRow train)
    {
        if (train is null || !train.CanApplyThrottle)
            return Task.CompletedTask;
        // A speed value of 1 is sent as an emergency stop for this train, not as a throttle
        // setting.
        if (train.Speed == 1)
        {
            Status = train.Name + ": emergency stop requested; awaiting authoritative feedback.";
            return GuardActuationAsync(() => _realtime.EmergencyStopAsync(train.TrainId),
                reason => Status = $"{EstopNotConfirmedHeadline} ({train.Name} per-loco stop, reason: {reason})");
        }
        // A direction text that does not parse blocks the command until the operator picks Forward
        // or Reverse.
        if (!OpsTrainRow.TryParseDirection(train.Direction, out var direction))
        {
            Status = train.Name + ": live direction is unknown: select Forward or Reverse before applying throttle.";
            return Task.CompletedTask;
        }
        // Captured so the failure message reports the speed that was sent even if the row changes
        // meanwhile.
        var speed = train.Speed;
        return GuardActuationAsync(
            () => _realtime.SetThrottleAsync(train.TrainId, speed, direction),
            reason => Status = $"{ThrottleNotActuatedHeadline} ({train.Name} speed {speed} {direction}, reason: {reason})");
    }

    [RelayCommand]
    private async Task ToggleFunction(OpsFunctionButton button)
    {
        // Only numbers 0 to 28 are handled; anything else returns without reverting the button.
        if (button is null || button.Number is < 0 or > 28)
            return;
        // IsOn already holds the requested state when this runs, so every refusal flips it back.
        if (button.IsPending)
        {
            // A toggle is already in flight: undo this click.
            button.IsOn = !button.IsOn;
            return;
        }
        var train = Trains.FirstOrDefault(t => t.TrainId == button.TrainId);
        if (train is null || !train.CanSetFunction)
        {
            button.IsOn = !button.IsOn;
            return;
        }

        var wantOn = button.IsOn;
        // The state before the click, restored on any failure.
        var confirmedState = !wantOn;
        button.IsPending = true;
        try
        {
            var result = await _realtime.SetFunctionAsync(button.TrainId, button.Number, wantOn);
            // Success needs either no dispatch report or an authoritatively complete one; a
            // warning is cleared only when such a report came back, so success without a report
            // keeps any earlier warning.
            if (result.Success && (result.FunctionDispatch is null || result.FunctionDispatch.IsAuthoritativeComplete))
            {
                if (result.FunctionDispatch is { IsAuthoritativeComplete: true })
                    ClearFunctionWarning(button);
                return;
            }
            // A refused or incomplete dispatch reverts the button and keeps a critical warning for
            // it.
            button.IsOn = confirmedState;
            RetainFunctionWarning(button, FunctionDispatchOperatorMessage.BuildCriticalWarning(
                button.Number, result.FunctionDispatch, result.Error));
            Status = $"F{button.Number} unchanged: {result.Error ?? "the control path refused the command"}";
        }
        catch (OperationCanceledException)
        {
            button.IsOn = confirmedState;
            RetainFunctionWarning(button, FunctionDispatchOperatorMessage.BuildCriticalWarning(
                button.Number, null, "the control request was cancelled"));
            Status = $"F{button.Number} unchanged: the control request was cancelled.";
        }
        catch (Exception exception)
        {
            button.IsOn = confirmedState;
            _logger?.LogWarning(exception, "OpsOperateConsoleViewModel: dispatching a function toggle threw.");
            RetainFunctionWarning(button, FunctionDispatchOperatorMessage.BuildCriticalWarning(
                button.Number, null, "the control request failed (" + OperatorFailureText.CodeFor(exception) + ")"));
            Status = OperatorFailureText.Describe($"F{button.Number} unchanged", exception);
        }
        finally
        {
            // Cleared on every path, so the next click is processed normally.
            button.IsPending = false;
        }
    }

    private void RetainFunctionWarning(OpsFunctionButton button, string warning)
    {
        // Stored both in the map, so recreated rows get it back, and on the button itself.
        _functionWarnings[(button.TrainId, button.Number)] = warning;
        button.CriticalWarning = warning;
    }

    private void ClearFunctionWarning(OpsFunctionButton button)
    {
        _functionWarnings.Remove((button.TrainId, button.Number));
        button.CriticalWarning = null;
    }

    private void ApplyRetainedFunctionWarnings(OpsTrainRow row)
    {
        foreach (var button in row.Functions)
            button.CriticalWarning = _functionWarnings.GetValueOrDefault((row.TrainId, button.Number));
    }

    [RelayCommand]
    private async Task Leave()
    {
        // Leaving stops here if the release fails; LeaveError then holds the reason.
        if (!await ReleaseForExitAsync())
            return;
        LeaveRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Releases the session at most once: a confirmed release returns true at once, while a thrown
    /// or refused release sets LeaveError, returns false and leaves a later call free to try again.
    /// </summary>
    public async Task<bool> ReleaseForExitAsync()
    {
        await _releaseGate.WaitAsync();
        try
        {
            if (_releaseConfirmed)
                return true;
            OpsSessionActionResult result;
            try
            {
                result = await _realtime.LeaveAsync();
            }
            catch (Exception exception)
            {
                _logger?.LogWarning(exception, "OpsOperateConsoleViewModel: releasing the operating session threw.");
                LeaveError = OperatorFailureText.Describe("Couldn't release this operating session", exception);
                return false;
            }
            if (!result.Success)
            {
                // A failure without an error text gets a generic message.
                LeaveError = result.Error
                    ?? "The engine wouldn't release this operating session.";
                return false;
            }
            _releaseConfirmed = true;
            LeaveError = null;
            return true;
        }
        finally
        {
            _releaseGate.Release();
        }
    }

    /// <summary>
    /// Navigation away goes ahead only if the session release succeeded.
    /// </summary>
    public Task<bool> PrepareForNavigationAsync() => ReleaseForExitAsync();

    private void ShowHostState()
    {
        // The physical flags are cleared before the repaint, because OnStateReceived ignores
        // pushes while the feed is marked unavailable.
        PhysicalUnavailable = false;
        UnavailableReason = string.Empty;
        // Already mirroring the host, so there is nothing to repaint again.
        if (_showingHostState)
            return;
        _showingHostState = true;
        OnStateReceived(this, _realtime.LayoutState);
        // The host-state status is shown only while connected with fresh access; otherwise the
        // access and connection messages stay.
        if (ConnectionState == OpsConnectionState.Connected && HasFreshServerAccess)
            Status = ShowingHostStateStatus;
    }
    /// <summary>Take host state wholesale.</summary>
    private void OnStateReceived(object? sender, OpsLayoutState state)
    {
        // Ignored while the physical feed is marked unavailable, and in multiplayer while not
        // Connected, so pushes never paint over a degraded board or before joining.
        if (PhysicalUnavailable || _requiresServerAccess && ConnectionState != OpsConnectionState.Connected)
            return;
        ApplyState(state);
    }

    /// <summary>
    /// The authenticated access projection is the sole authority for a
    /// multiplayer layout.
    /// </summary>
    private void OnAccessChanged(object? sender, OpsSessionAccess access)
    {
        // Access events matter only in multiplayer mode.
        if (!_requiresServerAccess)
            return;
        TryApplyServerAccess(access);
    }

    /// <summary>
    /// Accepts or refuses one access projection, repaints the board for it and returns whether it
    /// was taken; a refused projection leaves _serverAccess unchanged.
    /// </summary>
    private bool TryApplyServerAccess(OpsSessionAccess access)
    {
        if (!_requiresServerAccess)
            return false;
        // OnConnectionChanged and the realtime client's AccessChanged event are two
        // independently invoked callbacks. Suppress a terminal disconnect's
        // cached-empty fallback access even if that connection event won the race.
        if (ConnectionState is not OpsConnectionState.Connected and not OpsConnectionState.WaitingForAdmission
            || access.SessionId == Guid.Empty)
        {
            // With no usable connection or no session the operational state is cleared and the
            // projection is not taken.
            ClearServerOperationalState();
            return false;
        }
        // Within one connection, never move backward: another session, an older
        // generation, or a same-generation widening is refused.
        if (_serverAccess.SessionId != Guid.Empty
            && (access.SessionId != _serverAccess.SessionId
                || access.AdmissionGeneration < _serverAccess.AdmissionGeneration
                || (access.AdmissionGeneration == _serverAccess.AdmissionGeneration
                    && WidensOrdinaryAuthority(_serverAccess, access))))
            return false;
        // Accepted: the first access, a newer generation, or the same generation without widening;
        // same session at generation 3 adding turnouts is refused, while generation 4 with them is
        // taken.
        _serverAccess = access;
        NotifyCapabilitiesChanged();
        if (HasFreshServerAccess)
        {
            // Repaints from the last state so train rows follow the new assignment without waiting
            // for a push.
            ApplyState(_lastLayoutState);
            Status = CanOperate
                ? "Server access synchronized: controls reflect the current Crew Call assignment."
                : "Server access synchronized: observing (emergency stop remains available).";
        }
        else
        {
            // Waiting, empty, degraded, or no session is explicitly not an
            // authorized layout truth snapshot. Never retain stale controls.
            _lastLayoutState = OpsLayoutState.Empty;
            ApplyState(OpsLayoutState.Empty);
            Status = CanEmergencyStop
                ? "Waiting for Crew Call admission: ordinary controls are disabled; emergency stop remains available."
                : "Waiting for Crew Call admission: controls are disabled.";
        }
        return true;
    }

    /// <summary>
    /// Drops server access and the board together, leaving every ordinary control off and no train
    /// rows in multiplayer.
    /// </summary>
    private void ClearServerOperationalState()
    {
        _serverAccess = OpsSessionAccess.Disconnected;
        _lastLayoutState = OpsLayoutState.Empty;
        NotifyCapabilitiesChanged();
        ApplyState(OpsLayoutState.Empty);
    }

    /// <summary>
    /// Re-raises every computed capability and pushes the new flags into each train row.
    /// </summary>
    private void NotifyCapabilitiesChanged()
    {
        OnPropertyChanged(nameof(CanOperate));
        OnPropertyChanged(nameof(CanSetThrottle));
        OnPropertyChanged(nameof(CanSetFunction));
        OnPropertyChanged(nameof(CanThrowTurnout));
        OnPropertyChanged(nameof(CanAlignTurntable));
        OnPropertyChanged(nameof(CanEmergencyStop));
        RefreshTrainCapabilities();
    }
    private void OnActivity(object? sender, OpsSessionActivity activity) => Activity.Add(activity);
    private void OnConnectionChanged(object? sender, OpsConnectionState state)
    {
        // Set first, so the capability checks and TryApplyServerAccess below see the new state.
        ConnectionState = state;
        // On each join or admission wait the board and access are reset; a cached access is
        // re-applied only when Connected, and fresh access is always requested afterwards.
        if (_requiresServerAccess && state is OpsConnectionState.Connected or OpsConnectionState.WaitingForAdmission)
        {
            // Capture the access that admitted this join before clearing the
            // operational state.
            var pendingAccess = _realtime.Access;
            ClearServerOperationalState();
            if (state == OpsConnectionState.Connected)
                TryApplyServerAccess(pendingAccess);
            _ = _realtime.RequestAccessAsync();
        }
        else if (_requiresServerAccess)
        {
            // Any other multiplayer state drops access and the board until the next join.
            ClearServerOperationalState();
        }
        else
        {
            // Locally only the train rows' capability flags depend on the connection state.
            RefreshTrainCapabilities();
        }
        // Every connection change overwrites Status with its own message.
        Status = state switch
        {
            OpsConnectionState.LocalConnected => "Connected to RenvaTor on this computer.",
            OpsConnectionState.Connected => "Connected to the multiplayer operating session.",
            OpsConnectionState.WaitingForAdmission => "Waiting for Crew Call admission: ordinary controls are disabled.",
            OpsConnectionState.Connecting => "Connecting to RenvaTor…",
            OpsConnectionState.Reconnecting => "Cloud connection lost: restoring required host authority…",
            OpsConnectionState.AuthorityLost => "Host authority lost: controls are disabled. Reconnect and reacquire the layout-host lease.",
            _ => "This computer lost its connection: controls are disabled until it reconnects.",
        };
    }

    /// <summary>
    /// Pushes the console-wide flags into each row, which gate that row's own throttle, function
    /// and stop commands.
    /// </summary>
    private void RefreshTrainCapabilities()
    {
        foreach (var train in Trains)
            train.SetCapabilities(CanSetThrottle, CanSetFunction, CanEmergencyStop);
    }

    public void Dispose()
    {
        // Safe to call twice; the second call does nothing.
        if (_disposed) return;
        _disposed = true;
        if (_display is not null) _display.Changed -= OnDisplayChanged;
        if (TrainPlacement is { } placement)
        {
            placement.Reported -= OnTrainPlacementReported;
            placement.Accepted -= OnTrainPlacementAccepted;
            placement.Close();
        }
        // Unhooked so the realtime session no longer calls into this console after Dispose.
        _realtime.StateReceived -= OnStateReceived;
        _realtime.ActivityReceived -= OnActivity;
        _realtime.StateChanged -= OnConnectionChanged;
        _realtime.AccessChanged -= OnAccessChanged;
        StopSafetyPoll();
        _liveSub?.Dispose();
        _liveSub = null;
        // An unconfirmed session is released without awaiting; its outcome only sets LeaveError.
        if (!_releaseConfirmed)
            _ = ReleaseForExitAsync();
    }

    /// <summary>
    /// Starts the monitor safety read loop. Must be called from the UI thread
    /// (mutates UI-thread-owned scene cells on each tick). Idempotent;
    /// <see cref="Dispose"/> stops it.
    /// </summary>
    private void StartSafetyPoll()
    {
        // Each tick dispatches a refresh to the UI dispatcher; ticks that overlap a slow read
        // coalesce in RefreshLocalStateAsync.
        StopSafetyPoll();
        _poll = RepeatingTick.Start(
            "OpsOperateConsoleViewModel safety poll",
            _safetyPollInterval,
            _ => UiDispatch.InvokeAsync(RefreshLocalStateAsync));
    }

    private void StopSafetyPoll()
    {
        // Null after Dispose or before the first start, so this is safe to call repeatedly.
        _poll?.Dispose();
        _poll = null;
    }


}
