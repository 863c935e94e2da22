/*
 * Outcome of a composition operation: trains by id, with the ids marked changed, created and
 * retired.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativeCompositionResult(
    ImmutableDictionary<Guid, NativeCompositionTrain> Trains,
    ImmutableHashSet<Guid> Changed,
    ImmutableHashSet<Guid> Created,
    ImmutableHashSet<Guid> Retired);
