using System;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Omitting the trailing arguments gives a human assignment with no persona, so CanPair is true;
/// DisplayName falls back to "Crew" only when both names are null.
/// </summary>
public sealed record CrewAssignment(
    Guid Id,
    Guid? CrewMemberId,
    string? CrewMemberName,
    Guid TrainId,
    int DccAddress,
    CrewRole Role,
    CrewAssignmentStatus Status,
    double DurationMinutes,
    CrewAssignmentPrincipalKind PrincipalKind = CrewAssignmentPrincipalKind.Human,
    Guid? NpcPersonaId = null,
    string? PrincipalName = null)
{
    /// <summary>
    /// True only for human crew assignments. NPC and automatic-system
    /// assignments cannot be paired.
    /// </summary>
    public bool CanPair => PrincipalKind == CrewAssignmentPrincipalKind.Human;

    /// <summary>
    /// Human-facing name for the assignment: the principal name when set,
    /// otherwise the crew member's name, otherwise "Crew".
    /// </summary>
    public string DisplayName => PrincipalName ?? CrewMemberName ?? "Crew";
}
