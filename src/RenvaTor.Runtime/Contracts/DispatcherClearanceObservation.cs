using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// One dispatcher clearance as the CTC panel observes it. Kind is "path" (held blocks only),
/// "routes" (routes only) or "mixed".
/// </summary>
public sealed record DispatcherClearanceObservation(
    Guid ClearanceId,
    Guid OriginId,
    Guid DestinationId,
    string Kind,
    ImmutableArray<Guid> RouteIds,
    ImmutableArray<Guid> HeldBlockIds);

/// <summary>One yard route of the active layout that the panel can set.</summary>
public sealed record YardRouteObservation(Guid Id, string Name, Guid OriginId, Guid DestinationId);
