using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Routes a canvas interaction. Only the Live display mode acts here: a
    /// <see cref="SwitchboardBand.Turnout"/> click is the operating gesture and
    /// goes to the turnout throw; a signal click is answered with that band's
    /// own explanation in the status bar, never a silent no-op.
    /// </summary>
    public void HandleCellInteraction(CellInteractionRequest request)
    {
        // Every mode other than Live returns here, so editing gestures on the canvas are left to
        // the editor tools and never reach the turnout path.
        if (Editor.Mode != SwitchboardDisplayMode.Live)
        {
            return;
        }
        if (request.Band == SwitchboardBand.Turnout)
        {
            HandleLiveTurnoutClick(request.CellId);
            return;
        }
        if (request.Band == SwitchboardBand.Signal)
        {
            // Live mode never selects a signal head: the click is this band's
            // own explanation, never a silent no-op.
            Status = "Signals and routes are set from the CTC panel. This switchboard operates turnouts.";
        }
    }

    /// <summary>
    /// Keeps at most one turnout throw running at a time. A click while one is
    /// in flight is ignored — it must never queue a second dispatch.
    /// </summary>
    private bool _liveTurnoutThrowInFlight;

    /// <summary>
    /// Resolves the graph node behind a clicked cell and requests the position
    /// away from the cell's current turnout state — or, when that cannot be
    /// established, puts the operator-facing explanation in the status bar.
    /// The throw runs as a background task; the click gesture stays synchronous.
    /// </summary>
    private void HandleLiveTurnoutClick(Guid cellId)
    {
        if (_live == null)
        {
            Status = "Live: this station has no engine connection, so the turnout was not sent. Operate the railroad from a station running the engine.";
            return;
        }

        if (LiveReadiness == LiveFeedReadiness.Loading)
        {
            Status = "Live: still loading the railroad's first state report, so the turnout was not sent. Turnout control is enabled once the engine reports its state.";
            return;
        }
        if (LiveReadiness == LiveFeedReadiness.Unavailable)
        {
            Status = "Physical feed unavailable. Turnout control is disabled until the feed is live.";
            return;
        }

        // A click while a throw is still in flight is dropped silently. The guard is claimed below
        // and released only in the throw task's finally block.
        if (_liveTurnoutThrowInFlight)
        {
            return;
        }

        var cell = Editor.AllCells().FirstOrDefault(c => c.CellId == cellId);
        // When no cell matches, FirstOrDefault yields the default cell, whose CellId is
        // Guid.Empty. A click on an id that is no longer in the scene therefore does nothing.
        if (cell.CellId == Guid.Empty)
        {
            return;
        }

        // A cell whose GraphNodeId is still null cannot be addressed to the engine, so the
        // operator is told to save, which derives the binding.
        if (cell.GraphNodeId is not { } nodeId)
        {
            Status = "That turnout isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        var layoutId = CurrentLayoutId;
        if (layoutId == Guid.Empty)
        {
            Status = "Open a layout before operating its switchboard.";
            return;
        }

        var state = Editor.StateOf(cell);
        // The request is the position away from the state the scene currently shows for this cell,
        // not a fixed target. A second click asks for the opposite position.
        var requested = LiveTurnoutThrow.ToggledAwayFrom(state.Turnout);

        // Claim the single in-flight guard NOW, synchronously, before the
        // task runs: the task's own body starts at its first await — after
        // this gesture returns — so a click in the next millisecond would
        // otherwise see the guard still down and queue a second throw.
        _liveTurnoutThrowInFlight = true;
        // The task is stored rather than awaited, so the click handler returns at once. The
        // in-flight flag is what prevents overlap.
        LastLiveTurnoutThrowTask = ThrowLiveTurnoutAsync(cell, nodeId, requested, layoutId);
    }

    /// <summary>
    /// Sends the request and folds the outcome's sentence into the status bar.
    /// An outcome that arrives after the live surface closed or the layout
    /// changed is dropped; an accepted throw requests a live refresh.
    /// </summary>
    private async Task ThrowLiveTurnoutAsync(
        EditorCell cell, Guid nodeId, TurnoutPosition requested, Guid layoutId)
    {
        var label = LiveTurnoutThrow.Label(cell, nodeId);
        Status = LiveTurnoutThrow.RequestedText(label, requested);
        // The generation and layout are captured before the await. After it, they are compared
        // against the current values to detect a surface that changed while the request was out.
        var issuedIn = _liveGeneration;
        var issuedFor = layoutId;

        try
        {
            var outcome = await LiveTurnoutThrow.ExecuteAsync(
                _live, layoutId, label, nodeId, requested);

            // A Live switch-back or a replaced layout while the throw was in
            // flight: the outcome must not rewrite the next surface's status.
            if (!_liveActive || issuedIn != _liveGeneration || CurrentLayoutId != issuedFor)
            {
                return;
            }

            LastLiveTurnoutVerdict = outcome.Sentence;
            Status = outcome.Sentence;

            if (outcome.Accepted)
            {
                // A refresh is requested only on an accepted throw. A refused one leaves the
                // displayed state as it was.
                RequestLiveRefresh();
            }
        }
        finally
        {
            // This is released in finally, so a throwing ExecuteAsync or a dropped stale outcome
            // still re-enables turnout clicks.
            _liveTurnoutThrowInFlight = false;
        }
    }

    /// <summary>Startup: load the layouts, build the element-type map once the
    /// palette is ready, and open the layout the context resolves, if any.</summary>
    private async Task InitAsync()
    {
        await LoadLayoutsAsync();

        Task? paletteReady = Palette.Ready;
        if (paletteReady is not null)
        {
            // A faulted palette load is swallowed here. The type map and mode preferences are
            // still built from whatever bands the palette holds, so startup continues.
            try { await paletteReady; } catch { }
            BuildElementTypeMap();
            ApplyModePreferences();
        }

        // Adopt whatever the context already chose.
        var remembered = _layoutContext.ResolveLayout(Layouts);
        // When the context resolves no layout, startup ends with the list loaded and no panel
        // open.
        if (remembered is not null)
        {
            // The flag is raised only around the selection assignment. The panel load is then
            // awaited explicitly below rather than left to the selection change.
            _loadingInitial = true;
            SelectedLayout = remembered;
            _loadingInitial = false;
            await LoadPanelAsync(remembered, CancellationToken.None);
        }
    }

    /// <summary>The context is the single source of truth; mirror an external change
    /// into the selection without re-firing.</summary>
    private void OnLayoutContextChanged(object? sender, EventArgs e)
    {
        var layout = _layoutContext?.Current;
        if (layout is null)
        {
            return;
        }

        var match = Layouts.FirstOrDefault(l => l.Id == layout.LayoutId);
        // The reference check skips an assignment when the same item is already selected, so
        // mirroring the context does not re-trigger selection handling.
        if (match is not null && !ReferenceEquals(SelectedLayout, match))
        {
            SelectedLayout = match;
        }
    }

    /// <summary>Releases the display handle, detaches from the sign-in and layout
    /// sources, and stops the live feed.</summary>
    public void Dispose()
    {
        DetachDisplay();
        if (_sessionLock is not null)
        {
            _sessionLock.Changed -= OnSessionLockChanged;
        }

        if (_layoutContext is not null)
        {
            _layoutContext.Changed -= OnLayoutContextChanged;
        }

        // The safety poll is stopped before the subscription is disposed and the live flag is
        // cleared.
        StopLiveSafetyPoll();
        _liveSubscription?.Dispose();
        _liveSubscription = null;
        _liveActive = false;
        UnplacedTray = null;
    }

    /// <summary>Lists the operator's layouts into <c>Layouts</c>; a failure leaves
    /// the editor running without them.</summary>
    private async Task LoadLayoutsAsync()
    {
        if (_catalog is null)
        {
            return;
        }

        try
        {
            foreach (var layout in await _catalog.GetLayoutsAsync(CancellationToken.None))
            {
                Layouts.Add(layout);
            }

            Status = Layouts.Count > 0
                ? $"{Layouts.Count} layout(s) — select one to open it in the editor."
                : "Connected to local data (no layouts for this operator yet).";
        }
        catch (EngineOperationUnavailableException ex)
        {
            Status = ex.UserMessage;
        }
        catch (Exception ex)
        {
            (_logger ?? NullLogger<MainViewModel>.Instance).LogWarning(ex, "MainViewModel: listing the operator's layouts threw.");
            Status = "The layout list could not be loaded. The editor runs without it.";
        }
    }

    /// <summary>Reads a layout's document and presents its panels; the first panel
    /// becomes active.</summary>
    private async Task LoadPanelAsync(LayoutListItem layout, CancellationToken cancellationToken)
    {
        if (_editorCatalog is null)
        {
            return;
        }

        // The previous layout's panels, history and scene are cleared before the read, so a failed
        // or cancelled load never leaves the old layout editable under the new name.
        ClearPanelPresentation();
        Status = "Loading '" + layout.Name + "'…";
        try
        {
            var document = await _editorCatalog.GetDocumentAsync(layout.Id, cancellationToken);
            // A cancellation that lands after the read completes still discards the document, so a
            // newer selection is never overwritten by this one.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _document = document;
            _panelScenes.Clear();
            _unidentifiedPanelScenes.Clear();
            Panels.Clear();
            // A freshly read document starts clean, with no unsaved changes.
            IsDirty = false;

            if (document?.Panels is { Count: > 0 })
            {
                foreach (var panel in document.Panels)
                {
                    // A panel without a PanelId is still listed but gets no scene here. Editing it
                    // is refused later by the panel-identity check.
                    if (panel.PanelId is { } panelId)
                    {
                        _panelScenes[panelId] = TrackEditorScene.FromModel(panel.ToScene());
                    }
                    Panels.Add(panel);
                }

                // The first panel, in document order, becomes active, whether or not it carries an
                // id.
                ActivePanel = Panels[0];
                Status = PanelLoadStatus(layout.Name, Panels);
                return;
            }

            Status = "'" + layout.Name + "' has no switchboard panel yet.";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure that follows cancellation is neither logged nor shown, because a newer
            // load owns the status bar.
            if (!cancellationToken.IsCancellationRequested)
            {
                (_logger ?? NullLogger<MainViewModel>.Instance).LogWarning(ex, "MainViewModel: reading the panels of '{Layout}' threw (ADR-0266 D10 set-level failure).", layout.Name);
                ClearPanelPresentation();
                Status = "'" + layout.Name + "' could not be opened. Use Refresh to try again.";
            }
        }
    }

    private string PanelLoadStatus(string layoutName, IReadOnlyList<EditorPanelModel> panels)
    {
        // Example: for three panels with one needing attention and 40 cells on the first, the
        // status reads "Opened 'X', 3 panels, 40 cells on 'A'. 1 panel(s) need review."
        var needReview = panels.Count(panel => panel.NeedsAttention);
        var opened = panels.Count > 1
            ? $"Opened '{layoutName}', {panels.Count} panels, {Editor.CellCount} cells on '{panels[0].Name}'."
            : $"Opened '{layoutName}', {Editor.CellCount} cells.";
        if (needReview != 0)
        {
            return $"{opened} {needReview} panel(s) need review.";
        }
        return opened;
    }

    /// <summary>Refuses an edit, with the reason as status, while no identified
    /// panel is active.</summary>
    private bool RefusedByPanelIdentity()
    {
        // Guid.Empty means no identified panel is active. This covers both no panel at all and a
        // panel with no identity.
        if (_activePanelId != Guid.Empty)
        {
            return false;
        }

        Status = ActivePanel is null
            ? "Open a layout panel before editing."
            : "This panel needs review before it can be edited. The package carries no identity for it.";
        return true;
    }

    private static TrackEditorScene CreateEmptyEditorScene() => new TrackEditorScene(1, 1, 24);

    private void ClearPanelPresentation()
    {
        RetirePaintReport();
        _document = null;
        _panelScenes.Clear();
        _unidentifiedPanelScenes.Clear();
        Panels.Clear();
        _activePanelId = Guid.Empty;
        ActivePanel = null;
        // Undo history belongs to the presented panel set, so it is dropped together with it.
        _history.Clear();
        IsDirty = false;
        Editor = CreateEmptyEditorScene();
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    private void BuildElementTypeMap()
    {
        _elementTypeIdsByCode.Clear();
        foreach (var band in Palette.Bands)
        {
            foreach (var element in band.Elements)
            {
                // When two palette elements share a code, the one enumerated later wins.
                _elementTypeIdsByCode[element.Code] = element.Id;
            }
        }
    }

    /// <summary>The sentence refusing to place a waiting hardware object with these
    /// cells, or null when the placement is acceptable.</summary>
    private string? RefuseUnplacedPlacement(UnplacedHardwareObject waiting, IReadOnlyList<EditorCell> placed)
    {
        // The checks run in order, and the first refusal found is the sentence returned.
        if (UnplacedTray is { } tray && tray.AlreadyPlaced(waiting))
        {
            return UnplacedHardwareTrayViewModel.AlreadyPlacedSentence(waiting);
        }
        if (placed.Count != 1)
        {
            return UnplacedHardwareTrayViewModel.OneCellSentence(waiting);
        }
        if (!UnplacedHardwareTrayViewModel.Accepts(waiting, placed[0].Band))
        {
            return UnplacedHardwareTrayViewModel.WrongCellSentence(waiting);
        }
        return null;
    }

    /// <summary>
    /// Places a freshly selected element (from the palette) when clicked on the
    /// track preview. The shared <see cref="Editor"/> mutates in place, the
    /// scene redraws, and the placements are then handed on to be persisted.
    /// </summary>
    public Task PlaceArmedAtAsync(int row, int col, ElementTypeView? armed, byte orientation = 0)
    {
        if (armed is null || RefusedByLive("Placing an element"))
        {
            return Task.CompletedTask;
        }

        // The start and end points are the same cell, so the tool draws a single placement at the
        // click.
        var result = new SceneDrawTool().Apply(Editor, armed, orientation, (row, col), (row, col));
        // A draw that produces no placements returns without redrawing or persisting anything.
        if (result.Placements.Count == 0)
        {
            return Task.CompletedTask;
        }

        // apply-before-confirm (ADR-0264 §3): refresh first, then persist.
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        return CommitPlacementsAsync(result);
    }

    /// <summary>
    /// Deletes the selected cells: removes them from the scene immediately
    /// (apply-before-confirm) then deletes each once (delete-once). Undo
    /// re-creates them (the re-created cell is a NEW row, not a restoration of
    /// the deleted identity).
    /// </summary>
    public async Task DeleteAsync(IReadOnlyList<EditorCell> cells)
    {
        if (RefusedByLive("Delete"))
        {
            return;
        }
        if (_writer is null || _activePanelId == Guid.Empty || cells.Count == 0)
        {
            return;
        }

        // Capture the create-requests now, so undo recreates the same thing as
        // a new row.
        var recreates = cells.Select(CreateRequestFor).ToList();
        var ids = cells.Select(c => c.CellId).ToList();
        var panelId = _activePanelId;

        // The scene changes first and persistence follows (apply-before-confirm). A failed write
        // leaves the cells removed on screen and is reported in the status.
        Editor.RemoveCellsById(ids);
        var failed = await SafePersist(w => DeleteSequential(w, panelId, ids));

        _history.Record(new EditorOperation(
            $"delete {cells.Count} cell(s)",
            RevertScene: () => Editor.ApplyCells(cells),
            ApplyScene: () => Editor.RemoveCellsById(ids),
            ApplyPersist: w => DeleteSequential(w, panelId, ids),
            RevertPersist: async w =>
            {
                // Only successfully re-created cells have their structural keys reseeded. A failed
                // re-create is skipped rather than aborting the rest.
                var afterKeys = new List<StructuralCellKey>();
                foreach (var request in recreates)
                {
                    var created = await w.CreateCellAsync(request);
                    if (created != Guid.Empty)
                    {
                        afterKeys.Add(EditorModelFactory.Key(request.RackBandValue, request.Row, request.Col));
                    }
                }
                await ReseedStructuralKeysAsync(afterKeys);
            }));

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        // The writer's own refusal sentence is preferred over the generic reconnect advice when
        // one was recorded.
        Status = failed ? (_lastWriteRefusal ?? $"Deleted {cells.Count} cell(s); some couldn't be saved — reconnect, then Save.") : $"Deleted {cells.Count} cell(s).";
    }

    /// <summary>
    /// Brings the cells the store now holds at these places into the active panel's scene: a
    /// re-created cell the store gave another id replaces the one shown there.
    /// </summary>
    private async Task ReseedStructuralKeysAsync(IReadOnlyCollection<StructuralCellKey> keys)
    {
        var layoutId = CurrentLayoutId;
        if (keys.Count == 0 || _editorCatalog is null || layoutId == Guid.Empty)
        {
            return;
        }

        EditorDocumentModel? document;
        try
        {
            document = await _editorCatalog.GetDocumentAsync(layoutId);
        }
        catch
        {
            return;
        }

        var panel = document?.Panels.FirstOrDefault(p => p.PanelId is { } id && id == _activePanelId);
        if (panel is null)
        {
            return;
        }

        bool Keyed(EditorCell c) => keys.Contains(EditorModelFactory.Key((int)c.Band, c.Row, c.Col));
        var stored = TrackEditorScene.FromModel(panel.ToScene()).AllCells().Where(Keyed).ToList();
        var storedIds = stored.Select(c => c.CellId).ToHashSet();
        Editor.RemoveCellsById(Editor.AllCells().Where(c => Keyed(c) && !storedIds.Contains(c.CellId)).Select(c => c.CellId).ToList());
        Editor.ApplyCells(stored);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- Clipboard (UI affordance — editor mutates a scene, not durable published state) ---

    /// <summary>
    /// Copies the selected cells to the in-app clipboard; resets the paste
    /// offset. Not blocked while the track editor is read-only (offline):
    /// copy only snapshots the scene — there is no durable write.
    /// </summary>
    public void Copy(IReadOnlyList<EditorCell> cells)
    {
        _clipboard.Clear();
        _clipboard.AddRange(cells);
        // Resetting the count means the next paste lands one row and one column from the copied
        // cells.
        _pasteCount = 0;
        Status = cells.Count > 0 ? $"Copied {cells.Count} cell(s)." : "Nothing to copy.";
    }

    /// <summary>Cuts the selected cells (copy then delete).</summary>
    public async Task CutAsync(IReadOnlyList<EditorCell> cells)
    {
        if (RefusedByLive("Cut"))
        {
            return;
        }
        Copy(cells);
        // An empty selection still runs Copy, which empties the clipboard and reports "Nothing to
        // copy", but it skips the delete.
        if (cells.Count > 0)
        {
            await DeleteAsync(cells);
        }
    }

    /// <summary>Pastes the clipboard contents, each successive paste offset by one more cell.</summary>
    public async Task PasteAsync()
    {
        if (RefusedByLive("Paste"))
        {
            return;
        }
        if (_clipboard.Count == 0)
        {
            Status = "Clipboard is empty.";
            return;
        }

        // Each paste makes new cells (ids of their own), one step further diagonally. A cell copied at (3,4) pastes at (4,5),
        // then (5,6), then (6,7).
        _pasteCount++;
        var offset = _pasteCount;
        var cells = _clipboard
            .Select(c => c with { CellId = Guid.NewGuid(), Row = c.Row + offset, Col = c.Col + offset })
            .Where(Editor.InBounds)
            .ToList();
        if (cells.Count == 0)
        {
            // When nothing fits, the counter is rolled back, so the failed paste does not advance
            // the offset of the next one.
            _pasteCount--;
            Status = "Paste would fall outside the grid.";
            return;
        }

        await RecordCreateAsync(cells, $"paste {cells.Count} cell(s)");
    }

    /// <summary>Duplicates the selected cells — a copy + paste in one step.</summary>
    public async Task DuplicateAsync(IReadOnlyList<EditorCell> cells)
    {
        if (RefusedByLive("Duplicate"))
        {
            return;
        }
        if (cells.Count == 0)
        {
            Status = "Nothing to duplicate.";
            return;
        }
        // Copy resets the paste count, so a duplicate always lands at an offset of exactly one
        // cell.
        Copy(cells);
        await PasteAsync();
    }

    /// <summary>
    /// Commits a drag-move the canvas already applied visually.
    /// <see cref="MoveGesture.Cells"/> holds the cells at their BEFORE
    /// coordinates; after the collision check the moved cells are reselected
    /// at their new coordinates, persisted, and recorded for undo/redo.
    /// </summary>
    public async Task MoveAsync(MoveGesture gesture)
    {
        if (RefusedByLive("Moving a cell"))
        {
            return;
        }
        if (_writer is null || _activePanelId == Guid.Empty || gesture.Cells.Count == 0
            || (gesture.DeltaRow == 0 && gesture.DeltaCol == 0))
        {
            return;
        }

        // Collision: every destination footprint cell must be inside the grid
        // and either free or one of the cells moving (an inner cell of a
        // multi-cell block counts as occupying its whole footprint). Span sizes
        // come from each cell's own stored SpanWidth/SpanHeight.
        var movingIds = new HashSet<Guid>(gesture.Cells.Select(c => c.CellId));
        // The occupied set excludes the moving cells. A block may therefore shift onto squares it
        // currently covers itself.
        var occupied = new HashSet<(int Row, int Column)>();
        foreach (var existing in Editor.AllCells())
        {
            if (!movingIds.Contains(existing.CellId))
            {
                foreach (var (r, c) in Footprint(existing.Row, existing.Col, existing.SpanWidth, existing.SpanHeight))
                {
                    occupied.Add((r, c));
                }
            }
        }

        foreach (var cell in gesture.Cells)
        {
            foreach (var (r, c) in Footprint(cell.Row + gesture.DeltaRow, cell.Col + gesture.DeltaCol,
                cell.SpanWidth, cell.SpanHeight))
            {
                // Bounds are checked for every footprint cell, not just the anchor. A 2-wide cell
                // at the last column is refused.
                if (r < 0 || c < 0 || r >= Editor.Rows || c >= Editor.Cols)
                {
                    Status = "Move would leave the grid.";
                    return;
                }
                if (occupied.Contains((r, c)))
                {
                    Status = "Move blocked by an existing element.";
                    return;
                }
            }
        }

        // The gesture cells keep their before coordinates, which the revert persists. The shifted
        // copies hold the after coordinates.
        var oldCells = gesture.Cells;
        var movedCells = oldCells
            .Select(c => c with { Row = c.Row + gesture.DeltaRow, Col = c.Col + gesture.DeltaCol })
            .ToList();
        var oldCoords = oldCells.Select(c => (c.Row, c.Col)).ToList();
        var newCoords = movedCells.Select(c => (c.Row, c.Col)).ToList();
        var ids = oldCells.Select(c => c.CellId).ToList();
        var panelId = _activePanelId;

        // The selection is moved to the new coordinates before the await, so the selection already
        // reflects the move while it persists.
        ReselectCoords(newCoords);
        var failed = await SafePersist(w => MoveSequential(w, panelId, movedCells, ids));

        _history.Record(new EditorOperation(
            $"move {movedCells.Count} cell(s)",
            RevertScene: () => { Editor.RemoveCellsById(ids); Editor.ApplyCells(oldCells); ReselectCoords(oldCoords); },
            ApplyScene: () => { Editor.RemoveCellsById(ids); Editor.ApplyCells(movedCells); ReselectCoords(newCoords); },
            ApplyPersist: w => MoveSequential(w, panelId, movedCells, ids),
            RevertPersist: w => MoveSequential(w, panelId, oldCells, ids)));

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        Status = failed ? (_lastWriteRefusal ?? $"Moved {movedCells.Count} cell(s); some couldn't be saved — reconnect, then Save.") : $"Moved {movedCells.Count} cell(s).";
    }

    private static IEnumerable<(int Row, int Col)> Footprint(int row, int col, int spanWidth, int spanHeight)
    {
        // A span of zero or less counts as one. Width 2 and height 3 at (1,1) covers rows 1 to 3
        // and columns 1 to 2, which is six cells.
        for (var r = row; r < row + Math.Max(1, spanHeight); r++)
        {
            for (var c = col; c < col + Math.Max(1, spanWidth); c++)
            {
                yield return (r, c);
            }
        }
    }

    private void ReselectCoords(IReadOnlyList<(int Row, int Col)> coords)
    {
        Editor.ClearSelection();
        foreach (var (row, col) in coords)
        {
            Editor.Selected.Add((row, col));
        }
    }

    private static async Task MoveSequential(
        ILayoutEditorWriter w,
        Guid panelId,
        IReadOnlyList<EditorCell> cells,
        IReadOnlyList<Guid> movingIds)
    {
        // Sequential: each cell is written to its recorded position in turn.
        foreach (var cell in cells)
        {
            // The cells are written one at a time, awaiting each, and every request carries the
            // whole moving id set. MoveCellRequest takes the column before the row.
            await w.MoveCellAsync(new MoveCellRequest(cell.CellId, cell.Col, cell.Row, movingIds) { PanelId = panelId });
        }
    }

    /// <summary>Undoes the last editor operation (bounded by the per-layout history).</summary>
    public async Task UndoAsync()
    {
        if (RefusedByLive("Undo"))
        {
            return;
        }
        var op = _history.Undo();
        if (op is null)
        {
            Status = "Nothing to undo.";
            return;
        }

        // Undo mirrors an edit: the scene reverts first, then the persistence. The layout is
        // marked dirty even when the write fails.
        op.RevertScene();
        var failed = await SafePersist(op.RevertPersist);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        Status = failed ? (_lastWriteRefusal ?? "Undo: " + op.Label + "; some changes couldn't be saved — reconnect, then Save.") : "Undo: " + op.Label + ".";
    }

    /// <summary>Redoes the last undone editor operation.</summary>
    public async Task RedoAsync()
    {
        if (RefusedByLive("Redo"))
        {
            return;
        }
        var op = _history.Redo();
        if (op is null)
        {
            Status = "Nothing to redo.";
            return;
        }

        // Redo applies the scene first, then persists, the same order as the original edit.
        op.ApplyScene();
        var failed = await SafePersist(op.ApplyPersist);
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        Status = failed ? (_lastWriteRefusal ?? "Redo: " + op.Label + "; some changes couldn't be saved — reconnect, then Save.") : "Redo: " + op.Label + ".";
    }

    /// <summary>
    /// Applies a cell edit-dialog commit. Live refuses first; without a writer
    /// (offline) or an identified panel nothing is applied. The update is
    /// stamped with the active panel, applied to the scene, persisted, and
    /// recorded for undo/redo with its inverse built from the prior cell; a
    /// refusal is surfaced as the detail pane's validation summary.
    /// </summary>
    public async Task ApplyPropertyEditAsync(CellPropertyCommit commit)
    {
        if (RefusedByLive("Applying cell properties"))
        {
            return;
        }
        if (_writer is null)
        {
            return;
        }
        if (RefusedByPanelIdentity())
        {
            return;
        }

        var updated = commit.UpdatedCell;
        var prior = commit.PriorCell;
        // PanelId is stamped now, against the active panel.
        var request = commit.Request with { PanelId = _activePanelId };
        // The inverse is built from the prior cell before anything changes. Undo writes the prior
        // values back through the same update path.
        var inverse = UpdateRequestFor(prior, request);

        Editor.ApplyCells(new[] { updated });
        var persistTask = SafePersist(w => w.UpdateCellAsync(request));
        var failed = await persistTask;

        _history.Record(new EditorOperation(
            "edit cell",
            RevertScene: () => Editor.ApplyCells(new[] { prior }),
            ApplyScene: () => Editor.ApplyCells(new[] { updated }),
            ApplyPersist: w => w.UpdateCellAsync(request),
            RevertPersist: w => w.UpdateCellAsync(inverse)));

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        Status = failed ? (_lastWriteRefusal ?? "Cell update couldn't be saved — reconnect, then Save.") : "Cell updated.";
        // A successful update clears any earlier validation summary. A failed one shows the
        // writer's refusal, which may be null.
        Properties.ValidationSummary = failed ? _lastWriteRefusal : null;
    }

    /// <summary>
    /// Groups two or three signal heads of the selection onto ONE mast through
    /// <see cref="ILayoutEditorWriter.GroupSignalCellsAsync"/>, then finishes
    /// through the shared signal-group follow-up.
    /// </summary>
    public async Task GroupSelectedSignalsAsync(IReadOnlyList<EditorCell> cells)
    {
        if (RefusedByLive("Group signals"))
        {
            return;
        }
        if (_writer is null)
        {
            Status = "Editor is read-only offline.";
            return;
        }
        if (RefusedByPanelIdentity())
        {
            return;
        }

        // Non-signal cells in the selection are ignored. Only signal heads are sent to be grouped.
        var signalIds = cells
            .Where(c => c.Band == SwitchboardBand.Signal)
            .Select(c => c.CellId)
            .ToList();
        // Fewer than two heads is refused here. No upper limit is checked in this method.
        if (signalIds.Count < 2)
        {
            Status = "Select two or three signal heads to group into a mast.";
            return;
        }

        SignalGroupOpResult result;
        // The authoring scope covers only the grouping write. It is disposed before the follow-up
        // runs.
        using (BeginAuthoring())
        {
            result = await _writer.GroupSignalCellsAsync(_activePanelId, signalIds);
        }
        if (!result.Success)
        {
            Status = result.Error ?? "The signals couldn't be grouped.";
            return;
        }

        await AfterSignalGroupOpAsync(
            $"Grouped {signalIds.Count} signal heads onto one mast — Save to re-derive signal logic. Ungroup reverses this.");
    }
}
