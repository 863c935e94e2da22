namespace RenvaTor.Runtime.Core;

internal enum BlockNodeKind
{
    /// <summary>
    /// Zero is Block, so a default node kind is a plain block.
    /// </summary>
    Block = 0,
    Staging = 1,
    Station = 2,
    EngineHouse = 3,
    Industry = 4,
    Turntable = 5,
    TransferTable = 6,
    // Kinds the occupancy rules name; the runtime definition reader maps no graph node to them yet.
    Bridge = 7,
    Switchbox = 8,
    Siding = 9,
}
