namespace NorraTia.Domain.RenvaTor.CellConnections;

/// <summary>
/// The grid step each <see cref="CellDirection"/> leads to (columns grow east, rows grow south) and
/// the direction that points back.
/// </summary>
public static class ConnectionTable
{
    public static (int DCol, int DRow) DirectionOffset(CellDirection direction) => direction switch
    {
        CellDirection.N => (0, -1),
        CellDirection.NE => (1, -1),
        CellDirection.E => (1, 0),
        CellDirection.SE => (1, 1),
        CellDirection.S => (0, 1),
        CellDirection.SW => (-1, 1),
        CellDirection.W => (-1, 0),
        CellDirection.NW => (-1, -1),
        _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null),
    };

    public static CellDirection Opposite(CellDirection direction) => direction switch
    {
        CellDirection.N => CellDirection.S,
        CellDirection.NE => CellDirection.SW,
        CellDirection.E => CellDirection.W,
        CellDirection.SE => CellDirection.NW,
        CellDirection.S => CellDirection.N,
        CellDirection.SW => CellDirection.NE,
        CellDirection.W => CellDirection.E,
        CellDirection.NW => CellDirection.SE,
        _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null),
    };

    /// <summary>The direction turned clockwise by <paramref name="orientation"/> octants (45° each).</summary>
    public static CellDirection Rotate(CellDirection direction, int orientation) =>
        (CellDirection)((((int)direction + orientation) % 8 + 8) % 8);
}
