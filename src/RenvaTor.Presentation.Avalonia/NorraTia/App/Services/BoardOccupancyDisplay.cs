using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// What a block's current occupancy reads as on the operator-facing board.
///
/// <para>Three states and no more: <b>Occupied</b> – something on it;
/// <b>Clear</b> – confirmed empty; <b>Unknown</b> – no confirmation.
/// Unknown is neither of the others.</para>
/// </summary>
public static class BoardOccupancyDisplay
{
    public static BlockOccupancy Of(CtcBlockOccupancy block)
        => block.OccupancyUnknown
            ? BlockOccupancy.Unknown
            : (block.IsOccupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear);
}
