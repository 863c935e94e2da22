using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace RenvaTor.Runtime.Contracts;

/// <summary>Schema-pinned protocol of one train-movement diagnosis exchange (DESIGN.md Section 968).</summary>
/// <remarks>
/// One HTTP POST per exchange: a request naming the layout and (optionally) the train already
/// resolved to a stable id, and a response carrying every check, the closed verdict for each, and
/// the single fix offer — the first blocking check's command or next step. The layout id travels so
/// the active layout is checked before its state leaves the host. No command acts and no step
/// navigates here. Publishing new tokens or paths, or changing which requests are valid, requires a
/// version revision — existing tokens keep meaning what they always meant.
/// </remarks>
public static class TrainMovementProtocol
{
    /// <summary>Shared host path of the diagnosis exchange; the response carries the canonical present-time diagnosis.</summary>
    public const string DiagnosePath = "/api/v1/operate/train-movement/diagnose";

    /// <summary>Shared host path of the diagnosis-less judgement; the response carries the Section 972 verdict and no movement diagnosis.</summary>
    public const string HealthPath = "/api/v1/operate/train-movement/health";

    /// <summary>Host path of the guarded consist release.</summary>
    public const string UnlinkConsistPath = "/api/v1/operate/train-movement/unlink-consist";

    /// <summary>Maximum raw request bytes either side reads from one conversation.</summary>
    public const int MaximumRequestBytes = 4 * 1024;

    /// <summary>Maximum raw response bytes either side reads from one conversation.</summary>
    public const int MaximumResponseBytes = 2 * 1024 * 1024;

    /// <summary>Maximum train groups one response may enumerate.</summary>
    public const int MaximumTrains = 500;

    /// <summary>Maximum layout-wide slot advisories one response may carry.</summary>
    public const int MaximumSlotNotices = 500;

    /// <summary>Notice kind a reserved slot locked or driven as the addressable member of a consist.</summary>
    public const string SlotConsistMember = "consist_member";

    /// <summary>Notice kind a reserved slot left holding only bare advanced-consist membership.</summary>
    public const string SlotConsistBroken = "consist_link_broken";

    /// <summary>Notice kind a reserved slot in use though its throttle row grants no authority.</summary>
    public const string SlotInUseNoThrottle = "in_use_no_throttle";

    /// <summary>Maximum layout-wide train advisories one response may carry.</summary>
    public const int MaximumRosterNotices = 500;

    /// <summary>Notice kind a train whose scale is unknown.</summary>
    public const string RosterScaleUnknown = "scale_unknown";

    /// <summary>Maximum bytes a train name may occupy in a response.</summary>
    public const int MaximumNameLength = 240;

    /// <summary>Maximum bytes a check reason or next-step text may occupy in a response.</summary>
    public const int MaximumTextLength = 480;

    /// <summary>Maximum bytes an action token, reason code, source, or check code may occupy.</summary>
    public const int MaximumTokenLength = 120;

    /// <summary>Source of a train that is addressable on the attached hardware.</summary>
    public const string PhysicalSource = "physical";

    /// <summary>Source of a train that is simulated.</summary>
    public const string SimulationSource = "simulation";

    /// <summary>Top-level reason while the layout runtime is unavailable.</summary>
    public const string RuntimeUnavailable = "train_movement_runtime_unavailable";

    /// <summary>Top-level reason the requested train id is not a train of the layout.</summary>
    public const string TrainUnknown = "train_movement_train_unknown";

    /// <summary>Per-train reason no later check evaluated the rollout.</summary>
    public const string Unclassified = "unclassified";

    /// <summary>Check: the DCC connector.</summary>
    public const string Connection = "connection";

    /// <summary>Check: DCC track power on its answered connection.</summary>
    public const string TrackPower = "track_power";

    /// <summary>Check: a live per-train operating session.</summary>
    public const string Session = "session";

    /// <summary>Check: crew authority to run the train.</summary>
    public const string CrewAuthority = "crew_authority";

    /// <summary>Check: an assigned locomotive and a reserved throttle.</summary>
    public const string ThrottleAssignment = "throttle_assignment";

    /// <summary>Check: the rollout clear of an emergency stop.</summary>
    public const string SafetyStop = "safety_stop";

    /// <summary>Check: a decoder hard lock that contradicts the operating session.</summary>
    public const string DecoderSlot = "decoder_slot";

    /// <summary>Check: the next block ahead not held by a route lock.</summary>
    public const string RouteHold = "route_hold";

    /// <summary>Check: the next block ahead not occupied.</summary>
    public const string BlockAhead = "block_ahead";

    /// <summary>Check: the next block's signal not showing a stop aspect.</summary>
    public const string SignalAhead = "signal_ahead";

    /// <summary>Check: a positive effective speed limit.</summary>
    public const string SpeedLimit = "speed_limit";

    /// <summary>Check: no still-effective rule pinning an explicit speed zero.</summary>
    public const string RuleHold = "rule_hold";

    /// <summary>Check: no run path stop marker pinning an explicit speed zero.</summary>
    public const string StopMarker = "stop_marker";

    /// <summary>Check: the operating speed above the movement floor.</summary>
    public const string SpeedZero = "speed_zero";

    /// <summary>Verdict: the check passed for this rollout.</summary>
    public const string Passed = "passed";

    /// <summary>Verdict: the check actively blocks this rollout.</summary>
    public const string Blocked = "blocked";

    /// <summary>Verdict: the read side could not be evaluated.</summary>
    public const string Unknown = "unknown";

    /// <summary>Verdict: the check does not apply to this state.</summary>
    public const string NotApplicable = "not_applicable";

    /// <summary>Fix offer carried by a check that names a command.</summary>
    public const string CommandStep = "command";

    /// <summary>Fix offer carried by a check that opens a destination instead of running a command.</summary>
    public const string NavigateStep = "navigate";

    /// <summary>Host command that turns track power on through the layout's configured connections.</summary>
    public const string TrackPowerOn = "track_power_on";

    /// <summary>Recipe action that opens the hardware-connections panel without running a command.</summary>
    public const string OpenHardwareConnections = "open_hardware_connections";

    /// <summary>Recipe action that opens the run page's operating controls.</summary>
    public const string OpenRunPage = "open_run_page";

    /// <summary>Withdrawn recipe-navigation token that opened the privileged simulation recipe; retained for token reservation only.</summary>
    [Obsolete("ControlSet 1.5: privileged simulation controls are removed from Operate. Retained for token reservation only; no emitter may return.")]
    public const string OpenSimulation = "open_simulation";

    /// <summary>Recipe action that opens crew management.</summary>
    public const string OpenCrewManagement = "open_crew_management";

    /// <summary>Recipe action that opens the continuous dispatch panel.</summary>
    public const string OpenCtcPanel = "open_ctc_panel";

    /// <summary>Command token that releases the manual bare link of one consist member through its DCC connection.</summary>
    public const string UnlinkConsist = "unlink_consist";

    /// <summary>Whether one next-step token targets a DCC connection.</summary>
    public static bool StepTargetsConnection(string token) =>
        token is TrackPowerOn or UnlinkConsist;

    /// <summary>Whether one unlink request is structurally valid (SEMANTICS_CONTRACT.md Section 11.1.11).</summary>
    /// <remarks>Member addresses span 1-9983; top slots span 1-1023. The active layout still owns which identifiers are real.</remarks>
    public static bool ValidUnlink(
        TrainMovementUnlinkRequest? value)
        => value is not null
            && value.LayoutId != Guid.Empty
            && value.TrainId != Guid.Empty
            && value.ConnectionId != Guid.Empty
            && value.MemberAddress is >= 1 and <= 9983
            && value.TopSlot is >= 1 and <= 1023;

    /// <summary>Whether one path is a known diagnosis-protocol path.</summary>
    public static bool KnownPath(
        string? path) =>
        path is DiagnosePath or HealthPath;

    /// <summary>Whether one decoded request is structurally valid for its path (SEMANTICS_CONTRACT.md Section 11.3).</summary>
    /// <remarks>Every request carries one nondefault layout id; the diagnosis path carries one nondefault train id and the health path carries none. The active layout still owns whether both identifiers are real.</remarks>
    public static bool ValidRequest(
        TrainMovementRequest? value,
        string? path) =>
        value is not null
            && KnownPath(path)
            && value.LayoutId != Guid.Empty
            && (path == DiagnosePath
                ? value.TrainId is { } train && train != Guid.Empty
                : value.TrainId is null);

    /// <summary>Closed step kind of one token; null when the token is not a published step (SEMANTICS_CONTRACT.md Section 11.1.6).</summary>
    public static string? StepKind(
        string? token)
        => token switch
        {
            TrackPowerOn
                or UnlinkConsist => CommandStep,
            OpenCtcPanel or OpenHardwareConnections or OpenRunPage or OpenSimulation or OpenCrewManagement => NavigateStep,
            _ => null
        };

    /// <summary>Whether one string is a valid closed-set token (Section 11.1.7).</summary>
    public static bool IsToken(
        string? value)
        => value is { Length: > 0 and <= MaximumTokenLength } && value.All(character =>
            (character is >= 'a' and <= 'z') || (character is >= '0' and <= '9') || character == '_');

    /// <summary>The value when it is a valid reason token; null when missing; the unavailable catch-all otherwise.</summary>
    public static string?
        Reason(string? reason)
        => reason is null
            ? null
            : IsToken(reason)
                ? reason
                : "train_movement_unavailable";

    /// <summary>Closed layout-wide slot sub-kind set; any other kind is profile drift.</summary>
    public static readonly ImmutableArray<string> SlotNoticeKinds =
        [SlotConsistMember, SlotConsistBroken, SlotInUseNoThrottle];

    /// <summary>Closed layout-wide train roster sub-kind set; any other kind is profile drift.</summary>
    public static readonly ImmutableArray<string> RosterNoticeKinds =
        [RosterScaleUnknown];

    /// <summary>The closed diagnosis check set, in evaluation order.</summary>
    public static readonly ImmutableArray<string> CheckCodes =
        [Connection, TrackPower, Session, CrewAuthority, ThrottleAssignment, SafetyStop,
         DecoderSlot, RouteHold, BlockAhead, SignalAhead, SpeedLimit, RuleHold, StopMarker, SpeedZero];

    /// <summary>The closed verdict set.</summary>
    public static readonly ImmutableArray<string> Verdicts =
        [Passed, Blocked, Unknown, NotApplicable];

    /// <summary>The closed next-step token set — the command and navigation tokens the checks use.</summary>
    public static readonly ImmutableArray<string> NextStepTokens =
        [TrackPowerOn, OpenHardwareConnections, OpenRunPage, OpenSimulation, OpenCrewManagement, OpenCtcPanel, UnlinkConsist];
}

/// <summary>Wire shape of a diagnosis request.</summary>
/// <param name="LayoutId">Layout identifier both sides compare to their active layout. The train resolves against that layout.</param>
public sealed record TrainMovementRequest(
    Guid LayoutId)
{
    /// <summary>Train identifier to diagnose; required on the diagnosis path and absent on the health path.</summary>
    public Guid?
        TrainId
    {
        // On the diagnosis path ValidRequest accepts only a non-null TrainId that is not
        // Guid.Empty. On the health path it accepts only null. So an explicit empty Guid fails on
        // both paths, which keeps "absent" and "default" apart.
        get;
        // TrainId is set through an object initializer because it is not a positional parameter.
        // Leaving it out produces null, which is the only form the health path accepts.
        init;
    }
}

/// <summary>Verdict of the gates toward field movement, evaluated against the same snapshot the run path uses.</summary>
/// <param name="LayoutId">Layout the diagnosis belongs to.</param>
/// <param name="TrainId">Train the rollout belongs to; empty when the exchange refused before evaluation.</param>
/// <param name="TrainName">Display name of the train.</param>
/// <param name="Source">physical or simulation.</param>
/// <param name="Revision">Owning layout revision the train groups were projected at.</param>
/// <param name="AtUtc">Timestamp the diagnosis was evaluated.</param>
/// <param name="Checks">The closed check set in evaluation order; empty before the train resolves.</param>
/// <param name="FirstBlocking">Index in Checks of the first blocking check; null when none blocks or the exchange refused before evaluation.</param>
/// <param name="Summary">One operator sentence naming the verdict.</param>
/// <param name="Reason">Closed top‑level reason when the exchange refused.</param>
public sealed record TrainMovementDiagnosis(
    Guid LayoutId,
    Guid TrainId,
    string TrainName,
    string Source,
    long Revision,
    DateTimeOffset AtUtc,
    ImmutableArray<TrainMovementCheck> Checks,
    int? FirstBlocking,
    string Summary,
    string? Reason)
{
    /// <summary>Whether the crew has asked this train to move now.</summary>
    public bool
        AskedToMove
    {
        // AskedToMove sits outside the positional constructor, so a diagnosis built without an
        // initializer reports false. A refused exchange therefore reads as "not asked" rather than
        // as unknown.
        get;
        // Being init-only keeps the diagnosis immutable after construction; a change needs a
        // with-expression. It also counts in the record's generated equality, so two diagnoses
        // that differ only here compare unequal.
        init;
    }

    /// <summary>Whether the train is moving now.</summary>
    public bool
        Moving
    {
        // Moving defaults to false when omitted, just as AskedToMove does. A client comparing the
        // two sees a train asked to move but not moving only when the producer sets both
        // explicitly.
        get;
        // Being init-only, this flag counts in record equality and copies through with-expressions
        // like the positional members.
        init;
    }

    /// <summary>Announcement-block name of the rollout; empty when none.</summary>
    public string
        BlockName
    {
        // BlockName is a non-nullable string, but it is not assigned by the positional
        // constructor. Its value comes only from the object initializer the producer writes.
        get;
        // As an init-only member, BlockName is carried into copies made with a with-expression
        // unless that expression overrides it, and it takes part in record equality.
        init;
    }
}

/// <summary>Result of one train-movement exchange; no command acts and no navigation occurs in response to it.</summary>
/// <param name="Success">Whether the exchange succeeded; false on every refused variant.</param>
/// <param name="Diagnosis">The canonical diagnosis on a success when a train was named; null on the health path and on every refused variant.</param>
/// <param name="Health">The diagnosis-less health on a success when no train was named; null on the diagnosis path and on every refused variant.</param>
/// <param name="ErrorMessage">Refusal reason; null on success.</param>
public sealed record TrainMovementResult(
    bool
        Success,
    TrainMovementDiagnosis? Diagnosis,
    LayoutMovementHealth? Health,
    string? ErrorMessage);

/// <summary>One fix offer of the shared control diagnosis (DESIGN.md Section 950; SEMANTICS_CONTRACT.md Section 11.1.5–.6).</summary>
/// <remarks>
/// Every action token is a closed contract member; a value outside its set is profile drift,
/// never a guessed destination, never a rewrite, and never a verdict change.
/// </remarks>
/// <param name="Kind">Step kind: command or navigate.</param>
/// <param name="Token">Closed action token the host executes when a human picks the control.</param>
/// <param name="TargetId">For track_power_on, the DCC connection the step targets; a navigate step carries none.</param>
/// <param name="Text">One operator sentence describing the command or destination.</param>
public sealed record TrainMovementNextStep(
    string? Kind,
    string? Token,
    Guid? TargetId,
    string? Text);
