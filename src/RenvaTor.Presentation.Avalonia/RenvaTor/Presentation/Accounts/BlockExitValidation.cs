using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Validation for a set of block exit records before it is sent on: a
/// record with a bad GUID or verdict never leaves the process.
/// </summary>
public static class BlockExitValidation
{
    /// <summary>
    /// Every element well-formed, the set bounded, and block ids unique.
    /// </summary>
    public static bool Valid(ImmutableArray<BlockExitObservation> exits)
    {
        // A default array has no backing storage and would throw on Length, so it is rejected
        // before anything else; more than 4096 records is refused outright.
        if (exits.IsDefault || exits.Length > 4096)
        {
            return false;
        }
        // A null record, an empty GUID or a default cell list fails the whole set, and each record
        // may mirror at most 16384 cells.
        bool AllEndsValid(BlockExitObservation row) =>
            row is not null && row.BlockId != Guid.Empty && End(row.End1, row.End1Reason) && End(row.End2, row.End2Reason)
            && !row.MirroredCellIds.IsDefault && row.MirroredCellIds.Length <= 16384
            && row.MirroredCellIds.All(id => id != Guid.Empty);
        if (!exits.All(AllEndsValid))
        {
            return false;
        }
        // Block ids must be unique: two records for one block make the count of distinct ids fall
        // short of the length.
        return exits.Select(row => row.BlockId).Distinct().Count() == exits.Length;
    }

    /// <summary>
    /// Each end is either unassigned (no verdict, no reason) or a real
    /// verdict with a reason of 1..64 characters.
    /// </summary>
    private static bool End(string? verdict, string? reason) =>
        verdict is null ? reason is null : BlockExitProtocol.IsVerdict(verdict) && reason is not null and { Length: > 0 and <= 64 };
}
