namespace NorraTia.Domain.RenvaTor.CellConnections;

/// <summary>One of the eight directions a cell connects to a neighbour.</summary>
public enum CellDirection
{
    N,
    NE,
    E,
    SE,
    S,
    SW,
    W,
    NW,
}
