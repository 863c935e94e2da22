namespace NorraTia.App.ViewModels;

/// <summary>One main-menu destination: its action, label, whether it is shown and enabled, and a role panel's key.</summary>
public sealed record MainMenuItem(
    MainMenuAction Action,
    string Label,
    bool IsVisible = true,
    bool IsEnabled = true,
    string? RolePanelKey = null)
{
    /// <summary>The request this destination asks the menu for.</summary>
    public MainMenuActionRequest Request => new(Action, RolePanelKey);
}
