using System;

namespace NorraTia.Application.Services.RenvaTor.Rspkg;

/// <summary>
/// Typed caller-scope record for offline mutations. The
/// <see cref="Kind"/> discriminator tells which kind of caller
/// made the change; the remaining fields carry the user, session,
/// lease generation and the optional assignment, crew member and
/// device references.
/// </summary>
public sealed record OfflineCrewMutationAuthorizer(
    string Kind,
    Guid UserId,
    Guid OpsSessionId,
    long LeaseGeneration,
    Guid? AssignmentId,
    Guid? CrewMemberId,
    Guid? DeviceId,
    string Role)
{
    /// <summary>
    /// `Kind` discriminator value for layout-host callers.
    /// </summary>
    public const string LayoutHost = "LayoutHost";

    /// <summary>
    /// `Kind` discriminator value for crew-assignment callers.
    /// </summary>
    public const string CrewAssignment = "CrewAssignment";
}
