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
    Right
}
