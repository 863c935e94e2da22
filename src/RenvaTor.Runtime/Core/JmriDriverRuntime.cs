using System.Buffers;
using System.Collections.Immutable;
using System.Net.WebSockets;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>The driver behind one JMRI web server, spoken in JMRI's JSON protocol over a WebSocket.
/// This connection drives a layout through that server: every sensor and every turnout in the
/// connection's system prefix, the throttles it acquires and the track power.
///
/// The driver takes the system prefix from the row when one is configured and otherwise from the
/// server's own power answer, then enumerates every object of each type and subscribes to it. Requests
/// go out as JSON, one object per WebSocket message, through a bounded window of outstanding questions.
///
/// Throttles follow JMRI's model: a client requests a throttle on an address, the server answers, and
/// only then is speed and function traffic for that address sent. Sessions may be shared with other
/// clients, so a write for an address whose throttle has not been granted is held rather than sent.</summary>
internal sealed class JmriDriverRuntime : IHardwareDriverRuntime
{
    // The default keep-alive when a server's hello names none.
    internal const int DefaultHeartbeatMilliseconds = 13_500;
    // The hello's advised keep-alive is used only inside this band.
    internal const int MinimumHeartbeatMilliseconds = 1_000;
    internal const int MaximumHeartbeatMilliseconds = 120_000;
    // Keep-alives left unanswered before the connection faults.
    internal const int MissedHeartbeatLimit = 3;
    // Requests on the wire at once; the census is sent through this window rather than all at once.
    internal const int MaximumOutstanding = 16;
    // A layout holds hundreds of turnouts; this bounds the answers held against theirs.
    internal const int MaximumTurnoutWrites = 128;
    // Questions queued behind a full window in one enumeration.
    internal const int MaximumQuestions = 8192;
    // Locomotive writes held behind a throttle the server has not yet granted.
    internal const int MaximumHeldWrites = 128;
    internal const int CabHistory = 512;
    internal const int ReceiveBuffer = 1024 * 1024;
    // How long a request may wait for its answer.
    internal static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(5);
    // Answers that arrive within this window of an interrogation are counted against it.
    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;
    // A connection that does not answer is not connected. Ten seconds exceeds every observed handshake.
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    // An empty layout answers inside this window without ever speaking, so readiness is a settlement
    // rather than the first traffic.
    internal static readonly TimeSpan EstablishWindow = TimeSpan.FromSeconds(8);

    // JMRI's JSON message types. Case is significant: this client writes the lowercase forms.
    private const string KindHello = "hello";
    private const string KindPower = "power";
    private const string KindSensorList = "sensor_list";
    private const string KindTurnoutList = "turnout_list";
    private const string KindSensor = "sensor";
    private const string KindTurnout = "turnout";
    // The question kind of a throttle status request.
    private const string KindWrite = "write";

    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    private readonly string host;
    private readonly int port;
    private readonly string configuredPrefix;

    public Guid ConnectionId { get; }
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Queue<Question> questions = new();
    private readonly Dictionary<int, Question> outstanding = new();
    private readonly Dictionary<int, bool> sensors = new();
    private readonly Dictionary<int, TurnoutPosition> turnouts = new();
    // Object names already subscribed, so a census and a list do not subscribe twice.
    private readonly HashSet<string> subscribed = new(StringComparer.Ordinal);
    private readonly Dictionary<int, (string Name, IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> Targets, long AcceptedAt)> turnoutWrites = new();
    private readonly Dictionary<int, Locomotive> locomotives = new();
    private readonly Dictionary<int, int> throttleClients = new();
    private readonly HashSet<int> acquiring = new();
    private readonly Dictionary<int, long> acquiringSince = new();
    private readonly HashSet<int> commandedMotion = new();
    private readonly Dictionary<int, long> addressStopEpochs = new();
    private readonly List<HeldWrite> held = [];
    private readonly List<LocoNetSlotObservation> cab = [];
    private long nextRequest = 1;
    private long firstRetainedCab = 1;
    private int heartbeat = DefaultHeartbeatMilliseconds;
    // What the server announced about itself; all three stay empty until a hello arrives.
    private string application = "";
    private string protocolVersion = "";
    private string railroad = "";
    // The system prefix that sensors and turnouts are addressed with: the row's value while one is
    // set, and the value the server announces otherwise.
    private string prefix = "";
    private int started;
    private int phase = (int)LocoNetConnectionPhase.Disconnected;
    private int nativeWriteDepth;
    private string? reason;
    private long startedAt;
    private long lastClock;
    private long readSequence;
    private long connectedAt;
    private long written;
    private long reports;
    private long turnoutReports;
    private long foreignSensors;
    private long foreignTurnouts;
    private int sensorCensus;
    private int turnoutCensus;
    private long interrogatedAt;
    private DateTimeOffset? interrogatedAtUtc;
    private long interrogations;
    private long interrogateReports;
    private DateTimeOffset? lastReportUtc;
    private bool transportReleased;
    private long globalStopEpoch;
    private bool tracedPower;
    private long powerSequence;
    private bool heardAnything;
    private bool established;
    private bool helloSent;
    private bool sensorsListed;
    private bool turnoutsListed;
    private bool powerAnswered;
    private long serverRefusals;
    private string? lastServerRefusal;
    private string? lastServerMessage;
    private long unanswered;
    private long missedHeartbeats;
    private long cabSequence;
    private long lastPingAt;
    private long pings;
    private long pongs;
    private TrackPowerObservation? trackPower;
    private SensorInputTenure? input;

    internal JmriDriverRuntime(
        Guid connectionId,
        IHardwareTransport transport,
        SensorFeedbackStore feedback,
        HardwareOutputAuthority authority,
        HardwareTransportEndpoint endpoint,
        TimeProvider? clock = null,
        HardwareLearnObservationRelay? learn = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        if (connectionId == Guid.Empty)
        {
            throw new InvalidDataException("JMRI connection identity is invalid.");
        }

        if (endpoint.Kind != "WebSocket")
        {
            throw new InvalidDataException("hardware_transport_kind_invalid");
        }

        // JMRI's JSON protocol is message-framed, so a raw stream transport is a wiring mistake and is
        // refused here rather than on the first connection.
        if (transport is not IHardwareMessageTransport)
        {
            throw new InvalidDataException("jmri_transport_not_message_framed");
        }

        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.learn = learn;
        host = endpoint.Host;
        port = endpoint.Port;
        configuredPrefix = endpoint.JmriSystemPrefix;
        prefix = configuredPrefix;
        this.clock = clock ?? TimeProvider.System;

        if (this.clock.TimestampFrequency <= 0)
        {
            throw new InvalidDataException("JMRI clock is invalid.");
        }
    }

    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        var live = Live;

        return new LocoNetConnectionSnapshot(
            ConnectionId,
            ConnectionEpoch,
            (LocoNetConnectionPhase)phase,
            LocoNetExpandedSupport.Unknown,
            reason,
            written,
            reports,
            0,
            0,
            transportReleased,
            turnoutReports,
            live ? trackPower : null)
        {
            InterrogatedAtUtc = interrogatedAtUtc,
            Interrogations = interrogations,
            InterrogationReports = interrogateReports,
            // Only a live, current connection describes anything. After a disconnect the whole bridge
            // summary is absent, matching the LocoNet and OpenLCB snapshots rather than leaving the
            // last session's censuses in a row that can no longer drive anything.
            Jmri = !live ? null : new JmriBridgeFacts(
                application,
                protocolVersion,
                railroad,
                prefix,
                configuredPrefix.Length > 0,
                sensorCensus,
                turnoutCensus,
                sensors.Count(entry => entry.Value),
                (int)(foreignSensors + foreignTurnouts),
                subscribed.Count,
                established,
                locomotives.Count,
                throttleClients.Count(entry => entry.Value > 1),
                lastReportUtc,
                serverRefusals,
                lastServerRefusal,
                lastServerMessage,
                unanswered,
                missedHeartbeats,
                heartbeat,
                held.Count,
                questions.Count + outstanding.Count),
        };
    }

    /// <summary>Runs this connection until its transport closes or a reader faults. A connection
    /// drives one server once; a second call is a wiring error and refuses.</summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        using (cancellationToken.Register(() => Close("connection_cancelled")))
        {
            if (Interlocked.Exchange(ref started, 1) != 0)
            {
                throw new InvalidOperationException("JMRI connection has already been started.");
            }

            lock (gate)
            {
                try { input = feedback.OpenInput(ConnectionId); }
                catch
                {
                    Fault("sensor_input_tenure_invalid");
                    return Snapshot();
                }
                startedAt = Now();
                lastClock = startedAt;
                lastPingAt = startedAt;
                phase = (int)LocoNetConnectionPhase.Connecting;
                Trace($"phase Connecting at {host}:{port}");
            }

            var reader = ReadLoop();
            var maintenance = MaintenanceLoop();
            await Task.WhenAny(ready.Task, reader, maintenance).ConfigureAwait(false);

            return await ready.Task.ConfigureAwait(false);
        }
    }

    // A receive of zero bytes is the peer's orderly close rather than a fault.
    private async Task ReadLoop()
    {
        if (transport is not IHardwareMessageTransport messages)
        {
            throw new InvalidDataException("transport_not_message_framed");
        }

        var buffer = ArrayPool<byte>.Shared.Rent(ReceiveBuffer);

        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                int source = await messages.ReceiveMessageAsync(buffer.AsMemory(), lifetime.Token).ConfigureAwait(false);

                lock (gate)
                {
                    if (source == 0)
                    {
                        Close("transport_closed");
                        return;
                    }

                    readSequence = checked(readSequence + 1);
                    if (input is null || feedback.CreateTransportReceipt(input, readSequence) is not { } receivedReceipt)
                    {
                        Fault("sensor_input_tenure_lost");
                        return;
                    }
                    heardAnything = true;
                    Receive(buffer.AsSpan(0, source), receivedReceipt);
                }
            }
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                Fault((transport as IHardwareTransportEnding)?.EndedReason ?? "jmri_read_failed");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // The housekeeping loop ticks independently of the read loop, which is the whole reason it exists:
    // an idle JMRI sends nothing, so a keep-alive or an unanswered request must be able to act on top
    // of a connection nobody is reading.
    private async Task MaintenanceLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));

        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                Maintain();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Retirement owns this boundary. Reader failure is faulted by ReadLoop, while unexpected
            // maintenance failure is caught and faulted here.
        }
        catch
        {
            lock (gate)
            {
                Fault("maintenance_worker_failed");
            }

            throw;
        }
    }

    internal void Maintain()
    {
        lock (gate)
        {
            // Before the hello completes, Disconnected means RunAsync has not started; terminal
            // phases stop all housekeeping.
            if (Terminal || (LocoNetConnectionPhase)phase == LocoNetConnectionPhase.Disconnected)
            {
                return;
            }

            // Feedback proof belongs to the protocol tenure, not the local pointer. Sink replacement
            // is recoverable by reattachment, while close/leadership/epoch loss is owner-directed and
            // makes continuing feedback or commanded-motion proof meaningless.
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch))
            {
                Fault("sensor_input_tenure_lost");

                return;
            }

            var now = Now();

            if ((LocoNetConnectionPhase)phase == LocoNetConnectionPhase.Connecting)
            {
                // Not connected is not connected. An open socket promises nothing: the connection
                // row must name a server that is not there instead of presenting a dead layout.
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout)
                {
                    Fault(heardAnything ? "jmri_server_not_identified" : "handshake_timeout");
                }

                return;
            }

            if (clock.GetElapsedTime(lastPingAt, now) >= TimeSpan.FromMilliseconds(heartbeat))
            {
                // Misses are counted only when sends outnumber answers at the next due tick. The
                // limit compares totals, so one late answer cancels one miss.
                if (pings > pongs)
                {
                    // The server advertised a cadence and then did not keep it. JMRI answers every
                    // ping it receives, so a silence past the advertised interval is the one
                    // observable signature of a half-open socket, and it is counted rather than
                    // waited out.
                    missedHeartbeats = checked(missedHeartbeats + 1);
                    lastServerRefusal = "jmri_heartbeat_missed";
                    lastServerMessage = null;
                    Trace($"the server did not answer a keep-alive inside {heartbeat} ms ({missedHeartbeats} missed)");

                    if (pings - pongs >= MissedHeartbeatLimit)
                    {
                        Fault("jmri_heartbeat_missed");

                        return;
                    }
                }

                // Counted when sent rather than when the answer arrives, so the miss count above is
                // real rather than a per-interval flag that a single late answer would clear.
                lastPingAt = now;
                pings = checked(pings + 1);

                if (!Write(JmriMessages.Ping(NextWriteId())).Accepted)
                {
                    Fault("transport_write_failed");

                    return;
                }
            }

            // Expired turnout writes are dropped and counted; their acceptances are left for the
            // feedback store to resolve.
            foreach (var address in turnoutWrites
                .Where(row => clock.GetElapsedTime(row.Value.AcceptedAt, now) >= AnswerWindow)
                .Select(static row => row.Key)
                .ToArray())
            {
                turnoutWrites.Remove(address);
                unanswered = checked(unanswered + 1);
            }

            // An unanswered question is abandoned rather than retried: a late answer then reads as
            // unsolicited JMRI state instead of being misattributed to a fresh census.
            foreach (var question in outstanding.Values.Where(question =>
                clock.GetElapsedTime(question.AskedAt, now) >= AnswerWindow).ToArray())
            {
                unanswered = checked(unanswered + 1);
                outstanding.Remove(question.Id);
                Trace($"the server did not answer {question.Kind} {question.Name} (id {question.Id}) inside its window");

                // Expiring a census or power question marks that part of the interrogation done,
                // so Settle does not wait on a question that was dropped.
                if (question.Kind == KindSensorList)
                {
                    sensorsListed = true;
                }
                else if (question.Kind == KindTurnoutList)
                {
                    turnoutsListed = true;
                }
                else if (question.Kind == KindPower)
                {
                    powerAnswered = true;
                }
            }

            // A throttle request the server never answered is the failure this driver exists to keep
            // away from the operator: the address is neither granted nor refused, and a held command
            // would otherwise wait unboundedly. Nothing is queued behind a request that will never
            // resolve.
            foreach (var address in acquiringSince
                .Where(entry => clock.GetElapsedTime(entry.Value, now) >= AnswerWindow)
                .Select(static entry => entry.Key).ToArray())
            {
                acquiring.Remove(address);
                acquiringSince.Remove(address);
                unanswered = checked(unanswered + 1);
                Trace($"the server did not hand over a throttle for address {address} inside its window");
                // Every held write for an address whose grant timed out is refused; the next
                // command asks again.
                ReleaseHeldFor(address, "jmri_throttle_held_elsewhere");

                if (Terminal)
                {
                    return;
                }
            }

            Pump();

            if (Terminal)
            {
                return;
            }

            Settle(now);
        }
    }

    // A connection is established once the server has answered all three interrogations, with a
    // window past which the connection presents what it has rather than staying unsettled forever.
    private void Settle(long now)
    {
        if (established || (LocoNetConnectionPhase)phase != LocoNetConnectionPhase.Connected)
        {
            return;
        }

        // Established needs every answer in and an empty window, or EstablishWindow elapsed since
        // Connected, whichever comes first.
        var answered = powerAnswered && sensorsListed && turnoutsListed && outstanding.Count == 0 && questions.Count == 0;

        if (!answered && clock.GetElapsedTime(connectedAt, now) < EstablishWindow)
        {
            return;
        }

        established = true;

        if (!answered)
        {
            // The window ended with questions unanswered, so the row presents what is already known;
            // later answers still arrive and are applied.
            Trace("the server did not finish answering the first interrogation; the row settles anyway");
        }

        if (prefix.Length == 0)
        {
            Trace("no JMRI connection prefix is set on this row and the server named no default, so its sensors and turnouts cannot be addressed; set the prefix from JMRI's Connections table");
        }

        ready.TrySetResult(Snapshot());
    }

    // --- Questions, throttles and held writes ---

    // Queues one request for the window. The builder receives the id it must write, so the
    // correlation id is assigned in exactly one place and the envelope cannot disagree with the
    // bookkeeping that answers it. Returns the id asked, 0 when the queue is full.
    private int Ask(string kind, Func<int, byte[]?> build, string name = "")
    {
        // The cap counts queued and in-flight questions together; a full queue drops the question,
        // and its census or subscription is then never asked.
        if (questions.Count + outstanding.Count >= MaximumQuestions)
        {
            Trace($"the request queue is full; {kind} {name} was not asked");

            return 0;
        }

        var id = (int)nextRequest;
        // Ids wrap before int.MaxValue and never use 0, because 0 means "not asked" and answers
        // with id 0 are treated as uncorrelated. After a wrap, a very old id can be reused.
        nextRequest = nextRequest >= int.MaxValue - 1 ? 1 : nextRequest + 1;
        var message = build(id);

        // A builder that cannot form the message consumes the id but queues nothing.
        if (message is null)
        {
            return 0;
        }

        questions.Enqueue(new Question(id, kind, message, name, Now()));

        return id;
    }

    // Sends queued questions until the window is full. Called whenever an answer frees a slot and
    // whenever a new question is queued, so the census drains at the server's speed rather than all
    // at once.
    private void Pump()
    {
        while (outstanding.Count < MaximumOutstanding && questions.Count > 0)
        {
            var question = questions.Dequeue();

            if (!Write(question.Message).Accepted)
            {
                Fault("transport_write_failed");

                return;
            }

            // The window runs from the send rather than the queueing, otherwise a question that
            // waits behind a full window would be abandoned before it was ever asked.
            outstanding[question.Id] = question with { AskedAt = Now() };
        }
    }

    private void Receive(ReadOnlySpan<byte> message, SensorTransportReceipt? receipt)
    {
        var now = Now();
        var frame = JmriMessages.Parse(message);

        if (frame is null)
        {
            // A bad message is counted and skipped rather than faulting its neighbours: one piece of
            // JSON this client does not understand is no reason to lose every other answer with
            // it, and the count keeps the fault visible instead of hiding it in a log.
            serverRefusals = checked(serverRefusals + 1);
            lastServerRefusal = "jmri_message_malformed";
            lastServerMessage = null;
            Trace("a message on this socket was not this protocol's");

            return;
        }

        if (frame.IsList)
        {
            // A list carries its id either on the envelope or on its first member. An empty list
            // with no envelope id cannot be matched to a question.
            var id = frame.Id > 0 ? frame.Id : frame.Messages.Count > 0 ? frame.Messages[0].Id : 0;

            // Removing the question before the census runs lets Pump refill the freed slot, and a
            // duplicate list for the same id then reads as unsolicited.
            if (id > 0 && outstanding.Remove(id, out var question))
            {
                ReceiveCensus(question, frame.Messages, receipt, now);
                Pump();

                return;
            }

            // A list no question awaits is handled member by member.
            foreach (var member in frame.Messages)
            {
                Unsolicited(member, receipt, now);

                if (Terminal)
                {
                    return;
                }
            }

            Pump();

            return;
        }

        foreach (var inbound in frame.Messages)
        {
            // Turnout write ids are checked before questions. The id spaces share one counter, so
            // a match here is always the write.
            if (inbound.Id > 0 && turnoutWrites.Remove(inbound.Id, out var write))
            {
                // Only a refused write skips applying the state. An accepted answer is still read
                // as a turnout report, after its acceptance is settled.
                if (inbound.Type == "error")
                {
                    // A refused write settles the turnout's pending acceptance as refused.
                    CountServerRefusal(inbound.Data, null);
                    if (input is not null)
                    {
                        feedback.SettleTurnoutAcceptance(input, write.Targets, false, "jmri_request_refused");
                    }
                }
                else
                {
                    if (input is not null)
                    {
                        feedback.SettleTurnoutAcceptance(input, write.Targets, true, null);
                    }

                    // Processed only after the command touches the row it addressed, preserving the order
                    // that LocoNet uses.
                    Unsolicited(inbound, receipt, now);
                }
            }
            else if (inbound.Id > 0 && outstanding.ContainsKey(inbound.Id))
            {
                Answered(inbound.Id, inbound, receipt, now);
            }
            else
            {
                Unsolicited(inbound, receipt, now);
            }

            if (Terminal)
            {
                return;
            }
        }

        Pump();
    }

    // An answer is interpreted against the question it answers, because a name alone cannot
    // attribute a turnout answer: a sensor and a turnout may share one name, so only the
    // correlation id says which state the answer carries.
    private void Answered(int id, JmriMessages.JmriInbound? inbound, SensorTransportReceipt? receipt, long now)
    {
        // Anything already abandoned by the answer window or cleared on retirement is ignored
        // here. A late answer with that id is then handled by Receive as unsolicited.
        if (!outstanding.Remove(id, out var question))
        {
            return;
        }

        if (inbound is { Type: "error" } refused)
        {
            CountServerRefusal(refused.Data, question);

            // A refused hello ends the negotiation: nothing else is sent a protocol the server will
            // not speak to, and the connection names the cause instead of settling on silence.
            if (question.Kind == KindHello)
            {
                Fault("jmri_version_unsupported");

                return;
            }

            // An erroneous census completes its question, otherwise a refusal would hold the first
            // interrogation open until the window timed it out.
            if (question.Kind == KindSensorList)
            {
                sensorsListed = true;
                return;
            }

            if (question.Kind == KindTurnoutList)
            {
                turnoutsListed = true;
                return;
            }

            if (question.Kind == KindPower)
            {
                powerAnswered = true;
            }

            return;
        }

        if (question.Kind == KindHello)
        {
            // The two lists go out only after the server has said which protocol it speaks, so a
            // server that refuses this protocol is asked for nothing it cannot answer.
            ReceiveHello(inbound, true);
        }
        else if (question.Kind == KindPower)
        {
            powerAnswered = true;

            if (inbound is { } power)
            {
                ReceivePower(power.Data, now);
            }
        }
        else if (question.Kind == KindSensorList || question.Kind == KindTurnoutList)
        {
            // A single-object answer to a list question is a census of one; an empty answer is a
            // census of zero, which resets that type's counts.
            ReceiveCensus(question, inbound is { } member ? [member] : [], receipt, now);
        }
        else if (question.Kind == KindSensor)
        {
            if (inbound is { } sensor)
            {
                ReceiveSensor(sensor.Data, receipt, now);
            }
        }
        else if (question.Kind == KindTurnout)
        {
            if (inbound is { } turnout)
            {
                ReceiveTurnout(turnout.Data, now);
            }
        }
        else if (inbound is { } other)
        {
            Unsolicited(other, receipt, now);
        }
    }

    private void Unsolicited(JmriMessages.JmriInbound inbound, SensorTransportReceipt? receipt, long now)
    {
        switch (inbound.Type)
        {
            case KindHello:
                ReceiveHello(inbound, negotiated: false);
                break;

            case "pong":
                pongs = checked(pongs + 1);
                break;

            case "goodbye":
                // JMRI sends goodbye to retire a connection and drops the socket shortly after, so
                // the connection closes rather than waiting on a silent socket.
                Trace("the server said goodbye");
                Close("connection_closed_by_peer");
                break;

            case "error":
                // An untargeted error: the server refused something without a correlation id, which
                // leaves nothing to settle, so it is counted and shown rather than swallowed.
                CountServerRefusal(inbound.Data, null);
                break;

            case KindPower:
                ReceivePower(inbound.Data, now);
                break;

            case KindSensor:
                ReceiveSensor(inbound.Data, receipt, now);
                break;

            case KindTurnout:
                ReceiveTurnout(inbound.Data, now);
                break;

            case "throttle":
                ReceiveThrottle(inbound.Data, now);
                break;
        }
    }

    // The hello names the server and sets the keep-alive cadence. An unsolicited hello is answered
    // with this client's own; the answer to that hello connects the session.
    private void ReceiveHello(JmriMessages.JmriInbound? inbound, bool negotiated)
    {
        if (inbound is not { } announce || JmriMessages.ReadHello(announce.Data) is not { } hello || !JmriMessages.IsIdentified(hello))
        {
            // A hello that does not say what the server is cannot be driven.
            Trace("the server on this socket framed a hello and did not say what it is");
            Fault("jmri_server_not_identified");

            return;
        }

        if (!JmriMessages.IsSupported(hello))
        {
            Trace(
                $"this JMRI speaks JSON protocol {(hello.Version.Length > 0 ? hello.Version : hello.Protocol)}, " +
                $"which this build cannot drive: a message without a method became a READ in protocol 5.0.0, " +
                $"so every write would be a read. Upgrade JMRI, or use a command station driver directly");
            Fault("jmri_version_unsupported");

            return;
        }

        application = hello.Application;
        protocolVersion = hello.Protocol;
        railroad = hello.Railroad;
        // A heartbeat of zero or less means none was advised. Others are clamped, for example 200
        // becomes 1000 and 300000 becomes 120000.
        heartbeat = hello.Heartbeat <= 0
            ? DefaultHeartbeatMilliseconds
            : Math.Clamp(hello.Heartbeat, MinimumHeartbeatMilliseconds, MaximumHeartbeatMilliseconds);

        if (!negotiated)
        {
            // Only the first unsolicited hello is answered; later ones still refresh the server
            // facts and heartbeat.
            if (!helloSent)
            {
                helloSent = true;
                Ask(KindHello, JmriMessages.Hello);
                Pump();
            }

            return;
        }

        // A repeated negotiated hello after Connected updates the facts but does not interrogate
        // again.
        if ((LocoNetConnectionPhase)phase == LocoNetConnectionPhase.Connected)
        {
            return;
        }

        phase = (int)LocoNetConnectionPhase.Connected;
        // Resets the keep-alive clock so no ping is due in the first heartbeat after connecting.
        connectedAt = lastPingAt = Now();

        Trace($"phase Connected: JMRI {(application.Length == 0 ? "-" : application)} speaking JSON {(protocolVersion.Length == 0 ? hello.Version : protocolVersion)} for railroad " +
            $"\"{(railroad.Length == 0 ? "-" : railroad)}\", keep-alive every {heartbeat} ms");

        // The first interrogation asks for track power, every sensor and every turnout.
        Interrogate(connectedAt, "connect");
    }

    private void ReceivePower(System.Text.Json.JsonElement data, long now)
    {
        // The system prefix JMRI chose for its own connection when the row left it blank.
        if (configuredPrefix.Length == 0
            && data.ValueKind == System.Text.Json.JsonValueKind.Object
            && data.TryGetProperty("prefix", out var announced)
            && announced.ValueKind == System.Text.Json.JsonValueKind.String
            && JmriMessages.IsSystemPrefix(announced.GetString()!))
        {
            if (prefix != announced.GetString()!)
            {
                prefix = announced.GetString()!;
                Trace($"this railroad's default connection has system prefix {prefix}, so its objects are named {prefix}S<n> and {prefix}T<n>");
            }
        }

        if (JmriMessages.ReadPower(data) is not { } state)
        {
            ObserveAnswer(now);

            return;
        }

        // A power answer without input tenure faults rather than recording a power state that no
        // fence could prove.
        if (input is null)
        {
            Fault("sensor_input_tenure_lost");
            return;
        }

        trackPower = new TrackPowerObservation(ConnectionEpoch, input.Epoch, checked(++powerSequence), state, now);

        if (tracedPower != state)
        {
            tracedPower = state;
            Trace($"track power {(state ? "on" : "off")}");
        }

        ObserveAnswer(now);
    }

    // Enumerates one object type: every named object the prefix addresses becomes a sensor or a
    // turnout and is subscribed, and anything the prefix does not address (a bundled example, another
    // connection's objects) is counted and left alone.
    private void ReceiveCensus(Question census, IReadOnlyList<JmriMessages.JmriInbound> members, SensorTransportReceipt? receipt, long now)
    {
        // Anything other than the two list kinds returns below without touching either census.
        var type = census.Kind == KindSensorList ? KindSensor : KindTurnout;

        if (census.Kind == KindSensorList)
        {
            sensorsListed = true;
            // Counts restart on every census, so a repeated interrogation reports the current
            // layout rather than a running total.
            sensorCensus = 0;
            foreignSensors = 0;
        }
        else if (census.Kind == KindTurnoutList)
        {
            turnoutsListed = true;
            turnoutCensus = 0;
            foreignTurnouts = 0;
        }
        else
        {
            return;
        }

        foreach (var member in members)
        {
            if (member.Type != type)
            {
                continue;
            }

            var name = JmriMessages.ReadName(member.Data);
            // Address 0 means the name is not under this row's prefix. That depends on the prefix
            // being known when the list arrives; with an empty prefix every member counts as
            // foreign.
            var address = type == KindSensor ? JmriMessages.SensorAddress(prefix, name) : JmriMessages.TurnoutAddress(prefix, name);

            if (address == 0)
            {
                if (type == KindSensor)
                {
                    foreignSensors++;
                }
                else
                {
                    foreignTurnouts++;
                }

                continue;
            }

            if (type == KindSensor)
            {
                sensorCensus++;
                ReceiveSensor(member.Data, receipt, now);
            }
            else
            {
                turnoutCensus++;
                ReceiveTurnout(member.Data, now);
            }

            // ReceiveSensor and ReceiveTurnout can fault on lost tenure, which clears every
            // collection; iteration stops before subscribing into a retired connection.
            if (Terminal)
            {
                return;
            }

            // The subscription follows the census at the same pace, so a layout's hundreds of
            // objects never hold a hundred requests open at once.
            Subscribe(type, name);
        }

        Trace($"the railroad holds {(type == KindSensor ? sensorCensus : turnoutCensus)} {type}(s) this row's prefix addresses and {(type == KindSensor ? foreignSensors : foreignTurnouts)} it does not");
    }

    private void Subscribe(string type, string name)
    {
        // The subscribed set is keyed by name only, so a sensor and a turnout sharing one name get
        // a single subscription. It is cleared on retirement, so a new connection subscribes
        // afresh.
        if (name.Length == 0 || !subscribed.Add(name))
        {
            return;
        }

        Ask(type == KindSensor ? KindSensor : KindTurnout, id => JmriMessages.Read(type, name, id), name);
    }

    private void ReceiveSensor(System.Text.Json.JsonElement data, SensorTransportReceipt? receipt, long now)
    {
        var name = JmriMessages.ReadName(data);
        var address = JmriMessages.SensorAddress(prefix, name);

        if (address == 0)
        {
            return;
        }

        // A message that carries no state is not read as a state.
        if (JmriMessages.ReadSensor(data) is not { } active)
        {
            ObserveAnswer(now);

            return;
        }

        // Counted as answered even when the state has not changed, so a census question in
        // flight is still given the window to settle.
        if (sensors.TryGetValue(address, out var known) && known == active)
        {
            ObserveAnswer(now);

            return;
        }

        sensors[address] = active;

        // The cached state is written before the report, so a failed report faults with the new
        // state cached. That state is cleared by the transition anyway.
        if (input is null || !feedback.Report(input, address, active, receipt))
        {
            Fault("sensor_input_tenure_lost");
            return;
        }

        reports++;
        lastReportUtc = ClockNow();

        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(),0.75,HardwareLearnEvidence.Sensor(active));

        ObserveAnswer(now);
    }

    private void ReceiveTurnout(System.Text.Json.JsonElement data, long now)
    {
        var name = JmriMessages.ReadName(data);
        var address = JmriMessages.TurnoutAddress(prefix, name);

        if (address == 0)
        {
            return;
        }

        // A turnout that reports its points is read from the reported points rather than from its
        // commanded state.
        var points = JmriMessages.ReportsPoints(data);
        var position = points ? JmriMessages.ReadReportedPoints(data) : JmriMessages.ReadTurnout(data);

        if (position is not { } state)
        {
            ObserveAnswer(now);

            return;
        }

        if (turnouts.TryGetValue(address, out var known) && known == state)
        {
            ObserveAnswer(now);

            return;
        }

        turnouts[address] = state;

        if (input is null || !feedback.ReportTurnout(
            input,
            TurnoutFeedbackAddress.Native(ConnectionId, address),
            state,
            points ? TurnoutReportKind.Points : TurnoutReportKind.State))
        {
            Fault("sensor_input_tenure_lost");
            return;
        }

        turnoutReports++;
        lastReportUtc = ClockNow();

        // Only the two definite positions feed learning; an unknown or inconsistent state still
        // updates feedback.
        if (state is TurnoutPosition.Normal or TurnoutPosition.Reverse)
        {
            learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout, address.ToString(), 0.8, HardwareLearnEvidence.Turnout(state is TurnoutPosition.Reverse));
        }

        ObserveAnswer(now);
    }

    private void ReceiveThrottle(System.Text.Json.JsonElement data, long now)
    {
        var report = JmriMessages.ReadThrottle(data);

        if (report.Name.Length == 0)
        {
            return;
        }

        // An error response names only the throttle, so the address is recovered from the name the
        // request was keyed by.
        var address = report.Address
            ?? locomotives.Keys.Concat(acquiring).FirstOrDefault(known => JmriMessages.ThrottleName(known) == report.Name);

        if (address == 0)
        {
            return;
        }

        // A release by the server drops every trace of the address, including commanded motion.
        // Held writes are refused, because no grant will follow.
        if (report.Released)
        {
            locomotives.Remove(address);
            throttleClients.Remove(address);
            acquiring.Remove(address);
            acquiringSince.Remove(address);
            commandedMotion.Remove(address);
            Trace($"the server released the throttle on address {address}");

            ReleaseHeldFor(address, "connection_not_actuating");

            return;
        }

        if (report.Clients is { } clients)
        {
            throttleClients[address] = clients;

            if (clients > 1)
            {
                // JMRI shares one JSON throttle among every client that asks for it. A second client
                // driving the same locomotive therefore produces a plausible state that this
                // connection did not cause. Declaring the second controller makes the contested
                // address visible instead of assuming exclusive control.
                lastServerRefusal = "jmri_throttle_held_elsewhere";
                lastServerMessage = null;

                Trace($"another JSON client is controlling address {address} as well ({clients} clients); " +
                      "JMRI shares a throttle rather than refusing it");
            }
        }

        var previous = locomotives.GetValueOrDefault(address);
        // Read before the locomotive row is overwritten below, because the row is always stored
        // with Seeded true.
        var unseeded = !previous.Seeded;
        var speed = report.Speed ?? previous.Speed;
        var forward = report.Forward ?? previous.Forward;
        // Reported function bits replace only the bits the report marks as known; the rest keep
        // their previous value. For example, previous Functions 0b101 with report Known 0b011 and
        // Functions 0b010 gives (0b101 & ~0b011) | 0b010 = 0b110.
        var functions = (previous.Functions & ~report.FunctionsKnown) | report.Functions;
        var known = previous.FunctionsKnown | report.FunctionsKnown;

        locomotives[address] = new Locomotive(speed, forward, functions, known, true);

        // The first report for an address that was being acquired is the grant, and held writes
        // replay in arrival order. Each one proves its own refusal closure again first.
        if (acquiring.Remove(address))
        {
            acquiringSince.Remove(address);
            Trace($"the server handed over a throttle on address {address}");
            ReleaseHeldFor(address, null);

            if (Terminal)
            {
                return;
            }
        }

        // Speeds 0 and 1 count as not moving; only a speed above 1 arms the stop path. This
        // matches the threshold Command uses.
        if (speed > 1)
        {
            commandedMotion.Add(address);
        }
        else
        {
            commandedMotion.Remove(address);
        }

        // The first answer for an address only seeds its state; it is not reported as a cab change.
        if (unseeded)
        {
            ObserveAnswer(now);

            return;
        }

        var motionChanged = report.Speed is { } reported && reported != previous.Speed
            || report.Forward is { } reportedForward && reportedForward != previous.Forward;
        // Functions count as changed when a known bit flipped, or when the report makes a bit
        // known for the first time, even if its value matches the zero it held before.
        var functionsChanged = (report.Functions & report.FunctionsKnown) !=
                               (previous.Functions & report.FunctionsKnown)
            || (report.FunctionsKnown & ~previous.FunctionsKnown) != 0;

        if (!motionChanged && !functionsChanged)
        {
            ObserveAnswer(now);

            return;
        }

        if (input is null)
        {
            Fault("sensor_input_tenure_lost");

            return;
        }

        var motion = motionChanged ? new LocoNetMotionObservation(speed, forward) : null;

        // The opcode names which parts of the cab state the report carried.
        var opcode = motion is null
            ? (byte)0xE1
            : report.Speed is null
                ? (byte)0xA1
                : report.Forward is null
                    ? (byte)0xA0
                    : (byte)0xE0;
        var cab = new LocoNetSlotSnapshot(
            0, address, false,
            0, 0, 0,
            0, motion, functions,
            known, null, false,
            ImmutableArray<byte>.Empty);

        this.cab.Add(new LocoNetSlotObservation(
            cab, ConnectionEpoch, input.Epoch, checked(++cabSequence), now, opcode, motion,
            functions, null, LocoNetCabAttribution.Unattributed));
        // The history holds at most CabHistory rows. firstRetainedCab moves with the oldest kept
        // row, so ReadCab can report a gap to a cursor that fell behind.
        while (this.cab.Count > CabHistory)
        {
            this.cab.RemoveAt(0);
            firstRetainedCab = this.cab[0].Sequence;
        }

        if (motion is not null)
        {
            learn?.Observe(
                ConnectionId,
                HardwareLearnCandidateKind.Locomotive,
                address.ToString(),
                0.65,
                HardwareLearnEvidence.Throttle(speed, forward, null, ""));
        }
        ObserveAnswer(now);
    }

    // An error reply carries a code and a message. Both are counted and the message is kept,
    // truncated, so a refused request is visible on the row rather than only in a log.
    private void CountServerRefusal(System.Text.Json.JsonElement data, Question? question)
    {
        var error = JmriMessages.ReadError(data);

        serverRefusals = checked(serverRefusals + 1);
        lastServerRefusal = "jmri_request_refused";
        lastServerMessage = error.Message.Length > 200 ? error.Message[..200] : error.Message;

        Trace($"the server refused {question?.Kind ?? "an unattributed request"} {question?.Name ?? ""} with code {error.Code}: {lastServerMessage}");
    }

    // --- Interrogation ---

    private HardwareWriteResult Interrogate(long now, string cause)
    {
        if ((LocoNetConnectionPhase)phase != LocoNetConnectionPhase.Connected)
        {
            return HardwareWriteResult.Refuse("connection_not_actuating");
        }

        // A new interrogation reopens all three parts; Settle only acts before established, so
        // this affects the first interrogation only.
        powerAnswered = sensorsListed = turnoutsListed = false;

        // The power answer feeds the bridge header's track power row and, when the row sets no
        // prefix, names the server's default one.
        Ask(KindPower, id => JmriMessages.PowerRead(configuredPrefix.Length > 0 ? configuredPrefix : null, id));
        Ask(KindSensorList, id => JmriMessages.List(KindSensor, id));
        Ask(KindTurnoutList, id => JmriMessages.List(KindTurnout, id));

        // Throttle states are part of the same census rather than discovered only when an operator
        // touches a loco row. JMRI may already own an address or grant a second shared client.
        // Status is non-acquiring and bounded by the request window.
        foreach (var address in locomotives.Keys.ToArray())
        {
            Ask(KindWrite, id => JmriMessages.ThrottleStatus(address, id), JmriMessages.ThrottleName(address));
        }

        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations = checked(interrogations + 1);
        interrogateReports = 0;
        Trace($"asked the server for the layout's power, every sensor and every turnout cause={cause}");
        Pump();

        // Answers settle through ObserveAnswer as they arrive; Connected remains Connected, because
        // losing a socket is what changes the phase.
        return Terminal ? HardwareWriteResult.Refuse("connection_not_actuating") : new HardwareWriteResult(true);
    }

    private void ObserveAnswer(long now)
    {
        // Only answers within SettleWindow of the latest interrogation are counted against it.
        if (interrogations == 0 || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow)
        {
            return;
        }

        interrogateReports = checked(interrogateReports + 1);
    }

    // Requests a throttle on an address unless this connection already has one or has one in
    // flight. Idempotent by construction: repeated commands for one address ask once, and a
    // command that asks waits with the rest of the address's held writes.
    private bool AskForThrottle(int address)
    {
        // Returns true both when a throttle is held and when one is already pending. The caller's
        // held write then waits for that grant rather than asking twice.
        if (locomotives.ContainsKey(address) || !acquiring.Add(address))
        {
            return true;
        }

        acquiringSince[address] = Now();

        // An address the message builder cannot form leaves nothing pending. The held write waits
        // until the answer window in Maintain expires it.
        if (JmriMessages.ThrottleAcquire(address, prefix.Length > 0 ? prefix : null, NextWriteId()) is not { } message)
        {
            acquiring.Remove(address);
            acquiringSince.Remove(address);

            return true;
        }

        if (!Write(message).Accepted)
        {
            Fault("transport_write_failed");

            return false;
        }

        Trace($"asked the server for a throttle on address {address}" +
            (prefix.Length > 0 ? $" through connection {prefix}" : " on its default connection"));

        // false tells Command to refuse at once. Its held entry has already been resolved by the
        // fault's transition.
        return !Terminal;
    }

    private void ReleaseHeldFor(int address, string? refusal)
    {
        // Snapshot first, because replaying a write can fault. A fault clears held and completes
        // whatever remains, so each write completes once.
        var writes = held.Where(write => write.Address == address).ToArray();
        held.RemoveAll(write => write.Address == address);

        foreach (var write in writes)
        {
            if (refusal is not null)
            {
                write.Completion.TrySetResult(HardwareWriteResult.Refuse(refusal));

                continue;
            }

            // Acquisition and bounded wait can outlive the operator's deadline. Re-prove the current
            // authority holder before each replay so a released or restarted LocoNet or OpenLCB command
            // can never be followed by a stale JMRI write for the same address.
            var replayRefusal = write.Refusal();

            if (replayRefusal is not null)
            {
                write.Completion.TrySetResult(HardwareWriteResult.Refuse(replayRefusal));

                continue;
            }

            write.Completion.TrySetResult(write.Write());

            // After a fault the remaining snapshot entries were not removed by Transition, since
            // they had already left held. They are refused here instead, so no write goes through
            // a dead socket.
            if (Terminal)
            {
                refusal = "connection_not_actuating";
            }
        }
    }

    // Accepted means these bytes left the transport whole; anything else leaves the effect uncertain.
    private HardwareWriteResult Write(byte[] message)
    {
        // Depth above zero marks a transport send in progress on this stack.
        // EnterNativeStartupGuard refuses admission while it is above zero.
        nativeWriteDepth++;

        try
        {
            // A short send is not a refusal: some bytes may have reached the server, so the result
            // is uncertain and callers fault.
            if (transport.Send(message) != message.Length)
            {
                return new HardwareWriteResult(false, "transport_write_incomplete", EffectUncertain: true);
            }

            written++;
            return new HardwareWriteResult(true);
        }
        catch (Exception)
        {
            return new HardwareWriteResult(false, "transport_write_failed", EffectUncertain: true);
        }
        finally
        {
            nativeWriteDepth--;
        }
    }

    // The clock is monotonic across every boundary that reads it. A provider that reports time moving
    // backwards would make every elapsed window negative, so no timeout could ever be reached again.
    private long Now()
    {
        try
        {
            var now = clock.GetTimestamp();

            // Equal timestamps are allowed; only going backwards faults. The fault runs under the
            // caller's gate, so Now must only be called while holding it.
            if (now < lastClock)
            {
                throw new InvalidOperationException("JMRI clock regressed.");
            }

            lastClock = now;

            return now;
        }
        catch
        {
            Fault("jmri_clock_failed");

            // Rethrows after faulting, so a caller in the read loop or maintenance unwinds. Those
            // loops then fault again, which Transition ignores once terminal.
            throw;
        }
    }

    private DateTimeOffset? ClockNow()
    {
        try
        {
            return clock.GetUtcNow();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool Terminal =>
        (LocoNetConnectionPhase)phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;

    private bool Live =>
        (LocoNetConnectionPhase)phase == LocoNetConnectionPhase.Connected && input is not null && feedback.IsCurrent(input.Input, input.Epoch);

    private void Fault(string failure) => Transition(LocoNetConnectionPhase.Faulted, failure);

    public void Close(string closedReason = "connection_closed")
    {
        lock (gate)
        {
            Transition(LocoNetConnectionPhase.Closed, closedReason);
        }
    }

    public bool RetryTerminalTransportRelease()
    {
        lock (gate)
        {
            if (!Terminal)
            {
                return false;
            }

            if (transportReleased)
            {
                return true;
            }

            try
            {
                transport.Dispose();
                transportReleased = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // Trace lines carry the connection's identity, so each reads as that connection's event.
    private void Trace(string message) => RuntimeTrace.Write($"jmri {ConnectionId:D} {message}");

    private void Transition(LocoNetConnectionPhase target, string transitionReason)
    {
        // Terminal phases are final; a fault after close, or a close after fault, keeps the first
        // reason.
        if (Terminal)
        {
            return;
        }

        // Captured before the phase moves: Live reads the phase.
        var wasLive = Live;

        Trace($"phase {target} reason={transitionReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");

        // The connection owns its throttles' lease: releasing them on every clean end matters
        // doubly here, because a JMRI throttle held after a session may lock an address in a
        // shared session against the next client. A fault leaves the socket to be abandoned
        // instead: a faulting connection attempts nothing new with the server.
        if (wasLive && target == LocoNetConnectionPhase.Closed)
        {
            try
            {
                // Both granted and still-pending addresses are released; Distinct covers an
                // address that is in both during a grant.
                foreach (var address in locomotives.Keys.Concat(acquiring).Distinct().ToArray())
                {
                    if (JmriMessages.ThrottleRelease(address, NextWriteId()) is { } release)
                    {
                        Write(release);
                    }
                }

                Write(JmriMessages.Goodbye());
            }
            catch (Exception)
            {
                // A socket that went with the session has no leases left to release.
            }
        }

        phase = (int)target;
        reason = transitionReason;
        // The phase is set before the held writes are completed, so a continuation that checks
        // Live sees the connection as ended.
        input?.Proof.Retire();

        // A write held behind an unresolved throttle can never resolve now: the connection is gone
        // and the session it was waiting for with it.
        var heldWrites = held.ToArray();
        held.Clear();

        foreach (var write in heldWrites)
        {
            write.Completion.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        }

        questions.Clear();
        outstanding.Clear();
        turnoutWrites.Clear();
        subscribed.Clear();
        locomotives.Clear();
        throttleClients.Clear();
        acquiring.Clear();
        acquiringSince.Clear();
        commandedMotion.Clear();
        cab.Clear();
        turnouts.Clear();
        sensors.Clear();
        trackPower = null;

        if (input is not null)
        {
            feedback.CloseInput(input);
        }

        // Cancels both loops. A receive in progress then ends in the read loop's catch, where
        // Fault is a no-op because the phase is already terminal.
        lifetime.Cancel();

        try
        {
            transport.Dispose();
            transportReleased = true;
        }
        catch (Exception)
        {
            // Retirement must remain bounded and visible; a cleanup fault supersedes the ordinary
            // disconnect result and owns the terminal state.
            phase = (int)LocoNetConnectionPhase.Faulted;
            reason = "transport_dispose_failed";
        }

        // The terminal snapshot completes Ready when the connection never established, so RunAsync
        // always returns.
        ready.TrySetResult(Snapshot());

        if (learn is not null)
        {
            learn.ConnectionEnded(ConnectionId, transitionReason);
        }
    }

    public bool Supports(HardwareDriverOperation operation) => operation != default;

    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Pending means connected but not yet established; the snapshot's phase is used and the
        // connection's own flag is read under the gate.
        lock (gate) return snapshot.Phase == LocoNetConnectionPhase.Connected && !established;
    }

    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        // A native command can synchronously queue a non-native command, which calls this method to
        // attach proof to its fence. Reentrant lock acquisition is valid on that stack. Admission is
        // correspondingly forbidden only while the current command is inside a transport write.
        if (nativeWriteDepth == 0) return guard;

        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        lock (gate) return Live && operatorIdentity.IsPresent
            ? new LocoNetTrackPowerFence(this, input!.Epoch, operatorIdentity)
            : null;
    }

    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        string? Refusal()
        {
            if (!Live) return "connection_not_actuating";
            if (fence?.Source != this || fence.InputEpoch != input!.Epoch || !fence.Operator.IsPresent) return "connection_tenure_mismatch";
            return cancellation.IsCancellationRequested ? "hardware_command_cancelled" : null;
        }

        lock (gate)
        {
            if (Refusal() is { } ownerRefusal) return HardwareWriteResult.Refuse(ownerRefusal);
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (Refusal() is { } ownerRefusal) { result = HardwareWriteResult.Refuse(ownerRefusal); return; }
                result = Write(JmriMessages.PowerWrite(PowerPrefix, true, NextWriteId()));
                // Tenure is checked again after the send. A session lost during the write cannot
                // prove the power change took effect, so the result turns uncertain and the
                // connection faults.
                if (result.Accepted && (!Live || fence.Source != this || fence.InputEpoch != input?.Epoch))
                    result = new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                if (!result.Accepted)
                {
                    if (result.EffectUncertain) Fault("transport_write_failed");
                    return;
                }
                // Turning power on is followed by a full interrogation, so feedback reflects the
                // layout as powered.
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }
    }

    // Track power off still requires the fence of this live session, so an old helper cannot switch
    // power off through a replacement socket.
    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            // Raised before the write, so any motion command captured earlier is refused with
            // emergency_stop_superseded even if this write fails.
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(fence, null, JmriMessages.PowerWrite(PowerPrefix, false, NextWriteId()), static () => { });
        }
    }
    /// <summary>
    /// Power writes use only the configured prefix, never the one the server announced. With no row
    /// prefix the server's default connection is addressed.
    /// </summary>
    private string? PowerPrefix => configuredPrefix.Length > 0 ? configuredPrefix : null;
    /// <summary>
    /// Takes from the same counter as Ask, so a write id never matches an outstanding question id
    /// while both are in range.
    /// </summary>
    private int NextWriteId()
    {
        // Used for writes that bypass the question window; turnout write ids are tracked in
        // turnoutWrites instead of outstanding.
        int id = (int)nextRequest;
        nextRequest = nextRequest >= int.MaxValue - 1 ? 1 : nextRequest + 1;
        return id;
    }

    public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live) return null;
            var fence = admitted ?? authority.Capture();

            return fence is not null && authority.IsCurrent(fence)
                ? new LocoNetLocomotiveFence(this, fence, input!.Epoch, address => authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        lock (gate) return Live
            ? new LocoNetLocomotiveSafetyFence(
                this,
                input!.Epoch,
                address => address is { } confirmed
                    ? authority.ContendedAddress(ConnectionId, confirmed)
                    : authority.ContendedConnection(ConnectionId),
                explicitHumanStop)
            : null;
    }

    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        int address,
        int speed,
        bool forward,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation = default)
        => Command(address, speed, forward, false, fence, cancellation);

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        int address,
        int function,
        bool on,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation = default)
        => Command(address, function, on, true, fence, cancellation);

    private Task<LocoNetLocomotiveDispatch> Command(
        int address,
        int value,
        bool flag,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        lock (gate)
        {
            var refusal = LocomotiveRefusal(address, value, function, fence, cancellation);

            // The refusal is evaluated directly here so a dead socket or a contended address is
            // refused now rather than held and replayed later as a false success.
            var precheck = refusal();

            if (precheck is not null)
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(precheck));
            }

            if ((function
                    ? JmriMessages.ThrottleFunction(address, value, flag, NextWriteId())
                    : JmriMessages.ThrottleDrive(address, value, flag, NextWriteId())) is null)
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value"));
            }

            // Every non-zero speed arms the stop path before the write goes out.
            if (!function && value > 1)
            {
                commandedMotion.Add(address);
            }

            // With a granted throttle the write goes out on this stack. Otherwise it is held and
            // resolved by the grant, by a release or timeout, by a stop, or by retirement.
            if (locomotives.ContainsKey(address))
            {
                return Task.FromResult(new LocoNetLocomotiveDispatch(Send()));
            }

            // A command behind an unresolved throttle is held on the connection rather than queued
            // anywhere outside it, so a connection faulting or disconnecting resolves it deterministically
            // instead of leaving a writer parked in a wait no one can complete.
            if (held.Count >= MaximumHeldWrites)
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("hardware_command_queue_full"));
            }

            var completion = new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            held.Add(new HeldWrite(address, Send, refusal, completion));

            if (!AskForThrottle(address))
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("connection_not_actuating"));
            }

            // The held write's completion is set while the gate is held.
            // RunContinuationsAsynchronously keeps the caller's continuation off that stack.
            return completion.Task.ContinueWith(
                task => new LocoNetLocomotiveDispatch(task.Result),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

            HardwareWriteResult Send()
            {
                var message = function
                    ? JmriMessages.ThrottleFunction(address, value, flag, NextWriteId())
                    : JmriMessages.ThrottleDrive(address, value, flag, NextWriteId());

                if (message is null)
                {
                    return HardwareWriteResult.Refuse("invalid_locomotive_value");
                }

                // Command's precheck guarantees the fence is non-null, because a null fence makes
                // the refusal closure return a tenure mismatch.
                var result = WriteFenced(fence!, address, message, refusal, () =>
                {
                    var settled = locomotives.GetValueOrDefault(address);
                    // Only bits 0 to 31 fit the mask; the refusal limits functions to 28, so the
                    // other branch only marks the row as seeded.
                    locomotives[address] = function && value <= 31
                        ? settled with
                        {
                            Functions = flag
                                ? settled.Functions | (1u << value)
                                : settled.Functions & ~(1u << value),
                            FunctionsKnown = settled.FunctionsKnown | (1u << value),
                            Seeded = true,
                        }
                        : function ? settled with { Seeded = true }
                        : settled with { Speed = value, Forward = flag, Seeded = true };

                    if (!function && value <= 1)
                    {
                        commandedMotion.Remove(address);
                    }
                });

                // A motion command that did not go out leaves no commanded motion behind for an
                // address this connection does not drive.
                if (!result.Accepted && !function && value > 1 && !locomotives.ContainsKey(address))
                {
                    commandedMotion.Remove(address);
                }

                return result;
            }
        }
    }

    private Func<string?> LocomotiveRefusal(
        int address,
        int value,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        // Captured now and proven again on the write stack. This makes an Off, power close, ownership
        // change, or owner switch mid-acquisition supersede the older command.
        var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
        var globalEpoch = Volatile.Read(ref globalStopEpoch);

        // Every check is a closure run twice: once now in Command and again on the write stack,
        // whether the write goes out at once or is replayed after a throttle grant. The chain's
        // order fixes which refusal is reported when several apply. Address and value come first,
        // then liveness, tenure, cancellation, contention, manual lease and authority, and the
        // stop epochs last.
        return () => !LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999
            ? "invalid_locomotive_address"
            : value is < 0 || value > (function ? 28 : 128)
                ? "invalid_locomotive_value"
                : !Live
                    ? "connection_not_actuating"
                    : fence?.Source != this || fence.InputEpoch != input!.Epoch
                        ? "connection_tenure_mismatch"
                        : cancellation.IsCancellationRequested
                            ? "hardware_command_cancelled"
                            : fence.Contended(address) is { } contended
                                ? contended
                                : NativeManualRefusal(fence.Authority, !function && value <= 1) is { } deviceRefusal
                                    ? deviceRefusal
                                    : !authority.IsCurrent(fence.Authority)
                                        ? "hardware_authority_stale"
                                        : !function && value > 1 &&
                                          (globalEpoch != Volatile.Read(ref globalStopEpoch) ||
                                           stopEpoch != addressStopEpochs.GetValueOrDefault(address))
                                            ? "emergency_stop_superseded"
                                            : null;
    }

    private HardwareWriteResult WriteFenced(
        LocoNetLocomotiveFence fence,
        int address,
        byte[] message,
        Func<string?> refusal,
        Action accepted)
        => authority.Write(fence.Authority, () =>
        {
            var write = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return write;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (refusal() is { } terminal)
                {
                    write = HardwareWriteResult.Refuse(terminal);
                    return;
                }
                write = Write(message);
                // The authority and the address's contention are proven again after the send.
                // Losing either makes the result uncertain, which faults the connection.
                if (write.Accepted &&
                    (!Live || fence.Source != this || fence.InputEpoch != input?.Epoch ||
                     !authority.IsCurrent(fence.Authority) || fence.Contended(address) is not null))
                    write = new(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
                if (write.Accepted)
                    accepted();
                else if (write.EffectUncertain)
                    Fault("transport_write_failed");
            });
            return write;
        });

    // Whether this connection holds a throttle the server has granted for an address, asked per
    // address instead of inferred from a summary.
    public bool HasAcquiredMotion(int address)
    {
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    // Stop is armed by a speed request, never by an operator-command flag the UI could forget:
    // a forgotten flag is the silent way out of the locomotive safety contract.
    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    // Honours every lease through the locomotive safety fence. A stop cannot honour another owner's
    // contract safely when the address is contended, so the request is refused rather than
    // pretending that the JMRI client has authority over it.
    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence? fence)
    {
        lock (gate)
        {
            if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999)
            {
                return HardwareWriteResult.Refuse("invalid_locomotive_address");
            }

            if (!SafetyCurrent(fence))
            {
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            }

            if (fence!.Contended(address) is { } contended)
            {
                return HardwareWriteResult.Refuse(contended);
            }

            // Without a granted throttle a stop acquires and stops in one message. It does not
            // wait for a grant the way a speed write does.
            var message = locomotives.ContainsKey(address)
                ? JmriMessages.ThrottleStop(address, NextWriteId())
                : JmriMessages.ThrottleAcquireAndStop(address, prefix.Length > 0 ? prefix : null, NextWriteId());

            if (message is null)
            {
                return HardwareWriteResult.Refuse("invalid_locomotive_address");
            }

            // The address epoch rises before the write, so a speed command captured earlier, held
            // or about to replay, is refused as superseded.
            addressStopEpochs[address] = checked(addressStopEpochs.GetValueOrDefault(address) + 1);
            RetireHeldMotion(address);

            return WriteSafety(fence, address, message, () =>
            {
                locomotives[address] = locomotives.GetValueOrDefault(address) with { Speed = 1, Seeded = true };
                commandedMotion.Remove(address);
            });
        }
    }

    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence? fence)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence))
            {
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            }

            if (fence!.Contended(null) is { } contended)
            {
                return HardwareWriteResult.Refuse(contended);
            }

            globalStopEpoch = checked(globalStopEpoch + 1);
            RetireHeldMotion(null);
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");

            // A grant not yet acknowledged cannot guarantee that its Stop follows its hello. Track
            // Off below remains the exact command for such a throttle.
            foreach (var address in locomotives.Keys.ToArray())
            {
                if (JmriMessages.ThrottleStop(address, NextWriteId()) is not { } message)
                {
                    continue;
                }

                result = WriteSafety(fence, null, message, () =>
                {
                    locomotives[address] = locomotives.GetValueOrDefault(address) with { Speed = 1, Seeded = true };
                });

                // The first failed stop ends the sweep before power off. An uncertain failure has
                // already faulted the connection.
                if (!result.Accepted)
                {
                    return result;
                }
            }

            return WriteSafety(fence, null, JmriMessages.PowerWrite(PowerPrefix, false, NextWriteId()), () => commandedMotion.Clear());
        }
    }

    // Writes held behind an unresolved throttle are superseded by a stop, for one address or all.
    private void RetireHeldMotion(int? address)
    {
        var writes = held.Where(write => address is null || write.Address == address).ToArray();
        held.RemoveAll(write => address is null || write.Address == address);

        foreach (var write in writes)
        {
            write.Completion.TrySetResult(HardwareWriteResult.Refuse("emergency_stop_superseded"));
        }
    }

    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence)
        => fence is not null && Live && fence.Source == this && fence.InputEpoch == input!.Epoch;

    private HardwareWriteResult WriteSafety(
        LocoNetLocomotiveSafetyFence fence,
        int? address,
        byte[] message,
        Action accepted)
    {
        var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");

        if (input is null)
        {
            return result;
        }

        feedback.TryUseCurrentInput(input, () =>
        {
            // A fence that went stale leaves the result as the initial refusal instead of
            // reporting a tenure mismatch.
            if (!SafetyCurrent(fence))
            {
                return;
            }

            if (fence.Contended(address) is { } contended)
            {
                result = HardwareWriteResult.Refuse(contended);
                return;
            }

            result = Write(message);

            if (result.Accepted && SafetyCurrent(fence) && fence.Contended(address) is null)
            {
                accepted();
            }
            else if (result.Accepted)
            {
                result = new HardwareWriteResult(
                    false,
                    fence.Contended(address) ?? "connection_tenure_lost_after_write",
                    EffectUncertain: true);
            }

            if (!result.Accepted && result.EffectUncertain)
            {
                Fault("locomotive_stop_write_failed");
            }
        });

        return result;
    }

    // --- Turnouts ---

    // A command fence is captured before a turnout write is accepted and is proven against the
    // connection again when the write goes out.
    public LocoNetTurnoutFence? CaptureTurnoutFence(HardwareCommandFence? admitted = null, int? address = null)
    {
        lock (gate)
        {
            // The range 1 to 2044 bounds turnout addresses here and for device reset and signal
            // fences.
            if (!Live || address is < 1 or > 2044)
            {
                return null;
            }

            var fence = admitted ?? authority.Capture();

            return fence is not null && authority.IsCurrent(fence)
                ? new LocoNetTurnoutFence(this, fence, input!.Epoch)
                : null;
        }
    }

    public Task<LocoNetPulseDispatch> SetTurnoutAsync(
        int address,
        TurnoutPosition position,
        LocoNetTurnoutFence? fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null,
        TurnoutOutputSettings? settings = null)
    {
        if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        }

        lock (gate)
        {
            using var token = outputSnapshot.Begin(SnapshotLocked());
            // A direct device command dispatches inside its source's currency check; otherwise the
            // turnout goes straight to the JMRI write path.
            return Task.FromResult(device?.Direct is not null
                ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, () => DispatchTurnout(fence, device))
                : DispatchTurnout(fence, device));
        }

        LocoNetPulseDispatch DispatchTurnout(LocoNetTurnoutFence? expectedFence, PoweredTurnoutCommand? expectedDevice)
        {
            if (expectedFence?.Source != this)
            {
                return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            }

            if (!Live || expectedFence.InputEpoch != input!.Epoch)
            {
                return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            }

            var name = JmriMessages.TurnoutName(prefix, address);

            // An unknown prefix forbids the write rather than guessing one.
            if (name is null)
            {
                return LocoNetPulseDispatch.Refuse(prefix.Length == 0 ? "jmri_system_prefix_unknown" : "invalid_turnout_target");
            }

            // The id is taken before authority runs, so a refused turnout write simply wastes one
            // id.
            var writeId = NextWriteId();

            if (JmriMessages.TurnoutWrite(name, position == TurnoutPosition.Reverse, writeId) is not { } message)
            {
                return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            }

            var result = authority.WriteTurnout(expectedFence.Authority, ConnectionId, input!.Epoch, address, position, () =>
            {
                var route = expectedDevice?.Route;

                if (route is null)
                {
                    return AdmitTurnout();
                }

                return route.Source.WriteWhileRouteClear(route, input, AdmitTurnout);
            });

            // Lost tenure on the feedback input faults even when no bytes were sent, because the
            // connection can no longer report anything.
            if (result.EffectUncertain)
            {
                Fault("transport_write_failed");
            }
            else if (result.Reason == "sensor_input_tenure_lost")
            {
                Fault(result.Reason!);
            }

            return new LocoNetPulseDispatch(result, null);

            HardwareWriteResult AdmitTurnout()
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return HardwareWriteResult.Refuse("hardware_command_cancelled");
                }

                if (!Live)
                {
                    return HardwareWriteResult.Refuse("connection_not_actuating");
                }

                if (NativeManualRefusal(expectedFence!.Authority) is { } deviceRefusal)
                {
                    return HardwareWriteResult.Refuse(deviceRefusal);
                }

                if (expectedFence.Authority.DeviceResetTurnout is not null && !DeviceResetPowerCurrent)
                {
                    return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
                }

                var deviceLine = expectedDevice?.Direct;
                if (deviceLine is null)
                {
                    return CommitTurnout();
                }

                return deviceLine.WriteWhileCurrent(CommitTurnout);
            }

            HardwareWriteResult CommitTurnout()
                => feedback.WriteTurnoutWhileCurrent(
                    input,
                    TurnoutFeedbackAddress.Native(ConnectionId, address),
                    position,
                    TurnoutWriteAcceptance.StationAnswers,
                    () =>
            {
                if (!Live)
                {
                    return HardwareWriteResult.Refuse("connection_not_actuating");
                }

                var writeDevice = expectedDevice?.Direct;
                if (writeDevice is null)
                {
                    return WriteJmriTurnout();
                }

                return writeDevice.WriteWhilePolicyCurrent(WriteJmriTurnout);
            });

            HardwareWriteResult WriteJmriTurnout()
            {
                var sent = Write(message);

                // The fence's source cannot change, so this check never turns an accepted send
                // into an uncertain one.
                if (sent.Accepted && expectedFence!.Source != this)
                {
                    return new HardwareWriteResult(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                }

                if (sent.Accepted)
                {
                    // Subscribed on accept rather than on the answer, so the object's own reports
                    // reach this connection.
                    subscribed.Add(name);
                }

                if (sent.Accepted && !sent.EffectUncertain)
                {
                    // The pending writes are bounded; the oldest is dropped to make room for the
                    // newest accepted bytes.
                    if (turnoutWrites.Count >= MaximumTurnoutWrites)
                    {
                        turnoutWrites.Remove(turnoutWrites.MinBy(static row => row.Value.AcceptedAt).Key);
                    }

                    turnoutWrites[writeId] = (
                        name,
                        new[] { (TurnoutFeedbackAddress.Native(ConnectionId, address), position) },
                        Now());
                }

                return sent;
            }
        }
    }

    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            if (!DeviceResetPowerCurrent || address is < 1 or > 2044) return null;
            var fence = authority.CaptureDeviceResetTurnout(lease, ConnectionId, input!.Epoch, address, position);
            return fence is null ? null : new LocoNetTurnoutFence(this, fence, input.Epoch);
        }
    }

    /// <summary>
    /// True only for a power-on report from this connection epoch and this input epoch. Sequence 0
    /// would mean no report has been made.
    /// </summary>
    private bool DeviceResetPowerCurrent
        => Live && trackPower is { IsOn: true, Sequence: > 0 } power
            && power.ConnectionEpoch == ConnectionEpoch && power.InputEpoch == input!.Epoch;

    public Guid? CurrentSignalOutputEpoch()
    {
        lock (gate) return Live ? input!.Epoch : null;
    }

    public LocoNetSignalOutputFence? CaptureSignalOutputFence(
        NativeHardwareOperatingLease lease,
        NativeSignalOutputCommand command,
        HardwareCommandFence? positive)
    {
        lock (gate)
        {
            if (!Live || command.ConnectionId != ConnectionId
                || command.Address is < 1 or > 2044)
                return null;
            if (command.IsSteadyDanger)
            {
                var grant = authority.CaptureSignalDanger(lease, input!.Epoch, command);
                return grant is null ? null : new(this, input!.Epoch, command, null, grant);
            }
            return positive is not null && ReferenceEquals(positive.NativeManualLease, lease)
                && NativeManualRefusal(positive) is null && authority.IsCurrent(positive)
                ? new(this, input!.Epoch, command, positive, null) : null;
        }
    }

    public Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // A fence must carry exactly one of a positive command fence or a danger grant, and
            // the danger grant must match the command's steady-danger flag.
            if (fence.Source != this || fence.Command != command || command.ConnectionId != ConnectionId
                || command.IsSteadyDanger != (fence.Danger is not null) || (fence.Positive is null) == (fence.Danger is null))
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch)
                return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var name = JmriMessages.TurnoutName(prefix, command.Address);
            if (name is null)
                return Task.FromResult(HardwareWriteResult.Refuse(
                    prefix.Length == 0 ? "jmri_system_prefix_unknown" : "signal_output_fence_invalid"));
            // Signal writes use id 0, so the answer is uncorrelated and is read as an unsolicited
            // turnout report.
            var message = JmriMessages.TurnoutWrite(name, command.Thrown, 0);
            if (message is null)
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));

            bool entered = false;
            HardwareWriteResult WriteSignal()
                => writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, () =>
                {
                    // entered lets the write happen at most once, even if writeWhileCurrent calls
                    // the callback again. An accepted result with no write is refused.
                    if (entered) return HardwareWriteResult.Refuse("signal_output_already_written");
                    if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                    if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                    var positiveFence = fence.Positive;
                    if (positiveFence is not null && NativeManualRefusal(positiveFence) is { } refusal)
                        return HardwareWriteResult.Refuse(refusal);
                    entered = true;
                    return Write(message);
                }));
            var result = fence.Danger is { } grant
                ? authority.WriteSignalDanger(grant, input!.Epoch, command, WriteSignal)
                : authority.Write(fence.Positive!, WriteSignal);
            if (result.Accepted && !entered) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason!);
            return Task.FromResult(result);
        }
    }

    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor? cursor)
    {
        lock (gate)
        {
            // Cab input is served only while connected with a current, valid proof. The returned
            // batch carries that proof.
            if (Terminal || input is null || !feedback.IsCurrent(input.Input, input.Epoch)
                || (LocoNetConnectionPhase)phase != LocoNetConnectionPhase.Connected || !input.Proof.IsValid)
            {
                return LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0);
            }

            var reading = ReadCab(cursor);
            return reading.Success ? reading with { InputProof = input.Proof } : reading;
        }
    }

    private LocoNetInputBatch ReadCab(LocoNetInputCursor? cursor)
    {
        var inputEpoch = input!.Epoch;

        if (cursor is null)
        {
            return LocoNetInputBatch.Complete(ConnectionId, ConnectionEpoch, inputEpoch, cabSequence, cab.ToImmutableArray());
        }

        if (cursor.ConnectionId != ConnectionId || cursor.ConnectionEpoch == Guid.Empty ||
            cursor.InputEpoch == Guid.Empty || cursor.LastSequence < 0)
        {
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        }

        if (cursor.ConnectionEpoch != ConnectionEpoch || cursor.InputEpoch != inputEpoch)
        {
            return LocoNetInputBatch.Fail("loconet_input_changed", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        }

        // A cursor beyond the newest sequence cannot have come from this epoch's history.
        if (cursor.LastSequence > cabSequence)
        {
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        }

        // A cursor may resume only if the row right after its last one is still kept. For example,
        // with firstRetainedCab 600, a cursor at 598 asks for 599, which was dropped, so it gets a
        // history gap; a cursor at 599 is served.
        if (cursor.LastSequence + 1 < firstRetainedCab)
        {
            return LocoNetInputBatch.Fail("loconet_input_history_gap", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        }

        return LocoNetInputBatch.Complete(
            ConnectionId,
            ConnectionEpoch,
            inputEpoch,
            cabSequence,
            cab.Where(row => row.Sequence > cursor.LastSequence).ToImmutableArray());
    }

    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            return !Live
                ? HardwareWriteResult.Refuse("connection_not_actuating")
                : cancellation.IsCancellationRequested
                    ? HardwareWriteResult.Refuse("hardware_command_cancelled")
                    : Interrogate(Now(), "requested");
        }
    }

    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
        => fence.NativeManualLease is null ? null
            : !stop && !DeviceResetPowerCurrent ? "native_manual_track_power_not_on"
            : HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);

    // One asked-for state that the server has not yet answered. Name is what a refusal of the
    // question is reported against.
    private sealed record Question(int Id, string Kind, byte[] Message, string Name, long AskedAt);

    // A locomotive write held until the server grants its throttle.
    private sealed record HeldWrite(
        int Address,
        Func<HardwareWriteResult> Write,
        Func<string?> Refusal,
        TaskCompletionSource<HardwareWriteResult> Completion);

    // The last state this connection knows for one address's throttle.
    private readonly record struct Locomotive(int Speed, bool Forward, uint Functions, uint FunctionsKnown, bool Seeded);

    // Holds the connection's gate until disposed.
    private sealed class NativeStartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        /// <summary>
        /// The lock is taken in the constructor, so the caller holds the gate until Dispose. A
        /// second Dispose does nothing, so the monitor is exited only once.
        /// </summary>
        internal NativeStartupGuard(object gate) { this.gate = gate; Monitor.Enter(gate); }

        public void Dispose()
        {
            if (disposed) return;

            Monitor.Exit(gate);
            disposed = true;
        }
    }
}
