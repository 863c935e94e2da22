/*
 * Manages the crew catalog through four reads (members, caller eligibility, principals and
 * assignments) and five writes. Each write takes its own request type and returns
 * CloudCrewWriteResult. Members, principals and assignments all come back as
 * CloudCrewCatalogResult.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeCrewCatalogClient
{
    Task<CloudCrewCatalogResult> ListCrewMembersAsync(CancellationToken cancellationToken = default);

    Task<CloudCrewEligibilityResult> ReadCrewCallerEligibilityAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Principals are listed for one ops session, so the session Guid is required here.
    /// </summary>
    Task<CloudCrewCatalogResult> ListCrewPrincipalsAsync(Guid opsSessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The ops session Guid is nullable here, unlike ListCrewPrincipalsAsync, so a caller may pass
    /// null instead of a session.
    /// </summary>
    Task<CloudCrewCatalogResult> ListCrewAssignmentsAsync(Guid? opsSessionId, CancellationToken cancellationToken = default);

    Task<CloudCrewWriteResult> CreateCrewMemberAsync(CloudCrewCreateMemberRequest request, CancellationToken cancellationToken = default);

    Task<CloudCrewWriteResult> AssignCrewAsync(CloudCrewAssignRequest request, CancellationToken cancellationToken = default);

    Task<CloudCrewWriteResult> BindCrewThrottleAsync(CloudCrewBindThrottleRequest request, CancellationToken cancellationToken = default);

    Task<CloudCrewWriteResult> ReleaseCrewAsync(CloudCrewReleaseRequest request, CancellationToken cancellationToken = default);

    Task<CloudCrewWriteResult> LinkCrewThrottleAsync(CloudCrewLinkThrottleRequest request, CancellationToken cancellationToken = default);
}
