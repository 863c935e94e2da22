using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The published approach bookkeeping of one interlocking at one revision: owners and groups in a
/// stable order, which group holds each reserved block, the retained receipt units and the units
/// still owed to retirement.
/// </summary>
internal sealed record MovableApproachSnapshot(
    InterlockingRouteRuntime Source,
    Guid RuntimeEpoch,
    Guid LayoutId,
    SimulationExecutionScope? Scope,
    long Revision,
    bool RouteActive,
    ImmutableArray<MovableApproachOwnerObservation> Owners,
    ImmutableArray<MovableApproachGroupObservation> Groups,
    ImmutableDictionary<Guid, Guid> ReservedBlockGroups,
    int RetainedUnits,
    long RetiredUnits);
