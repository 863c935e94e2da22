/*
 * Talks to an HSI-88 feedback interface over a byte transport and turns its input reports into
 * per-sensor on/off state. Hsi88Packets builds the outgoing commands and cuts the receive buffer
 * into frames, checking version, configuration and input records. Hsi88FeedbackRuntime runs a
 * fixed handshake: it sends a version request, answers the version with the chain configuration,
 * accepts the matching configuration echo, and treats the first 0x69 report as the initial
 * interrogation that moves it to Connected and completes Ready. A read loop and a 50 ms
 * maintenance loop share one lock; maintenance enforces response timeouts and polls once a second.
 * Every failure goes through Finish, which closes the sensor input, disposes the transport and
 * completes Ready, while actuation methods refuse and fence captures return null.
 */
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Text;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.HardwareLearn;
using NorraTia.Domain.Enums.RenvaTor;

#pragma warning disable CS8625, CS8632
namespace RenvaTor.Runtime.Core;

internal static class Hsi88Packets
{
    /// <summary>
    /// Upper bound on the sum of the three chains, and on the module count byte carried in each
    /// report frame.
    /// </summary>
    internal const int MaximumModules = 31;

    internal static byte[] Version()
    {
        return new byte[] { 0x76, 0x0D };
    }

    internal static byte[] Poll()
    {
        return new byte[] { 0x6D, 0x0D };
    }

    /// <summary>
    /// Each chain must be 0 to 31 and the sum 1 to 31. For example (10, 10, 12) sums to 32 and
    /// fails as a count error, while (0, 0, 0) passes that test and fails as not configured.
    /// </summary>
    internal static void ValidateChains(int left, int middle, int right)
    {
        if (left is < 0 or > MaximumModules
            || middle is < 0 or > MaximumModules
            || right is < 0 or > MaximumModules
            || left + middle + right > MaximumModules)
        {
            throw new InvalidDataException("hsi88_chain_count_invalid");
        }

        if (left + middle + right == 0)
        {
            throw new InvalidDataException("hsi88_chains_not_configured");
        }
    }

    /// <summary>
    /// The byte casts cannot truncate because validation has already bounded each chain to 31.
    /// </summary>
    internal static byte[] Configure(int left, int middle, int right)
    {
        ValidateChains(left, middle, right);
        return
        [
            0x73,
            (byte)left,
            (byte)middle,
            (byte)right,
            0x0D
        ];
    }

    /// <summary>
    /// Removes and returns one complete frame from the front of the buffer, returns null while more
    /// bytes are needed, and throws on an unknown leading byte or a misplaced terminator. On null
    /// or throw the buffer is left as it was.
    /// </summary>
    internal static byte[]? Take(List<byte> buffer)
    {
        if (buffer.Count == 0)
        {
            return null;
        }

        int length;
        switch (buffer[0])
        {
            // The version record runs to the first CR. More than 255 bytes without one, or a CR
            // past index 255, counts as malformed so the buffer cannot grow without limit. A CR at
            // index 12 gives a 13-byte frame.
            case 0x76:
                var end = buffer.IndexOf(0x0D);
                if (end < 0)
                {
                    if (buffer.Count > 255)
                    {
                        throw new InvalidDataException("hsi88_record_malformed");
                    }
                    return null;
                }
                if (end > 255)
                {
                    throw new InvalidDataException("hsi88_record_malformed");
                }
                length = end + 1;
                break;
            // The configuration echo is fixed at three bytes: header, module count, CR; Accept
            // reads the count from the second byte.
            case 0x73:
                length = 3;
                break;
            // Report frames are a header, a module count n, n triples of module number plus two
            // data bytes, then CR, so the length is 3 + 3n and cannot be known until the second
            // byte arrives. With n = 2 the frame is 9 bytes.
            case 0x69:
            case 0x6D:
                if (buffer.Count < 2)
                {
                    return null;
                }
                if (buffer[1] > MaximumModules)
                {
                    throw new InvalidDataException("hsi88_record_malformed");
                }
                length = 3 + (3 * buffer[1]);
                break;
            default:
                throw new InvalidDataException("hsi88_record_malformed");
        }

        if (buffer.Count < length)
        {
            return null;
        }
        // Checking the terminator at the computed position rejects a stream whose count byte or
        // framing is out of step.
        if (buffer[length - 1] != 0x0D)
        {
            throw new InvalidDataException("hsi88_record_malformed");
        }

        var frame = buffer.GetRange(0, length).ToArray();
        buffer.RemoveRange(0, length);
        return frame;
    }

    /// <summary>
    /// Rejects any byte outside printable ASCII other than CR, drops the trailing CR that Take
    /// guarantees, then requires a "ver." prefix and "HSI-88" anywhere in the text, and rejects
    /// text mentioning USB. All comparisons ignore case.
    /// </summary>
    internal static string ReadVersion(byte[] frame)
    {
        if (frame.Any(value => value is not 0x0D and (< 0x20 or > 0x7E)))
        {
            throw new InvalidDataException("hsi88_interface_not_identified");
        }

        var text = Encoding.ASCII.GetString(frame.AsSpan(0, frame.Length - 1));
        if (!text.StartsWith("ver.", StringComparison.OrdinalIgnoreCase)
            || !text.Contains("HSI-88", StringComparison.OrdinalIgnoreCase)
            || text.Contains("USB", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("hsi88_interface_not_identified");
        }
        return text;
    }

    /// <summary>
    /// Checks the header, that the length matches the count byte, the terminator, that the count
    /// does not exceed modules and, when complete is set, that it equals modules. Each module
    /// number must lie in 1..modules and appear only once. Data is high byte first, so 0x01 then
    /// 0x80 gives 0x0180.
    /// </summary>
    internal static IReadOnlyList<(int Module, ushort Bits)> ReadInputs(byte[] frame, int modules, bool complete)
    {
        if (frame.Length < 3
            || frame[0] is not 0x69 and not 0x6D
            || frame.Length != 3 + (3 * frame[1])
            || frame[frame.Length - 1] != 0x0D
            || frame[1] > modules
            || (complete && frame[1] != modules))
        {
            throw new InvalidDataException("hsi88_record_malformed");
        }

        var modulesSeen = new HashSet<int>();
        var observations = new List<(int Module, ushort Bits)>();
        // Starts at the first triple after the count byte, steps one triple at a time and stops
        // before the trailing CR.
        for (var index = 2; index < frame.Length - 1; index += 3)
        {
            var module = frame[index];
            if (module < 1 || module > modules || !modulesSeen.Add(module))
            {
                throw new InvalidDataException("hsi88_record_malformed");
            }
            observations.Add((module, (ushort)((frame[index + 1] << 8) | frame[index + 2])));
        }
        return observations;
    }
}

/// <summary>
/// One-shot tenure: RunAsync may be called once, and any terminal phase is final for the instance.
/// </summary>
internal sealed class Hsi88FeedbackRuntime : IHardwareDriverRuntime
{
    /// <summary>
    /// Maintain polls once PollInterval has passed since the last poll or since the Connected
    /// transition; ResponseTimeout bounds both the startup handshake and an outstanding poll.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(3);
    private const string FeedbackOnly = "hardware_feedback_only";

    /// <summary>
    /// Guards all mutable state below; the read loop, Maintain, RequestStatus, Snapshot and Close
    /// all take it, and it is reentrant for calls made while it is held.
    /// </summary>
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore? feedback;
    /// <summary>
    /// Holds partial frames across reads until Take can cut a whole one.
    /// </summary>
    private readonly List<byte> receive = [];
    /// <summary>
    /// Last reported state per sensor number, used so only changes reach the feedback store.
    /// </summary>
    private readonly Dictionary<int, bool> sensors = [];
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    private readonly HardwareTransportEndpoint endpoint;
    /// <summary>
    /// Opened in RunAsync and closed in Finish; null before the run starts.
    /// </summary>
    private SensorInputTenure? input;
    private LocoNetConnectionPhase phase = LocoNetConnectionPhase.Connecting;
    private string? reason;
    private bool configured;
    private bool pollPending;
    private bool pollIsInterrogation;
    private bool transportReleased;
    private string firmware = "";
    /// <summary>
    /// Raw clock timestamps, not wall time; lastClock records the latest reading so Now can detect
    /// regression.
    /// </summary>
    private long startedAt;
    private long polledAt;
    private long lastClock;
    private long written;
    private long reports;
    private long readSequence;
    private long interrogations;
    private long answerReports;
    private long polls;
    private DateTimeOffset? interrogatedUtc;
    private DateTimeOffset? lastPollUtc;
    private DateTimeOffset? lastChangeUtc;
    /// <summary>
    /// Set through Interlocked so a second RunAsync call throws instead of reopening the input.
    /// </summary>
    private int started;
    /// <summary>
    /// Counts Write calls in progress, read by EnterNativeStartupGuard.
    /// </summary>
    private int writeDepth;

    public Guid ConnectionId { get; }

    public Guid ConnectionEpoch { get; } = Guid.NewGuid();

    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

    private int Modules => endpoint.Hsi88LeftModules + endpoint.Hsi88MiddleModules + endpoint.Hsi88RightModules;

    private bool Terminal => phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;

    /// <summary>
    /// True only while connected and the store still treats this input tenure as current; it gates
    /// the HSI-88 facts in snapshots and RequestStatus.
    /// </summary>
    private bool Live => phase == LocoNetConnectionPhase.Connected
        && input != null
        && feedback!.IsCurrent(input.Input, input.Epoch);

    /// <summary>
    /// Rejects an empty connection id, invalid chain counts and a clock with no positive timestamp
    /// frequency; the chain check runs before any field is assigned.
    /// </summary>
    internal Hsi88FeedbackRuntime(
        Guid connectionId,
        IHardwareTransport transport,
        SensorFeedbackStore feedback,
        HardwareTransportEndpoint endpoint,
        TimeProvider? clock = null,
        HardwareLearnObservationRelay? learn = null)
    {
        if (connectionId == Guid.Empty)
        {
            throw new InvalidDataException("hardware_connection_identity_invalid");
        }
        Hsi88Packets.ValidateChains(endpoint.Hsi88LeftModules, endpoint.Hsi88MiddleModules, endpoint.Hsi88RightModules);
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.endpoint = endpoint;
        this.clock = clock ?? TimeProvider.System;
        this.learn = learn;
        if (this.clock.TimestampFrequency <= 0)
        {
            throw new InvalidDataException("hsi88_clock_invalid");
        }
    }

    /// <summary>
    /// The two zero arguments are counters this driver does not track. HSI-88 facts appear only
    /// while Live, so a terminal snapshot carries none.
    /// </summary>
    public LocoNetConnectionSnapshot Snapshot()
    {
        lock (gate)
        {
            return new LocoNetConnectionSnapshot(
                ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason,
                written, reports, 0, 0, transportReleased)
            {
                InterrogatedAtUtc = interrogatedUtc,
                Interrogations = interrogations,
                InterrogationReports = answerReports,
                Hsi88 = Live
                    ? new Hsi88FeedbackFacts(
                        firmware,
                        endpoint.Hsi88LeftModules,
                        endpoint.Hsi88MiddleModules,
                        endpoint.Hsi88RightModules,
                        sensors.Count,
                        polls,
                        lastPollUtc,
                        lastChangeUtc)
                    : null,
            };
        }
    }

    /// <summary>
    /// If Close already ran, returns the terminal snapshot without opening an input. Otherwise it
    /// opens the input, aligns all timestamps on one reading and sends the version request; a
    /// failed write faults at once and returns.
    /// </summary>
    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.Exchange(ref started, 1) != 0)
        {
            throw new InvalidOperationException("HSI-88 cannot restart a tenure.");
        }
        using var registration = cancellationToken
            .Register(() => Close("connection_cancelled"));
        try
        {
            lock (gate)
            {
                if (Terminal)
                {
                    return Snapshot();
                }
                input = feedback!.OpenInput(ConnectionId);
                startedAt = lastClock = polledAt = clock.GetTimestamp();
                phase = LocoNetConnectionPhase.Connecting;
                Write(Hsi88Packets.Version());
                if (Terminal)
                {
                    return Snapshot();
                }
            }
            // Both loops end once Finish cancels lifetime; a parsing exception that escapes the
            // read loop also ends the run through the finally block.
            await Task.WhenAll(ReadLoop(), MaintenanceLoop()).ConfigureAwait(false);
        }
        finally
        {
            // Close is a no-op when a fault has already finished the tenure, so the first reason
            // is kept.
            Close("connection_closed");
            lifetime.Dispose();
        }
        return Snapshot();
    }

    /// <summary>
    /// Receives outside the lock so maintenance can run meanwhile, then parses under the lock.
    /// Cancellation after Finish returns quietly, and any other receive error faults the tenure.
    /// </summary>
    private async Task ReadLoop()
    {
        var bytes = new byte[256];
        while (!Terminal && !lifetime.IsCancellationRequested)
        {
            int count;
            try
            {
                count = await transport.ReceiveAsync(bytes, lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                return;
            }
            catch (Exception)
            {
                lock (gate) Fault("transport_io_failed");
                return;
            }
            lock (gate)
            {
                receive.AddRange(bytes.AsSpan(0, count));
                byte[]? frame;
                while ((frame = Hsi88Packets.Take(receive)) != null)
                {
                    // Every frame gets a receipt carrying the next sequence number; if the store
                    // will not issue one, the tenure is treated as lost.
                    if (input == null || feedback!.CreateTransportReceipt(input, ++readSequence) is not { } receipt)
                    {
                        Fault("sensor_input_tenure_lost");
                        return;
                    }
                    Accept(frame, receipt);
                }
            }
        }
    }

    /// <summary>
    /// Enforces the handshake order: one version record, then one configuration echo, then reports.
    /// </summary>
    private void Accept(byte[] frame, SensorTransportReceipt receipt)
    {
        // Only a 0x69 or 0x6D report goes through this check; a version or configuration frame
        // falls through.
        if (!configured && frame[0] is 0x69 or 0x6D)
        {
            // A report that arrives before configuration is checked as a record but never becomes sensor state.
            Hsi88Packets.ReadInputs(frame, Hsi88Packets.MaximumModules, false);
            return;
        }
        if (frame[0] == 0x76)
        {
            // A second version record is a protocol error.
            if (firmware.Length != 0) { Fault("hsi88_record_malformed"); return; }
            firmware = Hsi88Packets.ReadVersion(frame);
            Write(Hsi88Packets.Configure(
                endpoint.Hsi88LeftModules, endpoint.Hsi88MiddleModules, endpoint.Hsi88RightModules));
            return;
        }
        if (frame[0] == 0x73)
        {
            // A configuration echo before the version, or a second echo, is rejected.
            if (firmware.Length == 0 || configured) { Fault("hsi88_record_malformed"); return; }
            // The echoed count must equal the configured sum, for example 4 + 0 + 2 = 6.
            if (frame[1] != Modules)
            {
                RuntimeTrace.Write($"hsi88 module count configured={Modules} reported={frame[1]}");
                Fault("hsi88_module_count_mismatch");
                return;
            }
            configured = true;
            return;
        }
        if (!configured)
        {
            Fault("hsi88_record_malformed");
            return;
        }
        // While still Connecting after configuration, the next report is the initial
        // interrogation: it must be 0x69 and, through the complete flag, list every module.
        var interrogation = phase == LocoNetConnectionPhase.Connecting;
        if (interrogation && frame[0] != 0x69)
        {
            Fault("hsi88_record_malformed");
            return;
        }
        // 0x6D is the poll answer and must list every module; a 0x69 after connection may carry
        // only some modules.
        var complete = frame[0] == 0x6D;
        foreach (var observation in Hsi88Packets.ReadInputs(frame, Modules, interrogation || complete))
        {
            // Module m covers sensors 16(m - 1) + 1 to 16m, bit 0 first. Module 2 with bits 0x0005
            // sets sensors 17 and 19 active and 18 and 20 to 32 inactive.
            var first = (16 * (observation.Module - 1)) + 1;
            for (var offset = 0; offset < 16; offset++)
            {
                var sensor = first + offset;
                var active = (observation.Bits & (1 << offset)) != 0;
                // The first sighting of a sensor is always reported, inactive ones included; later
                // only changes are reported.
                if (sensors.TryGetValue(sensor, out var known) && known == active)
                {
                    continue;
                }
                // A refused report ends the tenure and abandons the rest of the frame.
                if (input == null || !feedback!.Report(input, sensor, active, receipt))
                {
                    Fault("sensor_input_tenure_lost");
                    return;
                }
                sensors[sensor] = active;
                reports++;
                lastChangeUtc = clock.GetUtcNow();
                learn?.Observe(
                    ConnectionId,
                    HardwareLearnCandidateKind.Sensor,
                    sensor.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    0.75,
                    HardwareLearnEvidence.Sensor(active));
            }
        }
        // Completing the interrogation resets the counters, restarts the poll timer so the first
        // periodic poll comes one interval later, and completes Ready with a Connected snapshot.
        if (interrogation)
        {
            phase = LocoNetConnectionPhase.Connected;
            interrogations = polls = 1;
            interrogatedUtc = lastPollUtc = clock.GetUtcNow();
            answerReports = Modules;
            polledAt = Now();
            ready.TrySetResult(Snapshot());
        }
        else if (complete && pollPending)
        {
            pollPending = false;
            if (pollIsInterrogation)
            {
                answerReports = Modules;
            }
            lastPollUtc = clock.GetUtcNow();
        }
    }

    /// <summary>
    /// Ticks every 50 ms. Cancellation after Finish ends quietly; any other exception, including
    /// the one Now throws on clock regression, faults the tenure and is rethrown to RunAsync.
    /// </summary>
    private async Task MaintenanceLoop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        try
        {
            while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
            {
                Maintain();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // The tenure was closed explicitly; cancellation is not worker failure.
        }
        catch
        {
            lock (gate) Fault("maintenance_worker_failed");
            throw;
        }
    }

    /// <summary>
    /// Does nothing once terminal or disconnected, and faults when the store no longer treats the
    /// input as current.
    /// </summary>
    internal void Maintain()
    {
        lock (gate)
        {
            if (Terminal || phase == LocoNetConnectionPhase.Disconnected)
            {
                return;
            }
            if (input == null || !feedback!.IsCurrent(input.Input, input.Epoch))
            {
                Fault("sensor_input_tenure_lost");
                return;
            }
            var timestamp = Now();
            // While Connecting the only work is the startup timeout; its reason shows whether the
            // version record arrived.
            if (phase == LocoNetConnectionPhase.Connecting)
            {
                if (clock.GetElapsedTime(startedAt, timestamp) >= ResponseTimeout)
                {
                    Fault(firmware.Length == 0
                        ? "hsi88_interface_not_identified"
                        : "hsi88_initial_state_unanswered");
                }
                return;
            }
            // With a poll outstanding, nothing new is sent until its answer arrives or three
            // seconds pass, so polls never overlap.
            if (pollPending)
            {
                if (clock.GetElapsedTime(polledAt, timestamp) >= ResponseTimeout)
                {
                    Fault("hsi88_poll_unanswered");
                }
            }
            else if (clock.GetElapsedTime(polledAt, timestamp) >= PollInterval)
            {
                Poll(false);
            }
        }
    }

    /// <summary>
    /// Refuses when not Live, already cancelled, or while a poll awaits its answer; otherwise it
    /// sends a poll marked as an interrogation.
    /// </summary>
    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!Live)
            {
                return HardwareWriteResult.Refuse("connection_not_actuating");
            }
            if (cancellation.IsCancellationRequested)
            {
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            }
            if (pollPending)
            {
                return HardwareWriteResult.Refuse("hsi88_poll_pending");
            }
            return Poll(true);
        }
    }

    /// <summary>
    /// Poll state changes only when the write is accepted. An interrogating poll sets answerReports
    /// to zero until its 0x6D answer sets it back to the module count.
    /// </summary>
    private HardwareWriteResult Poll(bool interrogate)
    {
        var result = Write(Hsi88Packets.Poll());
        if (result.Accepted)
        {
            pollPending = true;
            pollIsInterrogation = interrogate;
            polledAt = Now();
            polls++;
            if (interrogate)
            {
                interrogatedUtc = clock.GetUtcNow();
                interrogations++;
                answerReports = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// A short write or a send exception faults the tenure and returns a failed result carrying the
    /// terminal reason.
    /// </summary>
    private HardwareWriteResult Write(byte[] bytes)
    {
        writeDepth++;
        try
        {
        var written = transport.Send(bytes);
        if (written != bytes.Length) { Fault("transport_write_incomplete"); return new HardwareWriteResult(false, reason, true); }
        this.written++;
        return new HardwareWriteResult(true);
        }
        catch (Exception)
        {
            Fault("transport_write_failed");
            return new HardwareWriteResult(false, reason, true);
        }
        finally { writeDepth--; }
    }

    /// <summary>
    /// Faults and throws when the clock goes backwards, so elapsed-time checks never see a negative
    /// interval.
    /// </summary>
    private long Now()
    {
        var timestamp = clock.GetTimestamp();
        if (timestamp < lastClock) { Fault("hsi88_clock_regressed"); throw new InvalidOperationException("HSI-88 clock regressed."); }
        lastClock = timestamp;
        return timestamp;
    }

    /// <summary>
    /// This driver takes no fences; every capture method returns null or false.
    /// </summary>
    public LocoNetTrackPowerFence CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        return null;
    }

    public LocoNetLocomotiveFence CaptureLocomotiveFence(HardwareCommandFence admitted = null)
    {
        return null;
    }

    public LocoNetLocomotiveSafetyFence CaptureLocomotiveSafetyFence(bool explicitHumanStop = false)
    {
        return null;
    }

    public LocoNetTurnoutFence CaptureTurnoutFence(HardwareCommandFence admitted = null, int? address = null)
    {
        return null;
    }

    public LocoNetTurnoutFence CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        return null;
    }

    public Guid? CurrentSignalOutputEpoch()
    {
        return null;
    }

    public LocoNetSignalOutputFence CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence positive)
    {
        return null;
    }

    public bool HasAcquiredMotion(int address)
    {
        return false;
    }

    public bool MayHoldCommandedMotion(int address)
    {
        return false;
    }

    /// <summary>
    /// Every actuation request is refused with the feedback-only reason and sends nothing.
    /// </summary>
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default)
    {
        return HardwareWriteResult.Refuse(FeedbackOnly);
    }

    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default)
    {
        return HardwareWriteResult.Refuse(FeedbackOnly);
    }

    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence)
    {
        return HardwareWriteResult.Refuse(FeedbackOnly);
    }

    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence)
    {
        return HardwareWriteResult.Refuse(FeedbackOnly);
    }

    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
    {
        return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(FeedbackOnly, false));
    }

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default)
    {
        return Task.FromResult(LocoNetLocomotiveDispatch.Refuse(FeedbackOnly, false));
    }

    public Task<LocoNetPulseDispatch> SetTurnoutAsync(
        int address,
        TurnoutPosition position,
        LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand device = null,
        TurnoutOutputSettings settings = null)
    {
        return Task.FromResult(LocoNetPulseDispatch.Refuse(FeedbackOnly));
    }

    public Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default)
    {
        return Task.FromResult(HardwareWriteResult.Refuse(FeedbackOnly));
    }

    /// <summary>
    /// Throttle input is not available from this interface.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor)
    {
        return LocoNetInputBatch.Fail("loconet_input_unavailable", Guid.Empty, Guid.Empty, Guid.Empty, 0);
    }

    /// <summary>
    /// Holds the gate until disposed. Another thread blocks here until any Write has finished, so
    /// writeDepth can only be nonzero when the thread already inside Write re-enters; that case
    /// releases the lock and throws.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new StartupGuard(gate);
        if (writeDepth == 0)
        {
            return guard;
        }
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    /// <summary>
    /// Status requests are the only operation this driver supports.
    /// </summary>
    public bool Supports(HardwareDriverOperation operation)
    {
        return operation == HardwareDriverOperation.StatusRequest;
    }

    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        return snapshot.Phase == LocoNetConnectionPhase.Connecting;
    }

    /// <summary>
    /// Callers must already hold the gate.
    /// </summary>
    private void Fault(string failure)
    {
        Finish(LocoNetConnectionPhase.Faulted, failure);
    }

    public void Close(string closedReason = "connection_closed")
    {
        lock (gate) Finish(LocoNetConnectionPhase.Closed, closedReason);
    }

    /// <summary>
    /// The first terminal call wins. It retires the proof, closes the input, clears caches and any
    /// pending poll, then cancels lifetime to stop both loops. A failed dispose turns even a Close
    /// into Faulted with its own reason, while the learn relay still receives the original reason.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
        RuntimeTrace.Write($"hsi88 phase {terminal} reason={terminalReason} written={written} reports={reports}");
        phase = terminal;
        reason = terminalReason;
        input?.Proof.Retire();
        if (input != null)
        {
            feedback!.CloseInput(input);
        }
        sensors.Clear();
        receive.Clear();
        pollPending = false;
        lifetime.Cancel();
        try
        {
            transport.Dispose();
            transportReleased = true;
        }
        catch (Exception)
        {
            phase = LocoNetConnectionPhase.Faulted;
            reason = "transport_dispose_failed";
        }
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    /// <summary>
    /// Works only after a terminal phase and returns true once the transport is released, so it can
    /// be retried after a failed dispose.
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

    /// <summary>
    /// Takes the monitor in its constructor and releases it once; Dispose must run on the thread
    /// that created the guard, because Monitor.Exit requires the owning thread.
    /// </summary>
    private sealed class StartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal StartupGuard(object gate)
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
