using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using global::RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The dispatcher's CTC panel: the panel as the tower builds it, the active train
/// symbols, the pending switch requests, and the switch throw that clears one.
/// </summary>
public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    /// <summary>This computer's display choices, or null where there are none to keep.</summary>
    private ViewerDisplayPreferences? _display;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RouteHint))]
    [NotifyPropertyChangedFor(nameof(HasPendingOrigin))]
    private Guid? _pendingOriginBlockNodeId;

    [ObservableProperty]
    private bool _hasClearances;

    [ObservableProperty]
    private TrackEditorScene _scene;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelReviewSummary))]
    [NotifyPropertyChangedFor(nameof(PanelNeedsReview))]
    [NotifyPropertyChangedFor(nameof(PanelBlocksOperation))]
    private EditorPanelModel? _selectedPanel;

    [ObservableProperty]
    private bool _hasYardRoutes;

    /// <summary>
    /// True while <see cref="LoadPanelsAsync"/> chooses the panel to open: the initial
    /// <see cref="SelectedPanel"/> choice then runs no refresh, so the panel's first
    /// picture goes down once instead of twice.
    /// </summary>
    private bool _loadingInitialPanel;

    private readonly ICtcPanelCatalog _catalog;
    private readonly ILayoutEditorCatalog _editorCatalog;
    private readonly Guid _layoutId;
    private readonly TimeSpan _safetyPollInterval;
    private readonly ILogger<CtcPanelViewModel> _logger;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceLabel))]
    private CtcLiveStateKind _source;

    /// <summary>
    /// True when the physical feed is not live: no design to read, or -- proved against
    /// a design -- a fail-safe panel whose lamps and blocks are unknown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RequiresOperatingSession))]
    [NotifyPropertyChangedFor(nameof(PhysicalFeedUnavailable))]
    [NotifyPropertyChangedFor(nameof(SourceLabel))]
    private bool _physicalUnavailable;

    /// <summary>
    /// The shown Operate-mode sentence when the feed serves a live design but no active operating session has been entered.
    /// </summary>
    public const string OperatingSessionRequiredText = "Start or join an operating session before dispatching.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RouteHint))]
    private Guid? _pendingEntrySignalNodeId;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isSettingRoute;

    [ObservableProperty]
    private bool _routeSucceeded;

    [ObservableProperty]
    private bool _hasSwitchRequests;
    private IDisposable? _liveSub;
    private RepeatingTick? _poll;
    private bool _disposed;
    private bool _refreshInFlight, _refreshPending;

    // ── The dispatcher's own throw ──
    private bool _turnoutThrowInFlight;

    // ── Signal aspects ────────────────────────────────────────────────────
    private bool _controlInFlight;
    private bool _signalAspectInFlight;

    // ── The dispatcher's message trail ─────────────────────────────────────
    private string? _lastLogMessage;
    private int _lastLogRepeats;
    private DateTime _lastLogFirstAt;
    private bool _lastLogWasIdleNotice;

    // ── Drive this panel's command station ────────────────────────────────

    /// <summary>The service that runs the command station, or null where there is none.</summary>
    private readonly ICtcDriveStarter? _driveStarter;

    /// <summary>Opens the panel to the next step for a station that was not found.</summary>
    private readonly Action<CtcDriveNextStep>? _openDriveNextStep;

    /// <summary>True while the service starts -- one attempt at a time.</summary>
    private bool _isStartingDrive;

    /// <summary>The last start's outcome, while it is shown.</summary>
    private CtcDriveStart? _lastDrive;

    private AsyncRelayCommand? _startDrivingCommand;
    private RelayCommand? _openDriveNextStepCommand;
    private RelayCommand? _dismissDriveMessageCommand;

    // ── Track power ──

    /// <summary>The station's last-commanded track power, for the button highlight and the label.</summary>
    private CtcTrackPower _trackPower;

    /// <summary>True while a power command is delivering -- one at a time.</summary>
    private bool _isSwitchingTrackPower;

    /// <summary>The wire's own words for the last command (a refusal), for the command-outcome strip.</summary>
    private string? _trackPowerMessage;

    private AsyncRelayCommand? _trackPowerOnCommand, _trackPowerOffCommand;

    // ── The flagman reset ───────────────────────────────────────

    /// <summary>True while a flagman reset is delivering -- one at a time.</summary>
    private bool _flagmanResetInFlight;

    private bool _isChangingModelClock;

    private int _modelClockDayIndex;

    private string? _modelClockMessage;

    // ── The train symbols ─────

    /// <summary>The symbol the editor card is open on; null while no editor is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingSymbol))]
    [NotifyPropertyChangedFor(nameof(SymbolEditorTitle))]
    private CtcTrainTag? _symbolEditTrain;

    /// <summary>
    /// True once the panel's own picture confirms the section the opened symbol sits on
    /// still stands under it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSymbolCommand))]
    private bool _maySetSymbol;

    /// <summary>True while the editor's set is in flight -- one at a time.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSymbolCommand))]
    private bool _isSavingSymbol;

    /// <summary>The last reading of the running clock: mode, day, multiplier.</summary>
    private CtcModelClock? _modelClock;

    /// <summary>When <see cref="_modelClock"/> was read.</summary>
    private long _modelClockReadAt;

    /// <summary>True while a clock command is delivering -- one at a time.</summary>
    private bool _isSettingModelClock;

    /// <summary>The multiplier the operator is setting; null while the box is closed.</summary>
    private decimal? _modelClockRate;

    /// <summary>The ticker that keeps the clock chip running while the mode is running.</summary>
    private RepeatingTick? _modelClockTick;

    private AsyncRelayCommand? _pauseModelClockCommand, _resumeModelClockCommand;
    private RelayCommand? _editModelClockCommand;
    private AsyncRelayCommand? _applyModelClockCommand;
    private RelayCommand? _cancelModelClockCommand;

    /// <summary>True while the panel has controls that are not placed on its picture.</summary>
    [ObservableProperty]
    private bool _hasUnplacedControls;

    /// <summary>The committed order of this panel's control points: one shape, every station.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMachine))]
    private CtcMachineStripViewModel? _machine;

    /// <summary>
    /// True while the catalog serves the design but not yet the machine strip's
    /// answer to it.
    /// </summary>
    private bool _machineAwaitsRuntime;

    /// <summary>The standing reason the machine's name and code-line controls are inert.</summary>
    public const string MachineSettingsOnWebText =
        "Control point names and the Code button setting are changed on the web board; "
        + "the desktop shows them as saved there.";

    /// <summary>Asks for a fresh picture of the panel.</summary>
    public void RefreshNow()
    {
        RequestRefresh();
    }

    /// <summary>The name of the block marked for <paramref name="blockNodeId"/>, or null where it has none.</summary>
    public string? BlockName(Guid blockNodeId)
    {
        foreach (var cell in Scene.AllCells())
        {
            // Only a named occupancy-marker cell of the block gives its name; unnamed or
            // non-marker cells of the same node are passed over.
            if (cell.GraphNodeId == blockNodeId && !string.IsNullOrWhiteSpace(cell.Name)
                && DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment))
                return cell.Name;
        }
        return null;
    }

    /// <summary>The signal at <paramref name="cellId"/> and its name, or null where no signal stands.</summary>
    public (Guid NodeId, string Name)? SignalAt(Guid cellId)
    {
        var cell = Scene.AllCells().FirstOrDefault(row => row.CellId == cellId);
        // FirstOrDefault on a struct sequence yields an all-default cell when nothing matches; its
        // empty id marks "not found". A signal without a non-empty node also counts as no signal.
        if (cell.CellId == Guid.Empty || cell.Band != SwitchboardBand.Signal
            || cell.GraphNodeId is not { } node || node == Guid.Empty)
            return null;
        return (node, string.IsNullOrWhiteSpace(cell.Name) ? "This signal" : cell.Name);
    }

    /// <summary>The block marked at <paramref name="cellId"/> on <paramref name="band"/> and its name, or null.</summary>
    public (Guid NodeId, string Name)? BlockAt(Guid cellId, SwitchboardBand band)
    {
        var cell = Scene.AllCells().FirstOrDefault(row => row.CellId == cellId);
        // A block must be on the requested band, be an occupancy marker and carry a non-empty
        // node; otherwise the caller gets null.
        if (cell.CellId == Guid.Empty || cell.Band != band
            || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment)
            || cell.GraphNodeId is not { } node || node == Guid.Empty)
            return null;
        return (node, string.IsNullOrWhiteSpace(cell.Name) ? "that block" : cell.Name);
    }

    /// <summary>Highlights every cell of one block, or clears the highlight for null.</summary>
    public void MarkBlock(Guid? blockNodeId)
    {
        // The highlight is cleared before marking, so only one block is ever lit; null just clears
        // it.
        Scene.RouteHighlight.Clear();
        if (blockNodeId is { } node)
        {
            foreach (var cell in Scene.AllCells())
            {
                if (cell.GraphNodeId == node)
                    Scene.RouteHighlight.Add((cell.Row, cell.Col));
            }
        }
        // The scene is redrawn after every change, including a clear.
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    // ── Block end locks ───────────────────────────────────────────────────

    /// <summary>The panel's block end locks and their menu items.</summary>
    public BlockEndLockBoardViewModel BlockEndLockBoard { get; private set; }

    /// <summary>Whether virtual signals are drawn on this computer's panel.</summary>
    public bool ShowVirtualSignals
    {
        get => _display?.HideVirtualSignals != true;
        set
        {
            // Without kept display choices the toggle never changes, and setting it to its current
            // value sends no save.
            if (_display is null || value == ShowVirtualSignals)
                return;
            LastDisplaySaveTask = SaveShowVirtualSignalsAsync(value);
        }
    }

    /// <summary>True where this computer keeps display choices.</summary>
    public bool CanChangeVirtualSignals => _display is not null;

    /// <summary>The last save of the virtual-signal choice.</summary>
    public Task? LastDisplaySaveTask { get; private set; }

    private void InitializeBlockEndLocks(ViewerDisplayPreferences? display)
    {
        _display = display;
        BlockEndLockBoard = new BlockEndLockBoardViewModel(
            _catalog is IBlockEndLockCatalog ? new BlockEndLockBoardViewModel.Sender(SendBlockEndLockAsync) : null,
            _catalog is IBlockEndLockCatalog ? null : BlockEndLockProtocol.Words("block_end_lock_unavailable"));
        BlockEndLockBoard.Reported += OnBlockEndLockReported;
        Scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
        if (_display is not null)
        {
            _display.Changed += OnDisplayChanged;
            // Choices not yet loaded are fetched in the background; the Changed handler then
            // applies them to the scene.
            if (!_display.Loaded)
                _ = _display.RefreshAsync();
        }
    }

    private void DetachBlockEndLocks()
    {
        BlockEndLockBoard.Reported -= OnBlockEndLockReported;
        if (_display is not null)
            _display.Changed -= OnDisplayChanged;
    }

    private void OnDisplayChanged(object? sender, EventArgs args)
    {
        // Events from the shared preference or the boards can still arrive after disposal; they
        // are ignored so a torn-down panel sets no status and starts no refresh.
        if (_disposed)
            return;
        Scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
        OnPropertyChanged(nameof(ShowVirtualSignals));
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task SaveShowVirtualSignalsAsync(bool show)
    {
        // The preference stores the hidden flag, so the shown choice is inverted; the property is
        // raised whether or not the save worked so the toggle matches what the preference now
        // holds.
        string? failure = await _display!.SaveAsync(!show);
        OnPropertyChanged(nameof(ShowVirtualSignals));
        // A failed save keeps the choice for this session only; the sentence says so instead of
        // undoing the toggle.
        if (failure is not null && !_disposed)
        {
            Status = $"Virtual signals are {(show ? "shown" : "hidden")} on this computer, but the choice was not saved: {failure}";
            AddLog(Status, false);
        }
    }

    private void OnBlockEndLockReported(object? sender, string sentence)
    {
        if (_disposed)
            return;
        Status = sentence;
        AddLog(sentence, false);
        _ = RefreshAsync();
    }

    /// <summary>The signal a cell stands for: its own key where one was given, else its node.</summary>
    private Guid? SignalKey(in EditorCell cell)
    {
        // A cell with no entry in the given signal keys falls back to its graph node, which may
        // itself be null.
        if (!_signalKeyByCell.TryGetValue(cell.CellId, out Guid key))
            return cell.GraphNodeId;
        return key;
    }

    private void ApplyBlockEndLocks(CtcLiveState state, IReadOnlyDictionary<Guid, Guid> signalKeys)
    {
        _signalKeyByCell = signalKeys;
        // While the feed is unavailable the exits and lock rows are emptied so menus and slots
        // show no stale ends from the last live picture.
        _lastBlockExits = state.IsUnavailable
            ? new Dictionary<Guid, CtcBlockExit>()
            : state.BlockExits;
        // Sending is allowed only while the feed is live and the catalog supports block end locks;
        // otherwise the board gets no sender and, when the feed is down, the unavailable words.
        bool canSend = !state.IsUnavailable && _catalog is IBlockEndLockCatalog;
        BlockEndLockBoard.SetSender(
            canSend ? new BlockEndLockBoardViewModel.Sender(SendBlockEndLockAsync) : null,
            state.IsUnavailable ? BlockEndLockProtocol.Words("block_end_lock_unavailable") : null);
        BlockEndLockBoard.Update(
            state.IsUnavailable ? Array.Empty<BlockEndLockObservation>() : state.BlockEndLocks,
            SlotOf);
    }

    private BlockEndLockSlot? SlotOf(BlockEndLockObservation row)
    {
        foreach (var cell in Scene.AllCells())
        {
            // Only the first block object cell of the block names the slot; a block spanning
            // several cells yields one slot, not one per cell.
            if (cell.GraphNodeId != row.BlockId || !TrackEditorScene.IsBlockObject(in cell))
                continue;
            // The name comes from the cell when it has one, else the block name from the row, else
            // the panel name with the cell's column and row.
            string name = string.IsNullOrWhiteSpace(cell.Name)
                ? row.BlockName is { Length: > 0 } blockName
                    ? blockName
                    : $"Block at {PanelDisplayName} ({CellPositionText.Format(cell.Col, cell.Row)})"
                : cell.Name.Trim();
            return new BlockEndLockSlot(
                row.BlockId,
                row.End,
                row.Kind,
                name,
                BoardBlockEndLocks.EndWords(
                    cell.SpanHeight > cell.SpanWidth,
                    BoardBlockEndLocks.IsMirrored(_lastBlockExits, row.BlockId, cell.CellId),
                    row.End));
        }
        return null;
    }

    private IReadOnlyList<BlockMenuItem> BlockEndLockItems(Guid blockNodeId, string label, Guid cellId)
    {
        var cell = Scene.AllCells().FirstOrDefault(candidate => candidate.CellId == cellId);
        // An unknown cell id yields a default cell with an empty id, so it is treated as
        // horizontal.
        bool vertical = cell.CellId != Guid.Empty && cell.SpanHeight > cell.SpanWidth;
        return BlockEndLockBoard.MenuItems(
            blockNodeId,
            label,
            vertical,
            BoardBlockEndLocks.IsMirrored(_lastBlockExits, blockNodeId, cellId));
    }

    private async Task<string?> SendBlockEndLockAsync(BlockEndLockSlot slot, bool release, string? reason)
    {
        // The unavailable reason is returned as a word key for the board to turn into text, not as
        // a thrown failure.
        if (_catalog is not IBlockEndLockCatalog locks || PhysicalUnavailable)
            return "block_end_lock_unavailable";
        BlockEndLockResult result = release
            ? await locks.UnlockBlockEndAsync(_layoutId, slot.BlockId, slot.End, slot.Kind)
            : await locks.LockBlockEndAsync(_layoutId, slot.BlockId, slot.End, slot.Kind, reason);
        // An unaccepted result without a reason is reported as an unknown outcome rather than as
        // success.
        return result.Accepted ? null : result.Reason ?? "block_end_lock_outcome_unknown";
    }

    // ── Dark blocks ───────────────────────────────────────────────────────

    /// <summary>The panel's dark-block holds and their menu items.</summary>
    public DarkBlockClearBoardViewModel DarkBlockClearBoard { get; private set; }

    private void InitializeDarkBlocks()
    {
        DarkBlockClearBoard = new DarkBlockClearBoardViewModel(
            _catalog is IDarkBlockClearCatalog ? new DarkBlockClearBoardViewModel.Sender(SendDarkBlockClearAsync) : null,
            _catalog is IDarkBlockClearCatalog ? null : DarkBlockClearProtocol.Words("dark_block_clear_unavailable"));
        DarkBlockClearBoard.Reported += OnDarkBlockClearReported;
    }

    private void DetachDarkBlocks()
    {
        DarkBlockClearBoard.Reported -= OnDarkBlockClearReported;
    }

    private void OnDarkBlockClearReported(object? sender, string sentence)
    {
        if (_disposed)
            return;
        Status = sentence;
        AddLog(sentence, false);
        _ = RefreshAsync();
    }

    private void ApplyDarkBlocks(CtcLiveState state)
    {
        bool canSend = !state.IsUnavailable && _catalog is IDarkBlockClearCatalog;
        DarkBlockClearBoard.SetSender(
            canSend ? new DarkBlockClearBoardViewModel.Sender(SendDarkBlockClearAsync) : null,
            state.IsUnavailable ? DarkBlockClearProtocol.Words("dark_block_clear_unavailable") : null);
        DarkBlockClearBoard.Update(
            state.IsUnavailable ? Array.Empty<DarkBlockHoldObservation>() : state.DarkHolds);
    }

    private IReadOnlyList<BlockMenuItem> DarkBlockItems(Guid blockNodeId, string label) =>
        DarkBlockClearBoard.MenuItems(blockNodeId, label);

    private async Task<string?> SendDarkBlockClearAsync(Guid blockId, string? reason)
    {
        if (_catalog is not IDarkBlockClearCatalog darkBlocks || PhysicalUnavailable)
            return "dark_block_clear_unavailable";
        DarkBlockClearResult result = await darkBlocks.MarkDarkBlockClearAsync(_layoutId, blockId, reason);
        // A refusal without a reason is reported with the unavailable key.
        return result.Accepted ? null : result.Reason ?? "dark_block_clear_unavailable";
    }

    // ── Flagmen ───────────────────────────────────────────────────────────

    /// <summary>The last flagman reset sent from this panel.</summary>
    public Task? LastFlagmanResetTask { get; private set; }

    private static string FlagmanLabel(in EditorCell cell) =>
        string.IsNullOrWhiteSpace(cell.Name) ? "The flagman" : cell.Name.Trim();

    /// <summary>Resets the flagman at <paramref name="cellId"/>; false where no flagman stands there.</summary>
    private bool HandleFlagmanInteraction(Guid cellId)
    {
        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        if (cell.CellId == Guid.Empty || !IsFlagmanCell(in cell))
            return false;

        string label = FlagmanLabel(in cell);
        // A flagman cell not linked to a flagman reports that and still returns true, since the
        // click was on a flagman and must not reach other handlers.
        if (FlagmanCellLink.Read(cell.ConfigJson) is not { } flagmanId)
        {
            ReportFlagman(FlagmanResetProtocol.Words("flagman_reset_not_linked", label));
            return true;
        }
        if (_catalog is not IFlagmanResetCatalog resets)
        {
            ReportFlagman(FlagmanResetProtocol.Words("flagman_reset_unavailable", label));
            return true;
        }
        // With the feed down only the status line changes; this notice is not logged.
        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable. Flagmen cannot be reset until the feed is live.";
            return true;
        }
        // A click while a reset is delivering is taken but ignored, so only one reset is in
        // flight.
        if (_flagmanResetInFlight)
            return true;

        _flagmanResetInFlight = true;
        LastFlagmanResetTask = ResetFlagmanAsync(resets, flagmanId, label);
        return true;
    }

    private async Task ResetFlagmanAsync(IFlagmanResetCatalog resets, Guid flagmanId, string label)
    {
        try
        {
            var result = await resets.ResetFlagmanAsync(_layoutId, flagmanId);
            ReportFlagman(result.Accepted
                ? FlagmanResetProtocol.Accepted(label)
                : FlagmanResetProtocol.Words(result.Reason, label) ?? PanelControlText.Refused(label, result.Reason));
            // Only an accepted reset asks for a fresh picture; a refusal leaves the panel as it
            // was.
            if (result.Accepted)
                RequestRefresh();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger?.LogWarning(exception, "CtcPanelViewModel: the flagman reset click failed.");
            ReportFlagman(PanelControlText.Refused(label, "control_request_failed:" + exception.GetType().Name));
        }
        finally
        {
            // The in-flight flag is cleared in finally so a failed reset never blocks the next
            // one.
            _flagmanResetInFlight = false;
        }
    }

    private void ReportFlagman(string sentence)
    {
        Status = sentence;
        AddLog(sentence, false);
    }

    // ── Block clearances ──────────────────────────────────────────────────

    private bool CanClear => _catalog is IDispatcherClearanceCatalog;

    /// <summary>
    /// A block click on the panel: arms the origin, cancels it on a second click, or
    /// clears the way from the armed origin or entry signal to the clicked block.
    /// </summary>
    private bool HandleBlockClearanceClick(Guid cellId, SwitchboardBand band)
    {
        // False lets the click fall through to other handlers when clearances cannot be sent, the
        // feed is down, or the cell marks no block on this band.
        if (!CanClear || PhysicalUnavailable || ResolvePlacementBlock(cellId, band) is not { } block)
            return false;
        var (blockNodeId, blockName) = block;

        // An armed entry signal takes precedence over an armed origin block: the clicked block
        // becomes the destination from that signal, and any armed origin is dropped with it.
        if (PendingEntrySignalNodeId is { } entrySignal)
        {
            ClearPendingRoute();
            LastRouteTask = SetClearanceAsync(entrySignal, blockNodeId);
            return true;
        }
        if (PendingOriginBlockNodeId is not { } origin)
        {
            PendingOriginBlockNodeId = blockNodeId;
            Status = $"Origin {blockName} armed. Click the destination block, or a signal, to clear the way (or click {blockName} again to cancel).";
            AddLog($"Clearance origin armed: {blockName}.", false);
            return true;
        }
        // A second click on the armed origin cancels it instead of asking for a route from a block
        // to itself.
        if (origin == blockNodeId)
        {
            ClearPendingRoute();
            Status = "Clearance cancelled.";
            AddLog("Clearance origin cleared.", false);
            return true;
        }

        ClearPendingRoute();
        LastRouteTask = SetClearanceAsync(origin, blockNodeId);
        return true;
    }

    private async Task SetClearanceAsync(Guid originNodeId, Guid destinationNodeId)
    {
        // The catalog, feed and busy flag are checked again here, because the feed can drop or
        // another route can start between the click and this call; only one clearance is in flight
        // at a time.
        if (_catalog is not IDispatcherClearanceCatalog provider || PhysicalUnavailable || IsSettingRoute)
            return;

        IsSettingRoute = true;
        string words = ResolveNodeLabel(originNodeId, "Block") + " to " + ResolveNodeLabel(destinationNodeId, "Block");
        Status = $"Clearing {words}…";

        try
        {
            var result = await provider.SetClearanceAsync(_layoutId, originNodeId, destinationNodeId);
            RouteSucceeded = result.Accepted;
            RouteResult = result.Accepted ? $"Cleared {words}." : ClearanceRefusal(result.Reason);

            // The engine's reason is logged as given, while the user sees the refusal text made
            // from it.
            if (!result.Accepted)
                _logger?.LogWarning("CtcPanelViewModel: the runtime refused the clearance: {EngineReason}.", result.Reason);
        }
        catch (Exception exception)
        {
            RouteSucceeded = false;
            _logger?.LogWarning(exception, "CtcPanelViewModel: the clearance request failed.");
            RouteResult = CtcBoardRefusalText.RouteRequestFailed(exception);
        }
        finally
        {
            // The status, log, highlight and busy flag are reset in finally so a refused or failed
            // clearance leaves the panel ready for the next click, just as an accepted one does.
            Status = RouteResult;
            AddLog(RouteResult, false);
            ClearRouteHighlight();
            IsSettingRoute = false;
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            // Dropping a pending refresh here lets the request below start a fresh picture that
            // reflects the settled route, rather than a queued one asked for before the clearance
            // was sent.
            _refreshPending = false;
            if (!_disposed)
                RequestRefresh();
        }
    }
}
