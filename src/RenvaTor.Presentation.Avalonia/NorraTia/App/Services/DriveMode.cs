/*
 * Holds value sets with no behaviour: four enums and one static class of seven string constants.
 */
namespace NorraTia.App.Services;

public enum CtcDriveKind
{
    None,
    Simulation,
    Physical
}

public enum CtcDriveNextStep
{
    None,
    OpenHardwareSetup,
    OpenRunPage,
    OpenSimulation
}

public enum DriveRunState
{
    NotRunning,
    Starting,
    Running,
    Stopping
}

public static class DriveSignalControl
{
    public const string Rules = "rules";
    public const string Route = "route";
    public const string Automation = "automation";
    public const string HeldByYou = "held-by-you";
    public const string Held = "held";
    public const string Rule = "rule";
    public const string Manual = "manual";
}

/// <summary>
/// LocalSim comes first, so a default or uninitialised value of this enum reads as LocalSim rather
/// than PhysicalUnavailable.
/// </summary>
public enum DispatchPlaneSourceKind
{
    LocalSim,
    PhysicalLive,
    PhysicalUnavailable
}
