namespace NorraTia.App.ViewModels;

/// <summary>
/// Where the first-connection banner of Hardware Setup stands. Hidden, the default, shows no
/// banner; Idle offers the search.
/// </summary>
public enum FirstConnectionPhase
{
    Hidden,
    Idle,
    Searching,
    Found,
    NotFound,
    Connecting,
}
