/*
 * An async contract that marks one block of a layout clear, passing a reason string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface IDarkBlockClearCatalog
{
    Task<DarkBlockClearResult> MarkDarkBlockClearAsync(
        Guid layoutId,
        Guid blockId,
        string reason,
        CancellationToken cancellationToken = default);
}
