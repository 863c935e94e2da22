/*
 * Drives a Z21 command station over UDP for one connection run. RunAsync opens a sensor input
 * tenure under the shared `gate`, then starts a read loop that decodes each datagram into sensor,
 * turnout, locomotive and power state, and a 10 ms maintenance loop. That loop probes the station
 * until it answers, then keeps the link alive, releases turnout pulses and watches for silence.
 * Outbound commands first capture fences bound to the current input epoch and output authority,
 * and those fences are checked again inside nested write callbacks before and after each frame is
 * sent. Finish ends the run once: it clears all state, closes the input, cancels both loops and
 * disposes the transport.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Contracts;
using System.Runtime.InteropServices;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>The Z21 driver: speaks the Z21 LAN protocol to the command station over UDP.</summary>
internal sealed class Z21DriverRuntime : IHardwareDriverRuntime
{
    public Guid ConnectionId { get; }
    /// <summary>
    /// A fresh value per runtime instance; it is stamped on cab records, track power observations
    /// and snapshots so readers can tell this run from any other.
    /// </summary>
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    /// <summary>
    /// Completes once the station is identified (hardware info, firmware reply or the fallback
    /// timeout) or when Finish ends the run, whichever comes first.
    /// </summary>
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;
    /// <summary>
    /// Guards every mutable field below; all public entry points lock it, and it is a Monitor, so
    /// re-entry from the same thread (for example Fault calling Snapshot) does not block.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled only by Finish; both the read loop and the maintenance loop stop on it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Ready never run inline on the thread that
    /// completes it while that thread still holds `gate`.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Last known state per sensor address; only first sightings and changes are reported on to the
    /// feedback store.
    /// </summary>
    private readonly Dictionary<int, bool> sensors = [];
    /// <summary>
    /// Feedback slots (group * 10 + byte index) whose last report had any bit set.
    /// </summary>
    private readonly HashSet<int> modules = [];
    /// <summary>
    /// Last known speed and direction per locomotive address; an entry's presence is what
    /// HasAcquiredMotion treats as acquired.
    /// </summary>
    private readonly Dictionary<int, (int Speed, bool Forward)> locomotives = [];
    /// <summary>
    /// Addresses whose known or pending speed is above 1; it is filled before a speed write is sent
    /// and cleared by stops and low-speed reports.
    /// </summary>
    private readonly HashSet<int> commandedMotion = [];
    /// <summary>
    /// Per-address count of emergency stops; Command compares it before and at write time to drop a
    /// speed write that a stop overtook.
    /// </summary>
    private readonly Dictionary<int, long> addressStopEpochs = [];
    /// <summary>
    /// Release frames still owed for turnout and signal pulses; FlushOffs sends each one once
    /// SwitchDuration has passed since its start.
    /// </summary>
    private readonly List<LocoNetPendingPulseOff> pulses = [];
    /// <summary>
    /// Locomotive observations in sequence order, capped at CabHistory, read by ReadCab.
    /// </summary>
    private readonly List<LocoNetSlotObservation> cab = [];
    /// <summary>
    /// Sequence of the oldest record still in `cab`; it starts at 1 because cabSequence is
    /// pre-incremented from 0, and ReadCab uses it to detect a cursor that fell behind.
    /// </summary>
    private long firstRetainedCab = 1;
    /// <summary>
    /// Snapshot reads through this holder, and the turnout dispatch methods open a scope on it with
    /// the current snapshot while they run.
    /// </summary>
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    /// <summary>
    /// The tenure opened in RunAsync; its Epoch binds every fence this driver hands out, and it
    /// stays null if RunAsync never opened it.
    /// </summary>
    private SensorInputTenure? input;
    /// <summary>
    /// Moves to Connecting in RunAsync, to Connected on the first serial-number or hardware-info
    /// reply, and ends in Faulted or Closed through Finish.
    /// </summary>
    private LocoNetConnectionPhase phase;
    private string? reason;
    private string? lastStationRefusal;
    /// <summary>
    /// The time fields hold clock.GetTimestamp ticks, not wall time; readSequence numbers datagrams
    /// from 1; globalStopEpoch is bumped by stop-all and power-off so pending speed writes can see
    /// they were overtaken.
    /// </summary>
    private long startedAt, lastClock, probedAt, identifiedAt, keepAliveAt, heardAt, written, reports, turnoutReports, failedOffs, readSequence, interrogatedAt, interrogations, interrogateReports, globalStopEpoch, powerSequence, stationRefusals, shortCircuits, cabSequence;
    private DateTimeOffset? interrogatedAtUtc;
    private DateTimeOffset? lastReportUtc;
    /// <summary>
    /// 0 until RunAsync swaps it to 1, making the run one-shot.
    /// </summary>
    private int started;
    /// <summary>
    /// Above zero only while Write is sending; EnterNativeStartupGuard refuses if it is entered
    /// from inside a write on the same thread.
    /// </summary>
    private int nativeWriteDepth;
    /// <summary>
    /// Both stay 0 until the station reports them; firmware gates features: 292 and up uses queued
    /// turnout frames, 320 and up allows extended accessories, 323 and up uses the addressed
    /// emergency stop.
    /// </summary>
    private int hardwareType, firmware;
    private int mainCurrent, trackVoltage;
    private bool transportReleased;
    /// <summary>
    /// tracedPower stops repeated power traces; identified records that Ready was resolved by
    /// identification; firmwareAsked marks that the older firmware query was already sent once.
    /// </summary>
    private bool tracedPower, identified, firmwareAsked;
    /// <summary>
    /// shortActive lets a lasting short be counted once per episode rather than once per report.
    /// </summary>
    private bool emergencyStop, shortActive;
    /// <summary>
    /// The latest power observation, stamped with both epochs and a rising sequence;
    /// DeviceResetPowerCurrent requires it to be on and from this run and tenure.
    /// </summary>
    private TrackPowerObservation? trackPower;
    /// <summary>
    /// False until the first probe round is written in the Connecting phase.
    /// </summary>
    private bool probed;

    /// <summary>How long the station is asked, and how long its answers still count as its answer to the ask.
    /// </summary>
    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;

    /// <summary>
    /// Upper bound on queued pulse releases; turnout and signal dispatch refuse with
    /// turnout_pulse_capacity at this count.
    /// </summary>
    internal const int MaximumPendingPulses = 128;
    /// <summary>Locomotive reports kept for the throttle input readers.</summary>
    internal const int CabHistory = 512;

    /// <summary>
    /// Once connected, a serial-number request goes out every 10 seconds.
    /// </summary>
    internal static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);
    /// <summary>
    /// If no datagram of any kind arrives for 30 seconds while connected, the run faults with
    /// station_silent.
    /// </summary>
    internal static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Counted from the moment RunAsync enters Connecting; with ProbeRetry of one second, about
    /// five probe rounds go out before handshake_timeout.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan ProbeRetry = TimeSpan.FromSeconds(1);
    /// <summary>
    /// How long to wait for firmware after connecting, and again after the older query, before
    /// going on without it.
    /// </summary>
    internal static readonly TimeSpan IdentifyWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// How long a turnout output stays energised before its release frame is sent.
    /// </summary>
    internal static readonly TimeSpan SwitchDuration = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Validates its inputs and stores the collaborators; the endpoint is only checked to be a UDP
    /// endpoint and is not kept.
    /// </summary>
    internal Z21DriverRuntime(Guid connectionId, IHardwareTransport transport, SensorFeedbackStore feedback, HardwareOutputAuthority authority, HardwareTransportEndpoint endpoint, TimeProvider? clock = null, HardwareLearnObservationRelay? learn = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (connectionId == Guid.Empty) throw new InvalidDataException("Z21 connection identity is invalid.");
        if (endpoint.Kind != "Udp") throw new InvalidDataException("hardware_transport_kind_invalid");
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.learn = learn;
        this.clock = clock ?? TimeProvider.System;
        // A non-positive frequency would make every GetElapsedTime computation meaningless, so
        // construction is refused.
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("Z21 clock is invalid.");
    }

    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    /// <summary>
    /// Caller must hold `gate`. Track power and the Z21 station facts are reported only while Live,
    /// and the sensor figure counts occupied sensors, not known ones.
    /// </summary>
    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        var live = Live;
        return new(ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason, written, reports, pulses.Count, failedOffs, transportReleased, TurnoutReports: turnoutReports, TrackPower: live ? trackPower : null)
        {
            InterrogatedAtUtc = interrogatedAtUtc,
            Interrogations = interrogations,
            InterrogationReports = interrogateReports,
            Z21 = live ? new Z21StationFacts(Z21Packets.HardwareName(hardwareType), Z21Packets.FirmwareName(firmware), sensors.Count(entry => entry.Value), modules.Count, lastReportUtc, stationRefusals, lastStationRefusal, shortCircuits, emergencyStop, mainCurrent, trackVoltage) : null,
        };
    }

    /// <summary>Opens the sensor input, starts the transport and runs until the connection ends.</summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        // Interlocked makes the one-run rule hold even when two callers race.
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("Z21 connection runtime is single-run.");
        Task reader, maintenance;
        // Holding the gate makes opening the input, starting both loops and entering Connecting
        // one step that Close and Maintain cannot interleave with.
        lock (gate)
        {
            try
            {
                // Any failure to open the tenure faults the run before the transport is used;
                // Finish then has no input to close.
                input = feedback.OpenInput(ConnectionId);
            }
            catch
            {
                Fault("sensor_input_tenure_invalid");
                return Snapshot();
            }
            // A token already cancelled here closes the run without starting either loop.
            if (cancellationToken.IsCancellationRequested)
            {
                Close("connection_cancelled");
                return Snapshot();
            }
            reader = ReadLoop();             // the reader listens before anything is sent
            // Maintain runs under `gate`, so its ticks cannot act until this block has set the
            // phase and start time.
            maintenance = MaintenanceLoop();
            // The transport arrives connected (its socket is opened before the driver is built),
            // so the connect timeout counts from here.
            startedAt = Now();
            phase = LocoNetConnectionPhase.Connecting;
        }
        // If the token is cancelled between the earlier check and this line, Register runs Close
        // at once.
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"), useSynchronizationContext: false);
        // Both loops end once Finish cancels `lifetime`; a loop that throws makes this await throw
        // too.
        await Task.WhenAll(reader, maintenance).ConfigureAwait(false);
        return Snapshot();
    }

    /// <summary>Reads datagrams from the sensor input and hands each one to the receiver under the gate.</summary>
    private async Task ReadLoop()
    {
        // One receive buffer is reused for the whole run, so each datagram is copied out before it
        // is handed on.
        var datagram = new byte[UdpHardwareTransport.MaximumDatagram];
        while (!lifetime.IsCancellationRequested)
        {
            byte[] record;
            SensorTransportReceipt receipt;
            // The tenure is read again each iteration so the receipt is made against it.
            if (input is not { } tenure) return;
            int count;
            try { count = await transport.ReceiveAsync(datagram, lifetime.Token); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException or ObjectDisposedException || !lifetime.IsCancellationRequested)
            {
                lock (gate) { Fault("transport_read_failed"); }
                return;
            }
            // Each datagram gets the next read sequence under the current input tenure.
            if (feedback.CreateTransportReceipt(tenure, ++readSequence) is not { } created)
            {
                lock (gate) { Fault("sensor_input_tenure_lost"); }
                return;
            }
            record = datagram[..count];
            receipt = created;
            lock (gate)
            {
                // Any datagram, even a malformed one, resets the silence timer.
                heardAt = Now();
                Receive(new ArraySegment<byte>(record), receipt);
            }
        }
    }

    private async Task MaintenanceLoop()
    {
        // The 10 ms tick sets the resolution of every timeout and of pulse release timing.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try { while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)) Maintain(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch
        {
            lock (gate) Fault("maintenance_worker_failed");
            throw;
        }
    }

    /// <summary>
    /// One maintenance step under the gate: tenure check, then either handshake probing while
    /// Connecting, or pulse releases, the firmware fallback, silence detection and keep-alive once
    /// connected.
    /// </summary>
    internal void Maintain()
    {
        lock (gate)
        {
            // Idle and terminal phases do nothing.
            if (Terminal || phase is LocoNetConnectionPhase.Idle) return;
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch)) { Fault("sensor_input_tenure_lost"); return; }
            var now = Now();
            if (phase is LocoNetConnectionPhase.Connecting)
            {
                // Example: Connecting starts at t=0, probes go out at 0, 1, 2, 3 and 4 s, and the
                // tick at or after 5 s faults with handshake_timeout.
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout) { Fault("handshake_timeout"); return; }
                if (!probed || clock.GetElapsedTime(probedAt, now) >= ProbeRetry)
                {
                    probedAt = now; probed = true;
                    if (!Write(Z21Packets.SerialNumber()).Accepted) { Fault("transport_write_failed"); return; }
                    // Both questions: the serial number, then the hardware and its firmware version.
                    if (!Write(Z21Packets.HardwareInfo()).Accepted) { Fault("transport_write_failed"); return; }
                }
                return;
            }
            // Releases pulses whose SwitchDuration has passed, and faults if any release write
            // fails.
            FlushOffs(now, false);
            // Example: connected at t=0 with no firmware; at t=3 s the older query is sent and the
            // window restarts; at t=6 s, still without firmware, Ready resolves anyway. A firmware
            // reply before then ends this branch.
            if (firmware == 0 && clock.GetElapsedTime(identifiedAt, now) >= IdentifyWindow)
            {
                if (!firmwareAsked)
                {
                    firmwareAsked = true;
                    identifiedAt = now;
                    Trace("no hardware info: asking the older LAN_X_GET_FIRMWARE_VERSION instead");
                    // The result of this fallback write is not checked.
                    Write(Z21Packets.FirmwareVersion());
                }
                else if (!identified)
                {
                    identified = true;
                    Trace("the station did not say its firmware; driving it on the forms every firmware has");
                    // Snapshot re-enters the gate, which the Monitor allows on this thread.
                    ready.TrySetResult(Snapshot());
                }
            }
            if (clock.GetElapsedTime(heardAt, now) >= ReceiveTimeout) { Fault("station_silent"); return; }
            if (clock.GetElapsedTime(keepAliveAt, now) >= KeepAlive)
            {
                keepAliveAt = now;
                // The keep-alive reuses the serial-number request; its reply arrives as a
                // SerialNumber reply, which Identify ignores once connected.
                if (!Write(Z21Packets.SerialNumber()).Accepted) Fault("transport_write_failed");
            }
        }
    }

    /// <summary>Handles one datagram by the kind of reply it carries.</summary>
    private void Receive(ArraySegment<byte> record, SensorTransportReceipt receipt)
    {
        // A datagram that does not parse is counted as a station refusal; it does not end the
        // connection.
        var reply = Z21Packets.Read(record.AsSpan());
        if (reply is null) { CountStationRefusal("z21_frame_malformed", "lan-x"); return; }
        var now = Now();
        switch (reply.Kind)
        {
            case Z21ReplyKind.SerialNumber:
                // A serial-number reply is enough to enter Connected.
                Identify(now);
                break;
            case Z21ReplyKind.HardwareInfo:
                hardwareType = reply.HardwareType;
                firmware = reply.Firmware;
                Trace("station is " + Z21Packets.HardwareName(hardwareType) + " on firmware " + Z21Packets.FirmwareName(firmware));
                Identify(now);
                // Hardware info carries the firmware, so Ready resolves at once without waiting
                // for the fallback.
                if (!identified) { identified = true; ready.TrySetResult(Snapshot()); }
                break;
            case Z21ReplyKind.FirmwareVersion:
                firmware = reply.Firmware;
                Trace("station reported firmware " + Z21Packets.FirmwareName(firmware) + " on the older command");
                if (!identified) { identified = true; ready.TrySetResult(Snapshot()); }
                break;
            case Z21ReplyKind.TrackPower:
                // Power reported on ends any short episode, so a later short counts again.
                if (reply.Flag) shortActive = false;
                ObservePower(reply.Flag, now);
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.ShortCircuit:
                // The counter rises only on the first report of an episode; repeats while
                // shortActive is set do not count.
                if (!shortActive) { shortCircuits = checked(shortCircuits + 1); lastStationRefusal = "z21_short_circuit"; Trace("the station reported a short circuit"); }
                shortActive = true;
                ObservePower(false, now);
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.ProgrammingMode:
                // Evidence only: nothing is taken back.
                Trace("the station entered programming mode");
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.UnknownCommand:
                CountStationRefusal("z21_unknown_command", "0x61 0x82");
                break;
            case Z21ReplyKind.Stopped:
                // The flag is cleared only when a central state report arrives with its
                // emergency-stop bit clear.
                if (!emergencyStop) { emergencyStop = true; Trace("the station reported an emergency stop"); }
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.StatusChanged:
                ObserveCentralState(reply.CentralState, now);
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.SystemState:
                mainCurrent = reply.MainCurrent;
                trackVoltage = reply.TrackVoltage;
                ObserveCentralState(reply.CentralState, now);
                ObserveAnswer(now);
                break;
            case Z21ReplyKind.FeedbackData:
                ReceiveFeedback(reply, receipt, now);
                break;
            case Z21ReplyKind.TurnoutInfo:
                ReceiveTurnout(reply, now);
                break;
            case Z21ReplyKind.LocomotiveInfo:
                ReceiveLocomotive(reply, now);
                break;
            case Z21ReplyKind.RailCom:
                Trace($"railcom saw a decoder at address {reply.Address}");
                ObserveAnswer(now);
                break;
            default: CountStationRefusal("z21_response_unexpected", $"0x{reply.Header:X4}"); break;
        }
    }

    /// <summary>
    /// Runs only on the first identifying reply: it enters Connected, starts the firmware window
    /// and keep-alive clock, subscribes to broadcasts with the mask shown, and then asks the
    /// station for its full state.
    /// </summary>
    private void Identify(long now)
    {
        if (phase != LocoNetConnectionPhase.Connecting) return;
        phase = LocoNetConnectionPhase.Connected;
        identifiedAt = now; keepAliveAt = now;
        Trace("phase Connected");
        if (!Write(Z21Packets.BroadcastSubscription(0x00050107)).Accepted)
        {
            Fault("transport_write_failed");
            return;
        }
        // The interrogation result is not checked here; a write it cannot confirm has already
        // faulted the run.
        Interrogate(now, "connect");
    }

    /// <summary>
    /// Each feedback byte holds eight sensors; every bit whose state is new or changed is reported
    /// with this datagram's receipt, counted and passed to learning. A failed report faults the run
    /// and stops processing the rest of the datagram.
    /// </summary>
    private void ReceiveFeedback(Z21Reply reply, SensorTransportReceipt receipt, long now)
    {
        for (var index = 0; index < reply.Feedback.Length; index++)
        {
            var record = reply.Feedback[index];
            var changed = false;
            for (var bit = 0; bit < 8; bit++)
            {
                var address = Z21Packets.SensorAddress(reply.Group, index, bit);
                var on = (record & (1 << bit)) != 0;
                if (!sensors.TryGetValue(address, out var old) || old != on)
                {
                    sensors[address] = on;
                    changed = true;
                    if (input is null || !feedback.Report(input, address, on, receipt)) { Fault("sensor_input_tenure_lost"); return; }
                    reports++;
                    learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(), 0.75, HardwareLearnEvidence.Sensor(on));
                }
            }
            // Example: group 1, byte index 3 gives slot 13, which is kept in `modules` while that
            // byte has any bit set.
            var slot = reply.Group * 10 + index;
            if (record != 0) modules.Add(slot); else modules.Remove(slot);
            // The wall-clock report time moves only when some sensor actually changed.
            if (changed) lastReportUtc = ClockNow();
        }
        ObserveAnswer(now);
    }

    /// <summary>
    /// Every turnout echo is reported and counted, even when the position is unchanged; the flag
    /// maps set to Reverse and clear to Forward.
    /// </summary>
    private void ReceiveTurnout(Z21Reply reply, long now)
    {
        var position = reply.Flag ? TurnoutPosition.Reverse : TurnoutPosition.Forward;
        var address = TurnoutFeedbackAddress.Native(ConnectionId, reply.Address);
        if (input is null || !feedback.ReportTurnout(input, address, position, TurnoutReportKind.OutputEcho)) { Fault("sensor_input_tenure_lost"); return; }
        turnoutReports++;
        ObserveAnswer(now);
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout, reply.Address.ToString(), 0.8, HardwareLearnEvidence.Turnout(reply.Flag));
    }

    /// <summary>A locomotive report (LAN_X_LOCO_INFO). A report that changes what is known of the locomotive
    /// is kept in the cab history for the throttle input readers.</summary>
    private void ReceiveLocomotive(Z21Reply reply, long now)
    {
        // What is known is speed and direction only; a report matching both is counted as an
        // answer and nothing more, while a busy report is always kept.
        if (locomotives.TryGetValue(reply.Address, out var known) && known.Speed == reply.Speed && known.Forward == reply.Forward && !reply.Busy)
        {
            ObserveAnswer(now);
            return;
        }
        // Cab records carry the input epoch, so without a tenure the report cannot be recorded and
        // the run faults.
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        var motion = new LocoNetMotionObservation(reply.Speed, reply.Forward);
        var signal = new LocoNetSlotSnapshot(0, reply.Address, false, 0, 0, 0, 0, motion, reply.Functions, reply.FunctionsKnown, null, false, ImmutableArray<byte>.Empty);
        // cabSequence is pre-incremented, so the first record gets sequence 1, and checked
        // arithmetic throws rather than wrapping.
        cab.Add(new(signal, ConnectionEpoch, input.Epoch, checked(++cabSequence), now, 0xEF, motion, reply.FunctionsKnown, null, LocoNetCabAttribution.Unattributed));
        // Example: when record 513 arrives, record 1 is dropped and firstRetainedCab becomes 2.
        while (cab.Count > CabHistory) { cab.RemoveAt(0); firstRetainedCab = cab[0].Sequence; }
        locomotives[reply.Address] = (reply.Speed, reply.Forward);
        // Speeds 0 and 1 count as not moving throughout this class; the emergency stops also
        // record speed 1.
        if (reply.Speed > 1) commandedMotion.Add(reply.Address); else commandedMotion.Remove(reply.Address);
        ObserveAnswer(now);
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Locomotive, reply.Address.ToString(), 0.65, HardwareLearnEvidence.Throttle(reply.Speed, reply.Forward, null));
    }

    /// <summary>
    /// Example: state 0x06 sets power off and, if no short was active, counts one short circuit; a
    /// later 0x00 clears the short, the stop and the power-off.
    /// </summary>
    private void ObserveCentralState(byte state, long now)
    {
        if ((state & 0x04) != 0 && !shortActive) { shortCircuits = checked(shortCircuits + 1); lastStationRefusal = "z21_short_circuit"; Trace("the system state reports a short circuit"); }
        shortActive = (state & 0x04) != 0;
        // Bit 0x01 is emergency stop and bit 0x02 means power is off, so power counts as on only
        // when 0x02 is clear; bit 0x04 is a short circuit and adds to the count when newly set.
        emergencyStop = (state & 0x01) != 0;
        ObservePower((state & 0x02) == 0, now);
    }

    /// <summary>
    /// Every observation gets a new power sequence, even when on/off did not change; only changes
    /// are traced.
    /// </summary>
    private void ObservePower(bool on, long now)
    {
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        trackPower = new(ConnectionEpoch, input.Epoch, checked(++powerSequence), on, now);
        if (tracedPower != on)
        {
            tracedPower = on;
            Trace("track power " + (on ? "on" : "off"));
        }
    }

    /// <summary>
    /// Refusals are counted and remembered for the snapshot; they do not end the connection.
    /// </summary>
    private void CountStationRefusal(string refusal, string what)
    {
        stationRefusals = checked(stationRefusals + 1);
        lastStationRefusal = refusal;
        Trace($"station answered {refusal} ({what})");
    }

    /// <summary>Asks the station for its system state, both feedback groups and its status; only what it
    /// answers in the settle window counts.</summary>
    private HardwareWriteResult Interrogate(long now, string cause)
    {
        // Connected is enough on its own, so the interrogation from Identify runs even before Live
        // is checked.
        if (!Live && phase != LocoNetConnectionPhase.Connected) return HardwareWriteResult.Refuse("connection_not_actuating");
        var result = Write(Z21Packets.SystemState());
        if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
        for (var group = 0; group < 2; group++)
        {
            var packet = Z21Packets.FeedbackGroup(group);
            if (packet is null) continue;
            result = Write(packet);
            if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
        }
        result = Write(Z21Packets.Status());
        if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations = checked(interrogations + 1);
        interrogateReports = 0;
        Trace("asked the station for its system state, both feedback groups and its status cause=" + cause);
        return result;
    }

    /// <summary>What arrives inside the settle window is counted as the station's reply to the last ask.</summary>
    private void ObserveAnswer(long now)
    {
        // Nothing counts before the first interrogation, and a report arriving after the settle
        // window from the last ask is not counted as part of its answer.
        if (interrogations == 0 || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow) return;
        interrogateReports = checked(interrogateReports + 1);
    }

    /// <summary>
    /// Sends one frame; a short send or any exception is reported as not accepted with an uncertain
    /// effect, because part of the frame may have reached the station. Only full sends are counted
    /// in `written`.
    /// </summary>
    private HardwareWriteResult Write(byte[] frame)
    {
        nativeWriteDepth++;
        try
        {
            if (transport.Send(frame) != frame.Length) return new(false, "transport_write_incomplete", EffectUncertain: true);
            written++;
            return new(true, null);
        }
        catch (Exception) { return new(false, "transport_write_failed", EffectUncertain: true); }
        finally { nativeWriteDepth--; }
    }

    /// <summary>
    /// Sends due pulse releases in queue order; with `all` set it sends every one regardless of
    /// age. Each entry is removed before its write, so a failed release is not retried, and the
    /// waiting caller gets that write's result.
    /// </summary>
    private void FlushOffs(long now, bool all)
    {
        var failed = false;
        for (var index = 0; index < pulses.Count;)
        {
            var pending = pulses[index];
            // Example: a pulse started at t is kept at t+100 ms and released on the first tick at
            // or after t+150 ms.
            if (!all && clock.GetElapsedTime(pending.StartedAt, now) < SwitchDuration) { index++; continue; }
            pulses.RemoveAt(index);
            var result = Write(pending.Packet);
            pending.Completion.TrySetResult(result);
            if (!result.Accepted) { failedOffs++; failed = true; }
        }
        // Only the periodic path faults; Finish calls this with all set while the phase is not yet
        // terminal, and a Fault there would re-enter Finish.
        if (failed && !all) Fault("turnout_pulse_off_failed");
    }

    /// <summary>
    /// Returns a timestamp that never goes backwards; a clock that regresses or throws faults the
    /// run and the exception still propagates to the caller.
    /// </summary>
    private long Now()
    {
        try
        {
            var value = clock.GetTimestamp();
            if (value < lastClock) throw new InvalidOperationException("Z21 clock regressed.");
            lastClock = value;
            return value;
        }
        catch { Fault("z21_clock_failed"); throw; }
    }
    /// <summary>
    /// A failing wall clock yields null rather than ending the run.
    /// </summary>
    private DateTimeOffset? ClockNow()
    { try { return clock.GetUtcNow(); } catch (Exception) { return null; } }
    private bool Terminal => phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;
    /// <summary>
    /// Connected alone is not enough: the tenure must still be the feedback store's current one for
    /// this input.
    /// </summary>
    private bool Live => phase == LocoNetConnectionPhase.Connected && input is not null && feedback.IsCurrent(input.Input, input.Epoch);
    private void Fault(string failure)
    {
        Finish(LocoNetConnectionPhase.Faulted, failure);
    }

    public void Close(string closedReason = "connection_closed")
    {
        lock (gate) Finish(LocoNetConnectionPhase.Closed, closedReason);
    }

    /// <summary>
    /// Lets a caller retry disposal after a terminal phase whose own dispose threw; it returns true
    /// once the transport has been released.
    /// </summary>
    public bool RetryTerminalTransportRelease()
    {
        lock (gate)
        {
            if (!Terminal) return false;
            if (transportReleased) return true;
            try { transport.Dispose(); transportReleased = true; return true; }
            catch (Exception) { return false; }
        }
    }

    private void Trace(string message) => RuntimeTrace.Write($"z21 {ConnectionId:D} {message}");

    /// <summary>
    /// Runs once per instance. A clean Close of a live link first sends every owed pulse release,
    /// unsubscribes with mask 0 and logs off; a Fault skips these frames. It then retires the
    /// proof, refuses pending pulses, clears all state, closes the input, stops the loops and
    /// disposes the transport.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
        var tenured = Live;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");
        if (tenured && terminal is LocoNetConnectionPhase.Closed)
        {
            try { FlushOffs(lastClock, all: true); } catch (Exception) { }
            try { Write(Z21Packets.BroadcastSubscription(0)); Write(Z21Packets.LogOff()); } catch (Exception) { }
        }
        phase = terminal; reason = terminalReason;
        input?.Proof.Retire();
        // Pulses already released by FlushOffs were removed, so only releases never sent are
        // refused here.
        foreach (var pending in pulses) pending.Completion.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        pulses.Clear(); locomotives.Clear(); commandedMotion.Clear(); cab.Clear(); sensors.Clear(); modules.Clear(); trackPower = null;
        if (input is not null) feedback.CloseInput(input);
        lifetime.Cancel();
        try { transport.Dispose(); transportReleased = true; }
        catch (Exception) { phase = LocoNetConnectionPhase.Faulted; reason = "transport_dispose_failed"; }
        // Resolves Ready with the terminal snapshot if identification never did.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    /// <summary>
    /// Every operation except the enum's default value is reported as supported.
    /// </summary>
    public bool Supports(HardwareDriverOperation operation) => operation != default(HardwareDriverOperation);

    /// <summary>
    /// True while the snapshot shows Connected but the station has not yet been identified, meaning
    /// Ready is still outstanding.
    /// </summary>
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (gate) return snapshot.Phase == LocoNetConnectionPhase.Connected && !identified;
    }

    /// <summary>
    /// Holds `gate` until the guard is disposed, and Monitor requires the Dispose to happen on the
    /// acquiring thread. It is refused when the current thread is inside Write, which the reentrant
    /// lock alone would not stop.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        if (nativeWriteDepth == 0) return guard;
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }
    /// <summary>
    /// A power-on fence is issued only while Live and only for a present operator.
    /// </summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    { lock (gate) return Live && operatorIdentity.IsPresent ? new(this, input!.Epoch, operatorIdentity) : null; }

    /// <summary>
    /// Checks the fence, operator and cancellation, then checks them again inside the callback
    /// given to TryUseCurrentInput. If that callback never runs, the sensor_input_tenure_lost
    /// refusal stands. An accepted write is checked once more and followed by an interrogation so
    /// the new power state is read back.
    /// </summary>
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            string? SafetyRefusal()
            {
                if (!Live || fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch)
                    return Live ? "connection_tenure_mismatch" : "connection_not_actuating";
                return fence.Operator.IsPresent
                    ? cancellation.IsCancellationRequested ? "hardware_command_cancelled" : null
                    : "connection_tenure_mismatch";
            }
            if (SafetyRefusal() is { } initial) return HardwareWriteResult.Refuse(initial);
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (SafetyRefusal() is { } refusal) { result = HardwareWriteResult.Refuse(refusal); return; }
                result = Write(Z21Packets.Power(true));
                if (result.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input?.Epoch))
                    result = new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return; }
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }
    }

    /// <summary>Switches the track power off.</summary>
    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // Power-off needs only a current safety fence, not the output authority.
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            // Bumped before the write is attempted, so a speed write captured earlier is refused
            // as superseded even if this write fails.
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(fence, null, Z21Packets.Power(false), () => { });
        }
    }

    /// <summary>
    /// Uses the admitted authority fence if one is given, otherwise captures a new one; either way
    /// it must still be current, and the fence judges contention per address through the authority.
    /// </summary>
    public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live) return null;
            var authority = admitted ?? this.authority.Capture();
            return authority is not null && this.authority.IsCurrent(authority)
                ? new LocoNetLocomotiveFence(this, authority, input!.Epoch, address => this.authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

    /// <summary>
    /// Contention is checked per address for a single locomotive, or for the whole connection when
    /// no address is given.
    /// </summary>
    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        lock (gate)
        {
            return Live
                ? new(this, input!.Epoch, address => address is { } value ? authority.ContendedAddress(ConnectionId, value) : authority.ContendedConnection(ConnectionId), explicitHumanStop)
                : null;
        }
    }

    /// <summary>
    /// The command completes synchronously; the Task wraps an already finished result.
    /// </summary>
    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
        => Task.FromResult(Command(false, address, speed, forward, fence, cancellation));

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
        => Task.FromResult(Command(true, address, function, on, fence, cancellation));

    /// <summary>
    /// Validates, then sends through authority.Write and TryUseCurrentInput, rechecking every
    /// condition inside. A speed write also refuses if a global or per-address stop was issued
    /// after it was admitted. After an accepted write the fence, authority and contention are
    /// checked again, and the known locomotive state is updated only if all still hold.
    /// </summary>
    private LocoNetLocomotiveDispatch Command(bool function, int address, int value, bool flag, LocoNetLocomotiveFence fence, CancellationToken cancellation)
    {
        lock (gate)
        {
            // Order matters: address and value first, then liveness, fence, cancellation,
            // contention, manual-lease rules and authority freshness; stops (speed 1 or 0) skip
            // the manual track-power requirement.
            string? Refusal() => !LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999 ? "invalid_locomotive_address"
                : value < 0 || value > (function ? Z21Packets.FunctionCeiling(firmware) : MaximumPendingPulses) ? "invalid_locomotive_value"
                : !Live ? "connection_not_actuating"
                : fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch ? "connection_tenure_mismatch"
                : cancellation.IsCancellationRequested ? "hardware_command_cancelled"
                : fence.Contended(address) is { } held ? held
                : NativeManualRefusal(fence.Authority, !function && value <= 1) is { } wait ? wait
                : !authority.IsCurrent(fence.Authority) ? "hardware_authority_stale"
                : null;
            if (Refusal() is { } refusal) return LocoNetLocomotiveDispatch.Refuse(refusal, false);
            var frame = function ? Z21Packets.FunctionCommand(address, value, flag) : Z21Packets.Speed(address, value, flag);
            if (frame is null) return LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value", false);
            // The stop epochs are captured before writing so that any stop issued before the inner
            // callback runs can be detected.
            var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
            var globalEpoch = globalStopEpoch;
            // Recorded before the write so MayHoldCommandedMotion already reports the pending
            // motion.
            if (!function && value > 1) commandedMotion.Add(address);
            var result = authority.Write(fence.Authority, () =>
            {
                var write = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
                if (input is null) return write;
                feedback.TryUseCurrentInput(input, () =>
                {
                    if (Refusal() is { } late) { write = HardwareWriteResult.Refuse(late); return; }
                    if (!function && value > 1 && (globalEpoch != globalStopEpoch || stopEpoch != addressStopEpochs.GetValueOrDefault(address)))
                    {
                        // Not "station_answer_missing": a superseded stop is certain, where a missing answer is not.
                        write = HardwareWriteResult.Refuse("emergency_stop_superseded");
                        return;
                    }
                    write = Write(frame);
                    if (write.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || input?.Epoch != fence.InputEpoch
                        || !authority.IsCurrent(fence.Authority) || fence.Contended(address) is not null))
                        write = new(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
                    if (write.Accepted)
                    {
                        // A function write keeps the known speed and direction, or adds the
                        // address as (0, reverse) if it was unknown.
                        if (function) locomotives[address] = locomotives.GetValueOrDefault(address);
                        else { locomotives[address] = (value, flag); if (value <= 1) commandedMotion.Remove(address); }
                    }
                    else if (write.EffectUncertain) Fault("transport_write_failed");
                });
                return write;
            });
            // Withdraws the pending motion after a failed speed write, but only if nothing is
            // known of the locomotive.
            if (!result.Accepted && !function && value > 1 && !locomotives.ContainsKey(address)) commandedMotion.Remove(address);
            return new(result, false, false);
        }
    }

    /// <summary>
    /// An address counts as acquired once any report or accepted command recorded it, and only
    /// while Live.
    /// </summary>
    public bool HasAcquiredMotion(int address)
    {
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    /// <summary>
    /// Answers even after the connection ends, since Finish clears the set.
    /// </summary>
    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    /// <summary>Stops one locomotive: the addressed stop on firmware that has it, the stop by drive before.</summary>
    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            var frame = firmware >= 323 ? Z21Packets.EmergencyStop(address) : Z21Packets.EmergencyStopByDrive(address);
            if (frame is null || !LocoNetSlotReceiver.IsLocoAddress(address)) return HardwareWriteResult.Refuse("invalid_locomotive_address");
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(address) is { } held) return HardwareWriteResult.Refuse(held);
            addressStopEpochs[address] = checked(addressStopEpochs.GetValueOrDefault(address) + 1);
            return WriteSafety(fence, address, frame, () =>
            {
                // The locomotive is recorded as stopped at speed 1 with its last direction kept.
                locomotives[address] = (1, locomotives.GetValueOrDefault(address).Forward);
                commandedMotion.Remove(address);
            });
        }
    }

    /// <summary>
    /// Bumps the global stop epoch before writing, then on acceptance records every known
    /// locomotive at speed 1 and clears all commanded motion.
    /// </summary>
    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(null) is { } held) return HardwareWriteResult.Refuse(held);
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(fence, null, Z21Packets.EmergencyStopAll(), () =>
            {
                foreach (var acquired in locomotives.Keys.ToArray()) locomotives[acquired] = (1, locomotives[acquired].Forward);
                commandedMotion.Clear();
            });
        }
    }

    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence fence) => fence is not null && Live && ReferenceEquals(fence.Source, this) && fence.InputEpoch == input!.Epoch;

    /// <summary>
    /// Shared write path for stops and power-off. If the callback does not run or the fence is no
    /// longer current inside it, the sensor_input_tenure_lost refusal is returned. The accepted
    /// action runs only when the fence is still current and uncontended after the write; otherwise
    /// the write counts as uncertain and the run faults.
    /// </summary>
    private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence, int? address, byte[] frame, Action accepted)
    {
        var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if (input is null) return result;
        feedback.TryUseCurrentInput(input, () =>
        {
            if (!SafetyCurrent(fence)) return;
            var held = fence.Contended(address);
            if (held is not null) { result = HardwareWriteResult.Refuse(held); return; }
            result = Write(frame);
            if (result.Accepted && SafetyCurrent(fence) && fence.Contended(address) is null) accepted();
            else if (result.Accepted) result = new(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
            if (!result.Accepted && result.EffectUncertain) Fault("locomotive_stop_write_failed");
        });
        return result;
    }

    public LocoNetTurnoutFence? CaptureTurnoutFence(HardwareCommandFence? admitted = null, int? address = null)
    {
        lock (gate)
        {
            // Accessory addresses are limited to 1 through 2044; a null address skips that check.
            if (!Live || address is { } value && (value < 1 || value > 2044)) return null;
            var captured = admitted ?? authority.Capture();
            return captured is not null && authority.IsCurrent(captured) ? new LocoNetTurnoutFence(this, captured, input!.Epoch) : null;
        }
    }

    /// <summary>
    /// Sends the on frame now and queues the release for FlushOffs. The write passes through the
    /// output authority, the route check, manual and reset-power rules, the direct device policy
    /// and the feedback store, which waits for the station's echo. The returned task completes when
    /// the release is sent or refused.
    /// </summary>
    public Task<LocoNetPulseDispatch> SetTurnoutAsync(int address, TurnoutPosition position, LocoNetTurnoutFence fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand? device = null, TurnoutOutputSettings? settings = null)
    {
        if (position is not (TurnoutPosition.Forward or TurnoutPosition.Reverse)) return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        lock (gate)
        {
            using var scope = outputSnapshot.Begin(SnapshotLocked());
            return Task.FromResult(device?.Direct is not null ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Pulse) : Pulse());
        }

        LocoNetPulseDispatch Pulse()
        {
            var reverse = position == TurnoutPosition.Reverse;
            // Below firmware 292 the unqueued frames are used, and only one pulse may be
            // outstanding at a time.
            var queued = firmware >= 292;
            var frame = Z21Packets.Turnout(address, reverse, true, queued);
            var release = frame is null ? null : Z21Packets.Turnout(address, reverse, false, queued);
            if (frame is null || release is null) return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            if (!ReferenceEquals(fence?.Source, this)) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            if (!Live || fence.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            if (pulses.Count >= MaximumPendingPulses) return LocoNetPulseDispatch.Refuse("turnout_pulse_capacity");
            if (!queued && pulses.Count > 0) return LocoNetPulseDispatch.Refuse("z21_turnout_switch_in_progress");
            LocoNetPendingPulseOff? off = null;
            var now = Now();
            var result = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, AlongRoute);
            if (result.Accepted && off is not null)
            {
                // The release timer is restamped to the moment the send returned, so
                // SwitchDuration counts from the actual write rather than from admission.
                var sentAt = Now();
                var index = pulses.IndexOf(off);
                // The record copy keeps the same completion source, so the caller's task is
                // unchanged.
                if (index >= 0) pulses[index] = off = off with { StartedAt = sentAt };
            }
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return new LocoNetPulseDispatch(result, off?.Completion.Task);

            HardwareWriteResult AlongRoute()
            {
                var route = device?.Route;
                return route is null ? Checked() : route.Source.WriteWhileRouteClear(route, input, Checked);
            }

            HardwareWriteResult Checked()
            {
                if (cancellationToken.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                if (NativeManualRefusal(fence.Authority) is { } manual) return HardwareWriteResult.Refuse(manual);
                if (fence.Authority.DeviceResetTurnout is not null && !DeviceResetPowerCurrent) return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
                var direct = device?.Direct;
                return direct is null ? Tracked() : direct.WriteWhileCurrent(Tracked, () => off?.Completion.Task);
            }

            HardwareWriteResult Tracked()
                => feedback.WriteTurnoutWhileCurrent(input!, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutWriteAcceptance.StationAnswers, Admitted);

            HardwareWriteResult Admitted()
            {
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                var direct = device?.Direct;
                return direct is null ? Send() : direct.WriteWhilePolicyCurrent(Send);
            }

            HardwareWriteResult Send()
            {
                // The release is queued before the on frame is written, so an accepted pulse
                // always has its release owed.
                off = new LocoNetPendingPulseOff(release, now, new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously), null, true, default);
                pulses.Add(off);
                var sent = Write(frame);
                if (sent.Accepted && !ReferenceEquals(fence.Source, this)) return new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                return sent;
            }
        }
    }

    /// <summary>
    /// Sends an extended accessory aspect three times with no release pulse and no echo expected.
    /// It needs at least one reading, an address from 1 to 2044 and firmware 320 or later. The
    /// position comes from the device if given, otherwise from the first reading.
    /// </summary>
    public Task<LocoNetPulseDispatch> SetExtendedAccessoryAsync(int address, NmraExtendedAccessory packet, IReadOnlyList<(TurnoutFeedbackAddress, TurnoutPosition)> readings, LocoNetTurnoutFence fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand? device = null)
    {
        var frame = readings.Count == 0 || address < 1 || address > 2044 ? null : Z21Packets.ExtendedAccessory(packet.RawAddress, packet.Aspect);
        if (frame is null) return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        var position = device?.Position ?? readings[0].Item2;
        lock (gate)
        {
            using var scope = outputSnapshot.Begin(SnapshotLocked());
            if (firmware < 320) return Task.FromResult(LocoNetPulseDispatch.Refuse("z21_extended_accessory_firmware_unsupported"));
            return Task.FromResult(device?.Direct is not null ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Dispatch) : Dispatch());
        }

        LocoNetPulseDispatch Dispatch()
        {
            if (!ReferenceEquals(fence?.Source, this)) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            if (!Live || fence.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            var result = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, () =>
            {
                var route = device?.Route;
                return route is null ? Checked() : route.Source.WriteWhileRouteClear(route, input, Checked);
            });
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return new LocoNetPulseDispatch(result, null);
        }

        HardwareWriteResult Checked()
        {
            if (cancellationToken.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            if (NativeManualRefusal(fence.Authority) is { } manual) return HardwareWriteResult.Refuse(manual);
            if (fence.Authority.DeviceResetTurnout is not null && !DeviceResetPowerCurrent) return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            var direct = device?.Direct;
            return direct is null ? Tracked() : direct.WriteWhileCurrent(Tracked, null);
        }

        HardwareWriteResult Tracked()
            => feedback.WriteTurnoutsWhileCurrent(input!, readings, TurnoutWriteAcceptance.NoAnswer, Admitted);

        HardwareWriteResult Admitted()
        {
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            var direct = device?.Direct;
            return direct is null ? Send() : direct.WriteWhilePolicyCurrent(Send);
        }

        HardwareWriteResult Send()
        {
            var sent = HardwareWriteResult.Refuse("hardware_command_cancelled");
            for (var attempt = 0; attempt < 3; attempt++)
            {
                sent = Write(frame);
                // A failure on the first copy is a plain refusal, but a failure on a later copy is
                // uncertain because earlier copies already reached the station.
                if (!sent.Accepted) return attempt != 0 ? new(false, sent.Reason, EffectUncertain: true) : sent;
            }
            if (!ReferenceEquals(fence.Source, this)) return new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
            return sent;
        }
    }

    /// <summary>
    /// Issued only while track power is known to be on for this run and tenure, and for addresses 1
    /// through 2044.
    /// </summary>
    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            if (!DeviceResetPowerCurrent || address < 1 || address > 2044) return null;
            var captured = authority.CaptureDeviceResetTurnout(lease, ConnectionId, input!.Epoch, address, position);
            return captured is null ? null : new LocoNetTurnoutFence(this, captured, input.Epoch);
        }
    }

    /// <summary>
    /// Power sequences start at 1, so Sequence above 0 means an observation really arrived.
    /// </summary>
    private bool DeviceResetPowerCurrent => Live
        && trackPower is { IsOn: true, Sequence: > 0 } power
        && power.ConnectionEpoch == ConnectionEpoch
        && power.InputEpoch == input!.Epoch;

    public Guid? CurrentSignalOutputEpoch()
    {
        lock (gate) return Live ? input!.Epoch : null;
    }

    /// <summary>
    /// A steady-danger command gets a danger grant from the authority. Any other command needs a
    /// positive fence tied to the same manual lease, with no manual refusal and still current.
    /// </summary>
    public LocoNetSignalOutputFence? CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence? positive)
    {
        lock (gate)
        {
            if (!Live || command.ConnectionId != ConnectionId || command.Address < 1 || command.Address > 2044) return null;
            if (command.IsSteadyDanger)
            {
                var grant = authority.CaptureSignalDanger(lease, input!.Epoch, command);
                return grant is null ? null : new LocoNetSignalOutputFence(this, input.Epoch, command, null, grant);
            }
            return positive is not null && ReferenceEquals(positive.NativeManualLease, lease) && NativeManualRefusal(positive) is null && authority.IsCurrent(positive)
                ? new LocoNetSignalOutputFence(this, input!.Epoch, command, positive, null)
                : null;
        }
    }

    /// <summary>
    /// Drives a signal output as a turnout pulse. The fence must hold exactly one of Positive or
    /// Danger, matching the command. `entered` makes Send run at most once and lets an accepted
    /// result with no send be refused. Unlike turnouts, the release time counts from before the
    /// write.
    /// </summary>
    public Task<HardwareWriteResult> SetSignalOutputAsync(NativeSignalOutputCommand command, LocoNetSignalOutputFence fence, Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!ReferenceEquals(fence.Source, this) || fence.Command != command || command.ConnectionId != ConnectionId
                || command.IsSteadyDanger != (fence.Danger is not null) || (fence.Positive is null) == (fence.Danger is null))
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch) return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var queued = firmware >= 292;
            // Thrown selects the reverse output, in the same way as a turnout.
            var frame = Z21Packets.Turnout(command.Address, command.Thrown, true, queued);
            var release = frame is null ? null : Z21Packets.Turnout(command.Address, command.Thrown, false, queued);
            if (frame is null || release is null) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (pulses.Count >= MaximumPendingPulses) return Task.FromResult(HardwareWriteResult.Refuse("turnout_pulse_capacity"));
            if (!queued && pulses.Count > 0) return Task.FromResult(HardwareWriteResult.Refuse("z21_turnout_switch_in_progress"));
            var entered = false;
            var now = Now();
            var result = fence.Danger is { } danger
                ? authority.WriteSignalDanger(danger, input.Epoch, command, Guarded)
                : authority.Write(fence.Positive!, Guarded);
            if (result.Accepted && !entered) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return Task.FromResult(result);

            HardwareWriteResult Guarded() => writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, Send));

            HardwareWriteResult Send()
            {
                if (entered) return HardwareWriteResult.Refuse("signal_output_already_written");
                if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                if (fence.Positive is { } positive && NativeManualRefusal(positive) is { } manual) return HardwareWriteResult.Refuse(manual);
                entered = true;
                pulses.Add(new LocoNetPendingPulseOff(release, now, new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously), null, true, default));
                return Write(frame);
            }
        }
    }

    /// <summary>
    /// Returns throttle input only while connected on the current tenure with a valid proof, and
    /// attaches that proof to each successful batch.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor? cursor)
    {
        lock (gate)
        {
            if (Terminal || input is null || !feedback.IsCurrent(input.Input, input.Epoch) || phase != LocoNetConnectionPhase.Connected || !input.Proof.IsValid)
                return LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0);
            var batch = ReadCab(cursor);
            return batch.Success ? batch with { InputProof = input.Proof } : batch;
        }
    }

    /// <summary>
    /// A null cursor returns the whole retained history. Otherwise the cursor must belong to this
    /// connection, run and tenure and must not be ahead. Example: with firstRetainedCab 2,
    /// LastSequence 0 is a history gap, while LastSequence 1 returns every record after 1.
    /// </summary>
    private LocoNetInputBatch ReadCab(LocoNetInputCursor? cursor)
    {
        var inputEpoch = input!.Epoch;
        if (cursor is null) return LocoNetInputBatch.Complete(ConnectionId, ConnectionEpoch, inputEpoch, cabSequence, cab.ToImmutableArray());
        if (cursor.ConnectionId != ConnectionId || cursor.ConnectionEpoch == Guid.Empty || cursor.InputEpoch == Guid.Empty || cursor.LastSequence < 0)
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        if (cursor.ConnectionEpoch != ConnectionEpoch || cursor.InputEpoch != inputEpoch)
            return LocoNetInputBatch.Fail("loconet_input_changed", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        if (cursor.LastSequence > cabSequence)
            return LocoNetInputBatch.Fail("loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        if (cursor.LastSequence + 1 < firstRetainedCab)
            return LocoNetInputBatch.Fail("loconet_input_history_gap", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        return LocoNetInputBatch.Complete(ConnectionId, ConnectionEpoch, inputEpoch, cabSequence, cab.Where(row => row.Sequence > cursor.LastSequence).ToImmutableArray());
    }

    /// <summary>
    /// Re-asks the station for its full state; the ask opens a new settle window.
    /// </summary>
    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            return Interrogate(Now(), "requested");
        }
    }

    /// <summary>
    /// Applies only to fences with a native manual lease. Those need observed track power unless
    /// the command is a stop, and then return whatever reading the authorization yields, where null
    /// permits the command.
    /// </summary>
    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        if (fence.NativeManualLease is null) return null;
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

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
            if (disposed) return;
            Monitor.Exit(gate);
            disposed = true;
        }
    }
}
