using System;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// Wire shape of RenvaTor crew_assignment row.
/// The assignment is an immutable dispatch snapshot: link to the crew member
/// without copying roster status, plus the certification/rail-type evidence
/// locked at assignment time. Handoff assignments also carry the handoff's
/// HOS limit and payload hash.
/// </summary>
public sealed record OfflineCrewAssignmentSnapshot(
    Guid Id,
    string PublicId,
    Guid OrganizationId,
    Guid? CrewMemberId,
    Guid? CrewUserId,
    Guid? ConnectedThrottleId,
    Guid? OpsSessionId,
    Guid? HandoffId,
    Guid? ReplacesAssignmentId,
    Guid? AuthorizedByAssignmentId,
    string? HandoffPayloadHash,
    int? HandoffHosLimitMinutes,
    string? TerritoryCode,
    string? QualificationEvidenceJson,
    Guid TrainId,
    int DccAddress,
    Guid? ConnectionId,
    string Role,
    Guid? AssignedByUserId,
    DateTime AssignedAtUtc,
    DateTime? ReleasedAtUtc,
    Guid? CrewChangePointId,
    string Status,
    string? StatusReason,
    int HosLimitMinutes,
    DateTime CreatedAtUtc,
    DateTime? UpdatedAtUtc,
    string PrincipalKind = "Human",
    Guid PrincipalId = default,
    Guid? NpcPersonaId = null,
    Guid? HumanUserId = null,
    string? PrincipalEligibilityEvidenceKind = null,
    string? PrincipalEligibilityEvidenceJson = null,
    string? CoverageSource = null,
    string? EntitlementKind = null,
    Guid? CoverageRelationshipId = null,
    Guid? CoverageEntitlementOrganizationId = null,
    Guid? CoverageOrganizationMembershipId = null,
    Guid? CoverageOperatingGuestId = null,
    Guid? CoverageSubscriptionId = null,
    DateTime? CoverageEvaluatedAtUtc = null,
    DateTime? CoverageDeadlineUtc = null);
