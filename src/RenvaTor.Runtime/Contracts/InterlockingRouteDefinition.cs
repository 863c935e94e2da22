using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Immutable bounded projection of route-definition rows and workflow references.
/// </summary>
public sealed record InterlockingRouteDefinition(
    Guid RouteId,
    string Name,
    Guid? EntranceSignalId,
    Guid? ExitSignalId,
    InterlockingRouteControlPoint ControlPoint,
    ImmutableArray<InterlockingRouteTurnoutSetting> TurnoutSettings,
    ImmutableArray<Guid> PathBlockIds,
    ImmutableArray<Guid> ConflictingRouteIds);
