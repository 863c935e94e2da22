using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Controls.Diagram;
using NorraTia.App.Services;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    public string DiagramSelectionDetail
    {
        get
        {
            if (diagramCell is null || DiagramScene is not { } scene)
            {
                return "";
            }
            var occupancy = scene.Occupancy(diagramCell);
            var context = scene.Context(diagramCell);
            var state = occupancy.Occupied ? "Occupied" : occupancy.OccupancyKnown ? "Clear" : "Occupancy unknown";
            // Ids without a matching train row are skipped rather than shown as blanks.
            var trains = occupancy.TrainIds.Select(id => Trains.FirstOrDefault(train => train.TrainId == id)?.Name).Where(name => name is not null).ToArray();
            // With no named trains the sentence is just the state, for example "Clear.".
            var detail = $"{state}{(trains.Length == 0 ? "" : ": " + string.Join(", ", trains))}.";
            if (diagramCell.Band == (byte)SwitchboardBand.Signal)
            {
                detail += $" Signal: {context.SignalAspect?.ToString() ?? "unknown"}.";
            }
            if (diagramCell.Band == (byte)SwitchboardBand.Turnout)
            {
                detail += $" Points: {context.TurnoutState?.ToString() ?? "unknown"}.";
            }
            // Only a cell with no turnout, signal, edge or block binding gets this note.
            if (diagramCell.TurnoutIds.IsEmpty && diagramCell.SignalNodeId is null
                && diagramCell.GraphEdgeId is null && diagramCell.BlockIds.IsEmpty)
            {
                detail += " No runtime control or occupancy binding is available for this authored object.";
            }
            if (diagramCell.Band is not
                ((byte)SwitchboardBand.TrackGeometry
                    or (byte)SwitchboardBand.Turnout
                    or (byte)SwitchboardBand.Signal
                    or (byte)SwitchboardBand.Control
                    or (byte)SwitchboardBand.Display))
            {
                detail += " This element uses a generic symbol; detailed glyph coverage is pending.";
            }
            return detail;
        }
    }

    public AsyncRelayCommand LoadDiagramCommand { get; private set; } = null!;

    private void InitializeDiagram()
    {
        LoadDiagramCommand = new AsyncRelayCommand(LoadDiagramAsync, () => CanLoadDiagram);
    }

    public async Task LoadDiagramAsync()
    {
        if (!CanLoadDiagram)
        {
            return;
        }
        // The presenter drives the "Show virtual signals" toggle from the same
        // preferences the console uses, so make sure they are loaded
        // before the first stage binding reads it. No-op once loaded.
        EnsureDisplayLoaded();
        var request = new SimulationDiagramRequest(session!.SessionId);
        SimulationSessionResult? response = null;
        await BeginCommand(async () =>
        {
            var read = await client.GetSimulationDiagramAsync(request, CancellationToken.None);
            // A successful read that does not match the request is downgraded to a failure, so the
            // else branch below shows the verification message instead of binding it.
            if (read.Success && !SimulationDiagramValidation.MatchesRead(read, request))
            {
                read = new SimulationSessionResult(false, read.Account, null, "simulation_payload_invalid");
            }
            response = read;
            return read;
        }, request.SessionId, false);
        // The await above can outlive the session, scope or view model; a response for a session
        // that is no longer current is dropped rather than bound.
        if (disposed || !ScopeCurrent || session?.SessionId != request.SessionId)
        {
            return;
        }
        if (response?.Success == true && response.Diagram is { } loaded && observed)
        {
            diagram = loaded;
            // Rebinding DiagramPanels clears the selection, reselecting the panel,
            // which rebinds the scene and clears cell selection. Those two
            // (unavoidable) clears must not strip the operator's authored desk —
            // the scene rebinds onto the same panel/layout — so notifying is
            // suppressed and the panels/scene are updated silently; the full
            // NotifyDiagram fires once at the end.
            var selected = diagramPanel?.PanelId;
            // Set before the rebind so the NotifyDiagram reached through panel and scene changes
            // returns early; the finally clears it even if the rebind throws.
            notifyingDiagram = true;
            try
            {
                Replace(DiagramPanels, loaded.Panels.OrderBy(panel => panel.Index).ToArray());
                // Keeps the previous panel when its id is still present, otherwise falls back to
                // the lowest-index panel, or null when the diagram has no panels.
                diagramPanel = DiagramPanels.FirstOrDefault(panel => panel.PanelId == selected) ?? DiagramPanels.FirstOrDefault();
                diagramCell = null;
                DiagramScene = diagramPanel is null ? null : new SimulationDiagramScene(diagramPanel);
            }
            finally
            {
                notifyingDiagram = false;
            }
            diagramMessage = loaded.Panels.IsEmpty
                ? "This layout has no authored operating diagram. Existing train and Dispatch controls remain available."
                : "Authored diagram loaded. Ordinary status refreshes update live state without loading the drawing again.";
        }
        else
        {
            diagramMessage = response?.ErrorMessage == "simulation_payload_invalid"
                ? "The diagram response could not be verified. Reload the authored diagram."
                : "The authored diagram is unavailable. Refresh the session and try loading it again.";
        }
        NotifyDiagram();
    }

    public void SelectDiagramCell(SimulationDiagramCell cell)
    {
        if (!ScopeCurrent || DiagramScene is not { } scene || !scene.Panel.Cells.Contains(cell))
        {
            return;
        }
        diagramCell = cell;
        scene.SelectedCellId = cell.CellId;
        // Picks the first turnout id that resolves to a known row, skipping ids with no
        // observation.
        var turnout = cell.TurnoutIds.Select(id => Turnouts.FirstOrDefault(row => row.TurnoutId == id)).FirstOrDefault(row => row is not null);
        if (turnout is not null)
        {
            SelectedTurnout = turnout;
        }
        if (cell.SignalNodeId is { } signal && Signals.FirstOrDefault(row => row.SignalNodeId == signal) is { } signalRow)
        {
            SelectedSignal = signalRow;
        }
        if (cell.GraphEdgeId is { } edge && PlacementEdges.FirstOrDefault(row => row.EdgeId == edge) is { } edgeRow)
        {
            SelectedEdge = edgeRow;
        }
        var occupied = scene.Occupancy(cell);
        // The train is selected only when exactly one train occupies the cell; empty or shared
        // cells leave the current train selection unchanged.
        if (occupied.TrainIds is [var occupyingTrain] && Trains.FirstOrDefault(row => row.TrainId == occupyingTrain) is { } trainRow)
        {
            SelectedTrain = trainRow;
        }
        NotifyDiagram();
    }

    private void NotifyDiagram()
    {
        // The same flag also guards this method against itself, since the property notifications
        // below can re-enter it through bound handlers.
        if (notifyingDiagram)
        {
            // Rebinding in progress: the state is already consistent and the
            // ObservableCollection Replace() notifications are driving the UI.
            // Re-entrancy here hits "out of sequence".
            return;
        }
        notifyingDiagram = true;
        try
        {
        // Drops all diagram state when the scope is stale or the loaded diagram belongs to a
        // different session than the current one.
        if (!ScopeCurrent || (diagram is not null && (session is null || diagram.SessionId != session.SessionId)))
        {
            diagram = null;
            diagramPanel = null;
            diagramCell = null;
            DiagramScene = null;
            DiagramPanels.Clear();
            diagramMessage = "Load the authored operating diagram for this session.";
        }
        DiagramScene?.Update(session, ScopeCurrent && observed);
        // The toggle derives from the authoritative flag, so it holds its checked
        // state across ordinary status refreshes instead of resetting.
        ApplyBlockEndLocks();
        Replace(DiagramTurnouts, diagramCell is null
            ? []
            : diagramCell.TurnoutIds
                .Select(id => Turnouts.FirstOrDefault(row => row.TurnoutId == id))
                .OfType<SimulationTurnoutObservation>()
                .ToArray());
        foreach (var property in new[] { nameof(DiagramScene), nameof(DiagramPanel), nameof(CanLoadDiagram), nameof(HasDiagram), nameof(DiagramStatus), nameof(DiagramMessage), nameof(DiagramTurnout), nameof(HasDiagramSelection), nameof(DiagramSelectionTitle), nameof(DiagramSelectionDetail), nameof(HasDiagramTurnouts) })
        {
            OnPropertyChanged(property);
        }
        LoadDiagramCommand.NotifyCanExecuteChanged();
        // Raised last, after every property notification, so subscribers see the fully updated
        // state.
        DiagramRefreshed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            notifyingDiagram = false;
        }
    }

    public TrainPlacementPickerViewModel? TrainPlacement { get; private set; }

    public TrainMovementDiagnosisViewModel? TrainMovementDiagnosis => TrainPlacement?.Diagnosis;

    /// <summary>The stage should offer "Why isn't this train moving?" exactly when
    /// a diagnosis can be asked of this session — never offered to show nothing.</summary>
    public bool ShowWhyNotMoving => TrainMovementDiagnosis is not null;

    public AsyncRelayCommand WhySelectedTrainCommand { get; private set; } = null!;

    /// <summary>Completion of the most recent block menu build — an ordinary
    /// observation for tests; the UI never awaits this.</summary>
    public Task LastBlockMenuTask { get; private set; } = Task.CompletedTask;

    /// <summary>Raised by <see cref="OpenDiagramBlockMenu"/> with the loaded
    /// authored block menu for the host to show. The stage (or a presentation
    /// test) subscribes; the menu is a snapshot of the session at load time.</summary>
    public event EventHandler<BlockActionMenu>? BlockMenuReady;

    private void InitializeBlockActions(ITrainPlacementControl? trainPlacement)
    {
        // Can execute only when both a diagnosis and a selected train exist; the body rechecks
        // because either may change before it runs.
        WhySelectedTrainCommand = new AsyncRelayCommand(
            () => SelectedTrain is { } train && TrainMovementDiagnosis is { } diagnosis
                ? diagnosis.OpenAsync(train.TrainId, train.Name)
                : Task.CompletedTask,
            () => TrainMovementDiagnosis is not null && SelectedTrain is not null);
        if (trainPlacement is null)
        {
            return;
        }
        TrainPlacement = new TrainPlacementPickerViewModel(trainPlacement);
        // Handlers check disposed because the picker may report after this view model has been
        // disposed.
        TrainPlacement.Reported += (_, text) =>
        {
            if (!disposed)
            {
                message = text;
                NotifyState();
            }
        };
        TrainPlacement.Accepted += (_, _) =>
        {
            // Accepted through the bounded client only: Runtime reconciliation
            // renders the answer, never the picker.
            if (!disposed)
            {
                // Fire-and-forget: the accepted placement is shown by the refreshed session state,
                // not by the picker.
                _ = RefreshAsync();
            }
        };
    }

    /// <summary>Open the real authored block action menu for a block cell on a
    /// loaded diagram (`NativeBlockActions`): Block properties first, then the
    /// protective-end items only when the observation says a command would be
    /// accepted.</summary>
    public void OpenDiagramBlockMenu(SimulationDiagramCell cell)
    {
        // Cells that are not bound block markers open no menu; an unbound block also posts a
        // message from ResolveBlock.
        if (ResolveBlock(cell) is not var (blockNodeId, label, panelId))
        {
            return;
        }
        var properties = new BlockMenuItem(
            BlockAction.BlockProperties,
            "Block properties",
            () =>
            {
                SelectDiagramCell(cell);
                return Task.CompletedTask; // the selection panel is the details
            });
        LastBlockMenuTask = OpenBlockMenuAsync(blockNodeId, label, panelId, cell, properties);
    }

    private Task OpenBlockMenuAsync(Guid blockNodeId, string label, Guid panelId, SimulationDiagramCell cell, BlockMenuItem properties)
    {
        // A menu is offered only for the session it was observed in.
        if (disposed || !ScopeCurrent || session is null)
        {
            return Task.CompletedTask;
        }
        var scene = DiagramScene;
        // Block-end lock items are only appended while a scene is bound; without one the menu
        // carries only the properties item.
        IReadOnlyList<BlockMenuItem> items = scene is null
            ? [properties]
            : [properties, .. BlockEndLockItems(cell, blockNodeId, label)];
        BlockMenuReady?.Invoke(this, new BlockActionMenu(blockNodeId, cell.CellId, label, items));
        return Task.CompletedTask;
    }

    /// <summary>Drop a train card's id onto the authored cell: picker opens with
    /// that train preselected (clicking the card itself works identically).</summary>
    public Task HandleDiagramTrainDrop(SimulationDiagramCell cell, Guid trainId)
        => TrainPlacement is not null && ResolveBlock(cell) is var (nodeId, label, panel)
            ? TrainPlacement.OpenAsync(nodeId, label, panel, cell.CellId, trainId)
            : Task.CompletedTask;

    /// <summary>Id and name of the train occupying a block cell: the real drag
    /// payload, or the plain-click menu entry — the same picker either way.</summary>
    public (Guid TrainId, string Name)? DiagramTrainInBlock(SimulationDiagramCell cell)
    {
        if (DiagramScene is not { } scene || !scene.Panel.Cells.Contains(cell))
        {
            return null;
        }
        var occupancy = scene.Occupancy(cell);
        // Same single-occupant rule as selection: two trains in one block give no drag payload.
        return occupancy.TrainIds is [var trainId] && Trains.FirstOrDefault(row => row.TrainId == trainId) is { } train
            ? (train.TrainId, train.Name)
            : null;
    }

    /// <summary>Resolve a block cell to its graph node, user label, and owning
    /// panel — present only while the scene is the panel's own; destroyed or
    /// label-only-before-save blocks resolve to nothing here.</summary>
    private (Guid BlockNodeId, string Label, Guid PanelId)? ResolveBlock(SimulationDiagramCell cell)
    {
        if (!ScopeCurrent || DiagramScene is not { } scene || !scene.Panel.Cells.Contains(cell)
            || !DetectionBandRoles.IsBlockOccupancyMarker((SwitchboardBand)cell.Band, cell.ElementTypeCode, cell.IsBlockSegment))
        {
            return null;
        }
        // An empty Guid is treated the same as no binding, so a block with a placeholder id never
        // reaches a command or the picker.
        if (cell.GraphNodeId is not { } blockNodeId || blockNodeId == Guid.Empty)
        {
            message = "That block isn't bound to the operational graph yet (Save the layout to derive it).";
            NotifyState();
            return null;
        }
        // A blank or whitespace name is shown as "Block".
        return (blockNodeId, string.IsNullOrWhiteSpace(cell.Name) ? "Block" : cell.Name, scene.Panel.PanelId);
    }

    public BlockEndLockBoardViewModel? BlockEndLockBoard { get; private set; }

    /// <summary>Empty-signal decluttering: the operator's console
    /// preference, which the stage paints at first load and after every
    /// reconciliation — there is no path that drops a rebound scene uncleared.</summary>
    public bool HideVirtualSignals => display?.HideVirtualSignals ?? false;

    private void InitializeBlockEndLocks(ViewerDisplayPreferences? preferences)
    {
        display = preferences;
        BlockEndLockBoard = new BlockEndLockBoardViewModel(SendBlockEndLockAsync);
        BlockEndLockBoard.Reported += (_, sentence) =>
        {
            if (!disposed)
            {
                message = sentence;
                NotifyState();
            }
        };
        if (display is not null)
        {
            display.Changed += OnDisplayChanged;
        }
    }

    private void EnsureDisplayLoaded()
    {
        if (display is { Loaded: false })
        {
            // Fire-and-forget; the Changed subscription triggers NotifyDiagram once preferences
            // arrive, so the toggle updates later.
            _ = display.RefreshAsync(CancellationToken.None);
        }
    }

    private void OnDisplayChanged(object? sender, EventArgs args)
    {
        if (disposed)
        {
            return;
        }
        NotifyDiagram();
    }

    /// <summary>
    /// Unsubscribing stops the preferences object from keeping this view model alive and calling
    /// into it after disposal.
    /// </summary>
    private void DetachBlockEndLocks()
    {
        if (display is not null)
        {
            display.Changed -= OnDisplayChanged;
        }
    }

    /// <summary>Derive one lock box per configured block end and hand it to the
    /// canvas: boxes appear exactly on the block's configured physical end,
    /// proven on a rotated presentation; the empty-signal toggle decides
    /// whether boxes on empty boundaries stay. Called on every
    /// authoritative reconciliation.</summary>
    private void ApplyBlockEndLocks()
    {
        if (BlockEndLockBoard is null)
        {
            return;
        }
        if (DiagramScene is { } scene)
        {
            scene.HideVirtualSignals = HideVirtualSignals;
        }
        // A default (uninitialized) immutable array is treated as no locks, so enumerating it
        // never throws; outside the current observed scope the board is emptied.
        IReadOnlyList<BlockEndLockObservation> rows = ScopeCurrent && observed && session?.Dispatch is { BlockEndLocks: { IsDefault: false } locks }
            ? locks
            : [];
        // Passing a null sender while inactive or unobserved keeps the boxes visible but makes any
        // lock request answer with the unavailable wording.
        BlockEndLockBoard.SetSender(Active && observed ? new BlockEndLockBoardViewModel.Sender(SendBlockEndLockAsync) : null, BlockEndLockProtocol.Words("block_end_lock_unavailable"));
        BlockEndLockBoard.Update(rows, SlotOf);
        OnPropertyChanged(nameof(HideVirtualSignals));
    }

    private BlockEndLockSlot? SlotOf(BlockEndLockObservation row)
    {
        // The block's drawn boundary cells, from either the current authored
        // panel or any of the loaded desk. A configured end with no drawn
        // boundary yet gets no box — a lock must sit exactly on a drawn end —
        // though an off-diagram block-lock command can still be issued.
        var sceneCell = DiagramScene?.Panel.Cells.FirstOrDefault(candidate => IsBlockCell(candidate, row.BlockId));
        // The current panel is searched first because only a cell on it can be tested for
        // mirroring; a match from another panel is always read as not mirrored.
        var cell = sceneCell
            ?? diagram?.Panels.SelectMany(panel => panel.Cells).FirstOrDefault(candidate => IsBlockCell(candidate, row.BlockId));
        if (cell is null)
        {
            return null;
        }
        // Mirrored desks draw end labels and directions in a mirrored staging
        // space; everything else reads the physical end mark straight.
        bool mirrored = sceneCell is not null && DiagramScene!.IsMirrored(sceneCell);
        var name = string.IsNullOrWhiteSpace(cell.Name) ? row.BlockName : cell.Name;
        return new BlockEndLockSlot(row.BlockId, row.End, row.Kind,
            string.IsNullOrWhiteSpace(name) ? "Block" : name,
            BoardBlockEndLocks.EndWords(SimulationDiagramScene.IsVertical(cell), mirrored, row.End));
    }

    /// <summary>
    /// Only a cell bound to exactly this one block counts; cells spanning several blocks never host
    /// a lock box.
    /// </summary>
    private static bool IsBlockCell(SimulationDiagramCell cell, Guid blockId)
        => cell.BlockIds is [var cellBlock] && cellBlock == blockId
            && DetectionBandRoles.IsBlockOccupancyMarker((SwitchboardBand)cell.Band, cell.ElementTypeCode, cell.IsBlockSegment);

    private IReadOnlyList<BlockMenuItem> BlockEndLockItems(SimulationDiagramCell cell, Guid blockId, string label)
        => BlockEndLockBoard!.MenuItems(blockId, label, SimulationDiagramScene.IsVertical(cell), DiagramScene?.IsMirrored(cell) ?? false);

    private async Task<string?> SendBlockEndLockAsync(BlockEndLockSlot slot, bool release, string? reason)
    {
        // A runtime-held protective end is unreachable from ordinary route
        // release (lazy cleanup) — this is the operator-driven path out.
        if (!Active || !observed || session?.Dispatch is not { } dispatch)
        {
            return "block_end_lock_unavailable";
        }
        // The dispatch revision is sent with the command, tying it to the state the operator saw.
        var intent = new SimulationDispatchCommand(session.SessionId, dispatch.Revision,
            release ? "block-end-unlock" : "block-end-lock", slot.BlockId.ToString("D"),
            Position: slot.Position) { Reason = release ? null : reason };
        // Stays as the unknown-outcome code if the command body never runs or fails before an
        // acknowledgement is read.
        var refused = "block_end_lock_outcome_unknown";
        await BeginCommand(async () =>
        {
            var ack = await client.SendSimulationDispatchAsync(intent, CancellationToken.None);
            // An accepted command refuses nothing; a refusal keeps its reason code.
            refused = ack.Success ? null : string.IsNullOrWhiteSpace(ack.ErrorMessage) ? "block_end_lock_outcome_unknown" : ack.ErrorMessage;
            return ack;
        }, intent.SessionId, false);
        return refused;
    }

    // The health-rule bell. Always present — the operator reads
    // the conditions affecting today's run regardless of session state, and
    // every entry navigates current navigation rather than storing identity.
    public RuleNotificationPanelViewModel RuleMessages { get; } = new();
}
