/*
 * Builds track-power evidence for a layout's managed hardware connections. It rebuilds the
 * connection plan from the stored configuration snapshot and checks each planned connection
 * against its registered runtime entry, collecting issues and one power row per connection. It
 * then appends rows for registered connections that the plan lacks. The snapshot record folds
 * those issues and in-scope rows into one managed track-power state, a reason string and an
 * admission answer. Capture and CaptureNative both run CaptureCore; the native path drops the
 * autoconnect rule and limits connection issues and aggregates to a scope of connection ids.
 */
namespace RenvaTor.Runtime.Core;

using System.Linq;

/// <summary>
/// Derives managed track-power evidence from the hardware connection plan and the
/// runtime snapshots of the registered connections.
/// </summary>
internal static class ManagedHardwarePowerAssessment
{
    internal static ManagedHardwarePowerSnapshot Capture(Guid layout, HardwareConfigurationSnapshot? configuration, IReadOnlyList<HardwareRegisteredConnection> registered, string? failure = null) => CaptureCore(layout, configuration, registered, failure);

    /// <summary>
    /// With no scope given, the scope is the ids of registered connections whose RanThisTenure is
    /// true. The set is built once, and its Contains method serves as the predicate.
    /// </summary>
    internal static ManagedHardwarePowerSnapshot CaptureNative(
        Guid layout,
        HardwareConfigurationSnapshot? configuration,
        IReadOnlyList<HardwareRegisteredConnection> registered,
        IReadOnlySet<Guid>? scope = null)
    {
        Func<Guid, bool> inScope = scope is null
            ? new HashSet<Guid>(registered.Where(row => row.RanThisTenure).Select(row => row.ConnectionId)).Contains
            : scope.Contains;
        return CaptureCore(layout, configuration, registered, null, requireAutoConnect: false, inScope);
    }

    private static ManagedHardwarePowerSnapshot CaptureCore(
        Guid layout,
        HardwareConfigurationSnapshot? configuration,
        IReadOnlyList<HardwareRegisteredConnection> registered,
        string? failure,
        bool requireAutoConnect = true,
        Func<Guid, bool>? inScope = null)
    {
        var issues = new List<HardwareConnectionIssue>();
        // Layout-wide issues (Guid.Empty) are never filtered. A connection issue is dropped only
        // when a scope predicate exists and rejects its id. Each issue is recorded with -1 and the
        // id in "D" format, or an empty id text for layout-wide issues.
        void Add(Guid id, string reason)
        {
            if (id != Guid.Empty && inScope is not null && !inScope(id)) return;
            issues.Add(new(-1, id == Guid.Empty ? "" : id.ToString("D"), reason));
        }
        // A caller-supplied failure becomes the first issue, and it suppresses the generic
        // "unavailable" issue when no configuration is given.
        if (failure is not null) Add(Guid.Empty, failure);
        var desired = new Dictionary<Guid, HardwarePlannedConnection>();
        if (configuration is not null)
        {
            try
            {
                // The stored snapshot is re-normalized. A differing hash or JSON marks it invalid,
                // but the plan is still built from the normalized form.
                var normalized = HardwareConfigurationJson.Snapshot(
                    configuration.LayoutId,
                    configuration.Connections,
                    configuration.CompleteWorkingManifest);
                if (normalized.Sha256 != configuration.Sha256 || normalized.Json != configuration.Json)
                    Add(Guid.Empty, "hardware_configuration_snapshot_invalid");
                var plan = HardwareConnectionPlan.Build(normalized, layout);
                // Plan issues are added directly rather than through Add, so the scope never
                // filters them.
                issues.AddRange(plan.Issues);
                // A duplicate planned id makes ToDictionary throw ArgumentException, which the
                // catch below turns into "hardware_configuration_unavailable". In that case
                // desired stays empty, though the plan issues are already recorded.
                desired = plan.Connections.ToDictionary(c => c.Id);
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or ArgumentException)
            {
                // An InvalidDataException message is used verbatim as the reason; any other caught
                // exception maps to the generic unavailable reason.
                Add(Guid.Empty, exception is InvalidDataException
                    ? exception.Message
                    : "hardware_configuration_unavailable");
            }
        }
        else if (failure is null)
            Add(Guid.Empty, "hardware_configuration_unavailable");

        var registry = registered.ToDictionary(c => c.ConnectionId);
        var rows = new List<ManagedHardwarePowerConnection>();
        // Rows are emitted in id order, so the output order does not depend on the plan's or the
        // registry's enumeration order.
        foreach (var row in desired.Values.OrderBy(c => c.Id))
        {
            var code = row.Endpoint.Protocol;
            var configured = row.Configuration;
            var feedback = IsFeedback(code);
            var relevant = IsPhysicalPowerRelevant(code);
            registry.TryGetValue(row.Id, out var current);
            // A feedback bus that declares any control or programming capability is flagged as
            // misconfigured.
            if (feedback && (configured.CanTrackPower || configured.CanLocoControl
                || configured.CanTurnoutControl || configured.CanSignalControl
                || configured.CanProgramming))
                Add(row.Id, "candidate_feedback_bus_capability_invalid");
            if (relevant)
            {
                // LCC, CBUS and SELECTRIX count as lacking power capability even when
                // CanTrackPower is set. When capability is present, a driver outside
                // ReportsTrackPower is flagged only if this tenure has no known power command.
                var missingPowerCapability = !configured.CanTrackPower
                    || code is "LCC" or "CBUS" or "SELECTRIX";
                if (missingPowerCapability)
                    Add(row.Id, "candidate_track_power_capability_missing");
                else if (!ReportsTrackPower(code) && CommandedOnThisTenure(current) is null)
                    Add(row.Id, "candidate_track_power_readback_unsupported");
                if (requireAutoConnect && !configured.AutoConnect)
                    Add(row.Id, "candidate_track_power_autoconnect_required");
            }
            if (!HardwareDriverRuntimes.IsImplemented(code))
                Add(row.Id, "hardware_driver_not_implemented");
            // With no registration, current?.Configuration is null, so match is false.
            var match = current?.Configuration == configured;
            if (current is not null && !match)
                Add(row.Id, "candidate_managed_hardware_configuration_changed");
            // Only drivers that open a connection runtime are reported as unavailable when
            // unregistered.
            if (current is null && HardwareDriverRuntimes.OpensConnectionRuntime(code))
                Add(row.Id, relevant ? "candidate_power_driver_unavailable" : "candidate_managed_driver_unavailable");
            RetainedFailure(current, Add);
            // A row is also treated as power relevant when the registered runtime's own driver
            // type is relevant, even if the planned protocol is not. Without a scope predicate,
            // every row is in scope.
            rows.Add(Describe(row.Id, code, match,
                relevant || current is not null && IsPhysicalPowerRelevant(current.Configuration.DriverType),
                current) with { InScope = inScope?.Invoke(row.Id) ?? true });
        }
        // Registered connections absent from the plan are each flagged, checked for retained
        // failures and described with MatchesManifest false.
        foreach (var current in registered.Where(c => !desired.ContainsKey(c.ConnectionId)).OrderBy(c => c.ConnectionId))
        {
            Add(current.ConnectionId, "candidate_managed_hardware_not_in_manifest");
            RetainedFailure(current, Add);
            rows.Add(Describe(current.ConnectionId, current.Configuration.DriverType, false,
                IsPhysicalPowerRelevant(current.Configuration.DriverType), current)
                with { InScope = inScope?.Invoke(current.ConnectionId) ?? true });
        }
        // The snapshot carries the stored configuration's hash, not the re-normalized one.
        return new(layout, configuration?.Sha256, issues.AsReadOnly(), rows.AsReadOnly());
    }

    /// <summary>
    /// Reports at most one retained failure per connection. One of the three listed reasons is
    /// reported as-is; otherwise a positive FailedPulseOffs count yields
    /// "hardware_pulse_off_failed".
    /// </summary>
    private static void RetainedFailure(
        HardwareRegisteredConnection? current,
        Action<Guid, string> issue)
    {
        if (current?.Reason is "hardware_connection_release_unconfirmed"
            or "hardware_connection_stop_incomplete" or "hardware_pulse_off_failed")
        {
            issue(current.ConnectionId, current.Reason);
            return;
        }
        if (current?.Runtime?.FailedPulseOffs > 0)
            issue(current.ConnectionId, "hardware_pulse_off_failed");
    }

    /// <summary>
    /// Checks run in a fixed order: not relevant gives Simulated or Excluded, no registration gives
    /// Missing, an incomplete connection gives NotConnected, and a driver without readback gives
    /// its commanded state. Only after those does the power observation decide the state.
    /// </summary>
    private static ManagedHardwarePowerConnection Describe(Guid id, string code, bool matches, bool relevant, HardwareRegisteredConnection? current)
    {
        if (!relevant) return new(id, matches, IsSimulated(code) ? HardwareConnectionPowerState.Simulated : HardwareConnectionPowerState.Excluded, null);
        if (current is null) return new(id, matches, HardwareConnectionPowerState.Missing, null);
        var runtime = current.Runtime;
        // A connection counts as live only when every one of these holds; a released transport, a
        // runtime for another id or an empty epoch all fall back to NotConnected.
        if (current.State != "Connected" || runtime is null
            || runtime.Phase != LocoNetConnectionPhase.Connected || runtime.TransportReleased
            || runtime.ConnectionId != id || runtime.ConnectionEpoch == Guid.Empty)
            return new(id, matches, HardwareConnectionPowerState.NotConnected, null);
        if (!ReportsTrackPower(current.Configuration.DriverType))
        {
            var state = CommandedOnThisTenure(current) switch
            {
                true => HardwareConnectionPowerState.CommandedOn,
                false => HardwareConnectionPowerState.CommandedOff,
                _ => HardwareConnectionPowerState.Unreported,
            };
            return new(id, matches, state, null);
        }
        // LocoNet power readback counts only once the station's slot support is known (as the
        // runtime reports it); an observation counts only when it belongs to the current connection epoch.
        var observation = current.Configuration.DriverType != "LOCONET"
            || runtime.ExpandedSupport is LocoNetExpandedSupport.Expanded or LocoNetExpandedSupport.LegacyOnly
            ? runtime.TrackPower is { Sequence: > 0 } track && track.InputEpoch != Guid.Empty
                && track.ConnectionEpoch == runtime.ConnectionEpoch ? track : null
            : null;
        // For example, an observation with Sequence 3, a non-empty input epoch and the runtime's
        // current epoch yields On or Off from IsOn. With Sequence 0 the state is Unreported.
        return new(id, matches, observation is null
            ? HardwareConnectionPowerState.Unreported
            : observation.IsOn ? HardwareConnectionPowerState.On : HardwareConnectionPowerState.Off,
            observation);
    }

    // True for the connection drivers whose protocol reports physical track power.
    // Feedback buses, MQTT and the hosted WiThrottle input never do.
    internal static bool ReportsTrackPower(string code) => code is "LOCONET" or "Z21" or "ESU" or "LCC"
        or "DCC_EX" or "XPRESSNET" or "SELECTRIX" or "CBUS" or "JMRI" or "BIDIB" or "MAERKLIN";
    /// <summary>
    /// The simulator counts here as reporting power state, even though it is never physically power
    /// relevant.
    /// </summary>
    internal static bool ReportsTrackPowerState(string code) => IsSimulated(code) || ReportsTrackPower(code);

    // The command record: true when this tenure has commanded track power ON,
    // false when commanded OFF, and null when no command is known. Only a
    // connected tenure whose transport has not been released is read.
    private static bool? CommandedOnThisTenure(HardwareRegisteredConnection? current)
    {
        // Returns null for an unregistered connection, a non-Connected state, a missing runtime or
        // a released transport.
        if (current is null || current.State != "Connected"
            || current.Runtime is not { TransportReleased: false } runtime)
            return null;
        return runtime.CommandedTrackPowerOn;
    }

    /// <summary>
    /// MQTT is classed with the feedback buses, so it is neither power relevant nor allowed control
    /// capabilities.
    /// </summary>
    private static bool IsFeedback(string code) => code is "HSI88" or "LOCONET_BDL" or "MQTT" or "BIDIB_FEEDBACK";
    private static bool IsSimulated(string code) => code == "SIMULATOR";
    private static bool IsHostedInput(string code) => code == "WITHROTTLE";
    /// <summary>
    /// Any code not listed as simulated, feedback or hosted input counts as physically relevant,
    /// including unknown driver codes.
    /// </summary>
    private static bool IsPhysicalPowerRelevant(string code) => !IsSimulated(code) && !IsFeedback(code) && !IsHostedInput(code);
}
internal sealed record ManagedHardwarePowerConnection(
    Guid ConnectionId,
    bool MatchesManifest,
    HardwareConnectionPowerState State,
    TrackPowerObservation? Observation)
{
    /// <summary>
    /// Missing, NotConnected, Unreported and commanded states all count as relevant; only Excluded
    /// and Simulated do not.
    /// </summary>
    internal bool PowerRelevant => State is not HardwareConnectionPowerState.Excluded
        and not HardwareConnectionPowerState.Simulated;
    // Rows outside the capture's scope are ignored by the snapshot's aggregates.
    internal bool InScope { get; init; } = true;
    /// <summary>
    /// A commanded ON counts as powered even without a readback observation.
    /// </summary>
    internal bool PowerIsOn => State is HardwareConnectionPowerState.CommandedOn
        or HardwareConnectionPowerState.On;
    /// <summary>
    /// Replaces the record's generated ToString so that ids and observations are not printed.
    /// </summary>
    public override string ToString() => "ManagedHardwarePowerConnection(redacted)";
}
internal sealed record ManagedHardwarePowerSnapshot(
    Guid LayoutId,
    string? ConfigurationSha256,
    IReadOnlyList<HardwareConnectionIssue> Issues,
    IReadOnlyList<ManagedHardwarePowerConnection> Connections)
{
    internal IEnumerable<ManagedHardwarePowerConnection> Scoped =>
        Connections.Where(c => c.InScope);
    internal int RelevantPhysicalConnectionCount => Scoped.Count(c => c.PowerRelevant);
    internal bool AnyPowerOn => Scoped.Any(c => c.PowerIsOn);

    // A connected driver that has not yet reported power is neither a
    // certified zero nor powered.
    internal bool AnyConnectedAwaitingPowerReport =>
        Scoped.Any(c => c.State == HardwareConnectionPowerState.AwaitingReport);
    // Missing or not connected drivers keep the state pending instead of CleanOff.
    internal IReadOnlyList<Guid> NotConnectedConnectionIds => Array.AsReadOnly(Scoped
        .Where(c => c.State is HardwareConnectionPowerState.NotConnected
            or HardwareConnectionPowerState.Missing)
        .Select(c => c.ConnectionId).ToArray());
    /// <summary>
    /// Precedence is Refused, then On, then Pending, then CleanOff. For example, no issues and one
    /// Unreported row give Pending, and any issue gives Refused whatever the rows say.
    /// </summary>
    internal ManagedTrackPowerState State
    {
        get
        {
            if (Issues.Count > 0) return ManagedTrackPowerState.Refused;
            if (AnyPowerOn) return ManagedTrackPowerState.On;
            return AnyConnectedAwaitingPowerReport || Unreported || NotConnectedConnectionIds.Count > 0
                ? ManagedTrackPowerState.Pending
                : ManagedTrackPowerState.CleanOff;
        }
    }
    /// <summary>
    /// The first recorded issue always wins. Otherwise the state picks the reason, and an off state
    /// with zero relevant in-scope connections reports a clean zero manifest.
    /// </summary>
    internal string Reason => Issues.FirstOrDefault()?.Reason ?? State switch
    {
        ManagedTrackPowerState.Pending => "candidate_track_power_evidence_pending",
        ManagedTrackPowerState.On => "candidate_track_power_on",
        _ => RelevantPhysicalConnectionCount == 0
            ? "candidate_power_manifest_clean_zero"
            : "candidate_track_power_off",
    };
    // Strict admission needs a clean off state and asks for the operator's
    // off confirmation when only unreported power stands in the way. The other
    // modes tolerate unsupported readback but refuse any other issue and any
    // missing connection; OperatorConfirmedOff also refuses observed or
    // pending power.
    internal string? AdmissionRefusal(NativePhysicalPowerAdmission admission)
    {
        // For example, a Refused state caused only by a "readback_unsupported" issue, together
        // with an Unreported row, passes the OperatorConfirmedOff check. Strict admission then
        // asks for confirmation instead of returning the issue reason.
        if (admission == NativePhysicalPowerAdmission.Strict)
        {
            if (State == ManagedTrackPowerState.CleanOff) return null;
            if (!Unreported || AdmissionRefusal(NativePhysicalPowerAdmission.OperatorConfirmedOff) is not null)
                return Reason;
            return "native_physical_power_off_confirmation_required";
        }
        // Outside strict mode, only "candidate_track_power_readback_unsupported" issues are
        // tolerated; the first other issue is returned as the refusal.
        var refusal = Issues.FirstOrDefault(issue =>
            issue.Reason != "candidate_track_power_readback_unsupported")?.Reason;
        if (refusal is not null) return refusal;
        if (NotConnectedConnectionIds.Count > 0)
            return "candidate_track_power_evidence_pending";
        // AsFound accepts power that is on or unreported once issues and missing connections are
        // cleared.
        if (admission == NativePhysicalPowerAdmission.AsFound)
            return null;
        return AnyPowerOn ? "candidate_track_power_on"
            : AnyConnectedAwaitingPowerReport ? "candidate_track_power_evidence_pending" : null;
    }

    /// <summary>
    /// True when nothing is missing or disconnected and every issue is the tolerated
    /// readback-unsupported one; an issue-free snapshot also qualifies.
    /// </summary>
    internal bool OnlyPowerWithheld => NotConnectedConnectionIds.Count == 0
        && Issues.All(issue => issue.Reason == "candidate_track_power_readback_unsupported");

    // True when any scoped connection's power state is unreported.
    internal bool Unreported => Scoped.Any(c => c.State == HardwareConnectionPowerState.Unreported);

    /// <summary>
    /// Replaces the record's generated ToString so that the layout id, hash, issues and rows are
    /// not printed.
    /// </summary>
    public override string ToString() => "ManagedHardwarePowerSnapshot(redacted)";
}
