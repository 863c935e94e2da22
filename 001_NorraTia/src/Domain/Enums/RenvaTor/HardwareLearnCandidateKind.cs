namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// What a learned hardware candidate is; the member names are the learn protocol's kind names.
/// Zero is Sensor, the default candidate kind.
/// </summary>
public enum HardwareLearnCandidateKind
{
    Sensor = 0,
    Turnout = 1,
    Locomotive = 2,
    Signal = 3,
    Accessory = 4,
}
