/*
 * Authority levels numbered 0 (Observer) to 3 (Controller), travel direction (Forward 0, Reverse
 * 1), operating modes and session richness.
 */
namespace NorraTia.Domain.Enums.RenvaTor;

public enum AuthorityLevel
{
    Observer = 0,
    Operator = 1,
    Supervisor = 2,
    Controller = 3
}

public enum Direction
{
    Forward = 0,
    Reverse = 1
}

public enum EOperatingMode
{
    Normal,
    RestrictedSpeed,
    Switching,
    Hostler,
    Coupling,
    Demo,
    Maintenance
}

public enum SessionRichness
{
    Arcade,
    OperatingSession
}
