/*
 * Immutable records carry crew catalog entries, principals and assignments as plain data, with
 * value equality and no behaviour, shared state or required call order.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudCrewCatalogMember(
    Guid Id,
    string Name,
    string Callsign,
    int Status,
    bool IsAvailableForAssignment,
    ImmutableArray<string> QualifiedRoles,
    Guid? ActiveAssignmentId)
{
    /// <summary>
    /// Not a positional parameter, so it is left out of the constructor and Deconstruct and is set
    /// with an object initializer; it still counts in record equality.
    /// </summary>
    public Guid? UserId { get; init; }
}

public sealed record CloudCrewPrincipal(
    Guid PrincipalId,
    int PrincipalKind,
    Guid? CrewMemberId,
    Guid? NpcPersonaId,
    string Name,
    string Callsign,
    string Status,
    bool IsAvailable,
    ImmutableArray<string> QualifiedRoles,
    Guid? ActiveAssignmentId,
    string ReadinessMessage);

public sealed record CloudCrewAssignment(
    Guid Id,
    Guid? CrewMemberId,
    string CrewMemberName,
    Guid TrainId,
    int DccAddress,
    int Role,
    int Status,
    double DurationMinutes,
    int PrincipalKind,
    Guid? NpcPersonaId,
    string PrincipalDisplayName,
    bool AuthorityFencePending);
