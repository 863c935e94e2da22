/*
 * Turns SignalR Hub invocations and command results into allowlisted JSON for the ops mirror.
 * Table is the single source for each mirrored method's wire kind, channel choice, positional
 * argument keys and the object keys allowed inside them, and ByHubMethod indexes it by exact
 * method name. Project walks one invocation's arguments in declared order and drops denied keys.
 * It sends each surviving argument through the recursive Sanitize, ObjectSanitize and
 * ArraySanitize trio. ProjectCommandResult runs a command's result through the same trio with a
 * per-command allowlist. Every entry point is static and reads only immutable arrays, so no call
 * order is required.
 */
namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>One mirrored Hub method (design D-149/D-150/D-154).</summary>
internal sealed record MirrorSpec(
    string HubMethod,
    string Kind,
    bool ClientResult,
    IReadOnlyList<string> ArgumentKeys,
    IReadOnlyList<string> ObjectKeys,
    int? HubArity = null)
{
    /// <summary>Required Hub positional arity. Args beyond it are optional verb options
    /// that the caller correctly omitted — not discoveries (D-150). Defaults to the key
    /// count for table entries whose only optional argument is the trailing
    /// cancellationToken.</summary>
    internal int Arity => HubArity ?? ArgumentKeys.Count;
}

/// <summary>
/// The ops mirror's normative L2 projection table (D-150) plus the two disciplines the
/// design fixes outright:
///
/// <list type="bullet">
///   <item><description>payload-shaping is an ALLOWLIST (D-149): only keys named registry-
///   side are copied, recursively into named objects; every other object key is
///   dropped.</description></item>
///   <item><description>secret/token/password-shaped keys are denied before any allowlist
///   (D-132, M-2).</description></item>
/// </list>
///
/// Names, casing, object-nesting and compaction are user-visible through /ops.
/// </summary>
internal static class OpsMirrorProjection
{
    /// <summary>
    /// Object-key allowlist shared by the crew and host authority-fence rows, applied to their
    /// "request" argument. Matching is case-insensitive, so "Reason" passes as well as "reason".
    /// </summary>
    private static readonly string[] FenceKeys =
    [
        "reconciliationId", "organizationId", "opsSessionId", "crewAssignmentId", "principalKind",
        "principalId", "crewMemberId", "humanUserId", "npcPersonaId", "connectedThrottleId", "connectionId",
        "releaseReason", "admissionGeneration", "reason",
    ];

    /// <summary>
    /// Allowlist for the "identity" object of the relay verbs that carry one. It applies at every
    /// nesting depth of every argument of those methods, not only to "identity".
    /// </summary>
    private static readonly string[] OperatorIdentityKeys =
    [
        "humanUserId", "crewMemberId", "crewAssignmentId", "displayName",
        "roleCode", "principalKind", "principalId", "connectedThrottleId",
        "opsSessionId", "organizationId",
    ];

    /// <summary>
    /// Empty allowlist. Sanitize still passes scalars through under it, but any object becomes "{}"
    /// unless its keys are GUID-shaped.
    /// </summary>
    private static readonly string[] None = [];

    /// <summary>
    /// The mirrored Hub methods with their wire kind, whether they are client-result
    /// invocations, their argument keys and the allowlisted keys inside object arguments.
    /// </summary>
    private static readonly MirrorSpec[] Table =
    [
        new("LayoutStateSnapshot", "layout_state_snapshot", false,
        ["snapshot"],
            ["layoutId", "sessionId", "lastSequenceNumber", "turnoutStates", "blockStates",
        "signalStates", "trainStates", "isDegraded", "skippedEventCount",
        "degradationSummary", "remediationGuidance", "position", "isLocked", "lockedByRouteId",
        "isOccupied", "occupyingTrainId", "speedLimit", "aspect", "trainId", "name",
        "speed", "direction", "blockId"], 2),
        new("DispatchPlaneSnapshot", "dispatch_plane_snapshot", false,
        ["snapshot"],
            ["sessionId", "layoutId", "hostGeneration", "stateSequence",
        "createdAtUtc", "freshnessDeadlineUtc", "schemaVersion", "source", "signalAspects",
        "turnoutPositions", "turnoutControlTypes", "turnoutPendingRequests", "blockStates",
        "switchRequests", "sensorStates", "isOccupied", "occupyingTrainName",
        "occupyingTrainId", "occupancyUnknown", "trainTag", "travelEnd", "frontEnd", "motion",
        "engines", "requestId", "nodeGuid", "targetPosition", "state", "requestedByRole",
        "routeId", "expiresAt", "known", "active"]),

        // Hub payloads arrive as separate scalar arguments; the mirror record keeps them.
        new("TrainPositionUpdated", "train_position_updated", false,
            ["train_id", "block_id", "speed", "direction", "milepost"], None),
        new("ParticipantJoined", "participant_joined", false,
        ["participant"],
            ["userId", "timestamp", "displayName"]),
        new("ParticipantLeft", "participant_left", false,
        ["participant"],
            ["userId", "timestamp", "displayName"]),
        new("OperationsEvents", "operations_events", false,
        ["events"],
            ["eventType", "nodeId", "trainId", "dataJson", "sequenceNumber", "timestampUtc"]),
        new("SafetyViolation", "safety_violation", false,
        ["violation"],
            ["violationType", "reason", "commandType", "trainId", "nodeId", "timestampUtc"]),
        new("SafetyDenial", "safety_denial", false,
        ["denial"],
            ["commandType", "reason", "violationType"]),
        new("ClockTick", "clock_tick", false,
        ["tick"],
            ["opsClockTime", "realTime"]),
        new("EpisodeAdvanced", "episode_advanced", false,
            ["episode_number", "episode_start_utc"], None),
        new("OfflineGracePeriodWarning", "offline_grace_period_warning", false,
            ["expires_at_utc", "days_remaining"], None),
        new("HardwareConnectionLost", "hardware_connection_lost", false,
            ["adapter_name", "reason", "timestamp_utc"], None),
        new("HardwareConnectionRestored", "hardware_connection_restored", false,
            ["adapter_name", "timestamp_utc"], None),
        new("HardwareAlarm", "hardware_alarm", false,
            ["severity", "adapter_name", "message", "timestamp_utc"], None),
        new("OpsError", "ops_error", false, ["message"], None),
        new("SessionEnded", "session_ended", false,
            ["session_id", "reason_token", "ended_by_display_name", "ended_at_utc"], None),
        new("OpsSessionAdmissionRefreshRequested", "ops_session_admission_refresh_requested", false,
            ["session_id", "admission_generation", "is_admitted"], None),
        new("AdmittedToSession", "admitted_to_session", false,
        ["notice"],
            ["sessionId", "roleCode", "admissionGeneration"]),
        new("RevokedFromSession", "revoked_from_session", false,
        ["notice"],
            ["sessionId", "roleCode", "admissionGeneration"]),
        new("WaitingForAdmission", "waiting_for_admission", false,
        ["notice"],
            ["sessionId", "roleCode", "admissionGeneration"]),
        new("OpsSessionAccessChanged", "ops_session_access_changed", false,
        ["access"],
            ["sessionId", "admissionGeneration", "isAdmitted", "roleCode",
        "canSetThrottle", "canSetFunction", "canThrowTurnout", "canAlignTurntable",
        "canControlSignals", "canEmergencyStop", "assignedTrains", "trainId", "trainName",
        "consistId"]),
        new("MintCrewPairingCode", "mint_crew_pairing_code", true,
            ["train_id", "role", "expected_host_generation"], None),
        new("InvalidateCrewPairingCode", "invalidate_crew_pairing_code", true,
        ["code"],
            None),
        new("ApplyCrewAuthorityFence", "apply_crew_authority_fence", true,
        ["request", "expected_host_generation"],
            FenceKeys),
        new("ApplyHostAuthorityFence", "apply_host_authority_fence", true,
        ["request", "expected_host_generation"],
            FenceKeys),
        new("RelaySetThrottle", "relay_set_throttle", true,
            ["train_id", "speed_step", "forward", "identity", "expected_host_generation"],
            OperatorIdentityKeys),
        new("RelayProbeThrottleState", "relay_probe_throttle_state", true,
            ["train_id", "identity", "expected_host_generation"],
            OperatorIdentityKeys),
        new("RelaySetFunction", "relay_set_function", true,
            ["train_id", "function_number", "on", "identity", "expected_host_generation"],
            OperatorIdentityKeys),
        new("RelayThrowTurnout", "relay_throw_turnout", true,
            ["turnout_node_id", "position", "expected_host_generation"],
            None),
        new("RelayAlignTurntable", "relay_align_turntable", true,
            ["turntable_node_id", "position_index", "expected_host_generation"],
            None),
        new("RelaySe8cSetup", "relay_se8c_setup", true,
            ["request", "expected_host_generation"],
            ["action", "connectionId", "boardId", "testHead", "testAppearance"]),
        new("RelayEmergencyStop", "relay_emergency_stop", true,
            ["train_id", "identity", "expected_host_generation"],
            OperatorIdentityKeys),
    ];

    /// <summary>
    /// Ordinal lookup, so "clockTick" does not find "ClockTick". ToDictionary throws on a duplicate
    /// HubMethod during static initialization, so a repeated row makes the whole type unusable.
    /// </summary>
    private static readonly Dictionary<string, MirrorSpec> ByHubMethod =
        Table.ToDictionary(spec => spec.HubMethod, StringComparer.Ordinal);

    /// <summary>
    /// Substring needles, not whole keys. For example, "accessToken" contains "token" and
    /// "Authorization" contains "authorization", so both are denied. The match is case-insensitive,
    /// and any key merely containing "cert" is also denied.
    /// </summary>
    private static readonly string[] Denied =
    [
        "token", "password", "secret", "bearer", "refresh", "credential", "authorization",
        "apikey", "api_key", "device_code", "privatekey", "private_key", "passphrase", "jwt",
        "cert", "cookie", "session_key",
    ];

    /// <summary>
    /// Stops at the first needle found anywhere in the key. For example, "X-Api_Key" matches
    /// "api_key". An empty key contains no needle and returns false.
    /// </summary>
    internal static bool IsSecretKey(string key)
    {
        foreach (var needle in Denied)
        {
            if (key.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True only for an exact, case-sensitive match against a Table row's HubMethod.
    /// </summary>
    internal static bool IsMirrored(string hubMethod) => ByHubMethod.ContainsKey(hubMethod);

    /// <summary>
    /// Unknown methods return false rather than throwing.
    /// </summary>
    internal static bool IsClientResult(string hubMethod) =>
        ByHubMethod.TryGetValue(hubMethod, out var spec) && spec.ClientResult;

    /// <summary>
    /// Returns an empty string for an unknown method. Project labels the same case
    /// "unmirrored_hub_method" instead.
    /// </summary>
    internal static string KindForHubMethod(string hubMethod) =>
        ByHubMethod.TryGetValue(hubMethod, out var spec) ? spec.Kind : string.Empty;

    /// <summary>
    /// Exposes the backing array in Table order as a read-only view, with no copy.
    /// </summary>
    internal static IReadOnlyList<MirrorSpec> Specs => Table;

    /// <summary>
    /// Builds a new list on every read, in Table order.
    /// </summary>
    internal static IReadOnlyList<string> AllMirroredKinds =>
        [.. Table.Select(spec => spec.Kind)];

    /// <summary>
    /// Builds a new list on every read, in Table order.
    /// </summary>
    internal static IReadOnlyList<string> AllHubMethods =>
        [.. Table.Select(spec => spec.HubMethod)];

    /// <summary>
    /// Requires both a client-result row and a "relay_" kind prefix. RelaySe8cSetup
    /// ("relay_se8c_setup") qualifies, while MintCrewPairingCode is client-result but not a relay
    /// and does not.
    /// </summary>
    internal static bool IsInboundRelayVerb(string hubMethod) =>
        ByHubMethod.TryGetValue(hubMethod, out var spec) &&
        spec.ClientResult &&
        spec.Kind.StartsWith("relay_", StringComparison.Ordinal);

    /// <summary>
    /// Builds one mirror record per Hub invocation. Arguments are matched to ArgumentKeys by
    /// position, each value passes through Sanitize, and the named pairs become one JSON object.
    /// </summary>
    internal static OpsMirrorRecord Project(
        string hubMethod,
        IReadOnlyList<System.Text.Json.JsonElement> arguments,
        string invocationId)
    {
        // An unknown method produces a record that names only the method. None of its arguments
        // are copied, so unlisted payloads never reach the mirror.
        if (!ByHubMethod.TryGetValue(hubMethod, out var spec))
        {
            return new OpsMirrorRecord
            {
                Channel = "ops",
                Kind = "unmirrored_hub_method",
                PayloadJson = OpsMirrorJson.Object(
                    [new KeyValuePair<string, string>("method", OpsMirrorJson.String(hubMethod))]),
            };
        }

        var pairs = new List<KeyValuePair<string, string>>(spec.ArgumentKeys.Count);
        // Iterates the declared keys, not the arguments. Arguments beyond ArgumentKeys.Count, such
        // as a trailing cancellation token, are never read.
        for (var index = 0; index < spec.ArgumentKeys.Count; index++)
        {
            var key = spec.ArgumentKeys[index];
            // Example: RelaySetThrottle called with three arguments yields only train_id,
            // speed_step and forward, with no identity or expected_host_generation pairs.
            if (index >= arguments.Count)
            {
                // Declared argument omitted by the caller (an optional verb
                // option). Omit the pair entirely rather than emit "key":null.
                continue;
            }

            // Copies the pairing code without calling IsSecretKey. With the current Denied list
            // "code" contains no needle, so the result is the same either way. The row's empty
            // allowlist still reduces an object value to "{}", while a string passes through
            // verbatim.
            if (string.Equals(spec.Kind, "invalidate_crew_pairing_code", StringComparison.Ordinal)
                && string.Equals(key, "code", StringComparison.Ordinal))
            {
                pairs.Add(new KeyValuePair<string, string>(key, Sanitize(arguments[index], spec.ObjectKeys, 0)));
                continue;
            }

            // A denied argument key drops the whole argument. Example: SessionEnded's
            // "reason_token" contains "token", so its payload carries only session_id,
            // ended_by_display_name and ended_at_utc.
            if (!IsSecretKey(key))
            {
                // Every argument of one method is filtered against the same ObjectKeys list,
                // starting at depth 0.
                pairs.Add(new KeyValuePair<string, string>(key, Sanitize(arguments[index], spec.ObjectKeys, 0)));
            }
        }

        // Only client-result rows keep the caller's invocationId. Other rows get an empty string,
        // so ops rows never carry one.
        return new OpsMirrorRecord
        {
            // A client-result Hub method rides Channel "invoke"; "ops" stays
            // only for non-client-result mirror rows.
            Channel = spec.ClientResult ? "invoke" : "ops",
            Kind = spec.Kind,
            InvocationId = spec.ClientResult ? invocationId : string.Empty,
            PayloadJson = OpsMirrorJson.Object(OpsMirrorJson.Sorted(pairs)),
        };
    }

    /// <summary>
    /// Result allowlist for GetOpsSessionAccess.
    /// </summary>
    private static readonly string[] SessionAccessKeys =
        ["sessionId", "admissionGeneration", "isAdmitted", "roleCode", "canSetThrottle",
        "canSetFunction", "canThrowTurnout", "canAlignTurntable", "canControlSignals",
        "canEmergencyStop", "assignedTrains", "trainId", "displayName"];

    /// <summary>
    /// Result allowlist for SendDispatcherRadioTransmission.
    /// </summary>
    private static readonly string[] RadioReplyKeys =
        ["playerText", "dispatcherReply", "voiceUnavailable"];

    /// <summary>
    /// Result allowlist shared by the three HostNotify commands and five of the relay commands.
    /// </summary>
    private static readonly string[] OperateRelayResultKeys =
    [
        "confirmed", "failureReason", "isEmergencyStopNotConfirmed", "stepsSent", "hazardNote",
        "functionDispatch", "dispatchRequestId", "confirmedSpeedStep",
        "confirmedDirectionForward", "confirmedEmergencyStopActive",
    ];

    /// <summary>
    /// Result allowlist for BindCrewThrottleAsCurrentHost.
    /// </summary>
    private static readonly string[] CrewBindKeys = ["succeeded", "failureReason"];

    /// <summary>
    /// Result allowlist for ReassignCrewAsCurrentHost.
    /// </summary>
    private static readonly string[] CrewHandoffKeys =
    [
        "succeeded", "retryable", "failureReason", "handoffId", "authorizingAssignmentId",
        "releasedAssignmentId", "replacementAssignmentId", "replacementCrewMemberId", "replacementDeviceId",
        "sessionId", "trainId", "dccAddress", "connectionId", "role", "assignedAtUtc", "hosLimitMinutes",
        "assignedByUserId", "wasAlreadyCompleted",
    ];

    /// <summary>
    /// Projects a hub method's result to the wire-safe subset the ops_mirror allowlist
    /// permits. The allowed keys are chosen per command from the allowlists above;
    /// commands without an allowlist keep no object keys. A missing or undefined result
    /// is the literal <c>"null"</c>.
    /// </summary>
    internal static string ProjectCommandResult(OpsMirrorCommand command, System.Text.Json.JsonElement? result)
    {
        // Covers both a null nullable and a default JsonElement, whose ValueKind is Undefined.
        // Both yield the literal "null" instead of reaching Sanitize.
        if (result is not { ValueKind: not System.Text.Json.JsonValueKind.Undefined })
        {
            return "null";
        }

        // Any command not listed falls to None. Its scalar result still passes through, but an
        // object result keeps only GUID-shaped keys.
        var allowed = command switch
        {
            OpsMirrorCommand.GetOpsSessionAccess => SessionAccessKeys,
            OpsMirrorCommand.SendDispatcherRadioTransmission => RadioReplyKeys,
            OpsMirrorCommand.HostNotifyThrowTurnout or
            OpsMirrorCommand.HostNotifySetThrottle or
            OpsMirrorCommand.HostNotifySetFunction or
            OpsMirrorCommand.RelaySetThrottle or
            OpsMirrorCommand.RelaySetFunction or
            OpsMirrorCommand.RelayThrowTurnout or
            OpsMirrorCommand.RelayAlignTurntable or
            OpsMirrorCommand.RelayEmergencyStop => OperateRelayResultKeys,
            OpsMirrorCommand.BindCrewThrottleAsCurrentHost => CrewBindKeys,
            OpsMirrorCommand.ReassignCrewAsCurrentHost => CrewHandoffKeys,
            _ => None,
        };

        return Sanitize(result.Value, allowed, 0);
    }

    /// <summary>
    /// Copies only allowlisted JSON object keys (compared case-insensitively) and
    /// GUID-shaped keys, recursively through objects and arrays; secret-shaped keys are
    /// always dropped. Nesting deeper than 12 levels becomes the literal <c>"null"</c>.
    /// </summary>
    private static string Sanitize(System.Text.Json.JsonElement value, IReadOnlyList<string> allowedKeys, int depth)
    {
        // The top-level value is depth 0 and each object or array level adds one. Up to thirteen
        // nested container levels survive, and a value at depth 13, whether scalar or not, is
        // written as null.
        if (depth > 12) return "null";
        // Scalars (strings, numbers, booleans, null) are rendered by OpsMirrorJson.Value without
        // key filtering.
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.Object => ObjectSanitize(value, allowedKeys, depth),
            System.Text.Json.JsonValueKind.Array => ArraySanitize(value, allowedKeys, depth),
            _ => OpsMirrorJson.Value(value),
        };
    }

    /// <summary>
    /// One allowlist serves every depth, so a key allowed anywhere is allowed everywhere in the
    /// value. Duplicate property names are each written, in input order.
    /// </summary>
    private static string ObjectSanitize(System.Text.Json.JsonElement value, IReadOnlyList<string> allowedKeys, int depth)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append('{');
        var first = true;
        foreach (var property in value.EnumerateObject())
        {
            // The secret check runs before the allowlist, so a denied-shaped key is dropped even
            // if an allowlist names it.
            if (IsSecretKey(property.Name)) continue;
            // Accepts only the hyphenated 8-4-4-4-12 GUID form, so an object keyed by such ids
            // keeps its entries even under an empty allowlist.
            var allowed = System.Guid.TryParseExact(property.Name, "D", out _);
            foreach (var expected in allowedKeys)
            {
                // A GUID-shaped key skips the allowlist scan entirely.
                if (allowed) break;
                if (string.Equals(property.Name, expected, StringComparison.OrdinalIgnoreCase))
                {
                    allowed = true;
                    break;
                }
            }

            if (!allowed)
            {
                continue;
            }

            // The comma goes before every kept property except the first, so dropped keys never
            // leave stray commas.
            if (!first)
            {
                builder.Append(',');
            }

            first = false;
            // Writes the input's own spelling of the name, not the allowlist's casing.
            OpsMirrorJson.AppendString(builder, property.Name);
            // The allowlist passes down unchanged and the depth grows by one for the child value.
            builder.Append(':').Append(Sanitize(property.Value, allowedKeys, depth + 1));
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Arrays are never filtered element by element, and an empty array yields "[]". Each element
    /// is sanitized one level deeper, so an array counts toward the depth cap like an object does.
    /// </summary>
    private static string ArraySanitize(System.Text.Json.JsonElement value, IReadOnlyList<string> allowedKeys, int depth)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append('[');
        var first = true;
        foreach (var element in value.EnumerateArray())
        {
            if (!first)
            {
                builder.Append(',');
            }

            first = false;
            builder.Append(Sanitize(element, allowedKeys, depth + 1));
        }

        builder.Append(']');
        return builder.ToString();
    }
}
