using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core.HardwareDetection;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The one place the bytes a mesh advertises are written and read — so a record from something
/// that is not a mesh node can never be taken for one.
/// </summary>
internal static class MeshDiscoveryRecords
{
    /// <summary>The key that carries a node's identifier.</summary>
    internal const string NodeKey = "node=";

    /// <summary>The key that carries the fingerprint the caller expects the peer to present.</summary>
    internal const string FingerprintKey = "fp=";

    /// <summary>The key that carries the record's version.</summary>
    internal const string VersionKey = "v=";

    /// <summary>The instance name the node registers under.</summary>
    internal const string InstanceStem = "RenvaTor-Mesh";

    /// <summary>What this station publishes about itself.</summary>
    internal static DnsSdServiceProfile Profile(MeshNodeIdentity local)
    {
        ArgumentNullException.ThrowIfNull(local);
        return new(
            "_rsp-rc._tcp.local",
            [
                NodeKey + local.NodeId.ToString("D"),
                FingerprintKey + local.CertificateFingerprint,
                VersionKey + 1.ToString(CultureInfo.InvariantCulture),
            ],
            InstanceStem);
    }

    /// <summary>
    /// The peer a service record names, or <see langword="null"/> when the record is not one of
    /// ours, names this node, or says an incompatible thing.
    /// </summary>
    /// <remarks>
    /// The identifier in the record is only a <i>label</i>: the connection that follows still
    /// has to authenticate the peer as this node and check its fingerprint, so a record's
    /// claims are never what anything is decided on.
    /// </remarks>
    internal static (Guid NodeId, MeshStaticEndpoint Endpoint)? Candidate(DnsSdService service, Guid localNodeId)
    {
        ArgumentNullException.ThrowIfNull(service);
        Guid? nodeId = null;
        int? version = null;
        foreach (var entry in service.Text)
        {
            // A malformed or empty identifier is skipped rather than failing the record; when a
            // key repeats, the last valid entry wins.
            if (entry.StartsWith(NodeKey, StringComparison.Ordinal) &&
                Guid.TryParseExact(entry[NodeKey.Length..], "D", out var parsed) && parsed != Guid.Empty)
            {
                nodeId = parsed;
            }
            else if (entry.StartsWith(VersionKey, StringComparison.Ordinal) &&
                int.TryParse(entry[VersionKey.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsedVersion))
            {
                version = parsedVersion;
            }
        }
        // The fingerprint entry is not read here; a record without an identifier or version 1, or
        // naming this node, yields no candidate.
        if (nodeId is not { } id || id == localNodeId || version != 1)
        {
            return null;
        }
        var endpoint = new MeshStaticEndpoint(service.Address, service.Port);
        // An address or port that does not form a well-formed endpoint drops the record.
        return endpoint.IsWellFormed ? (id, endpoint) : null;
    }
}
