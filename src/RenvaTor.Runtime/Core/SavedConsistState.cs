using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// ConsistId stays text here. The restore validator parses it as a GUID and rejects unparsable or
/// empty values.
/// </summary>
internal sealed record SavedConsistState(
    string ConsistId, Guid TrainId, int VirtualAddress, string? TrainName, Guid ThrottleBusConnectionId,
    Guid OutputConnectionId, float TotalWeightTons, float TotalLengthFeet,
    ImmutableArray<SavedConsistUnit> PowerUnits);

// Saved unit positions of a consist restored although its positions had a gap.
internal sealed record SavedConsistPositionRecovery(
    Guid ConsistId, Guid TrainId, ImmutableArray<int> SavedPositions);
