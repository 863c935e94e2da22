/*
 * Paired railroad directions: east-west, north-south or up-down; an unset value defaults to
 * EastWest.
 */
namespace RenvaTor.Presentation.Placement;

public enum RailroadDirectionPair
{
    EastWest,
    NorthSouth,
    UpDown,
}
