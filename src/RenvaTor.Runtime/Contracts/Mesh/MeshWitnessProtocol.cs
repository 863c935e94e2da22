using System;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The shared contract for the personal-mesh witness acquisition protocol (design
/// §14.3.1 v11). The client lease service and the API must agree on every value below;
/// defining them once, in the contracts assembly, removes a source of drift between the
/// two process boundaries.
/// </summary>
public static class MeshWitnessProtocol
{
    /// <summary>The API route prefix every witness operation shares.</summary>
    public const string RoutePrefix = "/api/backshop/assistant/mesh/witness";

    /// <summary>The acquire operation's path.</summary>
    public const string AcquirePath = RoutePrefix + "/acquire";

    /// <summary>The release operation's path.</summary>
    public const string ReleasePath = RoutePrefix + "/release";

    /// <summary>
    /// The takeover operation's path. A node uses it to
    /// seize the holder role outright rather than to extend a lease — the reupgrade of
    /// a primary-busy fork resolves its own holder witness this way. Identical serving:
    /// evaluated against the daemon's own configured networks, same authority, and the
    /// same explicit-client gate (witnessCandidate: false by construction). No server
    /// serves this route yet; until one does, a caller gets a resolved
    /// transport row carrying the typed witness_transport_unavailable verdict.
    /// </summary>
    public const string TakeoverPath = RoutePrefix + "/takeover";

    /// <summary>
    /// The bounded list of endpoint attempts one failover returns (design §14.8.1 v11):
    /// a conforming client ENDS its attempt list here rather than failing over to a third
    /// address, so a deep alternatives list can never become an unbounded cross-subnet
    /// probe.
    /// </summary>
    public const int MaximumEndpoints = 8;

    /// <summary>
    /// The URI scheme carrying the "lan" endpoint kind: mesh LAN
    /// addresses travel as NetworkEndpoint rows with Kind "lan", and the client must
    /// recognise them rather than mis-classify a mesh address as a generic network.
    /// </summary>
    public const string Scheme = "https";

    /// <summary>The endpoint-kind string for a mesh LAN address (see <see cref="Scheme"/>).</summary>
    public const string LanKind = "lan";

    /// <summary>The core's renewal interval (design §14.3.1 v11, seconds). The server's
    /// informational NextAttemptUtc and both spare-rack reconnect windows count from this.</summary>
    public static readonly TimeSpan RenewInterval = TimeSpan.FromSeconds(20);

    /// <summary>The retry floor (design §14.3.1 v13).</summary>
    public static readonly TimeSpan MinimumRetry = TimeSpan.FromSeconds(10);
}
