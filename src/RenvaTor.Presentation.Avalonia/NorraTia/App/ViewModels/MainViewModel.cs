using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Application.RenvaTor.Painting;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Rendering;
using Microsoft.Extensions.Logging;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    private ViewerDisplayPreferences _display;
    private readonly ILayoutCatalog _catalog;
    private readonly ILayoutEditorCatalog _editorCatalog;
    private readonly ILayoutEditorWriter _writer;
    private readonly ICurrentLayoutContext _layoutContext;
    private readonly IDeviceUiStateStore _chrome;
    private Guid _activePanelId;
    private CancellationTokenSource _loadCts;
    private int _pasteCount;
    private EditorDocumentModel _document;
    private readonly ILogger<MainViewModel> _logger;
    private UnplacedHardwareTrayViewModel _unplacedTray;
    // True once RestoreChrome has run. Gates PersistChrome so a write before the load cannot
    // reset the device's saved chrome to the constructor defaults.
    private bool _chromeRestored;



    // Drives which of the two editors (railroad layout / CTC panel) the workspace shows and
    // what the mode badge reads.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModeLabel))]
    [NotifyPropertyChangedFor(nameof(IsPanelEditor))]
    [NotifyPropertyChangedFor(nameof(ModeToggleLabel))]
    private EditorMode _mode;



    // The open layout's panel models.
    public ObservableCollection<EditorPanelModel> Panels { get; } = [];

    private readonly ICtcPanelCatalog _live;
    private IDisposable _liveSubscription;

    // On once live mode has been entered. Drives what a turnout click means and whether the
    // listener is held, but is not observable state itself — the mode is.
    private bool _liveActive;

    // The live poll: one read in flight at a time, with at most one pending.
    private bool _liveRefreshInFlight;
    private bool _liveRefreshPending;
    private int _liveGeneration;

    private int _authoringInFlight;

    /// <summary>
    /// Why a Live read arrived out of order — the read's issuing generation has been
    /// superseded by a later read. A state delivered after the surface has moved on is
    /// dropped, never applied.
    /// </summary>
    public const string LiveReadSupersededReason = "live_state_read_superseded";


    // The live feed's verdict on itself, reported beside the diagram: the turnouts keep
    // their shapes either way, so only this line says whether a connected state is real, and
    // on a failure only this line says what it is. The reason is the catalog's own statement.
    [ObservableProperty] private string _liveUnavailableReason = string.Empty;

    private LiveModeRefusal _lastAuthoringRefusal;

    /// <summary>Why a live-state read missed its deadline. Unavailable like any other failure,
    /// but distinguishable — a hung read is a different defect than a catalog that said no.</summary>
    public const string LiveReadTimedOutReason = "live_state_read_timed_out";

    /// <summary>
    /// The reason when no catalog — and so no engine connection — was wired into this
    /// surface at all: there is nothing to operate the railroad through.
    /// </summary>
    public const string NoEngineSeamReason = "no_engine_connection_on_this_station";

    /// <summary>
    /// The live-state read's deadline.
    /// </summary>
    private readonly TimeSpan _liveReadTimeout = DefaultLiveReadTimeout;

    private RepeatingTick _livePoll;

    /// <summary>
    /// Every authored block brush, in the palette's order.
    /// </summary>
    public PaintPalette BlockBrushes { get; } =
        new(BlockClassificationBrushes.All);

    private readonly BlockPaintTool _paintTool = new();

    // The panel the paint report was computed on.
    private Guid _paintReportPanelId;


    private string _lastWriteRefusal;

    private int _blockPropertiesSaveInFlight;

    // The failed write, keyed by the form that holds it.
    private readonly ConditionalWeakTable<BlockPropertiesViewModel, BlockPropertiesSaveFailure> _blockPropertiesSaveFailures = new();

    private LayoutSessionLockViewModel _sessionLock;
    private bool _wasSessionLocked;
    private bool _reloadWhenLocked;

    private bool _loadingInitial;

    public ViewerDisplayPreferences Display
    {
        get => _display;
        set
        {
            if (ReferenceEquals(_display, value))
                return;
            if (_display is not null)
                _display.Changed -= OnDisplayChanged;
            _display = value;
            if (_display is not null)
            {
                _display.Changed += OnDisplayChanged;
                // Fire and forget; when the refresh completes, Changed re-applies the
                // virtual-signal choice.
                if (!_display.Loaded)
                    _display.RefreshAsync(CancellationToken.None);
            }
            // Apply at once too, so swapping the preferences object takes effect even if Changed
            // never fires.
            ApplyVirtualSignalChoice(Editor);
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnDisplayChanged(object sender, EventArgs args)
    {
        ApplyVirtualSignalChoice(Editor);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyVirtualSignalChoice(TrackEditorScene scene) =>
        scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;

    private void DetachDisplay()
    {
        if (_display is not null)
            _display.Changed -= OnDisplayChanged;
    }

    public event EventHandler SceneRefreshRequested;

    public bool CanUndo => _history.CanUndo;

    public bool CanRedo => _history.CanRedo;

    public MainViewModel()
        : this((IDeviceUiStateStore)null, null)
    {
    }

    public MainViewModel(IDeviceUiStateStore chrome = null, ILogger<MainViewModel> logger = null)
    {
        _logger = logger;
        Title = "RenvaTor";
        Tagline = "Native operator suite: Avalonia (ADR-0200)";
        Status = "Editor unavailable — no layout catalog.";
        _editor = CreateEmptyEditorScene();
        Palette = new PaletteViewModel();
        Properties = new CellPropertiesViewModel();
        WirePropertiesForm();
        _chrome = chrome ?? new InMemoryDeviceUiStateStore();
        RestoreChrome();
    }

    public MainViewModel(
        ILayoutCatalog catalog,
        ILayoutEditorCatalog editorCatalog,
        IElementPaletteCatalog paletteCatalog = null,
        ILayoutEditorWriter writer = null,
        ICurrentLayoutContext layoutContext = null,
        IDeviceUiStateStore chrome = null,
        ICtcPanelCatalog liveCatalog = null,
        TimeSpan? liveReadTimeout = null,
        ILogger<MainViewModel> logger = null)
    {
        _logger = logger;
        _chrome = chrome ?? new InMemoryDeviceUiStateStore();
        // A zero or negative timeout would make Task.Delay finish at once or throw, so those
        // values fall back to the default.
        _liveReadTimeout = liveReadTimeout is { } timeout && timeout > TimeSpan.Zero
            ? timeout
            : DefaultLiveReadTimeout;
        _catalog = catalog;
        _editorCatalog = editorCatalog;
        _writer = writer;
        _layoutContext = layoutContext;
        _live = liveCatalog;
        // The subscription is made here but released only by Dispose, so the context holds this
        // instance until then.
        if (_layoutContext is not null)
            _layoutContext.Changed += OnLayoutContextChanged;
        Title = "RenvaTor";
        Tagline = "Native operator suite: Avalonia (ADR-0200)";
        Status = "Loading layouts…";
        _editor = CreateEmptyEditorScene();
        Palette = paletteCatalog is null ? new PaletteViewModel() : new PaletteViewModel(paletteCatalog);
        Properties = new CellPropertiesViewModel();
        WirePropertiesForm();
        RestoreChrome();
        // Runs after RestoreChrome and the form wiring, so the load starts against fully
        // constructed state.
        Ready = InitAsync();
    }

    public PaletteViewModel Palette { get; }

    public CellPropertiesViewModel Properties { get; }

    public UnplacedHardwareTrayViewModel UnplacedTray
    {
        get => _unplacedTray;
        set
        {
            if (ReferenceEquals(_unplacedTray, value))
                return;
            if (_unplacedTray is not null)
                _unplacedTray.PropertyChanged -= OnUnplacedTrayChanged;
            _unplacedTray = value;
            if (_unplacedTray is not null)
                _unplacedTray.PropertyChanged += OnUnplacedTrayChanged;
            OnPropertyChanged();
        }
    }

    // Picking a tray row arms the palette's first element of that row's band, or says why the
    // row cannot be placed on this layout.
    private void OnUnplacedTrayChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(UnplacedHardwareTrayViewModel.SelectedRow))
            return;

        var row = UnplacedTray?.SelectedRow;
        if (row is null)
        {
            Palette.SelectedElement = null;
            return;
        }

        Palette.PreferBand(row.Band);
        // If the palette has no element in the row's band, the previous selection stays. The
        // status check below then reports the row as unplaceable.
        Palette.SelectedElement = Palette.Elements.FirstOrDefault(element => element.Band == row.Band)
            ?? Palette.SelectedElement;
        Status = Palette.SelectedElement?.Band == row.Band
            ? UnplacedTray.ArmedSentence
            : $"This layout's palette has no {row.KindLabel.ToLowerInvariant()} element, so {row.Name} cannot be placed here.";
    }

    /// <summary>
    /// The initial load, started by the constructor.
    /// </summary>
    public Task Ready { get; }

    public string Title { get; }

    public string Tagline { get; }

    [RelayCommand]
    private void ToggleLayoutsPanel() => LayoutsPanelVisible = !LayoutsPanelVisible;

    [RelayCommand]
    private void ToggleSidePanel() => SidePanelVisible = !SidePanelVisible;

    private void RestoreChrome()
    {
        var state = _chrome.Load();
        LayoutsPanelVisible = state.LayoutsPanelVisible;
        SidePanelVisible = state.ElementsPanelVisible;
        // From here on this instance owns those values. Until now PersistChrome stays a
        // no-op, so the assignments above cannot write the constructor defaults back.
        _chromeRestored = true;
    }

    private void PersistChrome()
    {
        if (!_chromeRestored)
        {
            // RestoreChrome has not completed, so LayoutsPanelVisible and SidePanelVisible
            // still hold their initial defaults — not loaded state. Writing them would
            // overwrite the device's saved chrome.
            return;
        }
        // Load and then save with a with-expression, so fields of the stored state that this view
        // model does not own are kept.
        var existing = _chrome.Load();
        _chrome.Save(existing with
        {
            LayoutsPanelVisible = LayoutsPanelVisible,
            ElementsPanelVisible = SidePanelVisible,
        });
    }

    // ModeBadge reads this.
    public string ModeLabel => Mode == EditorMode.PanelEditor ? "CTC Panel Editor" : "Layout Editor";
    public bool IsPanelEditor => Mode == EditorMode.PanelEditor;

    // The same button in whichever face names what a click will do.
    public string ModeToggleLabel => Mode == EditorMode.PanelEditor ? "Switch to Layout" : "Switch to CTC Panel";

    [RelayCommand]
    private void ToggleEditorMode() =>
        Mode = Mode == EditorMode.PanelEditor ? EditorMode.LayoutEditor : EditorMode.PanelEditor;

    // The palette leads with the band the active editor places.
    private void ApplyModePreferences() =>
        Palette.PreferBand(Mode == EditorMode.PanelEditor
            ? SwitchboardBand.Control
            : SwitchboardBand.TrackGeometry);

    // The selected panel's standing. A panel without an identity is read-only.
    public string PanelReviewSummary
    {
        get
        {
            var panel = ActivePanel;
            if (panel is null) return string.Empty;
            // A null PanelId leaves the summary empty when ReviewSummary is empty. TrimStart drops
            // the leading space so the read-only sentence stands alone.
            return panel.PanelId.HasValue
                ? panel.ReviewSummary
                : (panel.ReviewSummary + " This panel is read-only until it has an identity.").TrimStart();
        }
    }

    // ActivePanel already notifies PanelReviewSummary/PanelNeedsReview/PanelBlocksOperation.
    public bool PanelNeedsReview => ActivePanel?.NeedsAttention == true;
    public bool PanelBlocksOperation => ActivePanel?.BlocksOperation == true;

    // Panel tabs only earn their space with more than one panel in the layout.
    public bool HasMultiplePanels => Panels.Count > 1;

    /// <summary>
    /// True while any authoring or persisting operation holds an authoring span, so Save's
    /// "Saving…" gate is true while any structural authoring runs.
    /// </summary>
    public bool IsAuthoringInFlight => _authoringInFlight > 0;

    public bool IsSaving => IsAuthoringInFlight;

    private AuthoringScope BeginAuthoring() => new(this);

    // Whether this surface is in Live mode.
    public bool IsLive => _liveActive;

    // The current Live refresh's outcome. Null before the first poll.
    public Task LastLiveRefreshTask { get; private set; }

    // The reason recorded for the last superseded read.
    public string LastSupersededLiveRead { get; private set; }

    public Task LastLiveTurnoutThrowTask { get; private set; }

    /// <summary>
    /// The open layout's id: the loaded document's when one has arrived, else the selected
    /// entry's.
    /// </summary>
    private Guid CurrentLayoutId =>
        _document?.LayoutId ?? SelectedLayout?.Id ?? Guid.Empty;

    // Authoring is refused while live or while the diagram session is locked.
    public bool CanAuthor => !_liveActive && !IsDiagramSessionLocked;

    /// <summary>
    /// Why an authoring action was last refused because the panel is live — the same
    /// refusal sentence the status bar shows, kept as a bound artifact so the operator's
    /// reason is readable next to the control. Null once live mode is left.
    /// </summary>
    public LiveModeRefusal LastAuthoringRefusal
    {
        get => _lastAuthoringRefusal;
        private set
        {
            if (_lastAuthoringRefusal == value) return;
            _lastAuthoringRefusal = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The single gate every mutating entry point checks: on a live surface it names the
    /// refused operation and returns true; off live mode it defers to the session lock and
    /// otherwise returns false.
    /// </summary>
    private bool RefusedByLive(string operation)
    {
        // A session lock is checked only off Live. On a live surface the live refusal wins, so the
        // status shows the live reason rather than the lock's.
        if (!_liveActive && RefusedBySessionLock(operation))
            return true;
        if (!_liveActive)
            return false;
        var refusal = new LiveModeRefusal(operation);
        LastAuthoringRefusal = refusal;
        Status = refusal.Text;
        return true;
    }

    private void OnAuthoringAvailabilityChanged()
    {
        OnPropertyChanged(nameof(CanAuthor));
        Properties.CanAuthor = CanAuthor;
        // Every toolbar command that authors is gated on CanAuthor, so a live change must
        // re-evaluate them or their buttons keep answering true until the operator acts.
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        DeleteSelectionCommand.NotifyCanExecuteChanged();
        GroupSignalsCommand.NotifyCanExecuteChanged();
        UngroupSignalsCommand.NotifyCanExecuteChanged();
        AddPanelCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        // The refusal text stays visible for as long as Live refuses authoring, and is cleared
        // only on leaving.
        if (!_liveActive)
            LastAuthoringRefusal = null;
    }

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task Undo() => UndoAsync();

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task Redo() => RedoAsync();

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task DeleteSelection() => DeleteAsync(Editor.SelectedObjects());

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task GroupSignals() => GroupSelectedSignalsAsync(Editor.SelectedObjects());

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task UngroupSignals() => UngroupSelectedSignalAsync(Editor.SelectedObjects());

    private void WirePropertiesForm()
    {
        Properties.SchemaResolver = Palette.SchemaFor;
        Properties.CanAuthor = CanAuthor;
        // Discard the task; these handlers are expected to report their own failures.
        Properties.Committed += (_, commit) => _ = ApplyPropertyEditAsync(commit);
        Properties.AspectFamilyChangeRequested += (_, request) =>
            _ = SetSignalAspectFamilyAsync(new[] { request.Cell }, request.AspectCount);
    }

    public void OnDisplayModeChanged(SwitchboardDisplayMode mode)
    {
        SyncLiveSession(mode == SwitchboardDisplayMode.Live);
        PutThePaintToolDownOutsideEdit(mode);
        SelectBlockBrushCommand.NotifyCanExecuteChanged();
    }

    private void PutThePaintToolDownOutsideEdit(SwitchboardDisplayMode mode)
    {
        // Any mode other than Edit, including Live, puts the brush down and discards the report
        // computed for the panel.
        if (mode == SwitchboardDisplayMode.Edit)
            return;
        DisarmBlockBrush();
        RetirePaintReport();
    }

    // Live is refused while a save is rebuilding the track graph; otherwise the surface
    // enters or leaves Live, or re-reads the feed when it is already there.
    private void SyncLiveSession(bool live)
    {
        // Only entering Live is refused here. Leaving Live or re-reading while already live still
        // goes through, and the scene's mode is forced back to Edit so the surface and _liveActive
        // stay in agreement.
        if (live && !_liveActive && IsAuthoringInFlight)
        {
            LastAuthoringRefusal = new LiveModeRefusal("Entering Live while a save is rebuilding the track graph");
            Status = "Live: not entered because a save is rebuilding this layout's track graph. Wait for the save to finish, then switch to Live.";
            if (Editor.Mode == SwitchboardDisplayMode.Live)
            {
                Editor.Mode = SwitchboardDisplayMode.Edit;
                SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            }
            return;
        }

        // Re-selecting Live while already live bumps the generation through BeginLiveTransition.
        // Any read still in flight is superseded, and a fresh one is requested.
        if (live == _liveActive)
        {
            if (live)
            {
                BeginLiveTransition();
                RequestLiveRefresh();
            }
            return;
        }

        // Set the flag and re-gate the commands before entering or leaving Live.
        // RequestLiveRefresh, called from EnterLive, returns at once unless _liveActive is already
        // true.
        _liveActive = live;
        OnPropertyChanged(nameof(IsLive));
        OnAuthoringAvailabilityChanged();
        if (live)
            EnterLive();
        else
            LeaveLive();
    }

    private void EnterLive()
    {
        Palette.SelectedElement = null;
        BeginLiveTransition();
        // With no catalog, live mode is still entered, so authoring stays refused. Only the
        // subscription and the poll are skipped, and BeginLiveTransition has already reported
        // NoEngineSeamReason.
        if (_live is null)
            return;
        // Change notifications can arrive on any thread. Posting to the UI thread keeps every
        // touch of the in-flight and pending flags on one thread, which is why they need no lock.
        _liveSubscription = _live.SubscribeLiveStateChanged(() => UiDispatch.Post(RequestLiveRefresh));
        StartLiveSafetyPoll();
        RequestLiveRefresh();
    }

    private void BeginLiveTransition()
    {
        BeginLiveLoad();
        if (_live is null)
        {
            LiveReadiness = LiveFeedReadiness.Unavailable;
            LiveUnavailableReason = NoEngineSeamReason;
            Status = "Live: this station has no engine connection to operate the switchboard through, so it shows authored geometry only. Operate the railroad from a station running the engine.";
        }
    }

    private void BeginLiveLoad()
    {
        // Any read issued under the previous generation is dropped when it returns; see
        // RefreshLiveAsync.
        _liveGeneration++;
        LiveReadiness = LiveFeedReadiness.Loading;
        LiveUnavailableReason = string.Empty;
        LiveIndicationPainter.Clear(Editor);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        Status = "Live: loading the railroad's first state report. Turnout control is disabled until it arrives.";
    }

    private void LeaveLive()
    {
        StopLiveSafetyPoll();
        _liveSubscription?.Dispose();
        _liveSubscription = null;
        LiveReadiness = LiveFeedReadiness.Loading;
        LiveUnavailableReason = string.Empty;
        LiveIndicationPainter.Clear(Editor);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        Status = "Left Live: the switchboard shows authored geometry again.";
    }

    private void StartLiveSafetyPoll()
    {
        // Stop first so re-entering never leaves two ticks running against the same flags.
        StopLiveSafetyPoll();
        _livePoll = RepeatingTick.Start(
            "MainViewModel live safety poll",
            LiveSafetyPollInterval,
            _ => UiDispatch.InvokeAsync(RunLiveSafetyPollOnce),
            null,
            null,
            false);
    }

    private void StopLiveSafetyPoll()
    {
        _livePoll?.Dispose();
        _livePoll = null;
    }

    public Task RunLiveSafetyPollOnce()
    {
        if (!_liveActive)
            return Task.CompletedTask;
        RequestLiveRefresh();
        // The caller can await the refresh started here, or the one already in flight when this
        // call only marked a pending pass.
        return LastLiveRefreshTask ?? Task.CompletedTask;
    }

    private void RequestLiveRefresh()
    {
        if (!_liveActive || _live is null)
            return;
        if (_liveRefreshInFlight)
        {
            _liveRefreshPending = true;
            return;
        }
        LastLiveRefreshTask = RefreshLiveAsync();
    }

    private async Task RefreshLiveAsync()
    {
        _liveRefreshInFlight = true;
        try
        {
            // Requests that arrive during a read coalesce into at most one further pass. That
            // keeps one read in flight and keeps Status and the painter from being written out of
            // order.
            do
            {
                // Clear the pending flag before the read, not after. A request that arrives during
                // the await sets it again, so the loop runs exactly one more pass no matter how
                // many requests came in meanwhile.
                _liveRefreshPending = false;
                var layoutId = CurrentLayoutId;
                // With no open layout there is nothing to read. The loop exits without touching
                // LiveReadiness, so it stays at Loading.
                if (layoutId == Guid.Empty || _live is null)
                    return;

                var issuedIn = _liveGeneration;
                // Capture the generation before awaiting. BeginLiveLoad increments it on every
                // re-entry, so a read issued before a reload compares unequal when it returns and
                // is dropped instead of painting stale indications.
                var state = await ReadLiveStateAsync(layoutId);
                // Leaving Live while the read was awaited ends the loop here. LeaveLive has
                // already cleared the painter, and applying the late state would repaint
                // indications on an edit surface.
                if (!_liveActive)
                    return;

                if (issuedIn != _liveGeneration)
                {
                    // A later load superseded this read: drop it rather than apply it.
                    LastSupersededLiveRead = LiveReadSupersededReason;
                }
                else
                {
                    LiveReadiness = state.IsUnavailable ? LiveFeedReadiness.Unavailable : LiveFeedReadiness.Live;
                    LiveUnavailableReason = state.Reason ?? string.Empty;
                    LiveIndicationPainter.Apply(Editor, state);
                    SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
                    Status = state.IsUnavailable
                        ? "Live: physical feed unavailable. No live indications are shown and turnout control is disabled until the feed is live."
                        : "Live: click a turnout to throw it through the engine. Signals and routes are set from the CTC panel.";
                }
            }
            while (_liveRefreshPending);
        }
        finally
        {
            // Reset in finally so an early return, for no layout id or no catalog, does not wedge
            // the poll. Otherwise every later RequestLiveRefresh would only set the pending flag.
            _liveRefreshInFlight = false;
        }
    }

    // A read that misses its deadline or fails settles as an unavailable state, never as an
    // exception.
    private async Task<CtcLiveState> ReadLiveStateAsync(Guid layoutId)
    {
        // One token bounds both the read and the delay. Cancelling it after either side wins
        // releases the timer, and tells a catalog that honours the token to give up an abandoned
        // read.
        using var deadline = new CancellationTokenSource();
        try
        {
            var read = _live.GetLiveStateAsync(layoutId, deadline.Token);
            var timeout = Task.Delay(_liveReadTimeout, deadline.Token);
            // WhenAny never throws, so a timeout is told apart by identity. Awaiting read
            // afterwards rethrows its fault into the catch below, and the fault becomes an
            // Unavailable state.
            if (await Task.WhenAny(read, timeout) != read)
            {
                deadline.Cancel();
                // Observe the abandoned read's fault so it never surfaces unobserved.
                _ = read.ContinueWith(t => t.Exception, TaskScheduler.Default);
                return CtcLiveState.Unavailable(LiveReadTimedOutReason);
            }
            deadline.Cancel();
            return await read;
        }
        catch (Exception e)
        {
            return CtcLiveState.Unavailable("Live-state read failed: " + e.Message);
        }
    }

    private readonly Dictionary<Guid, TrackEditorScene> _panelScenes = [];
    private readonly Dictionary<EditorPanelModel, TrackEditorScene> _unidentifiedPanelScenes =
        new(ReferenceEqualityComparer.Instance);

    // Layout chrome, deliberately local rather than device control state: these are the
    // user's choice of how to lay out the window. Both sides default to visible.
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _sidePanelVisible = true;
    [ObservableProperty] private bool _layoutsPanelVisible = true;

    // The layout catalog bound to the left dock.
    public ObservableCollection<LayoutListItem> Layouts { get; } = new();

    private readonly Dictionary<string, int> _elementTypeIdsByCode = new(StringComparer.OrdinalIgnoreCase);

    private readonly EditorHistory _history = new(100);
    private readonly List<EditorCell> _clipboard = [];
}
