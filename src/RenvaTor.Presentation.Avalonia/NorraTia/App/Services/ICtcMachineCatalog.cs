/*
 * An async contract for a layout's routes and signals: fetch route definitions, request one route
 * by id, cancel routes and hold a signal, with the last three sharing CtcTurnoutResult as their
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface ICtcMachineCatalog
{
    Task<CtcMachineRoutes> GetRouteDefinitionsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    Task<CtcTurnoutResult> RequestRouteByIdAsync(Guid layoutId, Guid routeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a collection of ids, so several routes can be cancelled in one call.
    /// </summary>
    Task<CtcTurnoutResult> CancelRoutesAsync(
        Guid layoutId,
        IReadOnlyCollection<Guid> routeIds,
        CancellationToken cancellationToken = default);

    Task<CtcTurnoutResult> HoldSignalAsync(Guid layoutId, Guid signalNodeId, CancellationToken cancellationToken = default);
}
