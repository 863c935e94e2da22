namespace NorraTia.App.Services;

/// <summary>Where a hardware detection run is.</summary>
public enum HardwareDetectionPhase
{
    Running,
    Complete,
}
