using System.Collections.Generic;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// The authority rows touched by one side (before or after) of an
/// offline crew authority mutation.
/// </summary>
public sealed record OfflineCrewAuthorityDelta(
    IReadOnlyList<OfflineCrewMemberSnapshot> Members,
    IReadOnlyList<OfflineCrewAssignmentSnapshot> Assignments,
    IReadOnlyList<OfflineNpcPersonaSnapshot> NpcPersonas);
