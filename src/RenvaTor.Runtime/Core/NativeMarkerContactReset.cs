namespace RenvaTor.Runtime.Core;

using System;
using RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// A block marker's reset mode replacing its mechanical, indicator-driven clearing. It settles only the
/// CURRENT pass when its contact is passed: a pass's activation sets the contact ON, its release may clear
/// it or restart its timer, and its reset trigger decides when the contact is cleared again.
/// </summary>
internal static class NativeMarkerContactReset
{
    /// <summary>The confirmed modes; a mode this set lacks is no confirmed row at all, Forced included.</summary>
    internal static bool Applies(OrganizationBlockMarkerReset reset) => Row(reset).Applied;

    /// <summary>The contact on entry, settled by its ON activation; OFF is no pass state this resets.</summary>
    internal static NativeMarkerContactState Activated(
        OrganizationBlockMarkerReset reset,
        NativeMarkerContactState state,
        DateTimeOffset now,
        bool indicatorPresent)
    {
        // Row throws for a mode the rules table lacks, so every entry point rejects an unknown
        // mode before touching the state.
        var row = Row(reset);
        // An OFF contact becomes ON stamped with now for both OnAt and OffAt and marked Rose; an
        // ON contact turns OFF only where the row flips on activation, and any other state passes
        // through unchanged.
        var on = state.Level is NativeMarkerContactLevel.Off
            ? new NativeMarkerContactState(NativeMarkerContactLevel.On, now, now, false, default) { Rose = true }
            : state.Level is NativeMarkerContactLevel.On && row.OnActivation == NativeMarkerActivation.Flips
                ? state with { Level = NativeMarkerContactLevel.Off, Requested = false }
                : state;
        // A contact that ends OFF has no release to settle, so the input-off rule is skipped.
        if (on.Level is NativeMarkerContactLevel.Off)
            return on;
        return row.OnInputOff switch
        {
            // The release clears the contact, the requested target with it.
            NativeMarkerInputOff.Clears =>
                on with { Level = NativeMarkerContactLevel.Off, Requested = false },
            // Without an indicator the release clears the contact; with one it stays until its reset.
            NativeMarkerInputOff.ClearsWithoutIndicator when !indicatorPresent =>
                on with { Level = NativeMarkerContactLevel.Off, Requested = false },
            // The timer restarts from the release.
            NativeMarkerInputOff.RestartsTimer => on with { OffAt = now },
            _ => on,
        };
    }

    /// <summary>
    /// The contact once its reset trigger is checked: OFF when the reset is due, unknown where the reset
    /// may be held back or the indicator's reading is in doubt, ON otherwise.
    /// </summary>
    internal static NativeMarkerContactState Passed(
        OrganizationBlockMarkerReset reset,
        NativeMarkerContactState state,
        DateTimeOffset now,
        NativeMarkerIndicatorLevel indicator)
    {
        var row = Row(reset);
        var watch = state.Watch;
        // Null means the reset cannot be decided from the readings, which the level below turns
        // into unknown.
        bool? due = row.ResetsOn switch
        {
            NativeMarkerResetTrigger.Request => state.Requested,
            NativeMarkerResetTrigger.Timer => now - (row.OnInputOff == NativeMarkerInputOff.RestartsTimer
                ? state.OffAt : state.OnAt) >= TimeSpan.FromMilliseconds(reset.TimerMs ?? 0),
            NativeMarkerResetTrigger.IndicatorActivation => IndicatorActivated(indicator, ref watch),
            NativeMarkerResetTrigger.IndicatorDeactivationOrPoll => IndicatorDeactivatedOrPolled(
                row, state.OnAt, now, indicator, ref watch),
            _ => false,
        };
        // A due reset that Forced has not lifted reads unknown rather than OFF, because the input
        // may still hold it back.
        var level = due is null
            ? NativeMarkerContactLevel.Unknown
            : due.Value
                ? Vetoable(reset) ? NativeMarkerContactLevel.Unknown : NativeMarkerContactLevel.Off
                : NativeMarkerContactLevel.On;
        // Requested survives only while the contact stays ON; an OFF or unknown result drops the
        // pending request.
        return state with
        {
            Level = level,
            Requested = level is NativeMarkerContactLevel.On && state.Requested,
            Watch = watch,
        };
    }

    /// <summary>The caveat of a block the reset leaves unmodeled, or none.</summary>
    internal static string? Note(string marker, OrganizationBlockMarkerReset reset) => Applies(reset)
        ? Vetoable(reset)
            ? marker + " uses the " + reset.Mode + " reset without Forced Reset, which TrainController "
                + "holds back while the contact's input still reports; what a marker's input is has not "
                + "been established, so its contact reads unknown once its reset is due."
            : null
        : marker + " uses the " + reset.Mode + " reset, which RenvaTor does not apply; it resets "
            + "for every train.";

    /// <summary>
    /// A reset on a pre-orange indicator's activation. A gap forfeits the sample it was armed on: an ON
    /// following a gap is one the reset may have missed, so it reads unknown.
    /// </summary>
    private static bool? IndicatorActivated(NativeMarkerIndicatorLevel level, ref NativeMarkerIndicatorWatch watch)
    {
        // Sampled is set here only so the watch records that a reading was taken; this trigger
        // never reads it.
        watch = watch with { Sampled = true };
        switch (level)
        {
            // An unknown reading leaves LastKnown alone and only marks the gap, so an earlier OFF
            // can still arm the next ON.
            case NativeMarkerIndicatorLevel.Unknown:
                watch = watch with { Gap = true };
                return false;
            case NativeMarkerIndicatorLevel.Off:
                watch = watch with { LastKnown = NativeMarkerIndicatorLevel.Off, Gap = false };
                return false;
            // A known OFF followed by ON is the activation edge; LastKnown is left at OFF, so the
            // reset stays due while ON persists.
            case NativeMarkerIndicatorLevel.On when watch.LastKnown is NativeMarkerIndicatorLevel.Off:
                return true;
            // ON after a gap with no armed OFF may be an edge seen through the gap, so it is
            // reported as doubt.
            case NativeMarkerIndicatorLevel.On when watch.Gap:
                return null;
            case NativeMarkerIndicatorLevel.On:
                watch = watch with { LastKnown = NativeMarkerIndicatorLevel.On };
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// The boards' poll: cadence from the pass's activation, a false below it, and an unknown driven
    /// level breaking the run a confirmed ON held.
    /// </summary>
    private static bool? IndicatorDeactivatedOrPolled(
        NativeMarkerResetMode row,
        DateTimeOffset onAt,
        DateTimeOffset now,
        NativeMarkerIndicatorLevel level,
        ref NativeMarkerIndicatorWatch watch)
    {
        // Poll modes must carry a period; a row without one throws instead of polling with a zero
        // cadence.
        var period = TimeSpan.FromMilliseconds(row.PollMs
            ?? throw new InvalidOperationException("native_marker_reset_poll_missing"));
        // The first sample arms listening only if the indicator is already ON and schedules the
        // first poll one period after the pass's activation, e.g. OnAt 10:00:00.000 with 500 ms
        // gives 10:00:00.500.
        if (!watch.Sampled)
            watch = watch with { Sampled = true, Listening = level == NativeMarkerIndicatorLevel.On, NextPollAt = onAt + period };
        switch (level)
        {
            case NativeMarkerIndicatorLevel.Unknown:
                watch = watch with { Gap = true };
                break;
            case NativeMarkerIndicatorLevel.Off:
                // Only while listening does a drop from a confirmed ON count as the deactivation.
                if (watch.Listening && watch.LastKnown is NativeMarkerIndicatorLevel.On)
                    return true;
                watch = watch with { LastKnown = NativeMarkerIndicatorLevel.Off, Gap = false };
                break;
            case NativeMarkerIndicatorLevel.On:
                // While listening, an ON that follows a gap cannot prove the run held unbroken, so
                // it is reported as doubt.
                if (watch.Listening && watch.Gap)
                    return null;
                watch = watch with { LastKnown = NativeMarkerIndicatorLevel.On, Gap = false };
                break;
        }
        // Between polls nothing is due; readings above only update the watch.
        if (now < watch.NextPollAt)
            return false;
        switch (level)
        {
            // A poll that finds the indicator OFF is due at once.
            case NativeMarkerIndicatorLevel.Off:
                return true;
            // A poll that finds it ON starts listening and schedules the next poll one period from
            // now, not from the missed slot.
            case NativeMarkerIndicatorLevel.On:
                watch = watch with
                {
                    Listening = true,
                    NextPollAt = now + period,
                };
                return false;
            // An unknown reading at poll time cannot decide the reset.
            default:
                return null;
        }
    }

    /// <summary>
    /// Only rows flagged ForcedLiftsVeto can be held back, and setting Forced removes the hold.
    /// </summary>
    private static bool Vetoable(OrganizationBlockMarkerReset reset) => Row(reset).ForcedLiftsVeto && !reset.Forced;

    private static NativeMarkerResetMode Row(OrganizationBlockMarkerReset reset) => NativeMarkerResetRules.Mode(reset.Mode)
        ?? throw new InvalidOperationException("native_marker_reset_mode_unknown");
}
