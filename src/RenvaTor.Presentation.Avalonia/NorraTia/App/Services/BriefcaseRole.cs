namespace NorraTia.App.Services;

/// <summary>Where the desktop's briefcase of layouts lives.</summary>
public enum BriefcaseRole
{
    Cloud,
    ConnectedCache,
    Offline,
    AirGapped,
}
