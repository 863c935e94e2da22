/*
 * Drives a DCC-EX command station over a serial or TCP transport, turning its text replies into
 * sensor, turnout and track power reports and sending speed, function, accessory, power and stop
 * commands. RunAsync opens a sensor input tenure and starts two loops: ReadLoop cuts incoming
 * bytes into frames and hands each one to Receive, and MaintenanceLoop sends the `<s>` status
 * probe until the first status reply moves the phase from Connecting to Connected, then keeps the
 * link alive and watches for silence. All mutable state lives behind one gate object. Every
 * command re-checks its captured fence against the live input epoch both before and after writing.
 * Finish is the single path to Closed or Faulted and tears that state down.
 */
using System.Globalization;
using System.Text;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>The DCC-EX driver: speaks the DCC-EX &lt;...&gt; text protocol to the command station over serial or WiFi (TCP).</summary>
internal sealed class DccExDriverRuntime : IHardwareDriverRuntime
{
    public Guid ConnectionId { get; }
    /// <summary>
    /// A fresh epoch for each runtime instance; track power observations carry it, so power seen by
    /// an earlier runtime on the same connection never satisfies DeviceResetPowerCurrent.
    /// </summary>
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    /// <summary>
    /// Completed by Identify or by Finish, whichever comes first. RunContinuationsAsynchronously
    /// keeps awaiting code from running inline while TrySetResult is called under the gate.
    /// </summary>
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;
    /// <summary>
    /// Guards every mutable field below; the read loop, Maintain and every public command take it
    /// before touching state.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled only by Finish; this is what ends both ReadLoop and MaintenanceLoop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds a partial frame across receives, so a frame split over two reads is still delivered
    /// whole.
    /// </summary>
    private readonly DccExFrameReader reader = new();
    /// <summary>
    /// Last reported state per sensor address, used to drop repeated reports; the snapshot counts
    /// the addresses that are currently on.
    /// </summary>
    private readonly Dictionary<int, bool> sensors = [];
    /// <summary>
    /// Last accepted speed step and direction per locomotive address; a key here means the address
    /// has had a write accepted on this connection.
    /// </summary>
    private readonly Dictionary<int, (int Speed, bool Forward)> locomotives = [];
    /// <summary>
    /// Addresses that may be moving: added before a speed write above step 1 goes out, removed when
    /// a stop is accepted.
    /// </summary>
    private readonly HashSet<int> commandedMotion = [];
    /// <summary>
    /// Per-address count of emergency stops. A speed write captures it before entering the
    /// authority and refuses if the count has changed by the time it writes.
    /// </summary>
    private readonly Dictionary<int, long> addressStopEpochs = [];
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly HardwareTransportEndpoint endpoint;
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    /// <summary>
    /// The sensor input tenure opened by RunAsync; Live also requires the feedback store to still
    /// regard it as current.
    /// </summary>
    private SensorInputTenure? input;
    private LocoNetConnectionPhase phase;
    private string? reason;
    private string? lastStationRefusal;
    private string station = "", version = "";
    /// <summary>
    /// The clock values here are raw TimeProvider timestamps, compared only through GetElapsedTime.
    /// The counters use checked arithmetic where overflow would break a sequence or epoch
    /// comparison.
    /// </summary>
    private long startedAt, lastClock, probedAt, keepAliveAt, heardAt, written, reports, turnoutReports, readSequence, interrogatedAt, interrogations, interrogateReports, globalStopEpoch, powerSequence, stationRefusals;
    private DateTimeOffset? interrogatedAtUtc;
    private DateTimeOffset? lastReadUtc;
    /// <summary>
    /// Set to 1 through Interlocked.Exchange, so only the first RunAsync call proceeds.
    /// </summary>
    private int started;
    /// <summary>
    /// Raised while Write is sending. Because the startup guard enters the gate, a write on another
    /// thread has already finished by then, so a nonzero value means the caller is inside a write
    /// on the same thread.
    /// </summary>
    private int nativeWriteDepth;
    private bool transportReleased, tracedPower, probed;
    private TrackPowerObservation? trackPower;

    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;
    internal const int MaximumFunction = 68;
    internal const int MinimumAccessoryAddress = 1;
    internal const int MaximumAccessoryAddress = 2044;
    /// <summary>
    /// The `&lt;s&gt;` keep-alive sent every 10 seconds draws a status reply, so a healthy station
    /// is heard well within the 30-second ReceiveTimeout.
    /// </summary>
    internal static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(30);
    /// <summary>A serial DCC-EX board restarts when its port opens, so the station gets time to boot before it must answer.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// While Connecting, the `&lt;s&gt;` probe is repeated every second until a status reply
    /// arrives or ConnectTimeout expires.
    /// </summary>
    internal static readonly TimeSpan ProbeRetry = TimeSpan.FromSeconds(1);

    internal DccExDriverRuntime(Guid connectionId, IHardwareTransport transport, SensorFeedbackStore feedback, HardwareOutputAuthority authority, HardwareTransportEndpoint endpoint, TimeProvider? clock = null, HardwareLearnObservationRelay? learn = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (connectionId == Guid.Empty) throw new InvalidDataException("DCC-EX connection identity is invalid.");
        // Only the two transport kinds the station speaks over are accepted; the endpoint kind is
        // also reported in the snapshot as the WiFi flag.
        if (endpoint.Kind is not ("Serial" or "Tcp")) throw new InvalidDataException("hardware_transport_kind_invalid");
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.endpoint = endpoint;
        this.learn = learn;
        this.clock = clock ?? TimeProvider.System;
        // A non-positive timestamp frequency would make every GetElapsedTime measurement
        // meaningless, so such a clock is rejected up front.
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("DCC-EX clock is invalid.");
    }

    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        // Track power and the station facts are reported only while the connection is live;
        // otherwise both are null in the snapshot.
        var live = Live;
        return new(ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason, written, reports, 0, 0, transportReleased, TurnoutReports: turnoutReports, TrackPower: live ? trackPower : null)
        {
            InterrogatedAtUtc = interrogatedAtUtc,
            Interrogations = interrogations,
            InterrogationReports = interrogateReports,
            DccEx = live ? new DccExStationFacts(station, version, endpoint.Kind == "Tcp", sensors.Count(entry => entry.Value), lastReadUtc, stationRefusals, lastStationRefusal) : null,
        };
    }

    /// <summary>Opens the sensor input, asks the station for its status and runs until the connection ends.</summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        // A second RunAsync call throws rather than starting a second pair of loops on the same
        // transport.
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("DCC-EX connection runtime is single-run.");
        Task reading, maintenance;
        lock (gate)
        {
            // If the input cannot be opened, the runtime faults before either loop exists, so
            // RunAsync returns the faulted snapshot at once.
            try { input = feedback.OpenInput(ConnectionId); }
            catch
            {
                Fault("sensor_input_tenure_invalid");
                return Snapshot();
            }
            // A token already cancelled closes the runtime before any loop starts.
            if (cancellationToken.IsCancellationRequested)
            {
                Close("connection_cancelled");
                return Snapshot();
            }
            // Both loops take the gate, and Maintain returns while the phase is still Idle, so the
            // startedAt value and the Connecting phase are set before either loop does any work.
            reading = ReadLoop();
            maintenance = MaintenanceLoop();
            startedAt = Now();
            phase = LocoNetConnectionPhase.Connecting;
        }
        // Cancellation closes the runtime, which cancels the lifetime token; the registration is
        // disposed only after both loops have ended.
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"), useSynchronizationContext: false);
        // Both loops end only after Finish cancels the lifetime token or after a loop faults, so
        // RunAsync returns the final snapshot.
        await Task.WhenAll(reading, maintenance).ConfigureAwait(false);
        return Snapshot();
    }

    /// <summary>Reads the text stream, cuts it into &lt;...&gt; frames and hands each one to the receiver under the gate.</summary>
    private async Task ReadLoop()
    {
        var buffer = new byte[1024];
        while (!lifetime.IsCancellationRequested)
        {
            // The input is set in RunAsync before this loop starts; a null input here ends
            // reading.
            if (input is not { } tenure) return;
            int count;
            // Cancellation of the lifetime token is the normal exit path; any other receive
            // failure faults the connection.
            try { count = await transport.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception)
            {
                lock (gate) { Fault("transport_read_failed"); }
                return;
            }
            // A zero-byte read means the stream ended. The transport's own ending reason is used
            // when it supplies one.
            if (count <= 0)
            {
                lock (gate) { Fault(transport is IHardwareTransportEnding ending && !string.IsNullOrEmpty(ending.EndedReason) ? ending.EndedReason : "transport_closed"); }
                return;
            }
            lock (gate)
            {
                // Any received bytes reset the silence timer, even when they complete no frame.
                heardAt = Now();
                foreach (var frame in reader.Append(buffer.AsSpan(0, count)))
                {
                    // A fault raised by an earlier frame in the same buffer stops processing of
                    // the remaining frames.
                    if (Terminal) return;
                    // Each frame gets a receipt carrying a strictly increasing read sequence. If
                    // no receipt can be created, the input tenure is treated as lost.
                    if (feedback.CreateTransportReceipt(tenure, ++readSequence) is not { } receipt) { Fault("sensor_input_tenure_lost"); return; }
                    Receive(frame.Trim(), receipt);
                }
            }
        }
    }

    private async Task MaintenanceLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        // Maintain runs every 50 ms. An exception from it, such as a clock regression, faults the
        // connection and is rethrown, which makes RunAsync fail.
        try { while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)) Maintain(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch
        {
            lock (gate) Fault("maintenance_worker_failed");
            throw;
        }
    }

    internal void Maintain()
    {
        lock (gate)
        {
            // Idle is the phase before RunAsync has set Connecting; a terminal phase needs no
            // maintenance.
            if (Terminal || phase is LocoNetConnectionPhase.Idle) return;
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch)) { Fault("sensor_input_tenure_lost"); return; }
            var now = Now();
            if (phase is LocoNetConnectionPhase.Connecting)
            {
                // ConnectTimeout is measured from startedAt, so a station that never sends a
                // status reply faults 10 seconds after start.
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout) { Fault("dccex_station_not_identified"); return; }
                // The first probe goes out on the first tick; after that the probe repeats every
                // ProbeRetry until the station answers.
                if (!probed || clock.GetElapsedTime(probedAt, now) >= ProbeRetry)
                {
                    probedAt = now; probed = true;
                    if (!Write("<s>").Accepted) Fault("transport_write_failed");
                }
                return;
            }
            // heardAt was set when the identifying status frame was read, so silence is measured
            // from real traffic and never from zero.
            if (clock.GetElapsedTime(heardAt, now) >= ReceiveTimeout) { Fault("station_silent"); return; }
            // keepAliveAt is first set by Identify, so the first keep-alive goes out 10 seconds
            // after the station is identified.
            if (clock.GetElapsedTime(keepAliveAt, now) >= KeepAlive)
            {
                keepAliveAt = now;
                // The status question doubles as the keep-alive.
                if (!Write("<s>").Accepted) Fault("transport_write_failed");
            }
        }
    }

    /// <summary>The kind of a reply by its opcode, the first character between the brackets.</summary>
    internal static DccExReplyKind Classify(string frame) => frame.Length == 0 ? DccExReplyKind.Unexpected : frame[0] switch
    {
        'i' => DccExReplyKind.Status,
        'T' => DccExReplyKind.Throttle,
        'l' => DccExReplyKind.Cab,
        'H' => DccExReplyKind.Turnout,
        'Q' or 'q' => DccExReplyKind.Sensor,
        'p' => DccExReplyKind.Power,
        'r' or 'v' => DccExReplyKind.Programming,
        'X' => DccExReplyKind.Refused,
        _ => DccExReplyKind.Unexpected,
    };

    /// <summary>Handles one frame by the kind of reply it carries.</summary>
    private void Receive(string frame, SensorTransportReceipt receipt)
    {
        // Now throws after faulting if the clock runs backwards, which ends the read loop with
        // that exception.
        var now = Now();
        var kind = Classify(frame);
        // For the frame "H 12 1" the fields are ["12", "1"]; a bare opcode yields no fields.
        var fields = frame.Length > 1 ? frame[1..].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
        switch (kind)
        {
            case DccExReplyKind.Status:
                // The status text starts after the 'i' opcode.
                ReadStation(frame[1..]);
                Identify(now);
                ObserveAnswer(now);
                break;
            case DccExReplyKind.Power:
                // "&lt;p1&gt;", "&lt;p0&gt;", or with a district: "&lt;p1 MAIN&gt;".
                if (fields.Length > 0 && fields[0] is "0" or "1") ObservePower(fields[0] == "1", now);
                ObserveAnswer(now);
                break;
            case DccExReplyKind.Sensor:
                // NumberStyles.None accepts plain digits only, with no sign or surrounding spaces;
                // address 0 is ignored.
                if (fields.Length > 0 && int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var sensor) && sensor > 0)
                    ReceiveSensor(sensor, frame[0] == 'Q', receipt);
                ObserveAnswer(now);
                break;
            case DccExReplyKind.Turnout:
                // A turnout's state is "<H id state>"; its definition carries more fields and is no state.
                if (fields.Length == 2 && int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var turnout)
                    && turnout is >= MinimumAccessoryAddress and <= MaximumAccessoryAddress && fields[1] is "0" or "1")
                    ReceiveTurnout(turnout, fields[1] == "1");
                ObserveAnswer(now);
                break;
            case DccExReplyKind.Throttle:
            case DccExReplyKind.Cab:
            case DccExReplyKind.Programming:
                ObserveAnswer(now);
                break;
            case DccExReplyKind.Refused:
                // A refusal is counted and traced but is not counted as an answer to an
                // interrogation.
                CountStationRefusal("dccex_command_refused", "<X>");
                break;
            default:
                // DCC-EX also prints diagnostics and its own comments; they are no answer and no refusal.
                break;
        }
    }

    /// <summary>"iDCC-EX V-5.0.4 / MEGA / STANDARD_MOTOR_SHIELD G-…": the station and its board, and the version.</summary>
    private void ReadStation(string text)
    {
        // For "DCC-EX V-5.0.4 / MEGA / …", the head is "DCC-EX V-5.0.4", the station becomes
        // "DCC-EX / MEGA" and the version becomes "5.0.4". Without a " V-" marker, the whole head
        // is the station and the version is empty.
        var parts = text.Split(" / ", StringSplitOptions.TrimEntries);
        var head = parts[0];
        var at = head.IndexOf(" V-", StringComparison.Ordinal);
        station = (at >= 0 ? head[..at] : head) + (parts.Length > 1 ? " / " + parts[1] : "");
        version = at >= 0 ? head[(at + 3)..] : "";
    }

    private void Identify(long now)
    {
        // Only the first status reply connects the station; later status replies are keep-alive
        // answers.
        if (phase != LocoNetConnectionPhase.Connecting) return;
        phase = LocoNetConnectionPhase.Connected;
        keepAliveAt = now;
        Trace($"phase Connected station={station} version={version}");
        // The result of the interrogation is not checked here; a failed write inside it faults the
        // connection.
        Interrogate(now, "connect");
        // Completes Ready with the Connected snapshot, unless Finish has already completed it.
        ready.TrySetResult(Snapshot());
    }

    private void ReceiveSensor(int address, bool on, SensorTransportReceipt receipt)
    {
        // A repeated state for a known sensor is dropped; the first report for any address always
        // goes through.
        if (sensors.TryGetValue(address, out var old) && old == on) return;
        // A report the feedback store refuses means the tenure is gone, so the connection faults
        // instead of keeping its own state ahead of the store.
        if (input is null || !feedback.Report(input, address, on, receipt)) { Fault("sensor_input_tenure_lost"); return; }
        sensors[address] = on;
        reports++;
        lastReadUtc = ClockNow();
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(CultureInfo.InvariantCulture), 0.75, HardwareLearnEvidence.Sensor(on));
    }

    private void ReceiveTurnout(int address, bool thrown)
    {
        // A thrown turnout is reported as Reverse. Unlike sensors, every state frame is passed on,
        // even when it repeats.
        var position = thrown ? TurnoutPosition.Reverse : TurnoutPosition.Forward;
        if (input is null || !feedback.ReportTurnout(input, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutReportKind.State)) { Fault("sensor_input_tenure_lost"); return; }
        turnoutReports++;
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout, address.ToString(CultureInfo.InvariantCulture), 0.8, HardwareLearnEvidence.Turnout(thrown));
    }

    private void ObservePower(bool on, long now)
    {
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        // Each observation gets the next power sequence number and records the connection and
        // input epochs, so DeviceResetPowerCurrent can tell it belongs to this tenure.
        trackPower = new(ConnectionEpoch, input.Epoch, checked(++powerSequence), on, now);
        // Only changes in power state are traced; repeated reports of the same state still replace
        // trackPower.
        if (tracedPower != on)
        {
            tracedPower = on;
            Trace("track power " + (on ? "on" : "off"));
        }
    }

    private void CountStationRefusal(string refusal, string what)
    {
        stationRefusals = checked(stationRefusals + 1);
        lastStationRefusal = refusal;
        Trace($"station answered {refusal} ({what})");
    }

    /// <summary>Asks the station for its status (power, version, turnouts) and every sensor's state; only what it answers in the settle window counts.</summary>
    private HardwareWriteResult Interrogate(long now, string cause)
    {
        // No interrogation is sent unless the station is connected and the input is current.
        if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
        // The `<s>` probe is sent before `<Q>`; if the first write fails, the second is never
        // sent.
        foreach (var ask in new[] { "<s>", "<Q>" })
        {
            var result = Write(ask);
            // A write whose effect is uncertain faults the connection; the failed result is
            // returned either way.
            if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
        }
        // The settle window starts only after both questions are sent, and the answer count
        // restarts at zero for each new interrogation.
        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations = checked(interrogations + 1);
        interrogateReports = 0;
        Trace("asked the station for its status and its sensors cause=" + cause);
        return new(true, null);
    }

    private void ObserveAnswer(long now)
    {
        // Before the first interrogation, or once its settle window has passed, replies are not
        // counted as answers.
        if (interrogations == 0 || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow) return;
        interrogateReports = checked(interrogateReports + 1);
    }

    private HardwareWriteResult Write(string command)
    {
        var frame = Encoding.ASCII.GetBytes(command);
        nativeWriteDepth++;
        try
        {
            // A short send counts as a failure whose effect is uncertain, since the station may
            // have received part of the frame.
            if (transport.Send(frame) != frame.Length) return new(false, "transport_write_incomplete", EffectUncertain: true);
            // Only complete sends are counted as written.
            written++;
            return new(true, null);
        }
        catch (Exception) { return new(false, "transport_write_failed", EffectUncertain: true); }
        finally { nativeWriteDepth--; }
    }

    /// <summary>"&lt;t cab speed dir&gt;": the 0..127 step scale (0 stop, 1 emergency stop, 2..127 driving) becomes DCC-EX's -1..126.</summary>
    private static string? Throttle(int address, int speed, bool forward) =>
        !LocoNetSlotReceiver.IsLocoAddress(address) || address > 10239 || speed is < 0 or > 127 ? null
        : FormattableString.Invariant($"<t {address} {(speed == 0 ? 0 : speed == 1 ? -1 : speed - 1)} {(forward ? 1 : 0)}>");

    /// <summary>"&lt;a linear activate&gt;": the accessory decoder output, activated for reverse (thrown).</summary>
    private static string? Accessory(int address, bool reverse) =>
        address is < MinimumAccessoryAddress or > MaximumAccessoryAddress ? null
        : FormattableString.Invariant($"<a {address} {(reverse ? 1 : 0)}>");

    private long Now()
    {
        try
        {
            var value = clock.GetTimestamp();
            // A timestamp below the last one faults the connection and throws, so no elapsed-time
            // check ever runs on a clock that went backwards.
            if (value < lastClock) throw new InvalidOperationException("DCC-EX clock regressed.");
            lastClock = value;
            return value;
        }
        catch { Fault("dccex_clock_failed"); throw; }
    }
    private DateTimeOffset? ClockNow()
    { try { return clock.GetUtcNow(); } catch (Exception) { return null; } }
    private bool Terminal => phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;
    private bool Live => phase == LocoNetConnectionPhase.Connected && input is not null && feedback.IsCurrent(input.Input, input.Epoch);
    private void Fault(string failure) => Finish(LocoNetConnectionPhase.Faulted, failure);

    public void Close(string closedReason = "connection_closed")
    {
        lock (gate) Finish(LocoNetConnectionPhase.Closed, closedReason);
    }

    /// <summary>
    /// After Finish, this retries a transport release that failed there. It returns true once the
    /// transport is released and false while the connection is still running.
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

    private void Trace(string message) => RuntimeTrace.Write($"dccex {ConnectionId:D} {message}");

    /// <summary>
    /// Only the first terminal call takes effect. It retires the input proof and clears motion,
    /// sensor and power state, which means MayHoldCommandedMotion, a check that ignores Live,
    /// reports nothing afterwards. It then closes the input, stops both loops and releases the
    /// transport.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");
        phase = terminal; reason = terminalReason;
        input?.Proof.Retire();
        locomotives.Clear(); commandedMotion.Clear(); sensors.Clear(); trackPower = null;
        if (input is not null) feedback.CloseInput(input);
        lifetime.Cancel();
        // If the release fails, even a requested Close ends as Faulted with the dispose reason,
        // and RetryTerminalTransportRelease can try again.
        try { transport.Dispose(); transportReleased = true; }
        catch (Exception) { phase = LocoNetConnectionPhase.Faulted; reason = "transport_dispose_failed"; }
        // Completes Ready when the station was never identified, so callers waiting on it do not
        // hang.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    /// <summary>DCC-EX reports no throttle input of other cabs to this driver.</summary>
    public bool Supports(HardwareDriverOperation operation) =>
        operation is not (HardwareDriverOperation.None or HardwareDriverOperation.CabInput);

    /// <summary>
    /// Readiness stays pending only while the snapshot shows Connecting; a terminal snapshot is not
    /// pending.
    /// </summary>
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.Phase == LocoNetConnectionPhase.Connecting;
    }

    /// <summary>
    /// The returned guard holds the gate until it is disposed, which blocks every read, maintenance
    /// tick and command. Calling this from inside a write on the same thread throws, and the guard
    /// is released first.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        if (nativeWriteDepth == 0) return guard;
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    /// <summary>
    /// The fence records the current input epoch and requires an operator to be present;
    /// TrackPowerOn checks both again.
    /// </summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    { lock (gate) return Live && operatorIdentity.IsPresent ? new(this, input!.Epoch, operatorIdentity) : null; }

    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // Checked once before entering the feedback store and again inside it, so a tenure
            // lost or a cancellation requested in between still refuses the write.
            string? SafetyRefusal()
            {
                if (!Live || fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch)
                    return Live ? "connection_tenure_mismatch" : "connection_not_actuating";
                return fence.Operator.IsPresent
                    ? cancellation.IsCancellationRequested ? "hardware_command_cancelled" : null
                    : "connection_tenure_mismatch";
            }
            if (SafetyRefusal() is { } initial) return HardwareWriteResult.Refuse(initial);
            // This refusal stands if the feedback store does not run the callback.
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input is null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (SafetyRefusal() is { } refusal) { result = HardwareWriteResult.Refuse(refusal); return; }
                result = Write("<1>");
                // A write accepted after the tenure changed is reported as failed with an
                // uncertain effect, and the connection then faults.
                if (result.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input?.Epoch))
                    result = new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return; }
                // Power-on is followed by an interrogation so the station reports its power state;
                // that result does not change the one returned.
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }
    }

    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            // The global stop epoch rises before the write, even if the write then fails, so any
            // speed write admitted earlier is refused.
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(fence, null, "<0>", () => { });
        }
    }

    public LocoNetLocomotiveFence? CaptureLocomotiveFence(HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live) return null;
            // An admitted fence is used as given; otherwise a fresh one is captured. Either way it
            // must still be current.
            var authority = admitted ?? this.authority.Capture();
            return authority is not null && this.authority.IsCurrent(authority)
                ? new LocoNetLocomotiveFence(this, authority, input!.Epoch, address => this.authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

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
    /// Runs synchronously under the gate; the task is already complete when returned.
    /// </summary>
    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
        => Task.FromResult(Command(false, address, speed, forward, fence, cancellation));

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
        => Task.FromResult(Command(true, address, function, on, fence, cancellation));

    private LocoNetLocomotiveDispatch Command(bool function, int address, int value, bool flag, LocoNetLocomotiveFence fence, CancellationToken cancellation)
    {
        lock (gate)
        {
            // The refusal is evaluated here and again inside the feedback callback. A stop or
            // emergency-stop speed (value 1 or below) passes the manual check without requiring
            // track power.
            string? Refusal() => !LocoNetSlotReceiver.IsLocoAddress(address) || address > 10239 ? "invalid_locomotive_address"
                : value < 0 || value > (function ? MaximumFunction : 127) ? "invalid_locomotive_value"
                : !Live ? "connection_not_actuating"
                : fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch ? "connection_tenure_mismatch"
                : cancellation.IsCancellationRequested ? "hardware_command_cancelled"
                : fence.Contended(address) is { } contended ? contended
                : NativeManualRefusal(fence.Authority, !function && value <= 1) is { } wait ? wait
                : !authority.IsCurrent(fence.Authority) ? "hardware_authority_stale"
                : null;
            if (Refusal() is { } refusal) return LocoNetLocomotiveDispatch.Refuse(refusal, false);
            // For example, address 3 turning function 0 on sends "<F 3 0 1>".
            var frame = function ? FormattableString.Invariant($"<F {address} {value} {(flag ? 1 : 0)}>") : Throttle(address, value, flag);
            if (frame is null) return LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value", false);
            // The stop epochs are captured before the authority write, so a stop issued while this
            // write waits is noticed inside.
            var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
            var globalEpoch = globalStopEpoch;
            // Marked before the write is attempted, so MayHoldCommandedMotion already answers true
            // while the write is in flight.
            if (!function && value > 1) commandedMotion.Add(address);
            var result = authority.Write(fence.Authority, () =>
            {
                var write = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
                if (input is null) return write;
                feedback.TryUseCurrentInput(input, () =>
                {
                    if (Refusal() is { } late) { write = HardwareWriteResult.Refuse(late); return; }
                    // A speed write admitted before a stop would set the locomotive moving again.
                    if (!function && value > 1 && (globalEpoch != globalStopEpoch || stopEpoch != addressStopEpochs.GetValueOrDefault(address)))
                    {
                        write = HardwareWriteResult.Refuse("emergency_stop_superseded");
                        return;
                    }
                    write = Write(frame);
                    // After an accepted write, the fence, tenure, authority and contention are all
                    // checked again; any change makes the write uncertain, and the connection
                    // faults.
                    if (write.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || input?.Epoch != fence.InputEpoch
                        || !authority.IsCurrent(fence.Authority) || fence.Contended(address) is not null))
                        write = new(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
                    if (write.Accepted)
                    {
                        // A function write keeps the stored speed and direction, or records (0,
                        // reverse) for a new address, which marks the address as acquired.
                        if (function) locomotives[address] = locomotives.GetValueOrDefault(address);
                        else { locomotives[address] = (value, flag); if (value <= 1) commandedMotion.Remove(address); }
                    }
                    else if (write.EffectUncertain) Fault("transport_write_failed");
                });
                return write;
            });
            // A refused speed write removes the mark only if no write for this address was ever
            // accepted; otherwise the mark may stem from earlier motion and stays.
            if (!result.Accepted && !function && value > 1 && !locomotives.ContainsKey(address)) commandedMotion.Remove(address);
            return new(result, false, false);
        }
    }

    public bool HasAcquiredMotion(int address)
    {
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    /// <summary>
    /// Unlike HasAcquiredMotion, this does not check Live; Finish clears the set instead.
    /// </summary>
    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            // The stop keeps the last known direction and defaults to forward, so for unknown
            // address 3 the frame is "<t 3 -1 1>".
            var frame = Throttle(address, 1, !locomotives.TryGetValue(address, out var known) || known.Forward);
            if (frame is null || !LocoNetSlotReceiver.IsLocoAddress(address)) return HardwareWriteResult.Refuse("invalid_locomotive_address");
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(address) is { } contended) return HardwareWriteResult.Refuse(contended);
            // The per-address stop epoch rises before the write, so a pending speed write for this
            // address is refused even if this stop fails.
            addressStopEpochs[address] = checked(addressStopEpochs.GetValueOrDefault(address) + 1);
            return WriteSafety(fence, address, frame, () =>
            {
                // An accepted stop records speed step 1 and removes the address from possible
                // motion.
                locomotives[address] = (1, locomotives.GetValueOrDefault(address).Forward);
                commandedMotion.Remove(address);
            });
        }
    }

    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(null) is { } contended) return HardwareWriteResult.Refuse(contended);
            globalStopEpoch = checked(globalStopEpoch + 1);
            // "<!>" stops every locomotive on the station; on acceptance, every known address is
            // recorded at step 1 and nothing is marked as moving.
            return WriteSafety(fence, null, "<!>", () =>
            {
                foreach (var acquired in locomotives.Keys.ToArray()) locomotives[acquired] = (1, locomotives[acquired].Forward);
                commandedMotion.Clear();
            });
        }
    }

    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence fence) => fence is not null && Live && ReferenceEquals(fence.Source, this) && fence.InputEpoch == input!.Epoch;

    /// <summary>
    /// If the fence is stale inside the callback, the default refusal is returned. The fault reason
    /// here differs from other writes, so a failed stop can be told apart.
    /// </summary>
    private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence, int? address, string frame, Action accepted)
    {
        var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if (input is null) return result;
        feedback.TryUseCurrentInput(input, () =>
        {
            if (!SafetyCurrent(fence)) return;
            var contended = fence.Contended(address);
            if (contended is not null) { result = HardwareWriteResult.Refuse(contended); return; }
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
            // When an address is given, it must be an accessory address; otherwise only liveness
            // and a current authority are required.
            if (!Live || address is { } value && (value < MinimumAccessoryAddress || value > MaximumAccessoryAddress)) return null;
            var captured = admitted ?? authority.Capture();
            return captured is not null && authority.IsCurrent(captured) ? new LocoNetTurnoutFence(this, captured, input!.Epoch) : null;
        }
    }

    /// <summary>The station times the decoder's pulse itself, so nothing is left to release here.</summary>
    public Task<LocoNetPulseDispatch> SetTurnoutAsync(int address, TurnoutPosition position, LocoNetTurnoutFence fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand? device = null, TurnoutOutputSettings? settings = null)
    {
        // Only Forward and Reverse map to the accessory output's two states.
        if (position is not (TurnoutPosition.Forward or TurnoutPosition.Reverse)) return Task.FromResult(LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        lock (gate)
        {
            using var scope = outputSnapshot.Begin(SnapshotLocked());
            // With a direct device command, the device's own source decides whether dispatch may
            // go ahead and then runs Switch.
            return Task.FromResult(device?.Direct is not null ? device.Source.DispatchWhileCurrent(device, ConnectionId, address, position, Switch) : Switch());
        }

        LocoNetPulseDispatch Switch()
        {
            var frame = Accessory(address, position == TurnoutPosition.Reverse);
            if (frame is null) return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            // A null fence refuses here, since its source can never match this runtime.
            if (!ReferenceEquals(fence?.Source, this)) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            if (!Live || fence.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            // The authority write runs a nested chain: AlongRoute checks the route, Checked
            // applies the connection and manual rules, Tracked records the turnout write in the
            // feedback store, Admitted re-checks liveness, and Send writes the frame. Any layer
            // can refuse before the frame goes out.
            var result = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, AlongRoute);
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return new LocoNetPulseDispatch(result, null);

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
                // A device reset turnout needs track power observed on within this connection and
                // input tenure.
                if (fence.Authority.DeviceResetTurnout is not null && !DeviceResetPowerCurrent) return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
                var direct = device?.Direct;
                return direct is null ? Tracked() : direct.WriteWhileCurrent(Tracked, null);
            }

            HardwareWriteResult Tracked()
                => feedback.WriteTurnoutWhileCurrent(input!, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutWriteAcceptance.NoAnswer, Admitted);

            HardwareWriteResult Admitted()
            {
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                var direct = device?.Direct;
                return direct is null ? Send() : direct.WriteWhilePolicyCurrent(Send);
            }

            HardwareWriteResult Send()
            {
                var sent = Write(frame);
                if (sent.Accepted && !ReferenceEquals(fence.Source, this)) return new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                return sent;
            }
        }
    }

    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            // Device reset turnouts require track power seen on in this tenure, as well as an
            // accessory address.
            if (!DeviceResetPowerCurrent || address < MinimumAccessoryAddress || address > MaximumAccessoryAddress) return null;
            var captured = authority.CaptureDeviceResetTurnout(lease, ConnectionId, input!.Epoch, address, position);
            return captured is null ? null : new LocoNetTurnoutFence(this, captured, input.Epoch);
        }
    }

    /// <summary>Power seen on by this connection and this input, not carried over from an earlier one.</summary>
    private bool DeviceResetPowerCurrent => Live
        && trackPower is { IsOn: true, Sequence: > 0 } power
        && power.ConnectionEpoch == ConnectionEpoch
        && power.InputEpoch == input!.Epoch;

    public Guid? CurrentSignalOutputEpoch()
    {
        lock (gate) return Live ? input!.Epoch : null;
    }

    public LocoNetSignalOutputFence? CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence? positive)
    {
        lock (gate)
        {
            if (!Live || command.ConnectionId != ConnectionId || command.Address < MinimumAccessoryAddress || command.Address > MaximumAccessoryAddress) return null;
            // A steady danger aspect uses a danger grant from the authority. Any other aspect
            // needs a positive fence from the same lease that passes the manual check and is still
            // current.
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

    public Task<HardwareWriteResult> SetSignalOutputAsync(NativeSignalOutputCommand command, LocoNetSignalOutputFence fence, Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // A fence must carry exactly one of a positive fence or a danger grant, matching
            // whether the command is steady danger.
            if (!ReferenceEquals(fence.Source, this) || fence.Command != command || command.ConnectionId != ConnectionId
                || command.IsSteadyDanger != (fence.Danger is not null) || (fence.Positive is null) == (fence.Danger is null))
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch) return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var frame = Accessory(command.Address, command.Thrown);
            if (frame is null) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            // Send writes the frame at most once. If the outer layers report success without ever
            // reaching Send, the result becomes a refusal.
            var entered = false;
            var result = fence.Danger is { } danger
                ? authority.WriteSignalDanger(danger, input.Epoch, command, Guarded)
                : authority.Write(fence.Positive!, Guarded);
            if (result.Accepted && !entered) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_not_written"));
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return Task.FromResult(result);

            // The caller's guard wraps the feedback store's guard, so both must still hold when
            // Send runs.
            HardwareWriteResult Guarded() => writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, Send));

            HardwareWriteResult Send()
            {
                if (entered) return HardwareWriteResult.Refuse("signal_output_already_written");
                if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                if (fence.Positive is { } positive && NativeManualRefusal(positive) is { } manual) return HardwareWriteResult.Refuse(manual);
                entered = true;
                return Write(frame);
            }
        }
    }

    /// <summary>
    /// DCC-EX gives this driver no throttle input, so every read fails with the same reason.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor) =>
        LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0);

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
    /// Without a manual lease there is nothing to check. With one, anything but a stop needs track
    /// power observed in this tenure before the lease's authorization is read.
    /// </summary>
    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        if (fence.NativeManualLease is null) return null;
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

    private sealed class NativeStartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal NativeStartupGuard(object gate)
        {
            this.gate = gate;
            // The gate is entered in the constructor and held until Dispose; disposing twice exits
            // it only once.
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
