/*
 * Reads and writes the crew catalog. Members, principals and assignments can be listed, principals
 * per ops session and assignments either overall or for one ops session. Creating members,
 * assigning, binding or linking throttles, and releasing each report their outcome as a
 * CrewWriteResult.
 */
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

public interface ICrewCatalog
{
    /// <summary>
    /// Whether this catalog accepts new crew members authoritatively; an offline package's
    /// catalog answers false so the crew screen refuses creates.
    /// </summary>
    bool CanCreateMembers => true;

    Task<IReadOnlyList<CrewMember>> ListMembersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so a caller may have no eligibility record.
    /// </summary>
    Task<CrewCallerEligibility?> ReadCallerEligibilityAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CrewMember>> ListPrincipalsAsync(Guid opsSessionId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Scoped to one ops session, while the parameterless overload has no session filter.
    /// </summary>
    Task<IReadOnlyList<CrewAssignment>> ListAssignmentsAsync(Guid opsSessionId, CancellationToken cancellationToken = default);

    Task<CrewWriteResult> CreateMemberAsync(CrewMemberCreate member, CancellationToken cancellationToken = default);

    Task<CrewWriteResult> AssignAsync(CrewAssignRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Binding names the session, train and role along with the device, while
    /// LinkThrottleDeviceAsync takes only the assignment and the device.
    /// </summary>
    Task<CrewWriteResult> BindThrottleAsync(Guid assignmentId, Guid opsSessionId, Guid trainId, Guid deviceId, CrewRole role, CancellationToken cancellationToken = default);

    Task<CrewWriteResult> LinkThrottleDeviceAsync(Guid assignmentId, Guid throttleDeviceId, CancellationToken cancellationToken = default);

    Task<CrewWriteResult> ReleaseAsync(Guid assignmentId, string reason, CancellationToken cancellationToken = default);
}
