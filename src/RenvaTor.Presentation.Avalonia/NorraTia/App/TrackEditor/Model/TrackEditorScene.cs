using System.Text.Json;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// The grid a track-editor or operating panel draws: its size, the cells by position, the live
/// state of each cell, the selection, the lined route and the per-cell notices. Edit and live
/// surfaces share it; <see cref="Mode"/> tells which one it is drawn for.
/// </summary>
public sealed class TrackEditorScene
{
    private readonly Dictionary<(int Row, int Col), EditorCell> _cells = new();
    private readonly Dictionary<Guid, CellDynamicState> _states = new();

    public TrackEditorScene(int panelRows, int panelColumns, int panelSize)
    {
        Rows = panelRows;
        Cols = panelColumns;
        CellSize = panelSize;
    }

    public int Rows { get; }
    public int Cols { get; }
    public int CellSize { get; }

    /// <summary>Edit (authoring) or Live (operating); new scenes start in Edit.</summary>
    public SwitchboardDisplayMode Mode { get; set; } = SwitchboardDisplayMode.Edit;

    public bool HideVirtualSignals { get; set; }
    public bool CompactSignalGlyphs { get; set; } = true;
    public bool FlagmenEditModeOnly { get; set; }
    public bool TextLabelPlates { get; set; }

    /// <summary>Selected grid positions.</summary>
    public HashSet<(int Row, int Col)> Selected { get; } = new();

    /// <summary>Positions of the route currently lined on the panel.</summary>
    public HashSet<(int Row, int Col)> RouteHighlight { get; } = new();

    /// <summary>The graph node ids the live feed reports as blocks; empty until a live snapshot arrives.</summary>
    public HashSet<Guid> BlockNodeIds { get; set; } = new();

    /// <summary>Notices shown on single cells, by position.</summary>
    public Dictionary<(int Row, int Col), CellNotice> CellNotices { get; } = new();

    public int CellCount => _cells.Count;

    /// <summary>A scene from its model, every cell restyled from its block config.</summary>
    public static TrackEditorScene FromModel(EditorSceneModel model)
    {
        var scene = new TrackEditorScene(model.Rows, model.Cols, model.CellSize)
        {
            CompactSignalGlyphs = model.CompactSignalGlyphs,
            FlagmenEditModeOnly = model.FlagmenEditModeOnly,
            TextLabelPlates = model.TextLabelPlates,
        };
        scene.ApplyCells(model.Cells.Select(c => new EditorCell(c.CellId, c.Row, c.Col, c.Band, c.Code, c.Orientation) { GraphNodeId = c.GraphNodeId, Name = c.Name }));
        return scene;
    }

    /// <summary>An empty placeholder grid of the given size, shown until a real panel loads.</summary>
    public static TrackEditorScene CreateSynthetic(int panelRows, int panelColumns, int panelSize)
        => new(panelRows, panelColumns, panelSize);

    public static bool IsBlockObject(in EditorCell cell) => BlockObjectRule.IsBlockObject(in cell);

    public static EditorCell WithBlockRenderProjection(in EditorCell cell) => BlockRenderProjection.Apply(in cell);

    /// <summary>Every cell, row by row and column by column.</summary>
    public IReadOnlyList<EditorCell> AllCells()
        => _cells.OrderBy(p => p.Key.Row).ThenBy(p => p.Key.Col).Select(p => p.Value).ToList();

    public EditorCell? CellAt(int row, int col)
        => _cells.TryGetValue((row, col), out var cell) ? cell : null;

    public bool InBounds(EditorCell cell)
        => cell.Row >= 0 && cell.Col >= 0 && cell.Row < Rows && cell.Col < Cols;

    /// <summary>The grid position of a cell, or null when no cell has that id.</summary>
    public (int Row, int Col)? CoordinateOf(Guid cellId)
    {
        foreach (var (position, cell) in _cells)
        {
            if (cell.CellId == cellId) return position;
        }
        return null;
    }

    /// <summary>
    /// Puts the cells in place: a cell with an id already in the scene moves to its new position,
    /// and a cell replaces whatever sits at its position. Each is restyled from its block config.
    /// </summary>
    public void ApplyCells(IEnumerable<EditorCell> cells)
    {
        foreach (var cell in cells)
        {
            if (CoordinateOf(cell.CellId) is { } old) _cells.Remove(old);
            if (_cells.TryGetValue((cell.Row, cell.Col), out var replaced) && replaced.CellId != cell.CellId)
                _states.Remove(replaced.CellId);
            _cells[(cell.Row, cell.Col)] = WithBlockRenderProjection(in cell);
        }
    }

    public void RemoveCellsById(IEnumerable<Guid> ids)
    {
        var gone = ids.ToHashSet();
        foreach (var (position, cell) in _cells.Where(p => gone.Contains(p.Value.CellId)).ToList())
        {
            _cells.Remove(position);
            _states.Remove(cell.CellId);
            Selected.Remove(position);
            CellNotices.Remove(position);
        }
    }

    public void RemoveCells(IEnumerable<Guid> ids) => RemoveCellsById(ids);

    /// <summary>Sets the live state a cell shows.</summary>
    public void SetCell(EditorCell cell, CellDynamicState state) => _states[cell.CellId] = state;

    /// <summary>The live state of a cell; the default (nothing live) when none was set.</summary>
    public CellDynamicState StateOf(EditorCell cell)
        => _states.TryGetValue(cell.CellId, out var state) ? state : default;

    public void ClearSelection() => Selected.Clear();

    /// <summary>The cells at the selected positions, row by row.</summary>
    public IReadOnlyList<EditorCell> SelectedObjects()
        => AllCells().Where(c => Selected.Contains((c.Row, c.Col))).ToList();

    /// <summary>
    /// The direction, in degrees clockwise from east (screen axes, y down), from the cell at
    /// (col, row) towards (towardCol, towardRow); null when both are the same position.
    /// </summary>
    public static float? StackAngleDeg(int col, int row, int towardCol, int towardRow)
    {
        if (col == towardCol && row == towardRow) return null;
        var degrees = Math.Atan2(towardRow - row, towardCol - col) * 180.0 / Math.PI;
        return (float)((degrees + 360.0) % 360.0);
    }

    /// <summary>
    /// For a stacked signal head (a config with a <c>headExtension</c> object), the base cell it
    /// joins: its anchor position. False for any other config or an anchor off the grid.
    /// </summary>
    public static bool TryReadStackedJoin(string? configJson, int anchorCol, int anchorRow, out int baseCol, out int baseRow)
    {
        baseCol = anchorCol;
        baseRow = anchorRow;
        if (string.IsNullOrWhiteSpace(configJson) || anchorCol < 0 || anchorRow < 0) return false;
        try
        {
            using var document = JsonDocument.Parse(configJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("headExtension", out var head)
                && head.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
