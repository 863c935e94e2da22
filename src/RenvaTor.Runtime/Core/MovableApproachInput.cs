using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>Checks and canonical forms for the inputs of approach operations.</summary>
internal static class MovableApproachInput
{
    /// <summary>An operation id must be given; an empty one is refused.</summary>
    internal static void Operation(Guid operationId)
    {
        if (operationId == Guid.Empty)
            throw new InvalidDataException("movable_approach_input_invalid");
    }

    /// <summary>A reservation must say why it is held.</summary>
    internal static void Reason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("movable_approach_input_invalid");
    }

    /// <summary>
    /// The blocks in ascending order. An empty list, an empty id or a block named twice is
    /// refused, since each block maps to exactly one reservation.
    /// </summary>
    internal static ImmutableArray<Guid> CanonicalBlocks(ImmutableArray<Guid> blocks, MovableApproachWork work)
    {
        if (blocks.IsDefaultOrEmpty)
            throw new InvalidDataException("movable_approach_input_invalid");
        work.Scan(blocks.Length);
        var sorted = blocks.Sort();
        for (var i = 0; i < sorted.Length; i++)
        {
            if (sorted[i] == Guid.Empty || i > 0 && sorted[i] == sorted[i - 1])
                throw new InvalidDataException("movable_approach_input_invalid");
        }
        return sorted;
    }

    /// <summary>Same blocks in the same order.</summary>
    internal static bool Same(ImmutableArray<Guid> left, ImmutableArray<Guid> right, MovableApproachWork work)
    {
        var a = left.IsDefault ? ImmutableArray<Guid>.Empty : left;
        var b = right.IsDefault ? ImmutableArray<Guid>.Empty : right;
        work.Scan(1L + Math.Min(a.Length, b.Length));
        return a.SequenceEqual(b);
    }

    internal static bool Contains(ImmutableArray<Guid> blocks, Guid block, MovableApproachWork work)
    {
        if (blocks.IsDefaultOrEmpty) return false;
        work.Scan(blocks.Length);
        return blocks.Contains(block);
    }
}
