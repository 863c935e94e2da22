using System;
using System.Collections.Generic;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// Crew-member offline snapshot record.
///
/// The nullable CallableCoverage* fields carry the callable-coverage
/// details recorded for the crew member. When they are left unset the
/// snapshot holds no callable coverage.
/// </summary>
public sealed record OfflineCrewMemberSnapshot(
    Guid Id,
    Guid OrganizationId,
    Guid? UserId,
    string Name,
    string Callsign,
    IReadOnlyList<string> QualifiedRoles,
    IReadOnlyList<string> QualifiedTerritories,
    string Status,
    Guid? ConnectedThrottleId,
    Guid? ActiveAssignmentId,
    // Callable-coverage fields. Each defaults to null, so a snapshot
    // built from the ten preceding fields alone has no callable coverage.
    string? CallableCoverageSource = null,
    string? CallableEntitlementKind = null,
    Guid? CallableCoverageRelationshipId = null,
    Guid? CallableCoverageEntitlementOrganizationId = null,
    Guid? CallableCoverageOrganizationMembershipId = null,
    Guid? CallableCoverageOperatingGuestId = null,
    Guid? CallableCoverageSubscriptionId = null,
    DateTime? CallableCoverageEvaluatedAtUtc = null,
    DateTime? CallableCoverageDeadlineUtc = null,
    string? CallableCoverageEvidenceJson = null);
