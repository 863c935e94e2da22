/*
 * A single cancellable read of interlocking route definitions, driven by a request object.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeInterlockingRouteClient
{
    Task<InterlockingRouteDefinitionResult> ReadInterlockingRouteDefinitionsAsync(
        InterlockingRouteDefinitionRequest request,
        CancellationToken cancellationToken = default);
}
