using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>One place a block-end lock is seen and worked: its wording, its
/// chart marks, and the slots a block offers.</summary>
public static class BoardBlockEndLocks
{
    /// <summary>The refusal token that means a lock has no trustworthy answer.
    /// <see cref="Refusal"/> words it as "not known", never as a refusal.</summary>
    public const string OutcomeUnknown = "block_end_lock_outcome_unknown";

    /// <summary>Words for an end as drawn: upper or lower on a vertical block,
    /// left or right otherwise, swapped when the block is mirrored.</summary>
    public static string EndWords(bool vertical, bool mirrored, string end)
    {
        // End1 is the entry side unless the block is mirrored, so the XOR flips it; End2 on a
        // mirrored vertical block reads "upper".
        var entrySide = (end == "End1") ^ mirrored;
        return vertical
            ? entrySide ? "upper" : "lower"
            : entrySide ? "left" : "right";
    }

    /// <summary>Words for an end by number alone, for when its direction is not
    /// known.</summary>
    public static string UndrawnEndWords(string end) => end == "End1" ? "first" : "second";

    /// <summary>True when the track is drawn against the addressed block's orientation.</summary>
    public static bool IsMirrored(
        IReadOnlyDictionary<System.Guid, CtcBlockExit> exits, System.Guid blockId, System.Guid cellId) =>
        exits.TryGetValue(blockId, out var exit) && exit.MirroredCellIds.Contains(cellId);

    /// <summary>Which chart border marks each end of <paramref name="blockId"/>,
    /// from the block's non-dormant locks.</summary>
    public static (BlockEndLockMarks Entry, BlockEndLockMarks Exit) Marks(
        IReadOnlyList<BlockEndLockObservation> locks, System.Guid blockId, bool mirrored)
    {
        // Both sides start empty so an end with no live lock shows no border mark.
        var entry = BlockEndLockMarks.None;
        var exit = BlockEndLockMarks.None;
        foreach (var row in locks)
        {
            // Dormant locks and other blocks' rows leave the marks untouched, so a lock whose
            // block is off the layout never draws a border.
            if (row.BlockId != blockId || row.Dormant)
            {
                continue;
            }
            // Any kind other than "Entry" is treated as an exit mark.
            var mark = row.Kind == "Entry"
                ? BlockEndLockMarks.Entry
                : BlockEndLockMarks.Exit;
            // Same side rule as EndWords, so a border mark and the words for that end always
            // agree.
            if ((row.End == "End1") ^ mirrored)
            {
                // Flags are OR-ed, so an end holding both an entry and an exit lock carries both
                // marks.
                entry |= mark;
            }
            else
            {
                exit |= mark;
            }
        }
        return (entry, exit);
    }

    /// <summary>A block's whole lock surface: every kind at each end, the entry
    /// side first. <paramref name="mirrored"/> swaps which end is the entry side.</summary>
    public static IReadOnlyList<BlockEndLockSlot> Slots(System.Guid blockId, string label, bool vertical, bool mirrored) =>
        (mirrored ? new[] { "End2", "End1" }
            : new[] { "End1", "End2" })
        .SelectMany(end => BlockEndLockProtocol.Kinds.Select(kind => new BlockEndLockSlot(
            blockId, end, kind, label, EndWords(vertical, mirrored, end))))
        .ToArray();

    /// <summary>The observation a slot names, or null before the poll has seen one.</summary>
    public static BlockEndLockObservation? Standing(
        IReadOnlyList<BlockEndLockObservation> locks, System.Guid blockId, string end, string kind) =>
        locks.FirstOrDefault(row => row.BlockId == blockId && row.End == end && row.Kind == kind);

    /// <summary>Menu and row header: the action the slot's lock state offers.
    /// One string so a right-clicked block and a charted key cannot offer
    /// different things.</summary>
    public static string MenuHeader(BlockEndLockSlot slot, bool locked) => locked
        ? $"Release {slot.KindWord} lock at the {slot.EndWords} end"
        : $"Lock {slot.KindWord} at the {slot.EndWords} end";

    /// <summary>An operation row's refusal, in words. The protocol's own words
    /// come first; <see cref="OutcomeUnknown"/> is not a refusal, and an unknown
    /// token is said simply.</summary>
    public static string Refusal(string? token) =>
        BlockEndLockProtocol.Words(token)
        ?? (token == OutcomeUnknown
            ? "No answer came back, so it is not known whether the lock changed. Check the board before trying again."
            : string.IsNullOrWhiteSpace(token)
                ? "The block end lock was refused, and no reason was given."
                : $"The block end lock was refused ({token.Trim()}).");

    /// <summary>A lock's whole story as the board holds it: who, since when, why,
    /// and why it may be holding nothing.</summary>
    public static string Describe(
        BlockEndLockObservation row, System.TimeZoneInfo? zone = null, System.DateTimeOffset? now = null)
    {
        // A null row throws here rather than producing a half-built story.
        System.ArgumentNullException.ThrowIfNull(row);
        // A named rule or operator is shown by name; an empty name falls back to a generic
        // wording.
        var whom = row.Source switch
        {
            "rule" when row.WhoName is { Length: > 0 } rule => $"the rule {rule}",
            "rule" => "a rule",
            "import" => "the imported layout",
            _ => row.WhoName is { Length: > 0 } who ? who : "an operator",
        };
        // With no zone given, the machine's local zone is used, so two desks in different zones
        // word the same lock differently.
        var story = $"Locked by {whom} {When(row.LockedAtUtc, zone ?? System.TimeZoneInfo.Local, now)}";
        if (row.Reason is { Length: > 0 } reason)
        {
            story += $": {reason}.";
        }
        else
        {
            story += ".";
        }
        // The dormant and unsaved notes are independent and can both be appended.
        if (row.Dormant)
        {
            story += " Its block is not on this layout, so it does nothing until the block returns. You can release it.";
        }
        if (!row.Saved)
        {
            story += " Not saved yet: the lock holds, and it is saved when the next save succeeds.";
        }
        return story;
    }

    /// <summary>When a lock went in: a time of day for today, a date before then,
    /// in the given time zone.</summary>
    public static string When(System.DateTimeOffset utc, System.TimeZoneInfo zone, System.DateTimeOffset? now = null)
    {
        // Both times are converted into the same zone before their dates are compared; comparing
        // UTC dates would call a late-evening lock "yesterday" or "today" wrongly.
        var local = System.TimeZoneInfo.ConvertTime(utc, zone);
        var today = System.TimeZoneInfo.ConvertTime(now ?? System.DateTimeOffset.UtcNow, zone).Date;
        // Invariant culture keeps the wording fixed regardless of the desk's regional settings.
        var clock = local.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        // A lock from a previous day reads like "on Mar 4 at 9:05 PM"; one from today reads "at
        // 9:05 PM".
        return local.Date == today ? $"at {clock}" : $"on {local.ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture)} at {clock}";
    }

    /// <summary>The chart line for a slot.</summary>
    public static string ListTitle(BlockEndLockSlot slot) =>
        $"{slot.BlockLabel}: {slot.SlotWords}";
}
