/*
 * Maps a check code and a TrainMovementCopyFacts record to English sentences. Title gives the
 * heading that Unknown, NotApplicable, Ahead and the fallback branches reuse, and Passed, Blocked
 * and Ahead each fall back to it for codes they do not list. Optional facts are spliced in by
 * small helpers that return an empty string for null, so a sentence reads whole with or without
 * the fact. Numbers are formatted with the invariant culture, so the text does not vary with the
 * machine's locale.
 */
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The plain-language text of a train movement diagnosis: each check's title, the sentence for its
/// verdict, the next step's wording and the summaries. Every sentence is built only from the facts
/// shown, so the same facts always give the same text.
/// </summary>
internal static class TrainMovementCopy
{
    /// <summary>
    /// An unlisted code is returned as its own title, so the fallback sentences in the other
    /// methods still name it.
    /// </summary>
    internal static string Title(string code) => code switch
    {
        TrainMovementProtocol.Connection => "Command station connection",
        TrainMovementProtocol.TrackPower => "Track power",
        TrainMovementProtocol.Session => "Operating session",
        TrainMovementProtocol.CrewAuthority => "Crew authority",
        TrainMovementProtocol.ThrottleAssignment => "Throttle assignment",
        TrainMovementProtocol.SafetyStop => "Safety stop",
        TrainMovementProtocol.DecoderSlot => "Decoder slot",
        TrainMovementProtocol.RouteHold => "Route",
        TrainMovementProtocol.BlockAhead => "Block ahead",
        TrainMovementProtocol.SignalAhead => "Signal ahead",
        TrainMovementProtocol.SpeedLimit => "Speed limit",
        TrainMovementProtocol.RuleHold => "Operating rules",
        TrainMovementProtocol.StopMarker => "Stop marker",
        TrainMovementProtocol.SpeedZero => "Throttle",
        _ => code,
    };

    /// <summary>
    /// Each branch uses the specific fact when it is present and otherwise drops to a generic
    /// sentence. For example, LimitMph 25.0 gives "may run at up to 25 mph", while a null limit
    /// gives "No speed limit holds" the train.
    /// </summary>
    internal static string Passed(string code, TrainMovementCopyFacts shown) => code switch
    {
        TrainMovementProtocol.Connection => $"{Connection(shown)} is connected.",
        TrainMovementProtocol.TrackPower => $"Track power is on{On(shown.Connection)}.",
        TrainMovementProtocol.Session => $"{shown.Train} is in the running session.",
        TrainMovementProtocol.CrewAuthority => $"{shown.Train} has a crew with authority to run.",
        TrainMovementProtocol.ThrottleAssignment => shown.VirtualAddress is { } address
            ? $"{shown.Train} is assigned to a throttle on address {Number(address)}."
            : $"{shown.Train} is assigned to a throttle.",
        TrainMovementProtocol.SafetyStop => "No safety stop is in force.",
        TrainMovementProtocol.DecoderSlot => $"The decoder slot of {shown.Train} is free to run.",
        TrainMovementProtocol.RouteHold => $"The route of {shown.Train} is set.",
        TrainMovementProtocol.BlockAhead => shown.Block is { } block
            ? $"Block {block} ahead is clear."
            : "The block ahead is clear.",
        TrainMovementProtocol.SignalAhead => shown.Signal is { } signal
            ? $"Signal {signal} ahead permits the move{Showing(shown.Aspect)}."
            : "The signal ahead permits the move.",
        TrainMovementProtocol.SpeedLimit => shown.LimitMph is { } limit
            ? $"{shown.Train} may run at up to {Number(limit)} mph{For(shown.Vehicle)}."
            : $"No speed limit holds {shown.Train}.",
        TrainMovementProtocol.RuleHold => "No operating rule holds the train.",
        TrainMovementProtocol.StopMarker => "No stop marker holds the train.",
        TrainMovementProtocol.SpeedZero => $"{shown.Train} is asked to move.",
        _ => $"{Title(code)}: passed.",
    };

    /// <summary>
    /// For BlockAhead an occupying train takes precedence over a bare block name, and with no block
    /// name the text reads "Block ahead is occupied by …". ConsistTopIsSlot prefixes "slot " to the
    /// consist top. Unlike Passed, the fallback appends the cause in parentheses.
    /// </summary>
    internal static string Blocked(string code, string? cause, TrainMovementCopyFacts shown) => code switch
    {
        TrainMovementProtocol.Connection => $"{Connection(shown)} is not connected.",
        TrainMovementProtocol.TrackPower => $"Track power is off{On(shown.Connection)}.",
        TrainMovementProtocol.Session => shown.HoldConnection is { } holder
            ? $"{shown.Train} is held by the session on {holder}."
            : $"{shown.Train} is not in a running session.",
        TrainMovementProtocol.CrewAuthority => $"{shown.Train} has no crew with authority to run.",
        TrainMovementProtocol.ThrottleAssignment => shown.ContestSender is { } sender
            ? $"{sender}{On(shown.ContestConnection)} is also driving the decoder of {shown.Train}."
            : $"{shown.Train} is not assigned to a throttle.",
        TrainMovementProtocol.SafetyStop => "A safety stop is in force.",
        TrainMovementProtocol.DecoderSlot => shown.ConsistTop is { } top
            ? $"The decoder of {shown.Train} is linked into {(shown.ConsistTopIsSlot ? "slot " : "")}{top}."
            : $"The decoder slot of {shown.Train} cannot run the train.",
        TrainMovementProtocol.RouteHold => shown.Schedule is { } schedule
            ? $"{shown.Train} waits for a route of schedule {schedule}."
            : $"{shown.Train} waits for its route to be set.",
        TrainMovementProtocol.BlockAhead => shown.OtherTrain is { } other
            ? $"Block {shown.Block ?? "ahead"} is occupied by {other}."
            : shown.Block is { } block
                ? $"Block {block} ahead is not clear."
                : "The block ahead is not clear.",
        TrainMovementProtocol.SignalAhead => shown.Signal is { } signal
            ? $"Signal {signal} ahead holds the train{Showing(shown.Aspect)}."
            : "The signal ahead holds the train.",
        TrainMovementProtocol.SpeedLimit => $"The speed limit{For(shown.Vehicle)} holds {shown.Train} at a stop.",
        TrainMovementProtocol.RuleHold => shown.Rule is { } rule
            ? $"Operating rule {rule} holds the train."
            : "An operating rule holds the train.",
        TrainMovementProtocol.StopMarker => "A stop marker holds the train.",
        TrainMovementProtocol.SpeedZero => $"The throttle of {shown.Train} is at stop.",
        _ => $"{Title(code)} holds the train{Because(cause)}.",
    };

    /// <summary>
    /// Goes through Title, so an unlisted code appears raw: code "X" with cause "timeout" gives "X
    /// cannot be judged for T right now (timeout)."
    /// </summary>
    internal static string Unknown(string code, string? cause, TrainMovementCopyFacts shown) =>
        $"{Title(code)} cannot be judged for {shown.Train} right now{Because(cause)}.";

    /// <summary>
    /// When Physical is false, the train's name is replaced by "a simulated train".
    /// </summary>
    internal static string NotApplicable(string code, TrainMovementCopyFacts shown) =>
        $"{Title(code)} does not apply to {(shown.Physical ? shown.Train : "a simulated train")}.";

    /// <summary>A passed check with a wait coming up further ahead.</summary>
    internal static string Ahead(string code, TrainMovementCopyFacts shown) => code switch
    {
        TrainMovementProtocol.BlockAhead => shown.Block is { } block
            ? $"{shown.Train} may move now, but will wait at block {block} further ahead."
            : $"{shown.Train} may move now, but will wait at a block further ahead.",
        TrainMovementProtocol.SignalAhead => shown.Signal is { } signal
            ? $"{shown.Train} may move now, but signal {signal} further ahead will stop it{Showing(shown.Aspect)}."
            : $"{shown.Train} may move now, but a signal further ahead will stop it.",
        _ => $"{shown.Train} may move now, but {Title(code).ToLowerInvariant()} will stop it further ahead.",
    };

    /// <summary>
    /// A missing partner reads "its partner", and a missing signal name switches to "the signal
    /// ahead".
    /// </summary>
    internal static string CallOn(TrainMovementCopyFacts shown) => shown.Signal is { } signal
        ? $"{shown.Train} may pass signal {signal} on a call-on to couple to {shown.Partner ?? "its partner"}."
        : $"{shown.Train} may pass the signal ahead on a call-on to couple to {shown.Partner ?? "its partner"}.";

    internal static string RulesNotFinished(TrainMovementCopyFacts shown)
    {
        var rule = shown.Rule is { } name ? $"Operating rule {name}" : "An operating rule";
        // RuleCount includes the named rule, so 3 adds " (2 more likewise)", while 1 or null adds
        // nothing.
        var others = shown.RuleCount is > 1 and var count
            ? $" ({Number(count - 1)} more likewise)" : "";
        return $"{rule} did not finish within its work limit{others}, so whether it holds the train is not known.";
    }

    /// <summary>
    /// Unlisted step codes are returned unchanged, so a new step shows its raw code until it is
    /// given wording here.
    /// </summary>
    internal static string StepText(string next, TrainMovementCopyFacts shown) => next switch
    {
        TrainMovementProtocol.TrackPowerOn => $"Turn track power on{On(shown.Connection)}.",
        TrainMovementProtocol.UnlinkConsist => $"Release the consist link of {shown.Train}{On(shown.Connection)}.",
        TrainMovementProtocol.OpenHardwareConnections => "Open the hardware connections.",
        TrainMovementProtocol.OpenRunPage => "Open the run page.",
        TrainMovementProtocol.OpenSimulation => "Open the simulation.",
        TrainMovementProtocol.OpenCrewManagement => "Open crew management.",
        TrainMovementProtocol.OpenCtcPanel => "Open the dispatch panel.",
        _ => next,
    };

    internal static string Moving(TrainMovementCopyFacts shared) => $"{shared.Train} is moving.";

    /// <summary>
    /// A null holdReason leaves just "T is held."
    /// </summary>
    internal static string Unclassified(string? holdReason, TrainMovementCopyFacts shared) =>
        $"{shared.Train} is held{Because(holdReason)}.";

    internal static string Clear(TrainMovementCopyFacts shared) => $"Nothing holds {shared.Train}.";

    /// <summary>
    /// A placed count of zero takes precedence over blocked. Otherwise 1 of 4 physical trains gives
    /// "1 of 4 trains on the layout is held.", and the verb turns to "are" for any other held
    /// count.
    /// </summary>
    internal static string HealthSummary(int blocked, int placed, bool physical)
    {
        var where = physical ? "on the layout" : "in the simulation";
        if (placed == 0) return $"No trains are placed {where}.";
        return blocked == 0
            ? $"No train {where} is held."
            : $"{Number(blocked)} of {Number(placed)} trains {where} {(blocked == 1 ? "is" : "are")} held.";
    }

    internal static string ScaleUnknownNotice(string name) =>
        $"The scale of {name} is not known, so its speeds cannot be shown in scale.";

    /// <summary>
    /// With no connection name, the sentence falls back to "The command station".
    /// </summary>
    private static string Connection(TrainMovementCopyFacts shown) =>
        shown.Connection is { } connection ? connection : "The command station";

    /// <summary>
    /// Returns an empty string for null, so callers can splice it in unconditionally; "Main"
    /// becomes " on Main".
    /// </summary>
    private static string On(string? connection) => connection is null ? "" : $" on {connection}";

    private static string For(string? vehicle) => vehicle is null ? "" : $" for {vehicle}";

    private static string Showing(string? aspect) => aspect is null ? "" : $", showing {aspect}";

    private static string Because(string? cause) => cause is null ? "" : $" ({cause})";

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero, so 25.0 gives "25" and
    /// 12.5 gives "12.5".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
