/*
 * Defines the MQTT topic namespace and broker authorization rules for micro nodes in one session,
 * plus a driver runtime that can only drive turnouts and accessories on a micro node.
 * MicroNodeMqttNamespace builds topics of the form root/session/kind/node[/address] and checks
 * connections, publishes and subscribes against them. Apply installs those checks as the broker's
 * validators. MicroNodeOutputRuntime gates each write through its own fence, liveness and epoch
 * checks, then through the hardware output authority, the feedback store and any route or
 * direct-turnout tenure. The final step is MicroNodeHost.SendAddressCommand, and each accepted
 * send increments the counter reported by Snapshot.
 */
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Holds one session's identity and the sets of peers that may connect. Construction rejects an
/// empty session, a lease generation below 1 and a local node id that fails IsValidNodeSegment.
/// </summary>
internal sealed class MicroNodeMqttNamespace
{
    private const string TopicRoot = "rsp-rc";
    /// <summary>
    /// A private copy built with MicroNodeText.IgnoreCaseComparer, so later changes to the caller's
    /// set are not seen.
    /// </summary>
    private readonly HashSet<string> allowedRemoteNodeIds;
    /// <summary>
    /// Both delegates take a client id and a TLS fingerprint and are consulted only by
    /// IsTrustedPeer.
    /// </summary>
    private readonly Func<string, string, bool> isTrustedMicroNode;
    private readonly Func<string, string, bool> isLocalIdentity;

    internal MicroNodeMqttNamespace(
        Guid sessionId,
        long leaseGeneration,
        string localNodeId,
        IReadOnlySet<string> allowedRemoteNodeIds,
        Func<string, string, bool> isTrustedMicroNode,
        Func<string, string, bool> isLocalIdentity)
    {
        ArgumentNullException.ThrowIfNull(allowedRemoteNodeIds);
        ArgumentNullException.ThrowIfNull(isTrustedMicroNode);
        ArgumentNullException.ThrowIfNull(isLocalIdentity);
        // Every topic carries the session text, so an empty session id is refused outright.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException(
                "micro_node_namespace_session_required",
                nameof(sessionId));
        }
        // Zero and negative generations throw; 1 is the smallest accepted value.
        if (leaseGeneration <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(leaseGeneration),
                "micro_node_namespace_lease_generation_required");
        }
        // The local id must obey the same character and length rule as a topic segment.
        if (!IsValidNodeSegment(localNodeId))
        {
            throw new ArgumentException(
                "micro_node_namespace_local_node_invalid",
                nameof(localNodeId));
        }
        SessionId = sessionId;
        LeaseGeneration = leaseGeneration;
        LocalNodeId = localNodeId;
        // Cached in "D" format (hyphenated 8-4-4-4-12 hex), which is what IsSameSessionTopic
        // compares segment 1 against.
        SessionText = SessionSegment(sessionId);
        this.allowedRemoteNodeIds = new HashSet<string>(
            allowedRemoteNodeIds,
            MicroNodeText.IgnoreCaseComparer);
        this.isTrustedMicroNode = isTrustedMicroNode;
        this.isLocalIdentity = isLocalIdentity;
    }

    internal Guid SessionId { get; }
    internal long LeaseGeneration { get; }
    internal string LocalNodeId { get; }
    internal string SessionText { get; }
    /// <summary>
    /// SensorsFilter and LwtFilter append the MQTT multi-level wildcard '#', so they match every
    /// node and address below that kind.
    /// </summary>
    internal string Root => TopicRoot + "/" + SessionText;
    internal string SensorsFilter => Root + "/sensors/#";
    internal string LwtFilter => Root + "/lwt/#";

    /// <summary>
    /// Static builders let callers form topics for any session. For example, CommandTopic(s, "n1",
    /// "12") gives "rsp-rc/&lt;s in D format&gt;/commands/n1/12". nodeId and address are not
    /// validated here.
    /// </summary>
    internal static string CommandTopic(Guid sessionId, string nodeId, string address) =>
        TopicRoot + "/" + SessionSegment(sessionId) + "/commands/" +
        nodeId + "/" + address;

    internal static string ConfigTopic(Guid sessionId, string nodeId, string address) =>
        TopicRoot + "/" + SessionSegment(sessionId) + "/config/" +
        nodeId + "/" + address;

    internal static string SensorTopic(Guid sessionId, string nodeId, string address) =>
        TopicRoot + "/" + SessionSegment(sessionId) + "/sensors/" +
        nodeId + "/" + address;

    /// <summary>
    /// LWT topics have four segments with no address, which matches the four-segment lwt branch of
    /// AuthorizePublish.
    /// </summary>
    internal static string LwtTopic(Guid sessionId, string nodeId) =>
        TopicRoot + "/" + SessionSegment(sessionId) + "/lwt/" + nodeId;

    /// <summary>
    /// A segment is 1 to 32 characters of ASCII letters, digits, '-' or '_'. "a_b-9" passes, while
    /// null, "", a 33-character value, "+", "#" or anything containing '/' fails. MQTT wildcards
    /// therefore never count as a node or address.
    /// </summary>
    internal static bool IsValidNodeSegment(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 32)
        {
            return false;
        }
        foreach (var item in value)
        {
            if (!char.IsAsciiLetterOrDigit(item) && item != '-' && item != '_')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks only the first two segments and requires at least three. "rsp-rc/&lt;s&gt;/x" passes,
    /// but "rsp-rc/&lt;s&gt;" alone fails. Segment comparisons go through
    /// MicroNodeText.EqualsIgnoreCase.
    /// </summary>
    internal static bool IsSameSessionTopic(string topic, string sessionText)
    {
        ArgumentNullException.ThrowIfNull(topic);
        ArgumentNullException.ThrowIfNull(sessionText);
        var parts = SplitTopic(topic);
        return parts.Length >= 3 &&
               MicroNodeText.EqualsIgnoreCase(parts[0], TopicRoot) &&
               MicroNodeText.EqualsIgnoreCase(parts[1], sessionText);
    }

    /// <summary>
    /// A remote client is admitted only when it supplies no username and no password, its TLS peer
    /// identity is valid, and the client id and fingerprint pass IsTrustedPeer. A null peer throws
    /// instead of returning false.
    /// </summary>
    internal bool AuthorizeRemoteConnection(
        string? clientId,
        string? username,
        string? password,
        string? remoteEndpoint,
        MqttTlsPeerIdentity? peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        return string.IsNullOrEmpty(username) &&
               string.IsNullOrEmpty(password) &&
               peer.IsValid &&
               IsTrustedPeer(clientId, peer.Fingerprint);
    }

    /// <summary>
    /// Used for peers that are already connected. It repeats only the trust check, not the
    /// credential or TLS validity checks.
    /// </summary>
    internal bool RevalidateConnectedPeer(string? clientId, string? fingerprint) =>
        IsTrustedPeer(clientId, fingerprint);

    /// <summary>
    /// A client may publish only under its own node id. Sensor topics must be sent at QoS 1 without
    /// retain, and LWT topics at QoS 0 or 1 with retain. Every other topic shape is refused.
    /// </summary>
    internal bool AuthorizePublish(
        string? clientId,
        bool loopback,
        string topic,
        byte qos,
        bool retain)
    {
        // Topics for any other session, or outside the root, are refused before any shape check.
        if (!IsSameSessionTopic(topic, SessionText))
        {
            return false;
        }
        var parts = SplitTopic(topic);
        // Example: client "n1" publishing "rsp-rc/<s>/sensors/n1/a3" is allowed only at QoS 1 with
        // retain false. A sensor topic with the wrong QoS returns false here and never falls
        // through to the LWT check.
        if (parts.Length == 5 &&
            MicroNodeText.EqualsIgnoreCase(parts[2], "sensors") &&
            MicroNodeText.EqualsIgnoreCase(parts[3], clientId) &&
            IsValidNodeSegment(parts[4]))
        {
            return qos == 1 && !retain;
        }
        // Example: "rsp-rc/<s>/lwt/n1" from client "n1" needs retain set. A five-segment or
        // foreign-node topic fails here.
        return parts.Length == 4 &&
               MicroNodeText.EqualsIgnoreCase(parts[2], "lwt") &&
               MicroNodeText.EqualsIgnoreCase(parts[3], clientId) &&
               qos <= 1 && retain;
    }

    /// <summary>
    /// Subscriptions are limited to commands or config under the client's own node id, with a last
    /// segment of '#' or a valid address. "rsp-rc/&lt;s&gt;/commands/n1/#" passes.
    /// "rsp-rc/&lt;s&gt;/commands/#" has four segments and fails, and a '+' last segment fails the
    /// segment rule.
    /// </summary>
    internal bool AuthorizeSubscribe(
        string? clientId,
        bool loopback,
        string topicFilter,
        byte requestedQos)
    {
        // A requested QoS above 1 is refused before the topic is parsed.
        if (requestedQos > 1 || !IsSameSessionTopic(topicFilter, SessionText))
        {
            return false;
        }
        var parts = SplitTopic(topicFilter);
        return parts.Length == 5 &&
               (MicroNodeText.EqualsIgnoreCase(parts[2], "commands") ||
                MicroNodeText.EqualsIgnoreCase(parts[2], "config")) &&
               MicroNodeText.EqualsIgnoreCase(parts[3], clientId) &&
               (MicroNodeText.EqualsIgnoreCase(parts[4], "#") ||
                IsValidNodeSegment(parts[4]));
    }

    /// <summary>
    /// Binds this instance's four checks as the broker's validators, so the broker enforces this
    /// session and this trust set from then on.
    /// </summary>
    internal void Apply(EmbeddedMqttBroker broker)
    {
        ArgumentNullException.ThrowIfNull(broker);
        broker.AuthorizationValidator = AuthorizeRemoteConnection;
        broker.ConnectedPeerValidator = RevalidateConnectedPeer;
        broker.PublishAuthorizationValidator = AuthorizePublish;
        broker.SubscribeAuthorizationValidator = AuthorizeSubscribe;
    }

    /// <summary>
    /// A peer is trusted if its client id is in the allowed set and the micro-node delegate accepts
    /// the fingerprint, or if the local-identity delegate accepts the pair.
    /// </summary>
    private bool IsTrustedPeer(string? clientId, string? fingerprint) =>
        (allowedRemoteNodeIds.Contains(clientId!) &&
         isTrustedMicroNode(clientId!, fingerprint!)) ||
        isLocalIdentity(clientId!, fingerprint!);

    private static string SessionSegment(Guid sessionId) =>
        sessionId.ToString("D");

    /// <summary>
    /// An empty topic gives an empty array rather than one empty segment, so every length check
    /// fails.
    /// </summary>
    private static string[] SplitTopic(string topic) =>
        topic.Length == 0 ? [] : topic.Split('/');
}

/// <summary>
/// Implements the driver interface for an output-only micro node. Supports reports only turnouts.
/// Locomotive, track power, signal and status calls return null fences or refusals.
/// </summary>
internal sealed class MicroNodeOutputRuntime :
    IHardwareDriverRuntime
{
    /// <summary>
    /// The single refusal reason shared by all unsupported operations.
    /// </summary>
    private const string MicroNodeOutputOnly = "micro_node_output_only";
    private readonly MicroNodeHost host;
    private readonly MicroNodeDeclaration declaration;
    private readonly SensorInputTenure input;
    private readonly HardwareOutputAuthority authority;
    private readonly SensorFeedbackStore feedback;
    private readonly Guid sessionId;
    /// <summary>
    /// Completed in the constructor. RunContinuationsAsynchronously keeps awaiting continuations
    /// from running inline on the completing thread.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Volatile so a Close on one thread is seen by the closed checks inside write callbacks
    /// running on another.
    /// </summary>
    private volatile bool closed;
    /// <summary>
    /// Incremented only by a successful Send through Interlocked and read atomically by Snapshot.
    /// </summary>
    private long written;

    internal MicroNodeOutputRuntime(
        MicroNodeHost host,
        MicroNodeDeclaration declaration,
        SensorInputTenure input,
        HardwareOutputAuthority authority,
        SensorFeedbackStore feedback,
        Guid sessionId)
    {
        this.host = host;
        this.declaration = declaration;
        this.input = input;
        this.authority = authority;
        this.feedback = feedback;
        this.sessionId = sessionId;
        // There is no run loop: Ready completes at once with the construction-time snapshot, which
        // reports Stopped if the feedback store does not yet consider the input current.
        ready.TrySetResult(Snapshot());
    }

    internal SensorInputKey Input => input.Input;

    public Guid ConnectionId => declaration.ConnectionId;
    public Guid ConnectionEpoch => input.Epoch;
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

    /// <summary>
    /// Live means not closed and the feedback store reporting this input and epoch as current. It
    /// is rechecked at each stage of a write because either can change.
    /// </summary>
    private bool Live => !closed && feedback.IsCurrent(input.Input, input.Epoch);

    /// <summary>
    /// Reports Running with no reason when live, otherwise Stopped with "micro_node_offline". The
    /// written count is the only counter that can be non-zero.
    /// </summary>
    public LocoNetConnectionSnapshot Snapshot()
    {
        var live = !closed && feedback.IsCurrent(input.Input, input.Epoch);
        return new LocoNetConnectionSnapshot(
            ConnectionId,
            ConnectionEpoch,
            live ? LocoNetConnectionPhase.Running : LocoNetConnectionPhase.Stopped,
            LocoNetExpandedSupport.Unknown,
            live ? null : "micro_node_offline",
            Interlocked.Read(ref written),
            0,
            0,
            0,
            !live,
            0,
            null);
    }

    /// <summary>
    /// Only raises the flag. The reason is discarded, Ready stays completed, and in-flight writes
    /// refuse at their next closed check.
    /// </summary>
    public void Close(string closedReason = "connection_closed") => closed = true;

    public Task<LocoNetConnectionSnapshot> RunAsync(
        CancellationToken cancellationToken = default) => Ready;

    /// <summary>
    /// Capability answers are fixed: turnouts only, readiness never pending, and the transport
    /// release retry always reports true.
    /// </summary>
    public bool RetryTerminalTransportRelease() => true;
    public bool Supports(HardwareDriverOperation operation) =>
        operation == HardwareDriverOperation.Turnouts;
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot) => false;

    /// <summary>
    /// Returns null while not live. The admitted fence is used if one is supplied, otherwise a new
    /// one is captured from the authority. It is wrapped only if the authority still calls it
    /// current, binding this runtime and the current input epoch for the later identity and epoch
    /// checks.
    /// </summary>
    public LocoNetTurnoutFence? CaptureTurnoutFence(
        HardwareCommandFence? admitted = null,
        int? address = null)
    {
        if (!Live)
        {
            return null;
        }
        var executionFence = admitted ?? authority.Capture();
        return executionFence is not null &&
               authority.IsCurrent(executionFence)
            ? new LocoNetTurnoutFence(this, executionFence, input.Epoch)
            : null;
    }

    /// <summary>
    /// Refusals are checked in order: bad target, a fence from another runtime, then offline. The
    /// whole write runs synchronously inside DispatchSymbolicWhileCurrent, and its result is
    /// returned as a completed task.
    /// </summary>
    public Task<LocoNetPulseDispatch> SetTurnoutAsync(
        int address,
        TurnoutPosition position,
        LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null,
        TurnoutOutputSettings? settings = null)
    {
        // The device must target this runtime's input and carry a symbolic address, and only
        // Normal or Reverse are accepted. This is why SendTurnout can map Reverse to 1 and
        // everything else to 0.
        if (device is null ||
            device.Address.Input != input.Input ||
            device.Address.SymbolicAddress is null ||
            position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "invalid_turnout_target"));
        }
        if (!ReferenceEquals(fence.Source, this))
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "connection_tenure_mismatch"));
        }
        if (!Live)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "micro_node_offline"));
        }
        // ExecuteTurnout runs as a callback, so the fence epoch and later checks happen only while
        // the device source admits the symbolic dispatch.
        var result = device.Source.DispatchSymbolicWhileCurrent(
            device,
            position,
            () => ExecuteTurnout(
                device,
                position,
                fence,
                cancellationToken));
        return Task.FromResult(result);
    }

    /// <summary>
    /// Switches a custom address on the node. On sends 1 and off sends 0, through the authority
    /// write and then the feedback store's current-input guard. Unlike turnouts, the fence epoch is
    /// checked up front.
    /// </summary>
    internal Task<LocoNetPulseDispatch> SetAccessoryAsync(
        MicroNodeOutputTarget target,
        bool on,
        LocoNetTurnoutFence fence,
        CancellationToken cancellation = default)
    {
        if (target.Input != input.Input)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "micro_node_output_target_invalid"));
        }
        if (!ReferenceEquals(fence.Source, this) ||
            fence.InputEpoch != input.Epoch)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "connection_tenure_mismatch"));
        }
        if (!Live)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "micro_node_offline"));
        }
        // Cancellation is checked once here. Once the authority write starts, only closed and the
        // manual authorization can still refuse.
        if (cancellation.IsCancellationRequested)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "hardware_command_cancelled"));
        }
        var result = authority.Write(
            fence.Authority,
            () =>
            {
                // Rechecked inside the authority write because Close can race with the earlier
                // Live check.
                if (closed)
                {
                    return HardwareWriteResult.Refuse("micro_node_offline");
                }
                // When the fence carries a native manual lease, its authorization is re-read at
                // write time, and any refusal reason is returned unchanged.
                if (fence.Authority.NativeManualLease is not null)
                {
                    var refused =
                        HardwareCommandFence.ReadNativeManualAuthorization(
                            fence.Authority.NativeManualAuthorization);
                    if (refused is not null)
                    {
                        return HardwareWriteResult.Refuse(refused);
                    }
                }
                return feedback.WriteWhileCurrent(
                    input,
                    () => Send(
                        target.Address,
                        MicroNodeAddressKind.Custom,
                        on ? (byte)1 : (byte)0));
            });
        // Success and refusal are both wrapped as a dispatch carrying the authority's result.
        return Task.FromResult(new LocoNetPulseDispatch(result, null));
    }

    /// <summary>
    /// Nests the write layers from outside in: authority write, then optional route-clear guard,
    /// then WriteTurnout tenure checks, then feedback store, then optional route dispatcher, then
    /// WriteFinal, then optional direct policy, then SendTurnout. Cancellation and closed are
    /// rechecked at several layers because each layer can delay the send.
    /// </summary>
    private LocoNetPulseDispatch ExecuteTurnout(
        PoweredTurnoutCommand device,
        TurnoutPosition position,
        LocoNetTurnoutFence fence,
        CancellationToken cancellation)
    {
        // Set by the local functions and disposed only in finally, so grant, tenure and route
        // reservations stay held until the whole chain including the send has finished. A partial
        // acquisition followed by a refusal is still released.
        HardwareWriteUse? sourceUse = null;
        HardwareWriteUse? routeUse = null;
        HardwareWriteUse? grantUse = null;
        try
        {
            if (cancellation.IsCancellationRequested)
            {
                return LocoNetPulseDispatch.Refuse(
                    "hardware_command_cancelled");
            }
            if (!Live)
            {
                return LocoNetPulseDispatch.Refuse(
                    "micro_node_offline");
            }
            // A fence captured under an earlier input epoch is refused even if it came from this
            // runtime.
            if (fence.InputEpoch != input.Epoch)
            {
                return LocoNetPulseDispatch.Refuse(
                    "connection_tenure_mismatch");
            }
            var result = authority.Write(
                fence.Authority,
                () =>
                {
                    var route = device.Route;
                    return route is null
                        ? WriteTurnout()
                        : route.Source.WriteWhileRouteClear(
                            route,
                            input,
                            WriteTurnout);
                });
            return new LocoNetPulseDispatch(result, null);
        }
        finally
        {
            sourceUse?.Dispose();
            routeUse?.Dispose();
            grantUse?.Dispose();
        }

        // Refuses on cancellation, close, a failed manual authorization or a device-reset fence.
        // It then takes tenure for either the direct turnout or the route admission before writing
        // through the feedback store.
        HardwareWriteResult WriteTurnout()
        {
            if (cancellation.IsCancellationRequested)
            {
                return HardwareWriteResult.Refuse(
                    "hardware_command_cancelled");
            }
            if (closed)
            {
                return HardwareWriteResult.Refuse(
                    "micro_node_offline");
            }
            if (fence.Authority.NativeManualLease is not null)
            {
                var refused =
                    HardwareCommandFence.ReadNativeManualAuthorization(
                        fence.Authority.NativeManualAuthorization);
                if (refused is not null)
                {
                    return HardwareWriteResult.Refuse(refused);
                }
            }
            // Fences carrying a device reset turnout cannot be dispatched symbolically and are
            // always refused.
            if (fence.Authority.DeviceResetTurnout is not null)
            {
                return HardwareWriteResult.Refuse(
                    "turnout_reset_symbolic_dispatch_unavailable");
            }
            // Direct turnouts acquire, in order, the hosted grant if any, the source tenure, then
            // a direct route point reservation. The first failure returns its reason, with the
            // route's own reason preferred over the default.
            var direct = device.Direct;
            if (direct is not null)
            {
                var grant = direct.HostedGrant;
                if (grant is not null)
                {
                    grantUse = grant.TryEnter(direct);
                    if (grantUse is null)
                    {
                        return HardwareWriteResult.Refuse(
                            "hosted_turnout_grant_stale");
                    }
                }
                sourceUse = direct.Source.TryEnter(direct.Tenure);
                if (sourceUse is null)
                {
                    return HardwareWriteResult.Refuse(
                        "turnout_source_tenure_stale");
                }
                routeUse = direct.Routes.TryReserveDirectPoint(
                    direct,
                    out var routeReason);
                if (routeUse is null)
                {
                    return HardwareWriteResult.Refuse(
                        routeReason ?? "turnout_direct_route_changed");
                }
            }
            else
            {
                // Without a direct turnout, a route admission must still have a valid attempt and
                // must enter its source tenure. With neither, no tenure is taken.
                var admission = device.Route?.OperatingAdmission;
                if (admission is not null)
                {
                    if (!admission.Attempt.IsValid)
                    {
                        return HardwareWriteResult.Refuse(
                            "route_operating_attempt_stale");
                    }
                    sourceUse = admission.Source.TryEnter(admission.SourceTenure);
                    if (sourceUse is null)
                    {
                        return HardwareWriteResult.Refuse(
                            "turnout_source_tenure_stale");
                    }
                }
            }
            // The feedback store receives the target address and position with
            // TurnoutWriteAcceptance.NoAnswer, and runs the inner callback only while the input is
            // current.
            return feedback.WriteTurnoutWhileCurrent(
                input,
                device.Address,
                position,
                TurnoutWriteAcceptance.NoAnswer,
                () =>
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return HardwareWriteResult.Refuse(
                            "hardware_command_cancelled");
                    }
                    if (closed)
                    {
                        return HardwareWriteResult.Refuse(
                            "micro_node_offline");
                    }
                    var route = device.Route;
                    return route is null
                        ? WriteFinal()
                        : route.Source.WriteDispatcherTurnoutWhileCurrent(
                            route,
                            WriteFinal);
                });
        }

        // The route admission gets a last chance to refuse at the current UTC time, then the
        // direct turnout's policy must still hold while the send runs.
        HardwareWriteResult WriteFinal()
        {
            var admission = device.Route?.OperatingAdmission;
            if (admission is not null)
            {
                var refused = admission.RefuseFinalOn(DateTimeOffset.UtcNow);
                if (refused is not null)
                {
                    return HardwareWriteResult.Refuse(refused);
                }
            }
            var direct = device.Direct;
            return direct is null
                ? SendTurnout()
                : direct.WriteWhilePolicyCurrent(SendTurnout);
        }

        // Final checks right before the host call. The symbolic address was verified non-null in
        // SetTurnoutAsync.
        HardwareWriteResult SendTurnout()
        {
            if (cancellation.IsCancellationRequested)
            {
                return HardwareWriteResult.Refuse(
                    "hardware_command_cancelled");
            }
            if (closed)
            {
                return HardwareWriteResult.Refuse(
                    "micro_node_offline");
            }
            return Send(
                device.Address.SymbolicAddress!,
                MicroNodeAddressKind.Turnout,
                position == TurnoutPosition.Reverse ? (byte)1 : (byte)0);
        }
    }

    /// <summary>
    /// Forwards the session, protocol, node id, address, kind and value to the host. A refusal
    /// carries the host's reason and leaves written unchanged, while success increments written.
    /// </summary>
    private HardwareWriteResult Send(
        string address,
        MicroNodeAddressKind kind,
        byte value)
    {
        if (!host.SendAddressCommand(
                sessionId,
                declaration.Protocol,
                declaration.NodeId,
                address,
                kind,
                value,
                out var reason))
        {
            return HardwareWriteResult.Refuse(reason);
        }
        Interlocked.Increment(ref written);
        return new HardwareWriteResult(true, null, false);
    }

    /// <summary>
    /// Returns one shared no-op guard, since this runtime has no native startup phase to fence.
    /// </summary>
    public IDisposable EnterNativeStartupGuard() => NoGuard.Instance;
    /// <summary>
    /// Track power, locomotive, device-reset and signal operations never produce a fence, and their
    /// actions refuse with MicroNodeOutputOnly. Callers therefore cannot obtain authority for them
    /// through this runtime.
    /// </summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(
        HardwareOperatorIdentity operatorIdentity) => null;
    public HardwareWriteResult TrackPowerOn(
        LocoNetTrackPowerFence fence,
        CancellationToken cancellation = default) =>
        HardwareWriteResult.Refuse(MicroNodeOutputOnly);
    public HardwareWriteResult TrackPowerOff(
        LocoNetLocomotiveSafetyFence fence,
        CancellationToken cancellation = default) =>
        HardwareWriteResult.Refuse(MicroNodeOutputOnly);
    public LocoNetLocomotiveFence? CaptureLocomotiveFence(
        HardwareCommandFence? admitted = null) => null;
    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(
        bool explicitHumanStop = false) => null;
    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        int address,
        int speed,
        bool forward,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default) =>
        Task.FromResult(LocoNetLocomotiveDispatch.Refuse(
            MicroNodeOutputOnly));
    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        int address,
        int function,
        bool on,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default) =>
        Task.FromResult(LocoNetLocomotiveDispatch.Refuse(
            MicroNodeOutputOnly));
    public bool HasAcquiredMotion(int address) => false;
    public bool MayHoldCommandedMotion(int address) => false;
    public HardwareWriteResult EmergencyStop(
        int address,
        LocoNetLocomotiveSafetyFence fence) =>
        HardwareWriteResult.Refuse(MicroNodeOutputOnly);
    public HardwareWriteResult EmergencyStopAll(
        LocoNetLocomotiveSafetyFence fence) =>
        HardwareWriteResult.Refuse(MicroNodeOutputOnly);
    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(
        NativeHardwareOperatingLease lease,
        int address,
        TurnoutPosition position) => null;
    public Guid? CurrentSignalOutputEpoch() => null;
    public LocoNetSignalOutputFence? CaptureSignalOutputFence(
        NativeHardwareOperatingLease lease,
        NativeSignalOutputCommand command,
        HardwareCommandFence positive) => null;
    public Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default) =>
        Task.FromResult(HardwareWriteResult.Refuse(MicroNodeOutputOnly));
    /// <summary>
    /// Throttle input always fails with "loconet_input_unavailable" and default cursor values.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor) =>
        LocoNetInputBatch.Fail(
            "loconet_input_unavailable",
            default,
            default,
            default,
            0);
    public HardwareWriteResult RequestStatus(
        CancellationToken cancellation = default) =>
        HardwareWriteResult.Refuse(MicroNodeOutputOnly);

    /// <summary>
    /// Stateless disposable returned by EnterNativeStartupGuard; disposing it does nothing.
    /// </summary>
    private sealed class NoGuard : IDisposable
    {
        internal static readonly NoGuard Instance = new();
        public void Dispose()
        {
        }
    }
}
