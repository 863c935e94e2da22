/*
 * Holds mesh authority tuning: gossip spread, election settling, retransmission and acquisition
 * timing, certificate lifetime and renewal, clock skew and clock failover. Default builds one set
 * from protocol and rule constants. Validated checks range and ordering rules, then returns the
 * same instance or throws ArgumentOutOfRangeException.
 */
namespace RenvaTor.Runtime.Core.Mesh;

using RenvaTor.Runtime.Contracts.Mesh;

internal sealed record MeshAuthorityOptions(
    int GossipFanout,
    int PiggybackLimit,
    TimeSpan ElectionSettle,
    TimeSpan MaximumElectionSettle,
    TimeSpan RetransmitInterval,
    TimeSpan AcquisitionTimeout,
    TimeSpan CertificateLifetime,
    TimeSpan RenewInterval,
    TimeSpan ClockSkewMargin,
    string ClockFailoverMode,
    bool SequencerRehomeOnPrimaryLoss)
{
    /// <summary>
    /// The election settle time waits one node timeout plus one heartbeat, and retransmission runs
    /// at twice the heartbeat interval.
    /// </summary>
    internal static MeshAuthorityOptions Default { get; } = new(
        GossipFanout: 3,
        PiggybackLimit: 8,
        ElectionSettle: MeshProtocol.NodeTimeout + MeshProtocol.HeartbeatInterval,
        MaximumElectionSettle: TimeSpan.FromSeconds(10),
        RetransmitInterval: MeshProtocol.HeartbeatInterval * 2,
        AcquisitionTimeout: TimeSpan.FromSeconds(3),
        CertificateLifetime: MeshAuthorityRules.MaximumCertificateLifetime,
        RenewInterval: TimeSpan.FromSeconds(20),
        ClockSkewMargin: MeshAuthorityRules.ClockSkewMargin,
        ClockFailoverMode: "auto_elect",
        SequencerRehomeOnPrimaryLoss: false);

    internal MeshAuthorityOptions Validated()
    {
        // The piggyback limit may be 0 through 63, and fanout needs at least one peer.
        if (GossipFanout < 1 || PiggybackLimit < 0 || PiggybackLimit >= 64)
        {
            throw new ArgumentOutOfRangeException(nameof(GossipFanout));
        }

        // Acquisition must outlast one retransmit interval, and the settle time must not exceed
        // its maximum.
        if (ElectionSettle < TimeSpan.Zero || MaximumElectionSettle < ElectionSettle ||
            RetransmitInterval <= TimeSpan.Zero || AcquisitionTimeout <= RetransmitInterval)
        {
            throw new ArgumentOutOfRangeException(nameof(RetransmitInterval));
        }

        // Renewal must fit twice within a lifetime: a 20-second renew interval needs a lifetime of
        // at least 40 seconds.
        if (CertificateLifetime <= TimeSpan.Zero ||
            CertificateLifetime > MeshAuthorityRules.MaximumCertificateLifetime ||
            RenewInterval <= TimeSpan.Zero ||
            RenewInterval * 2 > CertificateLifetime ||
            ClockSkewMargin < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(CertificateLifetime));
        }

        if (!MeshClockFailoverModes.IsKnown(ClockFailoverMode))
        {
            throw new ArgumentOutOfRangeException(nameof(ClockFailoverMode));
        }

        return this;
    }
}
