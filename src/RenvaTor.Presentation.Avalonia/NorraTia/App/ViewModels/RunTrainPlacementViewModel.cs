using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.ViewModels;

/// <summary>The dispatcher's diagram surface for putting a train where its controls are physically standing.</summary>
public sealed class RunTrainPlacementViewModel : ViewModelBase, IDisposable
{
    private readonly UserAccountViewModel owner;
    private readonly ILayoutEditorCatalog catalog;
    private readonly Guid layoutId;
    private readonly object scope;
    private readonly CancellationTokenSource stop = new();
    private bool disposed;
    private bool busy;
    private bool pickerOpen;
    private bool notifying;
    private string status = "Loading your layout diagram...";
    private IReadOnlyList<EditorPanelModel> panels = [];
    private EditorPanelModel? panel;
    private TrackEditorScene scene = new(1, 1, 24);
    private PhysicalStartupTrain? train;
    private PhysicalStartupBlock? block;
    private BlockEndChoices? ends;
    private BlockEndChoiceViewModel? chosen;
    private string? endsUnavailable;
    private long endsGeneration;

    /// <summary>The selected block's ends, offered as the facings a train can be placed with.</summary>
    public ObservableCollection<BlockEndChoiceViewModel> FacingChoices { get; } = new();

    public RunTrainPlacementViewModel(UserAccountViewModel owner, ILayoutEditorCatalog catalog, Guid layoutId)
    {
        this.owner = owner;
        this.catalog = catalog;
        this.layoutId = layoutId;
        scope = owner.TrainPlacementDiagramScope;
        PlaceCommand = new AsyncRelayCommand(PlaceAsync, () => CanPlace);
        CancelCommand = new RelayCommand(() => { pickerOpen = false; Notify(); }, () => !busy);
        ReloadCommand = new AsyncRelayCommand(LoadAsync, () => !busy && !disposed);
        owner.PropertyChanged += OwnerChanged;
        Ready = LoadAsync();
    }

    /// <summary>Completes after the saved layout has been read.</summary>
    public Task Ready { get; }
    public TrackEditorScene Scene => scene;
    public IReadOnlyList<EditorPanelModel> Panels => panels;
    public bool HasPanels => panels.Count > 0;
    public EditorPanelModel? SelectedPanel
    {
        get => panel;
        set
        {
            // Changing panels is ignored while busy, after disposal, for a panel not in the loaded
            // list, or for the panel already shown, so the scene is rebuilt only on a real change.
            if (busy || disposed || value is null || !panels.Contains(value) || ReferenceEquals(panel, value))
            {
                return;
            }

            panel = value;
            scene = TrackEditorScene.FromModel(value.ToScene());
            // Placement always shows the live view of the panel, and placed trains are painted
            // onto the fresh scene before it is published.
            scene.Mode = SwitchboardDisplayMode.Live;
            PaintPlacedTrains();
            pickerOpen = false;
            OnPropertyChanged(nameof(Scene));
            OnPropertyChanged(nameof(SelectedPanel));
            Notify();
        }
    }

    public IReadOnlyList<PhysicalStartupTrain> Trains => [.. owner.PhysicalTrains.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)];

    public PhysicalStartupTrain? SelectedTrain
    {
        get => train;
        set
        {
            // Re-entrant sets made while Notify raises SelectedTrain are ignored, which keeps a
            // binding echo from resetting the facing.
            if (!CanEdit || notifying || train?.TrainId == value?.TrainId)
            {
                return;
            }

            // The train is resolved from the owner's list by id, so an object from the combo box
            // that is no longer listed becomes null.
            train = owner.PhysicalTrains.FirstOrDefault(row => row.TrainId == value?.TrainId);
            Choose(StoredChoice());
            Notify();
        }
    }
    public bool IsPickerOpen => pickerOpen;
    public bool IsBusy => busy;
    /// <summary>
    /// Edits are also refused once the owner has moved to a different diagram scope than the one
    /// captured at construction, so a stale view model cannot write into a newer session.
    /// </summary>
    public bool CanEdit => !busy && !disposed && Equals(scope, owner.TrainPlacementDiagramScope);
    /// <summary>
    /// Train and block are re-checked against the owner's current lists because either may have
    /// been removed since the picker opened.
    /// </summary>
    public bool CanPlace => CanEdit && pickerOpen && chosen is { IsSelectable: true } && train is not null && block is not null && owner.CanUseTrainPlacementDiagram &&
        owner.PhysicalTrains.Any(row => row.TrainId == train.TrainId) && owner.PhysicalBlocks.Any(row => row.Id == block.Id);
    /// <summary>The picked facing, or null while none is valid — the block's two ends (steps two and three).</summary>
    public BlockEndChoiceViewModel? SelectedFacing => chosen;
    public string? FacingHint => ends?.Hint;
    public bool HasFacingHint => ends?.Hint is not null;
    /// <summary>The in-flight read of the selected block's ends; tests await it where the panel awaits it after picking.</summary>
    public Task? LastEndsRead { get; private set; }
    public string BlockTitle => block?.Name ?? "Choose a block";
    public string FacingText => chosen is { } picked ? BlockEndLabels.FacingSentence(picked.Option)
        : endsUnavailable ?? (pickerOpen && ends is null ? "Reading this block's ends..." : "Choose the direction the front of the locomotive faces on this diagram.");
    public string Status => status;
    public string PlacementNotice => !owner.HasPhysicalStartup
        ? "Complete Prepare layout before placing a train."
        : !owner.PhysicalTrains.IsEmpty
            ? owner.CanUseTrainPlacementDiagram
                ? "This records where the whole train is standing. It does not move the train or confirm detector occupancy."
                : owner.PhysicalStartupStatus + " Finish preparation or end control before changing placement."
            : "Add your locomotive below, then return to the diagram.";
    public IAsyncRelayCommand PlaceCommand { get; }
    public IAsyncRelayCommand ReloadCommand { get; }
    public IRelayCommand CancelCommand { get; }

    /// <summary>Opening a block card starts the placement picker with both ends to choose from — the block here is only a
    /// candidate; nothing is written until the dispatcher picks a train and facing and clicks Place.</summary>
    public void OpenBlock(Guid cellId, SwitchboardBand band) => OpenBlock(cellId, band, null);

    /// <summary>Starts the picker for one block; a dragged train names the locomotive to place, otherwise the block's own train is the one offered.</summary>
    public void OpenBlock(Guid cellId, SwitchboardBand band, Guid? trainId)
    {
        if (!CanEdit) return;
        var cell = scene.AllCells().FirstOrDefault(row => row.CellId == cellId);
        if (cell.CellId == Guid.Empty || cell.Band != band || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment)) return;
        // Closing first means no stale facing labels from the previous block stay visible while
        // this block's ends are still being read.
        pickerOpen = false; // Changing blocks must not mix one block's facing labels with another's drawing.
        block = owner.PhysicalBlocks.FirstOrDefault(row => row.Id == cell.GraphNodeId);
        // A one-place model may publish one selected track while physical preparation truthfully has no blocks. The
        // editor cell then is the dispatcher's chosen starting block for this diagram-only first train operation.
        if (block is null && !owner.HasPhysicalStartup && cell.GraphNodeId is { } targetBlockId && targetBlockId != Guid.Empty)
        {
            block = new(targetBlockId, string.IsNullOrWhiteSpace(cell.Name) ? "Selected block" : cell.Name);
        }
        if (block is null)
        {
            status = owner.HasPhysicalStartup
                ? "That block is not available for physical placement. Refresh preparation and check its layout binding."
                : "Complete Prepare layout to load the trains and starting blocks.";
            Notify();
            return;
        }
        scene.ClearSelection();
        scene.Selected.Add((cell.Row, cell.Col));
        // Order of preference: the dragged train, then a train already standing in this block,
        // then the account's current train; each lookup is only against PhysicalTrains, so an id
        // not in that list falls through to the next.
        train = (trainId is { } dragged ? owner.PhysicalTrains.FirstOrDefault(row => row.TrainId == dragged) : null)
            ?? owner.PhysicalTrains.FirstOrDefault(row => row.CurrentBlockId == block.Id)
            ?? owner.PhysicalTrains.FirstOrDefault(row => row.TrainId == owner.PhysicalTrain?.TrainId);
        // Clearing the ends here empties FacingChoices and the chosen facing, so PlaceCommand
        // cannot run until this block's own ends arrive.
        SetEnds(null, null);
        pickerOpen = true;
        status = "Choose the train and the direction its front faces, then place it.";
        OnPropertyChanged(nameof(Scene));
        Notify();
        var (blockId, panelId, readCellId) = (block.Id, panel?.PanelId ?? Guid.Empty, cell.CellId);
        // The ids are captured before the await so the read and its later check compare against
        // this open, not whatever block or panel is current when it resolves.
        LastEndsRead = ReadEndsAsync(blockId, panelId, readCellId, endsGeneration += 1);
    }

    /// <summary>
    /// The right-click menu's event: block identity + coordinates + the actions this block's state owns — the
    /// "Assign train..." picker entry (always) and "Turn train" (per locomotive standing here). The diagram just
    /// relays this to the shell's visible presenter.
    /// </summary>
    public event EventHandler<BlockActionMenu>? BlockMenuReady;

    /// <summary>The builder task, exposed like <see cref="LastEndsRead"/> so a test awaits the resolved menu
    /// without UI timing. The diagram's right-click handler kicks this off synchronously and only relays the
    /// result once awaited — block residency needs a round trip the right-click gesture cannot wait for.</summary>
    public Task? LastBlockMenuTask { get; private set; }

    /// <summary>The latest turn task — same contract as <see cref="LastEndsRead"/>.</summary>
    public Task? LastTurnTask { get; private set; }

    /// <summary>
    /// The block-level turn path: resolves the block's live ends and current residents first, then relays exactly one
    /// <see cref="BlockMenuReady"/>. A block no train is standing in still offers "Assign train..." with no turn entries.
    /// </summary>
    public void OpenBlockMenu(Guid cellId, SwitchboardBand band)
    {
        if (!CanEdit) return;
        var cell = scene.AllCells().FirstOrDefault(row => row.CellId == cellId);
        if (cell.CellId == Guid.Empty || cell.Band != band || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment)) return;
        LastBlockMenuTask = BuildBlockMenuAsync(cell);
    }

    private async Task BuildBlockMenuAsync(EditorCell cell)
    {
        var label = string.IsNullOrWhiteSpace(cell.Name) ? "Selected block" : cell.Name;
        var known = cell.GraphNodeId is { } physical
            ? owner.PhysicalBlocks.FirstOrDefault(row => row.Id == physical) : null;
        // A block is assignable either when preparation knows it, or, before preparation, when the
        // cell still names a non-empty graph node, matching the fallback in OpenBlock.
        var assignable = (!owner.HasPhysicalStartup && cell.GraphNodeId is { } selectedBlockId && selectedBlockId != Guid.Empty) || known is not null;
        var items = new List<BlockMenuItem>
        {
            !assignable
                ? new(BlockAction.AssignTrain, "Assign train...", null, "That block is not available for physical placement. Refresh preparation and check its layout binding.")
                : new(BlockAction.AssignTrain, "Assign train...", () => { OpenBlock(cell.CellId, cell.Band); return Task.CompletedTask; })
        };
        // Residents are sorted by name, case-insensitively, so menu rows keep a stable order
        // across refreshes.
        var standing = known is null ? [] : owner.PhysicalTrains.Where(row => row.CurrentBlockId == known.Id).OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        if (standing.Length == 0)
        {
            items.Add(new(BlockAction.TurnTrain, "Turn train", null, "No train is placed in " + label + "."));
        }
        else
        {
            BlockEndProjection? projection;
            try { projection = (await owner.ReadBlockEndsAsync(scope, known!.Id, stop.Token)).Projection; }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception) { projection = null; }
            // After disposal no menu is raised, because the owner subscription is already gone.
            if (disposed) return;
            var choices = BlockEndLabels.Choices(projection, panel?.PanelId ?? Guid.Empty, cell.CellId);
            foreach (var standingTrain in standing)
            {
                // Next to a real name a singular noun adds nothing; only the multi-train outpost needs it.
                var noun = standing.Length == 1 ? string.Empty : ": " + standingTrain.Name;
                var stored = projection is null ? null : BlockEndLabels.ForStoredFacing(choices, standingTrain.FacingForward);
                // Turning means choosing the selectable end whose edge differs from the stored
                // facing; with no stored facing or no such end, the turn entry is disabled with a
                // reason.
                var other = stored is null ? null : choices.Options.FirstOrDefault(option => option.IsSelectable && option.EdgeId != stored.EdgeId);
                var reason = !owner.CanUseTrainPlacementDiagram ? owner.PhysicalStartupStatus + " Finish preparation or end control before changing placement."
                    : projection is null ? "Facing directions are not available for this block, so a train cannot be placed from this diagram."
                    : other is null ? "This block's other end cannot be chosen on this drawing, so the train cannot be turned here."
                    : null;
                // Copied into a local per iteration so each menu action keeps its own train.
                var target = standingTrain;
                items.Add(reason is null
                    ? new(BlockAction.TurnTrain, "Turn train" + noun, () => TurnAsync(target, known!, other!), null, standingTrain.TrainId)
                    : new(BlockAction.TurnTrain, "Turn train" + noun, null, reason, standingTrain.TrainId));
            }
            // One row per locomotive standing here, explaining why that train is not moving.
            var diagnosis = owner.TrainMovementDiagnosis;
            if (diagnosis is not null)
            {
                foreach (var standingTrain in standing)
                {
                    var noun = standing.Length == 1 ? string.Empty : ": " + standingTrain.Name;
                    var target = standingTrain;
                    items.Add(new(BlockAction.WhyNotMoving, "Why isn't it moving?" + noun, () => diagnosis.OpenAsync(target.TrainId, target.Name), null, standingTrain.TrainId));
                }
            }
        }
        if (!disposed)
        {
            BlockMenuReady?.Invoke(this, new(cell.GraphNodeId ?? Guid.Empty, cell.CellId, label, items));
        }
    }

    /// <summary>Turns an already-placed train around in its current block — the same single-facing write a fresh
    /// placement performs.</summary>
    private Task TurnAsync(PhysicalStartupTrain target, PhysicalStartupBlock @where, BlockEndOption end)
        => LastTurnTask = TurnCoreAsync(target, @where, end);

    private async Task TurnCoreAsync(PhysicalStartupTrain target, PhysicalStartupBlock @where, BlockEndOption end)
    {
        // A turn is refused unless the owner currently allows placement, even though the menu was
        // built earlier.
        if (!CanEdit || !owner.CanUseTrainPlacementDiagram) return;
        busy = true;
        status = "Saving train placement...";
        Notify();
        try
        {
            var result = await owner.PlaceFromDiagramAsync(scope, target.TrainId, @where.Id, end.FacingTowardBlockEnd, end.EdgeId);
            // The scope is checked again after the await; if the owner switched scope meanwhile,
            // the result belongs to an older session and is not reported here.
            if (disposed || !Equals(scope, owner.TrainPlacementDiagramScope)) return;
            var sentence = BlockEndLabels.FacingSentence(end);
            // The sentence's first letter is lowered so it reads as a clause, for example "Faces
            // east." becomes "..., faces east.".
            status = result.Success
                ? $"{target.Name} turned in {@where.Name}, {char.ToLowerInvariant(sentence[0])}{sentence[1..]}. No movement requested."
                : string.IsNullOrWhiteSpace(owner.PhysicalStartupMessage)
                    ? "Placement was not saved. Refresh preparation and try again."
                    : owner.PhysicalStartupMessage;
        }
        finally
        {
            // Busy is released in finally so a failed save never leaves the commands disabled;
            // after disposal nothing is notified.
            if (!disposed)
            {
                busy = false;
                Notify();
            }
        }
    }

    /// <summary>The block's resident (id, announced name) for the drag gesture: a drag starts only over a block a
    /// train is actually standing in — an empty block or the ribbon is no drag source at all.</summary>
    public (Guid TrainId, string Name)? TrainInBlock(Guid cellId)
    {
        var cell = scene.AllCells().FirstOrDefault(row => row.CellId == cellId);
        var standing = cell.CellId == Guid.Empty || cell.GraphNodeId is not { } id ? null : owner.PhysicalTrains.FirstOrDefault(row => row.CurrentBlockId == id);
        return standing is null ? null : (standing.TrainId, standing.Name);
    }

    /// <summary>Drops a dragged train onto its target block: the same picker open a click runs, then exactly one ends
    /// read — kept serialized by the generation counter like every other path into it. Returns once the read has
    /// resolved, so the gesture (and the tests standing in for it) observe one connected request, not a chain.</summary>
    public Task HandleTrainDrop(Guid cellId, SwitchboardBand band, Guid trainId)
    {
        OpenBlock(cellId, band, trainId);
        return LastEndsRead ?? Task.CompletedTask;
    }

    private void PaintPlacedTrains()
    {
        // Only the first train per block is painted; other trains in the same block still appear
        // in the block menu.
        var assignments = owner.PhysicalTrains.Where(row => row.CurrentBlockId is not null).GroupBy(row => row.CurrentBlockId!.Value).ToDictionary(group => group.Key, group => group.First().Name);
        foreach (var cell in scene.AllCells())
        {
            if (cell.GraphNodeId is not { } blockId || !DetectionBandRoles.IsBlockOccupancyMarker(cell.Band, cell.Code, cell.IsBlockSegment)) continue;
            // Cells with no train are reset to an empty state so a train that moved away no longer
            // shows here.
            scene.SetCell(cell, assignments.TryGetValue(blockId, out var name)
                ? new(Occupancy: BlockOccupancy.Occupied, OccupantLabel: name) : new());
        }
    }

    private async Task ReadEndsAsync(Guid blockId, Guid panelId, Guid cellId, long generation)
    {
        BlockEndProjection? projection;
        try { projection = (await owner.ReadBlockEndsAsync(scope, blockId, stop.Token)).Projection; }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        catch (Exception) { projection = null; }
        // Each open bumps endsGeneration, so a read that finishes after a newer block was opened,
        // after the picker closed, or after disposal is dropped rather than overwriting the newer
        // block's ends. Example: open A (generation 1), then open B (generation 2); A's late
        // result sees 1 != 2 and returns.
        if (disposed || generation != endsGeneration || !pickerOpen || block?.Id != blockId) return;
        var choices = BlockEndLabels.Choices(projection, panelId, cellId);
        SetEnds(choices, projection is null
            ? owner.HasPhysicalStartup ? "Facing directions are not available for this block, so a train cannot be placed from this diagram." : "Complete Prepare layout to see which way this block's ends lead."
            : choices.Unavailable);
        Notify();
    }

    private void SetEnds(BlockEndChoices? choices, string? unavailable)
    {
        ends = choices;
        endsUnavailable = unavailable;
        chosen = null;
        FacingChoices.Clear();
        foreach (var option in choices?.Options ?? [])
        {
            FacingChoices.Add(new(option, choice =>
            {
                if (CanEdit && choice.IsSelectable) { Choose(choice); Notify(); }
            }));
        }
        Choose(StoredChoice());
    }

    /// <summary>
    /// A stored facing is offered only when the selected train already stands in the selected
    /// block; otherwise no facing is preselected.
    /// </summary>
    private BlockEndChoiceViewModel? StoredChoice() => ends is null || train is null || block is null || train.CurrentBlockId != block.Id ? null
        : BlockEndLabels.ForStoredFacing(ends, train.FacingForward) is { } stored
            ? FacingChoices.FirstOrDefault(choice => choice.EdgeId == stored.EdgeId) : null;

    /// <summary>Highlights exactly one choice; the buttons read their own flag rather than reference equality with the panel model.</summary>
    private void Choose(BlockEndChoiceViewModel? choice)
    {
        chosen = choice;
        foreach (var candidate in FacingChoices)
        {
            candidate.IsSelected = ReferenceEquals(candidate, choice);
        }
    }

    private async Task LoadAsync()
    {
        busy = true;
        status = "Loading your layout diagram...";
        Notify();
        try
        {
            EditorDocumentModel? document;
            try
            {
                document = await catalog.GetDocumentAsync(layoutId, stop.Token);
                // A load that finishes after disposal or a scope change is discarded without
                // touching status.
                if (disposed || !Equals(scope, owner.TrainPlacementDiagramScope)) return;
                busy = false;
                if (document is null || document.LayoutId != layoutId)
                {
                    status = "The layout diagram could not be loaded. Try Reload diagram, or use the placement list below.";
                    return;
                }
                // Panels are shown in operation order, never document order.
                panels = document.Panels.OrderBy(row => row.Index).ToArray();
                OnPropertyChanged(nameof(Panels));
                var previousId = panel?.PanelId;
                panel = null;
                // Reload keeps the panel the dispatcher was viewing when it still exists,
                // otherwise the first panel. The field is cleared first so the setter's same-panel
                // check does not skip rebuilding the scene.
                SelectedPanel = panels.FirstOrDefault(row => previousId.HasValue && row.PanelId == previousId)
                    ?? panels.FirstOrDefault();
                status = panels.Count > 0 ? "Right-click a block and choose Assign train to place your train. Scroll to zoom; Alt-drag to pan."
                    : "No diagram panels are available. Use the placement list below.";
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                if (!disposed) status = "The layout diagram could not be loaded. Try Reload diagram, or use the placement list below.";
                return;
            }
        }
        finally
        {
            if (!disposed)
            {
                busy = false;
                Notify();
            }
        }
    }

    private async Task PlaceAsync()
    {
        // CanPlace is re-checked because the command may be executed after its can-execute state
        // went stale.
        if (!CanPlace) return;
        // Selections are captured before the await so later edits to train, block or facing cannot
        // change what this save reports.
        var selectedTrain = train!;
        var selectedBlock = block!;
        var selectedFacing = chosen!;
        busy = true;
        status = "Saving train placement...";
        Notify();
        try
        {
            var result = await owner.PlaceFromDiagramAsync(scope, selectedTrain.TrainId, selectedBlock.Id, selectedFacing.FacingTowardBlockEnd, selectedFacing.EdgeId);
            // Same post-await scope check as the turn path: a result from an older scope must not
            // change this screen's status or close its picker.
            if (disposed || !Equals(scope, owner.TrainPlacementDiagramScope)) return;
            if (result.Success)
            {
                pickerOpen = false;
                var sentence = BlockEndLabels.FacingSentence(selectedFacing.Option);
                status = $"{selectedTrain.Name} placed in {selectedBlock.Name}, {char.ToLowerInvariant(sentence[0])}{sentence[1..]}. No movement requested.";
            }
            else
            {
                status = string.IsNullOrWhiteSpace(owner.PhysicalStartupMessage)
                    ? "Placement was not saved. Refresh preparation and try again."
                    : owner.PhysicalStartupMessage;
            }
        }
        finally
        {
            if (!disposed)
            {
                busy = false;
                Notify();
            }
        }
    }

    private void OwnerChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(UserAccountViewModel.PhysicalTrains) or nameof(UserAccountViewModel.CanPlacePhysicalTrain)
            or nameof(UserAccountViewModel.HasPhysicalStartup) or nameof(UserAccountViewModel.PhysicalStartupStatus))
        {
            train = owner.PhysicalTrains.FirstOrDefault(row => row.TrainId == train?.TrainId);
            // An explicit facing choice survives owner refreshes; only when none is picked is the
            // stored facing re-applied.
            if (chosen is null) Choose(StoredChoice());
            PaintPlacedTrains();
            Notify();
        }
    }

    private void Notify()
    {
        // Guards against re-entry: raising these properties can push values back through setters,
        // which would call Notify again.
        if (notifying) return;
        notifying = true;
        try
        {
            foreach (var name in new[] { nameof(Panels), nameof(HasPanels), nameof(Trains), nameof(SelectedTrain), nameof(IsPickerOpen), nameof(IsBusy),
                nameof(CanEdit), nameof(CanPlace), nameof(SelectedFacing), nameof(FacingHint), nameof(HasFacingHint), nameof(BlockTitle), nameof(FacingText), nameof(Status), nameof(PlacementNotice) })
            {
                OnPropertyChanged(name);
            }
            foreach (var choice in FacingChoices)
            {
                // Facing buttons follow CanEdit so they lock during a save or after the scope
                // changes.
                choice.CanChoose = CanEdit;
            }
            PlaceCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            ReloadCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            notifying = false;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        owner.PropertyChanged -= OwnerChanged;
        // Cancelling before disposing the token source makes pending reads end through their
        // stop-token handlers instead of updating a disposed view model.
        stop.Cancel();
        stop.Dispose();
    }
}
