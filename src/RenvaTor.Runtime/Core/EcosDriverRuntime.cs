/*
 * Drives one ECoS command station over a TCP transport. RunAsync opens the sensor input, asks the
 * station to identify itself, and then runs two loops until the lifetime token is cancelled: a
 * read loop that decodes frames and a 10 ms maintenance loop. Both loops and every public call
 * share one lock. Questions queue and go out one at a time, and each matching reply closes the
 * outstanding one and sends the next. Event lines update sensors, turnouts, track power and
 * locomotive records and feed the feedback store. Caller commands pass fences tied to the live
 * input epoch and output authority, and Finish tears all state down once.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Native ECoS command-station driver: ECoSNet text frames over TCP.
///
/// <para>
/// Questions are serialized: at most one question is outstanding and its expected answer
/// closes it. A question with no answer closes after <see cref="AnswerWindow"/> and is
/// traced rather than hanging.
/// </para>
///
/// <para>
/// The roster is the station's locomotive list read live; a command to a locomotive whose
/// object was never listed is refused rather than guessed.
/// </para>
/// </summary>
internal sealed class EcosDriverRuntime : IHardwareDriverRuntime
{
    /// <summary>The longest an outstanding question may wait before it closes unanswered.</summary>
    internal static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(5);

    /// <summary>The longest the station has to identify itself while the connection is starting.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The longest the roster takes to settle after connect: readiness must not wait forever
    /// for a list that never closes.
    /// </summary>
    internal static readonly TimeSpan RosterWindow = TimeSpan.FromSeconds(8);

    /// <summary>The window after an interrogation inside which answers count as its reports.</summary>
    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;

    /// <summary>The deepest question queue.</summary>
    internal const int MaximumQuestions = 8192;

    /// <summary>The most writes that may wait for the station's answer.</summary>
    internal const int MaximumHeldWrites = 128;

    /// <summary>The most turnout answers awaited at once.</summary>
    internal const int MaximumTurnoutAnswers = 128;

    /// <summary>The most cab observations retained.</summary>
    internal const int CabHistory = 512;

    /// <summary>
    /// Size of the single buffer ReadLoop reuses for every receive; only the bytes actually
    /// received are handed to the frame reader.
    /// </summary>
    private const int ReceiveBuffer = 8192;

    /// <summary>
    /// The one lock guarding all mutable fields below. The read loop, the maintenance loop, every
    /// public entry point and NativeStartupGuard all take it, so frame handling, timeouts and
    /// writes never interleave.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by Finish; both ReadLoop and MaintenanceLoop wait on its token, so cancelling it
    /// is what lets RunAsync return.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completes when the roster first settles (listing, or RosterWindow expiry) or when Finish
    /// runs, whichever comes first. RunContinuationsAsynchronously keeps awaiting code from running
    /// on the thread that completes it while that thread holds the gate.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    private readonly string host;
    private readonly EcosFrameReader reader = new();
    /// <summary>
    /// FIFO of questions waiting to be sent. Pump sends the head only while no question is
    /// outstanding, and Ask drops new ones once MaximumQuestions are queued.
    /// </summary>
    private readonly Queue<Question> questions = [];
    private readonly Dictionary<int, int> locomotiveObjects = []; // LocoNet address -> ECoS object id
    private readonly Dictionary<int, int> locomotiveAddresses = []; // object id -> LocoNet address
    private readonly Dictionary<int, int> accessoryObjects = []; // accessory address -> object id
    private readonly Dictionary<int, string> locomotiveProtocols = []; // LocoNet address -> the station's protocol word
    private readonly Dictionary<int, bool> accessoryStates = []; // accessory object id -> last reported thrown
    /// <summary>
    /// Accessory object ids whose last switching report said they are still moving; membership
    /// overrides the stored state when a turnout position is reported.
    /// </summary>
    private readonly HashSet<int> switchingAccessories = [];
    private readonly Dictionary<int, int> modules = []; // station module object id -> its ports
    /// <summary>
    /// Object ids this host has queued a view subscription for. It stops duplicate subscriptions
    /// and tells Finish which views to release at sign-off.
    /// </summary>
    private readonly HashSet<int> viewed = [];
    /// <summary>
    /// Locomotive object ids on which the station granted this host control; a write to an object
    /// in this set is sent at once instead of being held.
    /// </summary>
    private readonly HashSet<int> controls = [];
    /// <summary>
    /// Locomotive object ids with a control request queued or outstanding, so a second write to the
    /// same object waits instead of asking again.
    /// </summary>
    private readonly HashSet<int> controlsPending = [];
    /// <summary>
    /// Locomotive writes waiting for the roster or for control. An ObjectId of 0 means the address
    /// was not yet resolved to an object when the write arrived; PumpHeld resolves those later.
    /// </summary>
    private readonly List<HeldWrite> held = [];
    /// <summary>
    /// Turnout writes awaiting the station's reply, keyed by the command text the reply echoes,
    /// with the feedback addresses to settle when it arrives. WriteFrame drops the oldest entry
    /// once MaximumTurnoutAnswers are pending.
    /// </summary>
    private readonly List<(string Command, IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> Addresses)> turnoutAnswers = [];
    private readonly Dictionary<int, bool> sensors = []; // by SENSOR_ADDRESS packing
    /// <summary>
    /// Last port bit word seen per feedback module; a missing entry reads as -1 so the first word
    /// always counts as changed.
    /// </summary>
    private readonly Dictionary<int, int> moduleStates = [];
    /// <summary>
    /// Last known speed and direction per locomotive address, set from station reports or from
    /// accepted writes.
    /// </summary>
    private readonly Dictionary<int, (int Speed128, bool Forward)> locomotives = [];
    /// <summary>
    /// Function on/off bits per address, bit n for function n (0..31).
    /// </summary>
    private readonly Dictionary<int, uint> locomotiveFunctions = [];
    /// <summary>
    /// Which function bits in locomotiveFunctions have actually been reported or written; a clear
    /// bit here means the matching function bit is unknown, not off.
    /// </summary>
    private readonly Dictionary<int, uint> locomotiveFunctionsKnown = [];
    /// <summary>
    /// Addresses whose last known or pending speed is above 1, which MayHoldCommandedMotion reports
    /// to callers.
    /// </summary>
    private readonly HashSet<int> commandedMotion = [];
    /// <summary>
    /// Per-address emergency-stop counter. A refusal closure captures the value when the command is
    /// made and refuses motion if it has changed by write time.
    /// </summary>
    private readonly Dictionary<int, long> addressStopEpochs = [];
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    /// <summary>
    /// Bounded history of cab observations numbered by cabSequence, read by ReadThrottleInput
    /// through cursors.
    /// </summary>
    private readonly List<LocoNetSlotObservation> cab = [];
    private SensorInputTenure? input;
    private LocoNetConnectionPhase phase;
    private Question? outstanding;
    private string? reason;
    private string? lastStationRefusal;
    private string product = "";
    private string protocolVersion = "";
    private string applicationVersion = "";
    private string hardwareVersion = "";
    /// <summary>
    /// Clock timestamp when RunAsync began Connecting; ConnectTimeout is measured from it.
    /// </summary>
    private long startedAt;
    /// <summary>
    /// Largest timestamp Now has returned; a smaller reading makes Now fault the connection.
    /// </summary>
    private long lastClock;
    /// <summary>
    /// Timestamp when the outstanding question was sent; AnswerWindow is measured from it.
    /// </summary>
    private long askedAt;
    private long readSequence;
    /// <summary>
    /// Timestamp when Identify moved the phase to Connected; RosterWindow is measured from it.
    /// </summary>
    private long connectedAt;
    private long written;
    private long reports;
    private long turnoutReports;
    /// <summary>
    /// Timestamp of the latest interrogation; ObserveAnswer counts reports only inside SettleWindow
    /// after it.
    /// </summary>
    private long interrogatedAt;
    private long interrogations;
    private long interrogateReports;
    /// <summary>
    /// Bumped by TrackPowerOff and EmergencyStopAll; any motion command whose refusal closure
    /// captured an older value is refused as superseded.
    /// </summary>
    private long globalStopEpoch;
    private long powerSequence;
    private long stationRefusals;
    private long unanswered;
    private long takeovers;
    private long controlRefusals;
    private long cabSequence;
    /// <summary>
    /// Sequence of the oldest observation still in cab. It starts at 1 because the first
    /// observation takes sequence 1, and trimming advances it.
    /// </summary>
    private long firstRetainedCab = 1;
    private DateTimeOffset? interrogatedAtUtc;
    private DateTimeOffset? lastReportUtc;
    /// <summary>
    /// Set from 0 to 1 by RunAsync with Interlocked.Exchange so a second run is refused.
    /// </summary>
    private int started;
    /// <summary>
    /// Above zero while Write is sending; EnterNativeStartupGuard refuses to hand out the lock
    /// during a send.
    /// </summary>
    private int nativeWriteDepth;
    private bool transportReleased;
    /// <summary>
    /// Last power state written to the trace, so only changes are traced. It starts false, so a
    /// first report of power off is not traced.
    /// </summary>
    private bool tracedPower;
    private TrackPowerObservation? trackPower;
    /// <summary>
    /// Set once by the first roster listing or by RosterWindow expiry. After that, addresses the
    /// roster does not name are refused instead of held.
    /// </summary>
    private bool rosterSettled;
    /// <summary>
    /// Set by any received bytes; at the connect timeout it chooses between handshake_timeout
    /// (silence) and ecos_station_not_identified (bytes arrived but no identity).
    /// </summary>
    private bool heardAnything;

    /// <summary>
    /// Validates the identity, endpoint kind and clock before storing anything. An empty connection
    /// id, a non-TCP endpoint or a clock with no positive tick frequency throws
    /// InvalidDataException.
    /// </summary>
    internal EcosDriverRuntime(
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
            throw new InvalidDataException("ECoS connection identity is invalid.");
        }

        if (endpoint.Kind != "Tcp")
        {
            throw new InvalidDataException("hardware_transport_kind_invalid");
        }

        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.learn = learn;
        host = endpoint.Host;
        this.clock = clock ?? TimeProvider.System;
        // Elapsed-time arithmetic converts ticks with this frequency, so a zero or negative value
        // would make every window check meaningless.
        if (this.clock.TimestampFrequency <= 0)
        {
            throw new InvalidDataException("ECoS clock is invalid.");
        }
    }

    public Guid ConnectionId { get; }

    /// <summary>The fresh driver-process fact surfaced in station evidence.</summary>
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();

    /// <summary>Completes once the connection is ready or has ended.</summary>
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

    /// <summary>
    /// The snapshot is built under the gate by SnapshotLocked and passed through outputSnapshot,
    /// which SetTurnoutAsync also begins with its own published snapshot while a turnout dispatch
    /// runs.
    /// </summary>
    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        // Station facts and track power appear only while Live; after a fault or lost tenure, Ecos
        // and the power field are null. The sensor figure counts occupied sensors only, and the
        // question count adds one while a question is outstanding.
        var live = Live;
        return new(
            ConnectionId,
            ConnectionEpoch,
            phase,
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
            Ecos = live
                ? new EcosStationFacts(
                    product,
                    applicationVersion,
                    hardwareVersion,
                    protocolVersion,
                    modules.Count,
                    sensors.Count(entry => entry.Value),
                    accessoryObjects.Count,
                    locomotiveObjects.Count,
                    rosterSettled,
                    controls.Count,
                    lastReportUtc,
                    stationRefusals,
                    lastStationRefusal,
                    controlRefusals,
                    takeovers,
                    unanswered,
                    held.Count,
                    questions.Count + (outstanding is null ? 0 : 1))
                : null,
        };
    }

    /// <inheritdoc cref="IHardwareDriverRuntime"/>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        // Exchange returns the previous value, so only the first caller sees 0; later calls throw.
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException("ECoS connection is already running.");
        }

        // A caller cancellation closes the connection through the public Close, which takes the
        // gate itself; disposing the registration at the end detaches it.
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"));
        lock (gate)
        {
            // The sensor input opens and the identity question goes out first; Connected waits for
            // the station's answer to it (Identify), inside ConnectTimeout of startedAt.
            try { input = feedback.OpenInput(ConnectionId); }
            catch
            {
                // If the input cannot be opened, the connection faults before any question is sent
                // or any loop starts; Finish has already completed Ready.
                Fault("sensor_input_tenure_invalid");
                return Snapshot();
            }
            startedAt = Now();
            phase = LocoNetConnectionPhase.Connecting;
            // The identity question goes to object 1. Pump sends it at once, and Receive routes
            // its reply through Answered to Identify.
            Ask(EcosPackets.SystemInfoCommand, EcosPackets.SystemInfo(), "connect", 1);
            Pump();
        }
        // Both loops run until the lifetime token is cancelled; WhenAll also rethrows a
        // maintenance failure after that loop has faulted the connection.
        Task reader = ReadLoop();
        Task worker = MaintenanceLoop();
        await Task.WhenAll(reader, worker).ConfigureAwait(false);
        return Snapshot();
    }

    private async Task ReadLoop()
    {
        var buffer = new byte[ReceiveBuffer];
        try
        {
            // Each positive count is processed; a zero count (stream ended) leaves the loop and
            // faults the connection as a read failure.
            while (await transport.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false) is > 0 and var count)
            {
                SensorTransportReceipt? receipt;
                lock (gate)
                {
                    // Once the connection is terminal, later bytes are ignored and the loop ends
                    // quietly.
                    if (Terminal)
                    {
                        return;
                    }

                    // Every receive gets a fresh receipt number. A missing input or a withdrawn
                    // tenure throws here, and the general catch below turns that into
                    // transport_read_failed.
                    readSequence++;
                    receipt = input is null
                        ? throw new InvalidOperationException("ECoS read has no admitted sensor input.")
                        : feedback.CreateTransportReceipt(input, readSequence)
                            ?? throw new InvalidOperationException("ECoS sensor input tenure was withdrawn.");
                    heardAnything = true;
                    // One receive may complete zero, one or several frames, and all of them share
                    // this receipt; a frame cut across receives is left for the reader to finish
                    // on a later call.
                    foreach (var frame in reader.Append(buffer.AsSpan(0, count)))
                    {
                        Receive(frame, receipt);
                    }
                }
            }

            lock (gate)
            {
                Fault("transport_read_failed");
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            lock (gate)
            {
                Close("connection_cancelled");
            }
        }
        catch
        {
            lock (gate)
            {
                Fault("transport_read_failed");
            }
        }
    }

    private async Task MaintenanceLoop()
    {
        // The 10 ms tick bounds how late a timeout fires: a 5 s answer window closes between 5.00
        // and about 5.01 s.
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
        }
        catch
        {
            lock (gate)
            {
                Fault("maintenance_worker_failed");
            }

            // Rethrown so RunAsync's WhenAll surfaces the failure after the connection has
            // faulted.
            throw;
        }
    }

    /// <summary>
    /// Checks, in order, tenure, connect timeout, question timeout and roster timeout. It is
    /// internal, so it can be driven directly instead of waiting for the timer.
    /// </summary>
    internal void Maintain()
    {
        lock (gate)
        {
            // Nothing is maintained after the end, or while phase still holds its default value.
            if (Terminal || phase == default)
            {
                return;
            }

            // A lost or replaced sensor-input tenure is found here on the next tick even with no
            // traffic, and it faults the connection.
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch))
            {
                Fault("sensor_input_tenure_lost");
                return;
            }

            var now = Now();
            // During Connecting only the connect timeout applies, so the identity question is
            // never closed by AnswerWindow. Example: startedAt at T with no identity by T+10 s
            // faults, with the reason depending on heardAnything.
            if (phase == LocoNetConnectionPhase.Connecting)
            {
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout)
                {
                    Fault(heardAnything ? "ecos_station_not_identified" : "handshake_timeout");
                }

                return;
            }

            // A question unanswered for 5 s is counted, recorded as the last refusal and passed to
            // Answered with a null frame, so a pending control request releases its held writes
            // with ecos_command_unanswered; then the next question is sent.
            if (outstanding is { } silent && clock.GetElapsedTime(askedAt, now) >= AnswerWindow)
            {
                unanswered++;
                lastStationRefusal = "ecos_command_unanswered";
                Trace($"the station did not answer {silent.Command} inside its window; asking the next");
                outstanding = null;
                Answered(silent, null);
                Pump();
            }

            // If no listing arrives within 8 s of Connected, the roster is treated as settled so
            // Ready completes. PumpHeld then refuses held writes whose address has no object with
            // ecos_object_unknown.
            if (!rosterSettled && clock.GetElapsedTime(connectedAt, now) >= RosterWindow)
            {
                rosterSettled = true;
                Trace("the station did not finish listing its locomotives; addresses it has not named are refused");
                ready.TrySetResult(Snapshot());
                PumpHeld();
            }
        }
    }

    /// <summary>
    /// Only enqueues; the caller must call Pump to send. A null frame means EcosPackets could not
    /// encode the command, and it is skipped without a trace; a full queue drops the question with
    /// a trace.
    /// </summary>
    private void Ask(string command, byte[]? frame, string cause, int objectId)
    {
        if (frame is null)
        {
            return;
        }

        if (questions.Count >= MaximumQuestions)
        {
            Trace($"the question queue is full; {command} was not asked");
            return;
        }

        questions.Enqueue(new Question(command, frame, cause, objectId));
    }

    /// <summary>
    /// Sends at most one question per call: after a successful write outstanding is set, which ends
    /// the loop. A failed write faults, and Finish then clears the queue.
    /// </summary>
    private void Pump()
    {
        while (outstanding is null && questions.Count > 0)
        {
            var next = questions.Dequeue();
            if (!Write(next.Frame).Accepted)
            {
                Fault("transport_write_failed");
                return;
            }

            outstanding = next;
            askedAt = Now();
        }
    }

    /// <summary>
    /// Handles a reply in three steps: settle a pending turnout write, close the outstanding
    /// question, then apply the frame's object lines. Events only feed the object handlers and the
    /// interrogation report count.
    /// </summary>
    private void Receive(EcosFrame frame, SensorTransportReceipt receipt)
    {
        var now = Now();
        if (frame.Kind == EcosFrameKind.Reply)
        {
            // Turnout writes are not questions. A reply can settle one of them and, if its command
            // also matches, close the outstanding question in the same pass.
            var turnout = turnoutAnswers.FindIndex(row => frame.Answers(row.Command));
            if (turnout >= 0)
            {
                var addresses = turnoutAnswers[turnout].Addresses;
                turnoutAnswers.RemoveAt(turnout);
                // An Ok reply accepts the turnout positions; otherwise they are refused with the
                // refusal word mapped from the result code.
                if (input is not null)
                {
                    feedback.SettleTurnoutAcceptance(input, addresses, frame.Ok, frame.Ok ? null : EcosPackets.RefusalFor(frame.ResultCode));
                }
            }
        }

        // The reply closes the outstanding question only when it answers that question's command;
        // other replies fall through.
        if (frame.Kind == EcosFrameKind.Reply && outstanding is { } asking && frame.Answers(asking.Command))
        {
            outstanding = null;
            Answered(asking, frame);
            // Answered may fault (a failed identity does), so handling stops before pumping or
            // touching object state.
            if (Terminal)
            {
                return;
            }

            Pump();
            if (Terminal)
            {
                return;
            }
        }
        else if (frame.Kind == EcosFrameKind.Reply && !frame.Ok)
        {
            // A refused reply that answers no outstanding question still counts as a
            // station refusal rather than being ignored.
            CountStationRefusal(EcosPackets.RefusalFor(frame.ResultCode), frame);
        }

        // GroupBy keeps the order in which object ids first appear, so objects are handled in
        // frame order and each handler sees all its lines together.
        foreach (var group in frame.Lines.GroupBy(static line => line.ObjectId))
        {
            ReceiveObject(frame, group.Key, [.. group], receipt, now);
            if (Terminal)
            {
                return;
            }
        }

        // Only events are counted here; replies are counted by Answered and the object handlers.
        if (frame.Kind == EcosFrameKind.Event)
        {
            ObserveAnswer(now);
        }
    }

    /// <summary>
    /// Dispatches by the question's command text, so the strings compared here must match those
    /// Interrogate and ReceiveObject pass to Ask. A null frame means the question timed out.
    /// </summary>
    private void Answered(Question asking, EcosFrame? frame)
    {
        // The identity question is special: a timeout or refusal of it faults the connection in
        // Identify.
        if (asking.Command == "get(1, info)")
        {
            Identify(frame);
            return;
        }

        // Among other timed-out questions, only a control request needs any follow-up.
        if (frame is null)
        {
            ReleaseControlRequest(asking, null);
            return;
        }

        // A refused answer is counted, and if it was a control request, its held writes are
        // refused with the station's refusal word.
        if (!frame.Ok)
        {
            CountStationRefusal(EcosPackets.RefusalFor(frame.ResultCode), frame);
            ReleaseControlRequest(asking, frame);
            return;
        }

        // Any answer the station gave is a proof of exchange, whatever command it answers.
        ObserveAnswer(Now());
        // The three list answers rebuild their maps. Every other Ok answer (views, status, states,
        // control) goes to ReleaseControlRequest, which acts only on control requests.
        if (asking.Command == "queryObjects(26, ports)")
        {
            ReceiveModules(frame);
            return;
        }

        if (asking.Command == "queryObjects(11, addr)")
        {
            ReceiveAccessories(frame);
            return;
        }

        if (asking.Command == "queryObjects(10, addr, name, protocol)")
        {
            ReceiveRoster(frame);
            return;
        }

        ReleaseControlRequest(asking, frame);
    }

    /// <summary>
    /// Moves the phase to Connected only for an Ok answer that EcosPackets accepts as a station
    /// identity. It then queues views on the system, feedback, accessory and locomotive managers
    /// ahead of the first interrogation.
    /// </summary>
    private void Identify(EcosFrame? frame)
    {
        if (frame is not { Ok: true })
        {
            Fault("ecos_station_not_identified");
            return;
        }

        var identity = EcosPackets.ReadIdentity(frame);
        if (!EcosPackets.IsStationIdentity(frame, identity))
        {
            Trace("the answer on port 15471 was framed as ECoSNet and was not an ECoS");
            Fault("ecos_station_not_identified");
            return;
        }

        // An empty product name is shown as "ECoS" in the station facts.
        product = identity.Product.Length == 0 ? "ECoS" : identity.Product;
        protocolVersion = identity.ProtocolVersion;
        applicationVersion = identity.ApplicationVersion;
        hardwareVersion = identity.HardwareVersion;
        phase = LocoNetConnectionPhase.Connected;
        connectedAt = Now();
        Trace(
            $"phase Connected: {product} application {(applicationVersion.Length == 0 ? "-" : applicationVersion)} " +
            $"hardware {(hardwareVersion.Length == 0 ? "-" : hardwareVersion)}");
        // Object 1 is the system, 26 the feedback manager, 11 the accessory manager and 10 the
        // locomotive manager, matching the Release cases in Finish.
        Subscribe(1, "request(1, view)", EcosPackets.ViewSystem());
        Subscribe(26, "request(26, view)", EcosPackets.ViewFeedbackManager());
        Subscribe(11, "request(11, view)", EcosPackets.ViewAccessoryManager());
        Subscribe(10, "request(10, view)", EcosPackets.ViewLocomotiveManager());
        Interrogate(connectedAt, "connect");
    }

    /// <summary>
    /// The id is marked as viewed when queued, not when answered, so each object gets at most one
    /// subscription per session.
    /// </summary>
    private void Subscribe(int objectId, string command, byte[]? frame)
    {
        if (frame is null || !viewed.Add(objectId))
        {
            return;
        }

        Ask(command, frame, "view", objectId);
    }

    /// <summary>
    /// Replaces the module map with the new listing and queues a view and a state question per
    /// module. Sensor and module-state caches are kept, so unchanged ports do not report again.
    /// </summary>
    private void ReceiveModules(EcosFrame frame)
    {
        var listed = EcosPackets.ReadFeedbackModules(frame);
        modules.Clear();
        foreach (var module in listed)
        {
            modules[module.ObjectId] = module.Ports;
            Subscribe(module.ObjectId, EcosPackets.ViewModuleCommand(module.ObjectId), EcosPackets.ViewModule(module.ObjectId));
            Ask(EcosPackets.ModuleStateCommand(module.ObjectId), EcosPackets.ModuleState(module.ObjectId), "interrogate", module.ObjectId);
        }

        Trace($"the station listed {listed.Count} feedback module(s)");
    }

    /// <summary>
    /// Replaces the address-to-object map and queues a view and a state question per accessory; the
    /// last reported states stay keyed by object id.
    /// </summary>
    private void ReceiveAccessories(EcosFrame frame)
    {
        var listed = EcosPackets.ReadAccessories(frame);
        accessoryObjects.Clear();
        foreach (var accessory in listed)
        {
            accessoryObjects[accessory.Address] = accessory.ObjectId;
            Subscribe(accessory.ObjectId, EcosPackets.ViewAccessoryCommand(accessory.ObjectId), EcosPackets.ViewAccessory(accessory.ObjectId));
            Ask(EcosPackets.AccessoryStateCommand(accessory.ObjectId), EcosPackets.AccessoryState(accessory.ObjectId), "interrogate", accessory.ObjectId);
        }

        Trace($"the station listed {listed.Count} accessor{(listed.Count == 1 ? "y" : "ies")}");
    }

    /// <summary>
    /// Rebuilds the three locomotive maps from the listing and subscribes new objects. The first
    /// listing settles the roster and completes Ready; later LIST_CHANGED listings only refresh the
    /// maps and resolve held writes.
    /// </summary>
    private void ReceiveRoster(EcosFrame frame)
    {
        var listed = EcosPackets.ReadLocomotives(frame);
        locomotiveObjects.Clear();
        locomotiveAddresses.Clear();
        locomotiveProtocols.Clear();
        foreach (var locomotive in listed)
        {
            locomotiveObjects[locomotive.Address] = locomotive.ObjectId;
            locomotiveAddresses[locomotive.ObjectId] = locomotive.Address;
            locomotiveProtocols[locomotive.Address] = locomotive.Protocol;
            Subscribe(locomotive.ObjectId, EcosPackets.ViewLocomotiveCommand(locomotive.ObjectId), EcosPackets.ViewLocomotive(locomotive.ObjectId));
        }

        // Said once here rather than quietly: locomotives on a protocol other than DCC are counted.
        var foreign = locomotiveProtocols.Count(static entry => !entry.Value.StartsWith("DCC", StringComparison.OrdinalIgnoreCase));
        Trace($"the station listed {listed.Count} locomotive(s), {foreign} of them on a protocol other than DCC");
        if (!rosterSettled)
        {
            rosterSettled = true;
            ready.TrySetResult(Snapshot());
        }

        // Held writes that arrived before their object was known are resolved against the new
        // maps.
        PumpHeld();
    }

    /// <summary>
    /// Acts only on questions with cause "control" for a locomotive object. A grant adds the object
    /// to controls and runs its held writes; a refusal or timeout refuses them with that reason.
    /// </summary>
    private void ReleaseControlRequest(Question asking, EcosFrame? frame)
    {
        if (!EcosPackets.IsLocomotiveObject(asking.ObjectId) || asking.Cause != "control")
        {
            return;
        }

        controlsPending.Remove(asking.ObjectId);
        if (frame is { Ok: true })
        {
            controls.Add(asking.ObjectId);
            Trace($"this host holds the control on object {asking.ObjectId}");
            ReleaseHeldFor(asking.ObjectId, null);
            return;
        }

        // A timeout gives ecos_command_unanswered; a refusal gives the word mapped from the
        // station's result code.
        var refusal = frame is null ? "ecos_command_unanswered" : EcosPackets.RefusalFor(frame.ResultCode);
        if (refusal == "ecos_control_held_elsewhere")
        {
            controlRefusals++;
        }

        Trace($"object {asking.ObjectId} refused this host's control request: {refusal}");
        ReleaseHeldFor(asking.ObjectId, refusal);
    }

    /// <summary>
    /// Routes a group of lines by object id: system, feedback module, accessory or locomotive.
    /// Anything else matters only as a manager's LIST_CHANGED event.
    /// </summary>
    private void ReceiveObject(EcosFrame frame, int objectId, IReadOnlyList<EcosLine> lines, SensorTransportReceipt receipt, long now)
    {
        if (objectId == 1)
        {
            foreach (var line in lines)
            {
                ReceiveSystem(line, now);
            }

            return;
        }

        if (EcosPackets.IsFeedbackModule(objectId))
        {
            foreach (var line in lines)
            {
                ReceiveModuleState(objectId, line, receipt, now);
                if (Terminal)
                {
                    return;
                }
            }

            return;
        }

        if (EcosPackets.IsAccessoryObject(objectId))
        {
            ReceiveAccessory(objectId, [.. lines], now);
            return;
        }

        if (EcosPackets.IsLocomotiveObject(objectId))
        {
            ReceiveLocomotive(objectId, [.. lines], now);
            return;
        }

        // A manager's LIST_CHANGED event asks for its list again.
        if (frame.Kind != EcosFrameKind.Event || !lines.Any(static line => EcosPackets.Says(line, "LIST_CHANGED")))
        {
            return;
        }

        // Each manager re-asks its own list query with cause list_changed, and the answer returns
        // through Answered into the matching Receive method.
        if (objectId == 10)
        {
            Ask("queryObjects(10, addr, name, protocol)", EcosPackets.Locomotives(), "list_changed", objectId);
        }
        else if (objectId == 11)
        {
            Ask("queryObjects(11, addr)", EcosPackets.Accessories(), "list_changed", objectId);
        }
        else if (objectId == 26)
        {
            Ask("queryObjects(26, ports)", EcosPackets.FeedbackModules(), "list_changed", objectId);
        }
        else
        {
            return;
        }

        // Sent now, because this path is not part of a question's answer, where Receive would
        // pump.
        Pump();
    }

    /// <summary>
    /// Only lines that carry a power fact matter. Each one replaces the power observation with a
    /// new sequence, and the trace records only changes.
    /// </summary>
    private void ReceiveSystem(EcosLine line, long now)
    {
        if (EcosPackets.ReadPower(line) is not { } power)
        {
            return;
        }

        if (input is null)
        {
            Fault("sensor_input_tenure_lost");
            return;
        }
        // The observation is stamped with the connection and input epochs, which
        // DeviceResetPowerCurrent compares before trusting it.
        trackPower = new TrackPowerObservation(ConnectionEpoch, input.Epoch, ++powerSequence, power, now);
        if (tracedPower != power)
        {
            tracedPower = power;
            Trace("track power " + (power ? "on" : "off"));
        }

        ObserveAnswer(now);
    }

    /// <summary>
    /// Expands a module's state word into one sensor per port: port p is bit p-1. Example: 4 ports
    /// and word 5 (binary 0101) mark ports 1 and 3 occupied and ports 2 and 4 free. Only ports
    /// whose value changed are reported.
    /// </summary>
    private void ReceiveModuleState(int module, EcosLine line, SensorTransportReceipt receipt, long now)
    {
        if (EcosPackets.ReadModuleState(line) is not { } states)
        {
            return;
        }

        // A module not in the latest listing has no port count, so its word is ignored and not
        // stored.
        if (!modules.TryGetValue(module, out var ports))
        {
            return;
        }

        var previous = moduleStates.GetValueOrDefault(module, -1);
        moduleStates[module] = states;
        var anyReport = false;
        for (var port = 1; port <= ports; port++)
        {
            var address = EcosPackets.SensorAddress(module, port);
            var occupied = (states & (1 << (port - 1))) != 0;
            if (!sensors.TryGetValue(address, out var known) || known != occupied)
            {
                sensors[address] = occupied;
                anyReport = true;
                // A refused report means the tenure is gone, and the connection faults mid-word,
                // leaving later ports unreported.
                if (input is null || !feedback.Report(input, address, occupied, receipt))
                {
                    Fault("sensor_input_tenure_lost");
                    return;
                }

                reports++;
                // Each changed sensor is also offered to the learn relay, keyed by its packed
                // address.
                learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(), 0.75, HardwareLearnEvidence.Sensor(occupied));
            }
        }

        if (anyReport)
        {
            lastReportUtc = ClockNow();
        }

        // Only a changed word counts as an answer.
        if (previous != states)
        {
            ObserveAnswer(now);
        }
    }

    /// <summary>
    /// Folds a group's state and switching fields into a turnout position and reports it as an
    /// output echo. A state field that cannot be read abandons the whole group.
    /// </summary>
    private void ReceiveAccessory(int accessory, IReadOnlyList<EcosLine> lines, long now)
    {
        // One event line carries either field; the other field on it is an absent fact, not a default.
        var anyFact = false;
        foreach (var line in lines)
        {
            if (line.Find("state") is not null)
            {
                if (EcosPackets.ReadAccessoryState(line) is not { } thrown)
                {
                    return;
                }

                accessoryStates[accessory] = thrown;
                anyFact = true;
            }

            if (line.Find("switching") is not null)
            {
                // A true switching reading ends motion; anything else marks the accessory as
                // moving.
                if (EcosPackets.Switched(line))
                {
                    switchingAccessories.Remove(accessory);
                }
                else
                {
                    switchingAccessories.Add(accessory);
                }

                anyFact = true;
            }
        }

        if (!anyFact)
        {
            return;
        }

        // Reverse lookup by object id. With no match the default pair yields address 0, which is
        // treated as unknown.
        var address = accessoryObjects.FirstOrDefault(entry => entry.Value == accessory).Key;
        if (address == 0)
        {
            return; // a switch this session never learned an address for names nothing it is asked
        }

        var moving = switchingAccessories.Contains(accessory);
        // A switch that never reported a state answers only that it is moving, not which way.
        if (!moving && !accessoryStates.ContainsKey(accessory))
        {
            return;
        }

        // Motion takes precedence. Otherwise a thrown state reports Reverse and an unthrown one
        // Normal; for example, state thrown with no motion gives Reverse.
        var position = moving ? TurnoutPosition.Moving : accessoryStates[accessory] ? TurnoutPosition.Reverse : TurnoutPosition.Normal;
        if (input is null || !feedback.ReportTurnout(input, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutReportKind.OutputEcho))
        {
            Fault("sensor_input_tenure_lost");
            return;
        }

        turnoutReports++;
        if (!moving)
        {
            learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout, address.ToString(), 0.8, HardwareLearnEvidence.Turnout(accessoryStates[accessory]));
        }

        ObserveAnswer(now);
    }

    /// <summary>
    /// Only objects in the roster are handled. A CONTROL_LOST line in the group takes precedence
    /// over any speed, direction or function fields in it.
    /// </summary>
    private void ReceiveLocomotive(int locomotive, IReadOnlyList<EcosLine> lines, long now)
    {
        if (!locomotiveAddresses.TryGetValue(locomotive, out var address))
        {
            return;
        }

        if (lines.Any(static line => EcosPackets.Says(line, "CONTROL_LOST")))
        {
            ReceiveTakeover(address, locomotive, now);
            return;
        }

        var previous = locomotives.GetValueOrDefault(address);
        int? speed = null;
        bool? forward = null;
        var functions = locomotiveFunctions.GetValueOrDefault(address, 0u);
        var knownFunctions = locomotiveFunctionsKnown.GetValueOrDefault(address, 0u);
        var anyFunction = false;
        foreach (var line in lines)
        {
            if (line.Find("speed") is { } speedField)
            {
                // A speed field without a readable number keeps the previous Speed128 before
                // conversion by SeamSpeed.
                speed = EcosPackets.SeamSpeed(speedField.Number(previous.Speed128));
            }

            if (line.Find("dir") is { } direction)
            {
                // Direction 0 is forward, and a dir field with no readable number also reads as
                // forward.
                forward = direction.Number(0) == 0;
            }

            // Each repetition of the attribute is one function word.
            foreach (var attribute in line.Attributes)
            {
                // A function word needs an index and a state. Indices outside 0..31 are skipped
                // because one uint holds 32 bits. Example: func 3,1 sets bit 3 in both the on and
                // known words, and func 3,0 clears it in the on word only.
                if (!string.Equals(attribute.Name, "func", StringComparison.OrdinalIgnoreCase) || attribute.Values.Count < 2)
                {
                    continue;
                }

                var index = attribute.Number(0, -1);
                if (index is < 0 or > 31)
                {
                    continue;
                }

                functions = (uint)(attribute.Number(1) != 0 ? functions | (1u << index) : functions & ~(1u << index));
                knownFunctions |= 1u << index;
                anyFunction = true;
            }
        }

        // A group with none of the three facts produces no observation and changes nothing.
        if (speed is null && forward is null && !anyFunction)
        {
            return;
        }

        locomotiveFunctions[address] = functions;
        locomotiveFunctionsKnown[address] = knownFunctions;
        // Motion exists only if speed or direction was present; the missing half is taken from the
        // previous record.
        LocoNetMotionObservation? motion = speed is null && forward is null
            ? null
            : new LocoNetMotionObservation(speed ?? previous.Speed128, forward ?? previous.Forward);
        // The attribute byte is chosen by which facts this group carried: functions only,
        // direction without speed, speed without direction, or both.
        byte attributes = motion is null ? (byte)0xe1 : speed is null ? (byte)0xa1 : forward is null ? (byte)0xa0 : (byte)0xe0;

        var slot = new LocoNetSlotSnapshot(0, address, false, 0, 0, 0, 0, motion, functions, knownFunctions, null, false, []);
        if (input is null)
        {
            Fault("sensor_input_tenure_lost");
            return;
        }
        // History is capped at CabHistory. Trimming the oldest advances firstRetainedCab, so after
        // 513 observations sequence 1 is gone and firstRetainedCab is 2.
        cab.Add(new LocoNetSlotObservation(slot, ConnectionEpoch, input.Epoch, ++cabSequence, now, attributes, motion, functions, null, LocoNetCabAttribution.Unattributed));
        while (cab.Count > CabHistory)
        {
            cab.RemoveAt(0);
            firstRetainedCab = cab[0].Sequence;
        }

        // Motion updates the record. A speed above 1 marks commanded motion, and 0 or 1 clears it.
        if (motion is not null)
        {
            locomotives[address] = (motion.Speed128, motion.Forward);
            if (motion.Speed128 > 1)
            {
                commandedMotion.Add(address);
            }
            else
            {
                commandedMotion.Remove(address);
            }

            // The cab's own word is the action evidence for throttle and direction.
            learn?.Observe(
                ConnectionId,
                HardwareLearnCandidateKind.Locomotive,
                address.ToString(),
                0.65,
                HardwareLearnEvidence.Throttle(motion.Speed128, motion.Forward, null, ""));
        }
    }

    /// <summary>
    /// Counts the loss and drops the object from controls so the next write asks for control again
    /// through AskForControl. It also records a cab observation with no motion so readers see the
    /// loss.
    /// </summary>
    private void ReceiveTakeover(int address, int locomotive, long now)
    {
        // CONTROL_LOST says the loss happened; the next write asks for the control again.
        takeovers++;
        lastStationRefusal = "ecos_control_held_elsewhere";
        controls.Remove(locomotive);
        Trace($"another participant has taken the control on address {address}; the next write asks for it again");
        if (input is null)
        {
            return;
        }

        // An empty slot fact whose flags say control lost: evidence, never throttle coverage.
        var slot = new LocoNetSlotSnapshot(0, address, false, 0, 0, 0, 0, null, locomotiveFunctions.GetValueOrDefault(address), locomotiveFunctionsKnown.GetValueOrDefault(address), null, false, []);
        cab.Add(new LocoNetSlotObservation(slot, ConnectionEpoch, input.Epoch, ++cabSequence, now, 0xe2, null, locomotiveFunctions.GetValueOrDefault(address), null, LocoNetCabAttribution.Unattributed));
        while (cab.Count > CabHistory)
        {
            cab.RemoveAt(0);
            firstRetainedCab = cab[0].Sequence;
        }
    }

    /// <summary>
    /// Counts one refused question by the station's own fact: a refusal is a counter rather
    /// than a fault, and the words are the station's, carried verbatim.
    /// </summary>
    private void CountStationRefusal(string refusal, EcosFrame frame)
    {
        stationRefusals++;
        lastStationRefusal = refusal;
        if (refusal == "ecos_control_held_elsewhere")
        {
            controlRefusals++;
        }

        Trace($"station answered {refusal} (result {frame.ResultCode} {frame.ResultText}) to {frame.Header}");
    }

    /// <summary>
    /// The read interrogation: asks the station for its status, its feedback modules, its
    /// accessories and its locomotive roster.
    /// </summary>
    private HardwareWriteResult Interrogate(long now, string cause)
    {
        // Refused unless Connected. It queues status and the three listings, then resets the
        // report counter so only answers to this interrogation count.
        if (phase != LocoNetConnectionPhase.Connected)
        {
            return HardwareWriteResult.Refuse("connection_not_actuating");
        }

        Ask("get(1, status)", EcosPackets.SystemStatus(), cause, 1);
        Ask("queryObjects(26, ports)", EcosPackets.FeedbackModules(), cause, 26);
        Ask("queryObjects(11, addr)", EcosPackets.Accessories(), cause, 11);
        Ask("queryObjects(10, addr, name, protocol)", EcosPackets.Locomotives(), cause, 10);
        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations++;
        interrogateReports = 0;
        Trace($"asked the station for its status, its feedback modules, its accessories and its roster cause={cause}");
        Pump();
        // Pump may fault on a failed write, which turns the result into a refusal.
        return Terminal
            ? HardwareWriteResult.Refuse("connection_not_actuating")
            : new HardwareWriteResult(true, null);
    }

    /// <summary>
    /// Counts an answer only after at least one interrogation and only within SettleWindow of the
    /// latest one.
    /// </summary>
    private void ObserveAnswer(long now)
    {
        if (interrogations > 0 && clock.GetElapsedTime(interrogatedAt, now) <= SettleWindow)
        {
            interrogateReports++;
        }
    }

    /// <summary>
    /// Asks to hold the control on a locomotive object, once. Control is required before
    /// a locomotive write and released at sign-off.
    /// </summary>
    private bool AskForControl(int locomotive)
    {
        // Returns true when the write may proceed or wait in the held list, and false only when
        // sending the request faulted the connection.
        if (controls.Contains(locomotive))
        {
            return true;
        }

        if (!controlsPending.Add(locomotive))
        {
            return true; // already asked; this write waits in the held queue
        }

        // Cause "control" is what ReleaseControlRequest looks for when the answer or timeout
        // arrives.
        Ask(EcosPackets.ControlCommand(locomotive, false), EcosPackets.Control(locomotive, false), "control", locomotive);
        Pump();
        return !Terminal;
    }

    /// <summary>
    /// Takes the object's held writes out before completing them. A refusal completes each with
    /// that reason; otherwise each write rechecks its refusal closure before running, so a write
    /// made stale while waiting is refused rather than sent.
    /// </summary>
    private void ReleaseHeldFor(int locomotive, string? refusal)
    {
        var waiting = held.Where(write => write.ObjectId == locomotive).ToArray();
        held.RemoveAll(write => write.ObjectId == locomotive);
        foreach (var write in waiting)
        {
            if (refusal is not null)
            {
                write.Completion.TrySetResult(HardwareWriteResult.Refuse(refusal));
                continue;
            }

            var stale = write.Refusal();
            if (stale is not null)
            {
                write.Completion.TrySetResult(HardwareWriteResult.Refuse(stale));
                continue;
            }

            write.Completion.TrySetResult(write.Write());
            // Stops once a write faulted the connection.
            if (Terminal)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Resolves writes held with ObjectId 0. An address the roster does not name is refused;
    /// otherwise the write is re-added with its object id and control is requested for that object.
    /// </summary>
    private void PumpHeld()
    {
        foreach (var entry in held.Where(static entry => entry.ObjectId == 0).ToArray())
        {
            held.Remove(entry);
            if (!locomotiveObjects.TryGetValue(entry.Address, out var objectId))
            {
                entry.Completion.TrySetResult(HardwareWriteResult.Refuse("ecos_object_unknown"));
                continue;
            }

            // The record copy replaces the removed entry, so ReleaseHeldFor finds it by object id
            // when control is granted or refused.
            held.Add(entry with { ObjectId = objectId });
            // Control has not been asked for this train yet.
            if (!AskForControl(objectId))
            {
                return;
            }
        }
    }

    /// <summary>
    /// The single point where bytes reach the transport. A short send or an exception is reported
    /// as not accepted but with uncertain effect, because part of the frame may have gone out;
    /// written counts only full sends.
    /// </summary>
    private HardwareWriteResult Write(byte[] frame)
    {
        nativeWriteDepth++;
        try
        {
            if (transport.Send(frame) != frame.Length)
            {
                return new HardwareWriteResult(false, "transport_write_incomplete", EffectUncertain: true);
            }

            written++;
            return new HardwareWriteResult(true, null);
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

    /// <summary>
    /// Returns a monotonic timestamp. A reading below the previous one, or a clock exception,
    /// faults the connection and rethrows to the caller.
    /// </summary>
    private long Now()
    {
        try
        {
            var value = clock.GetTimestamp();
            if (value < lastClock)
            {
                throw new InvalidOperationException("ECoS clock regressed.");
            }

            lastClock = value;
            return value;
        }
        catch
        {
            Fault("ecos_clock_failed");
            throw;
        }
    }

    /// <summary>
    /// Wall-clock time for display fields only; a failing clock yields null instead of faulting.
    /// </summary>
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

    private bool Terminal => phase is LocoNetConnectionPhase.Closed or LocoNetConnectionPhase.Faulted;
    /// <summary>
    /// Live needs Connected plus a sensor-input tenure the feedback store still reports as current;
    /// Connected alone is not enough.
    /// </summary>
    private bool Live => phase == LocoNetConnectionPhase.Connected && input is not null && feedback.IsCurrent(input.Input, input.Epoch);

    private void Fault(string failure) => Finish(LocoNetConnectionPhase.Faulted, failure);

    /// <inheritdoc cref="IHardwareDriverRuntime.Close"/>
    public void Close(string closedReason = "connection_closed")
    {
        // Takes the gate itself, so it must not be called from code already holding it on another
        // thread.
        lock (gate)
        {
            Finish(LocoNetConnectionPhase.Closed, closedReason);
        }
    }

    /// <summary>
    /// Only after the end: it retries a transport dispose that failed in Finish and reports whether
    /// the transport is now released.
    /// </summary>
    public bool RetryTerminalTransportRelease()
    {
        lock (gate)
        {
            if (!Terminal) return false;
            if (transportReleased) return true;
            try { transport.Dispose(); transportReleased = true; return true; } catch (Exception) { return false; }
        }
    }

    private void Trace(string message) => RuntimeTrace.Write($"ecos {ConnectionId:D} {message}");

    /// <summary>
    /// Runs once; later calls return at the first check. It signs off if the connection was live
    /// and is closing (not faulting), sets the terminal phase, refuses every held write, clears
    /// every cache, closes the input, stops the loops, disposes the transport and completes Ready.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal)
        {
            return;
        }

        var abandoned = Live;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");
        if (abandoned && terminal == LocoNetConnectionPhase.Closed)
        {
            // Sign off cleanly: release the controls this host acquired, then the views it
            // subscribed, so the next client is not refused by a memory of this one.
            try
            {
                foreach (var locomotive in controls)
                {
                    // A control release that cannot be encoded sends an empty frame.
                    Write(EcosPackets.ReleaseControl(locomotive) ?? []);
                }

                foreach (var view in viewed)
                {
                    var release = view switch
                    {
                        1 => EcosPackets.ReleaseSystem(),
                        26 => EcosPackets.ReleaseFeedbackManager(),
                        11 => EcosPackets.ReleaseAccessoryManager(),
                        10 => EcosPackets.ReleaseLocomotiveManager(),
                        _ when EcosPackets.IsFeedbackModule(view) => EcosPackets.ReleaseModule(view),
                        _ when EcosPackets.IsAccessoryObject(view) => EcosPackets.ReleaseAccessory(view),
                        _ when EcosPackets.IsLocomotiveObject(view) => EcosPackets.ReleaseLocomotive(view),
                        _ => null,
                    };
                    if (release is not null)
                    {
                        Write(release);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // The phase is set before completing held writes, so any continuation that checks the
        // connection already sees it terminal.
        phase = terminal;
        reason = terminalReason;
        input?.Proof.Retire();
        var waiting = held.ToArray();
        held.Clear();
        foreach (var write in waiting)
        {
            write.Completion.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        }

        questions.Clear();
        outstanding = null;
        turnoutAnswers.Clear();
        controls.Clear();
        controlsPending.Clear();
        viewed.Clear();
        locomotiveObjects.Clear();
        locomotiveAddresses.Clear();
        locomotiveProtocols.Clear();
        accessoryObjects.Clear();
        accessoryStates.Clear();
        switchingAccessories.Clear();
        modules.Clear();
        moduleStates.Clear();
        locomotives.Clear();
        locomotiveFunctions.Clear();
        locomotiveFunctionsKnown.Clear();
        commandedMotion.Clear();
        cab.Clear();
        reader.Reset();
        sensors.Clear();
        trackPower = null;
        if (input is not null)
        {
            feedback.CloseInput(input);
        }

        // Cancelling the lifetime ends both loops, which lets RunAsync return.
        lifetime.Cancel();
        try
        {
            transport.Dispose();
            transportReleased = true;
        }
        catch (Exception)
        {
            // A transport that fails to dispose turns even a Close into a fault with its own
            // reason, and RetryTerminalTransportRelease can try again later.
            phase = LocoNetConnectionPhase.Faulted;
            reason = "transport_dispose_failed";
        }

        // Ready may already have completed at roster settlement; then this has no effect.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    /// <inheritdoc cref="IHardwareDriverRuntime.Supports"/>
    public bool Supports(HardwareDriverOperation operation) => operation != default;

    /// <summary>True while a connected station's locomotive roster has not settled.</summary>
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (gate)
        {
            // True only between Connected and roster settlement; other phases report no pending
            // readiness.
            return snapshot.Phase == LocoNetConnectionPhase.Connected && !rosterSettled;
        }
    }

    /// <summary>
    /// The guard's constructor enters the gate. If this thread is inside Write, which runs under
    /// the same lock, the guard is released again and the call throws. The caller must dispose the
    /// guard on the thread that took it, as Monitor requires.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var result = new NativeStartupGuard(gate);
        if (nativeWriteDepth != 0)
        {
            result.Dispose();
            throw new InvalidOperationException("native_hardware_write_in_progress");
        }

        return result;
    }

    /// <summary>Binds track power to the live tenure and a present operator.</summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        lock (gate)
        {
            // Requires a live tenure and a present operator. The fence records the input epoch so
            // a later reconnection makes it stale.
            return Live && operatorIdentity.IsPresent ? new LocoNetTrackPowerFence(this, input!.Epoch, operatorIdentity) : null;
        }
    }

    /// <summary>Turns track power on for a present operator.</summary>
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        // Checks liveness, the fence and cancellation before writing, then again inside the
        // feedback store's callback. If the callback does not run, the initial
        // sensor_input_tenure_lost refusal is returned.
        lock (gate)
        {
            if (!Live)
            {
                return HardwareWriteResult.Refuse("connection_not_actuating");
            }

            if (fence is null || fence.Source != this || fence.InputEpoch != input!.Epoch || !fence.Operator.IsPresent)
            {
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            }

            if (cancellation.IsCancellationRequested)
            {
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            }

            HardwareWriteResult result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (!Live)
                {
                    result = HardwareWriteResult.Refuse("connection_not_actuating");
                    return;
                }

                if (fence.Source != this || fence.InputEpoch != input.Epoch || !fence.Operator.IsPresent)
                {
                    result = HardwareWriteResult.Refuse("connection_tenure_mismatch");
                    return;
                }

                if (cancellation.IsCancellationRequested)
                {
                    result = HardwareWriteResult.Refuse("hardware_command_cancelled");
                    return;
                }

                result = Write(EcosPackets.Power(true));
                // After the write the tenure is checked again. An accepted write whose tenure
                // changed becomes uncertain and faults the connection; if it holds, an
                // interrogation follows so the station's power report is read back.
                if (!result.Accepted || !Live || fence.Source != this || fence.InputEpoch != input.Epoch)
                {
                    if (result.Accepted)
                    {
                        result = new HardwareWriteResult(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                    }
                    if (!result.Accepted && result.EffectUncertain)
                    {
                        Fault("transport_write_failed");
                    }
                    return;
                }

                // The response is display evidence; the station answers on the next read.
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }
    }

    /// <summary>Turns track power off on the live tenure.</summary>
    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        // Needs only the safety fence, not output authority. Bumping globalStopEpoch before the
        // write makes every pending motion command refuse as superseded.
        lock (gate)
        {
            if (!SafetyCurrent(fence))
            {
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            }

            if (cancellation.IsCancellationRequested)
            {
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            }

            globalStopEpoch++;
            var result = WriteSafety(fence, null, EcosPackets.Power(false), static () => { });
            return result;
        }
    }

    /// <summary>Captures the live tenure with the admitted or current output authority.</summary>
    public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live)
            {
                return null;
            }

            // An admitted authority fence is used as given; otherwise the current one is captured.
            // Either must still be current for a fence to be issued.
            var authorityFence = admitted ?? authority.Capture();
            return authorityFence is not null && authority.IsCurrent(authorityFence)
                ? new LocoNetLocomotiveFence(this, authorityFence, input!.Epoch, address => authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

    /// <summary>
    /// Captures only the current tenure for a stop. The output authority is deliberately
    /// absent, so a stop is never vetoed by it.
    /// </summary>
    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        lock (gate)
        {
            if (!Live)
            {
                return null;
            }

            // Contention is asked per address for a single stop, or for the whole connection when
            // the address is null (stop-all).
            return new LocoNetLocomotiveSafetyFence(this, input!.Epoch, address => address is { } value
                ? authority.ContendedAddress(ConnectionId, value)
                : authority.ContendedConnection(ConnectionId), explicitHumanStop);
        }
    }

    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        int address,
        int speed,
        bool forward,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation = default) => Command(address, speed, forward, null, false, fence, cancellation);

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        int address,
        int function,
        bool on,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation = default) => Command(address, function, on, null, true, fence, cancellation);

    /// <summary>
    /// Both public callers pass objectId null, so the target comes from the roster. The refusal
    /// closure is evaluated now and again at write time, after any wait for control.
    /// </summary>
    private Task<LocoNetLocomotiveDispatch> Command(
        int address,
        int value,
        bool flag,
        int? objectId,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        lock (gate)
        {
            var refusal = LocomotiveRefusal(address, value, function, fence, cancellation);
            var preliminary = refusal();
            if (preliminary is not null)
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(preliminary, false));
            }

            // Target 0 before roster settlement means the write is held with ObjectId 0 until
            // PumpHeld resolves it.
            var target = objectId ?? (locomotiveObjects.TryGetValue(address, out var known) ? known : 0);
            if (target == 0 && rosterSettled)
            {
                // An address the station has not listed has no object to command.
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("ecos_object_unknown", false));
            }

            if (target != 0)
            {
                // An unencodable word is refused before it can wait for control.
                var probe = function
                    ? EcosPackets.Function(target, value, flag)
                    : EcosPackets.Drive(target, value, flag);
                if (probe is null)
                {
                    return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value", false));
                }
            }

            // Motion is marked before the write so MayHoldCommandedMotion covers a command still
            // waiting for control.
            if (!function && value > 1)
            {
                commandedMotion.Add(address);
            }

            // Runs now or later from the held list, so it resolves the object again from the
            // current roster and re-encodes the frame.
            HardwareWriteResult Act()
            {
                var object_ = locomotiveObjects.GetValueOrDefault(address, 0);
                if (object_ == 0)
                {
                    return HardwareWriteResult.Refuse("ecos_object_unknown");
                }

                var frame = function
                    ? EcosPackets.Function(object_, value, flag)
                    : EcosPackets.Drive(object_, value, flag);
                if (frame is null)
                {
                    return HardwareWriteResult.Refuse("invalid_locomotive_value");
                }

                var written = WriteFenced(fence, address, frame, refusal, () =>
                {
                    if (function)
                    {
                        locomotives[address] = locomotives.GetValueOrDefault(address);
                        if (value <= 31)
                        {
                            var current = locomotiveFunctions.GetValueOrDefault(address);
                            locomotiveFunctions[address] = flag
                                ? current | (1u << value)
                                : current & ~(1u << value);
                            locomotiveFunctionsKnown[address] = locomotiveFunctionsKnown.GetValueOrDefault(address) | (1u << value);
                        }
                    }
                    else
                    {
                        // The record is the hardware's acceptance of the write, never the word sent alone.
                        locomotives[address] = (value, flag);
                        if (value <= 1)
                        {
                            commandedMotion.Remove(address);
                        }
                    }
                });
                // A failed speed write to an address with no motion record clears the early mark.
                // Example: speed 40 to an unknown-motion address refused by the fence leaves
                // nothing in commandedMotion.
                if (!written.Accepted && !function && value > 1 && !locomotives.ContainsKey(address))
                {
                    commandedMotion.Remove(address);
                }

                return written;
            }

            // With control already held the write runs synchronously under this lock.
            if (target != 0 && controls.Contains(target))
            {
                return Task.FromResult(new LocoNetLocomotiveDispatch(Act(), false));
            }

            // At most MaximumHeldWrites writes wait at once; beyond that, a new one is refused
            // immediately.
            if (held.Count >= MaximumHeldWrites)
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("hardware_command_queue_full", false));
            }

            var completion = new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            held.Add(new HeldWrite(address, target, Act, refusal, completion));
            // False means the control request faulted the connection, and Finish has already
            // refused the held write.
            if (target != 0 && !AskForControl(target))
            {
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("connection_not_actuating", false));
            }

            // The held write's result becomes a dispatch when control is granted, control is
            // refused, a stop supersedes it or the connection ends.
            return completion.Task.ContinueWith(
                static task => new LocoNetLocomotiveDispatch(task.Result, false),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Stop epochs are captured when the command is made, so the closure can tell whether an
    /// emergency stop happened before it runs. Checks run in a fixed order, and the first failure's
    /// word is returned.
    /// </summary>
    private Func<string?> LocomotiveRefusal(
        int address,
        int value,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
        var global = globalStopEpoch;
        return () =>
        {
            if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999)
            {
                return "invalid_locomotive_address";
            }

            // Speed values run 0..128 and function numbers 0..68; anything outside is refused.
            if (value < 0 || value > (function ? 68 : 128))
            {
                return "invalid_locomotive_value";
            }

            if (!Live)
            {
                return "connection_not_actuating";
            }

            if (fence is null || fence.Source != this || fence.InputEpoch != input!.Epoch)
            {
                return "connection_tenure_mismatch";
            }

            if (cancellation.IsCancellationRequested)
            {
                return "hardware_command_cancelled";
            }

            var contended = fence.Contended(address);
            if (contended is not null)
            {
                return contended;
            }

            // Speeds 0 and 1 count as a stop for the manual-lease check, so they skip its
            // track-power requirement.
            var manualRefusal = NativeManualRefusal(fence.Authority, !function && value <= 1);
            if (manualRefusal is not null) return manualRefusal;
            // Only motion (a speed above 1) is refused after a stop; stops and function writes
            // still go out.
            return authority.IsCurrent(fence.Authority)
                ? (!function && value > 1 && (global != globalStopEpoch || stopEpoch != addressStopEpochs.GetValueOrDefault(address))
                    ? "emergency_stop_superseded"
                    : null)
                : "hardware_authority_stale";
        };
    }

    /// <summary>
    /// Runs under the output authority's write and then the feedback store's current-input
    /// callback. The refusal closure is rechecked right before the send, and the fence, authority
    /// and contention right after it.
    /// </summary>
    private HardwareWriteResult WriteFenced(
        LocoNetLocomotiveFence fence,
        int address,
        byte[] frame,
        Func<string?> refusal,
        Action accepted)
    {
        return authority.Write(
            fence.Authority,
            () =>
            {
                var write = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
                if (input is null) return write;
                feedback.TryUseCurrentInput(input, () =>
                {
                    var stale = refusal();
                    if (stale is not null)
                    {
                        write = HardwareWriteResult.Refuse(stale);
                        return;
                    }

                    write = Write(frame);
                    if (write.Accepted
                        && (!Live || fence.Source != this || fence.InputEpoch != input?.Epoch
                            || !authority.IsCurrent(fence.Authority) || fence.Contended(address) is not null))
                    {
                        // An accepted write whose fence went stale mid-send has uncertain effect,
                        // and the contention word, if any, explains why.
                        write = new HardwareWriteResult(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
                    }

                    // Local records change only for an accepted write; an uncertain one faults the
                    // connection.
                    if (write.Accepted)
                    {
                        accepted();
                    }
                    else if (write.EffectUncertain)
                    {
                        Fault("transport_write_failed");
                    }
                });
                return write;
            });
    }

    /// <summary>True while the live connection holds a motion record for the address.</summary>
    public bool HasAcquiredMotion(int address)
    {
        lock (gate)
        {
            // False whenever the connection is not live, even though the record survives until
            // Finish clears it.
            return Live && locomotives.ContainsKey(address);
        }
    }

    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate)
        {
            // Does not require Live; after Finish the set is empty, so it returns false.
            return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
        }
    }

    /// <summary>
    /// Stops one locomotive, which requires a listed object on which this host holds control.
    /// Otherwise it refuses and counts a control refusal, leaving stop-all as the wider stop.
    /// </summary>
    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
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

            var contended = fence.Contended(address);
            if (contended is not null)
            {
                return HardwareWriteResult.Refuse(contended);
            }

            if (!locomotiveObjects.TryGetValue(address, out var object_))
            {
                return HardwareWriteResult.Refuse("ecos_object_unknown");
            }

            if (!controls.Contains(object_))
            {
                // This host may stop nothing it does not hold; stopping everything is the
                // escalation, not a silent retry of this train.
                controlRefusals++;
                lastStationRefusal = "ecos_control_held_elsewhere";
                Trace($"address {address} cannot be stopped on its own: this host holds no control on object {object_}, and stopping everything is the escalation");
                return HardwareWriteResult.Refuse("ecos_control_held_elsewhere");
            }

            var frame = EcosPackets.Stop(object_);
            if (frame is null)
            {
                return HardwareWriteResult.Refuse("invalid_locomotive_address");
            }

            // The address's stop epoch moves before the write, so refusal closures already built
            // for this address refuse motion, and held writes for it are retired now.
            addressStopEpochs[address] = addressStopEpochs.GetValueOrDefault(address) + 1;
            RetireHeldMotion(address);
            return WriteSafety(
                fence,
                address,
                frame,
                () =>
                {
                    // A stop is a train at rest.
                    locomotives[address] = (1, locomotives.GetValueOrDefault(address).Forward);
                    commandedMotion.Remove(address);
                });
        }
    }

    /// <summary>
    /// The station's stop-all is track power off. On acceptance every known locomotive is recorded
    /// at speed 1 with its direction kept, and commanded motion is cleared.
    /// </summary>
    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence))
            {
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            }

            var contended = fence.Contended(null);
            if (contended is not null)
            {
                return HardwareWriteResult.Refuse(contended);
            }

            globalStopEpoch++;
            RetireHeldMotion(null);
            // The station's own stop-all is track power off.
            return WriteSafety(
                fence,
                null,
                EcosPackets.Power(false),
                () =>
                {
                    foreach (var address in locomotives.Keys.ToArray())
                    {
                        locomotives[address] = (1, locomotives[address].Forward);
                    }

                    commandedMotion.Clear();
                });
        }
    }

    /// <summary>
    /// A null address retires every held write; otherwise all held writes for that address,
    /// functions included, complete as superseded.
    /// </summary>
    private void RetireHeldMotion(int? address)
    {
        var writes = held.Where(write => address is null || write.Address == address.Value).ToArray();
        held.RemoveAll(write => address is null || write.Address == address.Value);
        foreach (var write in writes)
        {
            // A held write behind a stop is superseded; complete now.
            write.Completion.TrySetResult(HardwareWriteResult.Refuse("emergency_stop_superseded"));
        }
    }

    /// <summary>
    /// Accepts a fence only from this runtime, on a live connection, and for the current input
    /// epoch.
    /// </summary>
    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence) =>
        fence is not null && Live && fence.Source == this && fence.InputEpoch == input!.Epoch;

    /// <summary>
    /// If the fence goes stale before the write, the initial sensor_input_tenure_lost refusal is
    /// returned. An accepted write runs its bookkeeping only if the fence and contention still hold
    /// afterwards.
    /// </summary>
    private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence, int? address, byte[] frame, Action accepted)
    {
        HardwareWriteResult result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if (input is null) return result;
        feedback.TryUseCurrentInput(input, () =>
        {
            if (!SafetyCurrent(fence))
            {
                return;
            }

            var contended = fence.Contended(address);
            if (contended is not null)
            {
                result = HardwareWriteResult.Refuse(contended);
                return;
            }

            result = Write(frame);
            // The fence and its contention are rechecked after the write.
            if (result.Accepted && SafetyCurrent(fence) && fence.Contended(address) is null)
            {
                accepted();
            }
            else if (result.Accepted)
            {
                result = new HardwareWriteResult(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
            }

            // One frame, no retry; an uncertain stop write faults the connection.
            if (!result.Accepted && result.EffectUncertain)
            {
                Fault("locomotive_stop_write_failed");
            }
        });
        return result;
    }

    public LocoNetTurnoutFence? CaptureTurnoutFence(HardwareCommandFence? admitted = null, int? address = null)
    {
        lock (gate)
        {
            // Turnout addresses run 1..2044. A null address passes this check, because the range
            // pattern does not match null.
            if (!Live || address is < 1 or > 2044) return null;
            var f = admitted ?? authority.Capture();
            return f is not null && authority.IsCurrent(f) ? new LocoNetTurnoutFence(this, f, input!.Epoch) : null;
        }
    }

    public Task<LocoNetPulseDispatch> SetTurnoutAsync(int address, TurnoutPosition position, LocoNetTurnoutFence? fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand? device = null, TurnoutOutputSettings? settings = null)
    {
        // Validated before taking the lock: only Normal or Reverse with an encodable frame may be
        // dispatched.
        if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse) || EcosPackets.SwitchAccessory(address, position == TurnoutPosition.Reverse) is not { } frame)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        }

        lock (gate)
        {
            // A snapshot is published for the duration of the dispatch and ended when the scope is
            // disposed.
            using var publicationScope = outputSnapshot.Begin(SnapshotLocked());
            LocoNetPulseDispatch Dispatch() => DispatchTurnoutWhilePublished(fence, address, position, frame, device, cancellationToken);
            return Task.FromResult(device?.Direct is not null
                ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Dispatch)
                : Dispatch());
        }
    }

    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            if (!DeviceResetPowerCurrent || address is < 1 or > 2044) return null;
            // Issued only while the station has reported track power on for this connection and
            // input epoch.
            var reset = authority.CaptureDeviceResetTurnout(lease, ConnectionId, input!.Epoch, address, position);
            return reset is null ? null : new LocoNetTurnoutFence(this, reset, input.Epoch);
        }
    }

    /// <summary>
    /// The write passes through nested callbacks: the authority's turnout write, an optional route
    /// check, WriteChecked, an optional device wrapper, the feedback store's current-input write,
    /// WriteAdmitted, an optional device policy and finally WriteFrame.
    /// </summary>
    private LocoNetPulseDispatch DispatchTurnoutWhilePublished(LocoNetTurnoutFence? fence, int address, TurnoutPosition position, byte[] frame, PoweredTurnoutCommand? device, CancellationToken cancellationToken)
    {
        if (fence?.Source != this) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
        if (!Live || fence!.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
        if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");

        HardwareWriteResult WriteChecked()
        {
            if (cancellationToken.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            var policy = NativeManualRefusal(fence.Authority);
            if (policy is not null) return HardwareWriteResult.Refuse(policy);
            if (fence.Authority.DeviceResetTurnout is not null && !DeviceResetPowerCurrent) return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            return device?.Direct is { } direct ? direct.WriteWhileCurrent(WriteFeedback, null) : WriteFeedback();
        }

        HardwareWriteResult WriteFeedback() =>
            feedback.WriteTurnoutWhileCurrent(input!, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutWriteAcceptance.StationAnswers, WriteAdmitted);

        HardwareWriteResult WriteAdmitted()
        {
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            return device?.Direct is { } direct ? direct.WriteWhilePolicyCurrent(WriteFrame) : WriteFrame();
        }

        HardwareWriteResult WriteFrame()
        {
            var write = Write(frame);
            if (write.Accepted && fence.Source != this) return new HardwareWriteResult(false, "connection_tenure_lost_after_write", EffectUncertain: true);
            // Only a cleanly accepted frame registers for the station's reply. Receive later
            // settles these feedback addresses as accepted or refused, since the write is made
            // with StationAnswers acceptance.
            if (write.Accepted && !write.EffectUncertain)
            {
                if (turnoutAnswers.Count >= MaximumTurnoutAnswers) turnoutAnswers.RemoveAt(0);
                turnoutAnswers.Add((EcosPackets.SwitchAccessoryCommand(address, position == TurnoutPosition.Reverse), new[] { (TurnoutFeedbackAddress.Native(ConnectionId, address), position) }));
            }

            return write;
        }

        var result = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, () =>
            device?.Route is { } route ? route.Source.WriteWhileRouteClear(route, input, WriteChecked) : WriteChecked());
        // An uncertain write or a lost input tenure faults the connection.
        if (result.EffectUncertain) Fault("transport_write_failed"); else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
        return new(result, null);
    }

    /// <summary>
    /// No manual lease means no refusal. A manual lease needs station-reported power on, except for
    /// stops, and then its own authorization word decides.
    /// </summary>
    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        if (fence.NativeManualLease is null) return null;
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

    /// <summary>True while the station last reported track power on for this exact connection and input tenure.</summary>
    private bool DeviceResetPowerCurrent
    {
        get
        {
            // Requires a power observation that says on, has a sequence of at least 1 and comes
            // from this connection epoch.
            if (!Live || trackPower is not { IsOn: true, Sequence: > 0 } power || power.ConnectionEpoch != ConnectionEpoch) return false;
            return power.InputEpoch == input!.Epoch;
        }
    }

    /// <summary>The current admitted-input tenure as the signal output generation key, or null when the connection is not live.</summary>
    public Guid? CurrentSignalOutputEpoch()
    {
        lock (gate) return Live ? input!.Epoch : null;
    }

    /// <summary>Binds an admitted signal output to the exact live connection tenure: <paramref name="positive"/>'s authority for a positive command, or <paramref name="lease"/>'s steady-danger claim for a steady-danger one.</summary>
    public LocoNetSignalOutputFence? CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence? positive)
    {
        lock (gate)
        {
            // Signal outputs are accessory writes, so the address must be in 1..2044 on this
            // connection.
            if (!Live || command.ConnectionId != ConnectionId || command.Address is < 1 or > 2044) return null;
            if (command.IsSteadyDanger)
            {
                var dangerGrant = authority.CaptureSignalDanger(lease, input!.Epoch, command);
                return dangerGrant is null ? null : new LocoNetSignalOutputFence(this, input.Epoch, command, null, dangerGrant);
            }

            // A positive command needs a fence carrying this same manual lease, no manual refusal
            // and current authority.
            return positive is not null && ReferenceEquals(positive.NativeManualLease, lease) && NativeManualRefusal(positive) is null && authority.IsCurrent(positive)
                ? new LocoNetSignalOutputFence(this, input!.Epoch, command, positive, null) : null;
        }
    }

    /// <summary>Writes one accessory for a signal, once, under the fence's positive authority or its steady-danger claim; the fence is rechecked here and again inside the write.</summary>
    public Task<HardwareWriteResult> SetSignalOutputAsync(NativeSignalOutputCommand command, LocoNetSignalOutputFence fence, Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // The fence must belong to this runtime and command, and carry exactly one of a
            // positive authority or a danger claim, matching the command's kind.
            if (fence.Source != this || fence.Command != command || command.ConnectionId != ConnectionId || command.IsSteadyDanger != (fence.Danger is not null) || (fence.Positive is null == (fence.Danger is null))) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch) return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var frame = EcosPackets.SwitchAccessory(command.Address, command.Thrown);
            if (frame is null) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            // Set by the first WriteNow that reaches the transport, so nested callbacks can send
            // the frame at most once; an accepted result with no send is refused.
            var entered = false;
            HardwareWriteResult WriteNow()
            {
                if (entered) return HardwareWriteResult.Refuse("signal_output_already_written");
                if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                var manualRefusal = fence.Positive is { } manualFence ? NativeManualRefusal(manualFence) : null;
                if (manualRefusal is not null) return HardwareWriteResult.Refuse(manualRefusal);
                entered = true;
                return Write(frame);
            }
            HardwareWriteResult TransportWrite()
            {
                return writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, WriteNow));
            }
            var write = fence.Danger is { } danger ? authority.WriteSignalDanger(danger, input!.Epoch, command, TransportWrite) : authority.Write(fence.Positive!, TransportWrite);
            if (write.Accepted && !entered) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
            // An uncertain write or a lost input tenure faults the connection.
            if (write.EffectUncertain) Fault("transport_write_failed"); else if (write.Reason == "sensor_input_tenure_lost") Fault(write.Reason);
            return Task.FromResult(write);
        }
    }

    /// <summary>
    /// A terminal, non-current or unproven connection returns a failure instead of an empty batch.
    /// Otherwise a successful cab read gets the input proof attached.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor? cursor)
    {
        lock (gate)
        {
            // No body, or a body that is no longer actuating, has no input: refuse rather
            // than hand back an empty batch that looks like "nothing changed".
            return Terminal || input is null || !feedback.IsCurrent(input.Input, input.Epoch) || phase != LocoNetConnectionPhase.Connected || !input.Proof.IsValid
                ? LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0)
                : ReadCab(cursor) is { Success: false } failed ? failed : ReadCab(cursor) with { InputProof = input.Proof };
        }
    }

    /// <summary>
    /// A null cursor returns every retained observation. Otherwise the cursor must match this
    /// connection and epochs and must not reach past the retained history. Example: with
    /// firstRetainedCab 10, LastSequence 5 is a gap, while LastSequence 9 returns sequences above
    /// 9.
    /// </summary>
    private LocoNetInputBatch ReadCab(LocoNetInputCursor? cursor)
    {
        var input = this.input!.Epoch;
        if (cursor is null)
        {
            return LocoNetInputBatch.Complete(ConnectionId, ConnectionEpoch, input, cabSequence, [.. cab]);
        }

        if (cursor.ConnectionId != ConnectionId
            || cursor.ConnectionEpoch == Guid.Empty
            || cursor.InputEpoch == Guid.Empty
            || cursor.LastSequence < 0)
        {
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, input, cabSequence);
        }

        if (cursor.ConnectionEpoch != ConnectionEpoch || cursor.InputEpoch != input)
        {
            return LocoNetInputBatch.Fail("loconet_input_changed", ConnectionId, ConnectionEpoch, input, cabSequence);
        }

        if (cursor.LastSequence > cabSequence)
        {
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, input, cabSequence);
        }

        if (cursor.LastSequence + 1 < firstRetainedCab)
        {
            return LocoNetInputBatch.Fail("loconet_input_history_gap", ConnectionId, ConnectionEpoch, input, cabSequence);
        }

        return LocoNetInputBatch.Complete(
            ConnectionId,
            ConnectionEpoch,
            input,
            cabSequence,
            [.. cab.Where(row => row.Sequence > cursor.LastSequence)]);
    }

    /// <summary>
    /// Starts an interrogation on request; its answers arrive later through Receive.
    /// </summary>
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

    /// <summary>
    /// One queued command: the text its reply echoes, the encoded bytes, why it was asked and the
    /// object it concerns.
    /// </summary>
    private sealed record Question(string Command, byte[] Frame, string Cause, int ObjectId);

    /// <summary>
    /// A locomotive write waiting for roster or control. Write sends it, Refusal rechecks it at
    /// release, and Completion carries the result back to Command's caller.
    /// </summary>
    private sealed record HeldWrite(
        int Address,
        int ObjectId,
        Func<HardwareWriteResult> Write,
        Func<string?> Refusal,
        TaskCompletionSource<HardwareWriteResult> Completion);

    /// <summary>
    /// Holds the driver's gate from construction until the first Dispose; later Dispose calls do
    /// nothing.
    /// </summary>
    private sealed class NativeStartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal NativeStartupGuard(object gate)
        {
            this.gate = gate;
            Monitor.Enter(gate);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            Monitor.Exit(gate);
            disposed = true;
        }
    }
}
