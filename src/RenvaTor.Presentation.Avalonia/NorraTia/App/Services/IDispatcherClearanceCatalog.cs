/*
 * An async contract to set a dispatcher clearance between two nodes of a layout, and to release
 * one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface IDispatcherClearanceCatalog
{
    Task<DispatcherClearanceResult> SetClearanceAsync(
        Guid layoutId,
        Guid originNodeId,
        Guid destinationNodeId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Release is keyed by the clearance id rather than the node pair used to set it.
    /// </summary>
    Task<DispatcherClearanceResult> ReleaseClearanceAsync(
        Guid layoutId,
        Guid clearanceId,
        CancellationToken cancellationToken = default);
}
