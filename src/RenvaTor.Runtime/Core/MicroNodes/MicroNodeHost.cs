/*
 * Runs micro-node hosting for one attached layout. Each reconcile compares the wanted session,
 * lease generation, derived token and world with the live Authority, and stops or starts the whole
 * bundle: MQTT broker, JSON WebSocket listener, optional enrollment intake, serial listeners and
 * DNS-SD advertisements. Frames from all three transports meet in HandleInboundFrame, which admits
 * them through the registry, translates them, keeps a readable last state per binding, and reports
 * to layout feedback through a per-node input opened on first contact. A three-step HTTP bootstrap
 * (request, commit, finalize) enrolls MQTT node certificates. The gate lock guards shared state,
 * the lifecycle semaphore keeps starts and stops from overlapping, and closing and disposal run
 * outside the lock.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts.MicroNodes;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Single owner of micro-node acceptance. The broker and translator remain transport-deterministic; this host
/// is the only place where sockets, permanent trust, the volatile 7181-derived token, and mesh lifetime meet.
/// </summary>
internal sealed partial class MicroNodeHost : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on how far past the current clock a bootstrap request's expires_at may lie.
    /// Bootstrap refuses any window that ends later than now plus this span.
    /// </summary>
    private static readonly TimeSpan MaximumEnrollmentWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Guards the dictionaries, world, active, state, reason, disposed, requested and
    /// outboundSequence. C# forbids await inside a lock, so it is only ever held briefly; closing
    /// and disposal are collected under it and done afterwards.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Lets one ReconcileAsync run at a time and also covers the final stop in DisposeAsync, so two
    /// authorities are never started or stopped at once. nextSweep and nextStartAttempt are only
    /// read and written while it is held.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly MicroNodeHostOptions options;
    private readonly MicroNodeRegistry registry;
    private readonly MicroNodeFrameTranslator translator = new();
    /// <summary>
    /// Cancelled by DisposeAsync. It ends the PeriodicTimer loop in RunAsync and any serial open
    /// still waiting.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// One open feedback input per declared node id, matched without regard to case. An entry is
    /// added by Register and removed by stop, sweep, last will, WebSocket close or serial end. The
    /// remover closes the input outside the lock.
    /// </summary>
    private readonly Dictionary<string, NodeInput> inputs = new(MicroNodeText.IgnoreCaseComparer);
    /// <summary>
    /// Last translated state word per binding key, written by HandleInboundFrame and read by
    /// Snapshot for its address rows.
    /// </summary>
    private readonly Dictionary<string, string> lastStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Last sequence number given to a plain-text MQTT payload for each node. It is cleared
    /// whenever the authority stops.
    /// </summary>
    private readonly Dictionary<string, uint> mqttTextSequences = new(MicroNodeText.IgnoreCaseComparer);
    /// <summary>
    /// Reason for the last serial open failure or serial end for each node. Snapshot shows it as
    /// the row reason, and RetrySerialAsync retries every key in it.
    /// </summary>
    private readonly Dictionary<string, string> serialFaults = new(MicroNodeText.IgnoreCaseComparer);
    /// <summary>
    /// Transports handed out by OpenBrokerFeedbackTransport. Each receives a copy of every
    /// well-formed sensors-topic message, and each is told BrokerStopped when the authority ends.
    /// </summary>
    private readonly List<MicroNodeBrokerFeedbackTransport> brokerFeedback = [];

    private Task? loop;
    private MicroNodeWorld? world;
    private Authority? active;
    private bool disposed;
    /// <summary>
    /// Starts true, so hosting begins as soon as Decide finds a layout, a session and a pairing
    /// pin. StopAllListenersAsync clears it and StartAllListeners sets it again.
    /// </summary>
    private bool requested = true;
    /// <summary>
    /// These initial values match what Decide reports while no layout is attached, so Snapshot
    /// reads the same before the first reconcile.
    /// </summary>
    private string state = "inactive";
    private string? reason = "micro_node_layout_not_attached";
    /// <summary>
    /// One counter for outbound command frames across all nodes and transports. It is bumped only
    /// by CommandFrame, under the gate.
    /// </summary>
    private uint outboundSequence;
    private DateTimeOffset nextSweep;
    /// <summary>
    /// After a failed start, set to one second ahead. ReconcileAsync makes no new start attempt
    /// before then.
    /// </summary>
    private DateTimeOffset nextStartAttempt;
    /// <summary>
    /// Bootstrap transactions, keyed by the exact transaction_id text. Bootstrap adds entries, and
    /// commit and finalize look them up. Entries leave when they expire during a later Bootstrap,
    /// or when the authority stops.
    /// </summary>
    private readonly Dictionary<string, PendingEnrollment> pendingEnrollments =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps "nodeId|nonce" to the end of its enrollment window. A nonce cannot be reused for the
    /// same node while its window is open.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> enrollmentNonces =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Attempts per "source|fingerprint" key within the current one-minute window of
    /// ConsumeEnrollmentAttempt.
    /// </summary>
    private readonly Dictionary<string, int> enrollmentAttempts = new(StringComparer.Ordinal);
    private DateTimeOffset enrollmentWindowStarted;
    private int enrollmentAttemptsInWindow;
    /// <summary>
    /// Serves as the cap on held transactions and also as the longest node_id length Bootstrap
    /// accepts.
    /// </summary>
    private const int MaximumPendingEnrollments = 128;

    /// <summary>
    /// Checks the options before anything is stored: the local node id must be a valid identity
    /// segment, and the server identity needs a 64-character fingerprint and a certificate PEM. The
    /// registry shares the same clock, so offline sweeps and bootstrap windows use one time source.
    /// </summary>
    internal MicroNodeHost(MicroNodeHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!MicroNodeIdentity.IsValidSegment(options.LocalNodeId))
        {
            throw new ArgumentException("micro_node_local_identity_invalid");
        }
        if (options.Identity is not { Fingerprint.Length: 64 } ||
            string.IsNullOrWhiteSpace(options.Identity.CertificatePem))
        {
            throw new ArgumentException("micro_node_server_identity_invalid");
        }
        this.options = options;
        registry = new MicroNodeRegistry(options.Clock);
    }

    internal string LocalNodeId => options.LocalNodeId;
    internal System.Security.Cryptography.X509Certificates.X509Certificate2 ServerCertificate =>
        options.Identity.Certificate;

    /// <summary>
    /// Every time comparison in the host reads this injected clock rather than the system clock.
    /// </summary>
    private DateTimeOffset Now => options.Clock.GetUtcNow();

    /// <summary>
    /// Idempotent. Only the first call launches the tick loop, and a disposed host throws.
    /// </summary>
    internal void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            loop ??= Task.Run(RunAsync);
        }
    }

    /// <summary>
    /// Only sets the flag. Listeners come up on the next tick of the loop, unlike
    /// StopAllListenersAsync, which reconciles at once.
    /// </summary>
    internal void StartAllListeners()
    {
        lock (gate)
        {
            requested = true;
        }
    }

    /// <summary>
    /// Reconciles straight away. With requested false, Decide returns no run, so the active
    /// authority is already stopped by the time the returned task completes.
    /// </summary>
    internal async Task StopAllListenersAsync()
    {
        lock (gate)
        {
            requested = false;
        }
        await ReconcileAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Only swaps the reference. On the next reconcile, a world that differs by reference from the
    /// active one forces a full stop and restart.
    /// </summary>
    internal void Attach(MicroNodeWorld next)
    {
        ArgumentNullException.ThrowIfNull(next);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            world = next;
        }
    }

    /// <summary>
    /// Does nothing unless departing is still the attached world. Reconcile then stops the
    /// authority, which closes its inputs. Any inputs still left after that are closed against the
    /// departing world, because they were opened on its feedback.
    /// </summary>
    internal async Task DetachAsync(MicroNodeWorld departing)
    {
        ArgumentNullException.ThrowIfNull(departing);
        lock (gate)
        {
            if (!ReferenceEquals(world, departing)) return;
            world = null;
        }
        await ReconcileAsync().ConfigureAwait(false);
        List<NodeInput> remaining;
        lock (gate)
        {
            remaining = TakeAllInputsLocked();
        }
        foreach (NodeInput input in remaining)
        {
            CloseInput(departing, input);
        }
    }

    /// <summary>
    /// Reconciles once at once and then on every tick. Any exception other than cancellation is
    /// traced and the loop carries on, so one bad pass does not end hosting. The loop ends quietly
    /// only when lifetime is cancelled.
    /// </summary>
    private async Task RunAsync()
    {
        try
        {
            using PeriodicTimer timer = new(options.TickInterval);
            do
            {
                try
                {
                    await ReconcileAsync().ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    RuntimeTrace.Write($"micro-node reconcile failed: {exception.GetType().Name}");
                }
            }
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Brings the live state in line with Decide. If no run is wanted, it stops any authority and
    /// publishes the state and reason. If the session, lease generation, token or world reference
    /// differ from the active authority, it stops the old one and starts a new one. For example, a
    /// lease generation going from 4 to 5 under the same session rebuilds the broker and listeners.
    /// Finally it ticks the broker and, at most once a second, sweeps offline nodes and retries
    /// serial ports.
    /// </summary>
    internal async Task ReconcileAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            Decision decision = Decide();
            Authority? current;
            lock (gate) current = active;
            if (decision.Run is not { } run)
            {
                if (current is not null)
                {
                    await StopForAuthorityBoundaryAsync().ConfigureAwait(false);
                }
                lock (gate)
                {
                    state = decision.State;
                    reason = decision.Reason;
                }
                return;
            }

            if (current is null || current.SessionId != run.SessionId ||
                current.LeaseGeneration != run.LeaseGeneration || current.Token != run.Token ||
                !ReferenceEquals(current.World, run.World))
            {
                if (current is not null)
                {
                    await StopForAuthorityBoundaryAsync().ConfigureAwait(false);
                }
                // The old authority has already stopped at this point. A recent failed start only
                // delays the new attempt; the next tick tries again once nextStartAttempt has
                // passed.
                if (Now < nextStartAttempt) return;
                if (!await StartForAuthorityAsync(run).ConfigureAwait(false))
                {
                    nextStartAttempt = Now + TimeSpan.FromSeconds(1);
                    return;
                }
            }

            // Active is read again because StartForAuthorityAsync may just have set it, or a
            // failed start may have left it null.
            lock (gate) current = active;
            if (current is null) return;
            current.Broker.Tick();
            if (Now >= nextSweep)
            {
                nextSweep = Now + TimeSpan.FromSeconds(1);
                SweepOffline(current);
                await RetrySerialAsync(current).ConfigureAwait(false);
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Reads world and requested under the lock, then applies the checks in a fixed order, and the
    /// first one that fails sets the state and reason. For example, an attached layout whose
    /// declarations are all disabled reports inactive with micro_node_none_declared even while
    /// listeners are stopped, because that check comes before the requested flag. Only when every
    /// check passes does it return a Desired with the session, generation, derived token and pin.
    /// </summary>
    private Decision Decide()
    {
        MicroNodeWorld? layout;
        bool startRequested;
        lock (gate)
        {
            layout = world;
            startRequested = requested && !disposed;
        }
        if (layout is null)
        {
            return new Decision(null, "inactive", "micro_node_layout_not_attached");
        }
        if (layout.DeclarationRefusal is { } refusal)
        {
            return new Decision(null, "inactive", refusal);
        }
        if (!layout.Declarations.Any(row => row.Enabled))
        {
            return new Decision(null, "inactive", "micro_node_none_declared");
        }
        if (!startRequested)
        {
            return new Decision(null, "waiting", "micro_node_listeners_stopped");
        }

        // With no placement callback, the broker is treated as placed on this node's own mesh id.
        MicroNodeBrokerPlacement placement = options.Placement?.Invoke() ??
            MicroNodeBrokerPlacement.Local(options.LocalMeshNodeId);
        if (placement.Kind == MicroNodeBrokerPlacementKind.Elsewhere)
        {
            return new Decision(null, "placed_elsewhere",
                placement.Reason ?? "micro_node_broker_placed_elsewhere");
        }
        if (placement.Kind != MicroNodeBrokerPlacementKind.Local)
        {
            return new Decision(null, "waiting", placement.Reason ?? "micro_node_broker_not_placed");
        }
        if (options.FailoverHardStopLatched())
        {
            return new Decision(null, "waiting", "micro_node_failover_hard_stop");
        }
        if (layout.CurrentSession() is not var (sessionId, generation))
        {
            return new Decision(null, "waiting", "micro_node_session_inactive");
        }
        // The token is derived from the pin, the session id and the local node id. A changed pin
        // therefore changes the token and makes ReconcileAsync rebuild the authority. A missing
        // pin or an empty derived token both leave hosting waiting.
        string? pin = options.PairingPin();
        string token = pin is null ? string.Empty :
            MicroNodeCredential.DeriveSessionToken(pin, sessionId, options.LocalNodeId);
        if (pin is null || token.Length == 0)
        {
            return new Decision(null, "waiting", "micro_node_pairing_pin_unavailable");
        }
        return new Decision(new Desired(layout, sessionId, generation, token, pin), "hosting", null);
    }

    /// <summary>
    /// The caller must hold the gate. It hands back every input and empties the map, so each input
    /// is closed exactly once, outside the lock, by whoever took it.
    /// </summary>
    private List<NodeInput> TakeAllInputsLocked()
    {
        List<NodeInput> copy = [.. inputs.Values];
        inputs.Clear();
        return copy;
    }

    /// <summary>
    /// Builds one row per declaration of the active world, or of the attached world when nothing is
    /// active, all under the gate so counters and inputs agree. Row reason precedence is: disabled,
    /// then online (no reason), then a serial fault, then a missing MQTT enrollment, then the host
    /// reason when nothing is active, else offline. For example, an enabled MQTT node without an
    /// input and without an active enrollment gets micro_node_certificate_not_enrolled.
    /// </summary>
    internal MicroNodeHostSnapshot Snapshot()
    {
        lock (gate)
        {
            MicroNodeWorld? layout = active?.World ?? world;
            DateTimeOffset now = Now;
            IReadOnlyList<MicroNodeStatus> statuses = registry.GetAllStatuses();
            ImmutableArray<MicroNodeRow>.Builder rows = ImmutableArray.CreateBuilder<MicroNodeRow>();
            foreach (MicroNodeDeclaration declaration in layout?.Declarations ?? [])
            {
                // Registry statuses count only for the active session. Rows left from an earlier
                // session, and any status while nothing is active, give a null current.
                MicroNodeStatus? current = active is null ? null : statuses.FirstOrDefault(row =>
                    MicroNodeText.EqualsIgnoreCase(row.Identity.NodeId, declaration.NodeId) &&
                    row.Identity.Protocol == declaration.Protocol &&
                    row.Identity.SessionId == active.SessionId);
                // Online needs both a registry status that says online and an open input. A node
                // seen by the registry but without an input still counts as offline.
                bool online = current?.Online == true && inputs.ContainsKey(declaration.NodeId);
                // Enrollment only applies to MQTT nodes. It is null for other protocols, so the
                // not-enrolled reason never appears for them.
                bool? enrolled = declaration.Protocol == MicroNodeProtocol.Mqtt && layout is not null
                    ? options.Trust.HasActiveEnrollment(declaration.NodeId,
                        layout.OrganizationId, layout.LayoutId, now)
                    : null;
                string? row = !declaration.Enabled
                    ? "micro_node_disabled"
                    : online ? null
                    : serialFaults.TryGetValue(declaration.NodeId, out string? failed) ? failed
                    : enrolled == false ? "micro_node_certificate_not_enrolled"
                    : active is null ? reason : "micro_node_offline";
                ImmutableArray<MicroNodeAddressRow> addresses =
                    (layout?.Bindings ?? []).Where(binding => MicroNodeText.EqualsIgnoreCase(
                            binding.NodeId, declaration.NodeId))
                    .OrderBy(binding => binding.Address, StringComparer.Ordinal)
                    .Select(binding => new MicroNodeAddressRow(
                        binding.Address, MicroNodeIdentity.AddressKindToString(binding.Kind),
                        binding.ElementId, lastStates.GetValueOrDefault(binding.Key)))
                    .ToImmutableArray();
                // Firmware row 1 is defined as uptimeMs=0 through the first heartbeat. Keep that host-
                // observed heartbeat state distinct from a measured zero-millivolt battery or 0 dBm link.
                bool telemetryObserved = current is { UptimeMs: > 0 } or { BatteryMv: > 0 } or
                    { RssiDbm: not 0 };
                rows.Add(new MicroNodeRow(declaration.Id, declaration.ConnectionId,
                    declaration.NodeId, declaration.DisplayName,
                    MicroNodeIdentity.ProtocolToString(declaration.Protocol),
                    declaration.Endpoint, declaration.Enabled, online, current?.LastSeenUtc,
                    (long)(current?.FramesReceived ?? 0), (long)(current?.FramesDropped ?? 0),
                    (long)(current?.FramesDeduped ?? 0), (long)(current?.FramesRejected ?? 0),
                    telemetryObserved ? (long)current!.UptimeMs : null,
                    telemetryObserved ? (int)current!.BatteryMv : null,
                    telemetryObserved ? (int)current!.RssiDbm : null,
                    declaration.FirmwareVersionDeclared,
                    enrolled, row, addresses));
            }
            // Ports are zero when no authority is active, or when the enrollment intake did not
            // start.
            return new MicroNodeHostSnapshot(
                state, reason, active?.SessionId, layout?.LayoutId, options.LocalMeshNodeId,
                active?.Broker.Port ?? 0, active?.WebSocket.Port ?? 0,
                active?.Enrollment?.Port ?? 0,
                options.Identity.Fingerprint, options.PairingPin(),
                active?.Broker.ConnectedClientCount ?? 0, rows.ToImmutable());
        }
    }

    /// <summary>
    /// Turns a translated state byte into the word stored in lastStates. For example,
    /// TurnoutPosition 3 gives "moving", PowerDistrictState 2 gives "fault", and SignalAspect 9
    /// gives "unknown". Kinds with no mapping fall back to the decimal value.
    /// </summary>
    private static string Words(MicroNodeTranslatedKind kind, byte value) => kind switch
    {
        MicroNodeTranslatedKind.BlockOccupancy => value == 0 ? "clear" : value == 1 ? "occupied" : "unknown",
        MicroNodeTranslatedKind.TurnoutPosition =>
            value == 0 ? "normal" : value == 1 ? "reverse" : value == 2 ? "unknown" : "moving",
        MicroNodeTranslatedKind.PowerDistrictState => value == 0 ? "off" : value == 1 ? "on" : "fault",
        MicroNodeTranslatedKind.SignalAspect => value switch
        {
            1 => "stop",
            2 => "approach",
            3 => "clear",
            4 => "restricting",
            5 => "advance_approach",
            6 => "approach_medium",
            7 => "approach_limited",
            8 => "limited_clear",
            _ => "unknown",
        },
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Sets disposed first so Start, Attach and OpenBrokerFeedbackTransport throw from then on, and
    /// a second call returns at once. It cancels and awaits the loop, then takes the lifecycle
    /// semaphore so it cannot overlap a reconcile, and stops the authority. Feedback transports
    /// still registered afterwards are told the broker stopped before lifetime is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? task;
        MicroNodeBrokerFeedbackTransport[] openFeedback;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            requested = false;
            world = null;
            task = loop;
        }
        lifetime.Cancel();
        if (task is not null)
        {
            try { await task.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try { await StopForAuthorityBoundaryAsync().ConfigureAwait(false); }
        finally { lifecycle.Release(); }
        lock (gate)
        {
            openFeedback = [.. brokerFeedback];
            brokerFeedback.Clear();
        }
        foreach (MicroNodeBrokerFeedbackTransport transport in openFeedback) transport.BrokerStopped();
        lifetime.Dispose();
    }

    /// <summary>
    /// The reason is spliced into the JSON text without escaping. Every caller in this class passes
    /// a fixed snake_case literal.
    /// </summary>
    private static MicroNodeHttpResult Error(string reason, int status) =>
        new(status, "{\"error\":\"" + reason + "\"}");

    /// <summary>
    /// First bootstrap step. It needs a 64-character TLS client fingerprint, a JSON object and a
    /// valid MQTT scope for the active session. Under the gate, the checks run in this order: shape
    /// and window, certificate match, rate limit, idempotent replay, request proof, nonce and
    /// capacity. The result is a stored PendingEnrollment whose later proofs are all computed up
    /// front.
    /// </summary>
    internal MicroNodeHttpResult Bootstrap(string? presentedFingerprint, string source,
        ReadOnlySpan<byte> body)
    {
        if (presentedFingerprint is not { Length: 64 })
        {
            return Error("client_certificate_required", 401);
        }
        if (Parse(body) is not JsonObject request)
        {
            return Error("invalid_json", 400);
        }
        string nodeId = Text(request, "node_id");
        if (!Scope(request, nodeId, out Guid sessionId))
        {
            return Error("invalid_trust_scope", 401);
        }
        string certificate = Text(request, "certificate_pem"), nonce = Text(request, "nonce");
        string presentedProof = Text(request, "proof");
        string transaction = Text(request, "transaction_id");
        // A missing or non-numeric expires_at reads as 0. That maps to the Unix epoch and fails
        // the window check below.
        long expires = Number(request, "expires_at");
        lock (gate)
        {
            DateTimeOffset now = Now;
            // Clamping keeps FromUnixTimeSeconds from throwing on values outside the
            // DateTimeOffset range, so extreme numbers simply fail the window check.
            DateTimeOffset windowEnds = DateTimeOffset.FromUnixTimeSeconds(
                Math.Clamp(expires, DateTimeOffset.MinValue.ToUnixTimeSeconds(),
                    DateTimeOffset.MaxValue.ToUnixTimeSeconds()));
            // The window must end after now and no more than two minutes ahead. For example, with
            // now at 1000 s, expires_at 1100 passes and 1121 fails. The transaction must parse as
            // a non-empty "N" Guid and round-trip exactly, so an uppercase form is refused because
            // ToString("N") writes lowercase.
            if (active is null ||
                nodeId.Length is 0 or > MaximumPendingEnrollments ||
                windowEnds <= now || windowEnds > now + MaximumEnrollmentWindow ||
                !Guid.TryParseExact(transaction, "N", out Guid transactionId) ||
                transactionId == Guid.Empty || transaction != transactionId.ToString("N"))
            {
                return Error("invalid_bootstrap_request", 401);
            }
            // The certificate in the body must hash to the same fingerprint the TLS layer
            // presented. The comparison runs over lowercase ASCII in fixed time.
            string? certificateFingerprint = MicroNodeTrustStore.FingerprintOfPem(certificate);
            if (certificateFingerprint is null ||
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(certificateFingerprint),
                    Encoding.ASCII.GetBytes(presentedFingerprint.ToLowerInvariant())))
            {
                return Error("invalid_bootstrap_request", 401);
            }
            // Counted before the proof is checked, so requests with wrong proofs use up the
            // source's budget as well.
            if (!ConsumeEnrollmentAttempt(source + "|" + presentedFingerprint.ToLowerInvariant(), now))
            {
                return Error("bootstrap_rate_limited", 401);
            }
            // A byte-identical repeat of a held transaction, still inside its window, gets the
            // stored answer again. It has already paid a rate-limit slot above, but it does not
            // reuse its nonce, so a client can retry after losing the response.
            if (pendingEnrollments.TryGetValue(transaction, out PendingEnrollment? existing) &&
                existing.NodeId == nodeId && existing.Nonce == nonce &&
                string.Equals(existing.Fingerprint, presentedFingerprint, StringComparison.OrdinalIgnoreCase) &&
                existing.ExpiresUnixSeconds == expires && expires > now.ToUnixTimeSeconds() &&
                string.Equals(existing.RequestProof, presentedProof, StringComparison.OrdinalIgnoreCase) &&
                existing.SessionId == sessionId)
            {
                return BootstrapAnswer(existing, transaction);
            }
            string pin = active.PairingPin;
            // Every proof binds the pin, both fingerprints, the node, the purpose, the session,
            // the nonce and the expiry. Only the direction label differs, and commit, ack, receipt
            // and final labels also carry the transaction id, so each step's proof is distinct.
            string Proof(string direction) => MicroNodeCredential.BuildScopedBootstrapProof(pin,
                presentedFingerprint, options.Identity.Fingerprint, nodeId, "mqtt_micro_node",
                sessionId.ToString("D"), nonce, expires, direction);
            string expected = Proof("request");
            if (expected.Length != 64 || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(presentedProof.ToLowerInvariant())))
            {
                return Error("bootstrap_proof_invalid", 401);
            }
            // The nonce is recorded only after the proof has verified, so requests that fail the
            // proof never take up space in the nonce table.
            if (!AcceptEnrollmentNonce(nodeId, nonce, windowEnds, now))
            {
                return Error("bootstrap_replay", 401);
            }
            // Expired transactions are dropped before the capacity check, so stale entries do not
            // block new enrollments.
            foreach (string expired in pendingEnrollments
                .Where(pair => pair.Value.ExpiresUnixSeconds <= now.ToUnixTimeSeconds())
                .Select(pair => pair.Key).ToArray())
            {
                pendingEnrollments.Remove(expired);
            }
            if (pendingEnrollments.Count >= MaximumPendingEnrollments)
            {
                return Error("bootstrap_capacity", 401);
            }
            PendingEnrollment pending = new()
            {
                NodeId = nodeId,
                CertificatePem = certificate,
                Fingerprint = presentedFingerprint.ToLowerInvariant(),
                Nonce = nonce,
                ExpiresUnixSeconds = expires,
                SessionId = sessionId,
                RequestProof = presentedProof,
                ResponseProof = Proof("response"),
                CommitProof = Proof("commit-" + transaction),
                AckProof = Proof("ack-" + transaction),
                ReceiptProof = Proof("receipt-" + transaction),
                FinalProof = Proof("final-" + transaction),
            };
            // Each derived proof must have the same 64-character length as the request proof.
            // Otherwise no transaction is stored.
            if (pending.ResponseProof.Length != 64 || pending.CommitProof.Length != 64 ||
                pending.AckProof.Length != 64 || pending.ReceiptProof.Length != 64 ||
                pending.FinalProof.Length != 64)
            {
                return Error("bootstrap_proof_derivation_failed", 401);
            }
            pendingEnrollments[transaction] = pending;
            return BootstrapAnswer(pending, transaction);
        }
    }

    /// <summary>
    /// Sends the host's identity and the response proof. A replayed request gets the same body,
    /// because everything comes from the stored pending entry.
    /// </summary>
    private MicroNodeHttpResult BootstrapAnswer(PendingEnrollment pending, string transaction)
    {
        JsonObject response = new()
        {
            ["version"] = 2,
            ["node_id"] = options.LocalNodeId,
            ["certificate_pem"] = options.Identity.CertificatePem,
            ["fingerprint"] = options.Identity.Fingerprint,
            ["purpose"] = "mqtt_micro_node",
            ["session_id"] = pending.SessionId.ToString("D"),
            ["nonce"] = pending.Nonce,
            ["expires_at"] = pending.ExpiresUnixSeconds,
            ["proof"] = pending.ResponseProof,
            ["transaction_id"] = transaction,
        };
        return new MicroNodeHttpResult(200, response.ToJsonString());
    }

    /// <summary>
    /// Second step. The transaction must exist, match the node, fingerprint and session, and still
    /// be inside its window, and the proof must equal the precomputed commit proof. A null
    /// presented fingerprint fails the case-insensitive match. On success it marks the transaction
    /// committed and returns the ack proof. Repeating the call returns the same ack.
    /// </summary>
    internal MicroNodeHttpResult BootstrapCommit(string? presentedFingerprint,
        ReadOnlySpan<byte> body)
    {
        if (Parse(body) is not JsonObject request)
        {
            return Error("invalid_json", 400);
        }
        string nodeId = Text(request, "node_id");
        if (!Scope(request, nodeId, out Guid sessionId))
        {
            return Error("invalid_trust_scope", 401);
        }
        string transaction = Text(request, "transaction_id"), proof = Text(request, "proof");
        lock (gate)
        {
            if (!pendingEnrollments.TryGetValue(transaction, out PendingEnrollment? pending) ||
                pending.NodeId != nodeId ||
                !string.Equals(pending.Fingerprint, presentedFingerprint, StringComparison.OrdinalIgnoreCase) ||
                pending.SessionId != sessionId ||
                pending.ExpiresUnixSeconds <= Now.ToUnixTimeSeconds())
            {
                return Error("bootstrap_transaction_invalid", 401);
            }
            if (!ProofEquals(pending.CommitProof, proof))
            {
                return Error("bootstrap_commit_invalid", 401);
            }
            pending.Committed = true;
            return new MicroNodeHttpResult(200,
                "{\"ack\":\"" + pending.AckProof + "\"}");
        }
    }

    /// <summary>
    /// Third step. It needs a committed transaction, the receipt proof, and the same session still
    /// active. The transcript id is computed only on the first finalize, so repeats return the same
    /// id. The certificate is then written to the trust store after the lock is released, scoped to
    /// the active world's organization and layout.
    /// </summary>
    internal MicroNodeHttpResult BootstrapFinalize(string? presentedFingerprint,
        ReadOnlySpan<byte> body)
    {
        if (presentedFingerprint is not { Length: 64 } || Parse(body) is not JsonObject request)
        {
            return Error("invalid_finalize", 400);
        }
        string nodeId = Text(request, "node_id");
        if (!Scope(request, nodeId, out Guid sessionId))
        {
            return Error("invalid_trust_scope", 401);
        }
        string transaction = Text(request, "transaction_id"), proof = Text(request, "proof");
        PendingEnrollment pending;
        MicroNodeWorld layout;
        DateTimeOffset issuedAt;
        lock (gate)
        {
            if (!pendingEnrollments.TryGetValue(transaction, out PendingEnrollment? held) ||
                !held.Committed || held.NodeId != nodeId ||
                !string.Equals(held.Fingerprint, presentedFingerprint, StringComparison.OrdinalIgnoreCase) ||
                held.SessionId != sessionId || held.ExpiresUnixSeconds <= Now.ToUnixTimeSeconds())
            {
                return Error("bootstrap_transaction_invalid", 401);
            }
            if (!ProofEquals(held.ReceiptProof, proof))
            {
                return Error("bootstrap_receipt_invalid", 401);
            }
            if (active is not { } current || current.SessionId != held.SessionId)
            {
                return Error("micro_node_session_inactive", 401);
            }
            if (!held.Finalized)
            {
                // The fields are joined with '|' (char 124) and hashed with SHA-256 into lowercase
                // hex, which ties the transcript id to both parties, the nonce, the expiry and
                // both proofs.
                string[] transcript = ["rsp-mesh-enrollment-complete-v1",
                    transaction, nodeId, held.Fingerprint, options.LocalNodeId,
                    options.Identity.Fingerprint.ToLowerInvariant(), held.Nonce,
                    held.ExpiresUnixSeconds.ToString(CultureInfo.InvariantCulture),
                    proof.ToLowerInvariant(), held.FinalProof];
                held.TranscriptId = Convert.ToHexStringLower(SHA256.HashData(
                    Encoding.UTF8.GetBytes(string.Join((char)124, transcript))));
                held.Finalized = true;
            }
            pending = held;
            layout = current.World;
        }
        // The enrollment lifetime runs from this issue time, not from the bootstrap window's
        // expiry.
        issuedAt = Now;
        DateTimeOffset expiresAt = issuedAt + global::RenvaTor.Runtime.Contracts.MicroNodes
            .MicroNodeIntakeProtocol.EnrollmentLifetime;
        if (!options.Trust.Enroll(pending.NodeId, pending.CertificatePem, pending.Fingerprint,
                expiresAt, issuedAt, pending.TranscriptId,
                layout.OrganizationId, layout.LayoutId))
        {
            return Error("micro_node_trust_persistence_failed", 401);
        }
        RuntimeTrace.Write(
            $"micro-node {pending.NodeId} certificate enrolled for session {pending.SessionId:D}");
        return new MicroNodeHttpResult(200,
            "{\"final\":\"" + pending.FinalProof + "\",\"transcript_id\":\"" +
            pending.TranscriptId + "\"}");
    }

    /// <summary>
    /// Uses the active world, or else the attached one, for its organization and layout scope. It
    /// returns false with no world or an invalid node id, and otherwise returns the trust store's
    /// answer.
    /// </summary>
    internal bool RevokeMicroNode(string nodeId, string fingerprint)
    {
        MicroNodeWorld? current;
        lock (gate) current = active?.World ?? world;
        return current is not null &&
            MicroNodeIdentity.IsValidSegment(nodeId) &&
            options.Trust.Revoke(nodeId, fingerprint, current.OrganizationId, current.LayoutId);
    }

    /// <summary>
    /// Scope holds only when purpose is mqtt_micro_node, session_id is a non-empty Guid equal to
    /// the active session, and the node is declared as MQTT in the active world. sessionId is still
    /// set when the later checks fail.
    /// </summary>
    private bool Scope(JsonObject request, string nodeId, out Guid sessionId)
    {
        sessionId = Guid.Empty;
        if (Text(request, "purpose") != "mqtt_micro_node" ||
            !Guid.TryParse(Text(request, "session_id"), out sessionId) ||
            sessionId == Guid.Empty)
        {
            return false;
        }
        lock (gate)
        {
            return active is { } current && current.SessionId == sessionId &&
                current.World.Declaration(nodeId) is
                    { Protocol: MicroNodeProtocol.Mqtt };
        }
    }

    /// <summary>
    /// The caller holds the gate. Limits run over a fixed one-minute window that resets all
    /// counters: 20 attempts in total, 5 per source key, and at most 256 distinct keys. For
    /// example, a sixth attempt from one key inside the minute is refused. A new key is refused
    /// once 256 keys exist, while keys already known can keep going until they reach their own 5.
    /// </summary>
    private bool ConsumeEnrollmentAttempt(string sourceKey, DateTimeOffset now)
    {
        if (enrollmentWindowStarted == default ||
            now - enrollmentWindowStarted >= TimeSpan.FromMinutes(1))
        {
            enrollmentWindowStarted = now;
            enrollmentAttemptsInWindow = 0;
            enrollmentAttempts.Clear();
        }
        int sourceAttempts = enrollmentAttempts.GetValueOrDefault(sourceKey);
        if (enrollmentAttemptsInWindow >= 20 || sourceAttempts >= 5 ||
            (sourceAttempts == 0 && enrollmentAttempts.Count >= 256))
        {
            return false;
        }
        enrollmentAttemptsInWindow++;
        enrollmentAttempts[sourceKey] = sourceAttempts + 1;
        return true;
    }

    /// <summary>
    /// Nonces must be at least 16 characters and are held until their window ends. Expired ones are
    /// pruned first. A duplicate "node|nonce" is refused, as is any nonce once 4096 are held or the
    /// node already holds 512.
    /// </summary>
    private bool AcceptEnrollmentNonce(string nodeId, string nonce, DateTimeOffset expiresAt,
        DateTimeOffset now)
    {
        if (nonce.Length < 16 || expiresAt <= now)
        {
            return false;
        }
        foreach (string expired in enrollmentNonces.Where(pair => pair.Value <= now)
            .Select(pair => pair.Key).ToArray())
        {
            enrollmentNonces.Remove(expired);
        }
        string key = nodeId + "|" + nonce;
        if (enrollmentNonces.ContainsKey(key) || enrollmentNonces.Count >= 4096 ||
            enrollmentNonces.Keys.Count(value => value.StartsWith(
                nodeId + "|", StringComparison.Ordinal)) >= 512)
        {
            return false;
        }
        enrollmentNonces[key] = expiresAt;
        return true;
    }

    /// <summary>
    /// Both strings must be exactly 64 characters. Only the presented side is lowercased, so the
    /// expected proof must already be lowercase to match.
    /// </summary>
    private static bool ProofEquals(string expected, string presented) =>
        expected.Length == 64 && presented.Length == 64 &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(presented.ToLowerInvariant()));

    /// <summary>
    /// Bodies that are empty or larger than 32768 bytes, malformed JSON, and any JSON that is not
    /// an object all come back as null.
    /// </summary>
    private static JsonObject? Parse(ReadOnlySpan<byte> body)
    {
        if (body.Length is 0 or > 32768) return null;
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// A missing field, or one that is not a string, yields the empty string, which then fails the
    /// later equality and length checks.
    /// </summary>
    private static string Text(JsonObject request, string name) =>
        request[name] is JsonValue value && value.TryGetValue(out string? text) ? text : string.Empty;

    /// <summary>
    /// Accepts an integral value, or a finite double within long range truncated toward zero; for
    /// example, 1700.9 gives 1700. Anything else yields 0.
    /// </summary>
    private static long Number(JsonObject request, string name)
    {
        if (request[name] is not JsonValue value) return 0;
        if (value.TryGetValue(out long integer)) return integer;
        if (!value.TryGetValue(out double real) || !double.IsFinite(real) ||
            real < (double)long.MinValue || real > (double)long.MaxValue)
        {
            return 0;
        }
        return (long)real;
    }

    /// <summary>
    /// Only MQTT endpoints that name this computer are served, and only while an authority is
    /// active. Each transport is registered in brokerFeedback and removes itself through the
    /// callback. StopForAuthorityBoundaryAsync and DisposeAsync end those left.
    /// </summary>
    internal IHardwareTransport OpenBrokerFeedbackTransport(HardwareTransportEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Kind != "Mqtt")
            throw new InvalidDataException("hardware_transport_kind_invalid");
        if (!MicroNodeBrokerFeedbackTransport.NamesThisComputer(endpoint.Host))
            throw new HardwareTransportOpenException("micro_node_external_broker_unsupported", null);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (active is null)
                throw new HardwareTransportOpenException("micro_node_broker_not_running", null);
            MicroNodeBrokerFeedbackTransport? transport = null;
            transport = new MicroNodeBrokerFeedbackTransport(candidate =>
            {
                lock (gate) brokerFeedback.Remove(candidate);
            });
            brokerFeedback.Add(transport);
            return transport;
        }
    }

    /// <summary>
    /// Runs entirely under the gate. It checks the inputs, the active session, and that the binding
    /// exists with the same kind. It then maps the address kind to a command; kinds with no
    /// command, such as occupancy inputs, are refused as input-only. The two-byte payload [command,
    /// value] goes out over the node's declared transport. A false result always comes with a
    /// reason.
    /// </summary>
    internal bool SendAddressCommand(Guid sessionId, MicroNodeProtocol protocol, string nodeId,
        string address, MicroNodeAddressKind kind, byte value, out string reason)
    {
        reason = "";
        lock (gate)
        {
            if (active is not { } authority || protocol == MicroNodeProtocol.Unknown ||
                !MicroNodeIdentity.IsValidSegment(nodeId) ||
                !MicroNodeIdentity.IsValidSegment(address) || kind == MicroNodeAddressKind.Unknown)
            {
                reason = "micro_node_transport_unavailable";
                return false;
            }
            if (authority.SessionId != sessionId)
            {
                reason = "session_authority_stale";
                return false;
            }
            MicroNodeBinding? binding = authority.World.FindBinding(protocol, nodeId, address);
            if (binding is null || binding.Kind != kind)
            {
                reason = "micro_node_address_not_declared";
                return false;
            }
            MicroNodeCommandKind command = kind switch
            {
                MicroNodeAddressKind.Turnout => MicroNodeCommandKind.SetTurnout,
                MicroNodeAddressKind.Signal => MicroNodeCommandKind.SetSignalAspect,
                MicroNodeAddressKind.PowerDistrict => MicroNodeCommandKind.SetPowerDistrict,
                MicroNodeAddressKind.Custom => MicroNodeCommandKind.SetAccessory,
                _ => MicroNodeCommandKind.Unknown,
            };
            if (command == MicroNodeCommandKind.Unknown)
            {
                reason = "micro_node_address_is_input_only";
                return false;
            }
            // All three transports share one frame shape and the same outbound sequence counter.
            MicroNodeFrame frame = CommandFrame(authority, protocol, address, [(byte)command, value]);
            bool sent;
            switch (protocol)
            {
                case MicroNodeProtocol.Mqtt:
                    byte[]? encoded = MicroNodeFrameCodec.EncodeCanonical(frame);
                    // MQTT commands go through the canonical binary encoding. A null encoding
                    // counts as a failed write.
                    sent = encoded is not null && authority.Broker.Publish(
                        MicroNodeMqttNamespace.CommandTopic(authority.SessionId, nodeId, address),
                        encoded, false, 1, options.LocalNodeId);
                    break;
                case MicroNodeProtocol.JsonWebSocket:
                    sent = authority.WebSocket.SendCommandFrame(nodeId, frame);
                    break;
                case MicroNodeProtocol.BinarySerial:
                    sent = authority.Serial.TryGetValue(nodeId, out MicroNodeSerialListener? listener) &&
                        listener.SendCommandFrame(frame);
                    break;
                default:
                    sent = false;
                    break;
            }
            if (!sent) reason = "micro_node_command_write_failed";
            return sent;
        }
    }

    /// <summary>
    /// The caller holds the gate. The counter skips zero on wrap, so after 4294967295 the next
    /// frame carries 1. The timestamp is whole seconds times 1000, so its millisecond part is
    /// always zero. The payload is copied into an immutable array.
    /// </summary>
    private MicroNodeFrame CommandFrame(Authority authority, MicroNodeProtocol protocol,
        string address, byte[] payload)
    {
        uint sequence = ++outboundSequence;
        if (sequence == 0) outboundSequence++;
        return new MicroNodeFrame
        {
            Source = new MicroNodeIdentity(protocol, options.LocalNodeId, authority.SessionId),
            Address = address, Kind = MicroNodeFrameKind.Command, TimestampMs = (ulong)(Now.ToUnixTimeSeconds() * 1000),
            SequenceNumber = outboundSequence, Payload = payload.ToArray().ToImmutableArray(),
        };
    }

    /// <summary>
    /// Only acts while this authority is still active. It publishes one retained config record per
    /// MQTT binding, then sends a configuration snapshot to each enabled non-MQTT node that is
    /// currently connected or has an open serial listener. It stops at the first failure and
    /// returns false.
    /// </summary>
    private bool PublishAllRetainedConfig(Authority authority)
    {
        lock (gate)
        {
            if (!ReferenceEquals(active, authority)) return false;
            foreach (MicroNodeBinding row in authority.World.Bindings.Where(
                row => row.Protocol == MicroNodeProtocol.Mqtt))
            {
                string json = MicroNodeDiscoveryRecords.BuildRetainedConfigPayload(
                    authority.SessionId, row.Protocol, row.NodeId, row.Address,
                    row.Kind, row.ElementId.ToString("D"));
                if (json.Length == 0 || !authority.Broker.Publish(
                        MicroNodeMqttNamespace.ConfigTopic(authority.SessionId, row.NodeId, row.Address),
                        Encoding.UTF8.GetBytes(json), true, 1, options.LocalNodeId))
                {
                    return false;
                }
            }
            foreach (MicroNodeDeclaration node in authority.World.Declarations.Where(
                row => row.Enabled && row.Protocol != MicroNodeProtocol.Mqtt))
            {
                if (node.Protocol == MicroNodeProtocol.JsonWebSocket &&
                    !authority.WebSocket.IsNodeConnected(node.NodeId)) continue;
                if (node.Protocol == MicroNodeProtocol.BinarySerial &&
                    !authority.Serial.ContainsKey(node.NodeId)) continue;
                if (!SendConfigurationSnapshotLocked(authority, node.Protocol, node.NodeId))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The caller holds the gate. It sends a ResetConfiguration to the "config" address, then one
    /// ConfigureAddress per binding of that node on that protocol, and returns false at the first
    /// send that fails.
    /// </summary>
    private bool SendConfigurationSnapshotLocked(Authority authority, MicroNodeProtocol protocol,
        string nodeId)
    {
        if (!SendConfigurationCommandLocked(authority, protocol, nodeId, "config",
            MicroNodeCommandKind.ResetConfiguration, MicroNodeAddressKind.Unknown, ""))
        {
            return false;
        }
        foreach (MicroNodeBinding binding in authority.World.Bindings.Where(
            row => row.Protocol == protocol &&
                MicroNodeText.EqualsIgnoreCase(row.NodeId, nodeId)))
        {
            if (!SendConfigurationCommandLocked(authority, protocol, nodeId, binding.Address,
                MicroNodeCommandKind.ConfigureAddress, binding.Kind,
                binding.ElementId.ToString("D")))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The caller holds the gate. Address validity is not checked for a reset, since its frame
    /// always targets "config". A ConfigureAddress payload is [command, kind, length, UTF-8 element
    /// id] with an id of 1 to 60 bytes. For example, a Guid in "D" form is 36 bytes, giving a
    /// 39-byte payload. Protocols other than WebSocket and serial are refused.
    /// </summary>
    private bool SendConfigurationCommandLocked(Authority authority, MicroNodeProtocol protocol,
        string nodeId, string address, MicroNodeCommandKind command,
        MicroNodeAddressKind kind, string elementId)
    {
        if (!MicroNodeIdentity.IsValidSegment(nodeId) || command == MicroNodeCommandKind.Unknown ||
            command != MicroNodeCommandKind.ResetConfiguration &&
                !MicroNodeIdentity.IsValidSegment(address))
        {
            return false;
        }
        List<byte> value = [(byte)command];
        if (command == MicroNodeCommandKind.ConfigureAddress)
        {
            byte[] id = System.Text.Encoding.UTF8.GetBytes(elementId);
            if (kind == MicroNodeAddressKind.Unknown || id.Length is 0 or > 60) return false;
            value.Add((byte)kind);
            value.Add((byte)id.Length);
            value.AddRange(id);
        }
        MicroNodeFrame frame = CommandFrame(authority, protocol,
            command == MicroNodeCommandKind.ResetConfiguration ? "config" : address, [.. value]);
        bool sent = protocol switch
        {
            MicroNodeProtocol.JsonWebSocket => authority.WebSocket.SendCommandFrame(nodeId, frame),
            MicroNodeProtocol.BinarySerial => authority.Serial.TryGetValue(
                nodeId, out MicroNodeSerialListener? listener) && listener.SendCommandFrame(frame),
            _ => false,
        };
        return sent;
    }

    /// <summary>
    /// Starts the broker, the JSON WebSocket listener, the enrollment intake and the serial
    /// listeners for one session authority. False, with everything it opened closed again, when
    /// the broker or the WebSocket listener cannot start.
    /// </summary>
    private async Task<bool> StartForAuthorityAsync(Desired run)
    {
        // Enabled node ids of one protocol, matched without regard to case, passed to the
        // namespace and to the WebSocket listener as their allowed sets.
        HashSet<string> Nodes(MicroNodeProtocol protocol) => run.World.Declarations
            .Where(row => row.Enabled && row.Protocol == protocol)
            .Select(row => row.NodeId).ToHashSet(MicroNodeText.IgnoreCaseComparer);
        EmbeddedMqttBroker broker = new(options.Clock);
        // The namespace gets two checks: one accepts node certificates the trust store holds for
        // this world at the current time, the other recognises the host's own identity and
        // fingerprint.
        MicroNodeMqttNamespace topics = new(run.SessionId, run.LeaseGeneration, options.LocalNodeId,
            Nodes(MicroNodeProtocol.Mqtt),
            (nodeId, fingerprint) => options.Trust.IsTrusted(nodeId, fingerprint,
                run.World.OrganizationId, run.World.LayoutId, Now),
            (nodeId, fingerprint) => MicroNodeText.EqualsIgnoreCase(nodeId, options.LocalNodeId) &&
                string.Equals(fingerprint, options.Identity.Fingerprint, StringComparison.OrdinalIgnoreCase));
        topics.Apply(broker);
        MicroNodeWebSocketListener webSocket = new(options.Clock, HandleInboundFrame,
            HandleJsonNodeConnected, HandleJsonNodeClosed);
        Authority authority = new()
        {
            World = run.World,
            SessionId = run.SessionId,
            LeaseGeneration = run.LeaseGeneration,
            Token = run.Token,
            PairingPin = run.Pin,
            Broker = broker,
            Namespace = topics,
            WebSocket = webSocket,
        };
        // The handler captures this authority, so messages still arriving after a replacement are
        // dropped by the reference check in HandleMqttMessage.
        broker.MessageHandler = message => HandleMqttMessage(authority, message);
        bool started;
        try
        {
            // The && chain stops at the first step that fails, and the cleanup below disposes
            // whatever was created either way.
            started = broker.Start(options.BindAddress, options.MqttPort, options.Identity.Certificate) &&
                broker.AddLocalSubscription(topics.SensorsFilter) &&
                broker.AddLocalSubscription(topics.LwtFilter) &&
                webSocket.Start(options.BindAddress, options.WebSocketPort, run.SessionId, run.Pin,
                    Nodes(MicroNodeProtocol.JsonWebSocket));
        }
        catch (Exception exception) when (exception is System.Net.Sockets.SocketException or IOException
            or InvalidOperationException or CryptographicException)
        {
            RuntimeTrace.Write($"micro-node listeners failed to start: {exception.GetType().Name}");
            started = false;
        }
        // A failed start leaves active untouched, which is already null after the earlier stop,
        // and publishes the waiting state so Snapshot shows why.
        if (!started)
        {
            await webSocket.DisposeAsync().ConfigureAwait(false);
            broker.Stop();
            await broker.DisposeAsync().ConfigureAwait(false);
            lock (gate)
            {
                state = "waiting";
                reason = "micro_node_listener_start_failed";
            }
            return false;
        }
        // The authority becomes active before the intake, the serial ports and the config publish,
        // because those steps and the frame handlers only act when active refers to this
        // authority.
        lock (gate)
        {
            active = authority;
            state = "hosting";
            reason = null;
            serialFaults.Clear();
        }
        if (options.OpenEnrollment is { } openEnrollment)
        {
            try
            {
                IMicroNodeEnrollmentEndpoint enrollment = await openEnrollment(this).ConfigureAwait(false);
                lock (gate) authority.Enrollment = enrollment;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Without the intake, MQTT nodes cannot enroll; enrolled ones still connect.
                RuntimeTrace.Write($"micro-node enrollment intake failed to start: {exception.GetType().Name}");
            }
        }
        // Serial ports open before the config publish, because PublishAllRetainedConfig skips
        // serial nodes without a listener.
        await OpenSerialListenersAsync(authority).ConfigureAwait(false);
        if (!PublishAllRetainedConfig(authority))
        {
            RuntimeTrace.Write("micro-node configuration publish failed for session " + authority.SessionText);
        }
        // Advertising comes after the enrollment intake so the MQTT TXT record can carry its port.
        RegisterDiscovery(authority);
        RuntimeTrace.Write($"micro-node hosting for session {authority.SessionText} on MQTT {broker.Port}, WebSocket {webSocket.Port}");
        return true;
    }

    /// <summary>
    /// Ends the active authority: inputs close against its world, then advertisements, the
    /// enrollment intake, serial listeners, the WebSocket listener and the broker stop. Feedback
    /// transports read from the stopped broker end with it.
    /// </summary>
    private async Task StopForAuthorityBoundaryAsync()
    {
        Authority? stopping;
        List<NodeInput> closed;
        MicroNodeSerialListener[] serial;
        IAsyncDisposable[] advertisements;
        MicroNodeBrokerFeedbackTransport[] feedback;
        // Everything is detached under the lock first, so concurrent handlers see no active
        // authority and return early. Pending enrollments, text sequences and serial faults are
        // cleared here so none carry into the next session.
        lock (gate)
        {
            stopping = active;
            if (stopping is null) return;
            active = null;
            closed = TakeAllInputsLocked();
            serial = [.. stopping.Serial.Values];
            stopping.Serial.Clear();
            advertisements = [.. stopping.Advertisements];
            stopping.Advertisements.Clear();
            feedback = [.. brokerFeedback];
            brokerFeedback.Clear();
            serialFaults.Clear();
            mqttTextSequences.Clear();
            pendingEnrollments.Clear();
        }
        // Inputs close while the transports are still up, so their feedback and outputs end before
        // the sockets do.
        foreach (NodeInput input in closed) CloseInput(stopping.World, input);
        foreach (IAsyncDisposable advertisement in advertisements)
        {
            try { await advertisement.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                RuntimeTrace.Write($"micro-node advertisement release failed: {exception.GetType().Name}");
            }
        }
        if (stopping.Enrollment is { } enrollment)
        {
            try { await enrollment.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                RuntimeTrace.Write($"micro-node enrollment intake release failed: {exception.GetType().Name}");
            }
        }
        foreach (MicroNodeSerialListener listener in serial) await listener.DisposeAsync().ConfigureAwait(false);
        await stopping.WebSocket.DisposeAsync().ConfigureAwait(false);
        stopping.Broker.Stop();
        await stopping.Broker.DisposeAsync().ConfigureAwait(false);
        // Feedback transports are told only after the broker has been disposed, so no delivery
        // follows the stop.
        foreach (MicroNodeBrokerFeedbackTransport transport in feedback) transport.BrokerStopped();
        RuntimeTrace.Write("micro-node hosting stopped for session " + stopping.SessionText);
    }

    /// <summary>
    /// Opens one declared serial node's port and adopts its listener while the authority is still
    /// active. A failure is recorded for status and retried by the sweep.
    /// </summary>
    private async Task<bool> OpenSerialAsync(Authority authority, MicroNodeDeclaration declaration)
    {
        // Without an opener, a port name or a positive baud rate, it records
        // micro_node_serial_unavailable and returns false without trying. RetrySerialAsync will
        // try this node again each second.
        if (options.OpenSerial is not { } open || string.IsNullOrWhiteSpace(declaration.SerialPort) ||
            declaration.SerialBaudRate <= 0)
        {
            lock (gate) serialFaults[declaration.NodeId] = "micro_node_serial_unavailable";
            return false;
        }
        IHardwareTransport transport;
        try
        {
            transport = await open(new HardwareTransportEndpoint(
                MicroNodeIdentity.ProtocolToString(declaration.Protocol), "Serial",
                declaration.SerialPort, declaration.SerialBaudRate, string.Empty, 0),
                lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            lock (gate)
            {
                // The transport's own reason is kept when it provides one, so Snapshot shows that
                // reason rather than a generic one.
                serialFaults[declaration.NodeId] = exception is HardwareTransportOpenException failed
                    ? failed.Reason
                    : "micro_node_serial_open_failed";
            }
            return false;
        }
        MicroNodeSerialListener listener = new(declaration.NodeId, authority.SessionId, transport,
            options.Clock, HandleInboundFrame, HandleSerialEnded);
        bool adopted;
        lock (gate)
        {
            // The listener is adopted only if this authority is still active and no listener for
            // the node already exists. Otherwise the freshly opened listener is disposed at once.
            adopted = ReferenceEquals(active, authority) && !authority.Serial.ContainsKey(declaration.NodeId);
            if (adopted)
            {
                authority.Serial[declaration.NodeId] = listener;
                serialFaults.Remove(declaration.NodeId);
            }
        }
        if (!adopted)
        {
            await listener.DisposeAsync().ConfigureAwait(false);
            return false;
        }
        // Starting only after adoption means HandleSerialEnded finds this listener registered and
        // can clean it up.
        listener.Start();
        RuntimeTrace.Write("binary serial micro-node " + declaration.NodeId + " opened on " +
            RuntimeTrace.Bounded(declaration.SerialPort));
        return true;
    }

    /// <summary>
    /// Ports open one after another. A node that already has a listener is skipped.
    /// </summary>
    private async Task OpenSerialListenersAsync(Authority authority)
    {
        foreach (MicroNodeDeclaration declaration in authority.World.Declarations.Where(
            row => row.Enabled && row.Protocol == MicroNodeProtocol.BinarySerial))
        {
            bool already;
            lock (gate) already = authority.Serial.ContainsKey(declaration.NodeId);
            if (!already) await OpenSerialAsync(authority, declaration).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retries every node with a recorded serial fault. Nodes no longer declared in the world are
    /// skipped, and their fault entry stays.
    /// </summary>
    private async Task RetrySerialAsync(Authority authority)
    {
        string[] failed;
        lock (gate) failed = [.. serialFaults.Keys];
        if (failed.Length == 0) return;
        foreach (string node in failed)
        {
            MicroNodeDeclaration? declaration = authority.World.Declaration(node);
            if (declaration is not null && await OpenSerialAsync(authority, declaration).ConfigureAwait(false))
            {
                lock (gate)
                {
                    // Reopening is binary serial's firmware discovery moment. Replace the reconnect snapshot
                    // so a listener that survived after CONNECTION_CLOSED becomes OPERATIONAL again.
                    if (ReferenceEquals(active, authority) &&
                        !SendConfigurationSnapshotLocked(authority, MicroNodeProtocol.BinarySerial, node))
                    {
                        RuntimeTrace.Write($"serial micro-node {node} reopened but its " +
                            "configuration snapshot failed");
                    }
                }
            }
        }
    }

    /// <summary>
    /// With no advertiser configured, nothing is published. The MQTT record carries the enrollment
    /// port, and the fingerprint in its enrollment slot only when that port is non-zero. Either
    /// advertisement may fail on its own without stopping hosting; only those created are kept for
    /// release on stop.
    /// </summary>
    private void RegisterDiscovery(Authority authority)
    {
        IMicroNodeAdvertiser? advertiser = options.Advertiser;
        if (advertiser is null) return;
        int enrollmentPort = authority.Enrollment?.Port ?? 0;
        IReadOnlyList<string> mqttTxt = MicroNodeDiscoveryRecords.BuildMqttDiscoveryTxt(
            options.Identity.Fingerprint, enrollmentPort,
            enrollmentPort > 0 ? options.Identity.Fingerprint : string.Empty,
            authority.SessionId, options.LocalNodeId);
        // Zero entries is an unavailable 7181 intake, not an omitted TXT record. The node must not guess.
        IAsyncDisposable? mqtt = mqttTxt.Count == 0 ? null : advertiser.Advertise(
            "_rsp-rc-mqtt._tcp", options.InstanceName + " MQTT", authority.Broker.Port, mqttTxt);
        if (mqtt is null)
        {
            RuntimeTrace.Write($"micro-node MQTT is live on {authority.Broker.Port} but DNS-SD advertisement failed");
        }
        // The WebSocket record is advertised whether or not the MQTT one succeeded.
        IAsyncDisposable? ws = advertiser.Advertise("_rsp-rc-mn-ws._tcp",
            options.InstanceName + " MicroNode WS", authority.WebSocket.Port,
            MicroNodeDiscoveryRecords.BuildWebSocketDiscoveryTxt(
                authority.SessionId, options.LocalNodeId));
        if (ws is null)
        {
            RuntimeTrace.Write($"micro-node JSON WebSocket is live on {authority.WebSocket.Port} but DNS-SD advertisement failed");
        }
        // Handles are added under the gate because StopForAuthorityBoundaryAsync takes and clears
        // the same list.
        lock (gate)
        {
            if (mqtt is not null) authority.Advertisements.Add(mqtt);
            if (ws is not null) authority.Advertisements.Add(ws);
        }
    }

    /// <summary>
    /// Topics must have a fixed first segment and this authority's session text. Four parts with
    /// "lwt" mean a last will. Five parts with "sensors" carry sensor data, and there the node
    /// segment must equal the publishing client id. Closing inputs, feedback delivery and frame
    /// handling all happen after the lock is released.
    /// </summary>
    private void HandleMqttMessage(Authority authority, MqttBrokerMessage message)
    {
        MicroNodeFrame? frame = null;
        NodeInput? rejectedText = null;
        MicroNodeBrokerFeedbackTransport[] feedback = [];
        lock (gate)
        {
            if (!ReferenceEquals(active, authority)) return;
            string[] parts = message.Topic.Split('/');
            if (parts.Length < 4 || !MicroNodeText.EqualsIgnoreCase(parts[0], "rsp-rc") ||
                !MicroNodeText.EqualsIgnoreCase(parts[1], authority.SessionText)) return;
            if (parts.Length == 4 && MicroNodeText.EqualsIgnoreCase(parts[2], "lwt"))
            {
                rejectedText = LastWillLocked(authority, parts[3], message);
                frame = null;
            }
            else
            {
                if (parts.Length != 5 || !MicroNodeText.EqualsIgnoreCase(parts[2], "sensors") ||
                    !MicroNodeText.EqualsIgnoreCase(parts[3], message.SourceClientId) ||
                    !MicroNodeIdentity.IsValidSegment(parts[3]) ||
                    !MicroNodeIdentity.IsValidSegment(parts[4])) return;
                // Feedback transports get every well-formed sensors message, including ones the
                // decoder refuses below.
                feedback = [.. brokerFeedback];
                MicroNodeBinding? binding = authority.World.FindBinding(
                    MicroNodeProtocol.Mqtt, parts[3], parts[4]);
                // Plain-text payloads have no sequence of their own, so each is offered the next
                // number after this node's last one, skipping zero. The cursor only advances for a
                // single '0' or '1' byte. For example, with the cursor at 7, payload "1" is
                // decoded as 8 and stored, while other payloads are offered 8 and leave it at 7.
                uint nextTextSequence = mqttTextSequences.GetValueOrDefault(parts[3]) + 1;
                if (nextTextSequence == 0) nextTextSequence = 1;
                bool textWouldUpdateCursor = message.Payload is [(byte)'0' or (byte)'1'];
                // The decoded frame must name the same node and address as the topic. Otherwise it
                // is refused and traced.
                if (!MicroNodeFrameCodec.DecodeMqttSensorPayload(
                        message.Payload, authority.SessionId, parts[3], parts[4],
                        binding?.Kind ?? MicroNodeAddressKind.Unknown, nextTextSequence, Now,
                        out frame, out string? reason) || frame is null ||
                    !MicroNodeText.EqualsIgnoreCase(frame.Source.NodeId, parts[3]) ||
                    !MicroNodeText.EqualsIgnoreCase(frame.Address, parts[4]))
                {
                    RuntimeTrace.Write("micro-node MQTT frame refused on " + RuntimeTrace.Bounded(message.Topic) + ": " + reason);
                    frame = null;
                }
                else if (textWouldUpdateCursor)
                {
                    mqttTextSequences[parts[3]] = nextTextSequence;
                }
            }
        }
        if (rejectedText is not null)
        {
            CloseInput(authority.World, rejectedText);
        }
        foreach (MicroNodeBrokerFeedbackTransport transport in feedback)
        {
            transport.Deliver(message.Topic, message.Payload);
        }
        if (frame is not null) HandleInboundFrame(frame);
    }

    /// <summary>
    /// The caller holds the gate. Only an "offline" payload, compared without case, from the client
    /// named in the topic counts. The node is marked offline and its input is handed back for the
    /// caller to close outside the lock.
    /// </summary>
    private NodeInput? LastWillLocked(Authority authority, string topicNodeId, MqttBrokerMessage message)
    {
        if (!MicroNodeText.EqualsIgnoreCase(topicNodeId, message.SourceClientId) ||
            !MicroNodeIdentity.IsValidSegment(topicNodeId)) return null;
        if (!string.Equals(Encoding.UTF8.GetString(message.Payload), "offline",
                StringComparison.OrdinalIgnoreCase)) return null;
        registry.MarkOffline(new MicroNodeIdentity(MicroNodeProtocol.Mqtt,
            topicNodeId, authority.SessionId));
        return inputs.Remove(topicNodeId, out NodeInput? removed) ? removed : null;
    }

    /// <summary>
    /// The common sink for MQTT, WebSocket and serial frames. A frame is dropped if its session is
    /// not the active one, its node is undeclared, or it arrived over the wrong transport. Frames
    /// the registry rates stale or invalid are dropped too. Any other admitted frame opens the
    /// node's input even when translation fails, while only a translated frame on a declared
    /// binding reaches feedback.
    /// </summary>
    private void HandleInboundFrame(MicroNodeFrame frame)
    {
        Authority authority;
        MicroNodeDeclaration declaration;
        MicroNodeTranslatedState? translated;
        MicroNodeBinding? binding;
        NodeInput? input;
        lock (gate)
        {
            if (active is not { } current || frame.Source.SessionId != current.SessionId) return;
            authority = current;
            MicroNodeDeclaration? declarationOrNull = authority.World.Declaration(frame.Source.NodeId);
            if (declarationOrNull is null || declarationOrNull.Protocol != frame.Source.Protocol)
            {
                RuntimeTrace.Write("micro-node frame refused from undeclared or wrong-transport node " +
                    RuntimeTrace.Bounded(frame.Source.NodeId));
                return;
            }
            declaration = declarationOrNull;
            MicroNodeFrameAdmission admission = registry.RecordFrame(frame);
            if (admission is MicroNodeFrameAdmission.Stale
                or MicroNodeFrameAdmission.Invalid) return;
            if (!translator.Translate(frame, out translated, out string? rejection))
            {
                translated = null;
                if (frame.Kind == MicroNodeFrameKind.SensorState)
                {
                    RuntimeTrace.Write($"micro-node sensor frame from {frame.Source.NodeId}/" +
                        $"{RuntimeTrace.Bounded(frame.Address)} not translated: {rejection}");
                }
            }
            else if (translated is not null)
            {
                // The readable word is cached even when no binding matches the address. Snapshot
                // only shows it for bound addresses.
                lastStates[MicroNodeWorld.BindingKey(
                    frame.Source.Protocol, frame.Source.NodeId, frame.Address)] =
                    Words(translated.Kind, translated.State);
            }
            binding = authority.World.FindBinding(
                frame.Source.Protocol, frame.Source.NodeId, frame.Address);
            inputs.TryGetValue(declaration.NodeId, out input);
        }
        // Register runs outside the lock because it opens feedback inputs and joins the output
        // registry.
        input ??= Register(authority, declaration);
        if (input is not null && translated is not null && binding is not null)
        {
            Apply(authority.World, input, binding.Address, translated);
        }
    }

    /// <summary>
    /// Only block occupancy and turnout position reach feedback; other translated kinds are ignored
    /// here. For occupancy, 2 reports unknown, 1 reports occupied, and any other value reports
    /// clear.
    /// </summary>
    private static void Apply(MicroNodeWorld layout, NodeInput input, string address,
        MicroNodeTranslatedState state)
    {
        SensorInputTenure tenure = input.Tenure;
        SensorInputKey key = tenure.Input;
        switch (state.Kind)
        {
            case MicroNodeTranslatedKind.BlockOccupancy:
                SymbolicSensorAddress sensor = new(key.ConnectionId, key.Protocol, key.NodeId, address);
                if (state.State == 2) layout.Feedback.ReportUnknown(tenure, sensor);
                else layout.Feedback.Report(tenure, sensor, state.State == 1);
                break;
            case MicroNodeTranslatedKind.TurnoutPosition:
                TurnoutPosition position = state.State switch
                {
                    0 => TurnoutPosition.Normal,
                    1 => TurnoutPosition.Reverse,
                    3 => TurnoutPosition.Moving,
                    _ => TurnoutPosition.Unknown,
                };
                // Turnout TLV state is an output echo, not turnout-sensor occupancy or a packet-free block
                // authority.
                layout.Feedback.ReportTurnout(tenure,
                    new TurnoutFeedbackAddress(key, null, address),
                    position, TurnoutReportKind.OutputEcho);
                break;
        }
    }

    /// <summary>
    /// Opens the node's feedback input. If the node has turnout or custom bindings, it also
    /// attaches an output runtime; when the registry refuses it, the output is closed and the node
    /// carries on input-only. The input is kept only if this authority is still active and no other
    /// input won the race. Otherwise it is closed and the winner is returned, which is null when
    /// the authority has gone.
    /// </summary>
    private NodeInput? Register(Authority authority, MicroNodeDeclaration declaration)
    {
        SensorInputTenure tenure;
        try
        {
            tenure = authority.World.Feedback.OpenInput(declaration.Input);
        }
        catch (InvalidOperationException)
        {
            // A concurrent retained frame or reconnect won the race. Re-read the winner instead of
            // manufacturing a second reader/input generation for the same declared node.
            lock (gate) return inputs.GetValueOrDefault(declaration.NodeId);
        }
        MicroNodeOutputRuntime? output = null;
        if (authority.World.Bindings.Any(binding =>
                MicroNodeText.EqualsIgnoreCase(binding.NodeId, declaration.NodeId) &&
                binding.Kind is MicroNodeAddressKind.Turnout or MicroNodeAddressKind.Custom))
        {
            output = new MicroNodeOutputRuntime(this, declaration, tenure,
                authority.World.Registry.OutputAuthority, authority.World.Feedback, authority.SessionId);
            if (!authority.World.Registry.AttachMicroNodeOutput(output))
            {
                RuntimeTrace.Write("micro-node " + declaration.NodeId +
                    " output could not join the registry");
                output.Close("connection_closed");
                output = null;
            }
        }
        NodeInput input = new(declaration, tenure, output);
        bool retained = false;
        lock (gate)
        {
            if (ReferenceEquals(active, authority) &&
                !inputs.ContainsKey(declaration.NodeId))
            {
                inputs[declaration.NodeId] = input;
                retained = true;
            }
        }
        if (!retained)
        {
            CloseInput(authority.World, input);
            lock (gate) return inputs.GetValueOrDefault(declaration.NodeId);
        }
        RuntimeTrace.Write("micro-node " + declaration.NodeId + " registered over " +
            MicroNodeIdentity.ProtocolToString(declaration.Protocol));
        return input;
    }

    /// <summary>
    /// The output is detached and closed before the feedback input it depends on is closed.
    /// </summary>
    private static void CloseInput(MicroNodeWorld layout, NodeInput input)
    {
        if (input.Output is { } output)
        {
            layout.Registry.DetachMicroNodeOutput(output);
            output.Close("connection_closed");
        }
        layout.Feedback.CloseInput(input.Tenure);
        RuntimeTrace.Write("micro-node " + input.Declaration.NodeId + " offline");
    }

    /// <summary>
    /// The registry marks every node last seen before now minus the offline timeout as offline and
    /// returns them. Their inputs, looked up by node id alone, are removed under the lock and
    /// closed after it.
    /// </summary>
    private void SweepOffline(Authority authority)
    {
        List<NodeInput> closed = [];
        lock (gate)
        {
            if (!ReferenceEquals(active, authority)) return;
            foreach (MicroNodeIdentity identity in registry.MarkOfflineBefore(
                Now - MicroNodeIntakeProtocol.OfflineTimeout))
            {
                if (inputs.Remove(identity.NodeId, out NodeInput? input)) closed.Add(input);
            }
        }
        foreach (NodeInput input in closed) CloseInput(authority.World, input);
    }

    /// <summary>
    /// Every WebSocket connect of a declared JSON node resends the full reset-plus-bindings
    /// snapshot. A failure is only traced.
    /// </summary>
    private void HandleJsonNodeConnected(string nodeId)
    {
        lock (gate)
        {
            if (active is not { } current) return;
            MicroNodeDeclaration? declaration = current.World.Declaration(nodeId);
            if (declaration is not { Protocol: MicroNodeProtocol.JsonWebSocket } ||
                !SendConfigurationSnapshotLocked(current, MicroNodeProtocol.JsonWebSocket, nodeId))
            {
                RuntimeTrace.Write(
                    $"JSON micro-node {nodeId} connected but its configuration snapshot failed");
            }
        }
    }

    /// <summary>
    /// Does nothing while the listener still reports the node connected, so the node is marked
    /// offline and its input closed only once no connection remains.
    /// </summary>
    private void HandleJsonNodeClosed(string nodeId)
    {
        Authority closedAuthority;
        NodeInput? removed;
        lock (gate)
        {
            if (active is not { } current || current.WebSocket.IsNodeConnected(nodeId)) return;
            closedAuthority = current;
            registry.MarkOffline(new MicroNodeIdentity(
                MicroNodeProtocol.JsonWebSocket, nodeId, closedAuthority.SessionId));
            inputs.Remove(nodeId, out removed);
        }
        if (removed is not null) CloseInput(closedAuthority.World, removed);
    }

    /// <summary>
    /// Acts only if this listener is the one registered for the node, so a stale listener ending
    /// does not disturb a newer one. The reason is recorded as a serial fault, so the sweep reopens
    /// the port. The listener is always disposed, without waiting.
    /// </summary>
    private void HandleSerialEnded(MicroNodeSerialListener listener, string why)
    {
        Authority? current = null;
        NodeInput? removed = null;
        lock (gate)
        {
            if (active is { } authority && authority.Serial.TryGetValue(listener.NodeId, out var live) &&
                ReferenceEquals(live, listener))
            {
                current = authority;
                authority.Serial.Remove(listener.NodeId);
                serialFaults[listener.NodeId] = why;
                registry.MarkOffline(new MicroNodeIdentity(
                    MicroNodeProtocol.BinarySerial, listener.NodeId, authority.SessionId));
                inputs.Remove(listener.NodeId, out removed);
            }
        }
        if (current is not null && removed is not null) CloseInput(current.World, removed);
        _ = listener.DisposeAsync().AsTask();
    }

    /// <summary>
    /// An open feedback tenure for one node, plus its output runtime when the node has output
    /// bindings.
    /// </summary>
    private sealed record NodeInput(MicroNodeDeclaration Declaration,
        SensorInputTenure Tenure, MicroNodeOutputRuntime? Output);

    /// <summary>
    /// Everything one hosting run owns. World, SessionId, LeaseGeneration and Token are compared by
    /// ReconcileAsync to decide on a restart. Enrollment, Serial and Advertisements change after
    /// creation and are touched only under the gate.
    /// </summary>
    private sealed class Authority
    {
        internal required MicroNodeWorld World { get; init; }
        internal required Guid SessionId { get; init; }
        internal required long LeaseGeneration { get; init; }
        internal required string Token { get; init; }
        internal required string PairingPin { get; init; }
        internal required EmbeddedMqttBroker Broker { get; init; }
        internal required MicroNodeMqttNamespace Namespace { get; init; }
        internal required MicroNodeWebSocketListener WebSocket { get; init; }
        internal IMicroNodeEnrollmentEndpoint? Enrollment { get; set; }
        internal string SessionText => SessionId.ToString("D");
        internal Dictionary<string, MicroNodeSerialListener> Serial { get; } =
            new(MicroNodeText.IgnoreCaseComparer);
        internal List<IAsyncDisposable> Advertisements { get; } = [];
    }

    /// <summary>
    /// What Decide wants hosted; each field maps to the Authority property of the same meaning.
    /// </summary>
    private sealed record Desired(MicroNodeWorld World, Guid SessionId,
        long LeaseGeneration, string Token, string Pin);

    /// <summary>
    /// A null Run means hosting should not run; State and Reason are then published as they are.
    /// </summary>
    private sealed record Decision(Desired? Run, string State, string? Reason);

    /// <summary>
    /// One bootstrap transaction. All later proofs are fixed when the request is accepted.
    /// Committed is set by BootstrapCommit, and Finalized, together with TranscriptId, on the first
    /// successful finalize.
    /// </summary>
    private sealed class PendingEnrollment
    {
        internal required string NodeId { get; init; }
        internal required string CertificatePem { get; init; }
        internal required string Fingerprint { get; init; }
        internal required string Nonce { get; init; }
        internal required long ExpiresUnixSeconds { get; init; }
        internal required Guid SessionId { get; init; }
        internal required string RequestProof { get; init; }
        internal required string ResponseProof { get; init; }
        internal required string CommitProof { get; init; }
        internal required string AckProof { get; init; }
        internal required string ReceiptProof { get; init; }
        internal required string FinalProof { get; init; }
        internal bool Committed { get; set; }
        internal bool Finalized { get; set; }
        internal string TranscriptId { get; set; } = "";
    }
}
