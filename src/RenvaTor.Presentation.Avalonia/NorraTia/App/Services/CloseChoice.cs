namespace NorraTia.App.Services;

/// <summary>What the desktop does on close, as the device remembers it.</summary>
public enum CloseChoice
{
    Ask,
    Close,
}
