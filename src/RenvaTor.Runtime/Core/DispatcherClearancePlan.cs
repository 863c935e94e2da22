using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// How a dispatcher clearance from one endpoint to another is given: by a chain of interlocking
/// routes, by a path through plain blocks, or not at all (with the refusal).
/// </summary>
internal sealed record DispatcherClearancePlan(
    Guid OriginId,
    Guid DestinationId,
    ImmutableArray<Guid> RouteIds,
    RunToPath? Path,
    string? Refusal)
{
    internal bool IsRouteChain => Refusal is null && Path is null && !RouteIds.IsDefaultOrEmpty;

    internal static DispatcherClearancePlan Refused(Guid origin, Guid destination, string refusal) =>
        new(origin, destination, ImmutableArray<Guid>.Empty, null, refusal);
}
