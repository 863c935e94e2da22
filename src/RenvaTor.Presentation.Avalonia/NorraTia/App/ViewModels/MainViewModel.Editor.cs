/*
 * Editor actions on the panel layout: resizing a block along its track and rotating cells. Both
 * stop early when RefusedByLive or RefusedByPanelIdentity says so, or when there is no writer.
 * Otherwise they work out the new cells, apply them to Editor straight away, write each one
 * through SafePersist, and record it in _history between BeginTransaction and CommitTransaction.
 * Each record holds a local redo and undo plus a server redo and undo write. Resizing also re-fits
 * turnouts that the block's old or new footprint touches. Both then raise SceneRefreshRequested,
 * set IsDirty and update Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Resize one block along its track, clamped at the track end and at a
    /// neighboring block, then re-fit every switch that overlaps its old or
    /// new bounds. Every change is recorded inside one history transaction.
    /// </summary>
    public async Task ResizeBlockAsync(TrackEditor.Model.EditorCell cell,
        int newSpanWidth, int newSpanHeight)
    {
        // The live check runs before the writer check, so a live refusal takes precedence over the
        // offline read-only message.
        if (RefusedByLive("Resizing a block")) return;
        if (_writer is null) { Status = "Editor is read-only offline."; return; }
        if (RefusedByPanelIdentity()) return;

        var (width, height) = BlockGeometryRules.Normalize(newSpanWidth, newSpanHeight);
        // The orientation follows the normalized spans, so only the long axis is clamped. A 3 x 1
        // request is horizontal and clamps columns; a 1 x 3 request is vertical and clamps rows.
        var horizontal = height <= width; // a 1 x 1 block is horizontal

        // Growing one axis must not cross into another block.
        var cells = Editor.AllCells().ToList();
        int span;
        if (horizontal)
        {
            // The first predicate asks whether any cell lies at that column in the block's own
            // row. The second asks whether any cell lies at that column in another row. Clamping
            // starts from a span of 1.
            var fit = BlockGeometryRules.ClampSpanToTrack(cell.Col, 1, width,
                column => cells.Any(c => c.Col == column && c.Row == cell.Row),
                column => cells.Any(c => c.Col == column && c.Row != cell.Row));
            span = fit.LongAxisSpan;
        }
        else
        {
            var fit = BlockGeometryRules.ClampSpanToTrack(cell.Row, 1, height,
                row => cells.Any(c => c.Col == cell.Col && c.Row == row),
                row => cells.Any(c => c.Col != cell.Col && c.Row == row));
            span = fit.LongAxisSpan;
        }

        // For example, width 5 is requested and the track allows 3: span is 3, clamped is true,
        // and width becomes 3. The short axis keeps its normalized value.
        var requested = horizontal ? width : height;
        var clamped = span != requested;
        if (horizontal) width = span; else height = span;

        // Unchanged after clamping: redraw the block as it was and stop.
        var resized = cell with { SpanWidth = width, SpanHeight = height };
        // Math.Max(1, …) treats a stored span of 0 as 1. A resize to 1 x 1 of a cell stored as 0 x
        // 0 is therefore unchanged and writes nothing.
        if (resized.SpanWidth == Math.Max(1, cell.SpanWidth)
            && resized.SpanHeight == Math.Max(1, cell.SpanHeight))
        {
            Editor.ApplyCells([cell]);
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            Status = clamped ? "Block resize clamped back — no track / a neighboring block there." : Status;
            return;
        }

        // Every switch overlapping the block's footprint before or after the
        // resize, re-fitted to the resized block.
        var switches = cells
            .Where(c => c.Band is SwitchboardBand.Turnout)
            .Where(c =>
            {
                // A switch in the footprint's own column is tested on rows, and any other switch
                // on columns, using half-open ranges. For example, a switch at column 4 with width
                // 2 covers [4,6), and a footprint at column 2 with width 3 covers [2,5). Since 4 <
                // 5, they overlap.
                bool Hits((int Column, int Row, int Width, int Height) f) => c.Col == f.Column
                    ? Math.Max(c.Row, f.Row) < Math.Min(c.Row + Math.Max(1, c.SpanHeight), f.Row + f.Height)
                    : Math.Max(c.Col, f.Column) < Math.Min(c.Col + Math.Max(1, c.SpanWidth), f.Column + f.Width);
                // Testing the old footprint too catches switches the block shrinks away from, so
                // those are re-fitted as well.
                return Hits(BlockGeometryRules.Footprint(cell))
                    || Hits(BlockGeometryRules.Footprint(resized));
            })
            .Select(c =>
            {
                var refit = BlockGeometryRules.RefitSwitch(c, resized);
                // Only CoveredBlockIds and SlaveCount come from the refit. The prior cell is kept
                // so the undo can restore it.
                return (prior: c, updated: c with { CoveredBlockIds = refit.CoveredBlockIds, SlaveCount = refit.SlaveCount });
            })
            .ToList();

        // The panel id is captured once, so later undo and redo writes go to this panel even if
        // _activePanelId changes.
        var panelId = _activePanelId;
        _history.BeginTransaction();
        Editor.ApplyCells([resized]);
        // The local change is applied before the write. A failed write does not roll it back; it
        // only sets failed, which changes the final Status.
        var failed = await SafePersist(writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(cell.CellId)
        {
            PanelId = panelId,
            Row = resized.Row, Col = resized.Col,
            SpanWidth = resized.SpanWidth, SpanHeight = resized.SpanHeight,
        }));
        // The arguments are, in order: local redo, local undo, server redo, server undo. The undo
        // write sends the cell's raw stored spans, not the Math.Max values.
        _history.Record(new EditorOperation("resize block",
            () => Editor.ApplyCells([resized]),
            () => Editor.ApplyCells([cell]),
            writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(cell.CellId)
            {
                PanelId = panelId,
                Row = resized.Row, Col = resized.Col,
                SpanWidth = resized.SpanWidth, SpanHeight = resized.SpanHeight,
            }),
            writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(cell.CellId)
            {
                PanelId = panelId,
                Row = cell.Row, Col = cell.Col,
                SpanWidth = cell.SpanWidth, SpanHeight = cell.SpanHeight,
            })));
        foreach (var (prior, updated) in switches)
        {
            Editor.ApplyCells([updated]);
            // Switch writes carry spans, SlaveCount and CoveredBlockIds but no Row or Col, because
            // re-fitting never moves a switch. Failures accumulate into failed.
            failed |= await SafePersist(writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(prior.CellId)
            {
                PanelId = panelId,
                SpanWidth = updated.SpanWidth, SpanHeight = updated.SpanHeight,
                SlaveCount = updated.SlaveCount,
                CoveredBlockIds = updated.CoveredBlockIds,
            }));
            _history.Record(new EditorOperation("resize block",
                () => Editor.ApplyCells([updated]),
                () => Editor.ApplyCells([prior]),
                writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(prior.CellId)
                {
                    PanelId = panelId,
                    SpanWidth = updated.SpanWidth, SpanHeight = updated.SpanHeight,
                    SlaveCount = updated.SlaveCount,
                    CoveredBlockIds = updated.CoveredBlockIds,
                }),
                writer => writer.UpdateCellAsync(new TrackEditor.Model.UpdateCellRequest(prior.CellId)
                {
                    PanelId = panelId,
                    SpanWidth = prior.SpanWidth, SpanHeight = prior.SpanHeight,
                    SlaveCount = prior.SlaveCount,
                    CoveredBlockIds = prior.CoveredBlockIds,
                })));
        }
        _history.CommitTransaction();
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        // IsDirty is set even when a write failed, because the local layout changed either way.
        IsDirty = true;
        var resolvedLength = horizontal ? width : height;
        Status = !failed
            ? clamped
                ? $"Block resized to {resolvedLength} cell(s) — clamped at the track end / neighboring block. Save to re-derive."
                : $"Block resized to {resolvedLength} cell(s). Save to re-derive."
            : "Block resize couldn't be fully saved — reconnect, then Save.";
    }

    /// <summary>
    /// Rotate one or more selected cells one orientation step (of eight).
    /// The per-cell writes are recorded inside one history transaction, so a
    /// whole selection undoes as a unit.
    /// </summary>
    public async Task RotateCellsOnlineAsync(IReadOnlyList<TrackEditor.Model.EditorCell> cells)
    {
        if (RefusedByLive("Rotate")) return;
        if (_writer is null || cells.Count == 0) return;
        if (RefusedByPanelIdentity()) return;

        _history.BeginTransaction();
        foreach (var cell in cells)
        {
            // The step wraps after eight orientations: 7 becomes 0.
            var rotated = cell with { Orientation = (byte)((cell.Orientation + 1) % 8) };
            var forwardReq = new TrackEditor.Model.UpdateCellRequest(cell.CellId)
            {
                PanelId = _activePanelId,
                Orientation = rotated.Orientation,
            };
            var inverseReq = new TrackEditor.Model.UpdateCellRequest(cell.CellId)
            {
                PanelId = _activePanelId,
                Orientation = cell.Orientation,
            };
            Editor.ApplyCells([rotated]);
            // Each cell is written before the next one is rotated, so a large selection makes one
            // round trip per cell.
            await SafePersist(writer => writer.UpdateCellAsync(forwardReq));
            _history.Record(new EditorOperation("rotate cell",
                () => Editor.ApplyCells([rotated]),
                () => Editor.ApplyCells([cell]),
                writer => writer.UpdateCellAsync(forwardReq with { Orientation = rotated.Orientation }),
                writer => writer.UpdateCellAsync(inverseReq with { Orientation = cell.Orientation })));
        }
        _history.CommitTransaction();
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
        IsDirty = true;
        Status = $"Rotated {cells.Count} cell(s).";
    }
}
