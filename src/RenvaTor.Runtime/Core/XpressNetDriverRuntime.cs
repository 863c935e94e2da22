using System.Collections.Immutable;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>The XpressNet driver: speaks XpressNet through a Lenz-style interface (LI100/LI101/LI-USB) to the command station.</summary>
internal sealed class XpressNetDriverRuntime : IHardwareDriverRuntime
{
    public Guid ConnectionId { get; }
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly XpressNetFrameReader reader = new();
    private readonly Dictionary<int, bool> sensors = [];
    private readonly Dictionary<int, (int Speed, bool Forward)> locomotives = [];
    private readonly Dictionary<int, uint> functionBits = [];
    private readonly HashSet<int> commandedMotion = [];
    private readonly Dictionary<int, long> addressStopEpochs = [];
    private readonly List<LocoNetPendingPulseOff> pulses = [];
    private readonly List<LocoNetSlotObservation> cab = [];
    private readonly Queue<(int Address, long SentAt, bool Takeover)> infoRequests = new();
    private readonly List<HeldFunctionWrite> held = [];
    private long firstRetainedCab = 1;
    private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    private readonly HardwareOutputAuthority authority;
    private readonly HardwareTransportEndpoint endpoint;
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    private SensorInputTenure? input;
    private LocoNetConnectionPhase phase;
    private string? reason;
    private string? lastStationRefusal;
    private long startedAt, lastClock, probedAt, keepAliveAt, heardAt, written, reports, turnoutReports, failedOffs, readSequence, interrogatedAt, interrogations, interrogateReports, globalStopEpoch, powerSequence, stationRefusals, interfaceErrors, takeovers, cabSequence;
    private DateTimeOffset? interrogatedAtUtc;
    private DateTimeOffset? lastReportUtc;
    private int started;
    private int nativeWriteDepth;
    private int stationType, version, interfaceHardware, interfaceVersion;
    private bool transportReleased, tracedPower, probed, emergencyStop;
    private TrackPowerObservation? trackPower;

    internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;
    internal const int MaximumPendingPulses = 128;
    internal const int MaximumHeldFunctionWrites = 64;
    /// <summary>Locomotive reports kept for the throttle input readers.</summary>
    internal const int CabHistory = 512;
    internal static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan ProbeRetry = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan InfoTimeout = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan SwitchDuration = TimeSpan.FromMilliseconds(150);

    internal XpressNetDriverRuntime(Guid connectionId, IHardwareTransport transport, SensorFeedbackStore feedback, HardwareOutputAuthority authority, HardwareTransportEndpoint endpoint, TimeProvider? clock = null, HardwareLearnObservationRelay? learn = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (connectionId == Guid.Empty) throw new InvalidDataException("XpressNet connection identity is invalid.");
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.authority = authority;
        this.endpoint = endpoint;
        this.learn = learn;
        this.clock = clock ?? TimeProvider.System;
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("XpressNet clock is invalid.");
    }

    public LocoNetConnectionSnapshot Snapshot() => outputSnapshot.Read(gate, SnapshotLocked);

    private LocoNetConnectionSnapshot SnapshotLocked()
    {
        var live = Live;
        return new(ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason, written, reports, pulses.Count, failedOffs, transportReleased, TurnoutReports: turnoutReports, TrackPower: live ? trackPower : null)
        {
            InterrogatedAtUtc = interrogatedAtUtc,
            Interrogations = interrogations,
            InterrogationReports = interrogateReports,
            XpressNet = live ? new XpressNetStationFacts(XpressNetPackets.StationName(stationType), XpressNetPackets.VersionName(version),
                XpressNetPackets.VersionName(interfaceHardware), XpressNetPackets.VersionName(interfaceVersion), endpoint.FeedbackEncoders.Count,
                sensors.Count(entry => entry.Value), lastReportUtc, stationRefusals, lastStationRefusal, interfaceErrors, takeovers, emergencyStop, held.Count) : null,
        };
    }

    /// <summary>Opens the sensor input, asks the interface and the station who they are and runs until the connection ends.</summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("XpressNet connection runtime is single-run.");
        Task reading, maintenance;
        lock (gate)
        {
            try { input = feedback.OpenInput(ConnectionId); }
            catch
            {
                Fault("sensor_input_tenure_invalid");
                return Snapshot();
            }
            if (cancellationToken.IsCancellationRequested)
            {
                Close("connection_cancelled");
                return Snapshot();
            }
            // The reader listens before anything is sent.
            reading = ReadLoop();
            maintenance = MaintenanceLoop();
            startedAt = Now();
            phase = LocoNetConnectionPhase.Connecting;
        }
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"), useSynchronizationContext: false);
        await Task.WhenAll(reading, maintenance).ConfigureAwait(false);
        return Snapshot();
    }

    /// <summary>Reads the serial byte stream, cuts it into frames and hands each one to the receiver under the gate.</summary>
    private async Task ReadLoop()
    {
        var buffer = new byte[256];
        while (!lifetime.IsCancellationRequested)
        {
            if (input is not { } tenure) return;
            int count;
            try { count = await transport.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception)
            {
                lock (gate) { Fault("transport_read_failed"); }
                return;
            }
            if (count <= 0)
            {
                lock (gate) { Fault(transport is IHardwareTransportEnding ending && !string.IsNullOrEmpty(ending.EndedReason) ? ending.EndedReason : "transport_closed"); }
                return;
            }
            lock (gate)
            {
                heardAt = Now();
                for (var index = 0; index < count && !Terminal; index++)
                {
                    if (reader.Read(buffer[index]) is not { } frame) continue;
                    if (feedback.CreateTransportReceipt(tenure, ++readSequence) is not { } receipt) { Fault("sensor_input_tenure_lost"); return; }
                    Receive(frame, receipt);
                }
            }
        }
    }

    private async Task MaintenanceLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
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
            if (Terminal || phase is LocoNetConnectionPhase.Idle) return;
            if (input is null || !feedback.IsCurrent(input.Input, input.Epoch)) { Fault("sensor_input_tenure_lost"); return; }
            var now = Now();
            if (phase is LocoNetConnectionPhase.Connecting)
            {
                if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout) { Fault(XpressNetPackets.StationNotIdentified); return; }
                if (!probed || clock.GetElapsedTime(probedAt, now) >= ProbeRetry)
                {
                    // The interface's version first (an LI100 does not answer it), then the station's type and version.
                    if (!probed && !Write(XpressNetPackets.InterfaceVersion()).Accepted) { Fault("transport_write_failed"); return; }
                    probedAt = now; probed = true;
                    if (!Write(XpressNetPackets.Version()).Accepted) { Fault("transport_write_failed"); return; }
                }
                return;
            }
            FlushOffs(now, false);
            // A locomotive question the station never answered releases the function writes held on it.
            while (infoRequests.TryPeek(out var asked) && clock.GetElapsedTime(asked.SentAt, now) >= InfoTimeout)
            {
                infoRequests.Dequeue();
                ReleaseHeld(asked.Address, "station_answer_missing");
            }
            if (clock.GetElapsedTime(heardAt, now) >= ReceiveTimeout) { Fault("station_silent"); return; }
            if (clock.GetElapsedTime(keepAliveAt, now) >= KeepAlive)
            {
                keepAliveAt = now;
                // The status question doubles as the keep-alive.
                if (!Write(XpressNetPackets.Status()).Accepted) Fault("transport_write_failed");
            }
        }
    }

    /// <summary>Handles one frame by the kind of reply it carries.</summary>
    private void Receive(byte[] frame, SensorTransportReceipt receipt)
    {
        var reply = XpressNetPackets.Read(frame);
        if (reply is null) { CountStationRefusal(XpressNetPackets.FrameMalformed, $"0x{frame[0]:X2}"); return; }
        var now = Now();
        switch (reply.Kind)
        {
            case XpressNetReplyKind.StationVersion:
                version = reply.Version;
                stationType = reply.StationType;
                Trace("station is " + XpressNetPackets.StationName(stationType) + " version " + XpressNetPackets.VersionName(version));
                Identify(now);
                break;
            case XpressNetReplyKind.InterfaceVersion:
                interfaceHardware = reply.StationType;
                interfaceVersion = reply.Version;
                break;
            case XpressNetReplyKind.InterfaceOk:
            case XpressNetReplyKind.TimeslotRestored:
                break;
            case XpressNetReplyKind.InterfaceError:
                interfaceErrors = checked(interfaceErrors + 1);
                CountStationRefusal(reply.Refusal ?? XpressNetPackets.InterfaceError, "interface");
                break;
            case XpressNetReplyKind.StationBusy:
                CountStationRefusal("xpressnet_station_busy", "0x61 0x81");
                break;
            case XpressNetReplyKind.StationRefusal:
                CountStationRefusal(reply.Refusal ?? XpressNetPackets.UnknownCommand, "0x61");
                break;
            case XpressNetReplyKind.TrackPower:
                if (reply.Flag) emergencyStop = false;
                ObservePower(reply.Flag);
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.Stopped:
                if (!emergencyStop) { emergencyStop = true; Trace("the station reported an emergency stop"); }
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.StationStatus:
                emergencyStop = reply.EmergencyStop;
                ObservePower(reply.Flag);
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.ProgrammingMode:
            case XpressNetReplyKind.ProgrammingResult:
                Trace("the station reported programming mode");
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.FeedbackEncoder:
            case XpressNetReplyKind.TurnoutInfo:
                ReceiveFeedback(reply, receipt);
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.FeedbackBroadcast:
                foreach (var pair in reply.Pairs) { ReceiveFeedback(pair, receipt); if (Terminal) return; }
                ObserveAnswer(now);
                break;
            case XpressNetReplyKind.LocomotiveTaken:
                ReceiveTakeover(reply.Address, now);
                break;
            case XpressNetReplyKind.LocomotiveInfo:
                ReceiveLocomotive(reply, now);
                break;
            default: CountStationRefusal(XpressNetPackets.ResponseUnexpected, $"0x{reply.Header:X2}"); break;
        }
    }

    private void Identify(long now)
    {
        if (phase != LocoNetConnectionPhase.Connecting) return;
        phase = LocoNetConnectionPhase.Connected;
        keepAliveAt = now;
        Trace("phase Connected");
        Interrogate(now, "connect");
        ready.TrySetResult(Snapshot());
    }

    /// <summary>An encoder's four inputs become sensor reports; a turnout decoder's two outputs become turnout reports.</summary>
    private void ReceiveFeedback(XpressNetReply reply, SensorTransportReceipt receipt)
    {
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        if (reply.Kind == XpressNetReplyKind.FeedbackEncoder)
        {
            var changed = false;
            for (var bit = 0; bit < XpressNetPackets.InputsPerNibble; bit++)
            {
                var address = XpressNetPackets.SensorAddress(reply.Address, reply.Nibble, bit);
                var on = (reply.Inputs & (1 << bit)) != 0;
                if (sensors.TryGetValue(address, out var old) && old == on) continue;
                if (!feedback.Report(input, address, on, receipt)) { Fault("sensor_input_tenure_lost"); return; }
                sensors[address] = on;
                changed = true;
                reports++;
                learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(), 0.75, HardwareLearnEvidence.Sensor(on));
            }
            if (changed) lastReportUtc = ClockNow();
            return;
        }
        if (reply.Kind != XpressNetReplyKind.TurnoutInfo) return;
        if (!ReportTurnout(reply.Address, reply.Flag)) return;
        if (reply.PairedFlag is { } paired) ReportTurnout(reply.PairedAddress, paired);
    }

    private bool ReportTurnout(int address, bool thrown)
    {
        if (address is < XpressNetPackets.MinimumAccessoryAddress or > XpressNetPackets.MaximumAccessoryAddress) return true;
        var position = thrown ? TurnoutPosition.Reverse : TurnoutPosition.Forward;
        if (input is null || !feedback.ReportTurnout(input, TurnoutFeedbackAddress.Native(ConnectionId, address), position, TurnoutReportKind.OutputEcho)) { Fault("sensor_input_tenure_lost"); return false; }
        turnoutReports++;
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout, address.ToString(), 0.8, HardwareLearnEvidence.Turnout(thrown));
        return true;
    }

    /// <summary>Another device took a locomotive this connection drove: it is no longer acquired here, and its state is asked for.</summary>
    private void ReceiveTakeover(int address, long now)
    {
        takeovers = checked(takeovers + 1);
        lastStationRefusal = XpressNetPackets.LocomotiveTakenOver;
        locomotives.Remove(address);
        functionBits.Remove(address);
        Trace($"locomotive {address} taken over by another device");
        AskLocomotive(address, now, true);
    }

    private HardwareWriteResult AskLocomotive(int address, long now, bool takeover)
    {
        if (XpressNetPackets.LocomotiveInfoRequest(address) is not { } request) return HardwareWriteResult.Refuse("invalid_locomotive_address");
        var result = Write(request);
        if (result.Accepted) infoRequests.Enqueue((address, now, takeover));
        else if (result.EffectUncertain) Fault("transport_write_failed");
        return result;
    }

    /// <summary>The answer to the oldest locomotive question. After a takeover, a report that changes what is
    /// known of the locomotive is kept in the cab history for the throttle input readers.</summary>
    private void ReceiveLocomotive(XpressNetReply reply, long now)
    {
        if (!infoRequests.TryDequeue(out var asked)) { CountStationRefusal(XpressNetPackets.ResponseUnexpected, "0xE4"); return; }
        var address = asked.Address;
        functionBits[address] = reply.Functions;
        ReleaseHeld(address, null);
        ObserveAnswer(now);
        if (!asked.Takeover) return;
        if (locomotives.TryGetValue(address, out var known) && known.Speed == reply.Speed && known.Forward == reply.Forward && !reply.Busy) return;
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        var motion = new LocoNetMotionObservation(reply.Speed, reply.Forward);
        var signal = new LocoNetSlotSnapshot(0, address, false, 0, 0, 0, 0, motion, reply.Functions, reply.FunctionsKnown, null, false, ImmutableArray<byte>.Empty);
        cab.Add(new(signal, ConnectionEpoch, input.Epoch, checked(++cabSequence), now, 0xE4, motion, reply.FunctionsKnown, null, LocoNetCabAttribution.Unattributed));
        while (cab.Count > CabHistory) { cab.RemoveAt(0); firstRetainedCab = cab[0].Sequence; }
        if (reply.Speed > 1) commandedMotion.Add(address); else commandedMotion.Remove(address);
        learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Locomotive, address.ToString(), 0.65, HardwareLearnEvidence.Throttle(reply.Speed, reply.Forward, null));
    }

    private void ObservePower(bool on)
    {
        if (input is null) { Fault("sensor_input_tenure_lost"); return; }
        trackPower = new(ConnectionEpoch, input.Epoch, checked(++powerSequence), on, Now());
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

    /// <summary>Asks the station for its status and every configured feedback encoder; only what it answers in the settle window counts.</summary>
    private HardwareWriteResult Interrogate(long now, string cause)
    {
        if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
        var result = Write(XpressNetPackets.Status());
        if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
        foreach (var encoder in endpoint.FeedbackEncoders)
        {
            foreach (var upper in new[] { false, true })
            {
                if (XpressNetPackets.FeedbackRequest(encoder, upper) is not { } packet) continue;
                result = Write(packet);
                if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return result; }
            }
        }
        interrogatedAt = now;
        interrogatedAtUtc = ClockNow();
        interrogations = checked(interrogations + 1);
        interrogateReports = 0;
        Trace($"asked the station for its status and {endpoint.FeedbackEncoders.Count} feedback encoders cause={cause}");
        return result;
    }

    private void ObserveAnswer(long now)
    {
        if (interrogations == 0 || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow) return;
        interrogateReports = checked(interrogateReports + 1);
    }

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

    private void FlushOffs(long now, bool all)
    {
        var failed = false;
        for (var index = 0; index < pulses.Count;)
        {
            var pending = pulses[index];
            if (!all && clock.GetElapsedTime(pending.StartedAt, now) < SwitchDuration) { index++; continue; }
            pulses.RemoveAt(index);
            var result = Write(pending.Packet);
            pending.Completion.TrySetResult(result);
            if (!result.Accepted) { failedOffs++; failed = true; }
        }
        if (failed && !all) Fault("turnout_pulse_off_failed");
    }

    private long Now()
    {
        try
        {
            var value = clock.GetTimestamp();
            if (value < lastClock) throw new InvalidOperationException("XpressNet clock regressed.");
            lastClock = value;
            return value;
        }
        catch { Fault("xpressnet_clock_failed"); throw; }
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

    private void Trace(string message) => RuntimeTrace.Write($"xpressnet {ConnectionId:D} {message}");

    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
        var tenured = Live;
        Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} turnout reports={turnoutReports}");
        // Pending releases are sent only on a close while the input is still current; a fault leaves the station as it is.
        if (tenured && terminal is LocoNetConnectionPhase.Closed)
        {
            try { FlushOffs(lastClock, all: true); } catch (Exception) { }
        }
        phase = terminal; reason = terminalReason;
        input?.Proof.Retire();
        foreach (var pending in pulses) pending.Completion.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        foreach (var write in held) write.Completion.TrySetResult(LocoNetLocomotiveDispatch.Refuse("connection_not_actuating", false));
        pulses.Clear(); held.Clear(); infoRequests.Clear(); locomotives.Clear(); functionBits.Clear(); commandedMotion.Clear(); cab.Clear(); sensors.Clear(); trackPower = null;
        reader.Reset();
        if (input is not null) feedback.CloseInput(input);
        lifetime.Cancel();
        try { transport.Dispose(); transportReleased = true; }
        catch (Exception) { phase = LocoNetConnectionPhase.Faulted; reason = "transport_dispose_failed"; }
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    public bool Supports(HardwareDriverOperation operation) => operation != default(HardwareDriverOperation);

    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return snapshot.Phase == LocoNetConnectionPhase.Connecting;
    }

    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        if (nativeWriteDepth == 0) return guard;
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    { lock (gate) return Live && operatorIdentity.IsPresent ? new(this, input!.Epoch, operatorIdentity) : null; }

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
                result = Write(XpressNetPackets.Power(true));
                if (result.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input?.Epoch))
                    result = new(false, "connection_tenure_lost_after_write", EffectUncertain: true);
                if (!result.Accepted) { if (result.EffectUncertain) Fault("transport_write_failed"); return; }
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
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(fence, null, XpressNetPackets.Power(false), () => { });
        }
    }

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

    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        lock (gate)
        {
            return Live
                ? new(this, input!.Epoch, address => address is { } value ? authority.ContendedAddress(ConnectionId, value) : authority.ContendedConnection(ConnectionId), explicitHumanStop)
                : null;
        }
    }

    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
        => Task.FromResult(Command(false, address, speed, forward, fence, cancellation));

    /// <summary>The station overwrites a whole function group, so a function write on a locomotive whose
    /// functions are not known yet is held until the station has answered the question for them.</summary>
    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!Live || functionBits.ContainsKey(address) || XpressNetPackets.GroupOf(function) is null || !LocoNetSlotReceiver.IsLocoAddress(address) || address > XpressNetPackets.MaximumLocomotiveAddress)
                return Task.FromResult(Command(true, address, function, on, fence, cancellation));
            if (held.Count >= MaximumHeldFunctionWrites) return Task.FromResult(LocoNetLocomotiveDispatch.Refuse("xpressnet_function_writes_held", false));
            if (!infoRequests.Any(asked => asked.Address == address))
            {
                var asked = AskLocomotive(address, Now(), false);
                if (!asked.Accepted) return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(asked.Reason ?? "transport_write_failed", false));
            }
            var write = new HeldFunctionWrite(address, function, on, fence, cancellation, new(TaskCreationOptions.RunContinuationsAsynchronously));
            held.Add(write);
            return write.Completion.Task;
        }
    }

    private void ReleaseHeld(int address, string? refusal)
    {
        foreach (var write in held.Where(write => write.Address == address).ToArray())
        {
            held.Remove(write);
            write.Completion.TrySetResult(refusal is null || functionBits.ContainsKey(address)
                ? Command(true, write.Address, write.Function, write.On, write.Fence, write.Cancellation)
                : LocoNetLocomotiveDispatch.Refuse(refusal, false));
        }
    }

    private static byte GroupBits(uint functions, byte group)
    {
        byte bits = 0;
        for (var function = 0; function <= XpressNetPackets.MaximumFunction; function++)
            if (XpressNetPackets.GroupOf(function) == group && (functions & (1u << function)) != 0) bits |= XpressNetPackets.BitOf(function);
        return bits;
    }

    private LocoNetLocomotiveDispatch Command(bool function, int address, int value, bool flag, LocoNetLocomotiveFence fence, CancellationToken cancellation)
    {
        lock (gate)
        {
            string? Refusal() => !LocoNetSlotReceiver.IsLocoAddress(address) || address > XpressNetPackets.MaximumLocomotiveAddress ? "invalid_locomotive_address"
                : value < 0 || value > (function ? XpressNetPackets.MaximumFunction : 127) ? "invalid_locomotive_value"
                : !Live ? "connection_not_actuating"
                : fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input!.Epoch ? "connection_tenure_mismatch"
                : cancellation.IsCancellationRequested ? "hardware_command_cancelled"
                : fence.Contended(address) is { } contended ? contended
                : NativeManualRefusal(fence.Authority, !function && value <= 1) is { } wait ? wait
                : !authority.IsCurrent(fence.Authority) ? "hardware_authority_stale"
                : null;
            if (Refusal() is { } refusal) return LocoNetLocomotiveDispatch.Refuse(refusal, false);
            uint functions = 0;
            byte? group = function ? XpressNetPackets.GroupOf(value) : null;
            if (function && (group is null || !functionBits.TryGetValue(address, out functions))) return LocoNetLocomotiveDispatch.Refuse("xpressnet_function_state_unknown", false);
            var frame = group is { } g
                ? XpressNetPackets.FunctionGroup(address, g, XpressNetPackets.ApplyFunctionBit(GroupBits(functions, g), XpressNetPackets.BitOf(value), flag))
                : XpressNetPackets.Speed(address, value, flag);
            if (frame is null) return LocoNetLocomotiveDispatch.Refuse("invalid_locomotive_value", false);
            var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
            var globalEpoch = globalStopEpoch;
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
                    if (write.Accepted && (!Live || !ReferenceEquals(fence.Source, this) || input?.Epoch != fence.InputEpoch
                        || !authority.IsCurrent(fence.Authority) || fence.Contended(address) is not null))
                        write = new(false, fence.Contended(address) ?? "connection_tenure_lost_after_write", EffectUncertain: true);
                    if (write.Accepted)
                    {
                        if (function)
                        {
                            functionBits[address] = flag ? functions | (1u << value) : functions & ~(1u << value);
                            locomotives[address] = locomotives.GetValueOrDefault(address);
                        }
                        else { locomotives[address] = (value, flag); if (value <= 1) commandedMotion.Remove(address); }
                    }
                    else if (write.EffectUncertain) Fault("transport_write_failed");
                });
                return write;
            });
            if (!result.Accepted && !function && value > 1 && !locomotives.ContainsKey(address)) commandedMotion.Remove(address);
            return new(result, false, false);
        }
    }

    public bool HasAcquiredMotion(int address)
    {
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            var frame = XpressNetPackets.EmergencyStop(address);
            if (frame is null || !LocoNetSlotReceiver.IsLocoAddress(address)) return HardwareWriteResult.Refuse("invalid_locomotive_address");
            if (!SafetyCurrent(fence)) return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(address) is { } contended) return HardwareWriteResult.Refuse(contended);
            addressStopEpochs[address] = checked(addressStopEpochs.GetValueOrDefault(address) + 1);
            return WriteSafety(fence, address, frame, () =>
            {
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
            return WriteSafety(fence, null, XpressNetPackets.EmergencyStopAll(), () =>
            {
                foreach (var acquired in locomotives.Keys.ToArray()) locomotives[acquired] = (1, locomotives[acquired].Forward);
                commandedMotion.Clear();
            });
        }
    }

    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence fence) => fence is not null && Live && ReferenceEquals(fence.Source, this) && fence.InputEpoch == input!.Epoch;

    private HardwareWriteResult WriteSafety(LocoNetLocomotiveSafetyFence fence, int? address, byte[] frame, Action accepted)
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
            if (!Live || address is { } value && (value < XpressNetPackets.MinimumAccessoryAddress || value > XpressNetPackets.MaximumAccessoryAddress)) return null;
            var captured = admitted ?? authority.Capture();
            return captured is not null && authority.IsCurrent(captured) ? new LocoNetTurnoutFence(this, captured, input!.Epoch) : null;
        }
    }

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
            var frame = XpressNetPackets.Turnout(address, reverse, true);
            var release = frame is null ? null : XpressNetPackets.Turnout(address, reverse, false);
            if (frame is null || release is null) return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            if (!ReferenceEquals(fence?.Source, this)) return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            if (!Live || fence.InputEpoch != input!.Epoch) return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            if (cancellationToken.IsCancellationRequested) return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            if (pulses.Count >= MaximumPendingPulses) return LocoNetPulseDispatch.Refuse("turnout_pulse_capacity");
            LocoNetPendingPulseOff? off = null;
            var now = Now();
            var result = authority.WriteTurnout(fence.Authority, ConnectionId, input.Epoch, address, position, AlongRoute);
            if (result.Accepted && off is not null)
            {
                var index = pulses.IndexOf(off);
                // The release clock restarts when the on-frame was accepted.
                if (index >= 0) pulses[index] = off = off with { StartedAt = Now() };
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
                // The release is queued before the on-frame is written, so a write that fails after leaving still gets its off-frame.
                off = new LocoNetPendingPulseOff(release, now, new TaskCompletionSource<HardwareWriteResult>(TaskCreationOptions.RunContinuationsAsynchronously), null, true, default);
                pulses.Add(off);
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
            if (!DeviceResetPowerCurrent || address < XpressNetPackets.MinimumAccessoryAddress || address > XpressNetPackets.MaximumAccessoryAddress) return null;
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
            if (!Live || command.ConnectionId != ConnectionId || command.Address < XpressNetPackets.MinimumAccessoryAddress || command.Address > XpressNetPackets.MaximumAccessoryAddress) return null;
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
            if (!ReferenceEquals(fence.Source, this) || fence.Command != command || command.ConnectionId != ConnectionId
                || command.IsSteadyDanger != (fence.Danger is not null) || (fence.Positive is null) == (fence.Danger is null))
                return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch) return Task.FromResult(HardwareWriteResult.Refuse("connection_not_actuating"));
            var frame = XpressNetPackets.Turnout(command.Address, command.Thrown, true);
            var release = frame is null ? null : XpressNetPackets.Turnout(command.Address, command.Thrown, false);
            if (frame is null || release is null) return Task.FromResult(HardwareWriteResult.Refuse("signal_output_fence_invalid"));
            if (pulses.Count >= MaximumPendingPulses) return Task.FromResult(HardwareWriteResult.Refuse("turnout_pulse_capacity"));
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

    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            if (cancellation.IsCancellationRequested) return HardwareWriteResult.Refuse("hardware_command_cancelled");
            return Interrogate(Now(), "requested");
        }
    }

    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        if (fence.NativeManualLease is null) return null;
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

    private sealed record HeldFunctionWrite(int Address, int Function, bool On, LocoNetLocomotiveFence Fence, CancellationToken Cancellation, TaskCompletionSource<LocoNetLocomotiveDispatch> Completion);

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
