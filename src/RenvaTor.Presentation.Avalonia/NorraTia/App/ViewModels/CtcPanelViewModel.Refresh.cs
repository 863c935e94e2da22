/*
 * Keeps the CTC dispatcher panel in step with the operations catalog. The constructor shows a
 * synthetic scene and starts LoadAsync, which reads the layout document, offers the
 * board-selection panels, picks a "Main Diagram" panel or the first one, and builds a live scene
 * from it. After one refresh it subscribes to live-state changes and starts the safety poll.
 * Notifications, poll ticks and clearance releases all go through RequestRefresh, which folds
 * requests made during a running refresh or a route setting into one trailing catch-up. Each
 * refresh reads the live state, applies it, then reads track power and the model clock, while
 * ApplyClearances reconciles the clearance and yard-route rows from a live state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.Application.RenvaTor.CellRendering;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>The CTC panel editor window's state: the seeded dispatcher panel loads like
/// any editor document, and the operator sets routes by clicking on it.</summary>
public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    private IReadOnlyDictionary<Guid, Guid> _signalKeyByCell = new Dictionary<Guid, Guid>();
    private IReadOnlyDictionary<Guid, CtcBlockExit> _lastBlockExits = new Dictionary<Guid, CtcBlockExit>();

    /// <summary>
    /// Reconciled in place by ApplyClearances and keyed by clearance id, so unchanged rows keep
    /// their instances across refreshes.
    /// </summary>
    public ObservableCollection<ClearanceRowViewModel> Clearances { get; } = new();
    /// <summary>
    /// Rebuilt wholesale by ApplyYardRoutes whenever the ordered id, name, origin and destination
    /// tuples differ from the rows shown.
    /// </summary>
    public ObservableCollection<YardRouteRowViewModel> YardRoutes { get; } = new();

    // The last block occupancy.
    private IReadOnlyDictionary<Guid, CtcBlockOccupancy> _lastBlockStates = new Dictionary<Guid, CtcBlockOccupancy>();
    // The panel chooser's contents: the diagram panels the board selection offers.
    public ObservableCollection<EditorPanelModel> AvailablePanels { get; } = new();

    [ObservableProperty]
    private string _status = "Loading the dispatcher panel…";

    [ObservableProperty]
    private bool _sidePanelVisible = true;
    /// <summary>
    /// The three computed properties named here read this value, so a change must raise their
    /// notifications too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RequiresOperatingSession))]
    [NotifyPropertyChangedFor(nameof(PhysicalFeedUnavailable))]
    [NotifyPropertyChangedFor(nameof(SourceLabel))]
    private string _unavailableReason = string.Empty;

    [ObservableProperty]
    private string _routeResult = string.Empty;
    public ObservableCollection<string> Log { get; } = new();

    public ObservableCollection<SwitchRequestRow> SwitchRequests { get; } = new();

    private readonly HashSet<Guid> _knownRequestIds = new();

    private readonly Dictionary<Guid, string> _controlIssues = new();

    private IReadOnlyDictionary<Guid, CtcSignalControl> _signalControls = new Dictionary<Guid, CtcSignalControl>();

    public SessionNoticeFold NoSessionNotice { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<CtcTrainTag> _trainTags = Array.Empty<CtcTrainTag>();

    /// <summary>
    /// With null catalogs, LoadAsync skips the document read and RefreshAsync only sets the offline
    /// status, so no subscription or poll ever starts.
    /// </summary>
    public CtcPanelViewModel() : this(null, null, null)
    {
    }

    public string Title { get; }
    /// <summary>Completes once the dispatcher panel has loaded and gone live; tests
    /// await this instead of sleeping until the panel appears.</summary>
    public Task Ready { get; }

    /// <summary>Test/UIA observability: the newest route request.</summary>
    public Task? LastRouteTask { get; private set; }

    public string PanelReviewSummary => SelectedPanel?.ReviewSummary ?? string.Empty;

    /// <summary>Advisory only: a warning/readable finding keeps viewing usable.</summary>
    public bool PanelNeedsReview => SelectedPanel?.NeedsAttention ?? false;

    /// <summary>Blocking: the receipt-specific reason cannot become runnable.</summary>
    public bool PanelBlocksOperation => SelectedPanel?.BlocksOperation ?? false;

    public bool RequiresOperatingSession => LiveSourceChip.IsNotRunning(PhysicalUnavailable, UnavailableReason);

    /// <summary>
    /// False whenever RequiresOperatingSession is true, so the two chips never show together.
    /// </summary>
    public bool PhysicalFeedUnavailable => PhysicalUnavailable && !RequiresOperatingSession;

    public TrainPlacementPickerViewModel TrainPlacement { get; }

    /// <summary>
    /// Each edit re-evaluates whether SaveSymbolCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSymbolCommand))]
    private string _symbolDraft = string.Empty;


    /// <summary>
    /// Each change also raises HasSymbolMessage's notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSymbolMessage))]
    private string _symbolMessage = string.Empty;

    private string _modelClockTimeInput = string.Empty;

    public ObservableCollection<CtcUnplacedControlRow> UnplacedControls { get; } = new();

    private readonly Dictionary<Guid, string> _unplacedIssues = new();

    private IReadOnlyDictionary<Guid, string> _machineTurnouts = new Dictionary<Guid, string>();

    private IReadOnlyDictionary<Guid, string> _machineSignals = new Dictionary<Guid, string>();


    /// <summary>The App shell subscribes to show the block's action menu.</summary>
    public event EventHandler<BlockActionMenu>? BlockMenuReady;
    /// <summary>Test/UIA observability: the newest attest.</summary>
    public Task? LastAttestTask { get; private set; }

    /// <summary>Test/UIA observability: the newest accepted throw-and-lock.</summary>
    public Task? LastTurnoutThrowTask { get; private set; }

    /// <summary>Test/UIA observability: the newest yard toggle path.</summary>
    public Task? LastControlTask { get; private set; }

    /// <summary>The live-source chip's text.</summary>
    public string SourceLabel => LiveSourceChip.Label(
        Source, RequiresOperatingSession, NotRunningChipText);

    // The not-running wording offers Start driving only where a drive starter is wired.
    private string NotRunningChipText => HasDriveStarter ? "Not running. Choose Start driving." : "Not running.";

    /// <summary>True while an origin block or an entry signal is armed for a route.</summary>
    public bool HasPendingOrigin => PendingOriginBlockNodeId.HasValue || PendingEntrySignalNodeId.HasValue;

    /// <summary>The routing hint for the current arming state.</summary>
    public string RouteHint => PendingOriginBlockNodeId.HasValue
        ? "Origin block armed. Click the destination block, or a signal, to clear the way."
        : PendingEntrySignalNodeId.HasValue
            ? CanClear
                ? "Entry signal armed. Click the exit signal, or a block, to clear the way."
                : "Entry signal armed. Click an exit signal to set the route."
            : CanClear
                ? "Click a block or an entry signal, then the destination, to clear the way."
                : "Click an entry signal to begin a route.";

    /// <summary>
    /// Releases one clearance through the catalog, reports the outcome in Status and the log, then
    /// asks for a refresh so the row reflects the new state. A thrown error becomes failure text
    /// rather than escaping to the row's command.
    /// </summary>
    private async Task ReleaseClearanceAsync(Guid clearanceId, string label)
    {
        // Returns silently, without touching Status or the log, when the catalog lacks the
        // clearance interface or the physical feed is unavailable.
        if (_catalog is not IDispatcherClearanceCatalog clearances || PhysicalUnavailable)
        {
            return;
        }

        try
        {
            var result = await clearances.ReleaseClearanceAsync(_layoutId, clearanceId);
            Status = result.Accepted ? "Clearance " + label + " released." : ClearanceRefusal(result.Reason);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "CtcPanelViewModel: the clearance release failed.");
            Status = CtcBoardRefusalText.RouteRequestFailed(ex);
        }

        // Logged in every case that reaches here: accepted, refused or failed.
        AddLog(Status, false);
        if (!_disposed)
        {
            RequestRefresh();
        }
    }

    /// <summary>
    /// The first protocol that recognises the reason supplies the wording; unknown reasons fall
    /// back to the generic route refusal text.
    /// </summary>
    private static string ClearanceRefusal(string reason) =>
        DispatcherClearanceProtocol.Words(reason)
        ?? BlockConditionProtocol.Words(reason)
        ?? CtcBoardRefusalText.Route(reason);

    private void ApplyClearances(CtcLiveState state)
    {
        // An unavailable state yields no rows, so the loop below removes every shown clearance.
        IReadOnlyList<DispatcherClearanceObservation> rows = state.IsUnavailable
            ? Array.Empty<DispatcherClearanceObservation>()
            : state.Clearances;

        var wanted = rows.Select(row => row.ClearanceId).ToHashSet();
        // ToArray snapshots the stale rows first, because removing from the collection while
        // enumerating it would throw.
        foreach (var stale in Clearances.Where(row => !wanted.Contains(row.ClearanceId)).ToArray())
        {
            Clearances.Remove(stale);
        }

        foreach (var row in rows)
        {
            var label = ResolveNodeLabel(row.OriginId, "Block") + " to " + ResolveNodeLabel(row.DestinationId, "Block");
            var existing = Clearances.FirstOrDefault(item => item.ClearanceId == row.ClearanceId);
            // "path" gives "Held path"; "routes" with three route ids gives "3 routes" and with
            // one gives "1 route"; any other kind, null included, falls to "Routes and a held
            // path".
            var kind = row.Kind switch
            {
                "path" => "Held path",
                "routes" => row.RouteIds.Length == 1 ? "1 route" : $"{row.RouteIds.Length} routes",
                _ => "Routes and a held path",
            };
            // A row is rebuilt only when its label or kind changed; rebuilding identical rows would churn
            // the bound list on every refresh.
            if (existing is not null && existing.Label == label && existing.Detail == kind)
            {
                continue;
            }
            // The release action captures this row's id and label, so its status message names the
            // label shown when the row was built.
            var replacement = new ClearanceRowViewModel(
                row.ClearanceId, label, kind, () => ReleaseClearanceAsync(row.ClearanceId, label));
            if (existing is null)
            {
                Clearances.Add(replacement);
            }
            else
            {
                // Assigning at the same index keeps the row's position and raises a replace
                // notification instead of a remove and add.
                Clearances[Clearances.IndexOf(existing)] = replacement;
            }
        }

        HasClearances = Clearances.Count > 0;
        // Yard routes are reconciled on every call, right after the clearances.
        ApplyYardRoutes(state);
    }

    private void ApplyYardRoutes(CtcLiveState state)
    {
        // Yard routes are hidden both when the state is unavailable and when CanClear is false.
        IReadOnlyList<YardRouteObservation> rows = !state.IsUnavailable && CanClear
            ? state.YardRoutes
            : Array.Empty<YardRouteObservation>();

        // Only id, name and endpoints take part in the check, in order; the derived label does
        // not, and a reordered list counts as changed.
        var wanted = rows
            .Select(row => (row.Id, row.Name, row.OriginId, row.DestinationId))
            .ToList();
        var shown = YardRoutes
            .Select(row => (row.YardRouteId, row.Name, row.OriginId, row.DestinationId))
            .ToList();
        if (wanted.SequenceEqual(shown))
        {
            // The flag is still reassigned on the no-change path.
            HasYardRoutes = YardRoutes.Count > 0;
            return;
        }

        YardRoutes.Clear();
        foreach (var row in rows)
        {
            var label = ResolveNodeLabel(row.OriginId, "Block") + " to " + ResolveNodeLabel(row.DestinationId, "Block");
            YardRoutes.Add(new YardRouteRowViewModel(
                row.Id, row.Name, row.OriginId, row.DestinationId, label, () => SetYardRouteAsync(row)));
        }

        HasYardRoutes = YardRoutes.Count > 0;
    }

    /// <summary>
    /// Disarms any pending origin or entry signal before setting the clearance between the yard
    /// route's endpoints, and exposes the task through LastRouteTask.
    /// </summary>
    private Task SetYardRouteAsync(YardRouteObservation row)
    {
        ClearPendingRoute();
        AddLog("Yard route " + row.Name + ".", false);
        var task = SetClearanceAsync(row.OriginId, row.DestinationId);
        LastRouteTask = task;
        return task;
    }

}

public sealed partial class CtcPanelViewModel
{
    public event EventHandler? SceneRefreshRequested;
    /// <summary>
    /// Every dependency is optional. A missing train placement control falls back to the
    /// unavailable instance, and a missing layout context leaves the layout id empty, which makes
    /// LoadAsync skip the document read.
    /// </summary>
    public CtcPanelViewModel(ICtcPanelCatalog? catalog, ILayoutEditorCatalog? editorCatalog, ICurrentLayoutContext? layoutContext, TimeSpan? safetyPollInterval = null, ITrainPlacementControl? trainPlacement = null, ILogger<CtcPanelViewModel>? logger = null, ICtcDriveStarter? driveStarter = null, Action<CtcDriveNextStep>? openDriveNextStep = null, ViewerDisplayPreferences? display = null)
    {
        _catalog = catalog;
        _driveStarter = driveStarter;
        _openDriveNextStep = openDriveNextStep;
        _editorCatalog = editorCatalog;
        _logger = logger;
        TrainPlacement = new TrainPlacementPickerViewModel(
            trainPlacement ?? UnavailableTrainPlacementControl.Instance, logger);
        TrainPlacement.Reported += OnTrainPlacementReported;
        TrainPlacement.Accepted += OnTrainPlacementAccepted;
        TrainPlacement.SymbolMenuEntry = SymbolMenuEntry;
        // Without an explicit interval the class's SafetyPollInterval is used.
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;
        var context = layoutContext?.Current;
        _layoutId = context?.LayoutId ?? Guid.Empty;
        // A blank layout name gives "CTC Dispatcher"; otherwise the name follows a bullet
        // separator.
        Title = string.IsNullOrWhiteSpace(context?.LayoutName)
            ? "CTC Dispatcher" : "CTC Dispatcher  •  " + context!.LayoutName;
        // The synthetic scene stays in view until LoadAsync replaces it, and stays for good if the
        // document cannot be read.
        _scene = TrackEditorScene.CreateSynthetic(40, 50, 24);
        _scene.Mode = SwitchboardDisplayMode.Live;
        InitializeBlockEndLocks(display);
        InitializeDarkBlocks();
        // Loading starts here; Ready exposes that task so callers can await the first live
        // refresh.
        Ready = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The document read is skipped with no editor catalog or an empty layout id, but the
        // refresh below still runs.
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var document = await _editorCatalog.GetDocumentAsync(_layoutId);
                if (document is not null && document.Panels.Count > 0)
                {
                    // Stated panel kinds are passed only when the editor catalog also implements
                    // IStatedPanelKindCatalog; otherwise Offer receives null.
                    var offered = CtcBoardSelection.Offer(
                        document.Panels,
                        (_editorCatalog as IStatedPanelKindCatalog)?.StatedPanelKinds(_layoutId));
                    AvailablePanels.Clear();
                    foreach (var panel in offered)
                    {
                        AvailablePanels.Add(panel);
                    }

                    // Case-insensitive, so "main diagram 2" matches. If Offer returns no panels,
                    // offered[0] throws and the catch below keeps the synthetic scene.
                    var initial = offered.FirstOrDefault(
                        p => p.Name.Contains("Main Diagram", StringComparison.OrdinalIgnoreCase)) ?? offered[0];
                    // The flag is true only for this assignment, and finally clears it even if a
                    // change handler throws.
                    _loadingInitialPanel = true;
                    try
                    {
                        SelectedPanel = initial;
                    }
                    finally
                    {
                        _loadingInitialPanel = false;
                    }

                    // The chosen panel's model replaces the synthetic scene and is put in Live
                    // mode before it is assigned.
                    var scene = TrackEditorScene.FromModel(initial.ToScene());
                    scene.Mode = SwitchboardDisplayMode.Live;
                    Scene = scene;
                    LoadMachine(initial);
                }
            }
            catch
            {
                // The synthetic scene stays in view when the document cannot be read.
            }
        }

        await RefreshAsync();
        // Subscribing and polling wait for the first refresh, and are skipped if Dispose ran
        // during loading.
        if (_catalog is not null && !_disposed)
        {
            _liveSub = _catalog.SubscribeLiveStateChanged(OnLiveStateChanged);
            StartSafetyPoll();
        }
    }

    /// <summary>
    /// Marshals to the UI dispatcher so RequestRefresh and its flags are touched there rather than
    /// on the notifying thread.
    /// </summary>
    private void OnLiveStateChanged() => UiDispatch.Post(RequestRefresh);

    /// <summary>
    /// When the request is folded behind a running refresh, the returned task is the running
    /// refresh's, not the catch-up's.
    /// </summary>
    public Task RunSafetyPollOnce()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        RequestRefresh();
        return LastRefreshTask ?? Task.CompletedTask;
    }

    public Task? LastRefreshTask { get; private set; }

    private void StartSafetyPoll()
    {
        StopSafetyPoll();
        // Each tick invokes RunSafetyPollOnce on the UI dispatcher; stopping first means a restart
        // never leaves two ticks running.
        _poll = RepeatingTick.Start("CtcPanelViewModel safety poll", _safetyPollInterval, _ => UiDispatch.InvokeAsync(RunSafetyPollOnce));
        StartModelClockTick();
    }

    private void StopSafetyPoll()
    {
        // Disposing and clearing the handle lets StopSafetyPoll be called repeatedly.
        _poll?.Dispose();
        _poll = null;
        StopModelClockTick();
    }

    /// <summary>Starts a refresh, or folds the request into a catch-up behind the running one.</summary>
    private void RequestRefresh()
    {
        if (_disposed)
        {
            return;
        }

        // While a route is being set, the request is only marked pending, and no fetch starts.
        if (_refreshInFlight || IsSettingRoute)
        {
            _refreshPending = true;
            return;
        }

        _ = RefreshAsync();
    }

    /// <summary>
    /// The command is disabled while a route is being set.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        // The dispatcher needs the live interface; declare its absence rather than
        // leaving stale mutable state.
        if (_catalog is null)
        {
            Status = "Dispatcher offline: no operations seam.";
            return;
        }

        // One refresh at a time; a request that folds behind the running one
        // becomes a trailing catch-up (the `finally` tail) rather than a
        // concurrent fetch.
        if (_refreshInFlight)
        {
            _refreshPending = true;
            return;
        }

        // Set before the core starts, so any request made while it is awaited folds into the
        // pending flag.
        _refreshInFlight = true;
        var core = RunRefreshCoreAsync();
        // Holds the core, not this wrapper, so awaiting it does not also wait for a catch-up.
        LastRefreshTask = core;
        try
        {
            await core;
        }
        finally
        {
            _refreshInFlight = false;
            // If a route is being set at this point, the pending flag stays set and no catch-up
            // starts here.
            if (_refreshPending && !_disposed && CanRefresh())
            {
                _refreshPending = false;
                // Not awaited. If two notifications arrive during refresh A, the flag is set only
                // once, so exactly one catch-up B follows A.
                _ = RefreshAsync();
            }
        }
    }

    private async Task RunRefreshCoreAsync()
    {
        CtcLiveState state;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so ApplyLiveState updates the
            // bound collections from the UI thread.
            state = await _catalog!.GetLiveStateAsync(_layoutId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "CtcPanelViewModel: the live-state read failed for layout {LayoutId}.", _layoutId);
            // A failed read is applied as the unavailable state, with its reason.
            ApplyLiveState(CtcLiveState.Unavailable("live_state_read_failed"));
            // Track power and the model clock are still read after a failed live-state read.
            await ReadTrackPowerAsync();
            await ReadModelClockAsync();
            return;
        }

        ApplyLiveState(state);
        await ReadTrackPowerAsync();
        await ReadModelClockAsync();
    }

    /// <summary>
    /// Refreshing is refused only while a route is being set; this gates both the command and the
    /// catch-up.
    /// </summary>
    private bool CanRefresh() => !IsSettingRoute;
}
