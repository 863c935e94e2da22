using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Builds and applies drag-draw against the shared scene — the conversion
/// seam is the only place an <see cref="EditorPlacement"/> becomes an
/// <see cref="EditorCell"/>.
/// </summary>
public sealed class SceneDrawTool
{
    private readonly CellPlacementPlanner _planner = new();

    /// <summary>Computes placements without applying them.</summary>
    public IReadOnlyList<EditorPlacement> Plan(
        TrackEditorScene scene, ElementTypeView? armed, byte armedOrientation,
        (int Row, int Col) start, (int Row, int Col) end)
    {
        // With no scene there is nothing to plan against, so the result is empty.
        if (scene is null) return Array.Empty<EditorPlacement>();
        var result = new List<EditorPlacement>();
        if (start.Row == end.Row && start.Col == end.Col)
        {
            // A single click places one element at the start cell (otherwise the
            // tool is dead without a drag).
            if (armed is null) return Array.Empty<EditorPlacement>();
            // A click always claims the clicked cell, so any existing cell there is recorded as
            // replaced.
            AddPlacement(scene, result, start.Col, start.Row, armed.Code,
                armed.Band, armedOrientation, replaces: true);
            return result;
        }
        // The planner gets a detached copy of every scene cell, so its view of the grid stays
        // fixed while placements are built.
        var snapshot = scene.AllCells()
            .Select(c => new EditorCellModel(c.CellId, c.Row, c.Col, c.Band, c.Code, c.Orientation))
            .ToList();
        foreach (var (col, row, res) in _planner.PlanDragToDraw(
            start.Col, start.Row, end.Col, end.Row, snapshot, preserveOrder: true))
        {
            AddPlacement(scene, result, col, row, res.ElementTypeCode,
                res.Band, res.Orientation, res.ReplacesExisting);
        }
        return result;
    }

    /// <summary>Plan + mutate the scene as one edit.</summary>
    public DrawResult Apply(
        TrackEditorScene scene, ElementTypeView? armed, byte armedOrientation,
        (int Row, int Col) start, (int Row, int Col) end)
    {
        var planned = Plan(scene, armed, armedOrientation, start, end);
        // An empty plan returns before touching the scene, so a null scene, an unarmed click or a
        // drag planning nothing leaves no edit behind.
        if (planned.Count == 0)
            return new DrawResult(planned, Array.Empty<EditorCell>());
        var undone = new List<EditorCell>();
        foreach (var p in planned)
        {
            // Undo needs each cell's previous content, so the old cells are read before ApplyCells
            // overwrites them; empty targets add nothing to the undo list.
            var old = scene.CellAt(p.Row, p.Col);
            if (old is not null) undone.Add(old.Value);
        }
        scene.ApplyCells(planned.Select(ToCell).ToList());
        return new DrawResult(planned, undone);
    }

    /// <summary>The single placement->cell conversion seam.</summary>
    public static EditorCell ToCell(EditorPlacement p) =>
        new(p.CellId, p.Row, p.Col, p.Band, p.Code, p.Orientation);

    private static void AddPlacement(
        TrackEditorScene scene, List<EditorPlacement> placements,
        int col, int row, string code,
        SwitchboardBand band, byte orientation, bool replaces)
    {
        var existing = scene.CellAt(row, col);
        // Every placement gets a fresh CellId; ReplacesCellId is set only when replacement is
        // requested and a cell already sits at that position.
        placements.Add(new EditorPlacement(
            Col: col, Row: row, Code: code, Band: band, Orientation: orientation,
            CellId: Guid.NewGuid(),
            ReplacesCellId: replaces && existing is not null ? existing.Value.CellId : null));
    }
}
