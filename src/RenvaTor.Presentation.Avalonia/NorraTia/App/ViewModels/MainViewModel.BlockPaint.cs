/*
 * Adds the editor's store-writing actions to the main view model: ungrouping a signal mast,
 * reassigning signal aspect families, painting block brushes, creating and resizing panels, and
 * Save. The writing actions check in a fixed order before touching _writer: refusal while Live
 * first, then the offline check, and for panel-bound edits a panel-identity check. Each store call
 * then runs inside a BeginAuthoring scope. Structural edits and paint strokes write to the store
 * and rebuild every panel scene from the catalog through ReloadActiveLayoutAsync.
 * RecordCreateAsync instead applies cells locally first and records an undoable operation whose
 * closures replay the writes. IsDirty arms Save whenever a write landed, and SaveAsync clears it
 * only after graph derivation and a successful reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Application.RenvaTor.Painting;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Ungroup the multi-head signal mast containing the selected cell.
    /// The first selected guideline cell names the mast; signal logic re-derives on save.
    /// </summary>
    public async Task UngroupSelectedSignalAsync(IReadOnlyList<EditorCell> cells)
    {
        // Runs before the writer and panel checks, so a Live switchboard stops the ungroup before
        // anything else is looked at.
        if (RefusedByLive("Ungroup"))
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

        // Only the first Signal-band cell is used even when several are selected. The cast to
        // Guid? makes FirstOrDefault yield null rather than Guid.Empty when no signal cell is
        // present.
        Guid? head = cells
            .Where(static c => c.Band == SwitchboardBand.Signal)
            .Select(static c => (Guid?)c.CellId)
            .FirstOrDefault();
        if (head is null)
        {
            Status = "Select a multi-head signal mast to ungroup.";
            return;
        }

        SignalGroupOpResult result;
        // The authoring scope is disposed as soon as the awaited write returns, or if it throws. A
        // throw is not caught here and reaches the caller.
        using (BeginAuthoring())
        {
            result = await _writer.UngroupSignalMastAsync(_activePanelId, head.Value);
        }
        // A failed result keeps the editor as it is: no reload, no history change, and IsDirty is
        // left alone.
        if (!result.Success)
        {
            Status = result.Error ?? "The mast couldn't be ungrouped.";
            return;
        }

        // A success reloads the scenes, clears undo and arms Save through the shared helper.
        await AfterSignalGroupOpAsync("Ungrouped the mast into single-head signals — Save to re-derive signal logic.");
    }

    /// <summary>
    /// Reassign the selected guideline signals to a family of
    /// <paramref name="aspectCount"/> aspects, one signal at a time.
    /// </summary>
    public async Task SetSignalAspectFamilyAsync(IReadOnlyList<EditorCell> cells, int aspectCount)
    {
        if (RefusedByLive("Setting a signal aspect family"))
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

        // Distinct drops duplicate cell ids, so a signal selected twice is reassigned once and
        // counted once in targets.Count.
        var targets = cells.Where(static c => c.Band == SwitchboardBand.Signal)
                           .Select(static c => c.CellId).Distinct().ToList();
        if (targets.Count == 0)
        {
            Status = "Select a signal to set its aspect family.";
            return;
        }

        var changed = 0;
        string? firstError = null;
        // Signals are reassigned one at a time, each in its own authoring scope. A failure doesn't
        // stop the rest, and only the first error text is kept for the status line.
        foreach (var target in targets)
        {
            SignalGroupOpResult result;
            using (BeginAuthoring())
            {
                result = await _writer.ReassignSignalAspectFamilyAsync(
                    _activePanelId, target, aspectCount);
            }
            if (result.Success)
            {
                changed++;
            }
            else
            {
                firstError ??= result.Error;
            }
        }

        // If no signal changed, nothing was written, so the editor is not reloaded and Save is not
        // armed.
        if (changed == 0)
        {
            Status = firstError ?? "The signal's aspect family couldn't be changed.";
            return;
        }

        // Example: three targets with two successes gives "2 signals set to 4-aspect — Save to
        // re-derive signal logic. 1 skipped: " followed by the first error.
        var skipped = targets.Count - changed;
        var noun = changed == 1 ? "signal" : "signals";
        var message = $"{changed} {noun} set to {aspectCount}-aspect — Save to re-derive signal logic.";
        if (skipped > 0)
        {
            message += $" {skipped} skipped: {firstError ?? "not reassignable"}";
        }
        await AfterSignalGroupOpAsync(message);
    }

    /// <summary>
    /// After a signal-group structure edit (ungroup or aspect-family
    /// reassignment): refresh the editor from the store, drop the undo
    /// history and arm Save.
    /// </summary>
    private async Task AfterSignalGroupOpAsync(string status)
    {
        // With no open document the id is Guid.Empty. The && then skips the reload entirely, and
        // reloaded stays false.
        var layoutId = _document?.LayoutId ?? Guid.Empty;
        // Refresh FIRST, and only then drop the stack.
        var reloaded = layoutId != Guid.Empty && await ReloadActiveLayoutAsync(layoutId);
        // The undo stack is cleared and Save is armed whether or not the reload worked. The status
        // only says the view may be stale.
        _history.Clear();
        IsDirty = true;
        Status = reloaded
            ? status
            : status + " (The editor couldn't refresh — reopen the layout.)";
    }

    /// <summary>
    /// Paint mode is derived only from ArmedBrush, so setting ArmedBrush to null is what leaves
    /// paint mode.
    /// </summary>
    public bool IsPaintMode => ArmedBrush is not null;

    public string ArmedBrushDescription => ArmedBrush?.Description ?? string.Empty;

    /// <summary>
    /// The same Edit-mode test backs the command's CanExecute and the checks inside the methods. A
    /// direct call outside Edit mode therefore does nothing either.
    /// </summary>
    private bool PaintAuthoringIsAvailable() => Editor.Mode == SwitchboardDisplayMode.Edit;

    private bool CanSelectBlockBrush() => PaintAuthoringIsAvailable();

    /// <summary>
    /// Arm a block brush, or disarm when <paramref name="brush"/> is
    /// <see langword="null"/> or can't be selected. Only available in Edit mode.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectBlockBrush))]
    public void SelectBlockBrush(PaintBrush? brush)
    {
        if (!PaintAuthoringIsAvailable())
        {
            return;
        }

        // A brush that BlockBrushes.Select rejects is treated like null: the current brush is
        // disarmed instead of being kept.
        if (brush is null || !BlockBrushes.Select(brush))
        {
            DisarmBlockBrush();
            return;
        }

        // Exclusive with the element palette: an armed brush is the one tool.
        Palette.SelectedElement = null;
        // ArmedBrush takes BlockBrushes.Selected rather than the argument, so it mirrors what the
        // brush set actually holds.
        ArmedBrush = BlockBrushes.Selected;
    }

    [RelayCommand]
    public void DisarmBlockBrush()
    {
        // Both the brush set and ArmedBrush are cleared, which keeps IsPaintMode false and the
        // description empty.
        BlockBrushes.Disarm();
        ArmedBrush = null;
    }

    /// <summary>Step the block brush selection in the given direction.</summary>
    public void StepBlockBrush(int direction)
    {
        if (!PaintAuthoringIsAvailable())
        {
            return;
        }

        // When Step reports no change, the palette selection and ArmedBrush stay exactly as they
        // were.
        if (BlockBrushes.Step(direction))
        {
            Palette.SelectedElement = null;
            ArmedBrush = BlockBrushes.Selected;
        }
    }

    /// <summary>
    /// Clears the panel id that owns the current cell notices together with the notices themselves.
    /// </summary>
    private void RetirePaintReport()
    {
        _paintReportPanelId = Guid.Empty;
        Editor.CellNotices.Clear();
    }

    /// <summary>
    /// Persist one paint stroke block by block, then annotate each cell with
    /// its outcome and summarise the stroke on the status line.
    /// </summary>
    public async Task HandlePaintStrokeAsync(PaintStrokeRequest stroke)
    {
        // Runs before any early return, so the previous stroke's notices are gone even when this
        // stroke is empty, refused or offline.
        RetirePaintReport();

        if (stroke is null || stroke.Cells.Count == 0)
        {
            return;
        }
        if (RefusedByLive("Painting a block's classification"))
        {
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty); // drop the optimistic drag colour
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

        // Planning only sorts cells into writes and refusals and fixes the target panel. Nothing
        // is stored until the loop below.
        var plan = _paintTool.Plan(Editor, _activePanelId, stroke.Brush, stroke.Cells);
        var strokePanelId = plan.PanelId;  // the panel this stroke was AIMED at

        // Refusals the layer turned away before any write — decommissioned track,
        // which arrives verdicted as NothingToPaint and needs no classification.
        var notices = new Dictionary<(int Row, int Col), CellNotice>();
        // Notices are keyed by (Row, Col), so a later notice for the same coordinate replaces an
        // earlier one.
        foreach (var refusal in plan.Refusals)
        {
            notices[(refusal.Row, refusal.Col)] = new CellNotice(PaintOutcomeKind.NothingToPaint, refusal.Reason);
        }

        // There are three tallies: stored writes, refused writes, and writes with no verdict.
        // No-verdict writes are listed rather than annotated at once, because their wording
        // depends on the final written count.
        var written = 0;
        var refusedWrites = 0;
        var noVerdict = new List<(int Row, int Col, string BlockLabel)>();

        // Each write lands alone, one after the other.
        foreach (var write in plan.Writes)
        {
            // Writes are awaited one by one, and each outcome comes back already classified. The
            // helper converts exceptions into Refused or Failed outcomes instead of throwing.
            var outcome = await PersistPaintWriteAsync(write);
            if (outcome.Applied)
            {
                written++;
                continue;
            }

            // Failed carries "no verdict on this block" — a distinct wording
            // and a distinct tally, never grouped with a genuine refusal.
            if (outcome.Kind == PaintOutcomeKind.Failed)
            {
                noVerdict.Add((write.Row, write.Col, write.BlockLabel));
                continue;
            }

            refusedWrites++;
            // A refused write overwrites any earlier notice at that coordinate with the refusal's
            // reason.
            notices[(write.Row, write.Col)] = new CellNotice(PaintOutcomeKind.Refused, outcome.Reason);
        }

        // One inconclusive write must not discard the writes that worked —
        // they ARE persisted, and the no-verdict wording says so.
        foreach (var (row, col, blockLabel) in noVerdict)
        {
            // Example: the first write gets no verdict and the second is painted. written ends at
            // 1, so DescribeNoVerdict receives true even for the earlier block, which is why these
            // notices wait until the loop is done.
            notices[(row, col)] = new CellNotice(
                PaintOutcomeKind.Failed,
                BlockPaintRefusalText.DescribeNoVerdict(blockLabel, written > 0));
        }

        if (!PaintStrokeIsStillOn(strokePanelId))
        {
            // The writes above awaited, so the painter may have switched panels
            // while they ran.
            DiscardPaintStrokeCompletion(written);
            return;
        }

        // If nothing was stored, there is no reload and IsDirty is left unchanged. Only the
        // notices and status are produced.
        if (written > 0)
        {
            // A stroke that persisted anything re-fetches the layout to repaint
            // the real state.
            var layoutId = _document?.LayoutId ?? Guid.Empty;
            if (layoutId != Guid.Empty)
            {
                await ReloadActiveLayoutAsync(layoutId);
                // The reload awaits, so the painter can switch panels while it
                // runs: the reports belong to the panel the stroke was painted onto.
                if (!PaintStrokeIsStillOn(strokePanelId))
                {
                    DiscardPaintStrokeCompletion(written);
                    return;
                }
            }
            // IsDirty is NOT a reload outcome — the panel paints what was
            // WRITTEN, and a failed reload rolls the view back, not the store.
            IsDirty = true;
        }

        // Notices are built in a local dictionary and published only here, after both panel checks
        // have passed. A stroke that ended on another panel therefore never annotates the current
        // one.
        Editor.CellNotices.Clear();
        foreach ((var (row, col), var notice) in notices)
        {
            Editor.CellNotices[(row, col)] = notice;
        }

        // The reports were annotated onto THIS panel's scene.
        _paintReportPanelId = strokePanelId;

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        // The decommissioned count passed in is the number of plan refusals, i.e. coordinates
        // turned away before any write.
        Status = PaintStrokeStatus(
            stroke.Brush, written, refusedWrites, noVerdict.Count, plan.Refusals.Count,
            plan.DarkTerritoryTarget);
    }

    /// <summary>
    /// A stroke whose plan carries Guid.Empty never counts as still on, so its report is always
    /// discarded.
    /// </summary>
    private bool PaintStrokeIsStillOn(Guid strokePanelId) =>
        strokePanelId != Guid.Empty && _activePanelId == strokePanelId;

    /// <summary>
    /// The stroke's panel is no longer shown: its reports are dropped, but
    /// writes that landed still arm Save.
    /// </summary>
    private void DiscardPaintStrokeCompletion(int written)
    {
        // Only the Save arming survives; the notices were already retired when the stroke began.
        if (written > 0)
        {
            IsDirty = true;
        }
    }

    private async Task<PaintOutcome> PersistPaintWriteAsync(BlockPaintWrite write)
    {
        // With no writer the write is classed as Failed (no verdict) rather than Refused, with
        // wording that claims nothing else was saved.
        if (_writer is null)
        {
            return PaintOutcome.Failed(BlockPaintRefusalText.DescribeNoVerdict(write.BlockLabel, false), null);
        }

        using (BeginAuthoring())
        {
            try
            {
                // A true result means Painted. False means Refused with a fixed sentence naming
                // the block, because the writer gave no reason.
                return await _writer.UpdateCellAsync(write.Request)
                    ? PaintOutcome.Painted()
                    : PaintOutcome.Refused(
                        write.BlockLabel + " could not be painted: the layout refused the write, it was not stored, and no reason came back with the refusal.",
                        null);
            }
            catch (Exception ex) when (BlockPaintRefusalText.IsAuthorityRefusal(ex))
            {
                return PaintOutcome.Refused(
                    BlockPaintRefusalText.Describe(write.BlockLabel, ex, Editor.CoordinateOf), null);
            }
            catch (Exception ex)
            {
                ((ILogger)(_logger ?? NullLogger<MainViewModel>.Instance)).LogWarning(
                    ex,
                    "Paint write reached no verdict for block {BlockLabel} at column {Col}, row {Row}",
                    write.BlockLabel, write.Col, write.Row);
                // The flag is false here. HandlePaintStrokeAsync later replaces this notice with
                // one built from the stroke's real written count.
                return PaintOutcome.Failed(BlockPaintRefusalText.DescribeNoVerdict(write.BlockLabel, false), null);
            }
        }
    }

    /// <summary>
    /// Builds up to four sentences joined by spaces. Example: brush label "Main", written 3,
    /// refusedWrites 1 and the rest zero gives "Main painted on 3 blocks. 1 block refused the
    /// write; the reason is shown at each one."
    /// </summary>
    private static string PaintStrokeStatus(
        PaintBrush brush, int written, int refusedWrites, int noVerdict, int decommissioned, bool? darkTerritoryTarget)
    {
        var parts = new List<string>(4);
        if (written > 0)
        {
            var blocks = $"block{(written == 1 ? string.Empty : "s")}";
            // A non-null dark-territory target replaces the brush sentence. For example, true with
            // written 2 gives "Dark territory turned on across 2 blocks."
            parts.Add(darkTerritoryTarget is { } turnedOn
                ? $"Dark territory turned {(turnedOn ? "on" : "off")} across {written} {blocks}."
                : $"{brush.Label} painted on {written} {blocks}.");
        }
        if (refusedWrites > 0)
        {
            parts.Add($"{refusedWrites} block{(refusedWrites == 1 ? string.Empty : "s")} refused the write; " +
                "the reason is shown at each one.");
        }
        if (noVerdict > 0)
        {
            // The extra sentence that painted blocks are saved is added only when at least one
            // write landed alongside the failures.
            parts.Add($"{noVerdict} block{(noVerdict == 1 ? string.Empty : "s")} got no verdict: the " +
                $"write did not reach the layout, so paint {(noVerdict == 1 ? "it" : "them")} again." +
                (written > 0 ? " The blocks that were painted are saved." : string.Empty));
        }
        if (decommissioned > 0)
        {
            parts.Add($"{decommissioned} coordinate{(decommissioned == 1 ? string.Empty : "s")} carry " +
                "decommissioned track, which needs no block and no class.");
        }

        // When every count is zero, for example a plan with no writes and no refusals, the
        // fallback sentence is used.
        return parts.Count != 0 ? string.Join(" ", parts) : "Nothing to paint there.";
    }

    /// <summary>
    /// An update that puts <paramref name="c"/> back as it is now; the track
    /// class is only carried when <paramref name="forward"/> touched it.
    /// </summary>
    private UpdateCellRequest UpdateRequestFor(EditorCell c, UpdateCellRequest forward)
    {
        // Example: if forward sets TrackClass and c currently has none, the result carries
        // TrackClass null and ClearTrackClass true, so the class is cleared. If forward touched
        // neither, both stay unset and the class is left alone.
        var touchesClass = forward.TrackClass.HasValue || forward.ClearTrackClass;
        return new UpdateCellRequest(c.CellId)
        {
            PanelId = _activePanelId,
            Name = c.Name,
            DccAddress = c.DccAddress,
            TrackClass = touchesClass ? c.TrackClass : null,
            ClearTrackClass = touchesClass && !c.TrackClass.HasValue,
            ConfigJson = c.ConfigJson,
            Orientation = c.Orientation,
            SpanWidth = c.SpanWidth,
            SpanHeight = c.SpanHeight,
            IsBlockSegment = c.IsBlockSegment,
            Elevation = c.Elevation,
            ZIndex = c.ZIndex,
        };
    }

    private async Task RecordCreateAsync(IReadOnlyList<EditorCell> cells, string label)
    {
        // Nothing is applied or recorded when the writer, the active panel or the cells are
        // missing.
        if (_writer is null || _activePanelId == Guid.Empty || cells.Count == 0)
        {
            return;
        }

        var creates = cells.Select(CreateRequestFor).ToList();
        var ids = cells.Select(static c => c.CellId).ToList();
        // The panel id is captured now, so the undo delete closure targets the panel the cells
        // were created on even if the active panel changes later.
        var panelId = _activePanelId;
        Func<ILayoutEditorWriter, Task> persistCreate = w => CreateSequential(w, creates);
        Func<ILayoutEditorWriter, Task> persistDelete = w => DeleteSequential(w, panelId, ids);

        // The local scene is updated before the store write, and the operation is recorded even
        // when persisting failed. Undo and redo both reapply the local change and call a persist
        // closure.
        Editor.ApplyCells(cells);
        var failed = await SafePersist(persistCreate);
        _history.Record(new EditorOperation(
            label,
            () => Editor.ApplyCells(cells),
            () => Editor.RemoveCells(ids),
            persistCreate,
            persistDelete));
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        // A worded refusal from SafePersist takes the place of the generic partial-failure text.
        Status = failed
            ? _lastWriteRefusal ?? label + " — some changes couldn't be saved."
            : label + ".";
    }

    // A cell read back from the catalog carries its code but no element type id; the palette's map gives it.
    private CreateCellRequest CreateRequestFor(EditorCell c) =>
        new(_activePanelId, c.Col, c.Row, c.Band,
            c.ElementTypeId != 0 ? c.ElementTypeId : _elementTypeIdsByCode.GetValueOrDefault(c.Code), c.Orientation)
        {
            CellId = c.CellId,
            Elevation = c.Elevation,
            ZIndex = c.ZIndex,
            SpanWidth = c.SpanWidth,
            SpanHeight = c.SpanHeight,
            IsBlockSegment = c.IsBlockSegment,
            Name = c.Name,
            DccAddress = c.DccAddress,
            TrackClass = c.TrackClass,
            GraphNodeId = c.GraphNodeId,
            ConfigJson = c.ConfigJson,
        };

    /// <summary>
    /// Run a write against the store. Returns <see langword="true"/> when the
    /// write failed; a refusal the native side put into words is kept in
    /// <see cref="_lastWriteRefusal"/> for the status line.
    /// </summary>
    private async Task<bool> SafePersist(Func<ILayoutEditorWriter, Task> persist)
    {
        // With no writer this reports success, so the caller shows no failure message.
        if (_writer is null)
        {
            return false;
        }

        using (BeginAuthoring())
        {
            // Cleared for each persist, so the status never shows a refusal left over from an
            // earlier write.
            _lastWriteRefusal = null;
            try
            {
                await persist(_writer);
                return false;
            }
            catch (Exception ex) when (RefusalSentence(ex) is { Length: > 0 } sentence)
            {
                _lastWriteRefusal = sentence;
                // A session-lock refusal additionally triggers the diagram-lock handling, after
                // the sentence has been kept.
                if (IsSessionLockRefusal(ex))
                {
                    OnDiagramLockRefusal();
                }
                return true;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Walks the exception chain. Example: an AggregateException holding an exception whose
    /// InnerException is a NativeCatalogRefusedException yields that refusal's message. A chain
    /// with no such exception ends at null.
    /// </summary>
    private static string? RefusalSentence(Exception? error) => error switch
    {
        null => null,
        NativeCatalogRefusedException refused => refused.Message,
        AggregateException aggregate => aggregate.InnerExceptions
            .Select(RefusalSentence)
            .FirstOrDefault(static sentence => !string.IsNullOrEmpty(sentence)),
        _ => RefusalSentence(error.InnerException),
    };

    /// <summary>
    /// All deletes finish before any create starts.
    /// </summary>
    private static async Task RunSequential(
        ILayoutEditorWriter w, Guid panelId, IReadOnlyList<Guid> deletes, IReadOnlyList<CreateCellRequest> creates)
    {
        await DeleteSequential(w, panelId, deletes);
        await CreateSequential(w, creates);
    }

    private static async Task DeleteSequential(ILayoutEditorWriter w, Guid panelId, IReadOnlyList<Guid> ids)
    {
        // Each delete is awaited before the next, so the first one that throws stops the remaining
        // deletes and propagates.
        foreach (var id in ids)
        {
            await w.DeleteCellAsync(panelId, id);
        }
    }

    private static async Task CreateSequential(ILayoutEditorWriter w, IReadOnlyList<CreateCellRequest> creates)
    {
        foreach (var create in creates)
        {
            // Likewise, a throwing create stops the rest. Creates stored before it stay stored.
            await w.CreateCellAsync(create);
        }
    }

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task AddPanel() => CreatePanelAsync($"Panel {Panels.Count + 1}");

    public async Task CreatePanelAsync(string name)
    {
        if (RefusedByLive("Adding a panel"))
        {
            return;
        }
        if (_writer is null)
        {
            Status = "Editor is read-only offline.";
            return;
        }

        var layoutId = _document?.LayoutId ?? Guid.Empty;
        if (layoutId == Guid.Empty)
        {
            Status = "Open a layout before adding a panel.";
            return;
        }

        Guid panelId;
        try
        {
            using (BeginAuthoring())
            {
                panelId = await _writer.CreatePanelAsync(
                    new CreatePanelRequest(layoutId, name, Panels.Count, 80, 40, 80));
            }
        }
        catch (Exception ex)
        {
            // With no refusal sentence in the exception chain, the generic text is shown and no
            // panel is added.
            Status = RefusalSentence(ex) ?? "Couldn't create the panel.";
            return;
        }

        var panel = new EditorPanelModel(
            panelId, name, Panels.Count, 40, 80, 80,
            Array.Empty<EditorCellModel>(), true, null, false, false);
        // The new panel's scene is stored under its id before the panel joins Panels and becomes
        // active.
        _panelScenes[panelId] = TrackEditorScene.FromModel(panel.ToScene());
        Panels.Add(panel);
        OnPropertyChanged(nameof(HasMultiplePanels));
        ActivePanel = panel;
        Status = $"Created panel '{name}'.";
    }

    public async Task ResizeActivePanelAsync(int gridWidth, int gridHeight)
    {
        if (RefusedByLive("Resizing the panel"))
        {
            return;
        }
        if (_writer is null || _activePanelId == Guid.Empty)
        {
            return;
        }
        // Sizes are validated before any store call. Example: 0×5 is rejected with the status text
        // and nothing changes.
        if (gridWidth < 1 || gridHeight < 1)
        {
            Status = "Panel size must be at least 1×1.";
            return;
        }

        try
        {
            using (BeginAuthoring())
            {
                // The store is resized first. The local scene is rebuilt only if that call returns
                // without throwing.
                await _writer.UpdatePanelDimensionsAsync(_activePanelId, gridWidth, gridHeight);
            }
        }
        catch (Exception ex)
        {
            Status = RefusalSentence(ex) ?? "Couldn't resize the panel.";
            return;
        }

        var cells = Editor.AllCells().ToList();
        // Only each cell's Row and Col are compared with the new bounds. Example: resizing to 10×5
        // keeps a cell at row 4, column 9 and drops one at row 5, column 2.
        var kept = cells.Where(c => c.Row < gridHeight && c.Col < gridWidth).ToList();
        var dropped = cells.Where(c => c.Row >= gridHeight || c.Col >= gridWidth).ToList();

        var scene = new TrackEditorScene(gridHeight, gridWidth, Editor.CellSize);
        scene.ApplyCells(kept);
        _panelScenes[_activePanelId] = scene;
        // The old scene is replaced outright, so the undo stack is cleared along with it.
        _history.Clear();
        Editor = scene;

        // Cells outside the new bounds are removed from the store one by one;
        // a delete that fails doesn't stop the rest.
        var resizedPanelId = _activePanelId;
        var failedDeletes = 0;
        foreach (var cell in dropped)
        {
            using (BeginAuthoring())
            {
                try
                {
                    // Deletes use the id captured before the loop, so a panel switch during the
                    // awaits doesn't redirect them.
                    await _writer.DeleteCellAsync(resizedPanelId, cell.CellId);
                }
                catch
                {
                    failedDeletes++;
                }
            }
        }

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        // Example: 3 dropped cells with 1 failed delete reports "1 of 3 out-of-bounds cell(s)
        // couldn't be removed".
        Status = failedDeletes > 0
            ? $"Resized panel to {gridWidth}×{gridHeight}, but {failedDeletes} of {dropped.Count} out-of-bounds cell(s) couldn't be removed from the layout — reopen the layout."
            : dropped.Count > 0
            ? $"Resized panel to {gridWidth}×{gridHeight} ({dropped.Count} out-of-bounds cell(s) removed)."
            : $"Resized panel to {gridWidth}×{gridHeight}.";
    }

    [RelayCommand(CanExecute = nameof(CanAuthor))]
    private Task Save() => SaveAsync();

    /// <summary>
    /// Save: re-derive the layout's operational graph, then reload the editor
    /// from the store.
    /// </summary>
    public async Task SaveAsync()
    {
        if (RefusedByLive("Save"))
        {
            return;
        }
        if (_writer is null)
        {
            Status = "Editor is read-only offline.";
            return;
        }

        var layoutId = _document?.LayoutId ?? Guid.Empty;
        if (layoutId == Guid.Empty)
        {
            Status = "Open a layout before saving.";
            return;
        }

        GraphDeriveResult result;
        using (BeginAuthoring())
        {
            try
            {
                // Any exception from derivation ends Save with IsDirty unchanged.
                result = await _writer.DeriveGraphAsync(layoutId);
            }
            catch
            {
                Status = "Couldn't save — graph re-derivation failed. Reconnect and try again.";
                return;
            }
        }

        // Checked after the derivation await, because Live may have started while it ran. In that
        // case the editor is not reloaded and IsDirty stays set.
        if (_liveActive)
        {
            Status = "Saved, but the editor did not reload: the switchboard entered Live while the layout graph was being rebuilt. Leave Live and reopen the layout to see the rebuilt track.";
            return;
        }
        if (!result.Success)
        {
            Status = "Save failed: " + (result.Error ?? "the operational graph couldn't be derived") + ".";
            return;
        }

        // The save notice is taken before the reload but appears in the status only when the
        // reload succeeds.
        var saveNotice = _writer.TakeSaveNotice(layoutId);
        if (await ReloadActiveLayoutAsync(layoutId))
        {
            // IsDirty is cleared only on this path, after both derivation and reload have
            // succeeded.
            IsDirty = false;
            Status = $"Saved. Graph: {result.NodeCount} node(s), {result.EdgeCount} edge(s), {result.CellsPatched} cell(s) patched."
                + (saveNotice is null ? string.Empty : " " + saveNotice);
        }
        else
        {
            Status = "Graph derived, but the editor couldn't refresh — reconnect and Save again.";
        }
    }

    /// <summary>
    /// Re-read the layout from the catalog and rebuild every panel's scene,
    /// keeping the previously active panel when it is still there.
    /// </summary>
    private async Task<bool> ReloadActiveLayoutAsync(Guid layoutId)
    {
        if (_editorCatalog is null)
        {
            return false;
        }

        // The active panel id is captured before any state changes, so the same panel can be
        // selected again afterwards.
        var previousPanelId = _activePanelId;
        EditorDocumentModel? document;
        try
        {
            document = await _editorCatalog.GetDocumentAsync(layoutId);
        }
        catch
        {
            return false;
        }

        // A null document or one with no panels returns false and leaves the current document,
        // scenes and panels untouched.
        if (document?.Panels is not { Count: > 0 })
        {
            return false;
        }

        // From here the old state is replaced. Panels without a PanelId are still added to Panels
        // but get no entry in _panelScenes.
        _document = document;
        _panelScenes.Clear();
        _unidentifiedPanelScenes.Clear();
        Panels.Clear();
        foreach (var panel in document.Panels)
        {
            if (panel.PanelId is { } panelId)
            {
                _panelScenes[panelId] = TrackEditorScene.FromModel(panel.ToScene());
            }
            Panels.Add(panel);
        }

        // Falls back to the first panel when the previously active one is not in the reloaded
        // document.
        ActivePanel = Panels.FirstOrDefault(p => p.PanelId == previousPanelId) ?? Panels[0];
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
