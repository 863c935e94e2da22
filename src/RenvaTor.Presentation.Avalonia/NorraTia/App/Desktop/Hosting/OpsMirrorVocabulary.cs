namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The explicit hub-channel ⇄ cloud-mirror mapping.
///
/// The cloud `ops` mirror channel is the generic transport; the <i>vocabulary</i> carried on it
/// is what this type encodes: the mirror envelope kinds, the Hub methods they map to, and the
/// ordered argument or parameter names used to rebuild each invocation.
///
/// The bridge only translates wire JSON into nominal PascalCase contract records; it owns no
/// domain vocabulary of its own.
/// </summary>
internal static class OpsMirrorVocabulary
{
    /// <summary>The mirror channel this vocabulary rides on — the generic kernel transport.</summary>
    internal const string ChannelOps = "ops";

    /// <summary>The explicit, awaited invoke RPC on the mirror channel.</summary>
    internal const string ChannelInvoke = "invoke";

    /// <summary>The presence/lifecycle channel.</summary>
    internal const string ChannelStatus = "status";

    /// <summary>Envelope kind for a Hub method the mirror does not carry.</summary>
    internal const string UnmirroredKind = "unmirrored_hub_method";

    // ── Readiness verdicts ──

    internal const string VerdictReady = "ready";
    /// <summary>
    /// Verdict strings share their values with the outcome strings below, so a verdict and an
    /// outcome compare equal as text. Change both together.
    /// </summary>
    internal const string VerdictAuthRequired = "auth_required";
    internal const string VerdictCloudUnreachable = "cloud_unreachable";
    internal const string VerdictCloudDisabledByPolicy = "cloud_disabled_by_policy";

    // ── Invocation outcomes ──

    internal const string OutcomeCompleted = "completed";
    internal const string OutcomeHubError = "hub_error";
    /// <summary>
    /// "cloud_unreachable", "cloud_disabled_by_policy" and "auth_required" match the verdict
    /// constants exactly. Renaming one side silently breaks equality checks between the two sets.
    /// </summary>
    internal const string OutcomeCloudUnreachable = "cloud_unreachable";
    internal const string OutcomeCloudDisabledByPolicy = "cloud_disabled_by_policy";
    internal const string OutcomeAuthRequired = "auth_required";
    internal const string OutcomeTimeout = "timeout";
    internal const string OutcomeInvalidRequest = "invalid_request";

    /// <summary>The op that carries the result of an invocation.</summary>
    internal const string OpInvocationResult = "invocation_result";

    /// <summary>
    /// Hub methods the Avalonia host invokes that have no domain command/reply contract.
    /// </summary>
    internal static readonly IReadOnlyList<string> UnmappedHostInvocations = [];

    /// <summary>The relay's own bidirectional verbs, exposed here as an inventory for parity
    /// testing against the Server's relay mirror.</summary>
    internal static readonly IReadOnlyList<string> BidirectionalRelayVerbs =
    [
        "RelaySetThrottle",
        "RelaySetFunction",
        "RelayThrowTurnout",
        "RelayAlignTurntable",
        "RelayEmergencyStop",
    ];

    // ── Cloud mirror kinds → local Hub methods (inbound), idiomatic nested contract names ──

    private sealed record InboundSpec(string HubMethod, params string[] ArgumentKeys);

    /// <summary>Mirror envelope <c>kind</c> → the Hub method it maps to and the ordered
    /// argument keys the bridge uses to rebuild the local invocation.</summary>
    private static readonly IReadOnlyDictionary<string, InboundSpec> InboundByKind =
        new Dictionary<string, InboundSpec>(StringComparer.Ordinal)
        {
            // OperationsHub.cs OperationsHubClient.ReceiveLayoutStateSnapshot → Avalonia On<T>.
            ["layout_state_snapshot"] = new("LayoutStateSnapshot", "snapshot"),
            // OperationsHub.cs OperationsHubClient.ReceiveDispatchPlaneSnapshot.
            ["dispatch_plane_snapshot"] = new("DispatchPlaneSnapshot", "snapshot"),
            // OperationsHub.cs OperationsHubClient.ReceiveTrainPositionUpdated.
            ["train_position_updated"] = new(
                "TrainPositionUpdated", "train_id", "block_id", "speed", "direction", "milepost"),
            // OperationsHub.cs OperationsHubClient.ReceiveParticipantJoined.
            ["participant_joined"] = new("ParticipantJoined", "participant"),
            // OperationsHub.cs OperationsHubClient.ReceiveParticipantLeft.
            ["participant_left"] = new("ParticipantLeft", "participant"),
            // OperationsHub.cs OperationsHubClient.ReceiveOperationsEvents.
            ["operations_events"] = new("OperationsEvents", "events"),
            // OperationsHub.cs OperationsHubClient.ReceiveSafetyViolation.
            ["safety_violation"] = new("SafetyViolation", "violation"),
            // OperationsHub.cs OperationsHubClient.ReceiveSafetyDenial.
            ["safety_denial"] = new("SafetyDenial", "denial"),
            // OperationsHub.cs OperationsHubClient.ReceiveClockTick.
            ["clock_tick"] = new("ClockTick", "tick"),
            // OperationsHub.cs OperationsHubClient.ReceiveEpisodeAdvanced.
            ["episode_advanced"] = new("EpisodeAdvanced", "episode_number", "episode_start_utc"),
            // OperationsHub.cs OperationsHubClient.ReceiveOfflineGraceWarning.
            ["offline_grace_period_warning"] = new("OfflineGracePeriodWarning", "expires_at_utc", "days_remaining"),
            // OperationsHub.cs OperationsHubClient.HardwareConnectionLost.
            ["hardware_connection_lost"] = new("HardwareConnectionLost", "adapter_name", "reason", "timestamp_utc"),
            // OperationsHub.cs OperationsHubClient.HardwareConnectionRestored.
            ["hardware_connection_restored"] = new("HardwareConnectionRestored", "adapter_name", "timestamp_utc"),
            // OperationsHub.cs OperationsHubClient.HardwareAlarm.
            ["hardware_alarm"] = new("HardwareAlarm", "severity", "adapter_name", "message", "timestamp_utc"),
            // OperationsHub.cs OperationsHubServer.OpsError — the shipped reject-with-reason channel.
            ["ops_error"] = new("OpsError", "message"),
            // OperationsHub.cs OperationsHubClient.SessionEnded.
            ["session_ended"] = new(
                "SessionEnded", "session_id", "reason_token", "ended_by_display_name", "ended_at_utc"),
            // OperationsHub.cs OperationsHubClient.OpsSessionAdmissionRefreshRequested.
            ["ops_session_admission_refresh_requested"] = new(
                "OpsSessionAdmissionRefreshRequested", "session_id", "admission_generation", "is_admitted"),
            // User-targeted relay notices.
            ["admitted_to_session"] = new("AdmittedToSession", "notice"),
            ["revoked_from_session"] = new("RevokedFromSession", "notice"),
            ["waiting_for_admission"] = new("WaitingForAdmission", "notice"),
            // OperationsHub.cs OperationsHubClient.OpsSessionAccessChanged.
            ["ops_session_access_changed"] = new("OpsSessionAccessChanged", "access"),
            // Crew pairing codes and authority fences.
            ["mint_crew_pairing_code"] = new("MintCrewPairingCode", "train_id", "role", "expected_host_generation"),
            ["invalidate_crew_pairing_code"] = new("InvalidateCrewPairingCode", "code"),
            ["apply_crew_authority_fence"] = new("ApplyCrewAuthorityFence", "request", "expected_host_generation"),
            ["apply_host_authority_fence"] = new("ApplyHostAuthorityFence", "request", "expected_host_generation"),
            // Relay commands, each carrying the Host-generation fence.
            ["relay_set_throttle"] = new(
                "RelaySetThrottle", "train_id", "speed_step", "forward", "identity", "expected_host_generation"),
            ["relay_probe_throttle_state"] = new(
                "RelayProbeThrottleState", "train_id", "identity", "expected_host_generation"),
            ["relay_set_function"] = new(
                "RelaySetFunction", "train_id", "function_number", "on", "identity", "expected_host_generation"),
            ["relay_throw_turnout"] = new(
                "RelayThrowTurnout", "turnout_node_id", "position", "expected_host_generation"),
            ["relay_align_turntable"] = new(
                "RelayAlignTurntable", "turntable_node_id", "position_index", "expected_host_generation"),
            ["relay_se8c_setup"] = new("RelaySe8cSetup", "request", "expected_host_generation"),
            ["relay_emergency_stop"] = new(
                "RelayEmergencyStop", "train_id", "identity", "expected_host_generation"),
        };

    /// <summary>Mirror <c>kind</c> → the Hub method and ordered argument keys it maps to.</summary>
    internal static bool TryGetInbound(string kind, out string hubMethod, out IReadOnlyList<string> argumentKeys)
    {
        // Ordinal lookup, so kinds are case-sensitive: "Clock_Tick" misses. A null kind throws
        // ArgumentNullException from the dictionary instead of returning false.
        if (InboundByKind.TryGetValue(kind, out var spec))
        {
            // The Hub method names here are PascalCase, while the kinds are snake_case wire names.
            hubMethod = spec.HubMethod;
            // The key order is positional: key i fills argument i of the rebuilt invocation.
            // Reordering a spec's keys shifts every argument after it.
            argumentKeys = spec.ArgumentKeys;
            return true;
        }

        // On a miss, both outs are non-null empties, so callers can read them without null checks.
        // Only the return value says whether the kind was known.
        hubMethod = string.Empty;
        argumentKeys = Array.Empty<string>();
        return false;
    }

    // ── Local Hub method → mirror command (outbound), keyed by Hub method name.

    private sealed record OutboundSpec(string Op, bool ExpectsResult, params string[] ParameterNames);

    /// <summary>Hub method name → the command vocabulary that drives it.</summary>
    private static readonly IReadOnlyDictionary<string, OutboundSpec> OutboundByHubMethod =
        new Dictionary<string, OutboundSpec>(StringComparer.Ordinal)
        {
            // OperationsHub.cs JoinOpsSession/LeaveOpsSession.
            ["JoinOpsSession"] = new("join_ops_session", false, "session_id", "authority_level"),
            ["LeaveOpsSession"] = new("leave_ops_session", true),
            // Hosted-session lifecycle release.
            ["LeaveHostedOpsSession"] = new("leave_hosted_ops_session", true,
                "ops_session_id", "generation", "release_proof_token"),
            // OperationsHub.cs ClaimHostLease/ClaimHostLeaseV2, GetHostLeaseProtocolVersion,
            // RegisterAsLayoutHost.
            ["ClaimHostLease"] = new("claim_host_lease", true, "session_id", "layout_id"),
            ["ClaimHostLeaseV2"] = new("claim_host_lease_v2", true,
                "session_id", "layout_id", "release_proof_token"),
            ["GetHostLeaseProtocolVersion"] = new("get_host_lease_protocol_version", true),
            ["RegisterAsLayoutHost"] = new("register_as_layout_host", true, "lease_generation"),
            // OperationsHub.cs RefreshOpsSessionAdmission.
            ["RefreshOpsSessionAdmission"] = new("refresh_ops_session_admission", false),
            ["RequestStateSnapshot"] = new("request_state_snapshot", false),
            // OperationsHub.cs PublishDispatchPlaneSnapshot.
            ["PublishDispatchPlaneSnapshot"] = new("publish_dispatch_plane_snapshot", false, "snapshot"),
            // OperationsHub.cs GetOpsSessionAccess.
            ["GetOpsSessionAccess"] = new("get_ops_session_access", true),
            // OperationsHub.cs SendDispatcherRadioTransmission.
            ["SendDispatcherRadioTransmission"] = new(
                "send_dispatcher_radio_transmission", true, "train_symbol", "transmission"),
            // OperationsHub.cs HostNotifyThrowTurnout/HostNotifySetThrottle/HostNotifySetFunction.
            // expected_host_generation is the Host-generation fence.
            ["HostNotifyThrowTurnout"] = new(
                "host_notify_throw_turnout", true,
                "turnout_node_id", "position", "expected_host_generation"),
            ["HostNotifySetThrottle"] = new(
                "host_notify_set_throttle", true,
                "train_id", "speed", "direction", "expected_host_generation"),
            ["HostNotifySetFunction"] = new(
                "host_notify_set_function", true,
                "train_id", "unit_position", "function_number", "activate", "expected_host_generation"),
            // OperationsHub.cs BindCrewThrottleAsCurrentHost / ReassignCrewAsCurrentHost — the
            // issuance + reassignment seam. BOTH carry the Host-generation fence.
            ["BindCrewThrottleAsCurrentHost"] = new(
                "bind_crew_throttle_as_current_host", true,
                "assignment_id", "train_id", "device_id", "role", "expected_host_generation"),
            ["ReassignCrewAsCurrentHost"] = new(
                "reassign_crew_as_current_host", true,
                "handoff_id", "train_id", "outgoing_assignment_id",
                "authorizing_assignment_id", "authorizing_crew_member_id", "authorizing_device_id",
                "replacement_crew_member_id", "replacement_device_id", "expected_host_generation"),
            // OperationsHub.cs RelaySetThrottle.
            ["RelaySetThrottle"] = new("relay_set_throttle", true, "train_id", "speed_step", "forward"),
            // OperationsHub.cs RelaySetFunction.
            ["RelaySetFunction"] = new("relay_set_function", true, "train_id", "function_number", "on"),
            // OperationsHub.cs RelayThrowTurnout.
            ["RelayThrowTurnout"] = new("relay_throw_turnout", true, "turnout_node_id", "position"),
            // OperationsHub.cs RelayAlignTurntable.
            ["RelayAlignTurntable"] = new("relay_align_turntable", true, "turntable_node_id", "position_index"),
            // OperationsHub.cs RelayEmergencyStop.
            ["RelayEmergencyStop"] = new("relay_emergency_stop", true, "train_id"),
        };

    /// <summary>Every Hub method this vocabulary can carry as an outbound command.</summary>
    internal static IReadOnlyCollection<string> AllCommandHubMethods => (IReadOnlyCollection<string>)OutboundByHubMethod.Keys;
    /// <summary>
    /// The cast succeeds because Dictionary's KeyCollection implements IReadOnlyCollection. It is a
    /// live view, but the table is never modified after static initialisation.
    /// </summary>
    internal static IReadOnlyCollection<string> AllInboundKinds => (IReadOnlyCollection<string>)InboundByKind.Keys;

    /// <summary>Hub method name → the command vocabulary that drives it.</summary>
    internal static bool TryGetCommand(string hubMethod, out string op, out IReadOnlyList<string> parameterNames, out bool expectsResult)
    {
        // Same ordinal, case-sensitive rule as inbound, keyed by PascalCase Hub method name. A
        // null name throws rather than returning false.
        if (OutboundByHubMethod.TryGetValue(hubMethod, out var spec))
        {
            op = spec.Op;
            // Outbound relay specs list fewer names than their inbound counterparts. For example,
            // relay_set_throttle sends 3 names but is received with 5, including identity and
            // expected_host_generation. The two tables are not symmetric and must not be derived
            // from each other.
            parameterNames = spec.ParameterNames;
            // When this is false, the command is sent without awaiting an invocation_result, as
            // for JoinOpsSession or RequestStateSnapshot.
            expectsResult = spec.ExpectsResult;
            return true;
        }

        // Unknown methods yield an empty op, no parameters and no expected result, so a caller
        // that ignores the return value sends nothing meaningful instead of crashing on null.
        op = string.Empty;
        parameterNames = Array.Empty<string>();
        expectsResult = false;
        return false;
    }
}
