namespace NorraTia.Domain.Enums;

/// <summary>
/// Era/timeframe for panel mimic coloring.
/// </summary>
public enum RailroadEra
{
    /// <summary>
    /// Values start at 1, so default(RailroadEra) is 0 and matches no member.
    /// </summary>
    EarlySteam = 1,
    LateSteam = 2,
    Transition = 3,
    Modern = 4,
    Current = 5,
}
