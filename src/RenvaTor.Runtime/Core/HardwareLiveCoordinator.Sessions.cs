/*
 * Holds the mutable runtime state of one planned connection. It is driven either by a hardware
 * driver or by a WiThrottle listener, never both at once. Publishing either side clears the other
 * side's fields and both last snapshots, and retires the previous tenure proof before installing a
 * new one. State starts as "Registered".
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

internal sealed class HardwareLiveConnection(HardwarePlannedConnection plan)
{
    internal HardwarePlannedConnection Plan { get; } = plan;
    internal IHardwareDriverRuntime? Driver { get; set; }
    internal Task<LocoNetConnectionSnapshot>? Running { get; set; }
    internal LocoNetConnectionSnapshot? LastRuntime { get; set; }
    internal WiThrottleListenerRuntime? Listener { get; set; }
    internal Task<WiThrottleListenerSnapshot>? ListenerRunning { get; set; }
    internal WiThrottleListenerSnapshot? LastListener { get; set; }
    internal IHardwareTransport? PendingTransport { get; set; }
    internal SourceTenureProof? ConnectionProof { get; private set; }
    internal string? Reason { get; set; }
    internal string State { get; set; } = "Registered";

    /// <summary>
    /// A driver gets a freshly created tenure proof, so any holder of the old proof sees it
    /// retired.
    /// </summary>
    internal void PublishDriver(IHardwareDriverRuntime driver)
    {
        ConnectionProof?.Retire();
        Driver = driver;
        Listener = null;
        ListenerRunning = null;
        PendingTransport = null;
        LastRuntime = null;
        LastListener = null;
        ConnectionProof = new SourceTenureProof();
    }
    /// <summary>
    /// A listener supplies its own proof instead of a new one, so the connection and the listener
    /// share the same tenure.
    /// </summary>
    internal void PublishListener(WiThrottleListenerRuntime listener)
    {
        ConnectionProof?.Retire();
        Listener = listener;
        Driver = null;
        Running = null;
        PendingTransport = null;
        LastRuntime = null;
        LastListener = null;
        ConnectionProof = listener.ConnectionProof;
    }
    internal void RetireConnectionProof() => ConnectionProof?.Retire();
}
