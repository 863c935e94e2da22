/*
 * Names the train actions and the two triggers used by marker practice rules, and decides which
 * trigger may start which action. The marker trigger pairs with ramp, brake-to-stand and stop-at,
 * while the unmeasured-block trigger pairs only with the stop-contact search.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

public static class MarkerPracticeActions
{
    public const string Trigger = "TrainReachedMarker";
    public const string SearchTrigger = "TrainEnteredUnmeasuredBlock";
    public const string Prefix = "train.";
    public const string RampSpeed = "train.rampSpeed";
    public const string BrakeToStand = "train.brakeToStand";
    public const string StopAt = "train.stopAt";
    public const string StopContactSearch = "train.stopContactSearch";

    /// <summary>
    /// All leaves out StopContactSearch, so Hook can accept it only through SearchTrigger, while
    /// Every lists the whole family.
    /// </summary>
    public static ImmutableArray<string> All { get; } =
        [RampSpeed, BrakeToStand, StopAt];

    public static ImmutableArray<string> Every { get; } =
        [RampSpeed, BrakeToStand, StopAt, StopContactSearch];

    public static ImmutableArray<string> Triggers { get; } =
        [Trigger, SearchTrigger];

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, these are two separate pairings, so (Trigger,
    /// StopContactSearch) and (SearchTrigger, StopAt) both give false.
    /// </summary>
    public static bool Hook(string trigger, string action) =>
        trigger == Trigger && action is not null && All.Contains(action) ||
        trigger == SearchTrigger && action == StopContactSearch;

    public static bool Family(string? action) =>
        action is not null && Every.Contains(action);

    public static bool FamilyTrigger(string? trigger) =>
        trigger is not null && Triggers.Contains(trigger);
}

public static class MarkerPracticeNotes
{
    /// <summary>
    /// This is the only value the parameter compiler's Choice accepts for the brake-to-stand note
    /// field.
    /// </summary>
    public const string SlowestRunningSpeedUnset = "slowestRunningSpeedUnset";

    public static ImmutableArray<string> All { get; } = [SlowestRunningSpeedUnset];
}
