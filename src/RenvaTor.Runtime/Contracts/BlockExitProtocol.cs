namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Wire vocabulary for the "Can the block be crossed?" question: the fixed R2 answer tokens, the boundary
/// reasons, and the refusal codes.
/// </summary>
public static class BlockExitProtocol
{
    /// <summary>
    /// Answers from open to restrictive, with "unknown" separate; the Verdicts list keeps this
    /// order.
    /// </summary>
    public const string Uncontrolled = "uncontrolled";
    public const string Stop = "stop";
    public const string Approach = "approach";
    public const string Clear = "clear";
    public const string Unknown = "unknown";

    /// <summary>The fixed R2 answer tokens.</summary>
    public static IReadOnlyList<string> Verdicts { get; } = [Uncontrolled, Stop, Approach, Clear, Unknown];

    // ----- the block, as nothing was read (before any boundary verdict) -----
    public const string NotControlled = "block_not_controlled";
    /// <summary>
    /// These codes explain the whole block before any boundary is judged, so they are reported
    /// instead of per-end reasons.
    /// </summary>
    public const string TrainsNotKnown = "block_trains_not_known";
    public const string EndsNotOrdered = "block_ends_not_ordered";
    public const string NoFacts = "block_facts_unavailable";
    public const string BlockLocked = "block_locked";

    // ----- a boundary not crossed -----
    public const string EndOfTrack = "exit_end_of_track";
    /// <summary>
    /// Codes in this group go with a boundary that cannot be crossed.
    /// </summary>
    public const string PointsAgainst = "exit_points_against";
    public const string NextBlockOccupied = "next_block_occupied";
    public const string NextBlockReserved = "next_block_reserved";
    public const string NextBlockOutOfService = "next_block_out_of_service";
    public const string NextBlockLocked = "next_block_locked";
    public const string RouteNotSet = "exit_route_not_set";
    public const string SignalHeld = "exit_signal_held";
    public const string SignalStop = "exit_signal_stop";
    public const string ExitLocked = "exit_block_end_locked";
    public const string NextBlockEntryLocked = "next_block_entry_locked";

    // ----- a boundary approachable, or clear -----
    public const string SignalApproach = "exit_signal_approach";
    public const string SignalClear = "exit_signal_clear";
    public const string NextBlockDark = "next_block_dark";
    public const string NextExitStop = "next_block_exit_stop";

    // ----- a boundary unknown -----
    public const string PathClear = "exit_path_clear";
    public const string NextBlockDetectionUnknown = "next_block_detection_unknown";
    public const string PointsUnknown = "exit_points_unknown";
    public const string PathAmbiguous = "exit_path_ambiguous";
    public const string MovableAlignment = "exit_movable_alignment_unknown";
    public const string SignalUnknown = "exit_signal_unknown";
    public const string NextExitUnknown = "next_block_exit_unknown";

    /// <summary>
    /// Every reason code listed here is well under this length; a new code must fit too.
    /// </summary>
    public const int MaximumReasonLength = 64;

    /// <summary>
    /// Null gives false rather than throwing, and matching is exact and case-sensitive, so "Stop"
    /// is rejected.
    /// </summary>
    public static bool IsVerdict(string token) => token is not null && Verdicts.Contains(token);
}
