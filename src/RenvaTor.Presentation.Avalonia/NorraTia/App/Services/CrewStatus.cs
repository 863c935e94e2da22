namespace NorraTia.App.Services;

/// <summary>A crew member's duty status; the values are the catalog's wire codes 0 to 4.</summary>
public enum CrewStatus
{
    Available = 0,
    OnDuty = 1,
    OffDuty = 2,
    Rest = 3,
    Unavailable = 4,
}
