/*
 * Compares two occupancy snapshots, reporting whether occupancy flipped and labelling the later
 * state unknown, occupied or clear.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record BlockOccupancyChange(BlockOccupancyState Before, BlockOccupancyState After)
{
    internal bool OccupancyChanged => Before.Occupied != After.Occupied;
    internal string TriggerDetail => After.Known switch
    {
        false => "unknown",
        true when After.Occupied => "occupied",
        true => "clear"
    };
}
