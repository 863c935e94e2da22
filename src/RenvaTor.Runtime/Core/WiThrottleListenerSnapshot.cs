/*
 * Immutable record of a listener's state: connection and input epochs, phase with reason,
 * configured versus bound port, reachable endpoints, discovery flag, client and line counters, and
 * whether the listener was released.
 */
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Threading.Channels;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

internal sealed record WiThrottleListenerSnapshot(
    Guid ConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    WiThrottleListenerPhase Phase,
    string Reason,
    string ConfiguredBindAddress,
    int ConfiguredPort,
    int BoundPort,
    ImmutableArray<string> ReachableEndpoints,
    bool DiscoveryAdvertised,
    int ConnectedClients,
    long LinesWritten,
    long LinesRead,
    bool ListenerReleased)
{
    /// <summary>
    /// These init-only properties sit outside the positional constructor, so they are set through
    /// an object initializer and stay null if left unset, despite their non-nullable types.
    /// </summary>
    internal SourceTenureProof ConnectionProof { get; init; } = null!;
    internal SourceTenureProof InputProof { get; init; } = null!;
    internal WiThrottleDiscoverySnapshot Discovery { get; init; } = null!;
}
