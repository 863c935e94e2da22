/*
 * Runs the listener-side half of the WiThrottle service: discovery for the endpoint being listened
 * on, attaching and detaching the hosted owner, and handling each client's commands. A framed line
 * carries the inbound origin captured when it was read, and HandleLineAsync routes it to a handler
 * such as AssignDeviceAsync, AcquireAsync, ReleaseDialAsync, HandleActionAsync or
 * EmergencyStopAsync. Each handler calls the owner outside every gate, then checks with OwnerStill
 * or InboundOriginCurrent and the session's binding that its answer is still current before
 * reporting. Listener state sits behind gate and per-client state behind session.Gate, and no
 * owner call is made while either is held. PublishConfirmedStateAsync and GrantAddress write the
 * owner's confirmed projection to clients and record what was sent in PublishedThrottleState.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using Makaretu.Dns;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

// The listener-side half of discovery, the owner attachment, and the per-client protocol
// handling. Discovery belongs to the endpoint that is listening and is retired with it; its
// failure is never a listener fault.
internal sealed partial class WiThrottleListenerRuntime {
    // Start discovery for the endpoint that is listening now; a close or restart in between
    // discards the new service before it is published.
    private void StartOwnedDiscovery() {
        // These locals have the same names as the fields, so the one lock below copies the
        // address, family, dual mode, port and epoch of a single bind rather than mixing values
        // from two binds.
        IPAddress boundAddress;
        AddressFamily boundFamily;
        bool boundDualMode;
        int boundPort;
        bool enable;
        Guid connectionEpoch;
        lock (gate) {
            // Discovery starts only while it is not closed, the socket is not released, the phase
            // is Listening and a real port is bound. Otherwise it returns before building any
            // service.
            if (discoveryClosed || listenerReleased || phase != WiThrottleListenerPhase.Listening ||
                this.boundAddress is null || this.boundPort < 1) {
                return;
            }

            boundAddress = this.boundAddress;
            boundFamily = this.boundFamily;
            boundDualMode = this.boundDualMode;
            boundPort = this.boundPort;
            enable = options.EnableDiscovery;
            connectionEpoch = this.connectionEpoch;
        }

        // The service is built outside the gate from the captured values only, so a slow
        // constructor never holds up the listener gate.
        var owned = new WiThrottleDiscoveryRuntime(
            connectionEpoch,
            boundPort,
            boundAddress,
            boundFamily,
            boundDualMode,
            enable,
            clock,
            options.AdvertiseOnInterfaces);
        // Linking to lifetime lets CloseAsync's lifetime.Cancel reach this run too. The run still
        // has its own source, so retiring discovery can cancel it alone.
        var runLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // RunContinuationsAsynchronously keeps the code awaiting discoveryTask from running inline
        // on the thread that calls TrySetResult at the end of the driving task.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This is a second check, because a close or a rebind can land while the service is built.
        // A new connectionEpoch or a closed flag marks the service as stale, so its linked source
        // is disposed and the service is never stored or run.
        lock (gate) {
            if (discoveryClosed || listenerReleased || phase != WiThrottleListenerPhase.Listening ||
                this.connectionEpoch != connectionEpoch) {
                runLifetime.Dispose();
                return;
            }

            // The service, its cancellation source and its completion task are stored together
            // under the gate, so retirement always reads a set that belongs to one run.
            discovery = owned;
            discoveryLifetime = runLifetime;
            discoveryTask = completion.Task;
        }

        // The task is not passed to Observe. Its end is tracked through completion.Task, which
        // RetireOwnedDiscoveryAsync awaits.
        _ = DriveOwnedDiscoveryAsync(owned, runLifetime.Token, completion);
    }

    /// <summary>
    /// Static, so it can reach only the service it was given and never a newer one in the discovery
    /// field.
    /// </summary>
    private static async Task DriveOwnedDiscoveryAsync(
        WiThrottleDiscoveryRuntime owned, CancellationToken token, TaskCompletionSource completion) {
        try {
            // Runs until the token is cancelled or the service returns. An exception from the run
            // is swallowed, so the listener phase and reason never change because discovery
            // failed.
            await owned.RunAsync(token).ConfigureAwait(false);
        }
        catch (Exception) {
            // Discovery failure is never a listener fault.
        }
        finally {
            try {
                // The exact service reference is owned by this detached task. Do not reselect the
                // mutable current field: a bind-close-restart can install a newer service before this
                // old stop has been posted.
                await owned.StopAsync().ConfigureAwait(false);
            }
            catch (Exception) {
            }

            // Completing in finally means discoveryTask ends on every path, even when StopAsync
            // throws. RetireOwnedDiscoveryAsync awaits that task, so it always returns.
            completion.TrySetResult();
        }
    }

    /// <summary>
    /// Non-blocking half of retirement, which CloseCoreAsync calls before draining sockets. Setting
    /// discoveryClosed makes any later StartOwnedDiscovery return early, and the cancel and
    /// RequestStop signal the running service without waiting for it.
    /// </summary>
    private void SignalDiscoveryCancel() {
        CancellationTokenSource? linked;
        WiThrottleDiscoveryRuntime? current;
        lock (gate) {
            discoveryClosed = true;
            linked = discoveryLifetime;
            current = discovery;
        }

        try {
            // The source can already be disposed by a RetireOwnedDiscoveryAsync that finished
            // earlier, and the resulting ObjectDisposedException is ignored.
            linked?.Cancel();
        }
        catch (ObjectDisposedException) {
            // Disposed immediately after cancellation; the live child was already captured.
        }

        current?.RequestStop();
    }

    /// <summary>
    /// Reports the live service's snapshot while one exists and falls back to the snapshot kept at
    /// retirement. Before discovery has ever started both are null, and Snapshot() then reports
    /// Advertised as false.
    /// </summary>
    private WiThrottleDiscoverySnapshot? CaptureDiscoverySnapshot() {
        WiThrottleDiscoveryRuntime? live;
        WiThrottleDiscoverySnapshot? final;
        lock (gate) {
            live = discovery;
            final = discoveryFinal;
        }

        // Snapshot() is called outside the gate, so a slow service never holds the listener gate.
        return live?.Snapshot() ?? final;
    }

    /// <summary>
    /// Full retirement, awaited at the end of CloseCoreAsync. It cancels the run, stops the service
    /// and waits for it, waits for the driving task, disposes the linked source, and only then
    /// clears the fields, keeping the last snapshot.
    /// </summary>
    private async Task RetireOwnedDiscoveryAsync() {
        CancellationTokenSource? linked;
        Task? child;
        WiThrottleDiscoveryRuntime? current;
        lock (gate) {
            discoveryClosed = true;
            linked = discoveryLifetime;
            child = discoveryTask;
            current = discovery;
        }

        try {
            linked?.Cancel();
        }
        catch (ObjectDisposedException) {
        }

        // StopAsync is awaited here on the captured service. The driving task's finally also calls
        // StopAsync on the same object, so both paths can reach it.
        current?.RequestStop();
        if (current is not null) {
            try {
                await current.StopAsync().ConfigureAwait(false);
            }
            catch (Exception) {
            }
        }

        if (child is not null) {
            try {
                // Waiting for the driving task means the run has left RunAsync before its
                // cancellation source is disposed below.
                await child.ConfigureAwait(false);
            }
            catch (Exception) {
            }
        }

        try {
            // Disposed only after the driving task is done, so the token the run was watching is
            // not disposed while the run still uses it.
            linked?.Dispose();
        }
        catch (ObjectDisposedException) {
        }

        lock (gate) {
            // If a StartOwnedDiscovery installed a newer service after this call took its capture,
            // that service is left alone. Only the fields this call captured are cleared.
            if (!ReferenceEquals(discovery, current)) {
                return;
            }

            if (current is not null) {
                // The retired service's last snapshot is kept in discoveryFinal, so Snapshot()
                // still reports the final discovery state after close.
                discoveryFinal = current.Snapshot();
            }

            discovery = null;
            discoveryTask = null;
            discoveryLifetime = null;
        }
    }

    // Attach a new owner to the endpoint that is already accepting, open its cab source, and rebind
    // every identified client to that source. A client that cannot be rebound is told so.
    internal void AttachOwner(IWiThrottleHostedOwner next) {
        // Attach order: record the owner and start a new input tenure under the gate, open the
        // source outside it, store the source, then rebind each identified client, and finally
        // publish the catalog.
        ArgumentNullException.ThrowIfNull(next);
        ClientSession[] current;
        Guid connectionEpoch;
        Guid inputEpoch;
        SourceTenureProof connectionProof;
        SourceTenureProof inputProof;
        lock (gate) {
            // An attach is ignored unless the listener is listening and still holds its socket. In
            // that case the owner is not even recorded.
            if (phase != WiThrottleListenerPhase.Listening || listenerReleased) {
                return;
            }

            // The socket keeps its connection epoch and proof. A new owner receives a fresh input
            // generation, older lines fence, and bounded history is discarded.
            owner = next;
            // Reopens admission that DetachOwner or QuiesceAdmission had closed, so
            // PublishCabEvent accepts events again.
            admitting = true;
            // A new input tenure retires the old input proof, so a frame stamped before the attach
            // fails InboundOriginCurrent and can no longer reach custody.
            BeginInputTenureLocked();
            // Bumping catalogEpoch makes every catalog capture begun before the attach fail
            // OriginStillLocked, so it is never committed to a client.
            catalogEpoch++;
            current = clients.ToArray();
            connectionEpoch = this.connectionEpoch;
            inputEpoch = this.inputEpoch;
            connectionProof = this.connectionProof;
            inputProof = this.inputProof;
        }

        // Called without the gate because owner code may block or call back in. For that reason
        // owner is checked again below.
        var result = next.OpenHostedCabSource(connectionId, connectionEpoch, inputEpoch, connectionProof, inputProof);
        HostedCabSourceHandle? staleSource = null;
        lock (gate) {
            // If another attach or a detach replaced this owner while the source was opening, the
            // opened source belongs to no current owner and is retired in the background.
            if (!ReferenceEquals(owner, next)) {
                staleSource = result.Accepted ? result.Source : null;
            }
            else {
                source = result.Accepted ? result.Source : null;
                if (!result.Accepted) {
                    reason = result.Reason;
                }
                // A second bump, because source changed. Any capture taken between the attach and
                // this point carries the old epoch and is refused.
                catalogEpoch++;
            }
        }

        // Observe lists the retirement task, so JoinObservedAsync on close waits for it to finish.
        if (staleSource is not null) {
            Observe(next.RetireHostedCabSourceAsync(staleSource));
            return;
        }

        // A source that never started has published nothing, so there is nothing to restore.
        if (!result.Accepted || result.Source is null) {
            PublishLiveCatalog();
            return;
        }

        // Iterates the clients present at attach time. A client that connects later binds through
        // its own HU command against the new origin.
        foreach (var client in current) {
            if (client.IsClosing) {
                continue;
            }

            string address;
            // Under the client's gate its dials and published state are dropped with no release
            // lines, because the custody they named belonged to the previous owner.
            lock (client.Gate) {
                // Custody belongs to the owner that has just gone away; the catalog replaces it
                // before this client's new cab publishes anything.
                client.Throttles.Clear();
                client.Published.Clear();
                client.Handle = null;
                client.BoundOwner = null;
                client.BoundSource = null;
                address = client.Hu;
            }

            // A client that never sent an HU has no identity to rebind, so it stays unbound until
            // it sends one.
            if (address.Length == 0) {
                continue;
            }

            // The client open happens with no gate held. The checks below decide whether the
            // result is still wanted.
            var open = next.OpenHostedCabClient(result.Source, address);
            bool ownerCurrent;
            lock (gate) {
                // The rebind holds only if both the owner and the source this attach opened are
                // still current.
                ownerCurrent = ReferenceEquals(owner, next) && ReferenceEquals(source, result.Source);
            }

            var bound = false;
            if (ownerCurrent) {
                lock (client.Gate) {
                    // The handle is planted only if the client is not closing and its HU is
                    // unchanged. A concurrent AssignDeviceAsync may have changed the HU in
                    // between.
                    if (!client.IsClosing && client.Hu == address && open.Accepted && open.Client is not null) {
                        client.Handle = open.Client;
                        client.BoundOwner = next;
                        client.BoundSource = result.Source;
                        bound = true;
                    }
                }
            }

            // An open that succeeded but was not planted would leave an orphan client at the
            // owner, so it is retired in the background.
            if (open.Accepted && open.Client is not null && !bound) {
                // An owner replacement or a client update raced this rebind. Retire only the
                // identity this rebind opened.
                Observe(next.RetireHostedCabClientAsync(result.Source, open.Client));
            }
            else if (!open.Accepted) {
                // The alert carries the HU that could not be rebound, so the operator can see
                // which device lost its binding.
                RefuseToClient(client, open.Reason ?? "hosted_cab_client_identity_invalid", address);
            }
        }

        // One catalog publish after all rebinds. A client whose stored catalog epoch differs from
        // the current one receives a forced full refresh from BuildLiveLines.
        PublishLiveCatalog();
    }

    /// <summary>
    /// A detach is ignored unless expected is the current owner, so a late detach from an owner
    /// that was already replaced changes nothing.
    /// </summary>
    internal void DetachOwner(IWiThrottleHostedOwner expected) {
        ArgumentNullException.ThrowIfNull(expected);
        ClientSession[] current;
        CatalogOrigin detachedOrigin;
        lock (gate) {
            if (!ReferenceEquals(owner, expected)) {
                return;
            }

            // This ownership-only detach changes no power state.
            owner = null;
            source = null;
            // With admitting false, PublishCabEvent refuses every event until an owner attaches
            // again.
            admitting = false;
            BeginInputTenureLocked();
            catalogEpoch++;
            // The catalog origin is taken under the same lock, after the epoch bump and with a
            // null owner. PublishDetachedCatalog's commits therefore pass OriginStillLocked unless
            // another change lands first.
            detachedOrigin = BeginCatalogCaptureLocked();
            current = clients.ToArray();
        }

        foreach (var client in current) {
            lock (client.Gate) {
                // Only clients bound to the departing owner lose their binding. A client bound to
                // another owner keeps its binding.
                if (!ReferenceEquals(client.BoundOwner, expected)) {
                    continue;
                }

                // The handle is dropped with no call to RetireHostedCabClientAsync. The HU is
                // kept, so a later AttachOwner can rebind the client.
                client.Handle = null;
                client.BoundOwner = null;
                client.BoundSource = null;
                client.Throttles.Clear();
                client.Published.Clear();
            }
        }

        // Each client receives the Unavailable catalog, so throttles show that nothing is mounted.
        PublishDetachedCatalog(current, detachedOrigin);
    }

    /// <summary>
    /// Reads owner and source under one lock, so the pair comes from the same moment.
    /// </summary>
    private (IWiThrottleHostedOwner? Owner, HostedCabSourceHandle? Source) CaptureOwner() {
        lock (gate) {
            return (owner, source);
        }
    }

    /// <summary>
    /// Checked after each awaited owner call. If either reference changed, the caller drops its
    /// result without telling the client.
    /// </summary>
    private bool OwnerStill(IWiThrottleHostedOwner expectedOwner, HostedCabSourceHandle expectedSource) {
        lock (gate) {
            return ReferenceEquals(owner, expectedOwner) && ReferenceEquals(source, expectedSource);
        }
    }

    /// <summary>
    /// This stamp is taken once per line in ReadLoopAsync and travels with the frame, so a handler
    /// judges the line by the tenure it was read under.
    /// </summary>
    private HostedInboundOrigin CaptureInboundOrigin() {
        lock (gate) {
            return new HostedInboundOrigin(inputEpoch, inputProof, owner, source);
        }
    }

    /// <summary>
    /// Current only if the epoch, the proof reference and its validity, the owner and the source
    /// all match. The IsValid test rejects a retired proof even while its reference is still
    /// stored.
    /// </summary>
    private bool InboundOriginCurrent(HostedInboundOrigin origin) {
        lock (gate) {
            return origin.InputEpoch == inputEpoch &&
                   ReferenceEquals(origin.InputProof, inputProof) &&
                   origin.InputProof.IsValid &&
                   ReferenceEquals(origin.Owner, owner) &&
                   ReferenceEquals(origin.Source, source);
        }
    }

    // Publish each held address's confirmed state while holding NO listener gate: the owner reads
    // its own immutable projection, and the session updates below lock only their own session gate.
    private async Task PublishConfirmedStateAsync() {
        // Runs on each maintenance tick, every 50 milliseconds. Every address held by any client
        // is projected once, and each session that holds it receives only the changes.
        IWiThrottleHostedOwner? currentOwner;
        ClientSession[] current;
        lock (gate) {
            currentOwner = owner;
            current = clients.ToArray();
        }

        // With no owner there is no projection to read, and the published state stays as it was.
        if (currentOwner is null) {
            return;
        }

        // The set merges holders, so an address held by two sessions is captured from the owner
        // once per tick.
        var held = new HashSet<int>();
        // This array runs in step with current. A closing session leaves its entry at default,
        // which the null test further down skips.
        var sessionDials = new (ClientSession Session, Dictionary<char, Dictionary<int, DialHold>> Dials)[current.Length];
        for (var index = 0; index < current.Length; index++) {
            var session = current[index];
            if (session.IsClosing) {
                continue;
            }

            var dials = session.SnapshotThrottles();
            sessionDials[index] = (session, dials);
            foreach (var dial in dials.Values) {
                foreach (var address in dial.Keys) {
                    held.Add(address);
                }
            }
        }

        foreach (var address in held) {
            HostedCabProjectionResult result;
            try {
                // An owner that throws for one address causes that address to be skipped, and the
                // other addresses in this pass still proceed.
                result = currentOwner.CaptureHostedCabProjection(address);
            }
            catch (Exception) {
                continue;
            }

            if (!result.Accepted || result.Projection is not { } projection) {
                continue;
            }

            // The owner may have changed while this capture held the gate free.
            if (!ReferenceEquals(CaptureOwner().Item1, currentOwner)) {
                return;
            }

            var motion = projection.AppliedMotion;
            var functions = projection.ConfirmedFunctions;
            // For each session, the throttle keys holding this address are collected with their
            // LocoKey, because each notification line must name the dial as the client formed it.
            foreach (var (session, dials) in sessionDials) {
                if (session is null || session.IsClosing || dials is null) {
                    continue;
                }

                var keys = new List<(char ThrottleKey, string LocoKey)>();
                foreach (var throttle in dials) {
                    if (throttle.Value.TryGetValue(address, out var dial)) {
                        keys.Add((throttle.Key, dial.LocoKey));
                    }
                }

                if (keys.Count == 0) {
                    continue;
                }

                // Rule notifications go out right after the state lines for the same address and
                // session.
                PublishConfirmedForSession(session, address, keys, motion, functions, projection.SafetyNotice);
                PublishRuleNotifications(currentOwner, session, address);
            }
        }
    }

    /// <summary>
    /// Compares the owner's confirmed projection with what this session was last told, under the
    /// session gate, and then queues only the differences after the gate is released.
    /// </summary>
    private void PublishConfirmedForSession(
        ClientSession session,
        int address,
        List<(char ThrottleKey, string LocoKey)> keys,
        HostedCabAppliedMotion motion,
        HostedCabConfirmedFunctions functions,
        NativeSafetyStopNotice? safetyNotice = null) {
        int? wire = null;
        bool? forward = null;
        NativeSafetyStopNotice? notice = null;
        var edges = new List<(int Number, bool On)>();
        lock (session.Gate) {
            if (session.IsClosing) {
                return;
            }

            // The first publication for an address creates its record, so every known value is
            // treated as new.
            if (!session.Published.TryGetValue(address, out var state)) {
                state = new PublishedThrottleState();
                session.Published[address] = state;
            }

            // A safety notice is sent once per sequence. If sequence 5 was already recorded, a
            // repeat of 5 sends nothing and a 6 is sent. The record drops back to 0 only on a tick
            // with no notice, so the same sequence could be told again later.
            if (safetyNotice is not null) {
                var acknowledgement = safetyNotice;
                if (session.Published.TryGetValue(address, out var published) &&
                    published.NoticeSequence != acknowledgement.Sequence) {
                    published.NoticeSequence = acknowledgement.Sequence;
                    notice = acknowledgement;
                }
            }
            else if (session.Published.TryGetValue(address, out var published)) {
                // Rearm only after the authority reports no stop at all.
                published.NoticeSequence = 0;
            }

            // Speed is sent only when it is known, certain and different from the last wire value.
            // An uncertain reading leaves the stored value alone.
            if (motion is { SpeedKnown: true, Uncertain: false }) {
                var value = WiThrottleProtocol.EncodeWireSpeed(motion.AppliedSpeedStep);
                if (state.WireSpeed != value) {
                    state.WireSpeed = value;
                    wire = value;
                }
            }

            // Direction follows the same rule. When Uncertain is set, both speed and direction are
            // held back.
            if (motion is { DirectionKnown: true, Uncertain: false } && state.Forward != motion.AppliedForward) {
                state.Forward = motion.AppliedForward;
                forward = motion.AppliedForward;
            }

            // Edge-first convergence: a new edge stream resynchronizes from its latest sequence,
            // and within one stream every newer edge is published in order.
            var edgeState = functions.Edges;
            // On a new stream the latest sequence is adopted and no edges are replayed, for
            // example if the stream changes with latest 40, EdgeSequence becomes 40. The
            // Known-mask loop below still brings the client to the current state.
            if (state.EdgeStream != edgeState.Stream) {
                state.EdgeStream = edgeState.Stream;
                state.EdgeSequence = edgeState.Latest;
            }
            else {
                foreach (var edge in edgeState.Recent) {
                    // In the same stream only newer edges are sent. With EdgeSequence 7 and recent
                    // edges 6, 8 and 9, edges 8 and 9 go out in order and 6 is skipped, as is any
                    // function outside 0 to 31.
                    if (edge.Sequence <= state.EdgeSequence || edge.Number is < 0 or > 31) {
                        continue;
                    }

                    state.Functions[edge.Number] = edge.On;
                    edges.Add((edge.Number, edge.On));
                }

                // Max keeps the sequence from moving backwards if Latest is lower than an edge
                // already taken.
                state.EdgeSequence = Math.Max(state.EdgeSequence, edgeState.Latest);
            }

            // Full-state check on the bit masks. With Known 0b101 and Bits 0b001, F0 is on and F2
            // is off, and each is queued only if it differs from the stored value or was never
            // stored.
            for (var number = 0; number <= 31; number++) {
                var mask = 1u << number;
                if ((functions.Known & mask) == 0) {
                    continue;
                }

                var on = (functions.Bits & mask) != 0;
                if (!state.Functions.TryGetValue(number, out var appliedOn) || appliedOn != on) {
                    state.Functions[number] = on;
                    edges.Add((number, on));
                }
            }
        }

        // A notice with severity "alert" goes out as an alert line, and any other severity as an
        // info line.
        if (notice is not null) {
            var noteLine = notice.Severity == "alert"
                ? WiThrottleProtocol.MakeAlertLine("RenvaTor: " + notice.Text)
                : WiThrottleProtocol.MakeInfoLine("RenvaTor: " + notice.Text);
            EnqueueLine(session, noteLine);
        }

        // A speed change is sent on every throttle key that holds the address, not only the one
        // that last moved it.
        if (wire is { } speed) {
            // Every throttle the client holds on the address hears it, so one throttle releasing
            // the train cannot freeze or drift the other's face.
            foreach (var key in keys) {
                EnqueueLine(session, WiThrottleProtocol.MakeSpeedNotification(key.ThrottleKey, key.LocoKey, speed));
            }
        }

        if (forward is { } direction) {
            foreach (var key in keys) {
                EnqueueLine(session, WiThrottleProtocol.MakeDirectionNotification(key.ThrottleKey, key.LocoKey, direction));
            }
        }

        // Each function change is sent once per throttle key, with changes in order and the keys
        // inside each change.
        foreach (var edge in edges) {
            foreach (var key in keys) {
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeFunctionNotification(
                        key.ThrottleKey,
                        key.LocoKey,
                        edge.Number,
                        edge.On));
            }
        }
    }

    /// <summary>
    /// Parses one framed line and dispatches it. Command kinds that no case handles fall through
    /// with no reply.
    /// </summary>
    private async Task HandleLineAsync(ClientSession session, InboundProtocolFrame frame) {
        var origin = frame.Origin;
        var command = WiThrottleProtocol.ParseClientLine(frame.Text);
        // A malformed line is answered with its refusal token and the raw text as context, and
        // nothing else happens.
        if (command.RefusalReason.Length != 0) {
            // The token is recorded for the operator; the traffic card still shows every byte.
            RefuseToClient(session, command.RefusalReason, frame.Text);
            return;
        }

        // These kinds act on the layout, so they need a bound identity before they run.
        static bool LocomotiveScoped(WiThrottleProtocolCommandKind kind) => kind is WiThrottleProtocolCommandKind.MultiThrottleAdd
            or WiThrottleProtocolCommandKind.MultiThrottleSteal
            or WiThrottleProtocolCommandKind.MultiThrottleRemove
            or WiThrottleProtocolCommandKind.MultiThrottleAction
            or WiThrottleProtocolCommandKind.RouteAction
            or WiThrottleProtocolCommandKind.TurnoutAction
            or WiThrottleProtocolCommandKind.TrackPower;
        // Item1 of SnapshotIdentity is the HU. With none yet, the connection binds under its own
        // generated ConnectionHu before the command runs.
        if (LocomotiveScoped(command.Kind) && session.SnapshotIdentity().Item1.Length == 0) {
            // A client that controls the layout without ever sending HU is bound under this
            // connection's own generated identity first.
            await AssignDeviceAsync(session, session.ConnectionHu, origin).ConfigureAwait(false);
        }

        switch (command.Kind) {
            case WiThrottleProtocolCommandKind.DeviceName:
                lock (session.Gate) {
                    session.DeviceName = command.Text;
                }

                // The device name is answered with the heartbeat interval, so the client learns
                // how often it must speak.
                EnqueueLine(session, WiThrottleProtocol.MakeHeartbeatIntervalLine(options.HeartbeatIntervalSeconds));
                break;

            case WiThrottleProtocolCommandKind.DeviceId:
                await AssignDeviceAsync(session, command.Text, origin).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.Quit:
                RequestClose(session);
                break;

            case WiThrottleProtocolCommandKind.Heartbeat:
                // The line itself is the proof; the heartbeat sweep reads the timestamp it stamped.
                break;

            // HeartbeatRequestedByClient is what NoteActivity uses to turn heartbeats back on
            // after an expiry turned them off.
            case WiThrottleProtocolCommandKind.HeartbeatEnable:
                lock (session.Gate) {
                    session.HeartbeatEnabled = true;
                    session.HeartbeatRequestedByClient = true;
                }

                break;

            // Disabling clears both flags, so SweepHeartbeats skips this session and NoteActivity
            // does not turn heartbeats back on.
            case WiThrottleProtocolCommandKind.HeartbeatDisable:
                lock (session.Gate) {
                    session.HeartbeatEnabled = false;
                    session.HeartbeatRequestedByClient = false;
                }

                break;

            case WiThrottleProtocolCommandKind.MultiThrottleAdd:
                await AcquireAsync(session, command, origin).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.MultiThrottleSteal:
                await AcquireAsync(session, command, origin, true).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.MultiThrottleRemove:
                await ReleaseDialAsync(session, command, origin).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.MultiThrottleAction:
                await HandleActionAsync(session, command, origin).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.TurnoutAction:
                await HandleTurnoutAsync(session, command, origin).ConfigureAwait(false);
                break;

            case WiThrottleProtocolCommandKind.RouteAction:
                // Route control is not offered by this host.
                RefuseToClient(
                    session,
                    session.SnapshotIdentity().Item1.Length == 0
                        ? "withrottle_device_id_required_before_control"
                        : "withrottle_host_action_unavailable",
                    command.Text);
                break;

            case WiThrottleProtocolCommandKind.TrackPower:
                await HandlePowerAsync(session, command, origin).ConfigureAwait(false);
                break;
        }
    }

    // Every throttle follows its own cab, so an HU binds the connection to this adapter's cab, and
    // changing the HU retires that connection's previous client like any other release.
    private async Task AssignDeviceAsync(ClientSession session, string hu, HostedInboundOrigin origin) {
        // A changed HU retires the old hosted client before the new one opens, then earlier
        // connections using the same HU are closed, and the new client is opened and planted only
        // if the origin is still current.
        string previousHu;
        HostedCabClientHandle? previousHandle;
        IWiThrottleHostedOwner? previousOwner;
        HostedCabSourceHandle? previousSource;
        lock (session.Gate) {
            previousHu = session.Hu;
            previousHandle = session.Handle;
            previousOwner = session.BoundOwner;
            previousSource = session.BoundSource;
            // The same HU sent again while bound leaves the binding as it is, so a repeat never
            // reopens the client.
            if (previousHu == hu && previousHandle is not null) {
                // The same device repeating its HU keeps its binding.
                return;
            }
        }

        // A changed identifier retires the old client before the new one may be opened.
        if (previousHandle is not null && previousHu != hu) {
            // The old client is retired only through the owner and source this frame was stamped
            // with. If anything is missing or differs, the command returns with the session
            // unchanged and no reply.
            if (origin.Owner is null ||
                origin.Source is null ||
                previousOwner is null ||
                previousSource is null) {
                return;
            }

            if (!ReferenceEquals(previousOwner, origin.Owner) ||
                !ReferenceEquals(previousSource, origin.Source) ||
                previousHandle.SourceIdentity != origin.Source.Identity) {
                return;
            }

            // Panel grants are withdrawn before the retirement is awaited, so the old identity
            // cannot be used while it is being retired.
            previousHandle.PanelGrants.Close();
            HostedCabReleaseResult releaseResult;
            try {
                releaseResult = await previousOwner.RetireHostedCabClientAsync(previousSource, previousHandle)
                    .ConfigureAwait(false);
            }
            catch (Exception) {
                releaseResult = HostedCabReleaseResult.Refuse("hosted_cab_client_retirement_unconfirmed");
            }

            // If retirement is refused, the old binding and HU stay in place and the client hears
            // why, so it never has two identities at once.
            if (!releaseResult.Accepted) {
                RefuseToClient(
                    session,
                    releaseResult.Reason ?? "hosted_cab_client_retirement_unconfirmed",
                    previousHu);
                return;
            }

            // After the await, the binding is cleared only if it is still the one captured.
            // Otherwise a concurrent change wins and this command returns.
            lock (session.Gate) {
                if (!ReferenceEquals(session.Handle, previousHandle) ||
                    !ReferenceEquals(session.BoundOwner, previousOwner) ||
                    !ReferenceEquals(session.BoundSource, previousSource)) {
                    return;
                }

                session.Handle = null;
                session.BoundOwner = null;
                session.BoundSource = null;
                session.Throttles.Clear();
                session.Published.Clear();
                session.Hu = hu;
            }
        }
        else {
            // With no earlier handle, or the same HU while unbound, only the HU is recorded,
            // unless the session is bound to an owner or source other than this frame's.
            lock (session.Gate) {
                if (session.Handle is not null &&
                    (origin.Source is null ||
                     !ReferenceEquals(session.BoundSource, origin.Source) ||
                     !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                     session.Handle.SourceIdentity != origin.Source.Identity)) {
                    return;
                }

                session.Hu = hu;
            }
        }
        // Connections already using this HU are closed and their clients retired before the open,
        // so the owner does not report a duplicate.
        await ReplaceEarlierConnectionsAsync(session, hu).ConfigureAwait(false);

        if (origin.Owner is null || origin.Source is null) {
            return;
        }

        // A source replacement can land after this command captured its origin; a stale
        // generation must not open a client on the new one.
        if (!InboundOriginCurrent(origin)) {
            return;
        }

        // An owner or source missing from the origin ends the command at 1057 with the HU
        // recorded, which a later AttachOwner rebinds.
        var opened = origin.Owner.OpenHostedCabClient(origin.Source, hu);
        // A duplicate refusal gets one retry, after a second sweep of earlier connections. A
        // second refusal is reported to the client.
        if (!opened.Accepted &&
            opened.Reason == "hosted_cab_client_duplicate") {
            // A close that raced the outgoing client's retirement completes here, instead of
            // leaving the reconnecting device permanently unable to bind.
            await ReplaceEarlierConnectionsAsync(session, hu).ConfigureAwait(false);
            if (!InboundOriginCurrent(origin)) {
                return;
            }

            opened = origin.Owner.OpenHostedCabClient(origin.Source, hu);
        }

        if (!opened.Accepted || opened.Client is null) {
            RefuseToClient(session, opened.Reason ?? "hosted_cab_client_identity_invalid", hu);
            return;
        }

        var stillBound = InboundOriginCurrent(origin);
        var planted = false;
        lock (session.Gate) {
            // The new handle is planted only if the tenure still holds, the session is open, its
            // HU is unchanged, and any binding it has already names this origin's owner and
            // source.
            if (stillBound && !session.IsClosing &&
                session.Hu == hu &&
                (session.BoundSource is null || ReferenceEquals(session.BoundSource, origin.Source)) &&
                (session.BoundOwner is null || ReferenceEquals(session.BoundOwner, origin.Owner)) &&
                (session.Handle is null || session.Handle.SourceIdentity == origin.Source.Identity)) {
                session.Handle = opened.Client;
                session.BoundOwner = origin.Owner;
                session.BoundSource = origin.Source;
                planted = true;
            }
        }

        if (planted) {
            return;
        }

        // A client opened but not planted is retired at once. A refused or failed retirement is
        // reported to the client under its HU.
        try {
            var retirement = await origin.Owner.RetireHostedCabClientAsync(origin.Source, opened.Client).ConfigureAwait(false);
            if (!retirement.Accepted) {
                RefuseToClient(session, retirement.Reason ?? "hosted_cab_client_retirement_unconfirmed", hu);
            }
        }
        catch (Exception) {
            RefuseToClient(session, "hosted_cab_client_retirement_unconfirmed", hu);
        }
    }

    /// <summary>
    /// Acquires one address on one throttle key. With steal set, the holder is taken over only
    /// after its train is stopped.
    /// </summary>
    private async Task AcquireAsync(ClientSession session, WiThrottleClientCommand command, HostedInboundOrigin origin, bool steal = false) {
        // An acquire for all addresses is refused, because custody is granted one address at a
        // time.
        if (command.LocoKeyIsAll) {
            RefuseToClient(session, "withrottle_acquire_requires_one_address", command.LocoKey);
            return;
        }

        var identity = session.SnapshotIdentity();
        if (identity.Item1.Length == 0) {
            RefuseToClient(session, "withrottle_device_id_required_before_acquire", "send HU<device id> first");
            return;
        }

        // The session's own owner, source and handle (Items 3, 4 and 2) must match the frame's
        // origin, or the layout counts as not mounted for this line.
        if (origin.Owner is null || origin.Source is null ||
            !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
            identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", command.LocoKey);
            return;
        }

        var handle = identity.Item2!;
        HostedCabAcquireResult result;
        if (steal) {
            try {
                result = await origin.Owner.TakeOverHostedCabAsync(origin.Source, handle, command.Address, command.ThrottleKey.ToString())
                    .ConfigureAwait(false);
            }
            catch (Exception) {
                result = HostedCabAcquireResult.Refuse("hosted_cab_release_unconfirmed");
            }
        }
        else {
            // A plain acquire is synchronous, while a steal awaits the takeover, and an exception
            // is treated as an unconfirmed release.
            result = origin.Owner.AcquireHostedCab(origin.Source, handle, command.Address, command.ThrottleKey.ToString());
        }

        // A source that changed during the attempt owns the answer now, not this client.
        if (!OwnerStill(origin.Owner, origin.Source)) {
            return;
        }

        // Checked before any reply, so a client that closed or re-identified meanwhile is not told
        // about a result for a binding it no longer has.
        lock (session.Gate) {
            if (session.IsClosing ||
                !ReferenceEquals(session.Handle, handle) ||
                !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                !ReferenceEquals(session.BoundSource, origin.Source)) {
                return;
            }
        }

        // Four refusal outcomes: held elsewhere suggests a steal; a refused steal with a known
        // holder reports the stop as unconfirmed; a pending, refused or unconfirmed release names
        // the address as an interlock; anything else is a plain refusal.
        if (!result.Accepted || result.Custody is null) {
            if (result.Held) {
                EnqueueLine(session, WiThrottleProtocol.MakeStealNeededLine(command.ThrottleKey, command.LocoKey));
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeInfoLine(
                        "RenvaTor: " + command.LocoKey + " is on another throttle (" +
                        DescribeHolder(result.Holder) + "). Steal it to stop the train and take it over."));
            }
            else if (steal && result.Holder is not null && result.Reason != "hosted_cab_held") {
                // The holder's stop was not confirmed, which is a refusal of the takeover rather than
                // a suggestion to steal: the grant stayed with its owner and its train keeps running.
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine(
                        "RenvaTor: " + command.LocoKey + " was not taken over, the stop of the train is not confirmed (" +
                        (result.Reason ?? "hosted_cab_release_unconfirmed") + ")"));
            }
            else if (result.Reason is "hosted_cab_release_pending" or "hosted_cab_release_refused" or "hosted_cab_release_unconfirmed") {
                // The previous operator's stop has not been confirmed; name the address, so the
                // message reads as an interlock rather than a refused throttle.
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine(
                        "RenvaTor: " + WiThrottleProtocol.EncodeAddressToken(command.Address) +
                        " is not available yet, the stop from the last operator is not confirmed"));
            }
            else {
                // A null reason falls back to hosted_cab_held.
                RefuseToClient(session, result.Reason ?? "hosted_cab_held", command.LocoKey);
            }

            return;
        }

        // The binding is checked again before recording the dial, because it can change between
        // the reply check above and this lock.
        lock (session.Gate) {
            if (session.IsClosing ||
                !ReferenceEquals(session.Handle, handle) ||
                !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                !ReferenceEquals(session.BoundSource, origin.Source)) {
                return;
            }

            if (!session.Throttles.TryGetValue(command.ThrottleKey, out var dials)) {
                dials = new Dictionary<int, DialHold>();
                session.Throttles[command.ThrottleKey] = dials;
            }

            // A second acquire of the same address on the same key replaces that dial's LocoKey
            // and custody token. Clearing NotHeldTold lets a later not-acquired refusal be told
            // again.
            dials[command.Address] = new DialHold(command.LocoKey, result.Custody);
            session.NotHeldTold.Remove((command.ThrottleKey, command.LocoKey));
        }

        // Only a steal that displaced a named holder notifies that holder's connections. Item5 is
        // the taker's device name.
        if (steal && result.Holder is { } previous) {
            // The displaced throttle loses the dial it was holding and is told so.
            NotifyTakenOver(previous, command.Address, handle, identity.Item5, command.LocoKey);
        }

        // The grant lines go out after the dial is recorded, so the confirmed-state tick and the
        // grant agree on what is held.
        GrantAddress(session, command.ThrottleKey, command.Address, command.LocoKey, origin.Owner);
    }

    // The losing client may send no release at all, so the dial is removed for it from here and
    // told so on its own throttle.
    private void NotifyTakenOver(
        HostedCabHolderIdentity previous, int address, HostedCabClientHandle taker, string takerName, string takerLocoKey) {
        // Matches connections by the holder's client identity, and every match loses the address
        // on all its throttle keys.
        ClientSession[] clientsNow;
        lock (gate) {
            clientsNow = clients.ToArray();
        }

        // A taker with no device name is shown by its HU.
        var name = takerName.Length != 0 ? takerName : taker.Hu;
        foreach (var client in clientsNow) {
            var dialsLost = new List<(char ThrottleKey, string LocoKey)>();
            lock (client.Gate) {
                if (client.IsClosing ||
                    client.Handle is not { } held || held.Identity != previous.ClientIdentity) {
                    continue;
                }

                foreach (var state in client.Throttles) {
                    if (state.Value.TryGetValue(address, out var dial)) {
                        dialsLost.Add((state.Key, dial.LocoKey));
                    }
                }

                // The address is dropped for every throttle key under the same lock that collected
                // the lost dials.
                RemoveAddressLocked(client, address);
            }

            foreach (var lost in dialsLost) {
                EnqueueLine(client, WiThrottleProtocol.MakeThrottleRemovedLine(lost.ThrottleKey, lost.LocoKey));
            }

            // The alert goes to every matching connection, even one that had no dial for the
            // address.
            EnqueueLine(
                client,
                WiThrottleProtocol.MakeAlertLine(
                    "RenvaTor: " + takerLocoKey + " was taken over by " + name +
                    ". The train was stopped first."));
        }
    }

    /// <summary>
    /// Prefers the device name of a connection whose handle matches the holder. Falls back to the
    /// holder's HU, or "another device" when there is no holder.
    /// </summary>
    private string DescribeHolder(HostedCabHolderIdentity? holder) {
        if (holder is null) {
            return "another device";
        }

        ClientSession[] snapshot;
        lock (gate) {
            snapshot = clients.ToArray();
        }

        foreach (var session in snapshot) {
            lock (session.Gate) {
                if (session.Handle is { } held && held.Identity == holder.ClientIdentity && session.DeviceName.Length != 0) {
                    return session.DeviceName;
                }
            }
        }

        // A holder without a named connection here falls back to its HU instead of pretending a
        // name that was never bound to this connection.
        return holder.Hu;
    }

    // At most one hosted client per HU. An earlier connection with the same HU loses, leaving the
    // later one as the single owner, since a throttle device reconnects under the identity the
    // operator already chose.
    private async Task ReplaceEarlierConnectionsAsync(ClientSession session, string hu) {
        // An empty HU, or the connection's own generated one, never closes another connection.
        if (hu.Length == 0 || hu == session.ConnectionHu) {
            // A connection's own generated identity is never a duplicate of another connection.
            return;
        }

        ClientSession[] others;
        lock (gate) {
            others = clients.Where(row => !ReferenceEquals(row, session)).ToArray();
        }

        // Every other connection with the same HU is closed in turn, and each is awaited before
        // the next.
        foreach (var other in others) {
            var same = false;
            lock (other.Gate) {
                same = other.Hu == hu;
            }

            if (!same) {
                continue;
            }

            // RequestClose stops that connection's I/O, and CloseClientAsync retires its hosted
            // client. That read loop's finally calls CloseClientAsync too, and waits for the same
            // retirement.
            RequestClose(other);
            try {
                await CloseClientAsync(other, true).ConfigureAwait(false);
            }
            catch (Exception) {
                // A socket that will not die still must stop owning the cab.
            }

            // Waiting for the old read loop means it has stopped before this connection opens its
            // own client.
            if (other.ReadTask is { } oldRead) {
                try {
                    await oldRead.ConfigureAwait(false);
                }
                catch (Exception) {
                }
            }
        }
    }

    /// <summary>
    /// Releases the dials that the command names on one throttle key. Each is dropped from the
    /// session only after the owner confirms its release.
    /// </summary>
    private async Task ReleaseDialAsync(ClientSession session, WiThrottleClientCommand command, HostedInboundOrigin origin) {
        var identity = session.SnapshotIdentity();
        var throttles = session.SnapshotThrottles();
        // For all, every address held on that throttle key, for example T holding 3 and 17 gives
        // both. Otherwise just the named address, if that key holds it.
        var targets = ResolveTargets(throttles, command);
        if (targets.Count == 0) {
            // Already released; there is nothing to confirm.
            return;
        }

        foreach (var address in targets) {
            if (!TryGetDial(throttles, command.ThrottleKey, address, out var dial)) {
                continue;
            }

            if (origin.Owner is null || origin.Source is null ||
                !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
                identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
                RefuseToClient(session, "withrottle_layout_not_mounted", dial.LocoKey);
                continue;
            }

            var handle = identity.Item2!;
            HostedCabReleaseResult result;
            try {
                // The release is keyed by this dial's custody token and throttle key. An exception
                // counts as unconfirmed.
                result = await origin.Owner.ReleaseHostedCabDialAsync(origin.Source, handle, dial.Token, command.ThrottleKey.ToString())
                    .ConfigureAwait(false);
            }
            catch (Exception) {
                result = HostedCabReleaseResult.Refuse("hosted_cab_release_unconfirmed");
            }

            // If the owner or source changed, the remaining targets are abandoned and no reply is
            // sent.
            if (!OwnerStill(origin.Owner, origin.Source)) {
                return;
            }

            // The grant is dropped for publication ONLY once its release is confirmed. An
            // unconfirmed one keeps it, so the real custody map and this client's display stay
            // consistent and a second throttle is refused rather than handed a train still moving at
            // its old speed.
            lock (session.Gate) {
                if (session.IsClosing ||
                    !ReferenceEquals(session.Handle, handle) ||
                    !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                    !ReferenceEquals(session.BoundSource, origin.Source)) {
                    return;
                }

                if (result.Accepted) {
                    // Only this throttle key loses the address. Published state stays while
                    // another key still holds it.
                    RemoveDialLocked(session, command.ThrottleKey, address);
                }
            }

            if (!result.Accepted) {
                // Never silent: the stop is unconfirmed and the train may still be moving, which is
                // exactly what the operator has to hear about rather than find out by walking over.
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine(
                        "RenvaTor: " + dial.LocoKey + " release unconfirmed (" +
                        (result.Reason ?? "hosted_cab_release_unconfirmed") + ")"));
                continue;
            }

            // The removed line goes out only after a confirmed release.
            EnqueueLine(session, WiThrottleProtocol.MakeThrottleRemovedLine(command.ThrottleKey, dial.LocoKey));
        }
    }

    /// <summary>
    /// Runs an action on the dials the command resolves to. An emergency stop is sent to
    /// EmergencyStopAsync before any held check.
    /// </summary>
    private async Task HandleActionAsync(ClientSession session, WiThrottleClientCommand command, HostedInboundOrigin origin) {
        var throttles = session.SnapshotThrottles();
        var targets = ResolveTargets(throttles, command);
        // A negative velocity counts as an emergency stop, so it is tried even when this throttle
        // holds nothing.
        if (command.Action is WiThrottleProtocolActionKind.EmergencyStop ||
            (command.Action == WiThrottleProtocolActionKind.Velocity && command.IntValue < 0)) {
            await EmergencyStopAsync(session, command, targets, origin).ConfigureAwait(false);
            return;
        }

        if (targets.Count == 0) {
            // Nothing held on an all command is simply ignored.
            if (command.LocoKeyIsAll) {
                return;
            }

            bool firstTime;
            lock (session.Gate) {
                // Add returns false for a pair already recorded, so the refusal below is sent once
                // per throttle key and LocoKey.
                firstTime = session.NotHeldTold.Add((command.ThrottleKey, command.LocoKey));
            }

            // Each throttle is told once per address; a repeated refusal of the same sentence is
            // only noise.
            if (firstTime) {
                RefuseToClient(
                    session,
                    "withrottle_address_not_acquired_on_this_throttle",
                    command.LocoKey);
            }

            return;
        }
        var identity = session.SnapshotIdentity();
        if (identity.Item1.Length == 0) {
            RefuseToClient(session, "withrottle_device_id_required_before_control", "send HU<device id> first");
            return;
        }

        if (origin.Owner is null || origin.Source is null ||
            !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
            identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", command.LocoKey);
            return;
        }

        // Actions apply per held address. An address missing from the throttles snapshot is
        // skipped.
        foreach (var address in targets) {
            if (!TryGetDial(throttles, command.ThrottleKey, address, out var dial)) {
                continue;
            }

            switch (command.Action) {
                case WiThrottleProtocolActionKind.Velocity:
                    // The client's wire speed is decoded before it goes into the input history,
                    // while Idle below passes 0 straight through.
                    PublishCabEvent(session, address, WiThrottleProtocol.DecodeWireSpeed(command.IntValue), null, null, origin);
                    break;
                case WiThrottleProtocolActionKind.Direction:
                    PublishCabEvent(session, address, null, command.BoolValue, null, origin);
                    break;
                case WiThrottleProtocolActionKind.Idle:
                    PublishCabEvent(session, address, 0, null, null, origin);
                    break;
                case WiThrottleProtocolActionKind.Function:
                    // Key and ForceState differ only in the action kind handed to
                    // CabInputFunctionAction. The function number and value come from the command.
                    PublishCabEvent(session, address, null, null, new CabInputFunctionAction(command.IntValue, CabInputFunctionActionKind.Key, command.BoolValue), origin);
                    break;
                case WiThrottleProtocolActionKind.ForceFunction:
                    PublishCabEvent(session, address, null, null, new CabInputFunctionAction(command.IntValue, CabInputFunctionActionKind.ForceState, command.BoolValue), origin);
                    break;
                case WiThrottleProtocolActionKind.QuerySpeed:
                    QueryMotion(session, command.ThrottleKey, address, dial.LocoKey, true, origin);
                    break;
                case WiThrottleProtocolActionKind.QueryDirection:
                    QueryMotion(session, command.ThrottleKey, address, dial.LocoKey, false, origin);
                    break;
                case WiThrottleProtocolActionKind.SpeedStepMode:
                    // There is one step mode for a published grant. Engine Driver sends this
                    // automatically; echo the single 128-step confirmation instead of refusing setup.
                    if (command.IntValue != SpeedStepMode128) {
                        InformClient(session, "withrottle_speed_step_mode_unsupported", dial.LocoKey);
                    }
                    EnqueueLine(session, WiThrottleProtocol.MakeSpeedStepModeNotification(
                        command.ThrottleKey,
                        dial.LocoKey,
                        SpeedStepMode128));
                    break;
                case WiThrottleProtocolActionKind.QuerySpeedStepMode:
                    EnqueueLine(session, WiThrottleProtocol.MakeSpeedStepModeNotification(
                        command.ThrottleKey,
                        dial.LocoKey,
                        SpeedStepMode128));
                    break;
                case WiThrottleProtocolActionKind.QueryMomentary:
                    QueryMomentary(session, command.ThrottleKey, address, dial.LocoKey, origin);
                    break;
                case WiThrottleProtocolActionKind.Release:
                case WiThrottleProtocolActionKind.Dispatch:
                case WiThrottleProtocolActionKind.Quit:
                    // Clients sometimes use these as a stop-and-free-address convenience. Treat them
                    // as exactly the selected dial's confirmed release.
                    await ReleaseDialAsync(
                            session,
                            command with {
                                Kind = WiThrottleProtocolCommandKind.MultiThrottleRemove,
                                LocoKey = dial.LocoKey,
                                LocoKeyIsAll = false,
                                Address = address
                            },
                            origin)
                        .ConfigureAwait(false);
                    break;
                case WiThrottleProtocolActionKind.Momentary:
                case WiThrottleProtocolActionKind.ConsistLead:
                    // Momentary and consist-lead changes are answered with an info line and are
                    // not applied.
                    InformClient(
                        session,
                        "withrottle_property_is_authored_by_the_layout",
                        dial.LocoKey);
                    break;
            }
        }
    }

    /// <summary>
    /// Sends an emergency stop for each target address through the owner and reports each result. A
    /// change of owner or binding ends the loop without a reply.
    /// </summary>
    private async Task EmergencyStopAsync(
        ClientSession session,
        WiThrottleClientCommand command,
        List<int> held,
        HostedInboundOrigin origin) {
        var identity = session.SnapshotIdentity();
        if (identity.Item1.Length == 0) {
            RefuseToClient(session, "withrottle_device_id_required_before_control", "send HU<device id> first");
            return;
        }

        if (origin.Owner is null || origin.Source is null ||
            !ReferenceEquals(identity.Item3, origin.Owner) || !ReferenceEquals(identity.Item4, origin.Source) ||
            identity.Item2 is null || identity.Item2.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", command.LocoKey);
            return;
        }

        var handle = identity.Item2!;
        // A plain X addresses whatever the client believes it drives; a stop of all is every
        // address this client holds.
        var addresses = new List<int>(held);
        if (addresses.Count == 0 && !command.LocoKeyIsAll) {
            addresses.Add(command.Address);
        }

        if (addresses.Count == 0) {
            return;
        }

        var throttles = session.SnapshotThrottles();
        foreach (var address in addresses) {
            var resolved = TryGetDial(throttles, command.ThrottleKey, address, out var dial);
            // A dial found on this throttle key gives its own LocoKey, and otherwise the command's
            // key is used in replies.
            var locoKey = resolved ? dial!.LocoKey : command.LocoKey;
            HostedCabStopResult result;
            try {
                // Each address is stopped separately, so one refusal does not stop the loop. An
                // exception counts as unresolved.
                result = await origin.Owner.StopHostedCabEmergencyAsync(origin.Source, handle, address).ConfigureAwait(false);
            }
            catch (Exception) {
                result = HostedCabStopResult.Refuse("hosted_cab_stop_unresolved");
            }

            if (!OwnerStill(origin.Owner, origin.Source)) {
                return;
            }

            lock (session.Gate) {
                if (!ReferenceEquals(session.Handle, handle) ||
                    !ReferenceEquals(session.BoundOwner, origin.Owner) ||
                    !ReferenceEquals(session.BoundSource, origin.Source)) {
                    return;
                }
            }

            // An accepted stop sends speed 0 and a confirmation, and stores wire speed 0 so the
            // next confirmed-state tick compares against what was just sent.
            if (result.Accepted) {
                EnqueueLine(session, WiThrottleProtocol.MakeSpeedNotification(command.ThrottleKey, locoKey, 0));
                EnqueueLine(session, WiThrottleProtocol.MakeInfoLine("RenvaTor: " + locoKey + " stopped, confirmed"));
                lock (session.Gate) {
                    if (session.Published.TryGetValue(address, out var state)) {
                        state.WireSpeed = 0;
                    }
                }
            }
            else {
                // A refused stop is always reported as an alert, with "no verdict available" when
                // no reason came back.
                EnqueueLine(
                    session,
                    WiThrottleProtocol.MakeAlertLine(
                        "RenvaTor: EMERGENCY STOP of " + locoKey + " is UNCONFIRMED (" +
                        (result.Reason ?? "no verdict available") + ")"));
            }
        }
    }

    /// <summary>
    /// Lists the lead decoder's macro functions by label, or by role when the label is blank. One
    /// macro labeled Horn gives "RenvaTor: Horn runs a macro, so a WiThrottle key cannot switch
    /// it." Returns null when there are none.
    /// </summary>
    internal static string? MacroFunctionsNotice(HostedCabDecoderFunctions functions) {
        var leadDecoder = functions.LeadDecoder;
        var macrolabels = leadDecoder is null
            ? ImmutableArray<RuntimeDecoderFunctionMacro>.Empty
            : leadDecoder.FunctionMacros;
        if (macrolabels.IsDefaultOrEmpty) {
            return null;
        }

        var what = string.Join(", ", macrolabels.Select(row => string.IsNullOrWhiteSpace(row.Label) ? row.Role : row.Label.Trim()));
        return "RenvaTor: " + what + (macrolabels.Length == 1 ? " runs a macro" : " run macros") +
            ", so a WiThrottle key cannot switch " + (macrolabels.Length == 1 ? "it" : "them") +
            ". Use the RenvaTor cab panel, or a phone or web throttle.";
    }

    /// <summary>
    /// Sends the grant in this order: added, labels, macro notice, functions, speed, direction,
    /// then step mode. It seeds PublishedThrottleState with the same values first, so the next tick
    /// does not send them again.
    /// </summary>
    private void GrantAddress(ClientSession session, char throttleKey, int address, string locoKey, IWiThrottleHostedOwner current) {
        EnqueueLine(session, WiThrottleProtocol.MakeThrottleAddedLine(throttleKey, locoKey));
        // The function labels and the confirmed state follow the grant directly, so the state
        // travels with the dial instead of trailing in behind it.
        var captured = current.CaptureHostedCabProjection(address);
        // If the projection is refused, only the added line and the step mode are sent, and the
        // confirmed-state ticks fill in the rest later.
        if (captured is { Accepted: true, Projection: { } projection }) {
            if (FunctionLabels(projection.DecoderFunctions) is { } labels) {
                EnqueueLine(session, WiThrottleProtocol.MakeFunctionLabelsLine(throttleKey, locoKey, labels));
            }

            if (MacroFunctionsNotice(projection.DecoderFunctions) is { } notice) {
                EnqueueLine(session, WiThrottleProtocol.MakeInfoLine(notice));
            }

            var functions = projection.ConfirmedFunctions;
            var motion = projection.AppliedMotion;
            // Seeding under the session gate. The function edge stream and sequence are adopted,
            // so older edges are not replayed afterwards.
            lock (session.Gate) {
                if (!session.Published.TryGetValue(address, out var state)) {
                    state = new PublishedThrottleState();
                    session.Published[address] = state;
                }

                for (var number = 0; number <= 31; number++) {
                    var mask = 1u << number;
                    if ((functions.Known & mask) == 0) {
                        continue;
                    }

                    state.Functions[number] = (functions.Bits & mask) != 0;
                }

                state.EdgeStream = functions.Edges.Stream;
                state.EdgeSequence = functions.Edges.Latest;
                if (motion is { SpeedKnown: true, Uncertain: false }) {
                    state.WireSpeed = WiThrottleProtocol.EncodeWireSpeed(motion.AppliedSpeedStep);
                }

                if (motion is { DirectionKnown: true, Uncertain: false }) {
                    state.Forward = motion.AppliedForward;
                }
            }

            // Every known function is sent, whatever the client may have shown before.
            for (var number = 0; number <= 31; number++) {
                var mask = 1u << number;
                if ((functions.Known & mask) != 0) {
                    EnqueueLine(session, WiThrottleProtocol.MakeFunctionNotification(
                        throttleKey,
                        locoKey,
                        number,
                        (functions.Bits & mask) != 0));
                }
            }

            // An unknown or uncertain speed or direction is not sent at all.
            if (motion is { SpeedKnown: true, Uncertain: false }) {
                EnqueueLine(session, WiThrottleProtocol.MakeSpeedNotification(
                    throttleKey,
                    locoKey,
                    WiThrottleProtocol.EncodeWireSpeed(motion.AppliedSpeedStep)));
            }

            if (motion is { DirectionKnown: true, Uncertain: false }) {
                EnqueueLine(session, WiThrottleProtocol.MakeDirectionNotification(throttleKey, locoKey, motion.AppliedForward));
            }
        }

        // Step mode is always 128 and always sent, even when no projection was available.
        EnqueueLine(session, WiThrottleProtocol.MakeSpeedStepModeNotification(
            throttleKey,
            locoKey,
            SpeedStepMode128));
    }

    // A speed or direction query answers from this cab's own projection; an unknown or uncertain
    // value is refused rather than guessed.
    private void QueryMotion(ClientSession session, char throttleKey, int address, string locoKey, bool speed, HostedInboundOrigin origin) {
        // The stamped origin must still be current, or the query is answered as not mounted rather
        // than from an owner that is no longer current.
        if (origin.Owner is null || origin.Source is null || !InboundOriginCurrent(origin)) {
            RefuseToClient(session, "withrottle_layout_not_mounted", locoKey);
            return;
        }

        var projectionResult = origin.Owner.CaptureHostedCabProjection(address);
        if (!projectionResult.Accepted || projectionResult.Projection is not { } projection) {
            RefuseToClient(session, projectionResult.Reason ?? "withrottle_train_state_unavailable", locoKey);
            return;
        }

        var motion = projection.AppliedMotion;
        if (speed) {
            // Speed and direction are checked separately, but either one being uncertain refuses
            // the query.
            if (!motion.SpeedKnown || motion.Uncertain) {
                RefuseToClient(session, "withrottle_train_state_unavailable", locoKey);
                return;
            }

            EnqueueLine(session, WiThrottleProtocol.MakeSpeedNotification(
                throttleKey,
                locoKey,
                WiThrottleProtocol.EncodeWireSpeed(motion.AppliedSpeedStep)));
        }
        else {
            if (!motion.DirectionKnown || motion.Uncertain) {
                RefuseToClient(session, "withrottle_train_state_unavailable", locoKey);
                return;
            }

            EnqueueLine(session, WiThrottleProtocol.MakeDirectionNotification(throttleKey, locoKey, motion.AppliedForward));
        }
    }

    // Admits a cab event only while the listener, the inbound tenure, and the registered
    // owner/source pair remain current, then publishes it to the bounded input history.
    private void PublishCabEvent(
        ClientSession session, int address, int? speed, bool? forward, CabInputFunctionAction? function, HostedInboundOrigin origin) {
        // Admits a cab event only while the listener, the tenure and the owner and source pair all
        // match the frame's origin, and then publishes it to the bounded history.
        HostedCabClientHandle? handle;
        Guid capturedConnectionEpoch;
        SourceTenureProof? capturedConnectionProof;
        bool accepted;
        lock (gate) {
            // Each condition is read under one listener lock: admission open, listening, socket
            // held, a valid connection proof, and an origin matching the current input tenure,
            // owner and source.
            accepted = admitting && phase == WiThrottleListenerPhase.Listening && !listenerReleased &&
                       connectionProof is { IsValid: true } &&
                       origin.InputProof is { IsValid: true } &&
                       origin.InputEpoch == inputEpoch &&
                       ReferenceEquals(origin.InputProof, inputProof) &&
                       ReferenceEquals(origin.Owner, owner) &&
                       ReferenceEquals(origin.Source, source);
            capturedConnectionEpoch = connectionEpoch;
            capturedConnectionProof = connectionProof;
        }

        // The handle is read under the session gate alone, so the two gates are never held at once
        // here.
        lock (session.Gate) {
            handle = session.Handle;
        }

        // A missing handle, a retired client proof or a handle from another source is refused in
        // the same way as a closed tenure.
        if (!accepted ||
            origin.Source is null || handle is null ||
            handle.ClientProof is not { IsValid: true } ||
            handle.SourceIdentity != origin.Source.Identity) {
            RefuseToClient(session, "withrottle_layout_not_mounted", WiThrottleProtocol.EncodeAddressToken(address));
            return;
        }

        // The event carries the epochs and proofs captured above, the handle's tenure and HU, and
        // the address. The literal zeros are passed as given.
        var cabEvent = new CabInputEvent(
            connectionId, capturedConnectionEpoch, origin.InputEpoch, handle.ClientTenureId, 0, handle.Hu,
            address, CabInputAttribution.Attributed, speed, forward, 0, 0) {
            ConnectionProof = capturedConnectionProof,
            InputProof = origin.InputProof,
            ClientProof = handle.ClientProof,
            FunctionAction = function
        };
        // Epoch fencing belongs to the shared bounded history object, queried under its own gate.
        try {
            // The history repeats its own epoch check, and InvalidDataException means the tenure
            // changed after the check above.
            history.Publish(cabEvent, capturedConnectionEpoch, origin.InputEpoch);
        }
        catch (InvalidDataException) {
            // A concurrent source replacement is an ordinary fenced publication refusal.
            RefuseToClient(session, "withrottle_input_tenure_changed", WiThrottleProtocol.EncodeAddressToken(address));
        }
    }

    // Client-facing and diagnostic failure lines never interpolate an exception's message,
    // which can carry a filesystem path that names the operator's account.
    private static List<int> ResolveTargets(
        Dictionary<char, Dictionary<int, DialHold>> throttles, WiThrottleClientCommand command) {
        // Example: throttle T holding 3 and 17 gives [3, 17] for all, [3] for address 3, and []
        // for address 5 or an unknown key.
        var addresses = new List<int>();
        if (command.LocoKeyIsAll) {
            if (throttles.TryGetValue(command.ThrottleKey, out var dials)) {
                addresses.AddRange(dials.Keys);
            }

            return addresses;
        }

        if (throttles.TryGetValue(command.ThrottleKey, out var dialsForThrottle) &&
            dialsForThrottle.ContainsKey(command.Address)) {
            addresses.Add(command.Address);
        }

        return addresses;
    }

    private static bool TryGetDial(
        Dictionary<char, Dictionary<int, DialHold>> throttles, char throttleKey, int address, out DialHold? dial) {
        // A throttle key that is present but does not hold the address returns false with a null
        // dial.
        if (throttles.TryGetValue(throttleKey, out var byAddress) && byAddress.TryGetValue(address, out dial)) {
            return true;
        }

        dial = null;
        return false;
    }

    /// <summary>
    /// The caller holds session.Gate. An unknown throttle key changes nothing.
    /// </summary>
    private static void RemoveDialLocked(ClientSession session, char throttleKey, int address) {
        if (!session.Throttles.TryGetValue(throttleKey, out var dials)) {
            return;
        }

        dials.Remove(address);
        if (dials.Count == 0) {
            session.Throttles.Remove(throttleKey);
        }

        // Published state is dropped only once no key holds the address. With 3 held on T and S,
        // removing T keeps Published[3].
        if (session.Throttles.Values.All(row => !row.ContainsKey(address))) {
            session.Published.Remove(address);
        }
    }

    // The momentary map is what the lead decoder reports in its function labels.
    private void QueryMomentary(ClientSession session, char throttleKey, int address, string locoKey, HostedInboundOrigin origin) {
        // Prefers the decoder's own unavailable reason over the generic token.
        static string Unavailable(HostedCabProjectionResult result) =>
            result.Projection?.DecoderFunctions.UnavailableReason ??
            "withrottle_train_state_unavailable";

        if (origin.Owner is null || origin.Source is null || !InboundOriginCurrent(origin)) {
            RefuseToClient(session, "withrottle_layout_not_mounted", locoKey);
            return;
        }

        var projectionResult = origin.Owner.CaptureHostedCabProjection(address);
        // Momentary flags are answered only from a present, available function catalog, and
        // otherwise the query is refused with a reason.
        if (!projectionResult.Accepted || projectionResult.Projection is not { } projection ||
            !projection.DecoderFunctions.CatalogPresent ||
            projection.DecoderFunctions.UnavailableReason is not null) {
            RefuseToClient(session, projectionResult.Reason ?? Unavailable(projectionResult), locoKey);
            return;
        }

        var reportedMomentary = new Dictionary<int, bool>();
        var leadDecoder = projection.DecoderFunctions.LeadDecoder;
        var labels = leadDecoder is null
            ? default(ImmutableArray<RuntimeDecoderFunctionLabel>)
            : leadDecoder.FunctionLabels;
        // A default array means there is no lead decoder. Its entries outside 0 to 31 are ignored.
        if (!labels.IsDefault) {
            foreach (var row in labels) {
                if (row.Number is >= 0 and <= 31) {
                    reportedMomentary[row.Number] = row.Momentary;
                }
            }
        }

        // Acknowledge at least the F0 through F28 cab range, but never omit a known higher number.
        var through = reportedMomentary.Count == 0
            ? 28
            : Math.Max(28, reportedMomentary.Keys.Max());
        for (var number = 0; number <= through; number++) {
            EnqueueLine(session, WiThrottleProtocol.MakeMomentaryNotification(
                throttleKey,
                locoKey,
                number,
                reportedMomentary.GetValueOrDefault(number)));
        }
    }

    // Protocol conformance answers what it refuses, on the character the client sent, in words the
    // client can surface.
    private void InformClient(ClientSession session, string token, string context) {
        // Same layout as RefuseToClient but sent as an info line, for answers that are not
        // failures.
        EnqueueLine(
            session,
            WiThrottleProtocol.MakeInfoLine(
                context.Length == 0 ? "RenvaTor: " + token : "RenvaTor: " + token + " (" + context + ")"));
    }

    private void RefuseToClient(ClientSession session, string token, string context) {
        // An empty context leaves off the parenthesized part.
        var detail = context.Length == 0 ? "RenvaTor: " + token : "RenvaTor: " + token + " (" + context + ")";
        EnqueueLine(session, WiThrottleProtocol.MakeAlertLine(detail));
    }

    // The labels arrive explicitly numbered, so the wire's sequential slots are rebuilt with
    // empty filler rather than shifting every label after a gap into the wrong button.
    private static IReadOnlyList<string>? FunctionLabels(HostedCabDecoderFunctions decoder) {
        // Null means no labels line is sent at all, while an empty list sends an empty labels
        // line.
        if (!decoder.CatalogPresent || decoder.UnavailableReason is not null) {
            return null;
        }
        if (decoder.LeadDecoder is null) {
            // A catalog without a lead decoder has no labels to offer.
            return [];
        }

        // Only numbers up to 31 set the length. Labels 0, 2 and 5 give six slots: the three labels
        // plus empty strings at 1, 3 and 4.
        var highest = -1;
        foreach (var label in decoder.LeadDecoder.FunctionLabels) {
            if (label.Number > highest && label.Number <= 31) {
                highest = label.Number;
            }
        }

        if (highest < 0) {
            return [];
        }

        var labels = new string[highest + 1];
        Array.Fill(labels, "");
        foreach (var label in decoder.LeadDecoder.FunctionLabels) {
            // The unsigned cast also rejects negative numbers.
            if ((uint)label.Number < (uint)labels.Length) {
                labels[label.Number] = label.Label;
            }
        }

        return labels;
    }

    // Rule notices about a held address are told once each, and only while this client still
    // holds the address under the same custody token.
    private void PublishRuleNotifications(IWiThrottleHostedOwner current, ClientSession session, int address) {
        // Only an owner of this concrete type offers rule notices, and with any other owner
        // nothing is sent.
        if (current is not NativePhysicalStartupOwner startupOwner) {
            return;
        }

        HostedCabSourceHandle? boundSource;
        HostedCabClientHandle? handle;
        HostedCabCustodyToken? token;
        lock (session.Gate) {
            if (session.IsClosing || !ReferenceEquals(session.BoundOwner, current)) {
                return;
            }

            boundSource = session.BoundSource;
            handle = session.Handle;
            // Takes the first dial found for the address across throttle keys. Its custody token
            // selects which notices apply.
            token = session.Throttles.Values
                .SelectMany(row => row)
                .FirstOrDefault(row => row.Key == address)
                .Value?.Token;
        }

        if (boundSource is null || handle is null || token is null) {
            return;
        }

        var notices = startupOwner.CaptureHostedRuleNotices(boundSource, handle, token);
        foreach (var notice in notices) {
            lock (session.Gate) {
                // Before each notice, the session's binding and the address's token are checked
                // again. Any change ends the loop.
                if (session.IsClosing ||
                    !ReferenceEquals(session.BoundOwner, current) ||
                    session.Handle != handle ||
                    !session.Throttles.Values.Any(row => row.TryGetValue(address, out var dial) && dial.Token == token)) {
                    break;
                }

                if (!session.Published.TryGetValue(address, out var state)) {
                    state = new PublishedThrottleState();
                    session.Published[address] = state;
                }

                var key = (notice.SessionId, notice.OccurrenceId);
                // A notice is keyed by session and occurrence, so each is told once per address.
                if (state.RuleNotices.Contains(key)) {
                    continue;
                }

                EnqueueLine(
                    session,
                    notice.Severity == "Critical"
                        ? WiThrottleProtocol.MakeAlertLine("RenvaTor: " + notice.Text)
                        : WiThrottleProtocol.MakeInfoLine("RenvaTor: " + notice.Text));
                state.RuleNotices.Add(key);
                // Past 64 entries, keys for notices no longer reported are pruned. Keys still
                // current stay, so they are not told again.
                if (state.RuleNotices.Count > 64) {
                    state.RuleNotices.IntersectWith(notices.Select(row => (row.SessionId, row.OccurrenceId)));
                }
            }
        }
    }
}
