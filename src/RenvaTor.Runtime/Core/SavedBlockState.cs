using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One block as saved with the operational state: whether it was occupied, whether that occupancy
/// was known, and the trains occupying it.
/// </summary>
internal sealed record SavedBlockState(
    string BlockId,
    bool Occupied,
    bool OccupancyKnown,
    ImmutableArray<string> OccupyingTrainIds);
