namespace NorraTia.App.Services;

/// <summary>The state of one crew assignment as the catalog reports it (a wire code).</summary>
public enum CrewAssignmentStatus
{
    Active,
    Released,
}
