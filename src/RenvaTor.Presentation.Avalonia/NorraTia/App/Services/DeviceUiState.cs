namespace NorraTia.App.Services;

/// <summary>Which panels are shown and what closing the window does.</summary>
public sealed record DeviceUiState(bool LayoutsPanelVisible, bool ElementsPanelVisible, CloseChoice? OnClose = null)
{
    /// <summary>
    /// Both panels are shown, and no close choice is stored.
    /// </summary>
    public static DeviceUiState Default { get; } = new(true, true);
}
