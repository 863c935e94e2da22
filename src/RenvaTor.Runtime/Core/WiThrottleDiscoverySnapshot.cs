/*
 * Immutable record of one discovery advertisement's state: phase, endpoints, packet counters,
 * withdrawal and last transmit failure.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record WiThrottleDiscoverySnapshot(
    WiThrottleDiscoveryPhase Phase,
    string Reason,
    string Instance,
    int Port,
    ImmutableArray<string> AdvertisedEndpoints,
    long PacketsSent,
    long ResponsesSent,
    bool Withdrawn)
{
    /// <summary>
    /// Requires the Advertised phase, at least one packet sent, and no withdrawal.
    /// </summary>
    internal bool Advertised => Phase is WiThrottleDiscoveryPhase.Advertised &&
        PacketsSent > 0L &&
        Withdrawn is false;

    internal long TransmitAttempts { get; init; }

    internal string LastFailureStage { get; init; }

    internal string LastFailureCode { get; init; }
}
