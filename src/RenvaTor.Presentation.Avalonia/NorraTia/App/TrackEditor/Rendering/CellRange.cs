namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// Inclusive grid-cell bounds. Shared by the cell painter (dirty region) and
/// the viewport (visible range) so both speak the same coordinate space.
/// </summary>
public readonly record struct CellRange(int MinRow, int MinCol, int MaxRow, int MaxCol)
{
    /// <summary>The one canonical empty-range value.</summary>
    public static CellRange Empty => new(0, 0, -1, -1);

    /// <summary>
    /// Any inverted axis counts as empty, not only the Empty value.
    /// </summary>
    public bool IsEmpty => MaxRow < MinRow || MaxCol < MinCol;

    public int RowCount => IsEmpty ? 0 : MaxRow - MinRow + 1;

    public int ColCount => IsEmpty ? 0 : MaxCol - MinCol + 1;

    /// <summary>
    /// An empty range has a zero count because RowCount and ColCount are zero.
    /// </summary>
    public int Count => RowCount * ColCount;

    /// <summary>
    /// Bounds are inclusive on both ends. An empty range contains nothing.
    /// </summary>
    public bool Contains(int row, int col) =>
        !IsEmpty && row >= MinRow && row <= MaxRow && col >= MinCol && col <= MaxCol;
}
