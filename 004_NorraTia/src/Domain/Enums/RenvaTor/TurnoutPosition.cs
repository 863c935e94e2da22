namespace NorraTia.Domain.Enums.RenvaTor;

public enum TurnoutPosition
{
    /// <summary>
    /// Normal is zero, so an unset position reads as Normal.
    /// </summary>
    Normal,
    Reverse,
    Moving,
    Left,
    Right,

    /// <summary>A three-way turnout's legs: both points centred (the normal leg), the first points closed, the second points closed.</summary>
    CenterPoints,
    Points1Closed,
    Points2Closed
}
