namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>A block's occupancy as the board shows it.</summary>
public enum BlockOccupancy
{
    Unknown,
    Clear,
    Occupied,
}
