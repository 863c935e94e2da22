namespace NorraTia.App.ViewModels;

/// <summary>An action the main menu can ask for.</summary>
public enum MainMenuAction
{
    Drive,
    StartSession,
    LayoutEditor,
    PanelEditor,
    LayoutLibrary,
    LayoutSetup,
    HardwareSetup,
    Settings,
    RolePanel,
    SwitchLayout,
    OpenFile,
    Login,
    Account,
    SignOut,
    About,
    Exit,
    OpenDrive,
    OpenSimulation,
    OpenResumeSession,
    OpenHardwareSetup,
    OpenLayoutLibrary,
    OpenLayoutEditor,
    OpenPanelEditor,
    OpenCtcDispatcher,
    OpenNodeCapability,
    OpenLayoutHealth,
    OpenSettings,
    OpenOpsReadiness,
    OpenRoster,
    OpenInventory,
    OpenBackshop,
    OpenCrewManagement,
    OpenMelraren,
    OpenOpsSessions,
    OpenRolePanel,
}

/// <summary>
/// One main-menu request: the action, and for <see cref="MainMenuAction.RolePanel"/> the role panel's key
/// (every other action carries a null key).
/// </summary>
public sealed record MainMenuActionRequest(MainMenuAction Action, string? RolePanelKey = null);
