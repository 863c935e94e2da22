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
    Points2Closed,

    /// <summary>No report of the position has been had.</summary>
    Unknown,

    /// <summary>The command stations' own names for the two legs: each is the same value as Normal or Reverse.</summary>
    Closed = Normal,
    Thrown = Reverse,
    Straight = Normal,
    Diverging = Reverse,
    Forward = Normal
}
