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
    OpenResumeSession,
    OpenCtcDispatcher,
    OpenNodeCapability,
    OpenLayoutHealth,
    OpenOpsReadiness,
    OpenRoster,
    OpenInventory,
    OpenBackshop,
    OpenCrewManagement,
    OpenMelraren,
    OpenOpsSessions,
    // The surfaces register under these names and the root navigates under the shorter ones: the same actions.
    OpenDrive = Drive,
    OpenSimulation = StartSession,
    OpenHardwareSetup = HardwareSetup,
    OpenLayoutLibrary = LayoutLibrary,
    OpenLayoutEditor = LayoutEditor,
    OpenPanelEditor = PanelEditor,
    OpenSettings = Settings,
    OpenRolePanel = RolePanel,
}

/// <summary>
/// One main-menu request: the action, and for <see cref="MainMenuAction.RolePanel"/> the role panel's key
/// (every other action carries a null key).
/// </summary>
public sealed record MainMenuActionRequest(MainMenuAction Action, string? RolePanelKey = null);
