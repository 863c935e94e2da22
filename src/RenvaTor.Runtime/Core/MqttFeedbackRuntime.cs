/*
 * Runs one receive-only sensor-feedback tenure over a hardware transport. RunAsync may be called
 * once. It opens a sensor input on the feedback store, marks the connection Connected, completes
 * Ready, and then reads whole packets until the connection turns terminal or is cancelled. Each
 * packet that decodes as a sensor publish gets a numbered transport receipt. If its state differs
 * from the last one recorded for that address, it is reported to the store and to the optional
 * learn relay. All mutable state sits under one lock. Close, every fault and the end of RunAsync
 * all pass through Finish, which acts only once. Every write, status request and throttle read is
 * refused or failed, and every fence capture returns null.
 */
using System.Globalization;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Core.MicroNodes;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The MQTT feedback driver: reads the sensor publishes the backend's own broker hands to its
/// receive-only feedback transport ("rsp-rc/&lt;session&gt;/sensors/&lt;node&gt;/&lt;address&gt;" with "1", "0",
/// "true" or "false") and reports them as sensors. It writes nothing, so every actuation is refused.
/// </summary>
internal sealed class MqttFeedbackRuntime : IHardwareDriverRuntime
{
    /// <summary>The root every micro-node topic stands under; the session segment follows it.</summary>
    internal const string TopicPrefix = "rsp-rc";
    /// <summary>
    /// The refusal reason given by every write and status request.
    /// </summary>
    private const string FeedbackOnly = "hardware_feedback_only";

    /// <summary>
    /// Guards phase, reason, input, sensors, the counters and transportReleased; StartupGuard holds
    /// it too.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Cancelled by Finish to wake a pending receive, and disposed when RunAsync ends.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Continuations of Ready run asynchronously, so completing it while the gate is held never
    /// runs a waiter inline under the lock.
    /// </summary>
    private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly IHardwareTransport transport;
    private readonly SensorFeedbackStore feedback;
    /// <summary>
    /// The last state reported for each address, used to drop repeats; cleared when the tenure
    /// ends.
    /// </summary>
    private readonly Dictionary<int, bool> sensors = [];
    private readonly TimeProvider clock;
    private readonly HardwareLearnObservationRelay? learn;
    /// <summary>
    /// Stays null until RunAsync opens the input; Finish closes it only when it was opened.
    /// </summary>
    private SensorInputTenure? input;
    private LocoNetConnectionPhase phase = LocoNetConnectionPhase.Connecting;
    private string? reason;
    private bool transportReleased;
    /// <summary>
    /// reports counts accepted state changes, refused counts packets that were not sensor
    /// publishes, and readSequence numbers receipts from 1.
    /// </summary>
    private long reports, refused, readSequence;
    /// <summary>
    /// Set to 1 by the first RunAsync and never reset.
    /// </summary>
    private int started;

    public Guid ConnectionId { get; }
    public Guid ConnectionEpoch { get; } = Guid.NewGuid();
    public Task<LocoNetConnectionSnapshot> Ready => ready.Task;
    /// <summary>
    /// Once Faulted or Closed, Finish does nothing more and the read loop stops.
    /// </summary>
    private bool Terminal => phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;

    internal MqttFeedbackRuntime(
        Guid connectionId,
        IHardwareTransport transport,
        SensorFeedbackStore feedback,
        TimeProvider? clock = null,
        HardwareLearnObservationRelay? learn = null)
    {
        if (connectionId == Guid.Empty) throw new InvalidDataException("hardware_connection_identity_invalid");
        ConnectionId = connectionId;
        this.transport = transport;
        this.feedback = feedback;
        this.clock = clock ?? TimeProvider.System;
        this.learn = learn;
    }

    /// <summary>
    /// Monitor locks are re-entrant, so RunAsync and Finish call this while already holding the
    /// gate.
    /// </summary>
    public LocoNetConnectionSnapshot Snapshot()
    {
        lock (gate)
        {
            return new LocoNetConnectionSnapshot(
                ConnectionId, ConnectionEpoch, phase, LocoNetExpandedSupport.Unknown, reason,
                0, reports, 0, 0, transportReleased);
        }
    }

    public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        // A second call throws even after the first has finished, because a tenure is never
        // reopened.
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("MQTT feedback cannot restart a tenure.");
        // If the token is already cancelled, Register runs Close at once, so the Terminal check
        // below returns without opening an input.
        using var registration = cancellationToken.Register(() => Close("connection_cancelled"));
        try
        {
            lock (gate)
            {
                if (Terminal) return Snapshot();
                // Any failure to open the input faults the connection instead of propagating.
                try { input = feedback.OpenInput(ConnectionId); }
                catch
                {
                    Fault("sensor_input_tenure_invalid");
                    return Snapshot();
                }
                // The broker is this backend's own, so there is no handshake: the feed is live at once.
                phase = LocoNetConnectionPhase.Connected;
                RuntimeTrace.Write($"mqtt {ConnectionId:D} phase Connected");
                // TrySetResult, because Finish may also complete Ready.
                ready.TrySetResult(Snapshot());
            }
            // Reads outside the lock; each packet re-takes the gate.
            await ReadLoop().ConfigureAwait(false);
        }
        finally
        {
            // This is a no-op when already terminal; otherwise it releases everything before
            // lifetime is disposed, so Finish's Cancel never meets a disposed source.
            Close("connection_closed");
            lifetime.Dispose();
        }
        return Snapshot();
    }

    private async Task ReadLoop()
    {
        // A publish is handed over whole; the broker accepts none larger than its packet limit.
        var packet = new byte[(2 * EmbeddedMqttBroker.MaxPacketBytes) + 8];
        while (!Terminal && !lifetime.IsCancellationRequested)
        {
            int count;
            try
            {
                // Prefers the message-oriented receive when the transport offers one; otherwise it
                // reads raw bytes into the same buffer.
                count = transport is IHardwareMessageTransport messages
                    ? await messages.ReceiveMessageAsync(packet, lifetime.Token).ConfigureAwait(false)
                    : await transport.ReceiveAsync(packet, lifetime.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception)
            {
                // A cancellation caused by Finish ends the loop quietly, and any other receive
                // failure faults the connection.
                lock (gate) Fault("transport_io_failed");
                return;
            }
            lock (gate)
            {
                if (count <= 0)
                {
                    // A count of zero or less means the transport ended; its own ended reason is
                    // used when it gives one.
                    Fault(transport is IHardwareTransportEnding ending && !string.IsNullOrEmpty(ending.EndedReason) ? ending.EndedReason : "transport_closed");
                    return;
                }
                // Checked on every packet, because the store can retire this input's epoch while
                // the loop runs.
                if (input is null || !feedback.IsCurrent(input.Input, input.Epoch)) { Fault("sensor_input_tenure_lost"); return; }
                // Publishes on other topics (commands, configuration, micro-node frames) are not sensor feedback.
                if (!MqttPacketCodec.DecodeSensorPublish(packet.AsSpan(0, count), TopicPrefix, out var address, out var active, out _, out _))
                {
                    refused++;
                    continue;
                }
                // The sequence advances even when the state turns out to be a repeat. For example,
                // "1" then "true" for address 5 uses receipts 1 and 2 but reports only once.
                if (feedback.CreateTransportReceipt(input, ++readSequence) is not { } receipt) { Fault("sensor_input_tenure_lost"); return; }
                // An unchanged state for a known address is not reported again.
                if (sensors.TryGetValue(address, out var known) && known == active) continue;
                if (!feedback.Report(input, address, active, receipt)) { Fault("sensor_input_tenure_lost"); return; }
                // Recorded only after the store accepted the report, so a refused report is never
                // treated as known.
                sensors[address] = active;
                reports++;
                learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor, address.ToString(CultureInfo.InvariantCulture), 0.75, HardwareLearnEvidence.Sensor(active));
            }
        }
    }

    /// <summary>
    /// No status request is sent; the connection is feedback only.
    /// </summary>
    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default) => HardwareWriteResult.Refuse(FeedbackOnly);
    /// <summary>
    /// Fence captures return null because nothing here can be commanded.
    /// </summary>
    public LocoNetTrackPowerFence CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity) => null;
    public LocoNetLocomotiveFence CaptureLocomotiveFence(HardwareCommandFence admitted = null) => null;
    public LocoNetLocomotiveSafetyFence CaptureLocomotiveSafetyFence(bool explicitHumanStop = false) => null;
    public LocoNetTurnoutFence CaptureTurnoutFence(HardwareCommandFence admitted = null, int? address = null) => null;
    public LocoNetTurnoutFence CaptureDeviceResetTurnoutFence(NativeHardwareOperatingLease lease, int address, TurnoutPosition position) => null;
    public Guid? CurrentSignalOutputEpoch() => null;
    public LocoNetSignalOutputFence CaptureSignalOutputFence(NativeHardwareOperatingLease lease, NativeSignalOutputCommand command, HardwareCommandFence positive) => null;
    public bool HasAcquiredMotion(int address) => false;
    public bool MayHoldCommandedMotion(int address) => false;
    public HardwareWriteResult TrackPowerOn(LocoNetTrackPowerFence fence, CancellationToken cancellation = default) => HardwareWriteResult.Refuse(FeedbackOnly);
    public HardwareWriteResult TrackPowerOff(LocoNetLocomotiveSafetyFence fence, CancellationToken cancellation = default) => HardwareWriteResult.Refuse(FeedbackOnly);
    public HardwareWriteResult EmergencyStop(int address, LocoNetLocomotiveSafetyFence fence) => HardwareWriteResult.Refuse(FeedbackOnly);
    public HardwareWriteResult EmergencyStopAll(LocoNetLocomotiveSafetyFence fence) => HardwareWriteResult.Refuse(FeedbackOnly);
    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(int address, int speed, bool forward, LocoNetLocomotiveFence fence, CancellationToken cancellation = default) =>
        Task.FromResult(LocoNetLocomotiveDispatch.Refuse(FeedbackOnly, false));
    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(int address, int function, bool on, LocoNetLocomotiveFence fence, CancellationToken cancellation = default) =>
        Task.FromResult(LocoNetLocomotiveDispatch.Refuse(FeedbackOnly, false));
    public Task<LocoNetPulseDispatch> SetTurnoutAsync(int address, TurnoutPosition position, LocoNetTurnoutFence fence, CancellationToken cancellationToken = default, PoweredTurnoutCommand device = null, TurnoutOutputSettings settings = null) =>
        Task.FromResult(LocoNetPulseDispatch.Refuse(FeedbackOnly));
    public Task<HardwareWriteResult> SetSignalOutputAsync(NativeSignalOutputCommand command, LocoNetSignalOutputFence fence, Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent, CancellationToken cancellation = default) =>
        Task.FromResult(HardwareWriteResult.Refuse(FeedbackOnly));
    /// <summary>
    /// Throttle input is never available on this connection.
    /// </summary>
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor cursor) =>
        LocoNetInputBatch.Fail("loconet_input_unavailable", Guid.Empty, Guid.Empty, Guid.Empty, 0);

    /// <summary>Nothing is ever written here, so the guard never meets a write in progress.</summary>
    public IDisposable EnterNativeStartupGuard() => new StartupGuard(gate);

    /// <summary>The table declares no operation for MQTT.</summary>
    public bool Supports(HardwareDriverOperation operation) => false;

    /// <summary>
    /// True only until RunAsync reaches Connected or a terminal phase.
    /// </summary>
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot) => snapshot.Phase == LocoNetConnectionPhase.Connecting;

    private void Fault(string failure) => Finish(LocoNetConnectionPhase.Faulted, failure);

    public void Close(string closedReason = "connection_closed")
    {
        // Callable from any thread, including the cancellation callback; it takes the gate itself.
        lock (gate) Finish(LocoNetConnectionPhase.Closed, closedReason);
    }

    /// <summary>
    /// Callers must hold the gate. The order is to retire the input's proof, close the input, clear
    /// known states, cancel reads, dispose the transport, complete Ready, and finally tell the
    /// learn relay.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
        RuntimeTrace.Write($"mqtt {ConnectionId:D} phase {terminal} reason={terminalReason} reports={reports} other publishes={refused}");
        phase = terminal;
        reason = terminalReason;
        input?.Proof.Retire();
        if (input != null) feedback.CloseInput(input);
        sensors.Clear();
        lifetime.Cancel();
        try
        {
            transport.Dispose();
            transportReleased = true;
        }
        catch (Exception)
        {
            // A failed dispose overrides the phase and reason, but the learn relay still receives
            // the original terminal reason.
            phase = LocoNetConnectionPhase.Faulted;
            reason = "transport_dispose_failed";
        }
        // Completes Ready even when the connection ended before it ever connected.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId, terminalReason);
    }

    /// <summary>
    /// Retries a transport dispose that failed in Finish. Returns false while the connection is not
    /// terminal or when the dispose fails again.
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
    /// Holds the gate from construction until its first Dispose; later Dispose calls do nothing.
    /// </summary>
    private sealed class StartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal StartupGuard(object gate)
        {
            this.gate = gate;
            // Monitor.Exit must run on the entering thread, so the guard must be disposed on the
            // thread that created it.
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
