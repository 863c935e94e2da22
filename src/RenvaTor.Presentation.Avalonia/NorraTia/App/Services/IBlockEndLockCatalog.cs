/*
 * An async contract for locking and unlocking one end of a block in a layout; both calls return a
 * BlockEndLockResult and accept an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface IBlockEndLockCatalog
{
    Task<BlockEndLockResult> LockBlockEndAsync(
        Guid layoutId,
        Guid blockId,
        string end,
        string kind,
        string reason,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike locking, unlocking takes no reason argument.
    /// </summary>
    Task<BlockEndLockResult> UnlockBlockEndAsync(
        Guid layoutId,
        Guid blockId,
        string end,
        string kind,
        CancellationToken cancellationToken = default);
}
