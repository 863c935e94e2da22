using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// A member the table has just put to <c>lost</c>: who it was, when it was last heard from, and why.
/// </summary>
internal sealed record MeshMemberLoss(
    MeshNodeIdentity Node,
    DateTimeOffset LastSeenUtc,
    string Reason);
