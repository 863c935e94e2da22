/*
 * Holds the wire vocabulary for hardware learning as constants: route paths, origin, mode, kind,
 * state, question and match tokens, error and ended-reason codes, and numeric caps, plus
 * predicates that test a string against one token set. The class holds no state, since every
 * member is a const or a static readonly array, so any caller can read it in any order. Each Is*
 * predicate compares with the string == operator, which is ordinal and case-sensitive, so
 * "Passive" or " passive" is rejected and null always yields false. A host-local start command
 * record follows, pairing a session id, mode and duration with optional connection and kind
 * filters.
 */
namespace RenvaTor.Runtime.Contracts;

using System;
using System.Collections.Immutable;

/// <summary>
/// bd70: wire vocabulary for the sparing install-wizard roster-binding phase
/// (architecture/011 section 3.3, "Hardware roster binding"). The state is
/// DERIVED, never stored: a Pending learned candidate plus an equal
/// <see cref="LocalHardwareObjectDeclaration"/> (same connection_id, kind,
/// hardware_address) IS "Suggested"; the presence of that same declaration
/// over a DIFFERENT candidate IS "Bound". "Unbound" is exactly what is
/// neither, and an accepted neighbour Create turns an Unbound row into a
/// Suggested one. Board mutations reuse the authenticated
/// /api/v1/board/hardware family unchanged, so no new mutation vocabulary
/// is introduced and the bd69 board-staleness contract carries over as is.
/// Only the ROSTER PRESENTATION is added here.
/// </summary>
public static class HardwareLearnProtocol
{
    // Host-local reads (the plan's fixed paths; mounted only on the
    // loopback-bound control surface).
    public const string StartPath = "/api/v1/hardware/learn/start";
    /// <summary>
    /// Status and stop share the /api/v1/hardware/learn prefix with StartPath, which keeps them
    /// apart from the package-local routes below under /api/v1/operate/package/hardware-learn.
    /// </summary>
    public const string StatusPath = "/api/v1/hardware/learn/status";
    public const string StopPath = "/api/v1/hardware/learn/stop";
    // Package-local v2.
    public const string ActivePath = "/api/v1/operate/package/hardware-learn/active";
    /// <summary>
    /// Every package-local path repeats the ActivePath prefix and differs only in its last segment,
    /// so changing the prefix means editing each of these strings.
    /// </summary>
    public const string BeginPath = "/api/v1/operate/package/hardware-learn/begin";
    public const string ObservationsPath = "/api/v1/operate/package/hardware-learn/observations";
    public const string DecisionsPath = "/api/v1/operate/package/hardware-learn/decisions";
    public const string CompletePath = "/api/v1/operate/package/hardware-learn/complete";
    /// <summary>
    /// The roster, unbind and unplaced routes serve the roster presentation that the class summary
    /// describes; an unplaced answer is held to MaximumUnplacedObjects rows.
    /// </summary>
    public const string RosterPath = "/api/v1/operate/package/hardware-learn/roster";
    public const string UnbindPath = "/api/v1/operate/package/hardware-learn/unbind";
    public const string UnplacedPath = "/api/v1/operate/package/hardware-learn/unplaced";

    // Fixed explicit WIRE tokens (never enum ordinals): declaration Origin of
    // a bound row.
    public const string OriginLearned = "learn";
    /// <summary>
    /// A bound row carries exactly one of these two origin tokens, marking whether its declaration
    /// came from learning or from the layout.
    /// </summary>
    public const string OriginLayout = "layout";

    // Cap of one unplaced-objects answer (no paging: the consumer is a
    // one-shot capture-all confirmation presentation).
    public const int MaximumUnplacedObjects = 500;

    // Wire vocabulary, all from the plan.
    public const string ModePassive = "passive";
    /// <summary>
    /// IsMode accepts only these two tokens; any other string, including a differently cased one,
    /// fails it.
    /// </summary>
    public const string ModeActive = "active";

    /// <summary>
    /// These five kind tokens are PascalCase, while most other tokens in this class are lower snake
    /// case.
    /// </summary>
    public const string KindSensor = "Sensor";
    public const string KindTurnout = "Turnout";
    public const string KindLocomotive = "Locomotive";
    public const string KindSignal = "Signal";
    public const string KindAccessory = "Accessory";
    /// <summary>
    /// SupportedKinds and UnsupportedKinds split the five kinds with no overlap and no gaps. Both
    /// arrays repeat the literals instead of using the Kind constants, so renaming a kind means
    /// editing both the constant and its array entry.
    /// </summary>
    public static readonly string[] SupportedKinds = ["Sensor", "Turnout", "Locomotive"];
    public static readonly string[] UnsupportedKinds = ["Signal", "Accessory"];

    /// <summary>
    /// IsCandidateState accepts exactly these four values.
    /// </summary>
    public const string StatePending = "Pending";
    public const string StateAccepted = "Accepted";
    public const string StateRejected = "Rejected";
    public const string StateStale = "Stale";

    /// <summary>
    /// Create is the only decision token defined in this class.
    /// </summary>
    public const string DecisionCreate = "Create";

    /// <summary>
    /// The two match tokens name how a candidate was matched: by its address, or by slot history.
    /// </summary>
    public const string MatchByAddress = "learn_match_address";
    public const string MatchBySlotHistory = "learn_match_slot_history";

    /// <summary>
    /// Each question token starts with learn_question_, so a client can tell questions apart from
    /// the error codes below.
    /// </summary>
    public const string QuestionNoLayoutMatch = "learn_question_no_layout_match";
    public const string QuestionSeveralLayoutMatches = "learn_question_several_layout_matches";
    public const string QuestionNoRosterMatch = "learn_question_no_roster_match";
    public const string QuestionSeveralRosterMatches = "learn_question_several_roster_matches";
    public const string QuestionRosterUnavailable = "learn_question_roster_unavailable";
    public const string QuestionAddressUnresolved = "learn_question_address_unresolved";
    public const string QuestionKindUnsupported = "learn_question_kind_unsupported";
    /// <summary>
    /// The value is StoreTurnoutAddressReserved with learn_question_ prepended, so the question
    /// form and the store refusal form stay distinct strings.
    /// </summary>
    public const string QuestionTurnoutAddressReserved = "learn_question_turnout_address_reserved_for_interrogation";

    // The activity feed is bounded (architecture/021 section 3.2).
    public const int MaximumActivityLines = 200;

    // Session states (HardwareLearnSnapshot.State).
    public const string SessionActive = "Active";
    /// <summary>
    /// IsSessionState accepts exactly these four values.
    /// </summary>
    public const string SessionCompleted = "Completed";
    public const string SessionAborted = "Aborted";
    public const string SessionExpired = "Expired";

    // Address kinds in Question.Payload.AddressKind.
    public const string AddressRequiresSlotMapping = "requires_slot_mapping";
    /// <summary>
    /// AddressKind takes one of these two values, and IsAddressStatus accepts nothing else.
    /// </summary>
    public const string AddressResolved = "resolved";

    // Stable error codes.
    // Capability absence: no section implements ILocalHardwareLearner.
    public const string LearnerUnavailable = "hardware_learner_unavailable";
    /// <summary>
    /// These error codes use lower snake case with no shared prefix, unlike the Store codes further
    /// down.
    /// </summary>
    public const string InvalidSessionId = "invalid_session_id";
    public const string DurationOutOfRange = "duration_out_of_range";
    public const string SessionCompletedAlready = "learn_session_completed";
    public const string SessionAlreadyActive = "learn_session_already_active";
    public const string SessionConflict = "learn_session_conflict";
    public const string SessionNotFound = "learn_session_not_found";
    public const string SnapshotExpired = "learn_session_snapshot_expired";
    public const string NoActiveSession = "no_active_learn_session";
    public const string StaleSessionId = "stale_learn_session_id";
    public const string ConnectionInvalid = "connection_invalid";
    public const string ConnectionNotConnected = "connection_not_connected";
    public const string ConnectionSlotUnassigned = "connection_slot_unassigned";
    public const string ActiveProbeNotSupported = "active_probe_not_supported";
    public const string OperatingSessionActive = "operating_session_active";
    public const string RequestInvalid = "hardware_learn_request_invalid";
    public const string InvalidMode = "invalid_mode";
    public const string InvalidDuration = "invalid_duration";
    public const string InvalidConnectionFilter = "invalid_connection_filter";
    public const string InvalidConnectionId = "invalid_connection_id";
    public const string InvalidKindFilter = "invalid_kind_filter";
    // Ended reasons (HardwareLearnSnapshot.EndedReason).
    public const string LimitCandidatesReached = "candidate_limit_reached";
    public const string LimitEvidenceReached = "evidence_limit_reached";
    public const string EndedByOperator = "operator_stopped";
    public const string EndedByExpiry = "duration_expired";
    public const string EndedConnectionLost = "connection_lost";
    public const string EndedConnectionRemoved = "connection_removed";
    public const string EndedRuntimeShutdown = "runtime_shutdown";
    /// <summary>
    /// Every Store code from here on starts with local_hardware_learn_, with one exception:
    /// StoreTurnoutAddressReserved, whose value is turnout_address_reserved_for_interrogation.
    /// </summary>
    public const string StoreScopeMismatch = "local_hardware_learn_scope_mismatch";
    public const string StoreRequestInvalid = "local_hardware_learn_request_invalid";
    public const string StoreBeginInvalid = "local_hardware_learn_begin_invalid";
    public const string StoreConnectionNotFound = "local_hardware_learn_connection_not_found";
    public const string StoreSessionConflict = "local_hardware_learn_session_conflict";
    public const string StoreAlreadyActive = "local_hardware_learn_already_active";
    public const string StoreNotFound = "local_hardware_learn_not_found";
    public const string StoreObservationsRefused = "local_hardware_learn_observations_refused";
    public const string StoreObservationInvalid = "local_hardware_learn_observation_invalid";
    public const string StoreObservationDuplicate = "local_hardware_learn_observation_duplicate";
    public const string StoreObservationConflict = "local_hardware_learn_observation_conflict";
    public const string StoreEvidenceInvalid = "local_hardware_learn_evidence_invalid";
    public const string StoreDecisionsRefused = "local_hardware_learn_decisions_refused";
    public const string StoreDecisionInvalid = "local_hardware_learn_decision_invalid";
    public const string StoreDecisionConflict = "local_hardware_learn_decision_conflict";
    public const string StoreCandidateNotFound = "local_hardware_learn_candidate_not_found";
    public const string StoreSignalUnsupported = "local_hardware_learn_signal_evidence_unsupported";
    public const string StoreAccessoryUnsupported = "local_hardware_learn_accessory_materialization_unsupported";
    public const string StoreCanonicalAddressRequired = "local_hardware_learn_canonical_address_required";
    public const string StoreLocomotiveTargetRequired = "local_hardware_learn_locomotive_target_required";
    public const string StoreRollingStockNotFound = "local_hardware_learn_rolling_stock_not_found";
    public const string StoreVehicleAddressInvalid = "local_hardware_learn_vehicle_address_invalid";
    public const string StoreVehicleEvidenceInvalid = "local_hardware_learn_vehicle_evidence_invalid";
    public const string StoreIdentityAmbiguous = "local_hardware_learn_locomotive_identity_ambiguous";
    public const string StoreDccConflict = "local_hardware_learn_locomotive_dcc_conflict";
    public const string StoreTransponderConflict = "local_hardware_learn_locomotive_transponder_conflict";
    public const string StoreTransponderProtocolUnsupported = "local_hardware_learn_transponder_protocol_unsupported";
    public const string StoreTargetConflict = "local_hardware_learn_target_conflict";
    public const string StoreAddressConflict = "local_hardware_learn_address_conflict";
    public const string StoreCompletionConflict = "local_hardware_learn_completion_conflict";
    public const string StorePendingCandidates = "local_hardware_learn_pending_candidates";
    public const string StoreCreateKindUnsupported = "local_hardware_learn_create_kind_unsupported";
    public const string StoreCreateNameRequired = "local_hardware_learn_create_name_required";
    public const string StoreCreateAddressTaken = "local_hardware_learn_create_address_taken";
    // A turnout materialization at the reserved interrogation address
    // is refused.
    public const string StoreTurnoutAddressReserved = "turnout_address_reserved_for_interrogation";
    /// <summary>
    /// Unbind has two refusals: this code for a definition that is not bound, and
    /// StoreUnbindRefused when the live evidence no longer matches.
    /// </summary>
    public const string StoreUnbindNotBound = "local_hardware_learn_unbind_not_bound";
    // Unbind: the bound connection's latest live evidence no longer matches
    // the definition being removed.
    public const string StoreUnbindRefused = "local_hardware_learn_unbind_refused";
    /// <summary>
    /// Duration limits are in seconds, so the largest value, 600, is ten minutes.
    /// </summary>
    public const int MinimumDurationSeconds = 1;
    public const int MaximumDurationSeconds = 600;
    /// <summary>
    /// Candidates and decisions share the same cap of 4096 entries.
    /// </summary>
    public const int MaximumCandidates = 4096;
    public const int MaximumDecisions = 4096;
    public const int MaximumEvidenceSources = 128;
    /// <summary>
    /// The character limits count string characters: 200 for evidence, 50 for protocol, and 255 for
    /// both address and label.
    /// </summary>
    public const int MaximumEvidenceCharacters = 200;
    public const int MaximumProtocolCharacters = 50;
    public const int MaximumAddressCharacters = 255;
    public const int MaximumLabelCharacters = 255;
    public const int MaximumRosterRows = 8192;
    /// <summary>
    /// The byte caps work out to 2 * 1024 * 1024 = 2,097,152 bytes per request and 8 * 1024 * 1024
    /// = 8,388,608 bytes per response, both well within int range.
    /// </summary>
    public const int MaximumRequestBytes = 2 * 1024 * 1024;
    public const int MaximumResponseBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The skew allowance is in seconds, like the duration limits.
    /// </summary>
    public const int ObservationClockSkewSeconds = 5;

    /// <summary>
    /// Null and the empty string both fail, because neither equals either mode token.
    /// </summary>
    public static bool IsMode(string? value) =>
        value == ModePassive || value == ModeActive;

    /// <summary>
    /// All five kinds pass, including Signal and Accessory, so passing IsKind says nothing about
    /// membership in SupportedKinds; check that array separately when support matters.
    /// </summary>
    public static bool IsKind(string? value) =>
        value == KindSensor || value == KindTurnout || value == KindLocomotive
        || value == KindSignal || value == KindAccessory;

    /// <summary>
    /// Any casing other than the exact PascalCase tokens returns false.
    /// </summary>
    public static bool IsCandidateState(string? value) =>
        value == StatePending || value == StateAccepted || value == StateRejected || value == StateStale;

    /// <summary>
    /// Passing this check only means the token is well formed; it says nothing about whether a
    /// session moved between these states correctly.
    /// </summary>
    public static bool IsSessionState(string? value) =>
        value == SessionActive || value == SessionCompleted || value == SessionAborted || value == SessionExpired;

    /// <summary>
    /// The only values accepted are "requires_slot_mapping" and "resolved".
    /// </summary>
    public static bool IsAddressStatus(string? value) =>
        value == AddressRequiresSlotMapping || value == AddressResolved;
}

/// <summary>
/// Host-local start command. ConnectionIds empty begins every currently
/// Connected mapped logical section; KindFilters empty means all kinds.
/// </summary>
public sealed record HardwareLearnStartCommand(
    Guid LearnSessionId,
    string Mode,
    int DurationSeconds,
    ImmutableArray<Guid> ConnectionIds,
    ImmutableArray<string> KindFilters);
