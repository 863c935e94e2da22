namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>The position of a crossing gate as the board shows it (part of a cell's render identity).</summary>
public enum GatePosition
{
}
