/*
 * Lists ops sessions and, given a session Guid, their participants and layout state. It also
 * creates, joins and runs lifecycle actions through request objects. Sessions and participants
 * share CloudOpsSessionsResult, and join and lifecycle share CloudOpsSessionActionResult.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeOpsSessionClient
{
    Task<CloudOpsSessionsResult> ListOpsSessionsAsync(CancellationToken cancellationToken = default);

    Task<CloudOpsSessionsResult> ListOpsParticipantsAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<CloudOpsSessionReceiptResult> CreateOpsSessionAsync(
        CloudOpsSessionCreateRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudOpsSessionActionResult> JoinOpsSessionAsync(
        CloudOpsSessionJoinRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudOpsSessionActionResult> RunOpsSessionLifecycleAsync(
        CloudOpsSessionLifecycleRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudOpsLayoutStateResult> GetOpsSessionStateAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ending takes the same CloudSessionEndRequest and returns the same CloudSessionEndResult as
    /// EndOperatingSessionAsync.
    /// </summary>
    Task<CloudSessionEndResult> EndOpsSessionAsync(
        CloudSessionEndRequest request,
        CancellationToken cancellationToken = default);
}
