/*
 * Keeps the set of enrolled mesh peers, keyed by node id, together with revocation tombstones
 * indexed both by node id and by fingerprint. Every member that reads or changes state takes the
 * same lock. A peer counts as trusted only if its enrolled fingerprint matches and neither its id
 * nor its fingerprint is tombstoned. Enrollment and new revocations raise Changed after the lock
 * is released. Capture produces a sorted snapshot for persistence, and Status turns that snapshot
 * into peer rows.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// One enrolled peer, with the certificate pinned for its fingerprint.
/// </summary>
internal sealed record MeshTrustRecord(
    Guid NodeId,
    string NodeName,
    byte[] NodeCertificate,
    string Fingerprint,
    string Source,
    DateTimeOffset EnrolledAtUtc,
    Guid? OrganizationId,
    Guid? LayoutId);

/// <summary>
/// A tombstone that blocks both the node id and the fingerprint.
/// </summary>
internal sealed record MeshRevocation(Guid NodeId, string Fingerprint, DateTimeOffset RevokedAtUtc);

internal sealed class MeshTrustStore
{
    /// <summary>
    /// Only AcceptsGossip enforces this limit; Revoke adds tombstones without it.
    /// </summary>
    internal const int MaximumRevocations = 4096;
    private readonly object gate = new();
    private readonly Dictionary<Guid, MeshTrustRecord> records = [];
    /// <summary>
    /// A revocation is filed under each of its two keys, so one key can point at a different
    /// revocation than the other.
    /// </summary>
    private readonly Dictionary<string, MeshRevocation> revokedKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, MeshRevocation> revokedNodes = [];
    /// <summary>
    /// Invoked outside the lock, so a handler may call back into the store.
    /// </summary>
    internal Action? Changed { get; set; }

    /// <summary>
    /// Revocations are loaded first so that any stored record already tombstoned by id or
    /// fingerprint is dropped. If two records share a node id, the later one wins.
    /// </summary>
    internal MeshTrustStore(IEnumerable<MeshTrustRecord> records, IEnumerable<MeshRevocation> revocations)
    {
        foreach (var revocation in revocations)
            Tombstone(revocation);
        foreach (var record in records)
            if (!IsRevokedLocked(record.NodeId, record.Fingerprint))
                this.records[record.NodeId] = record;
    }

    internal bool IsTrusted(Guid nodeId, string fingerprint)
    {
        lock (gate)
            return records.TryGetValue(nodeId, out var record)
                && string.Equals(record.Fingerprint, fingerprint, StringComparison.Ordinal)
                && !IsRevokedLocked(nodeId, fingerprint);
    }

    internal bool IsRevoked(Guid nodeId, string fingerprint)
    {
        lock (gate)
            return IsRevokedLocked(nodeId, fingerprint);
    }

    internal byte[]? PinnedCertificate(Guid nodeId, string fingerprint)
    {
        lock (gate)
            return records.TryGetValue(nodeId, out var record)
                && string.Equals(record.Fingerprint, fingerprint, StringComparison.Ordinal)
                && !IsRevokedLocked(nodeId, fingerprint)
                ? record.NodeCertificate
                : null;
    }

    internal bool IsRevokedNode(Guid nodeId)
    {
        lock (gate)
            return revokedNodes.ContainsKey(nodeId);
    }

    private bool IsRevokedLocked(Guid nodeId, string fingerprint) =>
        revokedNodes.ContainsKey(nodeId) || revokedKeys.ContainsKey(fingerprint);

    /// <summary>
    /// Returns null on success or an error code. A revoked id or key is refused first. Re-enrolling
    /// the same fingerprint overwrites the stored record.
    /// </summary>
    internal string? Enroll(MeshTrustRecord record, bool mayReplace)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (gate)
        {
            if (IsRevokedLocked(record.NodeId, record.Fingerprint))
                return "mesh_peer_revoked";
            if (records.TryGetValue(record.NodeId, out var existing)
                && existing.Fingerprint != record.Fingerprint
                && !mayReplace)
                return "mesh_node_key_conflict";
            // A fingerprint may belong to only one node.
            if (records.Values.Any(other =>
                other.NodeId != record.NodeId
                && other.Fingerprint == record.Fingerprint))
                return "mesh_node_key_conflict";
            records[record.NodeId] = record;
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Sets known when the node is enrolled. A known node is accepted only if the gossiped
    /// fingerprint matches its own.
    /// </summary>
    internal bool AcceptsGossip(MeshRevocation revocation, out bool known)
    {
        lock (gate)
        {
            known = records.TryGetValue(revocation.NodeId, out var existing);
            if (known)
                return existing!.Fingerprint == revocation.Fingerprint;
            // Refuses gossip that would revoke the key of some other enrolled node.
            if (records.Values.Any(other => other.Fingerprint == revocation.Fingerprint))
                return false;
            // At 4096 revoked nodes, gossip for a new node is refused, while gossip for a node
            // that is already revoked still passes.
            return revokedNodes.Count < MaximumRevocations
                || revokedNodes.ContainsKey(revocation.NodeId);
        }
    }

    internal string? SourceOf(Guid nodeId)
    {
        lock (gate)
            return records.TryGetValue(nodeId, out var record) ? record.Source : null;
    }

    internal string? FingerprintOf(Guid nodeId)
    {
        lock (gate)
            return records.TryGetValue(nodeId, out var record) ? record.Fingerprint : null;
    }

    internal bool Revoke(MeshRevocation revocation)
    {
        ArgumentNullException.ThrowIfNull(revocation);
        var added = false;
        lock (gate)
        {
            // True when at least one of the two keys is new. Repeating a revocation returns false
            // and raises no Changed.
            added = !revokedNodes.ContainsKey(revocation.NodeId)
                || !revokedKeys.ContainsKey(revocation.Fingerprint);
            Tombstone(revocation);
            records.Remove(revocation.NodeId);
        }
        if (added)
            Changed?.Invoke();
        return added;
    }

    private void Tombstone(MeshRevocation revocation)
    {
        // TryAdd keeps the first revocation recorded for each key.
        revokedNodes.TryAdd(revocation.NodeId, revocation);
        revokedKeys.TryAdd(revocation.Fingerprint, revocation);
    }

    internal (ImmutableArray<MeshTrustRecord> Records, ImmutableArray<MeshRevocation> Revocations) Capture()
    {
        lock (gate)
            return ([.. records.Values.OrderBy(record => record.NodeId)],
                [.. revokedNodes.Values.Concat(revokedKeys.Values)
                    .Distinct()
                    .OrderBy(revocation => revocation.NodeId)
                    .ThenBy(revocation => revocation.Fingerprint, StringComparer.Ordinal)]);
    }

    internal ImmutableArray<MeshTrustedPeer> Status()
    {
        var (records, revocations) = Capture();
        var peers = new List<MeshTrustedPeer>();
        peers.AddRange(records.Select(record => new MeshTrustedPeer(
            record.NodeId, record.NodeName, record.Fingerprint, record.Source,
            record.EnrolledAtUtc, record.OrganizationId, record.LayoutId, false, null)));
        // One row per revoked node: the revocation with the lowest fingerprint, since Capture
        // sorts that way. Name and source are blank.
        peers.AddRange(revocations.GroupBy(revocation => revocation.NodeId)
            .Select(group => group.First())
            .Select(revocation => new MeshTrustedPeer(
                revocation.NodeId, "", revocation.Fingerprint, "",
                default, null, null, true, revocation.RevokedAtUtc)));
        return [.. peers];
    }
}
