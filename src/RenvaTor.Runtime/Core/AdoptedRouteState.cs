namespace RenvaTor.Runtime.Core;

/// <summary>
/// One reported route claim a new interlocking runtime adopts: its route, phase, train and the one
/// route block that train may stand in.
/// </summary>
internal sealed record AdoptedRouteState(
    Guid RouteId,
    SignalRoutePhase Phase,
    string TrainId,
    Guid? AllowedOccupiedBlock);
