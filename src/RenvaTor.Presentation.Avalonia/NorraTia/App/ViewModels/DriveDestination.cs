namespace NorraTia.App.ViewModels;

/// <summary>Where the drive screen's controls can send the operator.</summary>
public enum DriveDestination
{
    LayoutEditor,
    HardwareSetup,
    LayoutLibrary,
}
