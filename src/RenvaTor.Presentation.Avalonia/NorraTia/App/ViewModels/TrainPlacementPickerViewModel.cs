using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.RenvaTor.Abstractions.Presentation;
using TrainFacingOrientation = RenvaTor.Runtime.Core.TrainFacingOrientation;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Drives the picker overlay for placing and repairing active train identities. It edits no CTC state
/// itself: every action is one call to the engine-owned <see cref="ITrainPlacementControl"/>, whose
/// verdict, or failure to be asked at all, is reported to the operator.
/// </summary>
public sealed partial class TrainPlacementPickerViewModel : ObservableObject
{
    public const string SuspendedText = "Physical feed unavailable: train placement is disabled until the feed is live.";

    private readonly ITrainPlacementControl placement;
    private readonly ILogger? logger;
    private long generation;
    private long openRequest;
    private BlockEndChoices? choices;
    private MenuBoard? menuBoard;
    private TrainStartingPositionReport? startingReport;
    // True when the picker was opened by dropping a train onto a block. The drop itself selects that
    // train, so neither its stored facing nor a starting-position facing is preselected for it.
    private bool openedByDrag;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    [NotifyPropertyChangedFor(nameof(PlaceConfirmText))]
    private TrainPlacementTrain? _selectedTrain;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedFacingDisplay))]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    private BlockEndChoiceViewModel? _selectedFacingChoice;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand), nameof(CancelCommand))]
    private bool _isOpen;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand), nameof(CancelCommand), nameof(ConfirmRemoveCommand), nameof(CancelRemoveCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    private bool _isSuspended;

    [ObservableProperty]
    private bool _isDraggingTrain;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AssignCommand))]
    private Guid _blockNodeId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConfirmingRemove))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmRemoveCommand), nameof(CancelRemoveCommand))]
    private PendingRemoval? _removal;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedFacingDisplay))]
    private string? _facingUnavailable;

    [ObservableProperty]
    private string? _facingHint;

    [ObservableProperty]
    private string? _startingPositionHint;

    [ObservableProperty]
    private bool _releasePreviousBlocks = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(PlaceConfirmText))]
    private string _blockLabel = string.Empty;

    [ObservableProperty]
    private string _error = string.Empty;

    public TrainPlacementPickerViewModel(ITrainPlacementControl placement, ILogger? logger = null)
    {
        this.placement = placement ?? throw new ArgumentNullException(nameof(placement));
        this.logger = logger;
        if (placement is ITrainMovementControl movement && movement.IsAvailable)
        {
            Diagnosis = new TrainMovementDiagnosisViewModel(movement, logger);
        }
    }

    public ObservableCollection<TrainPlacementTrain> AvailableTrains { get; } = new();

    public ObservableCollection<BlockEndChoiceViewModel> FacingChoices { get; } = new();

    /// <summary>The movement diagnosis, present only when the placement control also offers an available movement control.</summary>
    public TrainMovementDiagnosisViewModel? Diagnosis { get; }

    /// <summary>Opens the movement diagnosis for a train, when there is one.</summary>
    public Task OpenDiagnosisAsync(Guid trainId, string name)
    {
        return Diagnosis?.OpenAsync(trainId, name) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Composes an extra menu entry for one train in the block, given the train and its menu suffix,
    /// or returns <see langword="null"/> for none.
    /// </summary>
    public Func<TrainPlacementTrain, string, BlockMenuItem?>? TrainMenuEntry { get; set; }

    /// <summary>
    /// Composes the symbol menu entry for one train in the block, given the train and its menu suffix,
    /// or returns <see langword="null"/> for none.
    /// </summary>
    public Func<TrainPlacementTrain, string, BlockMenuItem?>? SymbolMenuEntry { get; set; }

    /// <summary>Announcements for the screen reader and the operator's status line, if any are wired.</summary>
    public event EventHandler<string>? Reported;

    /// <summary>
    /// Raised on an accepted placement. An assign refusal stays in the picker with its reason.
    /// </summary>
    public event EventHandler? Accepted;

    /// <summary>
    /// The call the last request or confirmation started, for callers — and tests — that must know when
    /// those calls have answered.
    /// </summary>
    public Task? LastTask { get; private set; }

    /// <summary>
    /// The menu contents the last read composed. Null until the first read publishes one.
    /// </summary>
    public BlockActionMenu? LastMenu { get; private set; }

    public bool IsConfirmingRemove => Removal is not null;

    public string PlaceConfirmText =>
        SelectedTrain is null || BlockLabel.Length == 0
            ? string.Empty
            : TrainPlacementWords.PlaceConfirm(SelectedTrain.Name, BlockLabel);

    public string Title => "Assign train to " + BlockLabel;

    public string Warning =>
        "Verify that the physical engine faces the same direction as the selected arrow before assigning it.";

    /// <summary>
    /// The facing the operator has chosen, in words; also the reason when there is no usable answer at all.
    /// </summary>
    public string SelectedFacingDisplay => SelectedFacingChoice is { } choice
        ? BlockEndLabels.FacingSentence(choice.Option)
        : FacingUnavailable ?? "Choose the direction the front of the train faces on this diagram.";

    /// <summary>Reads the placement board for this block and composes the block's menu from it.</summary>
    public Task<BlockActionMenu?> ReadMenuAsync(
        Guid blockNodeId,
        string blockLabel,
        Guid panelId,
        Guid cellId,
        IReadOnlyList<BlockMenuItem>? extra = null)
    {
        // Each read takes a fresh generation number. The read's continuation and the Assign entry
        // it builds compare it with the current generation, so an answer that arrives after a
        // newer read, open or close has started is dropped.
        var request = ++generation;
        var task = ReadMenuCoreAsync(blockNodeId, blockLabel, panelId, cellId, extra ?? [], request);
        LastTask = task;
        return task;
    }

    /// <summary>Asks the placement engine what it will do with this block and shows it, or its reason.</summary>
    public Task OpenAsync(
        Guid blockNodeId,
        string blockLabel,
        Guid panelId,
        Guid cellId,
        Guid? trainId = null)
    {
        // Opening shares the same generation counter as menu reads, so opening the picker
        // supersedes any menu read still in flight, and the reverse.
        var request = ++generation;
        openRequest = request;
        LastTask = OpenCoreAsync(blockNodeId, blockLabel, panelId, cellId, trainId, request);
        return LastTask;
    }

    /// <summary>Puts the picker down and forgets any pending confirmation.</summary>
    public void Close()
    {
        // Bumping the generation makes every read still pending drop its answer. Without it, a
        // late board could reopen the picker after the operator closed it.
        ++generation;
        IsOpen = false;
        IsBusy = false;
        IsDraggingTrain = false;
        Error = string.Empty;
        menuBoard = null;
        startingReport = null;
        openedByDrag = false;
        Clear();
    }

    /// <summary>The read half of <see cref="ReadMenuAsync"/>; null when a newer request has superseded it.</summary>
    private async Task<BlockActionMenu?> ReadMenuCoreAsync(
        Guid blockNodeId,
        string blockLabel,
        Guid panelId,
        Guid cellId,
        IReadOnlyList<BlockMenuItem> extra,
        long request)
    {
        TrainPlacementBoard board;
        try
        {
            board = await placement.GetBoardAsync(blockNodeId);
        }
        catch (Exception exception)
        {
            // A superseded read returns null even when it failed, so a stale failure is neither
            // reported nor published over the newer menu.
            if (request != generation)
            {
                return null;
            }
            logger?.LogWarning(exception, "Train placement: reading the board threw for block {Block}.", blockNodeId);
            var words = OperatorFailureText.Describe("Train placement unavailable", exception);
            Reported?.Invoke(this, words);
            // A failed read still publishes a menu in which every action carries the failure as
            // its reason, so the operator sees why nothing is offered rather than an empty menu.
            return Publish(Unavailable(blockNodeId, cellId, blockLabel, words, extra));
        }
        if (request != generation)
        {
            return null;
        }
        if (!board.IsAvailable)
        {
            logger?.LogWarning("Train placement: the board is unavailable for block {Block}: {EngineReason}.", blockNodeId, board.Reason);
            var words = CtcBoardRefusalText.Placement(board.Reason);
            Reported?.Invoke(this, words);
            return Publish(Unavailable(blockNodeId, cellId, blockLabel, words, extra));
        }

        // The menu's Assign entry and the remove confirmation both read this captured board later.
        // It is the only subject a menu selection may act on, not whatever the picker shows.
        menuBoard = new MenuBoard(blockNodeId, blockLabel, panelId, cellId, board);
        var items = new List<BlockMenuItem>
        {
            IsSuspended
                ? new(BlockAction.AssignTrain, "Assign train...", null, disabledReason: SuspendedText)
                : board.Trains.Count == 0
                    ? new(BlockAction.AssignTrain, "Assign train...", null, disabledReason: "No trains are available to place in " + blockLabel + ".")
                    : new(BlockAction.AssignTrain, "Assign train...", () => { OpenFromMenu(request); return Task.CompletedTask; }),
        };
        // An honest remove/turn for each train physically in this block, named when several are;
        // none present means an honest refusal rather than a command with no subject.
        var occupants = board.Trains
            .Where(train => train.Occupies(blockNodeId))
            .OrderBy(train => train.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (occupants.Length == 0)
        {
            var words = "No train is placed in " + blockLabel + ".";
            items.Add(new(BlockAction.RemoveTrain, "Remove train", null, disabledReason: words));
            items.Add(new(BlockAction.TurnTrain, "Turn train", null, disabledReason: words));
        }
        else
        {
            foreach (var train in occupants)
            {
                // The suffix stays empty when there is a single occupant and names the train when
                // there are several. For occupants "A" and "B" the entries read "Remove train: A"
                // and "Remove train: B".
                var suffix = occupants.Length == 1 ? string.Empty : ": " + train.Name;
                // Suspension outranks the stopped check, so every occupant shows the feed message
                // while the feed is down. Entries that keep a null reason are offered as actions.
                var reason = IsSuspended
                    ? SuspendedText
                    : train.IsStopped ? null : train.Name + " is not reported stopped. Stop it first.";
                items.Add(new(BlockAction.RemoveTrain, "Remove train" + suffix, () => RemoveTrainAsync(train, blockNodeId), reason, trainId: train.TrainId));
                items.Add(new(BlockAction.TurnTrain, "Turn train" + suffix, () => TurnTrainAsync(train, blockNodeId), reason, trainId: train.TrainId));
            }

            // Diagnosis is read-only, so — unlike the mutations above — it is not gated on the
            // physical feed being suspended.
            if (Diagnosis is { } diagnosis)
            {
                foreach (var train in occupants)
                {
                    var suffix = occupants.Length == 1 ? string.Empty : ": " + train.Name;
                    // The loop variable is copied before the lambda captures it, so each menu
                    // entry diagnoses its own train.
                    var target = train;
                    items.Add(new(BlockAction.WhyNotMoving, "Why isn't it moving?" + suffix, () => diagnosis.OpenAsync(target.TrainId, target.Name), trainId: train.TrainId));
                }
            }

            // The symbol menu entries: at most one for each train in this block.
            if (SymbolMenuEntry is { } symbolEntry)
            {
                foreach (var train in occupants)
                {
                    var suffix = occupants.Length == 1 ? string.Empty : ": " + train.Name;
                    if (symbolEntry(train, suffix) is { } symbolItem)
                    {
                        items.Add(symbolItem);
                    }
                }
            }

            // The shared compositions: at most one entry for each train in this block.
            if (TrainMenuEntry is { } entry)
            {
                foreach (var train in occupants)
                {
                    var suffix = occupants.Length == 1 ? string.Empty : ": " + train.Name;
                    if (entry(train, suffix) is { } trainItem)
                    {
                        items.Add(trainItem);
                    }
                }
            }
        }

        // Caller-supplied extras always come last, after the built-in entries, on both the
        // available and the unavailable path.
        items.AddRange(extra);
        return Publish(new BlockActionMenu(blockNodeId, cellId, blockLabel, items));
    }

    private BlockActionMenu Publish(BlockActionMenu menu)
    {
        LastMenu = menu;
        return menu;
    }

    private static BlockActionMenu Unavailable(Guid blockNodeId, Guid cellId, string blockLabel, string reason, IReadOnlyList<BlockMenuItem> extra)
    {
        var items = new List<BlockMenuItem>
        {
            new(BlockAction.AssignTrain, "Assign train...", null, disabledReason: reason),
            new(BlockAction.RemoveTrain, "Remove train", null, disabledReason: reason),
            new(BlockAction.TurnTrain, "Turn train", null, disabledReason: reason),
        };
        items.AddRange(extra);
        return new(blockNodeId, cellId, blockLabel, items);
    }

    /// <summary>A block menu's Assign entry: open on the board the menu was read from, unless superseded or suspended.</summary>
    private void OpenFromMenu(long request)
    {
        // Suspension is checked again at click time, because the feed may have gone down after the
        // menu was composed.
        if (request != generation || menuBoard is not { } board || IsSuspended)
        {
            return;
        }
        Populate(board.Board, board.BlockNodeId, board.BlockLabel, board.PanelId, board.CellId, null);
    }

    private async Task OpenCoreAsync(
        Guid blockNodeId,
        string blockLabel,
        Guid panelId,
        Guid cellId,
        Guid? trainId,
        long request)
    {
        // IsBusy disables assign, cancel, the removal answers and every facing choice until the
        // board answers.
        IsBusy = true;
        Error = string.Empty;

        try
        {
            var board = await placement.GetBoardAsync(blockNodeId);
            if (request != generation)
            {
                return;
            }
            if (!board.IsAvailable)
            {
                logger?.LogWarning("Train placement: the board is unavailable for block {Block}: {EngineReason}.", blockNodeId, board.Reason);
                Reported?.Invoke(this, CtcBoardRefusalText.Placement(board.Reason));
                return;
            }

            Populate(board, blockNodeId, blockLabel, panelId, cellId, trainId);
        }
        catch (Exception exception)
        {
            if (request == generation)
            {
                logger?.LogWarning(exception, "Train placement: reading the board threw for block {Block}.", blockNodeId);
                Reported?.Invoke(this, OperatorFailureText.Describe("Train placement unavailable", exception));
            }
        }
        finally
        {
            // Only the latest open clears IsBusy. An open superseded by a newer open must not clear
            // the busy state that the newer open set.
            if (request == openRequest)
            {
                IsBusy = false;
            }
        }
    }

    private void Populate(TrainPlacementBoard board, Guid blockNodeId, string blockLabel, Guid panelId, Guid cellId, Guid? trainId)
    {
        Clear();
        Error = string.Empty;
        // This is recorded before any trains are added or one is selected. OnSelectedTrainChanged
        // reads it to decide whether to preselect a facing.
        openedByDrag = trainId is not null;
        // The starting report is stored before SelectedTrain is set below, because StartingTrain
        // and the selection change handler both read it.
        startingReport = board.StartingPositions;

        choices = BlockEndLabels.Choices(board.BlockEnds, panelId, cellId);
        foreach (var option in choices.Options)
        {
            FacingChoices.Add(new BlockEndChoiceViewModel(option, Choose));
        }
        FacingUnavailable = choices.Unavailable;
        FacingHint = choices.Hint;

        foreach (var train in board.Trains.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A train already in this block routes under the facing it holds; anywhere else the stored
            // face is another block's and these block ends say nothing about it.
            var stored = train.CurrentBlockNodeId == blockNodeId
                ? BlockEndLabels.ForStoredFacing(choices, train.FacingOrientation is TrainFacingOrientation.TowardBlockEnd)
                : null;
            AvailableTrains.Add(stored is null
                ? train
                : train with { FacingLabel = BlockEndLabels.FacingSentence(stored) });
        }

        // BlockNodeId must be set before SelectedTrain is, because the selection handler compares
        // the train's current block against it.
        BlockNodeId = blockNodeId;
        BlockLabel = blockLabel;
        ReleasePreviousBlocks = true;

        // The precedence is: the dragged train, then the train named by a reviewed starting
        // position, then a train already in the block, then the first train by name. If the list
        // is empty the result is null.
        SelectedTrain = (trainId is { } dragged
            ? AvailableTrains.FirstOrDefault(t => t.TrainId == dragged)
            : null)
            ?? StartingTrain(blockNodeId)
            ?? AvailableTrains.FirstOrDefault(t => t.Occupies(blockNodeId))
            ?? AvailableTrains.FirstOrDefault();
        IsDraggingTrain = false;
        IsOpen = true;

        Reported?.Invoke(
            this,
            AvailableTrains.Count == 0
                ? "No trains are available to place in " + blockLabel + "."
                : $"Train placement actions for {blockLabel}.");
    }

    /// <summary>The starting-position fact the engine reported for this train, for this block or none.</summary>
    private TrainStartingPositionRow? StartingRow(Guid trainId)
    {
        var report = startingReport;
        // A default ImmutableArray cannot be enumerated, so a report whose Rows is default is
        // treated as having no rows.
        return report is null || report.Rows.IsDefault
            ? null
            : report.Rows.FirstOrDefault(row => row.TrainId == trainId && row.BlockNodeId == BlockNodeId);
    }

    /// <summary>
    /// The train to start on named by this block's reviewed starting positions. The train last here by
    /// starting position is the one whose replacement is being planned, preferred over whatever trains
    /// happen to still occupy the block.
    /// </summary>
    private TrainPlacementTrain? StartingTrain(Guid blockNodeId)
    {
        var report = startingReport;
        if (report is null || report.Rows.IsDefault)
        {
            return null;
        }
        var named = report.Rows
            .Where(row => row.BlockNodeId == blockNodeId && row.TrainId is not null && row.Status != "needs_review")
            .Select(row => AvailableTrains.FirstOrDefault(train => train.TrainId == row.TrainId))
            .OfType<TrainPlacementTrain>()
            .ToArray();
        // Prefer a named train that does not already occupy the block; the operator can still pick
        // any other train afterwards.
        return named.FirstOrDefault(train => !train.Occupies(blockNodeId)) ?? named.FirstOrDefault();
    }

    /// <summary>
    /// Words for the facing group: what this block's starting positions already record for the train
    /// picked, or which trains they record here at all.
    /// </summary>
    private string? StartingHint(TrainStartingPositionRow? row, BlockEndChoiceViewModel? facing)
    {
        if (row is not null)
        {
            // When the picker was opened by a drag, no starting facing was preselected, so the
            // hint only asks the operator to choose a direction.
            return openedByDrag
                ? row.TrainName + " was last in this block by its starting position. Choose the direction the front of the train faces."
                : StartingPositionText.AssignHint(row, startingReport, facing?.Option);
        }
        var report = startingReport;
        if (report is null || report.Rows.IsDefaultOrEmpty)
        {
            return null;
        }
        var held = report.Rows
            .Where(entry => entry.BlockNodeId == BlockNodeId)
            .Select(entry => entry.TrainName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return held.Length == 0
            ? null
            : "Starting positions recorded here: " + string.Join(", ", held) + ".";
    }

    private void Choose(BlockEndChoiceViewModel choice)
    {
        // Clicks are ignored while the picker is closed or busy, for unselectable choices, and for
        // choice objects left over from an earlier Populate.
        if (IsOpen && !IsBusy && choice.IsSelectable && FacingChoices.Contains(choice))
        {
            Select(choice);
        }
    }

    private void Select(BlockEndChoiceViewModel? choice)
    {
        foreach (var entry in FacingChoices)
        {
            // The match is by reference, so exactly one entry shows as selected, or none when
            // choice is null.
            entry.IsSelected = ReferenceEquals(entry, choice);
        }
        SelectedFacingChoice = choice;
    }

    private void Clear()
    {
        // Clear also drops any pending removal question, so reopening or a successful mutation
        // never leaves a stale confirmation on screen.
        Removal = null;
        choices = null;
        StartingPositionHint = null;
        SelectedFacingChoice = null;
        FacingChoices.Clear();
        AvailableTrains.Clear();
        // Setting SelectedTrain to null runs OnSelectedTrainChanged, which selects no facing and
        // clears the starting hint.
        SelectedTrain = null;
        FacingUnavailable = null;
        FacingHint = null;
    }

    partial void OnSelectedTrainChanged(TrainPlacementTrain? value)
    {
        // A train already holding one of this block's faces keeps it; anywhere else the stored face is
        // another block's facing and says nothing about this face pair. A drag leaves the facing to the operator.
        var stored = !openedByDrag && value is not null && choices is { } current && value.CurrentBlockNodeId == BlockNodeId
            ? BlockEndLabels.ForStoredFacing(current, value.FacingOrientation is TrainFacingOrientation.TowardBlockEnd)
            : null;
        // Otherwise the reviewed starting position supplies the facing when the engine records one for this block.
        var starting = value is null ? null : StartingRow(value.TrainId);
        // A starting-position facing is used only when no stored facing applies, the picker was
        // not opened by a drag, and the recorded edge matches a selectable choice on this block.
        var startingFacing = stored is null && !openedByDrag && starting?.FacingEdgeId is { } edge
            ? FacingChoices.FirstOrDefault(choice => choice.EdgeId == edge && choice.IsSelectable)
            : null;
        // The stored facing is matched by edge without checking IsSelectable. CanAssign still
        // refuses an unselectable choice.
        Select(stored is null
            ? startingFacing
            : FacingChoices.FirstOrDefault(choice => choice.EdgeId == stored.EdgeId));
        StartingPositionHint = StartingHint(starting, startingFacing);
    }

    partial void OnIsBusyChanged(bool value)
    {
        foreach (var choice in FacingChoices)
        {
            choice.CanChoose = !value;
        }
    }

    /// <summary>
    /// The engine also requires a stopped train and a selectable facing. This gate only keeps the
    /// button from offering what would plainly be refused.
    /// </summary>
    private bool CanAssign() => IsOpen && !IsBusy && !IsSuspended && SelectedTrain is { IsStopped: true }
        && SelectedFacingChoice is { IsSelectable: true } && BlockNodeId != Guid.Empty;

    [RelayCommand(CanExecute = nameof(CanAssign))]
    private Task Assign()
    {
        // This guard covers a direct call that bypasses CanExecute. It shows the facing reason
        // instead of calling the engine.
        if (SelectedFacingChoice is not { IsSelectable: true } facing || SelectedTrain is not { } train)
        {
            Error = SelectedFacingDisplay;
            return Task.CompletedTask;
        }

        LastTask = MutateAsync(
            "assign",
            train.Name,
            () => placement.AssignAsync(new TrainPlacementAssignment(
                train.TrainId,
                BlockNodeId,
                facing.FacingTowardBlockEnd
                    ? TrainFacingOrientation.TowardBlockEnd
                    : TrainFacingOrientation.TowardBlockStart,
                ReleasePreviousBlocks,
                facing.EdgeId)));
        return LastTask;
    }

    /// <summary>Turns a train held stopped on this block end for end, behind the same honest gates as assign.</summary>
    public Task TurnTrainAsync(TrainPlacementTrain train, Guid blockNodeId)
    {
        ArgumentNullException.ThrowIfNull(train);
        // Turn takes the same gates as remove: not busy, feed live, train stopped and in this
        // block. Failing any of them is a silent no-op, because the menu already showed the
        // reason.
        if (IsBusy || IsSuspended || !train.IsStopped || !train.Occupies(blockNodeId))
        {
            return Task.CompletedTask;
        }
        // A turn flips the train's facing. A train facing toward the block end is asked to face
        // away, and any other orientation is asked to face toward it.
        var target = train.FacingOrientation is TrainFacingOrientation.TowardBlockEnd
            ? TrainFacingOrientation.TowardBlockStart
            : TrainFacingOrientation.TowardBlockEnd;
        LastTask = MutateAsync("turn", train.Name, () => placement.TurnAsync(new TrainFacingChange(train.TrainId, blockNodeId, target)));
        return LastTask;
    }

    /// <summary>Asks the operator to confirm removing a stopped train from this block; the engine is called only once confirmed.</summary>
    public Task RemoveTrainAsync(TrainPlacementTrain train, Guid blockNodeId)
    {
        ArgumentNullException.ThrowIfNull(train);
        if (IsBusy || IsSuspended || !train.IsStopped || !train.Occupies(blockNodeId))
        {
            return Task.CompletedTask;
        }
        // The label and the detector reading come from the last menu board only when that board is
        // for the same block. Otherwise the label falls back to the open picker's label, and
        // finally to "the block".
        var board = menuBoard is { } stored && stored.BlockNodeId == blockNodeId ? stored : null;
        var label = board?.BlockLabel
            ?? ((BlockNodeId == blockNodeId && BlockLabel.Length > 0) ? BlockLabel : "the block");
        Error = string.Empty;
        Removal = new PendingRemoval(train, blockNodeId, TrainPlacementWords.RemoveConfirm(train.Name, label, board?.Board.BlockDetectorReadsClear));
        return Task.CompletedTask;
    }

    private bool CanAnswerRemoval() => Removal is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanAnswerRemoval))]
    private Task ConfirmRemove()
    {
        if (Removal is not { } pending)
        {
            return Task.CompletedTask;
        }
        // The pending question is cleared before the engine is called, so a second confirm cannot
        // send the removal twice.
        Removal = null;
        LastTask = MutateAsync(
            "remove",
            pending.Train.Name,
            () => placement.RemoveAsync(new TrainBlockSelection(pending.Train.TrainId, pending.BlockNodeId)));
        return LastTask;
    }

    [RelayCommand(CanExecute = nameof(CanAnswerRemoval))]
    private void CancelRemove()
    {
        Removal = null;
    }

    private bool CanCancel() => IsOpen && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        Close();
    }

    /// <summary>Runs one train mutation and folds the verdict into the same refusal vocabulary as assign.</summary>
    private async Task MutateAsync(string action, string label, Func<Task<TrainPlacementMutationResult>> mutation)
    {
        IsBusy = true;
        Error = string.Empty;
        try
        {
            var result = await mutation();
            if (!result.Success)
            {
                // A refusal reason with its own review wording is shown in that wording. When
                // DescribePlacementRefusal returns the reason unchanged, the board-refusal text
                // composed from action, label and subject is used instead.
                var words = PresentationReviewCopy.DescribePlacementRefusal(result.Reason) is var mapped
                    && !string.Equals(mapped, result.Reason, StringComparison.Ordinal)
                    ? mapped
                    : CtcBoardRefusalText.PlacementMutation(result.Reason, label, action, result.Subject);
                logger?.LogWarning("Train placement: the engine refused a {Action}: {EngineReason}.", action, result.Reason);
                Error = words;
                Reported?.Invoke(this, "Train " + action + " refused. " + words);
                return;
            }

            // Only acceptance closes the picker and clears its contents. A refusal or a thrown
            // call keeps everything open, with Error set, so the operator can retry.
            IsOpen = false;
            menuBoard = null;
            Clear();
            Reported?.Invoke(this, label + ": " + action + " accepted by the controlling engine.");
            Accepted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            logger?.LogWarning(exception, "Train placement: a {Action} threw.", action);
            // Error holds a fixed token after a thrown call, while the operator-facing description
            // goes out through Reported.
            Error = "transport_failure";
            Reported?.Invoke(this, OperatorFailureText.Describe("Train " + action + " failed", exception));
        }
        finally
        {
            // IsBusy is cleared whatever the outcome. Unlike OpenCoreAsync, this path does not
            // check the generation.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The board the last menu read returned, and the only subject a menu selection is allowed to act on.
    /// </summary>
    private sealed record MenuBoard(Guid BlockNodeId, string BlockLabel, Guid PanelId, Guid CellId, TrainPlacementBoard Board);

    public sealed record PendingRemoval(TrainPlacementTrain Train, Guid BlockNodeId, string Question);
}
