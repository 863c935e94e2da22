namespace NorraTia.App.Services;

/// <summary>A persisted learn session's state; the member names are the learn protocol's session states.</summary>
public enum HardwareLearnSessionState
{
    Active,
    Completed,
    Aborted,
    Expired,
}
