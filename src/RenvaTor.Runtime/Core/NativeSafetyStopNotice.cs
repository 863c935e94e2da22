/*
 * Holds the record of one safety stop and builds the text a dispatcher reads about it. Compose
 * picks one of three shapes: two stall wordings that name the awaited and current blocks, a
 * lost-position wording, or a general sentence whose reason comes from Plain. Plain looks the
 * cause up in the Sentence table and falls back to a generic line that keeps the raw cause code.
 * Each composed string, including the phone-lapse notice, goes through Sanitize, which folds
 * whitespace and control runs into single spaces and caps the length.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>
/// The prose a dispatcher can act on when a train is stopped for safety.
/// </summary>
internal sealed record NativeSafetyStopNotice(
    Guid TrainId,
    string TrainName,
    string Cause,
    string Text,
    string Severity,
    bool Throttle,
    bool Dispatcher,
    bool LostPosition,
    string StopKind,
    DateTimeOffset AtUtc,
    long Sequence)
{
    /// <summary>
    /// Cap on the length of a composed notice.
    /// </summary>
    internal const int MaximumTextLength = 480;

    /// <summary>
    /// lostPosition is checked before the cause, so a lost train always gets the lost-track
    /// wording, even when its cause is a stall code. awaitedBlockName is read only by the two stall
    /// branches.
    /// </summary>
    internal static string Compose(
        string trainName,
        string cause,
        bool lostPosition,
        NativeSafetyStopKind kind,
        string? blockName,
        string? awaitedBlockName = null)
    {
        // Any kind other than ServiceBrake is worded as an emergency stop.
        var applied = kind == NativeSafetyStopKind.ServiceBrake ? "with the service brake" : "in emergency";
        // Lowercase because it always sits mid-sentence, as in "RenvaTor stopped train 42 in
        // emergency: ...".
        var named = $"train {trainName}";

        // A stall says where the train was watched to go.
        if (!lostPosition && cause == "native_physical_train_stalled")
        {
            // Example: trainName "42", awaitedBlockName "C", blockName "B" and ServiceBrake give
            // "Train 42 stalled: it has not reached block C from block B in twice the time
            // RenvaTor expected. RenvaTor stopped it with the service brake and holds its blocks.
            // …". A null awaitedBlockName reads "the next block", and a null blockName drops the
            // "from" clause.
            return Sanitize(
                $"Train {trainName} stalled: it has not reached "
                + (awaitedBlockName is null ? "the next block" : $"block {awaitedBlockName}")
                + (blockName is null ? "" : $" from block {blockName}")
                + " in twice the time RenvaTor expected. RenvaTor stopped it "
                + $"{applied} and holds its blocks. "
                + "Check the train on the track, then drive it again to go on.");
        }

        // A train the next block has not seen is told apart from one that is only overdue.
        if (!lostPosition && cause == "native_physical_train_stalled_unseen")
        {
            // Compose never passes either stall cause to Plain, so the Sentence table entries for
            // these two codes do not shape these notices.
            return Sanitize(
                $"Train {trainName} stalled: "
                + (awaitedBlockName is null ? "the next block" : $"block {awaitedBlockName}")
                + " has not seen it" + (blockName is null ? "" : $" come from block {blockName}")
                + ", and RenvaTor cannot run it on until it does. RenvaTor stopped it "
                + $"{applied} and holds its blocks. "
                + "Check the train on the track, then drive it again to go on.");
        }

        // Example: lost, blockName "B3", emergency gives "RenvaTor lost track of train 42 after
        // block B3; stopped in emergency; it resumes when a detector sees it again." Otherwise,
        // cause "native_physical_manual_track_end" gives "RenvaTor stopped train 42 in emergency:
        // the track ends ahead." An unknown cause "x" ends "…driving it again (x)."
        return Sanitize(lostPosition
            ? $"RenvaTor lost track of {named}" + (blockName is null ? "" : $" after block {blockName}")
              + $"; stopped {applied}; it resumes when a detector sees it again."
            // A cause without its own sentence is kept verbatim beside its code.
            : $"RenvaTor stopped {named} {applied}: {Plain(cause)}.");
    }

    /// <summary>
    /// Removes runs of control or whitespace characters and caps the result.
    /// </summary>
    private static string Sanitize(string value)
    {
        // The input length is enough capacity, because characters are only replaced or dropped,
        // never added.
        var builder = new System.Text.StringBuilder(value.Length);
        // Starting as true makes leading whitespace and control characters drop out, so " \tHi"
        // becomes "Hi".
        var lastWasSpace = true;
        foreach (var character in value)
        {
            // Line breaks, tabs and other control characters all become plain spaces. A name
            // holding "\n" therefore cannot break the notice across lines.
            var normalized = char.IsControl(character) || char.IsWhiteSpace(character) ? ' ' : character;
            // Only the first space of a run is kept, so "a \n\t b" becomes "a b".
            if (normalized == ' ' && lastWasSpace)
            {
                continue;
            }

            // This is set only for characters that are actually appended, so it reflects the last
            // character written.
            lastWasSpace = normalized == ' ';
            builder.Append(normalized);
            // The check runs after each append, so the text never exceeds MaximumTextLength. It
            // stops at exactly 480 characters, even mid-word, and the rest of the input is
            // discarded.
            if (builder.Length == MaximumTextLength)
            {
                break;
            }
        }

        // TrimEnd removes the single trailing space left when the input ends in whitespace or the
        // cap lands on a space. A capped notice can therefore be 479 characters long.
        var sanitized = builder.ToString().TrimEnd();
        // Input that is empty or holds only whitespace and control characters, such as "\r\n",
        // produces this fixed sentence instead of an empty notice.
        return sanitized.Length == 0 ? "RenvaTor stopped a train." : sanitized;
    }

    /// <summary>
    /// The dispatcher's sentence for a cause, in plain words that say what to do; a cause
    /// without a sentence is kept verbatim beside a general one.
    /// </summary>
    internal static string Plain(string cause) => Sentence(cause)
        ?? $"it could not confirm the way ahead is safe. Check the train and the track ahead before driving it again ({cause})";

    /// <summary>Whether a cause has its own sentence; otherwise it is kept verbatim beside its code.</summary>
    internal static bool HasSentence(string cause) => Sentence(cause) is not null;

    /// <summary>
    /// Unlike Compose, this takes no cause or stop kind. Its fixed wording surrounds only the train
    /// name, which Sanitize still cleans and caps.
    /// </summary>
    internal static string ComposeLapseNotice(string trainName) => Sanitize(
        $"The phone driving train {trainName} stopped answering. RenvaTor did not stop the train; "
        + "the phone cannot drive it until it answers again.");

    /// <summary>
    /// Matching is exact and case-sensitive, and an unlisted code returns null, which Plain turns
    /// into the generic wording. Four speed-limit codes share one sentence through the or pattern.
    /// Entries carry no final period because Compose adds one after Plain's result.
    /// </summary>
    private static string? Sentence(string cause) => cause switch
    {
        "phone_control_lapsed"
            => "the phone driving it stopped answering. It stays stopped until it is driven again",
        "native_physical_freight_body_over_unmeasured_track"
            => "the train stands over track between blocks, where its cars cannot be placed. "
               + "Stand it wholly on one block's track, or set cars out only where they stand on a "
               + "block's track",
        "native_physical_block_length_required"
            => "a block ahead has no length. Give it a length in Block settings or measure it, then drive the train again",
        "native_physical_block_length_conflict"
            => "a block ahead has two lengths that disagree. Check its length in Block settings, then drive the train again",
        "native_physical_manual_signal_stop"
            => "the signal ahead is at stop",
        "native_physical_manual_block_occupied"
            => "the block ahead is occupied",
        "native_physical_manual_block_other_train"
            => "another train is in the block ahead",
        "native_physical_manual_block_settling"
            => "the detectors are still reporting after connecting",
        "native_physical_manual_braking_boundary"
            => "the train could not stop short of the next boundary",
        "native_physical_manual_track_end"
            => "the track ends ahead",
        "native_composition_partner_ahead"
            => "the train it is coupling with is just ahead",
        "native_physical_manual_partner_side_unknown"
            => "the cars or train it parted from share this block, and RenvaTor does not know "
               + "where they stand, so it may only move away from them, toward its own free end",
        "native_composition_dial_required"
            => "the train a split made has no throttle address to drive it by",
        "native_composition_running_order_invalid"
            => "it cannot tell where the train's locomotives stand among its cars. "
               + "Check which cars and locomotives the train holds, then drive it again",
        "native_composition_coupling_allowance"
            => "it reached the end of the coupling allowance. "
               + "Press Coupled if the cars are coupled; otherwise back off and close in again",
        "native_physical_manual_point_misaligned"
            => "a switch ahead is lined against the train",
        "native_physical_manual_point_unconfirmed"
            => "a switch ahead has not reported its position",
        "native_physical_manual_point_binding_required"
            => "a switch ahead is not bound to any hardware",
        "native_physical_manual_movable_alignment_required"
            => "a movable bridge ahead is not reported in line",
        "native_physical_manual_route_not_ready"
            => "the route ahead is not lined",
        "native_physical_schedule_marker_activation_invalid"
            => "a marker's distance or the train's contact positions could not be read. Check the "
               + "train's Detection Geometry on the website, then drive the train again",
        "native_physical_schedule_marker_bound_invalid"
            => "the destination's length or the train's speed could not be read to place its stop. "
               + "Check the block's length in Block settings and the train's speed calibration, then drive the train again",
        "native_physical_manual_route_other_train"
            => "the route ahead belongs to another train",
        "native_physical_manual_worker_protection"
            => "workers are protected on the track ahead",
        "simulation_track_work_protected"
            => "track work is protected ahead",
        "native_physical_manual_signal_speed_limit"
            => "the signal ahead requires a lower speed",
        "native_physical_manual_block_speed_limit"
        or "native_physical_manual_track_speed_limit"
        or "native_physical_manual_work_speed_limit"
        or "native_physical_manual_operating_mode_limit"
            => "a speed restriction applies ahead",
        "native_physical_manual_direction_change_stop_required"
            => "the train must stop before it changes direction",
        "native_physical_manual_observation_required"
            => "RenvaTor is missing a current observation of the railroad",
        "native_physical_observation_gap"
            => "RenvaTor lost sight of the railroad",
        "native_physical_manual_motion_unknown"
            => "RenvaTor cannot tell whether the train is standing",
        "native_physical_train_stalled"
            => "the train stalled, twice overdue at the next block",
        "native_physical_train_stalled_unseen"
            => "the train stalled, unseen at the next block and unable to run on",
        "native_physical_freight_front_anchor_required"
            => "it backed into a block, and RenvaTor cannot tell where its front is. "
               + "Take control of it again from the block it stands in",
        "speed_calibration_uncovered"
            => "its speed profile does not reach the throttle step it was given. "
               + "Run it at a lower speed, or measure its speeds again",
        "speed_minimum_running_speed_unset"
            => "its slowest running speed is not known, because its locomotive has no start level for this direction. "
               + "Set the start level in the locomotive's Speed facts on the website, then drive the train again",
        "native_physical_schedule_marker_ramp_invalid"
            => "the slowdown for a brake marker could not be planned from the marker and the train's speed facts. "
               + "Check the marker in the block editor and the locomotive's Speed facts on the website, then run the train again",
        _ => null
    };
}
