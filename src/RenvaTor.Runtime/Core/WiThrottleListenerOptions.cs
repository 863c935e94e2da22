/*
 * Holds listener settings whose defaults come from the constants above, so a plain object
 * initializer gets a working configuration. FromEndpoint is the factory for hardware endpoints. It
 * accepts only a WiThrottle TCP endpoint and copies just its host and port onto those defaults.
 */
using System;
using System.Collections.Immutable;
using System.IO;

namespace RenvaTor.Runtime.Core;

// Operator-tunable WiThrottle listener options. The options record carries
// both transport-relevant fields (bind address, port, dual-stack flag) and
// protocol-relevant fields (heartbeat interval, queue caps, line cap).
internal sealed record WiThrottleListenerOptions
{
    internal const int DefaultPort = 12090;
    internal const int DefaultHeartbeatIntervalSeconds = 10;
    internal const int DefaultMaximumClients = 64;
    internal const int DefaultMaximumUnterminatedLineBytes = 65_536;
    internal const int DefaultMaximumQueuedSendBytes = 262_144;
    internal const int DefaultMaximumOutboundLines = 256;
    internal const int DefaultMaximumInboundLines = 256;
    internal const int DefaultMaximumQueuedReceiveBytes = 262_144;
    internal const int DefaultMaximumEventHistory = 1024;
    internal const int DefaultAcceptBacklog = 8;
    internal const int DefaultReceiveChunkBytes = 2048;
    internal const int DefaultNegotiationWindowSeconds = 30;

    /// <summary>
    /// This is the IPv4 any-address literal. FromEndpoint falls back to the same value when the
    /// endpoint host is null or empty.
    /// </summary>
    internal string BindAddress { get; init; } = "0.0.0.0";
    internal int Port { get; init; } = DefaultPort;
    internal bool DualStack { get; init; } = true;
    internal int HeartbeatIntervalSeconds { get; init; } = DefaultHeartbeatIntervalSeconds;
    internal int MaximumClients { get; init; } = DefaultMaximumClients;
    internal int MaximumUnterminatedLineBytes { get; init; } = DefaultMaximumUnterminatedLineBytes;
    internal int MaximumQueuedSendBytes { get; init; } = DefaultMaximumQueuedSendBytes;
    internal int MaximumOutboundLines { get; init; } = DefaultMaximumOutboundLines;
    internal int MaximumInboundLines { get; init; } = DefaultMaximumInboundLines;
    internal int MaximumQueuedReceiveBytes { get; init; } = DefaultMaximumQueuedReceiveBytes;
    internal int MaximumEventHistory { get; init; } = DefaultMaximumEventHistory;
    internal int AcceptBacklog { get; init; } = DefaultAcceptBacklog;
    internal int ReceiveChunkBytes { get; init; } = DefaultReceiveChunkBytes;
    internal int NegotiationWindowSeconds { get; init; } = DefaultNegotiationWindowSeconds;
    /// <summary>
    /// Time source for the listener, injected through init; TimeProvider.System reads the real
    /// clock.
    /// </summary>
    internal TimeProvider Clock { get; init; } = TimeProvider.System;
    internal bool EnableDiscovery { get; init; } = true;
    /// <summary>
    /// Starts empty rather than default, so callers can enumerate it without first checking
    /// IsDefault.
    /// </summary>
    internal ImmutableArray<string> AdvertiseOnInterfaces { get; init; } = ImmutableArray<string>.Empty;

    // Build options from a WiThrottle TCP hardware transport endpoint.
    internal static WiThrottleListenerOptions FromEndpoint(HardwareTransportEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        // Both checks are ordinal and case-sensitive, so a protocol of "withrottle" or a kind of
        // "TCP" is rejected.
        if (!string.Equals(endpoint.Protocol, "WITHROTTLE", StringComparison.Ordinal) ||
            !string.Equals(endpoint.Kind, "Tcp", StringComparison.Ordinal))
        {
            throw new InvalidDataException("withrottle_bind_address_invalid");
        }

        // Only the host and port are taken from the endpoint, so every other setting keeps its
        // initializer default. For example, HeartbeatIntervalSeconds stays 10 and MaximumClients
        // stays 64.
        return new WiThrottleListenerOptions
        {
            BindAddress = string.IsNullOrEmpty(endpoint.Host) ? "0.0.0.0" : endpoint.Host,
            Port = endpoint.Port,
        };
    }
}
