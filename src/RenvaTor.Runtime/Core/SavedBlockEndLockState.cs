using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One block end lock as saved with the operational state, all in text: the block ("D" format), the
/// end, the lock kind, its source, when it was locked (round-trip UTC text), who locked it and why.
/// Empty text stands for an absent who or reason.
/// </summary>
internal sealed record SavedBlockEndLockState(string BlockId, string End, string Kind, string Source, string LockedAtUtc)
{
    internal string WhoId { get; init; } = "";
    internal string WhoName { get; init; } = "";
    internal string Reason { get; init; } = "";

    /// <summary>The lock this row describes, or null when its block id or time does not parse.</summary>
    internal BlockEndLock? ToLock()
    {
        if (!Guid.TryParseExact(BlockId, "D", out var block)
            || !DateTimeOffset.TryParseExact(LockedAtUtc, "O", CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var lockedAt))
            return null;
        Guid? who = null;
        if (WhoId.Length != 0)
        {
            if (!Guid.TryParseExact(WhoId, "D", out var parsed)) return null;
            who = parsed;
        }
        return new BlockEndLock(new BlockEndSlot(block, End, Kind), Source, who,
            WhoName.Length == 0 ? null : WhoName, Reason, lockedAt);
    }

    /// <summary>The locks of the saved rows; rows that do not convert are left out.</summary>
    internal static IEnumerable<BlockEndLock> Restore(IEnumerable<SavedBlockEndLockState> saved) =>
        saved.Select(row => row?.ToLock()).OfType<BlockEndLock>().ToArray();

    /// <summary>Every lock of the snapshot, in the snapshot's order.</summary>
    internal static ImmutableArray<SavedBlockEndLockState> Capture(BlockEndLockSnapshot snapshot) =>
        [.. snapshot.Ordered.Select(row => new SavedBlockEndLockState(
            row.Slot.BlockId.ToString("D"), row.Slot.End, row.Slot.Kind, row.Source,
            row.LockedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))
        {
            WhoId = row.WhoId?.ToString("D") ?? "",
            WhoName = row.WhoName ?? "",
            Reason = row.Reason ?? "",
        })];
}
