/*
 * A single cancellable read of ops readiness for one layout, keyed by its Guid.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeOpsReadinessClient
{
    Task<CloudOpsReadinessResult> GetOpsReadinessAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);
}
