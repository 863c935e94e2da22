using System;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// Seam between the <see cref="WorkspacePoller"/> and the wire. Exists for one purpose:
/// so the revision/epoch/degrade logic can be tested deterministically without an HTTP host or a
/// sleep. The real implementation is <see cref="WorkspaceService"/>.
///
/// Not for any other use — nothing depends on this abstraction, and there is no second
/// implementation, on purpose.
/// </summary>
internal interface IWorkspaceTransport
{
    /// <summary>
    /// Fetches a full snapshot, the starting point before any poll.
    /// </summary>
    Task<WorkspaceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The instanceId and afterRevision passed here are what the poller's revision and epoch logic
    /// compares against when a result comes back.
    /// </summary>
    Task<WorkspaceSnapshot> PollAsync(
        Guid instanceId,
        long afterRevision,
        int timeoutMs,
        CancellationToken cancellationToken);
}
