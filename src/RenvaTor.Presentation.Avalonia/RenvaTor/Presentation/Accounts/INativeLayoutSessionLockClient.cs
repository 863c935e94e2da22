/*
 * A single cancellable read of a layout's session lock, keyed by the layout Guid.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeLayoutSessionLockClient
{
    Task<CloudLayoutSessionLockResult> GetLayoutSessionLockAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);
}
