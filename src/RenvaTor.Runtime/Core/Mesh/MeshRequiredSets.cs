using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// Required Sets' mutual-readiness start replay (mesh.md §5; formal/IMPL.md §4.8): a
/// canonical ordering by stable Node ID with each member's enrolled certificate
/// fingerprint, and a digest over that ordering — every observer of the same
/// membership computes the same order and the same digest.
/// </summary>
/// <remarks>
/// TLA+ counterpart: none — a derived sort + digest over an already-modeled
/// membership set (formal/IMPL.md §4.8's expected TLA of "(none)").
/// </remarks>
internal static class MeshRequiredSets
{
    /// <summary>
    /// Canonical ordering for mutual readiness replay (mesh.md §5): enrolled members
    /// sorted by their stable Node ID. Membership for this purpose is enrolled-only
    /// — hardware identity exists only for enrolled members, so no
    /// observed-but-unenrolled member's identity is ever part of this ordering. One
    /// entry per Node ID: a duplicate is never a second identity, so a repeated
    /// member keeps its first occurrence only.
    /// </summary>
    internal static ImmutableArray<MeshRequiredMember> Canonical(IEnumerable<MeshRequiredMember> members)
        => members.GroupBy(member => member.NodeId).Select(group => group.First()).OrderBy(member => member.NodeId).ToArray().ToImmutableArray();

    /// <summary>
    /// Stable digest over a Required Set's canonical ordering (mesh.md §5): each
    /// member's Node ID and certificate fingerprint only, in ID order — stable
    /// across observers and across each observer's own asynchronous view of
    /// discovery, heartbeat, and commit progress (those are excluded precisely
    /// because they are asynchronous). Lowercase hex SHA-256 over
    /// <c>"{nodeId}:{fingerprint}\n"</c> lines; Core is framework-only (PLATFORM) and
    /// <c>System.Security.Cryptography</c> is part of every platform's .NET
    /// runtime.
    /// </summary>
    internal static string Digest(ImmutableArray<MeshRequiredMember> set)
    {
        // The digest is built over Canonical(set) and not over the set as passed, so observers
        // holding the same members in a different order, or with duplicates, hash the same text.
        var sb = new StringBuilder();
        foreach (var member in Canonical(set))
            sb.Append(member.NodeId.ToString("D", System.Globalization.CultureInfo.InvariantCulture))
              .Append(':')
              .Append(member.CertificateFingerprint)
              .Append('\n');
        // ASCII is enough for the id part, because the "D" format is only hex digits and hyphens.
        // Any non-ASCII character in a fingerprint becomes '?', so two fingerprints differing only
        // in such characters would hash alike. For example, a two-member set hashes two lines,
        // each of the form id, colon, fingerprint, newline, including a trailing newline after the
        // last line.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(sb.ToString())));
    }
}
