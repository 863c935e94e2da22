using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One consistent read of occupancy for route decisions: each block's current state (placement
/// claims projected as occupied), the trains known to stand in each block, the bridge senses,
/// the freight and track-work protections and the switch occupancy, all from one engine pass.
/// </summary>
internal sealed record RouteOccupancyView(
    IReadOnlyDictionary<Guid, BlockOccupancyState> Blocks,
    IReadOnlyDictionary<Guid, ImmutableArray<string>> OccupyingTrains)
{
    internal ImmutableDictionary<Guid, BridgeOccupancyObservation> BridgeOccupancy { get; init; } =
        ImmutableDictionary<Guid, BridgeOccupancyObservation>.Empty;

    internal FreightTrackProtection FreightProtection { get; init; } =
        FreightTrackProtection.Empty;

    internal TrackWorkTrackProtection TrackWorkProtection { get; init; } =
        TrackWorkTrackProtection.Empty;

    /// <summary>Switch occupancy, keyed by the switch's node id.</summary>
    internal IReadOnlyDictionary<Guid, BlockOccupancyState> Switches { get; init; } =
        ImmutableDictionary<Guid, BlockOccupancyState>.Empty;
}
