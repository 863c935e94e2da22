using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The package's trains as the sync store is primed with them, and the highest desktop revision the
/// package roster carries (zero for an empty roster).
/// </summary>
internal sealed record DesktopTrainSyncSeed(long HighestDesktopRevision, ImmutableArray<DesktopTrainSyncState> Trains);
