/*
 * Runs operating sessions through a list call with no input plus start, lifecycle and end calls
 * that each take a request object. Start and lifecycle both return CloudSessionAuthorityResult,
 * while ending returns CloudSessionEndResult.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeOperatingSessionClient
{
    Task<CloudOperatingSessionsResult> ListOperatingSessionsAsync(CancellationToken cancellationToken = default);

    Task<CloudSessionAuthorityResult> StartOperatingSessionAsync(
        CloudSessionStartRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudSessionAuthorityResult> RunSessionLifecycleAsync(
        CloudSessionLifecycleRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudSessionEndResult> EndOperatingSessionAsync(
        CloudSessionEndRequest request,
        CancellationToken cancellationToken = default);
}
