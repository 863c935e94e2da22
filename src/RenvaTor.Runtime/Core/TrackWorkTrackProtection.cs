/*
 * Holds an immutable set of protected block ids with a generation number. Capture validates the
 * ids, and Restricts reports whether any block of a route is in the set.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

// One-way route-write veto: protected blocks cannot become route authority.
internal sealed record TrackWorkTrackProtection(
    ImmutableHashSet<Guid> ProtectedBlockIds,
    long Generation = 0)
{
    internal static TrackWorkTrackProtection Empty { get; } =
        new([], 0);

    internal static TrackWorkTrackProtection Capture(
        IEnumerable<Guid> protectedBlockIds, long generation = 0)
    {
        if (protectedBlockIds is null)
            throw new InvalidDataException("track_work_protection_invalid");
        // Taking one item past the 4096 limit detects an oversized sequence without enumerating
        // all of it.
        var ids = protectedBlockIds.Take(4097).ToArray();
        if (ids.Length > 4096 || ids.Any(id => id == Guid.Empty))
            throw new InvalidDataException("track_work_protection_invalid");
        return new(ids.ToImmutableHashSet(), generation);
    }

    internal bool Restricts(SignalRoutePlan route) =>
        ProtectedBlockIds.Overlaps(route.Blocks);
}
