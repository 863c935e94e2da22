using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The two kinds of occupancy a move collects: touched blocks and fouled turnouts.
/// </summary>
/// <param name="TouchedBlockIds">The blocks whose extent the move sweeps.</param>
/// <param name="FouledTurnoutNodeIds">The turnouts the move fouls.</param>
internal sealed record NativePhysicalFreightOccupancy(
    ImmutableArray<Guid> TouchedBlockIds,
    ImmutableArray<Guid> FouledTurnoutNodeIds);
