/*
 * Holds the static JSON settings and name tables that the transport's response checks share, plus
 * a few small validators that work on them. Most JsonSerializerOptions instances copy
 * AccountProtocol.Json and then reject quoted numbers, match property names by exact case, and
 * skip unknown properties. Some of them also add a nesting limit or enforce required constructor
 * parameters. String arrays and frozen collections list the member names, catalog paths and reason
 * codes to compare against, all matched ordinally. The validators at the end inspect JsonElement
 * trees directly: two reject repeated property names at any depth, and the rest either accept JSON
 * null as absent or pass the element, its permitted names and a shape label to CompleteKnownObject
 * or UniqueKnownObject.
 */
using System.Collections.Frozen;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Copies AccountProtocol.Json so its shared settings carry over, then tightens them. Strict
    /// number handling rejects a quoted value such as "3" for a numeric member. Case-sensitive
    /// matching means "RuleCount" does not bind to ruleCount. Skip lets the payload carry members
    /// that the target type does not declare. The options objects below that set these same three
    /// values follow the same pattern.
    /// </summary>
    private static readonly JsonSerializerOptions AutomationJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Names of the top-level automation members. The first seven entries also appear, in the same
    /// order, in AutomationRequired, and the remaining fifteen appear only here.
    /// </summary>
    private static readonly string[] AutomationNames =
    [
        "sourcePresent",
        "sourceSha256",
        "ruleCount",
        "skippedRuleCount",
        "counters",
        "flagmen",
        "recentDecisions",
        "reason",
        "tablesSourcePresent",
        "tablesSourceSha256",
        "operationEventsAvailable",
        "pendingEventCount",
        "cancelledEventCount",
        "pendingScheduledCount",
        "cancelledScheduledCount",
        "rulesRevision",
        "disabledRuleIds",
        "pendingCrossRuleCount",
        "cancelledCrossRuleCount",
        "pendingAccumulatorThresholdCount",
        "cancelledAccumulatorThresholdCount",
        "authoringWarnings"
    ];

    /// <summary>
    /// The subset of AutomationNames listed as required. Every entry here must also stay in
    /// AutomationNames, so renaming a member means editing both arrays.
    /// </summary>
    private static readonly string[] AutomationRequired =
    [
        "sourcePresent",
        "sourceSha256",
        "ruleCount",
        "skippedRuleCount",
        "counters",
        "flagmen",
        "recentDecisions"
    ];

    /// <summary>
    /// Member names for one counter entry.
    /// </summary>
    private static readonly string[] AutomationCounterNames =
        ["id", "value", "isOn"];

    /// <summary>
    /// Member names for one flagman entry.
    /// </summary>
    private static readonly string[] AutomationFlagmanNames =
        ["id", "isOn", "disarmed", "onElapsedMilliseconds"];

    /// <summary>
    /// Member names for one recent-decision entry. The first eighteen are repeated in
    /// AutomationDecisionRequired. The last five, facts through treeOutcome, are not in that list.
    /// </summary>
    private static readonly string[] AutomationDecisionNames =
    [
        "ruleId",
        "ruleName",
        "priority",
        "tickSequence",
        "operatingTimeUtc",
        "triggerResult",
        "conditionResult",
        "conditionEvaluated",
        "latchTriggerTrue",
        "latchEvaluated",
        "latchTransition",
        "actionType",
        "targetId",
        "outcome",
        "reason",
        "correlationId",
        "triggeringEventCount",
        "triggeringEvents",
        "facts",
        "factCount",
        "treeNodes",
        "treeNodeCount",
        "treeOutcome"
    ];

    /// <summary>
    /// Required decision members. This list matches AutomationDecisionNames up to and including
    /// triggeringEvents, so the two lists must be kept aligned.
    /// </summary>
    private static readonly string[] AutomationDecisionRequired =
    [
        "ruleId",
        "ruleName",
        "priority",
        "tickSequence",
        "operatingTimeUtc",
        "triggerResult",
        "conditionResult",
        "conditionEvaluated",
        "latchTriggerTrue",
        "latchEvaluated",
        "latchTransition",
        "actionType",
        "targetId",
        "outcome",
        "reason",
        "correlationId",
        "triggeringEventCount",
        "triggeringEvents"
    ];

    /// <summary>
    /// Member names for one triggering-event entry inside a decision.
    /// </summary>
    private static readonly string[] AutomationEventNames =
        ["sourceKind", "targetId", "detail"];

    /// <summary>
    /// Member names for one fact entry inside a decision.
    /// </summary>
    private static readonly string[] AutomationFactNames =
        ["property", "targetId", "known", "value", "sourceSha256", "valueTruncated"];

    /// <summary>
    /// Member names for one decision-tree node.
    /// </summary>
    private static readonly string[] AutomationTreeNames =
    [
        "path",
        "kind",
        "status",
        "reason",
        "moduleId",
        "scopeId",
        "actionType",
        "targetId",
        "correlationId",
        "targetResourceId"
    ];

    /// <summary>
    /// Same strict settings as AutomationJson, with MaxDepth 10. A catalog response nested more
    /// deeply than that makes deserialization throw a JsonException instead of binding.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        MaxDepth = 10
    };

    /// <summary>
    /// Maps an exact request path to the payload kind expected in its response, and several paths
    /// share one kind. For example, both /api/v1/catalog/roster and /api/v1/catalog/consists map to
    /// "roster". Lookups are ordinal, so "/api/v1/catalog/roster/" or a path differing only in case
    /// finds nothing. Because entries use indexer assignment, a repeated path would silently
    /// replace the earlier kind instead of throwing. The frozen copy cannot change after static
    /// initialization.
    /// </summary>
    private static readonly FrozenDictionary<string, string> CatalogPayloads =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["/api/v1/catalog/roster"] = "roster",
            ["/api/v1/catalog/consists"] = "roster",
            ["/api/v1/catalog/crew/members"] = "crew",
            ["/api/v1/catalog/crew/me/eligibility"] = "eligibility",
            ["/api/v1/catalog/crew/principals"] = "crew",
            ["/api/v1/catalog/crew/assignments"] = "crew",
            ["/api/v1/catalog/crew/members/create"] = "receipt",
            ["/api/v1/catalog/crew/assign"] = "receipt",
            ["/api/v1/catalog/crew/bind-throttle"] = "receipt",
            ["/api/v1/catalog/crew/release"] = "receipt",
            ["/api/v1/catalog/crew/link-throttle"] = "receipt",
            ["/api/v1/catalog/sessions"] = "sessions",
            ["/api/v1/catalog/sessions/start"] = "session",
            ["/api/v1/catalog/sessions/lifecycle"] = "session",
            ["/api/v1/catalog/sessions/end"] = "end",
            ["/api/v1/catalog/ops-readiness"] = "readiness",
            ["/api/v1/catalog/element-palette"] = "palette",
            ["/api/v1/catalog/user-preferences"] = "preferences",
            ["/api/v1/catalog/user-preferences/save"] = "receipt",
            ["/api/v1/catalog/editor/document"] = "document",
            ["/api/v1/catalog/editor/cell/create"] = "receipt",
            ["/api/v1/catalog/editor/cell/update"] = "receipt",
            ["/api/v1/catalog/editor/cell/move"] = "receipt",
            ["/api/v1/catalog/editor/cell/delete"] = "receipt",
            ["/api/v1/catalog/editor/panel/create"] = "receipt",
            ["/api/v1/catalog/editor/panel/resize"] = "receipt",
            ["/api/v1/catalog/editor/graph/derive"] = "receipt",
            ["/api/v1/catalog/editor/signal-group/create"] = "receipt",
            ["/api/v1/catalog/editor/signal-group/ungroup"] = "receipt",
            ["/api/v1/catalog/editor/signal-group/aspect-family"] = "receipt",
            ["/api/v1/catalog/editor/session-lock"] = "sessionLock",
            ["/api/v1/backshop/today"] = "backshop",
            ["/api/v1/backshop/work-item"] = "backshop",
            ["/api/v1/melraren/start"] = "melraren",
            ["/api/v1/melraren/turn"] = "turn",
            ["/api/v1/melraren/confirm"] = "confirmation",
            ["/api/v1/melraren/rulebook-for-layout"] = "rulebook",
            ["/api/v1/catalog/ops-sessions"] = "lobby",
            ["/api/v1/catalog/ops-sessions/participants"] = "lobby",
            ["/api/v1/catalog/ops-sessions/create"] = "receipt",
            ["/api/v1/catalog/ops-sessions/join"] = "action",
            ["/api/v1/catalog/ops-sessions/lifecycle"] = "action",
            ["/api/v1/catalog/ops-sessions/end"] = "end",
            ["/api/v1/catalog/ops-sessions/state"] = "state",
            ["/api/v1/catalog/ops-sessions/dispatch-plane"] = "receipt",
            ["/api/v1/roles/panel-definition"] = "panel",
            ["/api/v1/roles/kpis"] = "panel",
            ["/api/v1/roles/briefing"] = "panel",
            ["/api/v1/roles/initiatives"] = "panel",
            ["/api/v1/roles/calendar"] = "panel",
            ["/api/v1/roles/decision"] = "panel",
            ["/api/v1/roles/board-packet"] = "panel",
            ["/api/v1/roles/decide"] = "receipt"
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Reason codes treated as known, matched ordinally and exactly. A code that differs only in
    /// case, such as "Auth_Required", is not a member. Repeated entries in the source array would
    /// collapse to one.
    /// </summary>
    private static readonly FrozenSet<string> KnownCatalogReasons =
        new[]
        {
            "auth_required",
            "auth_account_changed",
            "auth_access_rejected",
            "auth_rate_limited",
            "catalog_not_permitted",
            "catalog_request_rejected",
            "catalog_request_invalid",
            "catalog_rejected",
            "catalog_unsupported",
            "catalog_invalid_response",
            "catalog_outcome_uncertain",
            "catalog_unavailable",
            "account_json_required",
            "account_cloud_not_configured",
            "account_stopping",
            "account_storage_unavailable",
            "account_unpaired",
            "account_payload_invalid",
            "account_outcome_uncertain",
            "account_disconnected",
            "account_cleanup_failed",
            "crew_session_required",
            "layout_session_active",
            "dispatch_plane_board_invalid",
            "dispatch_plane_session_mismatch",
            "dispatch_plane_layout_mismatch",
            "dispatch_plane_session_not_found",
            "dispatch_plane_not_session_host",
            "dispatch_plane_hosted_by_layout_host",
            "dispatch_plane_store_unavailable",
            "dispatch_plane_no_organization",
            "dispatch_plane_no_account"
        }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Compares member names ordinally, so names differing only in case count as distinct. A
    /// HashSet is not synchronized for concurrent writers.
    /// </summary>
    private static readonly HashSet<string> AdmittedMembers = new(StringComparer.Ordinal);
    private static int reportedGeneration = -1;

    /// <summary>
    /// Unlike the neighbouring options, this one does not set PropertyNameCaseInsensitive. Case
    /// matching therefore follows whatever AccountProtocol.Json carries.
    /// </summary>
    private static readonly JsonSerializerOptions DriverUsageJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Field names for a duty record, kept as a plain array in declaration order.
    /// </summary>
    private static readonly string[] DutyFields =
    [
        "tenureId",
        "assignedUtc",
        "onDutyMinutes",
        "status",
        "reason",
        "sourceKind",
        "catalogDigest",
        "ruleIds",
        "positiveCommandsAllowed",
        "elapsedUnavailable"
    ];

    /// <summary>
    /// The first argument, false, makes GetPreamble empty, so no byte-order mark is written. The
    /// second argument, true, makes decoding throw on invalid byte sequences instead of
    /// substituting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding FileUtf8 = new(false, true);

    private static readonly JsonSerializerOptions HardwareConnectionsJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Detection responses get a shallow MaxDepth of 6. Anything nested past six levels fails
    /// deserialization with a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions HardwareDetectionJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        MaxDepth = 6
    };

    /// <summary>
    /// The UTF-8 bytes of an empty JSON object, built once from the u8 literal and shared by every
    /// use.
    /// </summary>
    private static readonly byte[] EmptyDetectionBody = "{}"u8.ToArray();

    private static readonly JsonSerializerOptions HardwareLayoutFeedbackJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// RespectRequiredConstructorParameters makes a missing non-optional constructor parameter a
    /// deserialization error instead of binding a default value. MaxDepth 12 bounds nesting.
    /// </summary>
    private static readonly JsonSerializerOptions HardwareLearnJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 12
    };

    private static readonly JsonSerializerOptions HardwareRuntimeJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions IndustrySpotsJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions InstallMilestonesJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions InterlockingRoutesJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Same required-parameter enforcement as HardwareLearnJson, with a tighter MaxDepth of 8.
    /// </summary>
    private static readonly JsonSerializerOptions LocomotiveSpeedProfileJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    private static readonly JsonSerializerOptions MeasurementJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions MicroNodeJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Top-level member names of a micro-node snapshot.
    /// </summary>
    private static readonly string[] MicroNodeSnapshotMembers =
    [
        "state",
        "reason",
        "sessionId",
        "layoutId",
        "brokerNodeId",
        "mqttPort",
        "webSocketPort",
        "bootstrapPort",
        "serverFingerprint",
        "pairingPin",
        "connectedMqttClients",
        "nodes"
    ];

    /// <summary>
    /// Member names for one node row.
    /// </summary>
    private static readonly string[] MicroNodeRowMembers =
    [
        "declarationId",
        "connectionId",
        "nodeId",
        "displayName",
        "protocol",
        "endpoint",
        "enabled",
        "online",
        "lastSeenUtc",
        "framesReceived",
        "framesDropped",
        "framesDeduped",
        "framesRejected",
        "uptimeMs",
        "batteryMv",
        "rssiDbm",
        "firmwareVersionDeclared",
        "enrolled",
        "reason",
        "addresses"
    ];

    /// <summary>
    /// Member names for one address entry.
    /// </summary>
    private static readonly string[] MicroNodeAddressMembers =
        ["address", "kind", "elementId", "lastState"];

    private static readonly JsonSerializerOptions NodeCapabilityJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Enforces required constructor parameters and allows nesting to depth 12, matching
    /// HardwareLearnJson.
    /// </summary>
    private static readonly JsonSerializerOptions PackageRosterJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 12
    };

    private static readonly JsonSerializerOptions CrewPaperworkJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Unlike the others, this starts from fresh defaults rather than AccountProtocol.Json. CLR
    /// names are converted to snake_case, for example PairingCode binds to pairing_code. MaxDepth
    /// is 5, and anything deeper throws.
    /// </summary>
    private static readonly JsonSerializerOptions PhonePairingJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        MaxDepth = 5
    };

    private static readonly JsonSerializerOptions PhysicalCabJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalConductorFreightJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalControlJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalDispatchJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalFormationJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalFreightJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalHostedTurnoutJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalIndustryJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalInspectionJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalMechanicJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalOperationsJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalScheduleJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalStartupJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions PhysicalTrackWorkJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    private static readonly JsonSerializerOptions RecoveryJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Enforces required constructor parameters with MaxDepth 8, the same pair of limits as
    /// LocomotiveSpeedProfileJson.
    /// </summary>
    private static readonly JsonSerializerOptions SensorCalibrationJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    private static readonly JsonSerializerOptions StopGeometryJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    /// <summary>
    /// Per-type cache pairing a required-name array with an optional-name array. The concurrent
    /// dictionary lets several threads read and add entries without extra locking.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, (string[] Required, string[] Optional)> StopFields = new();

    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can deserialize with the
    /// same strict settings.
    /// </summary>
    internal static readonly JsonSerializerOptions TrainMovementJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };

    internal static readonly JsonSerializerOptions TrainPlacementJson = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip
    };
    /// <summary>
    /// Null counts as valid, meaning absent. Otherwise the value must be finite and not negative.
    /// NaN fails, both infinities fail, and -1 fails. Both 0 and -0.0 pass because -0.0 &gt;= 0 is
    /// true.
    /// </summary>
    internal static bool ValidCrewAccumulatorValue(double? value) =>
        value is null || (double.IsFinite(value.Value) && value.Value >= 0);
    /// <summary>
    /// Delegates to CompleteKnownObject with the given names and the "PhysicalCabSnapshotShape"
    /// label. JSON null is not accepted here.
    /// </summary>
    internal static bool UniquePhysicalRows(JsonElement rows, string[] names) =>
        CompleteKnownObject(rows, names, "PhysicalCabSnapshotShape");

    /// <summary>
    /// Walks the whole tree and returns false if any object repeats a property name. JsonElement
    /// keeps duplicate names, so {"a":1,"a":2} yields two properties but one distinct name, and the
    /// check fails. Matching is ordinal, so "a" and "A" are different names. Each object is
    /// enumerated up to three times, and recursion depth follows the element's nesting. Arrays pass
    /// only when every item passes. Strings, numbers, booleans and null always pass.
    /// </summary>
    internal static bool SafeConnections(JsonElement node) =>
        node.ValueKind switch
        {
            JsonValueKind.Object => node.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() ==
                node.EnumerateObject().Count() && node.EnumerateObject().All(property => SafeConnections(property.Value)),
            JsonValueKind.Array => node.EnumerateArray().All(SafeConnections),
            _ => true
        };

    /// <summary>
    /// Same delegation as UniquePhysicalRows, but labelled "PhysicalControlSnapshotShape".
    /// </summary>
    internal static bool UniquePhysicalControlRow(JsonElement row, string[] names) =>
        CompleteKnownObject(row, names, "PhysicalControlSnapshotShape");

    /// <summary>
    /// JSON null means no reason and passes. Any other value must satisfy UniquePhysicalControlRow
    /// with these nine names, so a string or number reaches that check rather than being accepted
    /// here.
    /// </summary>
    internal static bool ValidOptionalPhysicalControlReason(JsonElement value) =>
        value.ValueKind is JsonValueKind.Null ||
        UniquePhysicalControlRow(value,
        [
            "text", "cause", "severity", "throttle", "dispatcher", "lostPosition", "stopKind", "atUtc", "sequence"
        ]);

    /// <summary>
    /// Null passes. Otherwise the overload of CompleteKnownObject is called with two name lists:
    /// the seven footprint fields first and the three end-name fields second.
    /// </summary>
    internal static bool ValidOptionalPhysicalControlFootprint(JsonElement value) =>
        value.ValueKind is JsonValueKind.Null ||
        CompleteKnownObject(value,
        [
            "blockId", "blockEntryEdgeId", "offsetMm", "facingIncreasing", "source", "fromFacedEndMm", "behindFoulPoint"
        ],
        ["facedEndDirection", "facedEndName", "behindEndName"], "PhysicalControlSnapshotShape");

    /// <summary>
    /// Null passes. Otherwise blockId, blockName and laps go in the first list, and
    /// lastLapMilliseconds goes alone in the second.
    /// </summary>
    internal static bool ValidOptionalPhysicalControlLap(JsonElement value) =>
        value.ValueKind is JsonValueKind.Null ||
        CompleteKnownObject(value, ["blockId", "blockName", "laps"],
        ["lastLapMilliseconds"], "PhysicalControlSnapshotShape");

    /// <summary>
    /// Unlike the neighbouring validators, this uses UniqueKnownObject and then adds its own check
    /// on one member's kind.
    /// </summary>
    internal static bool ValidClockCalibration(JsonElement value)
    {
        // A null calibration is accepted before any member lookup runs.
        if (value.ValueKind is JsonValueKind.Null) return true;
        // The && chain stops at the first failure. measurementCount must exist and be a JSON
        // number, so {"measurementCount":"3"} fails because the value is a string. Only the kind
        // is tested, so 3.5 or -1 would still pass this step.
        return UniqueKnownObject(value,
            [
                "measurementCount", "source", "lastSpeedMmPerSec", "reason"
            ], "PhysicalControlSnapshotShape") &&
            value.TryGetProperty("measurementCount", out var count) &&
            count.ValueKind is JsonValueKind.Number;
    }

    /// <summary>
    /// Delegates with the "PhysicalDispatchShape" label. JSON null is not treated specially here.
    /// </summary>
    internal static bool UniqueDispatchRow(JsonElement row, string[] fields) =>
        CompleteKnownObject(row, fields, "PhysicalDispatchShape");
    /// <summary>
    /// Same duplicate-name walk as SafeConnections. For example, {"x":[{"id":1,"id":2}]} fails
    /// because the nested object repeats "id". Changing one method does not change the other.
    /// </summary>
    internal static bool SafePackages(JsonElement node) =>
        node.ValueKind switch
        {
            JsonValueKind.Object => node.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() ==
                node.EnumerateObject().Count() && node.EnumerateObject().All(property => SafePackages(property.Value)),
            JsonValueKind.Array => node.EnumerateArray().All(SafePackages),
            _ => true
        };

}
