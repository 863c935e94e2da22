namespace NorraTia.Application.RenvaTor.CellRendering;

/// <summary>The live state a block cell is filled for in operate mode.</summary>
public enum BlockDisplayState
{
    Clear,
    Reserved,
    /// <summary>Occupancy is not known, but a train is reported in the block.</summary>
    GhostOccupied,
    Confirmed,
    OutOfService,
    Unknown,
}
