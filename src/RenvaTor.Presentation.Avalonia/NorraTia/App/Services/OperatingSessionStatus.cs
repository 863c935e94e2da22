namespace NorraTia.App.Services;

/// <summary>An operating session's status; the values are the catalog's status codes, the names its display labels.</summary>
public enum OperatingSessionStatus
{
    Scheduled,
    Active,
    Paused,
    Completed,
}
