namespace NorraTia.App.Services;

/// <summary>How far hardware detection may go: not at all, listening only, or with active probes.</summary>
public enum HardwareDetectionMode
{
    None,
    PassiveOnly,
    Full,
}
