using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Holding a block's end still. The protocol is small: a wire vocabulary, the
/// validation both sides share, and the words an operator reads.
/// </summary>
public static class BlockEndLockProtocol
{
    public const string End1 = "End1";

    public const string End2 = "End2";

    /// <summary>Final arrival. A signal at this end that would route into the block says Stop.</summary>
    public const string Entry = "Entry";

    /// <summary>Departure. Nothing may dispatch out through this end.</summary>
    public const string Exit = "Exit";

    /// <summary>
    /// Source values are lowercase on the wire, unlike the end and kind tokens.
    /// </summary>
    public const string Operator = "operator";

    public const string Rule = "rule";

    public const string Import = "import";

    /// <summary>Operation ids one editor revision writes. They exist from then on.</summary>
    public const string SimulationLockAction = "block-end-lock";

    public const string SimulationUnlockAction = "block-end-unlock";

    /// <summary>
    /// Where a front end writes the same change for the whole system.
    /// </summary>
    public const string PhysicalLockPath = "/api/v1/organization-files/physical-dispatch/block-end-lock";

    public const string PhysicalUnlockPath = "/api/v1/organization-files/physical-dispatch/block-end-unlock";

    /// <summary>
    /// The one stop a held block end shows. Signals, the timetable, and the
    /// work program all read this wording rather than minting their own, so
    /// the three cannot disagree about why a line is red.
    /// </summary>
    public const string SignalHoldReason = "signal_block_end_locked";

    /// <summary>
    /// The words a front end shows. One advice per cause, so a refusal says
    /// what to do rather than that something is wrong.
    /// </summary>
    public const string EntryLocked = "block_end_entry_locked";

    public const string ExitLocked = "block_end_exit_locked";

    public const string BlockUnknown = "block_end_lock_block_unknown";

    public const string EndsNotOrdered = "block_end_lock_ends_not_ordered";

    public const string SlotInvalid = "block_end_lock_slot_invalid";

    public const string ReasonInvalid = "block_end_lock_reason_invalid";

    public const string Capacity = "block_end_lock_capacity";

    public const string NotLocked = "block_end_lock_not_locked";

    /// <summary>
    /// Upper bound on held block ends; exceeding it maps to the Capacity advice.
    /// </summary>
    public const int MaximumLocks = 4096;

    public const int MaximumReasonLength = 200;

    /// <summary>
    /// Longest worker or block name a front end enforces. Shared so the live
    /// editor, the systematiser and a standalone panel stop at the same
    /// length instead of one of them rejecting what another accepted.
    /// </summary>
    public const int MaximumNameLength = 200;

    public const string Unavailable = "block_end_lock_unavailable";

    public const string EndNotFound = "block_end_lock_end_not_found";

    /// <summary>
    /// Fixed wire order: End1 before End2, matching the numbering SlotWords and EndOf use.
    /// </summary>
    public static ImmutableArray<string> Ends { get; } = ImmutableArray.Create(End1, End2);

    public static ImmutableArray<string> Kinds { get; } = ImmutableArray.Create(Entry, Exit);

    /// <summary>
    /// The sources a row may name; ValidSource accepts exactly these three.
    /// </summary>
    public static ImmutableArray<string> Sources { get; } = ImmutableArray.Create(Operator, Rule, Import);

    /// <summary>
    /// Matches only the exact constants, case-sensitive; null is never valid.
    /// </summary>
    public static bool ValidEnd(string? value) => value is End1 or End2;

    public static bool ValidKind(string? value) => value is Entry or Exit;

    public static bool ValidSource(string? value) => value is Operator or Rule or Import;

    /// <summary>
    /// Joins end and kind with a colon, so End2 and Exit give "End2:Exit", the form ParsePosition
    /// reads back.
    /// </summary>
    public static string Position(string end, string kind) => end + ":" + kind;

    public static (string End, string Kind)? ParsePosition(string? position)
    {
        if (position is null)
        {
            return null;
        }

        // Exactly one colon is accepted, so "End1:Entry" parses while "End1:Entry:x" or "End1"
        // returns null; this inverts Position.
        var parts = position.Split(':');
        return parts.Length == 2 && ValidEnd(parts[0]) && ValidKind(parts[1])
            ? (parts[0], parts[1])
            : null;
    }

    public static bool ValidReason(string? value)
    {
        if (value is null)
        {
            return true;
        }

        // Null means no reason given and passes. Otherwise at most 200 characters, no leading or
        // trailing whitespace, and no control or surrogate characters, so text outside the basic
        // plane is refused as well.
        return value.Length <= MaximumReasonLength
            && value == value.Trim()
            && !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));
    }

    /// <summary>
    /// The same test every hand-edited boundary applies. The reason shows in
    /// Details and must not carry its own controls in.
    /// </summary>
    public static bool ValidRow(BlockEndLockObservation? row) => row is not null
        && row.BlockId != Guid.Empty
        && ValidEnd(row.End)
        && ValidKind(row.Kind)
        && ValidSource(row.Source)
        && row.WhoId != Guid.Empty
        && ValidReason(row.Reason)
        && ValidName(row.WhoName)
        && ValidName(row.BlockName)
        && row.LockedAtUtc.Offset == TimeSpan.Zero;

    /// <summary>
    /// Names may be null, and unlike reasons they may carry surrogates and untrimmed whitespace;
    /// only length and control characters are tested.
    /// </summary>
    static bool ValidName(string? value) =>
        value is null
        || value.Length <= MaximumNameLength && !value.Any(char.IsControl);

    /// <summary>
    /// Callers pass already validated values: any kind other than Entry reads as "exit" and any end
    /// other than End1 reads as "2". End2 with Entry gives "entry at end 2".
    /// </summary>
    public static string SlotWords(string end, string kind) =>
        (kind == Entry ? "entry" : "exit") + " at end " + (end == End1 ? "1" : "2");

    /// <summary>
    /// What a front end shows for each cause. Null only for a token this
    /// build has never heard of, which is the single remaining reason to show
    /// one verbatim.
    /// </summary>
    public static string? Words(string token) => token switch
    {
        EntryLocked => "The block's entry at that end is locked. Release the lock to let trains in.",
        ExitLocked => "The block's exit at that end is locked. Release the lock to let trains out.",
        SignalHoldReason => "This signal shows Stop because its block end is locked.",
        BlockUnknown => "That block is not on this layout.",
        EndsNotOrdered => "This block's ends are not known, so its ends cannot be locked. Draw the block with two ends.",
        SlotInvalid => "Choose the entry or exit at end 1 or end 2.",
        ReasonInvalid => "The reason is too long or has characters that cannot be shown.",
        Capacity => "Too many block ends are locked. Release some first.",
        NotLocked => "That block end is not locked.",
        Unavailable => "Block end locks are not available right now. Start the session or physical control first.",
        EndNotFound => "The block has no end in that direction.",
        _ => null,
    };
}
