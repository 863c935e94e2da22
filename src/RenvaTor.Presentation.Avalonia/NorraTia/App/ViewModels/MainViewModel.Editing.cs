/*
 * Turns a finished draw into placed cells. Each placement is mapped to an element type, block
 * markers are refitted over the track beneath them, and an armed unplaced device is bound to the
 * first new cell. The editor's cells change first, then the batch is written through the layout
 * writer, and one history step is recorded that holds both the editor-side changes and the forward
 * and inverse writer calls. When nothing can be placed or the device is refused, the draw is
 * rolled back from the draw's prior cells and the saved track cells.
 */
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.Application.RenvaTor;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.ViewModels;

/// <summary>Placing drawn elements on the layout — a partial of
/// <see cref="MainViewModel"/>.</summary>
public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Places the drawn elements and persists them as one undoable step. A block
    /// marker is fitted over the track beneath it; an armed unplaced device is
    /// bound to the first placed cell.
    /// </summary>
    public async Task CommitPlacementsAsync(DrawResult result)
    {
        if (RefusedByLive("Placing an element")) return;
        // With no writer, no active panel or an empty draw, the method returns before touching the
        // editor or the status.
        if (_writer == null || _activePanelId == Guid.Empty || result.Placements.Count == 0) return;

        var newCells = new List<EditorCell>();
        var creates = new List<CreateCellRequest>();
        var replacedIds = new List<Guid>();
        // The track cells a block marker flagged, as they stood before, so undo can put them back.
        var unflaggedTrack = new List<EditorCell>();
        int skipped = 0;
        int noTrack = 0;

        // Track means geometry, turnout or crossing cells, looked up in Editor.AllCells() only;
        // BlockAt below also scans the cells gathered so far in this draw.
        bool TrackAt(int col, int row) =>
            Editor.AllCells().Any(c =>
                c.Band is SwitchboardBand.TrackGeometry or SwitchboardBand.Turnout or SwitchboardBand.Crossing
                && c.Col == col && c.Row == row);

        foreach (EditorPlacement p in result.Placements)
        {
            // A code with no known element type is counted and left out of the create batch.
            if (!_elementTypeIdsByCode.TryGetValue(p.Code, out int elementTypeId))
            {
                skipped++;
                continue;
            }

            EditorCell cell = new EditorCell(p.CellId, p.Row, p.Col, p.Band, p.Code, p.Orientation)
            {
                ElementTypeId = elementTypeId,
            };

            if (p.Code == "block-marker")
            {
                // A block sits over track, never beside it or on another block.
                bool BlockAt(int col, int row) =>
                    Editor.AllCells().Concat(newCells).Any(c => c.CellId != p.CellId
                        && DetectionBandRoles.IsBlockOccupancyMarker(c.Band, c.Code, c.IsBlockSegment)
                        && col >= c.Col && col < c.Col + Math.Max(1, c.SpanWidth)
                        && row >= c.Row && row < c.Row + Math.Max(1, c.SpanHeight));

                // No plan means the marker cannot sit here, so its preview is dropped and counted
                // for the "no track" message.
                if (BlockGeometryRules.PlanPlacement(p.Col, p.Row, TrackAt, BlockAt) is not { } plan)
                {
                    Editor.RemoveCellsById([p.CellId]);
                    noTrack++;
                    continue;
                }

                // The preview is removed because the marker is added again at the planned position
                // and size.
                Editor.RemoveCellsById([p.CellId]);
                var (planCol, planRow, planWidth, planHeight) = plan;
                cell = cell with { Col = planCol, Row = planRow, SpanWidth = planWidth, SpanHeight = planHeight };
                newCells.Add(cell);
                creates.Add(CreateRequestFor(cell) with { FlagUnderlyingAsBlockSegment = true });
                // The track cells inside the planned rectangle are captured before they are
                // flagged, so rollback and undo can restore them as they were.
                var underBlock = Editor.AllCells()
                    .Where(c => c.Band is SwitchboardBand.TrackGeometry or SwitchboardBand.Turnout or SwitchboardBand.Crossing)
                    .Where(c => c.Col >= planCol && c.Col < planCol + planWidth
                        && c.Row >= planRow && c.Row < planRow + planHeight)
                    .ToList();
                unflaggedTrack.AddRange(underBlock);
                Editor.ApplyCells(underBlock.Select(c => c with { IsBlockSegment = true }).ToList());
                if (p.ReplacesCellId is { } replacedBlockId) replacedIds.Add(replacedBlockId);
            }
            else
            {
                newCells.Add(cell);
                creates.Add(CreateRequestFor(cell));
                if (p.ReplacesCellId is { } replacedId) replacedIds.Add(replacedId);
            }
        }

        if (newCells.Count == 0)
        {
            // Nothing is placed, so the draw is taken back: the previews go and the cells they replaced return.
            Editor.RemoveCellsById(result.Placements.Select(p => p.CellId).ToList());
            Editor.ApplyCells(result.PriorCells);
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            // The "no track" hint appears only when every failure was track-related. For example,
            // two refused markers plus one unknown code give "Nothing placed (1 unknown type
            // skipped)".
            Status = noTrack > 0 && skipped == 0
                ? "No track here — place track first, then add a block over it."
                : $"Nothing placed ({skipped} unknown type skipped).";
            return;
        }

        UnplacedHardwareObject? boundToUnplaced = UnplacedTray?.Armed;
        if (boundToUnplaced is not null)
        {
            if (RefuseUnplacedPlacement(boundToUnplaced, newCells) is { } refusal)
            {
                // A refused device undoes the whole draw: new cells go, the cells they replaced
                // come back and the track under a block loses its flag.
                Editor.RemoveCellsById(newCells.Select(c => c.CellId).ToList());
                Editor.ApplyCells(result.PriorCells);
                Editor.ApplyCells(unflaggedTrack);
                SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
                Status = refusal;
                UnplacedTray!.PlacementRefused(refusal);
                return;
            }

            // Both lists are appended in the same order, so index 0 of newCells and index 0 of
            // creates describe the same cell.
            newCells[0] = newCells[0] with
            {
                GraphNodeId = boundToUnplaced.TargetId,
                Name = boundToUnplaced.Name,
                DccAddress = boundToUnplaced.Address,
            };
            creates[0] = creates[0] with
            {
                GraphNodeId = boundToUnplaced.TargetId,
                Name = boundToUnplaced.Name,
                DccAddress = boundToUnplaced.Address,
            };
        }

        Editor.ApplyCells(newCells);
        IReadOnlyList<EditorCell> priors = result.PriorCells;
        List<CreateCellRequest> priorCreates = priors.Select(CreateRequestFor).ToList();
        Guid panelId = _activePanelId;                  // snapshot — survives a reconnect

        // Forward deletes the replaced cells and then creates the new ones. Inverse deletes the
        // created cells by id and re-creates the prior cells.
        Func<ILayoutEditorWriter, Task> forward = w => RunSequential(w, panelId, replacedIds, creates);
        Func<ILayoutEditorWriter, Task> inverse = w =>
            RunSequential(w, panelId, creates.Select(c => c.CellId!.Value).ToList(), priorCreates);

        // The history step is recorded even when the write fails, so the editor-side change can
        // still be undone.
        bool writeFailed = await SafePersist(forward);

        // Redo re-flags the track, reapplies the cells and marks the device placed. Undo removes
        // the cells, restores the prior cells and the unflagged track, and returns the device to
        // the tray.
        _history.Record(new EditorOperation(
            $"draw {newCells.Count} cell(s)",
            () =>
            {
                Editor.ApplyCells(unflaggedTrack.Select(c => c with { IsBlockSegment = true }).ToList());
                Editor.ApplyCells(newCells);
                if (boundToUnplaced is not null) UnplacedTray?.Placed(boundToUnplaced);
            },
            () =>
            {
                Editor.RemoveCellsById(newCells.Select(c => c.CellId).ToList());
                Editor.ApplyCells(priors);
                Editor.ApplyCells(unflaggedTrack);
                if (boundToUnplaced is not null) UnplacedTray?.Returned(boundToUnplaced);
            },
            forward,
            inverse));
        IsDirty = true;

        // A refusal message from the writer takes precedence over the generic failure text.
        Status = writeFailed
            ? _lastWriteRefusal ?? $"Placed {newCells.Count} cell(s); some couldn't be saved — reconnect, then re-draw or Save."
            : skipped > 0
                ? $"Placed {newCells.Count} cell(s) ({skipped} unknown type skipped). Save to derive the graph."
                : $"Placed {newCells.Count} cell(s). Save to derive the graph.";

        if (boundToUnplaced is not null)
        {
            // On a failed write, the tray reports a refusal even though the cells stay in the
            // editor and in history. On success, the device is marked placed and its row selection
            // is cleared.
            if (writeFailed)
            {
                UnplacedTray!.PlacementRefused(_lastWriteRefusal ?? Status);
            }
            else
            {
                UnplacedTray!.Placed(boundToUnplaced);
                UnplacedTray.SelectedRow = null;
            }
        }
    }
}
