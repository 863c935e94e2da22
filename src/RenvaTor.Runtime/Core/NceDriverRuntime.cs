/*
 * Drives an NCE command station over a byte transport and turns AIU board answers into sensor
 * reports. RunAsync writes the version question, then runs a receive loop and a 10 ms maintenance
 * loop until the connection ends. Both loops and every public command take the same `gate` lock.
 * Throttle commands and AIU polls wait in a bounded queue that Pump sends one at a time. Stop and
 * power bytes skip that queue and leave their acknowledgements owed in order, and accessory pulses
 * go out only when nothing is in flight. Every write first checks a fence that captured the
 * sensor-input epoch and output authority, and Finish ends both close and fault by refusing all
 * pending work and releasing the transport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

// The NCE serial protocol driver.
//
// The maintenance loop and every command serialize on one lock, and a
// response is matched by correlation, never by timing.
//
// NCE answers are not self-describing: a one-byte acknowledgement cannot be
// matched to a command from its bytes. The link admits one outstanding
// command, so an answer can only belong to the command actually in flight.
internal sealed class NceDriverRuntime : IHardwareDriverRuntime
{
    /// <summary>
    /// Bounds the command queue, the owed-acknowledgement queue, the number of boards an
    /// interrogation may add, and the number of commands one Pump call may try.
    /// </summary>
    internal const int MaximumQueuedCommands = 128;
    private const string KindVersion = "version";
    private const string KindAiu = "aiu";
    private const string KindLocomotive = "locomotive";
    private const string KindAccessory = "accessory";
    private const string KindSafety = "safety";
    private const string KindPower = "power";
    /// <summary>
    /// Cap on bytes waiting to be matched; for example 4000 held plus a 200-byte receive gives
    /// 4200, which is over 4096 and faults with nce_receive_overflow.
    /// </summary>
    private const int MaximumReceiveBuffer = 4096;
    /// <summary>
    /// Received bytes not yet consumed as an answer. It is emptied when a terminal phase is reached
    /// and when bytes arrive with nothing in flight.
    /// </summary>
    private readonly List<byte> receive = [];
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly TimeProvider clock;
    private readonly HardwareLearn.HardwareLearnObservationRelay? learn;
    /// <summary>
    /// A private copy of the endpoint's board list, already checked by the constructor to hold
    /// distinct values from 1 to 63.
    /// </summary>
    private readonly IReadOnlyList<int> aiuCabAddresses;
    /// <summary>
    /// Holds queued throttle commands and AIU polls. Pump sends them, RetireStoppedMotion may drop
    /// motion commands from it, and Finish refuses whatever is left.
    /// </summary>
    private readonly Queue<NcePending> queue = new();
    /// <summary>
    /// The one command whose answer is awaited; null means the wire is idle. ProcessResponses takes
    /// exactly its Expected byte count as the answer.
    /// </summary>
    private NcePending? inFlight;

    // The held function group bytes per address. A FUNCTION packet carries a
    // whole group byte, so changing one function means remembering the others.
    private readonly Dictionary<int, Dictionary<byte, byte>> functionGroups = [];
    /// <summary>
    /// The last occupancy value published for each sensor address. An address with no entry is
    /// always published on its next reading.
    /// </summary>
    private readonly Dictionary<int, bool> sensors = [];
    /// <summary>
    /// The last accepted speed and direction per address. EmergencyStopAll stops exactly these
    /// addresses, and EmergencyStop reads the direction from here.
    /// </summary>
    private readonly Dictionary<int, (int Speed, bool Forward)> locomotives = [];

    // Addresses last commanded to a moving speed on this connection.
    private readonly HashSet<int> commandedMotion = [];

    // Stop generations: a queued motion command captured before a later stop
    // is superseded rather than sent.
    private readonly Dictionary<int, long> addressStopEpochs = [];

    // Priority bytes (stops/power) owe an ACK but are admitted even when a
    // normal command is in flight; their acknowledgements are owed in order.
    private readonly Queue<string> owedAcks = [];
    /// <summary>
    /// Empty until a plausible version answer arrives during Connecting.
    /// </summary>
    private string firmware = "";

    // Waiters settled once the answered count reaches their mark.
    private readonly List<(long Mark, TaskCompletionSource<long?> Waiter)> answerWaiters = [];
    public Guid ConnectionId { get; }
    /// <summary>
    /// A fresh value for every runtime instance, so a reconnect shows up as a different epoch in
    /// snapshots.
    /// </summary>
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Completed with a snapshot either on reaching Connected or in Finish. Asynchronous
    /// continuations keep awaiters from running inside the lock.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Snapshot reads through this under gate, and the turnout methods open a Begin scope with the
    /// snapshot taken while locked.
    /// </summary>
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    internal NceDriverRuntime(
        Guid connectionId, IHardwareTransport transport, SensorFeedbackStore feedback,
        HardwareOutputAuthority authority, HardwareTransportEndpoint endpoint, TimeProvider? clock = null,
        HardwareLearn.HardwareLearnObservationRelay? learn = null)
    {
        // The endpoint is read before anything else, so a null endpoint throws before any field is
        // set.
        ArgumentNullException.ThrowIfNull(endpoint);
        if (connectionId == Guid.Empty) throw new InvalidDataException("NCE connection identity is invalid.");
        // Example of the checks: a list of 3, 64 is refused as out of range, and 7, 7 is refused
        // because Distinct leaves one entry for two.
        var aiuAddresses = endpoint.AiuCabAddresses;
        // A duplicate or out-of-range board list could not be matched by the
        // station's answer. Refuse it before dial.
        if (aiuAddresses.Count > 63
            || aiuAddresses.Any(address => address is < 1 or > 63)
            || aiuAddresses.Distinct().Count() != aiuAddresses.Count)
            throw new InvalidDataException("hardware_nce_aiu_addresses_invalid");
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.learn = learn;
        // The copy keeps the board list fixed for the whole run, whatever later happens to the
        // endpoint's list.
        this.aiuCabAddresses = [.. aiuAddresses];
        this.clock = clock ?? TimeProvider.System;
        // A frequency of zero or less would make every elapsed-time check in Maintain meaningless,
        // so such a clock is refused up front.
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("NCE clock is invalid.");
    }

    /// <summary>
    /// Minimum gap between the maintenance loop's round-robin AIU polls. The loop ticks every 10
    /// ms, so a poll goes out on the first tick at least 50 ms after the last one.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Reports that arrive within this window of the latest interrogation count toward
    /// InterrogationReports.
    /// </summary>
    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;
    /// <summary>
    /// Measured from startedAt, which is when the version question is written; if no three-byte
    /// answer arrives in time the connection faults with handshake_timeout.
    /// </summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private LocoNetConnectionPhase phase;
    private string? reason;
    private string? lastStationRefusal;
    /// <summary>
    /// Raw clock timestamps; startedAt, polledAt and interrogatedAt are only compared through
    /// clock.GetElapsedTime.
    /// </summary>
    private long startedAt;
    /// <summary>
    /// The latest timestamp handed out by Now, used to detect a clock that runs backwards.
    /// </summary>
    private long lastClock;
    private long polledAt;
    /// <summary>
    /// Counts only sends that wrote the whole frame.
    /// </summary>
    private long written;
    private long reports;
    /// <summary>
    /// Increases once per receive and numbers the transport receipt the feedback store issues for
    /// that batch of bytes.
    /// </summary>
    private long readSequence;
    /// <summary>
    /// Raised by every all-address stop or power off; a queued motion command that captured an
    /// older value is refused at dispatch.
    /// </summary>
    private long globalStopEpoch;
    private long interrogatedAt;
    private long interrogations;
    private long interrogateReports;
    private long polls;
    private long stationRefusals;

    // Every answered command, so a settled mutation can prove the station
    // answered.
    private long answered;
    private DateTimeOffset? interrogatedAtUtc;
    private DateTimeOffset? polledAtUtc;
    /// <summary>
    /// Index into aiuCabAddresses of the board polled last; PollNextAiu advances it before polling.
    /// </summary>
    private int currentBoard;
    /// <summary>
    /// Set to 1 by the first RunAsync; Interlocked.Exchange lets a second call see the old 1 and
    /// throw.
    /// </summary>
    private int started;
    /// <summary>
    /// Non-zero only while Write is sending; read by EnterNativeStartupGuard.
    /// </summary>
    private int nativeWriteDepth;
    private bool transportReleased;
    private bool usbInterface;
    /// <summary>
    /// True or false after an accepted power write, null after the station refuses one, so
    /// "unknown" differs from "off".
    /// </summary>
    private bool? commandedPowerOn;
    private bool powerRefused;
    /// <summary>
    /// The sensor input opened for this connection; it is null until RunAsync opens it.
    /// </summary>
    private SensorInputTenure? input;

    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

    /// <summary>
    /// The gate is reentrant, so calling this while already holding gate, as RunAsync and Finish
    /// do, does not deadlock.
    /// </summary>
    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        // Station facts and commanded power are published only while Live; a closed or stale
        // connection shows them as null.
        var live = Live;
        LocoNetConnectionSnapshot snapshot = new(
            ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason,
            written, reports, 0, 0, transportReleased)
        {
            InterrogatedAtUtc = interrogatedAtUtc, Interrogations = interrogations, InterrogationReports = interrogateReports,
            Nce = live
                ? new NceStationFacts(firmware,
                    System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(aiuCabAddresses.ToArray()),
                    polls, polledAtUtc, commandedPowerOn, powerRefused, usbInterface, stationRefusals, lastStationRefusal)
                : null,
            CommandedTrackPowerOn = live ? commandedPowerOn : null,
        };
        return snapshot;
    }

    /// <summary>Opens the sensor input, asks the station for its version and runs until the connection ends.</summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        // Guarded outside the lock because it only needs the atomic exchange, and a second caller
        // must fail even after the first run ended.
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("NCE connection runtime is single-run.");
        Task reading, maintenance;
        lock (gate)
        {
            // A Close or Fault before the run leaves a terminal phase, and the run then reports
            // that snapshot without dialing.
            if (Terminal) return Snapshot();
            // If opening the input throws, the connection faults before any byte is written.
            try { input = feedback.OpenInput(ConnectionId); }
            catch
            {
                Fault("sensor_input_tenure_invalid");
                return Snapshot();
            }
            // Checked under the gate after the input is open, so Close still retires and closes
            // that input.
            if (cancellationToken.IsCancellationRequested)
            {
                Close("connection_cancelled");
                return Snapshot();
            }
            // The connect timeout starts here, before the version question is written.
            startedAt = Now();
            phase = LocoNetConnectionPhase.Connecting;
            // The version question is the only command while connecting; its three-byte answer
            // moves the connection to Connected.
            var version = new NcePending(NcePackets.Version(), 3, KindVersion);
            // A failed first write faults at once; no loop is started, so RunAsync returns
            // immediately.
            if (!Write(version.Frame).Accepted)
            {
                Fault("transport_write_failed");
                return Snapshot();
            }
            // Set only after the write succeeded, so a failed write never leaves a pending answer.
            inFlight = version;
            // Both loops start while the gate is held, so neither can touch state before inFlight
            // and phase are set.
            reading = ReadLoop();
            maintenance = MaintenanceLoop();
        }
        // Cancellation maps to Close, which cancels lifetime and ends both loops; the registration
        // is removed when RunAsync returns.
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"), useSynchronizationContext: false);
        // A loop that fails after faulting has already set the reason; the second Fault here does
        // nothing because Finish ignores a connection that is already terminal.
        try { await Task.WhenAll(reading, maintenance).ConfigureAwait(false); }
        catch (Exception) { lock (gate) Fault("connection_runtime_failed"); }
        return Snapshot();
    }

    // One receive at a time: the bytes join the receive buffer and every whole answer in it is
    // matched to the command in flight under the gate.
    private async Task ReadLoop()
    {
        // A 256-byte scratch buffer is reused for every receive; its bytes are copied out before
        // the next receive overwrites them.
        var buffer = new byte[256];
        while (!lifetime.IsCancellationRequested)
        {
            int count;
            // A cancellation that comes from lifetime ends the loop quietly; any other exception,
            // including a cancellation from elsewhere, faults the connection.
            try { count = await transport.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception)
            {
                lock (gate) Fault("transport_read_failed");
                return;
            }
            lock (gate)
            {
                // Terminal is checked again under the gate because Close may have run while the
                // receive was pending.
                if (Terminal) return;
                // A zero-byte receive is taken to mean the transport reached its end, and the
                // connection faults.
                if (count == 0) { Fault("transport_closed"); return; }
                // Each batch of bytes needs a receipt from the feedback store before it can be
                // used; without one the bytes are dropped and the connection faults.
                if (input is null || feedback.CreateTransportReceipt(input, checked(++readSequence)) is not { } receipt)
                {
                    Fault("sensor_input_tenure_lost");
                    return;
                }
                if (receive.Count + count > MaximumReceiveBuffer) { Fault("nce_receive_overflow"); return; }
                // The bytes are copied out because the next receive reuses the buffer.
                receive.AddRange(buffer.AsSpan(0, count).ToArray());
                ProcessResponses(receipt);
            }
        }
    }

    // The maintenance loop owns the protocol clock: it paces station polls and
    // judges the connect deadline on the injected TimeProvider.
    private async Task MaintenanceLoop()
    {
        // The 10 ms tick only paces how often Maintain checks; the poll spacing and the connect
        // deadline come from the TimeProvider.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            // Each tick runs Maintain, which takes the gate itself.
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                Maintain();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The owned lifetime was cancelled (connection closed or cancelled);
            // stop cleanly rather than report a fault.
        }
        catch
        {
            // The fault is recorded first, then the exception goes on to RunAsync's Task.WhenAll.
            lock (gate) Fault("maintenance_worker_failed");
            throw;
        }
    }

    internal void Maintain()
    {
        lock (gate)
        {
            // Idle comes before RunAsync has set Connecting, so there is nothing to maintain yet.
            if (Terminal || phase == LocoNetConnectionPhase.Idle) return;
            // If the feedback store no longer treats this input and epoch as current, the
            // connection faults rather than keep polling.
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch)) { Fault("sensor_input_tenure_lost"); return; }
            var now = Now();
            // The connect either answers or times out.
            if (phase == LocoNetConnectionPhase.Connecting)
            {
                // While connecting, the only check is the deadline; no polls are sent and Pump is
                // not called.
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout) Fault("handshake_timeout");
                return;
            }
            // Each configured board is asked for its sensors in turn at the
            // poll interval.
            if (aiuCabAddresses.Count > 0 && clock.GetElapsedTime(polledAt, now) >= PollInterval)
            {
                polledAt = now;
                PollNextAiu();
            }
            // Pump runs on every tick, so a queued command goes out as soon as inFlight clears,
            // even if no answer arrives to trigger it.
            Pump();
        }
    }

    // Boards are polled round the configured list; the answer is matched to
    // the poll in flight, so it carries its own board.
    private void PollNextAiu()
    {
        // Callers already check for an empty list; this guard also keeps the modulo below from
        // dividing by zero.
        if (aiuCabAddresses.Count == 0) return;
        // One AIU poll at a time: skip while one is in flight or queued.
        if (inFlight?.Kind == KindAiu || queue.Any(command => command.Kind == KindAiu))
            return;
        // Example with boards 5, 9 and 12: currentBoard starts at 0, so the first poll goes to
        // index 1 (board 9), then 12, then 5.
        currentBoard = (currentBoard + 1) % aiuCabAddresses.Count;
        var board = aiuCabAddresses[currentBoard];
        // An AIU poll expects a two-byte answer and carries its board, so ReceiveAiu knows which
        // sensors the answer covers.
        Enqueue(new NcePending(NcePackets.Aiu(board), 2, KindAiu) { Board = board });
    }

    // Interrogation asks every configured board for its sensors.
    private HardwareWriteResult Interrogate(long now, string cause)
    {
        // Refused unless Live, so an interrogation never queues polls on a connection that is not
        // actuating.
        if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
        if (aiuCabAddresses.Count == 0) return HardwareWriteResult.Refuse("nce_no_aiu_boards_configured");
        // All boards are queued at once or not at all. For example, 120 queued plus 10 boards
        // gives 130, which is over 128, so it is refused with nothing queued.
        if (queue.Count + aiuCabAddresses.Count > MaximumQueuedCommands)
            return HardwareWriteResult.Refuse("hardware_command_queue_full");
        foreach (var board in aiuCabAddresses) Enqueue(new NcePending(NcePackets.Aiu(board), 2, KindAiu) { Board = board });
        // Setting the index to the last board makes the next round-robin poll wrap to index 0;
        // with 3 boards, (2 + 1) % 3 = 0.
        currentBoard = aiuCabAddresses.Count - 1;
        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations = checked(interrogations + 1);
        // The report count restarts, so it counts only reports that follow this interrogation.
        interrogateReports = 0;
        Trace($"asked every AIU board to report boards={aiuCabAddresses.Count} cause={cause}");
        Pump();
        return new HardwareWriteResult(true);
    }

    /// <summary>
    /// Counts a sensor report toward the latest interrogation only if one has happened and the
    /// report came within SettleWindow of it.
    /// </summary>
    private void ObserveAnswer(long now)
    {
        if (interrogations == 0 || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow) return;
        interrogateReports = checked(interrogateReports + 1);
    }

    /// <summary>
    /// Returns false without queuing when the queue is full; PollNextAiu ignores this, so a full
    /// queue simply skips that poll.
    /// </summary>
    private bool Enqueue(NcePending command)
    {
        if (queue.Count >= MaximumQueuedCommands) return false;
        queue.Enqueue(command);
        return true;
    }

    /// <summary>
    /// Sends queued commands until one is accepted and becomes inFlight, the queue empties, the
    /// connection ends, or the budget runs out.
    /// </summary>
    private void Pump()
    {
        // The budget limits one call to at most 128 tries, even when each dequeued command is
        // refused.
        for (var budget = MaximumQueuedCommands; budget > 0 && inFlight is null && !Terminal && queue.Count > 0; budget--)
        {
            var command = queue.Dequeue();
            // Each command's refusal check runs again at dispatch time; a refused command is
            // completed with that reason and the next one is tried.
            var notActuating = command.Refusal?.Invoke();
            if (notActuating is not null) { command.Completion?.TrySetResult(HardwareWriteResult.Refuse(notActuating)); continue; }
            // A dispatched locomotive command commits the serial write and its
            // completion as one step.
            var result = command.Dispatch is not null ? command.Dispatch(command.Frame) : Write(command.Frame);
            // An accepted command becomes the one awaited; ProcessResponses clears it when its
            // answer arrives.
            if (result.Accepted) inFlight = command;
            command.Completion?.TrySetResult(result);
            if (result.Accepted) return;
            // A cleanly refused write lets the loop try the next command, but a write whose effect
            // is uncertain faults the connection.
            if (result.EffectUncertain) { Fault("transport_write_failed"); return; }
        }
    }

    // Writes one priority byte whose acknowledgement is owed but must not
    // wait behind polls or ordinary throttle commands. While a normal command
    // is in flight the acknowledgement is owed (FIFO after it).
    private HardwareWriteResult WritePriority(byte[] frame, string kind = KindSafety)
    {
        // Refuses before writing if the owed-acknowledgement queue is full, so no byte goes out
        // without a place to record its answer.
        if (inFlight is not null && owedAcks.Count >= MaximumQueuedCommands)
            return HardwareWriteResult.Refuse("hardware_command_queue_full");
        // The priority byte is written at once, even when a normal command is in flight.
        var result = Write(frame);
        if (!result.Accepted) return result;
        // With the wire idle, the priority frame itself becomes the command in flight and expects
        // a one-byte answer.
        if (inFlight is null) inFlight = new NcePending(frame, 1, kind);
        else
        {
            if (owedAcks.Count >= MaximumQueuedCommands) return HardwareWriteResult.Refuse("hardware_command_queue_full");
            owedAcks.Enqueue(kind);
        }
        return result;
    }

    // The single place a native write happens; the depth counter lets
    // EnterNativeStartupGuard refuse while a write is in progress.
    private HardwareWriteResult Write(byte[] frame)
    {
        // Raised before the send and lowered in finally, so it returns to zero even when Send
        // throws.
        nativeWriteDepth++;
        try
        {
            // A short send counts as uncertain, because part of the frame may already have reached
            // the station.
            if (transport.Send(frame) != frame.Length)
                return new HardwareWriteResult(false, "transport_write_incomplete", true);
            written++;
            return new HardwareWriteResult(true);
        }
        // A failed send is reported as an uncertain write, never an exception
        // out of the write.
        catch (Exception) { return new HardwareWriteResult(false, "transport_write_failed", true); }
        finally { nativeWriteDepth--; }
    }

    /// <summary>
    /// Uses up whole answers from the front of the receive buffer, one for each command in flight,
    /// until the bytes run short or the connection ends.
    /// </summary>
    private void ProcessResponses(SensorTransportReceipt receipt)
    {
        while (!Terminal && receive.Count > 0)
        {
            // While connecting, the only answer expected is the three-byte version reply.
            if (phase == LocoNetConnectionPhase.Connecting)
            {
                // A version answer is exactly three bytes: wait for all of it;
                // the connect deadline judges silence.
                if (receive.Count < 3) return;
                var first = receive[0];
                var second = receive[1];
                var third = receive[2];
                // The three bytes are removed and inFlight cleared before the plausibility check,
                // so a bad reply cannot be read a second time.
                receive.RemoveRange(0, 3);
                inFlight = null;
                if (!NcePackets.IsPlausibleVersion(first, second, third))
                {
                    Trace("connect answer was not an NCE version");
                    Fault("nce_version_unrecognized");
                    return;
                }
                firmware = NcePackets.Firmware(first, second, third);
                usbInterface = NcePackets.IsUsbInterface(first, second);
                phase = LocoNetConnectionPhase.Connected;
                Trace($"phase Connected: firmware {firmware}" + (usbInterface ? " (NCE USB interface: it cannot switch track power)" : ""));
                // As soon as the connection is Connected, every configured board is asked for its
                // sensors; with no boards configured, Interrogate refuses and nothing is queued.
                Interrogate(Now(), "connect");
                // Ready is completed after the initial polls are queued, so the first snapshot
                // reports one interrogation when boards exist.
                ready.TrySetResult(Snapshot());
                Pump();
                continue;
            }

            var pending = inFlight;
            // Bytes that arrive with nothing in flight cannot belong to any command, so the whole
            // buffer is dropped.
            if (pending is null) { receive.Clear(); return; }
            // A partial answer stays buffered until the rest of its bytes arrive.
            if (receive.Count < pending.Expected) return;
            var answer = receive.GetRange(0, pending.Expected).ToArray();
            receive.RemoveRange(0, pending.Expected);
            inFlight = null;

            // AIU answers become sensor reports; every other kind takes its first byte as the
            // acknowledgement.
            if (pending.Kind == KindAiu) ReceiveAiu(pending.Board, answer, receipt);
            else ReceiveAcknowledgement(pending, answer[0]);
            // Counts every matched answer, including owed priority ones; answer waiters compare
            // their marks against this count.
            answered = checked(answered + 1);
            SettleAnswerWaiters();
            if (Terminal) return;
            // Owed priority acknowledgements take the wire in the order they were owed before Pump
            // may send anything new. Example: a throttle command is in flight and a stop is
            // written, so owedAcks holds one safety entry; the throttle's byte arrives, a
            // placeholder takes its place, the stop's byte answers the placeholder, and then Pump
            // runs.
            if (owedAcks.Count > 0) inFlight = new NcePending(Array.Empty<byte>(), 1, owedAcks.Dequeue());
            else Pump();
        }
    }

    // One AIU answer: the fourteen occupancy bits of one board. A report is
    // published only when a sensor's bit changed since this session last
    // read it.
    private void ReceiveAiu(int board, byte[] answer, SensorTransportReceipt receipt)
    {
        // Every AIU answer counts as a poll and updates the poll timestamp, even if no sensor
        // changed.
        polls = checked(polls + 1);
        polledAtUtc = ClockNow();
        var now = Now();
        // Each answer covers bits 1 to 14 of one board; NcePackets maps each board and bit to a
        // sensor address and reads the bit's state.
        for (var bit = 1; bit <= 14; bit++)
        {
            var sensor = NcePackets.AiuSensorAddress(board, bit);
            var active = NcePackets.AiuSensorActive(answer, bit);
            // The first answer after connecting publishes all fourteen sensors, because the map is
            // empty at first and after Finish.
            if (!sensors.TryGetValue(sensor, out var previous) || previous != active)
            {
                sensors[sensor] = active;
                // The new value is stored before reporting; if the report fails, the connection
                // faults and the remaining bits are skipped.
                if (input is null || !feedback.Report(input, sensor, active, receipt)) { Fault("sensor_input_tenure_lost"); return; }
                reports++;
                // Only changed sensors count toward the interrogation's report total.
                ObserveAnswer(now);
                learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor,
                    sensor.ToString(), 0.75,
                    HardwareLearn.HardwareLearnEvidence.Sensor(active));
            }
        }
    }

    // A one-byte acknowledgement is matched to the command in flight: NCE
    // answers carry no address or function to verify it against.
    private void ReceiveAcknowledgement(NcePending command, byte response)
    {
        // A refusal is the station's answer that it received a command it
        // will not obey. Each refusal is counted for the record.
        var station = NcePackets.Refusal(response);
        // An accessory acknowledgement settles the turnout readings queued
        // behind this pulse, accepted or refused.
        if (command.Kind == KindAccessory && command.Readings is { } readings && input is not null)
            feedback.SettleTurnoutAcceptance(input, readings, station is null, station, TimeSpan.Zero);
        // An acknowledgement that is not a refusal needs no further bookkeeping.
        if (station is null) return;
        // A refused power byte gets a fixed reason and sets commandedPowerOn back to unknown,
        // which also blocks device-reset turnout fences.
        if (command.Kind == KindPower)
        {
            station = "nce_power_command_refused";
            // A refused on/off packet leaves the commanded option unknown.
            commandedPowerOn = null;
            powerRefused = true;
        }
        stationRefusals = checked(stationRefusals + 1);
        lastStationRefusal = station;
        Trace($"station refused a {command.Kind} command: {station}");
    }

    /// <summary>
    /// Returns a timestamp that never goes backwards; a clock that regresses or throws faults the
    /// connection and the exception reaches the caller.
    /// </summary>
    private long Now()
    {
        try
        {
            var now = clock.GetTimestamp();
            // For example, a reading of 900 after 1000 throws; 1000 after 1000 is accepted.
            if (now < lastClock) throw new InvalidOperationException("NCE clock regressed.");
            lastClock = now;
            return now;
        }
        catch
        {
            Fault("nce_clock_failed");
            throw;
        }
    }

    /// <summary>
    /// UTC stamps are for display only, so a failing clock gives null here instead of faulting.
    /// </summary>
    private DateTimeOffset? ClockNow()
    {
        try { return clock.GetUtcNow(); }
        catch (Exception) { return null; }
    }

    private bool Terminal => phase is LocoNetConnectionPhase.Closed or LocoNetConnectionPhase.Faulted;

    /// <summary>
    /// Actuating requires Connected, an open input, and a feedback store that still treats this
    /// input and epoch as current.
    /// </summary>
    private bool Live => phase == LocoNetConnectionPhase.Connected && input is not null && feedback.IsCurrent(input.Input, input.Epoch);

    private void Fault(string failure) => Finish(LocoNetConnectionPhase.Faulted, failure);

    /// <summary>
    /// Closing an already terminal connection keeps the first reason, because Finish ignores a
    /// second terminal call.
    /// </summary>
    public void Close(string closedReason = "connection_closed")
    {
        lock (gate) Finish(LocoNetConnectionPhase.Closed, closedReason);
    }

    /// <summary>
    /// After a terminal Finish whose dispose threw, this tries the dispose again; it returns false
    /// while the connection is live or the dispose still throws.
    /// </summary>
    public bool RetryTerminalTransportRelease()
    {
        lock (gate)
        {
            if (!Terminal) return false;
            // A transport already released is not disposed a second time.
            if (transportReleased) return true;
            try { transport.Dispose(); transportReleased = true; return true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Every trace line carries the connection id, so traces from several connections can be told
    /// apart.
    /// </summary>
    private void Trace(string message) => RuntimeTrace.Write($"nce {ConnectionId:D} {message}");

    // The count of commands the station has refused on this connection. Null
    // once the connection is no longer in service.
    public long? StationRefusalMark() { lock (gate) return Terminal ? null : stationRefusals; }

    // Settles when every NCE command already written has been answered,
    // without delaying the commands queued behind it. Null once terminal.
    public Task<long?> SettleStationAnswersAsync()
    {
        lock (gate)
        {
            if (Terminal) return Task.FromResult<long?>(null);
            // The answers still owed are the command in flight plus every owed priority
            // acknowledgement; commands still queued are not counted.
            var owed = (inFlight is not null ? 1 : 0) + owedAcks.Count;
            // With nothing owed, the task completes at once with the current refusal count.
            if (owed == 0) return Task.FromResult<long?>(stationRefusals);
            var waiter = new TaskCompletionSource<long?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Example: answered is 10, and one command is in flight with two acks owed, so the
            // mark is 13 and the waiter settles after three more answers.
            answerWaiters.Add((answered + owed, waiter));
            return waiter.Task;
        }
    }

    private void SettleAnswerWaiters()
    {
        // Walks backwards so RemoveAt does not shift entries that have not been checked yet.
        for (var i = answerWaiters.Count - 1; i >= 0; i--)
            if (answerWaiters[i].Mark <= answered)
            {
                // Settled with the refusal count at that moment, so callers can compare it against
                // an earlier StationRefusalMark.
                answerWaiters[i].Waiter.TrySetResult(stationRefusals);
                answerWaiters.RemoveAt(i);
            }
    }

    // Both terminal outcomes share this path: bytes already written to the
    // serial port still stand, so power is never assumed switched off here.
    // No queued or future write leaves the machine: every outstanding
    // completion is answered now, and a reconnect is a new epoch.
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        // The first terminal outcome wins; later Close or Fault calls return here.
        if (Terminal) return;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} polls={polls}");
        phase = terminal;
        reason = terminalReason;
        // Waiters get null, the same value SettleStationAnswersAsync returns once terminal.
        foreach (var waiter in answerWaiters) waiter.Waiter.TrySetResult(null);
        answerWaiters.Clear();
        input?.Proof.Retire();
        while (queue.Count > 0) queue.Dequeue().Completion?.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        // Throttle, function, sensor and flight state are dropped; a new connection builds its
        // own.
        inFlight = null;
        owedAcks.Clear();
        receive.Clear();
        functionGroups.Clear();
        locomotives.Clear();
        commandedMotion.Clear();
        sensors.Clear();
        // The input is closed before lifetime is cancelled, so a receive finishing afterwards
        // finds the connection terminal and has no input to report into.
        if (input is not null) feedback.CloseInput(input);
        // The ready task and ConnectionId stay readable after close.
        lifetime.Cancel();
        // If dispose throws, a Close becomes Faulted with transport_dispose_failed, and
        // transportReleased stays false so RetryTerminalTransportRelease can try again.
        try { transport.Dispose(); transportReleased = true; }
        catch (Exception)
        {
            phase = LocoNetConnectionPhase.Faulted;
            reason = "transport_dispose_failed";
        }
        // If the connection never reached Connected, ready completes here with the terminal
        // snapshot.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    // Locomotive operation answer to the shared contract, by capability.
    public bool Supports(HardwareDriverOperation operation) => operation switch
    {
        HardwareDriverOperation.None or HardwareDriverOperation.CabInput => false,
        HardwareDriverOperation.StatusRequest => aiuCabAddresses.Count > 0,
        // NCE USB has no track-power output.
        HardwareDriverOperation.TrackPower => !usbInterface,
        _ => true,
    };

    /// <summary>
    /// NCE has no readiness phase past Connected, so this is always false.
    /// </summary>
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot) => false;

    /// <summary>
    /// The guard takes the gate before the depth is read, so checking and locking happen as one
    /// step; on refusal the gate is released before throwing.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        if (nativeWriteDepth == 0) return guard;
        guard.Dispose();
        // A native write already owns the serial handle.
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    /// <summary>
    /// Returns a fence only while Live and with an operator present; it records this runtime and
    /// the current input epoch for TrackPowerOn to check.
    /// </summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        lock (gate)
            return Live && operatorIdentity.IsPresent
                ? new LocoNetTrackPowerFence(this, input!.Epoch, operatorIdentity)
                : null;
    }

    // Track power on, through the same serialized path as command bytes. A
    // successful write re-interrogates the boards.
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // Checked once under the gate and again inside the input scope, because the input may
            // lose currency between the two.
            var refusal = TrackPowerOnRefusal();
            if (refusal is not null) return HardwareWriteResult.Refuse(refusal);
            HardwareWriteResult result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                var current = TrackPowerOnRefusal();
                if (current is not null)
                {
                    result = HardwareWriteResult.Refuse(current);
                    return;
                }
                result = WritePriority(NcePackets.Power(true), KindPower);
                // Tenure is checked again after the write; if it was lost, the byte may still have
                // gone out, so the result is marked uncertain.
                if (result.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input?.Epoch))
                    result = new HardwareWriteResult(false, "connection_tenure_lost_after_write", true);
                if (!result.Accepted)
                {
                    if (result.EffectUncertain) Fault("transport_write_failed");
                    return;
                }
                commandedPowerOn = true;
                powerRefused = false;
                // Turning power on triggers a fresh interrogation so sensor state is read again.
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }

        // The order of checks decides the reason: not actuating first, then USB, then fence
        // mismatch, then cancellation.
        string? TrackPowerOnRefusal()
        {
            if (!Live) return "connection_not_actuating";
            if (usbInterface) return "nce_usb_power_not_available";
            if (fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch
                || !fence.Operator.IsPresent)
                return "connection_tenure_mismatch";
            return cancellation.IsCancellationRequested ? "hardware_command_cancelled" : null;
        }
    }

    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // A stale safety fence is refused before any stop state changes.
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (usbInterface) return HardwareWriteResult.Refuse("nce_usb_power_not_available");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            // The all-address stop epoch is raised before the power-off byte, so any queued or
            // still-waiting motion command is refused at dispatch.
            globalStopEpoch = checked(globalStopEpoch + 1);
            RetireStoppedMotion();
            // The power-off byte goes through the priority path as KindPower, so a refusal of it
            // resets commandedPowerOn to unknown.
            return WriteSafety(fence, null, NcePackets.Power(false), () =>
            {
                commandedPowerOn = false;
                powerRefused = false;
            }, KindPower);
        }
    }

    public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live) return null;
            // A fence the caller already admitted is used as is; otherwise the current authority
            // is captured, and either way it must still be current.
            var captured = admitted ?? authority.Capture();
            return captured is not null && authority.IsCurrent(captured)
                ? new LocoNetLocomotiveFence(this, captured, input!.Epoch,
                    address => authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

    /// <summary>
    /// The contention callback checks one address when given one and the whole connection when
    /// given null.
    /// </summary>
    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        lock (gate)
            return Live
                ? new LocoNetLocomotiveSafetyFence(this, input!.Epoch,
                    address => address is { } value
                        ? authority.ContendedAddress(ConnectionId, value)
                        : authority.ContendedConnection(ConnectionId),
                    explicitHumanStop)
                : null;
    }

    /// <summary>
    /// Speed values 0 to 128; values of 0 and 1 count as stopping and are exempt from stop
    /// supersession and from the track-power requirement.
    /// </summary>
    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default) =>
        Queue(false, address, speed, forward, fence, cancellation);

    /// <summary>
    /// Function numbers 0 to 28, each mapped to its function group byte.
    /// </summary>
    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default) =>
        Queue(true, address, function, on, fence, cancellation);

    // Queues one throttle command. Its refusal is re-checked at dispatch, so
    // a stop issued while it waited supersedes a queued motion command.
    private Task<LocoNetLocomotiveDispatch> Queue(
        bool function, int address, int value, bool flag, LocoNetLocomotiveFence fence, CancellationToken cancellation)
    {
        lock (gate)
        {
            // Both stop epochs are captured now, so a stop issued while this command waits makes
            // Refused fail it at dispatch.
            var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
            var globalEpoch = globalStopEpoch;
            var refusal = Refused();
            if (refusal is not null)
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(refusal, false));
            // Checked after the refusal so a bad value or stale fence gives its own reason rather
            // than queue_full.
            if (queue.Count >= MaximumQueuedCommands)
                return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("hardware_command_queue_full", false));
            byte[]? restore = null;
            byte group = 0;
            byte[] frame;
            if (function)
            {
                // A function that maps to no group, or to group 0, is refused as an invalid value.
                group = NcePackets.FunctionGroup(value).GetValueOrDefault();
                if (group == 0)
                    return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value", false));
                if (!functionGroups.TryGetValue(address, out var groups))
                    functionGroups[address] = groups = new Dictionary<byte, byte>();
                // Keeps the group byte from before this change, so Reverted can restore it if the
                // command is never accepted.
                restore = new[] { groups.GetValueOrDefault(group) };
                var applied = NcePackets.ApplyFunction(restore[0], value, flag);
                // The held byte changes at queue time, so a later function command for the same
                // address builds on this one before it is sent.
                groups[group] = applied;
                frame = NcePackets.Function(address, group, applied);
            }
            else frame = NcePackets.Speed(address, value, flag);
            // Motion is recorded at queue time so MayHoldCommandedMotion covers a command that is
            // queued but not yet sent.
            if (!function && value > 1) commandedMotion.Add(address);
            var completion = new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Expects a one-byte acknowledgement. Pump calls Refusal at dispatch, then Dispatch,
            // then sets Completion with the write result.
            queue.Enqueue(new NcePending(frame, 1, KindLocomotive)
            {
                Refusal = () =>
                {
                    var dispatchRefusal = Refused();
                    if (dispatchRefusal is not null) Reverted();
                    return dispatchRefusal;
                },
                Dispatch = bytes => WriteFenced(fence, address, bytes, Accepted, Reverted),
                Completion = completion,
            });
            // Pump is tried at once so an idle wire sends the command without waiting for the next
            // tick.
            Pump();
            // The completion is only set with a write result, and this wraps it in a dispatch with
            // both extra flags false.
            return completion.Task.ContinueWith(
                task => new LocoNetLocomotiveDispatch(task.Result, false, false),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            string? Refused()
            {
                // Addresses must pass the slot receiver's locomotive check and be at most 9999.
                if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999) return "invalid_locomotive_address";
                if (value < 0 || value > (function ? 28 : 128)) return "invalid_locomotive_value";
                if (!Live) return "connection_not_actuating";
                if (fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch)
                    return "connection_tenure_mismatch";
                if (cancellation.IsCancellationRequested) return "hardware_command_cancelled";
                var contended = fence.Contended(address);
                if (contended is not null) return contended;
                // A stop speed passes the native-manual check without commanded track power.
                var nativeRefusal = NativeManualRefusal(fence.Authority, !function && value <= 1);
                if (nativeRefusal is not null) return nativeRefusal;
                if (!authority.IsCurrent(fence.Authority)) return "hardware_authority_stale";
                // Functions and stops always pass; a moving speed fails if either the all-address
                // or the per-address stop epoch moved since queuing.
                return function || value <= 1
                    || (globalEpoch == globalStopEpoch && stopEpoch == addressStopEpochs.GetValueOrDefault(address))
                    ? null
                    : "emergency_stop_superseded";
            }

            void Accepted()
            {
                if (function)
                {
                    // An accepted function command registers the address with its last state, or
                    // stopped and forward, so it counts as acquired and is covered by stop-all.
                    locomotives[address] = locomotives.GetValueOrDefault(address, (0, true));
                    return;
                }
                locomotives[address] = (value, flag);
                // A speed of 0 or 1 clears the address from commanded motion once accepted.
                if (value <= 1) commandedMotion.Remove(address);
            }

            void Reverted()
            {
                if (function && restore is not null && functionGroups.TryGetValue(address, out var groups))
                    groups[group] = restore[0];
            }
        }
    }

    /// <summary>
    /// Runs the send inside the authority write and the current-input scope, checking the fence
    /// both before and after the bytes go out.
    /// </summary>
    private HardwareWriteResult WriteFenced(
        LocoNetLocomotiveFence fence, int address, byte[] frame, Action accepted, Action reverted)
    {
        var admitted = authority.Write(fence.Authority, () =>
        {
            HardwareWriteResult result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                // If any of these checks fails, nothing is written and the result is a plain
                // refusal.
                if (!Live || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input.Epoch)
                {
                    result = HardwareWriteResult.Refuse("connection_not_actuating");
                    return;
                }
                var contended = fence.Contended(address);
                if (contended is not null)
                {
                    result = HardwareWriteResult.Refuse(contended);
                    return;
                }
                result = Write(frame);
                // After an accepted send, a lost fence or new contention turns the result
                // uncertain, with the contention reason if there is one.
                if (result.Accepted && (!Live || !ReferenceEquals(fence.Source, this)
                    || fence.InputEpoch != input?.Epoch || !authority.IsCurrent(fence.Authority)
                    || fence.Contended(address) is not null))
                    result = new HardwareWriteResult(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", true);
                if (result.Accepted) accepted();
                else { if (result.EffectUncertain) Fault("transport_write_failed"); }
            });
            return result;
        });
        // Any result not accepted, including one refused by the authority itself, rolls back the
        // function group byte.
        if (!admitted.Accepted) reverted();
        return admitted;
    }

    // Whether a locomotive answer has placed the address in the current plane.
    public bool HasAcquiredMotion(int address)
    {
        // True once an accepted speed or function command has recorded the address on this live
        // connection.
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    // Whether a stop must cover a possible hardware command for this address.
    public bool MayHoldCommandedMotion(int address)
    {
        // Stays true after the connection ends until Finish clears the set, so a stop can still be
        // aimed at a possibly moving address.
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
    {
        // Validated before taking the gate, because the check reads no connection state.
        if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999) return HardwareWriteResult.Refuse("invalid_locomotive_address");
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            var contended = fence.Contended(address);
            if (contended is not null) return HardwareWriteResult.Refuse(contended);
            // Raising this address's epoch refuses any queued or still-waiting motion command for
            // it, even if the stop byte later fails.
            addressStopEpochs[address] = checked(addressStopEpochs.GetValueOrDefault(address) + 1);
            RetireStoppedMotion(address);
            // An address with no recorded state is stopped heading forward.
            var heading = !locomotives.TryGetValue(address, out var state) || state.Forward;
            // On an accepted stop, the address is recorded as speed 0 and dropped from commanded
            // motion.
            return WriteSafety(fence, address, NcePackets.Stop(address, heading), () =>
            {
                locomotives[address] = (0, heading);
                commandedMotion.Remove(address);
            });
        }
    }

    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        HardwareWriteResult result;
        int[] addresses;
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            var contended = fence.Contended(null);
            if (contended is not null) return HardwareWriteResult.Refuse(contended);
            // USB stops throttles by address; it has no all-address STOP ALL.
            addresses = locomotives.Keys.Order().ToArray();
            // USB with no known locomotives has nothing to stop and no power-off to fall back on,
            // so it refuses.
            if (usbInterface && addresses.Length == 0)
                return HardwareWriteResult.Refuse("nce_usb_stop_all_not_available");
            // The stop epoch is raised and queued motion retired before any byte is written.
            globalStopEpoch = checked(globalStopEpoch + 1);
            RetireStoppedMotion();
            result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (!SafetyCurrent(fence)) return;
                var contention = fence.Contended(null);
                if (contention is not null) { result = HardwareWriteResult.Refuse(contention); return; }

                // Each stop is a priority write; the first refusal ends the loop, leaving later
                // addresses unstopped and the result set to that refusal.
                foreach (var address in addresses)
                {
                    var heading = locomotives[address].Forward;
                    result = WritePriority(NcePackets.Stop(address, heading));
                    if (!result.Accepted)
                    { if (result.EffectUncertain) Fault("locomotive_stop_write_failed"); return; }
                    locomotives[address] = (0, heading);
                }
                // On a station that can switch power, track power off follows the per-address
                // stops; with no known addresses this is the only byte written.
                if (!usbInterface)
                {
                    result = WritePriority(NcePackets.Power(false), KindPower);
                    if (!result.Accepted)
                    { if (result.EffectUncertain) Fault("locomotive_stop_write_failed"); return; }
                    commandedPowerOn = false;
                    powerRefused = false;
                }
                // After all writes, a lost fence or new contention makes the result uncertain and
                // leaves commandedMotion as it was.
                if (!SafetyCurrent(fence) || fence.Contended(null) is not null)
                {
                    result = new HardwareWriteResult(false, fence.Contended(null) ?? "connection_tenure_lost_after_write", true);
                    return;
                }
                commandedMotion.Clear();
            });
            return result;
        }
    }

    private void RetireStoppedMotion(int? address = null)
    {
        // Each queued command is dequeued once; survivors are queued again in their original
        // order.
        for (int count = queue.Count, index = 0; index < count; index++)
        {
            var command = queue.Dequeue();
            // A command counts as motion only if it is a five-byte locomotive frame whose byte 3
            // is 3 or 4 and whose byte 4 is above 1.
            var motion = command.Kind == KindLocomotive && command.Frame.Length == 5
                && command.Frame[3] is 3 or 4
                && command.Frame[4] > 1;
            if (motion && (address is null || Addressed(command.Frame, address.Value)))
            {
                command.Completion?.TrySetResult(HardwareWriteResult.Refuse("emergency_stop_superseded"));
                continue;
            }
            queue.Enqueue(command);
        }
    }

    private static bool Addressed(byte[] frame, int address)
    {
        // Compares frame bytes 1 and 2 with the encoded address; frames shorter than three bytes
        // never match.
        var (high, low) = NcePackets.EncodeLocomotive(address);
        return frame.Length >= 3 && frame[1] == high && frame[2] == low;
    }

    /// <summary>
    /// A safety fence must come from this runtime and match the current input epoch while Live; it
    /// carries no authority to check.
    /// </summary>
    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence) =>
        fence is not null && Live && ReferenceEquals(fence.Source, this)
        && fence.InputEpoch == input!.Epoch;

    private HardwareWriteResult WriteSafety(
        LocoNetLocomotiveSafetyFence fence, int? address, byte[] frame, Action accepted, string kind = KindSafety)
    {
        HardwareWriteResult result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if (input is null) return result;
        feedback.TryUseCurrentInput(input, () =>
        {
            // A fence that went stale before the write leaves the result as the
            // sensor_input_tenure_lost refusal.
            if (!SafetyCurrent(fence)) return;
            var contended = fence.Contended(address);
            if (contended is not null)
            {
                result = HardwareWriteResult.Refuse(contended);
                return;
            }
            result = WritePriority(frame, kind);
            // The accepted callback runs only if the fence still holds after the write; otherwise
            // the result turns uncertain and the callback is skipped.
            if (result.Accepted && SafetyCurrent(fence) && fence.Contended(address) is null) accepted();
            else if (result.Accepted) result = new HardwareWriteResult(
                false, fence.Contended(address) ?? "connection_tenure_lost_after_write", true);
            if (!result.Accepted && result.EffectUncertain) Fault("locomotive_stop_write_failed");
        });
        return result;
    }

    // Turnout ownership for one command. Re-validated under the gates at
    // write time so a fence captured before a later epoch can never deliver.
    public LocoNetTurnoutFence? CaptureTurnoutFence(
        HardwareCommandFence? admitted = null, int? address = null)
    {
        lock (gate)
        {
            // Accessory addresses are limited to 1 through 2044.
            if (!Live || address is < 1 or > 2044) return null;
            var authority = admitted ?? this.authority.Capture();
            return authority is not null && this.authority.IsCurrent(authority)
                ? new LocoNetTurnoutFence(this, authority, input!.Epoch) : null;
        }
    }

    // Commands a turnout through the route and direct-admission gates before
    // the single native write.
    public Task<LocoNetPulseDispatch> SetTurnoutAsync(
        int address, TurnoutPosition position, LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null,
        TurnoutOutputSettings? settings = null)
    {
        // The position and frame are checked before the gate; AccessoryCommand returning null
        // refuses the address.
        if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse)
            || NcePackets.AccessoryCommand(address, position == TurnoutPosition.Reverse) is not { } frame)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));

        // The snapshot begin scope wraps the whole dispatch under the gate.
        lock (gate)
        using (outputSnapshot.Begin(SnapshotLocked()))
        {
            // A device with a direct path dispatches through its source; otherwise Dispatch runs
            // directly.
            return Task.FromResult(device?.Direct is not null
                ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Dispatch)
                : Dispatch());

            LocoNetPulseDispatch Dispatch()
            {
                if (!ReferenceEquals(fence?.Source, this)) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
                if (!Live || fence.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
                if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
                // The authority's turnout write wraps the route check, which in turn wraps
                // WriteScoped.
                var admitted = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, () =>
                {
                    var route = device?.Route;
                    return route is not null
                        ? route.Source.WriteWhileRouteClear(route, input!, WriteScoped)
                        : WriteScoped();
                });
                // An uncertain result faults the connection, and so does a lost-input reason
                // coming back from the authority or feedback layers.
                if (admitted.EffectUncertain) Fault("transport_write_failed");
                else if (admitted.Reason == "sensor_input_tenure_lost") Fault(admitted.Reason);
                return new LocoNetPulseDispatch(admitted, null);
            }
        }

        HardwareWriteResult WriteScoped()
        {
            if (cancellationToken.IsCancellationRequested)
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if (!Live)
                return HardwareWriteResult.Refuse("connection_not_actuating");
            // Checks native-manual authorization and, for device-reset fences, commanded track
            // power, before any feedback is registered.
            var nativeRefusal = NativeManualRefusal(fence!.Authority);
            if (nativeRefusal is not null) return HardwareWriteResult.Refuse(nativeRefusal);
            if (fence!.Authority.DeviceResetTurnout is not null
                && !DeviceResetPowerCurrent)
                return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            var direct = device?.Direct;
            return direct is not null
                ? direct.WriteWhileCurrent(WriteObserved, null)
                : WriteObserved();
        }

        // Registers the expected position with the feedback store, marked as accepted by the
        // station's answer.
        HardwareWriteResult WriteObserved() => feedback.WriteTurnoutWhileCurrent(
            input!, TurnoutFeedbackAddress.Native(ConnectionId, address), position,
            TurnoutWriteAcceptance.StationAnswers, () =>
            {
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                var direct = device?.Direct;
                return direct is not null
                    ? direct.WriteWhilePolicyCurrent(WriteCommanded)
                    : WriteCommanded();
            });

        HardwareWriteResult WriteCommanded()
        {
            // The one reading is passed on so ReceiveAcknowledgement can settle it when the
            // station answers the pulse.
            var result = WriteAccessory(frame, [(TurnoutFeedbackAddress.Native(ConnectionId, address), position)]);
            // A fence from another source after the write turns the result uncertain.
            if (result.Accepted && !ReferenceEquals(fence.Source, this))
                return new HardwareWriteResult(false, "connection_tenure_lost_after_write", true);
            return result;
        }
    }

    // Extended accessory packets: every reading named by the caller is owed
    // its own turnout feedback.
    public Task<LocoNetPulseDispatch> SetExtendedAccessoryAsync(
        int address, NmraExtendedAccessory packet,
        IReadOnlyList<(TurnoutFeedbackAddress Address, TurnoutPosition Position)> readings,
        LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null)
    {
        // At least one reading is needed, because the position defaults to the first one.
        if (readings.Count == 0 || address is < 1 or > 2044)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        // The device's position wins over the first reading's position when a device is given.
        var position = device?.Position ?? readings[0].Position;
        byte[]? frame;
        lock (gate)
        using (outputSnapshot.Begin(SnapshotLocked()))
        {
            // Built under the gate because it depends on usbInterface; a null frame means the
            // packet cannot be sent on this interface.
            frame = NcePackets.ExtendedAccessoryCommand(packet, usbInterface);
            if (frame is null)
                return Task.FromResult(LocoNetPulseDispatch.Refuse("nce_usb_packet_not_available"));
            return Task.FromResult(device?.Direct is not null
                ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Dispatch)
                : Dispatch());

            LocoNetPulseDispatch Dispatch()
            {
                if (!ReferenceEquals(fence?.Source, this))
                    return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
                if (!Live || fence.InputEpoch != input!.Epoch)
                    return LocoNetPulseDispatch.Refuse("connection_not_actuating");
                if (cancellationToken.IsCancellationRequested)
                    return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
                var admitted = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, () =>
                {
                    var route = device?.Route;
                    return route is not null
                        ? route.Source.WriteWhileRouteClear(route, input!, WriteScoped)
                        : WriteScoped();
                });
                if (admitted.EffectUncertain) Fault("transport_write_failed");
                else if (admitted.Reason == "sensor_input_tenure_lost") Fault(admitted.Reason);
                return new LocoNetPulseDispatch(admitted, null);
            }
        }

        HardwareWriteResult WriteScoped()
        {
            if (cancellationToken.IsCancellationRequested)
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            if (!Live)
                return HardwareWriteResult.Refuse("connection_not_actuating");
            var nativeRefusal = NativeManualRefusal(fence!.Authority);
            if (nativeRefusal is not null) return HardwareWriteResult.Refuse(nativeRefusal);
            if (fence.Authority.DeviceResetTurnout is not null
                && !DeviceResetPowerCurrent)
                return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
            var direct = device?.Direct;
            return direct is not null
                ? direct.WriteWhileCurrent(WriteObserved, null)
                : WriteObserved();
        }

        // Every reading the caller named is registered, and each one gets its own feedback
        // settlement.
        HardwareWriteResult WriteObserved() => feedback.WriteTurnoutsWhileCurrent(
            input!, readings, TurnoutWriteAcceptance.StationAnswers, () =>
            {
                if (!Live)
                    return HardwareWriteResult.Refuse("connection_not_actuating");
                var direct = device?.Direct;
                return direct is not null
                    ? direct.WriteWhilePolicyCurrent(WriteCommanded)
                    : WriteCommanded();
            });

        HardwareWriteResult WriteCommanded()
        {
            // All the readings travel with the pulse to ReceiveAcknowledgement.
            var result = WriteAccessory(frame!, readings);
            if (result.Accepted && !ReferenceEquals(fence.Source, this))
                return new HardwareWriteResult(false, "connection_tenure_lost_after_write", true);
            return result;
        }
    }

    // A device-reset turnout fence needs the connection's commanded track
    // power and the reset lease's authority.
    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(
        NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            // A device-reset fence needs a Live connection whose last accepted power command was
            // on.
            if (!DeviceResetPowerCurrent || address is < 1 or > 2044) return null;
            // input is known to be non-null here because DeviceResetPowerCurrent requires Live.
            var authority = this.authority.CaptureDeviceResetTurnout(lease, ConnectionId, input!.Epoch, address, position);
            return authority is null ? null : new LocoNetTurnoutFence(this, authority, input!.Epoch);
        }
    }

    private HardwareWriteResult WriteAccessory(
        byte[] frame,
        IReadOnlyList<(TurnoutFeedbackAddress Feedback, TurnoutPosition Expected)>? readings)
    {
        // Unlike control bytes, an accessory pulse is never queued behind a
        // command in flight: it waits for the wire or fails now.
        if (inFlight is not null) return HardwareWriteResult.Refuse("nce_wire_busy");
        // The pulse expects a one-byte answer and carries its readings, which are settled whether
        // the station accepts or refuses.
        var result = Write(frame);
        if (result.Accepted) inFlight = new NcePending(frame, 1, KindAccessory) { Readings = readings };
        return result;
    }

    /// <summary>
    /// Only an accepted power-on counts; unknown after a refusal does not.
    /// </summary>
    private bool DeviceResetPowerCurrent => Live && commandedPowerOn == true;

    public Guid? CurrentSignalOutputEpoch()
    {
        // The input epoch doubles as the signal output epoch, and it is null when not Live.
        lock (gate) return Live ? input!.Epoch : null;
    }

    public LocoNetSignalOutputFence? CaptureSignalOutputFence(
        NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence? positive)
    {
        lock (gate)
        {
            if (!Live || command.ConnectionId != ConnectionId || command.Address is < 1 or > 2044) return null;
            // Steady-danger signals need a danger grant from the lease; other aspects need a
            // positive fence that shares the lease and passes the native-manual and authority
            // checks.
            if (command.IsSteadyDanger)
            {
                var grant = authority.CaptureSignalDanger(lease, input!.Epoch, command);
                return grant is null ? null : new LocoNetSignalOutputFence(this, input.Epoch, command, null, grant);
            }
            return positive is not null && ReferenceEquals(positive.NativeManualLease, lease)
                && NativeManualRefusal(positive) is null && authority.IsCurrent(positive)
                ? new LocoNetSignalOutputFence(this, input!.Epoch, command, positive, null)
                : null;
        }
    }

    // A signal output is one accessory write, under either a steady-danger
    // grant or a positive command fence, and is written at most once.
    public Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command, LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // A fence must have exactly one of Positive and Danger, and Danger must match the
            // command's steady-danger flag.
            if (!ReferenceEquals(fence.Source, this) || fence.Command != command || command.ConnectionId != ConnectionId
                || command.Address is < 1 or > 2044
                || command.IsSteadyDanger != (fence.Danger is not null)
                || (fence.Positive is null) == (fence.Danger is null))
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch)
                return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var frame = NcePackets.AccessoryCommand(command.Address, command.Thrown);
            if (frame is null)
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            // Records whether WriteSignal actually ran, so an accepted result with no write can be
            // caught.
            var entered = false;
            var danger = fence.Danger;
            var result = danger is not null
                ? authority.WriteSignalDanger(danger, input.Epoch, command, WriteGated)
                : authority.Write(fence.Positive!, WriteGated);
            // A result accepted without WriteSignal running is turned into a refusal.
            if (result.Accepted && !entered)
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return Task.FromResult(result);

            // The caller's gate wraps the feedback store's current-input gate, which wraps the
            // single accessory write.
            HardwareWriteResult WriteGated() => writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, WriteSignal));

            HardwareWriteResult WriteSignal()
            {
                // A second run of WriteSignal is refused, so the output is written at most once.
                if (entered) return HardwareWriteResult.Refuse("signal_output_already_written");
                if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                if (fence.Positive is { } positive && NativeManualRefusal(positive) is { } refusal)
                    return HardwareWriteResult.Refuse(refusal);
                // Set before the write, so a write that fails still counts as entered.
                entered = true;
                return WriteAccessory(frame!, null);
            }
        }
    }

    /// <summary>
    /// The NCE link gives no throttle input, so every read fails.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor) =>
        LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0);

    /// <summary>
    /// Asks every configured board for its sensors, after the same live and cancellation checks as
    /// other commands.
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

    // A native manual command needs commanded track power (except a stop) and
    // a current manual authorization.
    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        // A fence without a native manual lease has nothing to check here.
        if (fence.NativeManualLease is null) return null;
        // Stops skip the power requirement; anything else needs an accepted power-on.
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

    /// <summary>
    /// One command on the wire: its frame, how many answer bytes it expects, and its kind, which
    /// decides how the answer is handled.
    /// </summary>
    private sealed record NcePending(byte[] Frame, int Expected, string Kind)
    {
        /// <summary>
        /// The board an AIU poll asked, used to map its answer bits to sensors.
        /// </summary>
        internal int Board { get; init; }
        /// <summary>
        /// Run by Pump just before dispatch; a non-null reason refuses the command without writing
        /// it.
        /// </summary>
        internal Func<string?>? Refusal { get; init; }
        /// <summary>
        /// Replaces a plain Write for locomotive commands so the fenced write and its rollback
        /// happen together.
        /// </summary>
        internal Func<byte[], HardwareWriteResult>? Dispatch { get; init; }
        /// <summary>
        /// Set by Pump with the dispatch result, or by Finish and RetireStoppedMotion with a
        /// refusal.
        /// </summary>
        internal TaskCompletionSource<HardwareWriteResult>? Completion { get; init; }
        /// <summary>
        /// Turnout readings settled by this pulse's acknowledgement.
        /// </summary>
        internal IReadOnlyList<(TurnoutFeedbackAddress Feedback, TurnoutPosition Expected)>? Readings { get; init; }
    }

    /// <summary>
    /// Holds the gate from construction until Dispose, blocking every command and both loops
    /// meanwhile.
    /// </summary>
    private sealed class NativeStartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal NativeStartupGuard(object gate)
        {
            this.gate = gate;
            // Monitor.Exit must run on the thread that entered, so the guard must be disposed on
            // the thread that created it.
            Monitor.Enter(gate);
        }

        public void Dispose()
        {
            // Repeated Dispose calls release the gate only once.
            if (disposed) return;
            Monitor.Exit(gate);
            disposed = true;
        }
    }
}
