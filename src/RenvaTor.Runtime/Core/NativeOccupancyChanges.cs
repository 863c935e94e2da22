using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The blocks whose occupancy changed on the last occupancy tick that changed anything, and that
/// tick's sequence.
/// </summary>
internal sealed record NativeOccupancyChanges(long Tick, ImmutableHashSet<Guid> Blocks);
