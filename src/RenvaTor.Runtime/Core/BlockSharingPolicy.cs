/*
 * Decides who occupies a block relative to one train. BlockSharingFacts keeps a set of ids that
 * MayShare reports as shareable. BlockTrains answers questions over an occupant array, treating a
 * default array as empty: it finds the one drivable occupant and checks whether the train or
 * others are present.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

internal sealed record BlockSharingFacts(ImmutableHashSet<string> Undrivable)
{
    /// <summary>
    /// The set is an empty ordinal set, so MayShare is false for every id.
    /// </summary>
    internal static BlockSharingFacts None { get; } = new(ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal));

    internal bool MayShare(string other) => Undrivable.Contains(other);
}

internal static class BlockTrains
{
    internal const string Ambiguous = "block_trains_ambiguous";

    /// <summary>
    /// Example: occupants [A, B, C] with only B drivable gives B. With B and C drivable it stops at
    /// C and returns null with Ambiguous. With none drivable it returns null and no refusal.
    /// </summary>
    internal static Guid? Single(ImmutableArray<Guid> occupants, Func<Guid, bool> drivable, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(drivable);
        refusal = null;
        Guid? found = null;
        foreach (var id in occupants.IsDefault ? ImmutableArray<Guid>.Empty : occupants)
        {
            if (!drivable(id)) continue;
            if (found is not null) { refusal = Ambiguous; return null; }
            found = id;
        }
        return found;
    }

    /// <summary>
    /// When nothing is drivable, refusal becomes the ordinally smallest occupant refusal, so "z"
    /// and "a" give "a". driveRefusal is called again for each occupant.
    /// </summary>
    internal static Guid? Single(ImmutableArray<Guid> occupants, Func<Guid, string?> driveRefusal, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(driveRefusal);
        var found = Single(occupants, id => driveRefusal(id) is null, out refusal);
        if (found is null && refusal is null && !occupants.IsDefaultOrEmpty)
            refusal = occupants.Select(id => driveRefusal(id)).OfType<string>().Order(StringComparer.Ordinal).FirstOrDefault();
        return found;
    }

    internal static bool Holds<T>(ImmutableArray<T> occupants, T train) =>
        !occupants.IsDefault && occupants.Contains(train);

    internal static bool Other<T>(ImmutableArray<T> occupants, T train) =>
        !occupants.IsDefault && occupants.Any(occupant => !EqualityComparer<T>.Default.Equals(occupant, train));

    internal static bool Other<T>(ImmutableArray<T> occupants, T train, T partner) =>
        !occupants.IsDefault && occupants.Any(occupant =>
            !EqualityComparer<T>.Default.Equals(occupant, train) &&
            !EqualityComparer<T>.Default.Equals(occupant, partner));

    /// <summary>
    /// Occupants equal to the train, or for which mayShare returns true, are ignored.
    /// </summary>
    internal static bool Other<T>(ImmutableArray<T> occupants, T train, Func<T, bool> mayShare)
    {
        ArgumentNullException.ThrowIfNull(mayShare);
        return !occupants.IsDefault && occupants.Any(occupant =>
            !EqualityComparer<T>.Default.Equals(occupant, train) && !mayShare(occupant));
    }

    /// <summary>
    /// True when the train is present and every occupant equals it.
    /// </summary>
    internal static bool Alone<T>(ImmutableArray<T> occupants, T train) => Holds(occupants, train) && !Other(occupants, train);
}
