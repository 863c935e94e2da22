using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// The one inbound request the mesh transport routes accept.
/// The LISTENER — never the caller — computes two things: the sender's CALLER IDENTITY
/// (the accepted connection's remote address at one of this node's LAN addresses, in the
/// same subnet) and the personal-trust gate's kind of relation to <paramref name="NodeId"/>
/// (PAIRED vs. IDENTITY_ONLY). This record therefore carries only the target node id.
/// A body may additionally carry a <c>PairingSecret</c> property, but this type IGNORES
/// unknown properties by design (added 2026-05-08): the secret travels a route
/// whose transport accepts any trusted subnet caller, and only the <b>listener</b> — never
/// the request — decides whether the caller identity may present one. Deserialising a
/// caller-supplied secret into this record would reintroduce exactly that coupling, so it
/// is deliberately not a member.
/// </summary>
public sealed record MeshRevokeRequest(Guid NodeId)
{
    /// <summary>
    /// Whether the request is well-formed: a revoke that names no node is rejected rather
    /// than deleting whatever row happens to match an empty id.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => NodeId != Guid.Empty;
}
