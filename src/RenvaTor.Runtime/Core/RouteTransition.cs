/*
 * Records a route's phase before and after a change, with its train id.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RouteTransition(
    Guid RouteId,
    SignalRoutePhase Before,
    SignalRoutePhase After,
    string TrainId);
