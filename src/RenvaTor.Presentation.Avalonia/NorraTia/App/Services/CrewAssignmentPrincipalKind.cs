namespace NorraTia.App.Services;

/// <summary>Who holds a crew assignment: a human, a crew-board member, or an NPC persona.</summary>
public enum CrewAssignmentPrincipalKind
{
    Human,
    Crew,
    Npc,
}
