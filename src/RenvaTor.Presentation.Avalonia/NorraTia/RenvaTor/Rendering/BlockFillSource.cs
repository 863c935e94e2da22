/*
 * Groups the fill rules into standard, authored, token, unknown-occupancy and edit-chrome cases;
 * the members carry implicit values numbered from zero in declaration order.
 */
namespace NorraTia.RenvaTor.Rendering;

/// <summary>Which rule chose a block's fill colour.</summary>
public enum BlockFillSource
{
    StandardClear,
    StandardOccupied,
    StandardReserved,
    ReservedTrainColour,
    AuthoredFree,
    AuthoredOccupied,
    AuthoredReserved,
    AuthoredOutOfService,
    OutOfServiceToken,
    DarkTerritoryToken,
    UnknownOccupancy,
    EditChrome,
}
