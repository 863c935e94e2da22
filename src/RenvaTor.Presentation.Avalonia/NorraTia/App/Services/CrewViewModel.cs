using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>One live-crew row, passthrough of the roster union's People/Positions frame — the server owns every computation this surface shows.</summary>
public sealed record CrewMember(
    Guid Id,
    string Name,
    string Callsign,
    CrewStatus Status,
    bool IsAvailable,
    IReadOnlyList<string> QualifiedRoles,
    Guid? ActiveAssignmentId,
    CrewAssignmentPrincipalKind PrincipalKind = CrewAssignmentPrincipalKind.Human,
    Guid? CrewMemberId = null,
    Guid? NpcPersonaId = null,
    string? ReadinessMessage = null,
    Guid? UserId = null,
    bool IsSignedInUser = false)
{
    /// <summary>
    /// Every kind other than Npc, including any kind added later, shows as "Human".
    /// </summary>
    public string PrincipalLabel => PrincipalKind == CrewAssignmentPrincipalKind.Npc ? "NPC" : "Human";
}

/// <summary>Server caller-eligibility verdict for the current caller.
/// The client never infers this verdict — the server emits it.</summary>
public sealed record CrewCallerEligibility(
    bool HasLiveRow,
    bool IsEligible,
    string Reason);
