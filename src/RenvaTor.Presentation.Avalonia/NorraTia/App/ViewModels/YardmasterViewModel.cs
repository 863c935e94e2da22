/*
 * Drives the yardmaster workbench. It loads a yard snapshot into bindable collections and KPI
 * tiles, picks a diagram panel from the layout document, and paints live block and sensor state
 * onto that panel's cells. Live refreshes come from three sources: a pushed live-state
 * notification, a periodic safety poll, and explicit commands. All three pass through one
 * in-flight and pending pair of flags, so overlapping requests collapse into at most one rerun.
 * `LoadAsync` sets the order: first data, then the panel, then the first map refresh, and only
 * then the subscription and the poll. `Dispose` sets a flag that every later callback checks.
 */
using System.Collections.ObjectModel;

using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Yardmaster workbench view model. Bound to Avalonia.
/// </summary>
public sealed partial class YardmasterViewModel
    : ViewModelBase, IDisposable
{
    /// <summary>
    /// Default spacing between safety-poll ticks, used when the constructor receives no interval.
    /// </summary>
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);

    private readonly IYardmasterCatalog? _catalog;
    private readonly ICtcPanelCatalog? _liveStateCatalog;
    private readonly ILayoutEditorCatalog? _editorCatalog;
    private readonly Guid _layoutId;

    /// <summary>
    /// Per-instance poll period: the constructor argument if given, otherwise `SafetyPollInterval`.
    /// </summary>
    private readonly TimeSpan _safetyPollInterval;

    /// <summary>
    /// Handle returned by `SubscribeLiveStateChanged`; it is disposed in `Dispose`.
    /// </summary>
    private IDisposable? _liveSub;
    /// <summary>
    /// Cancels the current safety-poll loop; at most one loop exists, because `StartSafetyPoll`
    /// stops the previous one first.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    /// <summary>
    /// True while a map refresh is awaiting its live-state read. `RefreshMapAsync` sets it and
    /// clears it in its finally block.
    /// </summary>
    private bool _mapRefreshInFlight;
    /// <summary>
    /// Records that at least one refresh was requested during the current flight. Any number of
    /// such requests produce a single rerun.
    /// </summary>
    private bool _mapRefreshPending;
    /// <summary>
    /// Text that replaces every live map status while the diagram panel could not be loaded. It is
    /// null once a panel has been applied.
    /// </summary>
    private string? _mapPresentationError;
    /// <summary>
    /// Taken from the latest overview; `Guid.Empty` when the snapshot has no overview.
    /// </summary>
    private Guid _yardLocationId;
    /// <summary>
    /// Sequence number of the latest track-detail request, used to discard responses that arrive
    /// late.
    /// </summary>
    private int _trackDetailRequest;

    /// <summary>
    /// With every dependency null, no data loads (`HasYard` becomes false) and the map reports that
    /// the live operations seam is offline.
    /// </summary>
    public YardmasterViewModel()
        : this(null, null, null, null)
    {
    }

    /// <summary>
    /// Replacing the scene runs the generated `OnSceneChanged` hook, which reapplies the
    /// virtual-signal preference.
    /// </summary>
    [ObservableProperty]
    private TrackEditorScene _scene;
    private readonly ViewerDisplayPreferences? _display;

    [ObservableProperty]
    private EditorPanelModel? _selectedPanel;
    /// <summary>
    /// Set only while `LoadAsync` assigns the first `SelectedPanel`, so `OnSelectedPanelChanged`
    /// skips its own rebuild and refresh.
    /// </summary>
    private bool _loadingInitialPanel;

    public ObservableCollection<EditorPanelModel> AvailablePanels { get; } = new();

    [ObservableProperty]
    private bool _isLoading = true;

    public ObservableCollection<YardKpi> Kpis { get; } = new();

    public ObservableCollection<YardTrackOccupancy> Occupancy { get; } = new();

    public ObservableCollection<YardClassificationCut> Classification { get; } = new();

    public ObservableCollection<YardTrain> Inbound { get; } = new();

    public ObservableCollection<YardTrain> Outbound { get; } = new();

    public ObservableCollection<YardInventoryGroup> InventoryByTrack { get; } = new();

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    [NotifyPropertyChangedFor(nameof(OnHandLabel))]
    private bool _hasYard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    [NotifyPropertyChangedFor(nameof(OnHandLabel))]
    private YardOverview? _overview;

    [ObservableProperty]
    private bool _trackDrawerOpen;

    [ObservableProperty]
    private bool _trackDetailLoading;

    [ObservableProperty]
    private YardTrackDetail? _trackDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapSourceLabel))]
    private CtcLiveStateKind _mapSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapSourceLabel))]
    [NotifyPropertyChangedFor(nameof(MapNotRunning))]
    [NotifyPropertyChangedFor(nameof(MapFeedUnavailable))]
    private bool _mapUnavailable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapSourceLabel))]
    [NotifyPropertyChangedFor(nameof(MapNotRunning))]
    [NotifyPropertyChangedFor(nameof(MapFeedUnavailable))]
    private string _mapUnavailableReason = string.Empty;

    // Shown in place of live occupancy while the engine's live feed is not
    // running, so the operator sees why the diagram is offline and what to do
    // next.
    public const string NotRunningMapStatus =
        "Not running, so the diagram shows no live occupancy. " +
        "Choose Start driving on the CTC Dispatcher. The track list below is the recorded inventory.";

    [ObservableProperty]
    private string _mapStatus = "Loading the yard diagram…";

    public event EventHandler? SceneRefreshRequested;

    public System.Threading.Tasks.Task? LastMapRefreshTask { get; private set; }

    public YardmasterViewModel(
        IYardmasterCatalog? catalog,
        ICtcPanelCatalog? liveStateCatalog,
        ILayoutEditorCatalog? editorCatalog,
        ICurrentLayoutContext? layoutContext,
        TimeSpan? safetyPollInterval = null,
        ViewerDisplayPreferences? display = null)
    {
        // The viewer's Virtual Signals preference must hold here as well:
        // Yardmaster hosts its own diagram and otherwise ignores it entirely.
        _display = display;
        if (_display is not null)
        {
            _display.Changed += OnDisplayChanged;
            if (!_display.Loaded)
            {
                // Not awaited. `Changed` is subscribed just above, so a change event raised by
                // this refresh still reaches the diagram.
                _ = _display.RefreshAsync();
            }
        }

        _catalog = catalog;
        _liveStateCatalog = liveStateCatalog;
        _editorCatalog = editorCatalog;
        // A null argument falls back to the ten-second default.
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;

        var layout = layoutContext?.Current;

        _layoutId = layout?.LayoutId ?? Guid.Empty;

        // A blank or missing layout name yields plain "Yardmaster"; otherwise the name follows a
        // bullet separator.
        Title = string.IsNullOrWhiteSpace(layout?.LayoutName)
            ? "Yardmaster"
            : $"Yardmaster  •  {layout.LayoutName}";

        // 1×1 placeholder scene shown until `LoadAsync` swaps in a real panel. It stays in place
        // if no panel is found.
        _scene = new TrackEditorScene(panelColumns: 1, panelRows: 1, panelSize: 24)
        {
            Mode = Application.RenvaTor.CellRendering.SwitchboardDisplayMode.Live
        };
        // The field is assigned directly here, so the generated `OnSceneChanged` hook does not
        // run; the preference is applied by hand.
        _scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
        // Seeds the presentation error. Example: an editor catalog plus a selected layout gives
        // "still loading", which `LoadAsync` later clears or replaces.
        _mapPresentationError = _editorCatalog is null
            ? "no package presentation source is available"
            : _layoutId == Guid.Empty
                ? "no operating layout is selected"
                : "the package presentation is still loading";

        // `LoadAsync` runs synchronously up to its first await, so every field above must be set
        // before this call.
        Ready = LoadAsync();
    }

    public string Title { get; }

    // Completes when the initial data + diagram load has finished and the
    // live-state subscription is wired up. Lets callers and tests await the
    // post-load state deterministically instead of sleeping.
    public Task Ready { get; }

    // Applies the external "Virtual Signals" visibility change to the live
    // diagram: the scene decides how signals render, so refreshing it is all
    // that is needed.
    private void OnDisplayChanged(object? sender, EventArgs args)
    {
        // Events can still arrive between the last use and unsubscription; after `Dispose` they
        // are ignored.
        if (_disposed)
        {
            return;
        }

        Scene.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    partial void OnSceneChanged(TrackEditorScene value)
    {
        value.HideVirtualSignals = _display?.HideVirtualSignals ?? false;
    }

    /// <summary>
    /// A user-chosen panel gets a fresh scene, and the map refresh then repaints live state onto
    /// the new cells.
    /// </summary>
    partial void OnSelectedPanelChanged(EditorPanelModel? value)
    {
        // Skips null selections, disposed instances, and the initial assignment made inside
        // `LoadAsync`.
        if (value is null || _disposed || _loadingInitialPanel)
        {
            return;
        }

        var scene = TrackEditorScene.FromModel(value.ToScene());

        scene.Mode =
            Application.RenvaTor.CellRendering.SwitchboardDisplayMode.Live;

        // Setting the property, not the field, runs `OnSceneChanged`, so the new scene honours
        // `HideVirtualSignals`.
        Scene = scene;
        _ = RefreshMapAsync();
    }

    /// <summary>
    /// Recomputed whenever `Overview` or `HasYard` changes, through the `NotifyPropertyChangedFor`
    /// attributes on those fields.
    /// </summary>
    public string HeaderSubtitle
    {
        get
        {
            var o = Overview;

            return o is null
                ? "Classification yard: tracks, cuts, inbound / outbound"
                : $"{o.YardName} · {o.YardType}";
        }
    }

    public string OnHandLabel
    {
        get
        {
            var o = Overview;

            return o is null
                ? string.Empty
                : $"{o.CurrentCarCount} cars on hand";
        }
    }

    // True only when the live feed itself is absent, so the chip/status say
    // Not running instead of the generic Unavailable.
    public bool MapNotRunning =>
        LiveSourceChip.IsNotRunning(MapUnavailable, MapUnavailableReason);

    // A notice the operator must see, but that is not the engine's normal
    // steady-state "not running" condition (e.g. the feed moved to another
    // machine, or was corrupted).
    public bool MapFeedUnavailable => MapUnavailable && !MapNotRunning;

    /// <summary>
    /// Passes the not-running state and the text to show for it; the label changes with
    /// `MapSource`, `MapUnavailable` and `MapUnavailableReason`.
    /// </summary>
    public string MapSourceLabel =>
        LiveSourceChip.Label(MapSource, MapNotRunning, "Not running. Choose Start driving on the CTC Dispatcher.");

    /// <summary>
    /// Backs `Ready`. Yard data is loaded first, then the panel, then one map refresh, and finally
    /// the push subscription and the poll.
    /// </summary>
    async Task LoadAsync()
    {
        await RefreshDataAsync();

        // Without an editor catalog or a layout, `_mapPresentationError` keeps the message chosen
        // in the constructor.
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var document = await _editorCatalog.GetDocumentAsync(_layoutId);
                var panels = document?.Panels;

                // A missing document or an empty panel list is handled in the else branch below.
                if (panels is not null && panels.Count > 0)
                {
                    AvailablePanels.Clear();

                    foreach (var panel in document!.Panels)
                    {
                        AvailablePanels.Add(panel);
                    }

                    // Prefers the first panel whose name contains "Main Diagram" in any case,
                    // otherwise the first panel. Example: panels "Yard" and "main diagram east"
                    // select the second one.
                    var defaultPanel =
                        document.Panels.FirstOrDefault(p =>
                            p.Name.Contains(
                                "Main Diagram",
                                StringComparison.OrdinalIgnoreCase))
                        ?? document.Panels[0];

                    // The finally block restores the flag even if a property-changed handler
                    // throws, so later user selections still rebuild the scene.
                    _loadingInitialPanel = true;
                    try
                    {
                        SelectedPanel = defaultPanel;
                    }
                    finally
                    {
                        _loadingInitialPanel = false;
                    }

                    // The scene is built here rather than in `OnSelectedPanelChanged`, so no map
                    // refresh starts before the one that follows.
                    var scene = TrackEditorScene.FromModel(defaultPanel.ToScene());

                    scene.Mode =
                        Application.RenvaTor.CellRendering.SwitchboardDisplayMode.Live;

                    Scene = scene;
                    _mapPresentationError = null;
                }
                else
                {
                    _mapPresentationError = "the mounted package contains no yard presentation panel";
                }
            }
            catch (Exception exception)
            {
                // Any load failure is shown through the map status; the placeholder scene remains.
                _mapPresentationError = exception.Message;
            }
        }

        // Runs even when no panel loaded, so `SetMapStatus` can surface the presentation error.
        await RefreshMapAsync();

        // Push-driven overlay (same pattern as Dispatcher): when the core
        // publishes a yard-occupancy change, pull a fresh Node-identity snapshot instead
        // of waiting out the poll. Safety poller still covers pipe drops.
        //
        // Subscribe only after the first map load, so a notification cannot
        // start a refresh against the diagram while it is still being loaded.
        if (_liveStateCatalog is not null && !_disposed)
        {
            // The `_disposed` check above matters: `Dispose` may already have run, and a
            // subscription made after it would never be released.
            _liveSub = _liveStateCatalog.SubscribeLiveStateChanged(OnLiveStateChanged);
            StartSafetyPoll();
        }
    }

    /// <summary>
    /// Also exposed as a generated command. A failed load keeps the previous collections but sets
    /// `HasYard` to false and shows `LoadError`.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        if (_catalog is null)
        {
            IsLoading = false;
            HasYard = false;
            return;
        }

        // Clears any earlier error before each attempt.
        IsLoading = true;
        LoadError = null;

        try
        {
            var snapshot = await _catalog.GetYardAsync(_layoutId);

            ApplyDataSnapshot(snapshot);
        }
        catch (Exception exception)
        {
            LoadError = exception.Message;
            HasYard = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Each collection is cleared and refilled, never replaced, so bound views keep the same
    /// instances.
    /// </summary>
    private void ApplyDataSnapshot(YardSnapshot snapshot)
    {
        Overview = snapshot.Overview;
        HasYard = snapshot.HasYard;
        _yardLocationId = snapshot.Overview?.YardLocationId ?? Guid.Empty;

        Kpis.Clear();
        foreach (var k in BuildKpis(snapshot.Overview))
        {
            Kpis.Add(k);
        }

        Occupancy.Clear();
        foreach (var o in snapshot.Occupancy)
        {
            Occupancy.Add(o);
        }

        Classification.Clear();
        foreach (var c in snapshot.Classification)
        {
            Classification.Add(c);
        }

        // Both train lists are cleared before the null check, so a snapshot without
        // arrival/departure data leaves them empty.
        Inbound.Clear();
        Outbound.Clear();

        var ad = snapshot.ArrivalDeparture;

        if (ad is not null)
        {
            foreach (var t in ad.Inbound)
            {
                Inbound.Add(t);
            }

            foreach (var t in ad.Outbound)
            {
                Outbound.Add(t);
            }
        }

        // Groups use the exact track name; only the ordering between groups ignores case.
        InventoryByTrack.Clear();

        foreach (var g in snapshot.Inventory
                     .GroupBy(c => c.TrackName)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            InventoryByTrack.Add(
                new YardInventoryGroup(g.Key, g.ToList()));
        }
    }

    /// <summary>
    /// Returns no tiles when there is no overview. Otherwise it returns six tiles in a fixed order.
    /// </summary>
    private static IReadOnlyList<YardKpi> BuildKpis(YardOverview? o)
    {
        if (o is null)
        {
            return Array.Empty<YardKpi>();
        }

        // Occupancy tone: 90% or more is Bad, 60% up to 90% is Warn, anything lower is Good. The
        // "0.#" format shows 72.46 as "72.5%" and 80 as "80%".
        return new[]
        {
            new YardKpi(
                "Tracks",
                o.TrackCount.ToString(),
                YardKpiTone.Neutral),

            new YardKpi(
                "Occupancy",
                $"{o.UtilizationPercent:0.#}%",
                o.UtilizationPercent >= 90m
                    ? YardKpiTone.Bad
                    : o.UtilizationPercent >= 60m
                        ? YardKpiTone.Warn
                        : YardKpiTone.Good),

            new YardKpi(
                "Cars",
                $"{o.CurrentCarCount}/{o.TotalCarCapacity}",
                YardKpiTone.Neutral),

            new YardKpi(
                "Near Cap.",
                o.TracksNearCapacity.ToString(),
                o.TracksNearCapacity > 0
                    ? YardKpiTone.Warn
                    : YardKpiTone.Neutral),

            new YardKpi(
                "To Classify",
                o.CarsToClassify.ToString(),
                o.CarsToClassify > 0
                    ? YardKpiTone.Info
                    : YardKpiTone.Neutral),

            new YardKpi(
                "In / Out",
                $"{o.InboundTrainCount} / {o.OutboundTrainCount}",
                YardKpiTone.Neutral)
        };
    }

    /// <summary>
    /// Opens the drawer at once in a loading state. Example: track A is request 1 and track B is
    /// request 2. If A's answer arrives last, it is dropped because 1 ≠ 2.
    /// </summary>
    public async Task OpenTrackDetailAsync(Guid trackId)
    {
        // Does nothing without a catalog or a layout; the drawer stays as it was.
        if (_catalog is null || _layoutId == Guid.Empty)
        {
            return;
        }

        TrackDrawerOpen = true;
        TrackDetailLoading = true;
        TrackDetail = null;
        var request = ++_trackDetailRequest;

        try
        {
            var detail = await _catalog.GetTrackDetailAsync(_layoutId, trackId);
            if (request == _trackDetailRequest)
            {
                TrackDetail = detail;
            }
        }
        catch
        {
            // Errors of any kind are swallowed. The latest request then shows no detail.
            if (request == _trackDetailRequest)
            {
                TrackDetail = null;
            }
        }
        finally
        {
            // Only the newest request clears the loading flag, so an older call finishing cannot
            // hide a newer one's spinner.
            if (request == _trackDetailRequest)
            {
                TrackDetailLoading = false;
            }
        }
    }

    [RelayCommand]
    private Task OpenTrack(YardTrackOccupancy? track)
        => track is null
            ? Task.CompletedTask
            : OpenTrackDetailAsync(track.TrackId);

    /// <summary>
    /// Clearing the detail also leaves a later response in place if it arrives; only
    /// `_trackDetailRequest` discards stale ones.
    /// </summary>
    [RelayCommand]
    private void CloseTrackDrawer()
    {
        TrackDrawerOpen = false;
        TrackDetail = null;
    }

    private void OnLiveStateChanged()
    {
        // Marshals the push notification to the UI thread, where the refresh flags and the scene
        // are touched.
        Dispatcher.UIThread.Post(RequestMapRefresh);
    }

    private void StartSafetyPoll()
    {
        StopSafetyPoll();

        var cts = new CancellationTokenSource();
        _pollCts = cts;

        // The loop is fire-and-forget; it ends only when `StopSafetyPoll` cancels this token.
        _ = SafetyPollLoopAsync(cts.Token);
    }

    private void StopSafetyPoll()
    {
        if (_pollCts is null)
        {
            return;
        }

        // Cancelling makes `WaitForNextTickAsync` throw `OperationCanceledException`, which the
        // loop catches.
        _pollCts.Cancel();
        _pollCts.Dispose();
        _pollCts = null;
    }

    private async Task SafetyPollLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_safetyPollInterval);

            // `ConfigureAwait(false)` resumes off the UI thread, so each tick is dispatched back
            // through `Dispatcher.UIThread` and awaited before the next wait.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await Dispatcher.UIThread.InvokeAsync(RunSafetyPollOnce);
            }
        }
        catch (OperationCanceledException)
        {
            // expected on Dispose
        }
    }

    /// <summary>
    /// Single safety-poll tick, extracted from <see cref="SafetyPollLoopAsync"/>
    /// so a test can trigger exactly one refresh without depending on a
    /// PeriodicTimer's interval or wall-clock timing. Idempotent against
    /// <see cref="RequestMapRefresh"/>'s own in-flight/pending handling: if a
    /// refresh is already running when this fires, it simply folds into the
    /// same coalesce-and-rerun path the real poll loop relies on.
    /// </summary>
    public Task RunSafetyPollOnce()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // If a refresh is already in flight, this only sets the pending flag. The task returned
        // below is then the running refresh, not the coalesced rerun.
        RequestMapRefresh();
        // Null when no refresh has ever started, for example without a live-state catalog.
        return LastMapRefreshTask ?? Task.CompletedTask;
    }

    /// <summary>
    /// Entry point for the push and poll paths. It coalesces instead of starting a second
    /// concurrent read.
    /// </summary>
    private void RequestMapRefresh()
    {
        if (_disposed)
        {
            return;
        }

        if (_mapRefreshInFlight)
        {
            _mapRefreshPending = true;
            return;
        }

        _ = RefreshMapAsync();
    }

    /// <summary>
    /// Also a generated command. This status bypasses `SetMapStatus`, so no presentation error is
    /// appended.
    /// </summary>
    [RelayCommand]
    private async Task RefreshMapAsync()
    {
        if (_liveStateCatalog is null)
        {
            MapStatus = "Yard diagram offline: no live operations seam.";
            return;
        }

        if (_mapRefreshInFlight)
        {
            _mapRefreshPending = true;
            return;
        }

        _mapRefreshInFlight = true;

        // Started and stored before the first await, so `RunSafetyPollOnce` can return it
        // synchronously.
        var task = RunMapRefreshCoreAsync();
        LastMapRefreshTask = task;

        try
        {
            await task;
        }
        finally
        {
            _mapRefreshInFlight = false;

            // Example: three notifications during one read set pending three times, and exactly
            // one follow-up refresh runs. It is not awaited here.
            if (_mapRefreshPending && !_disposed)
            {
                _mapRefreshPending = false;
                _ = RefreshMapAsync();
            }
        }
    }

    /// <summary>
    /// A failed read becomes an Unavailable state carrying the message, so this task never faults.
    /// </summary>
    private async Task RunMapRefreshCoreAsync()
    {
        CtcLiveState state;

        try
        {
            state = await _liveStateCatalog!.GetLiveStateAsync(_layoutId);
        }
        catch (Exception exception)
        {
            ApplyLiveState(CtcLiveState.Unavailable($"Live-state read failed: {exception.Message}"));
            return;
        }

        ApplyLiveState(state);
    }

    private void ApplyLiveState(CtcLiveState state)
    {
        // These three must be set before `MapNotRunning` and `MapSourceLabel` are read below,
        // because both derive from them.
        MapSource = state.Source;
        MapUnavailable = state.IsUnavailable;
        MapUnavailableReason = state.Reason ?? string.Empty;

        // Identity-aware snapshot view: each block cell reads live state by its
        // graph Node Guid. Sensor contacts show the explicit sensor state, with
        // no position heuristic. Block-end locks draw marks at the affected
        // block end.
        if (state.IsUnavailable)
        {
            // With no live feed, every cell returns to its default dynamic state, so stale
            // occupancy is not left drawn.
            foreach (var cell in Scene.AllCells())
            {
                Scene.SetCell(cell, default(CellDynamicState));
            }
            SetMapStatus(MapNotRunning ? NotRunningMapStatus : "Live feed unavailable: the diagram shows no live occupancy. The track list below is the recorded inventory.");
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Each cell falls into one of three cases: a sensor contact, a cell with no graph node
        // (reset), or a block cell looked up by its node Guid.
        foreach (var cell in Scene.AllCells())
        {
            if (ContactCellState.IsContact(cell))
            {
                Scene.SetCell(cell, new CellDynamicState(
                    null,
                    null,
                    ContactCellState.Occupancy(cell, state.SensorStates)));
                continue;
            }

            if (cell.GraphNodeId is not Guid blockNodeId)
            {
                Scene.SetCell(cell, default(CellDynamicState));
                continue;
            }

            // Unknown -> null occupancy -> model default state.
            NorraTia.Domain.Enums.RenvaTor.BlockOccupancy? occupancy = null;
            // The occupying train name is kept only when the block state reports itself occupied.
            string? train = null;

            if (state.BlockStates.TryGetValue(blockNodeId, out var blockState))
            {
                occupancy = BoardOccupancyDisplay.Of(blockState);
                train = blockState.ShowsOccupied ? blockState.OccupyingTrainName : null;
            }

            // The first and second tuple items feed `BlockEnd`/`ExitEnd` and `StartLock`/`EndLock`
            // respectively.
            var exits = BoardBlockExits.For(state.BlockExits, blockNodeId, cell.CellId);
            var locks = BoardBlockEndLocks.Marks(
                state.BlockEndLocks,
                blockNodeId,
                BoardBlockEndLocks.IsMirrored(state.BlockExits, blockNodeId, cell.CellId));

            Scene.SetCell(cell, new CellDynamicState(
                null,
                null,
                occupancy,
                train,
                BlockEnd: exits.Item1,
                ExitEnd: exits.Item2,
                StartLock: locks.Item1,
                EndLock: locks.Item2));
        }

        // Raw observation count, not LiveSourceChip.Label: the count must not be part of the
        // chip's own identity, or its tooltip flashes on every block enter/leave.
        var blockCount = state.BlockStates.Values.Count(b => b.ShowsOccupied);
        // The count covers every occupied block in the state, not only blocks on this panel.
        // Example: three occupied blocks give "…: 3 block(s) reporting live occupancy."
        SetMapStatus(blockCount > 0
            ? $"{MapSourceLabel}: {blockCount} block(s) reporting live occupancy."
            : MapSourceLabel + ": no live occupancy yet (engine idle).");

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A presentation error always takes precedence: the live text is discarded while
    /// `_mapPresentationError` is non-blank.
    /// </summary>
    private void SetMapStatus(string liveStatus)
    {
        MapStatus = string.IsNullOrWhiteSpace(_mapPresentationError)
            ? liveStatus
            : $"Yard diagram unavailable: {_mapPresentationError}. No node-addressed live state is displayed.";
    }
    /// <summary>
    /// Repeated calls are no-ops.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first, so queued UI posts, poll ticks and pending reruns that run later return
        // early.
        _disposed = true;

        if (_display is not null)
        {
            _display.Changed -= OnDisplayChanged;
        }

        _liveSub?.Dispose();
        _liveSub = null;

        // Cancels and releases the poll loop's token source; the live subscription has already
        // been released above.
        StopSafetyPoll();
    }
}
