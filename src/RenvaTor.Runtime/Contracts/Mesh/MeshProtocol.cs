/*
 * Defines the mesh message records and the roster they carry. Each message exposes a static Kind
 * string and an IsWellFormed check. Roster validity cascades: the update checks its roster, the
 * roster checks each member, and each member checks its node identity and capability.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

public sealed record MeshHeartbeat(long Beat, Guid? PrimaryNodeId, long RosterVersion, long CapabilityRevision) : IMeshMessage
{
    public static string Kind => "heartbeat";

    /// <summary>
    /// PrimaryNodeId may be null but not Guid.Empty. A beat of 0 is rejected, while both versions
    /// may be 0.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Beat >= 1 && PrimaryNodeId != Guid.Empty
        && RosterVersion >= 0 && CapabilityRevision >= 0;
}

public sealed record MeshGoodbye(string Reason) : IMeshMessage
{
    public static string Kind => "goodbye";

    [JsonIgnore]
    public bool IsWellFormed => MeshProtocol.IsToken(Reason);
}

public sealed record MeshNoOp(Guid Token) : IMeshMessage
{
    public static string Kind => "no_op";

    [JsonIgnore]
    public bool IsWellFormed => Token != Guid.Empty;
}

public static class MeshLiveness
{
    public const string Alive = "alive";
    public const string Lost = "lost";
    public const string Left = "left";

    /// <summary>
    /// The match is exact and case-sensitive, so "Alive" is not known.
    /// </summary>
    public static bool IsKnown(string value) => value is Alive or Lost or Left;
}

public sealed record MeshMember(MeshNodeIdentity Node, string Liveness, long Beat, long CapabilityRevision,
    MeshNodeCapability Capability)
{
    /// <summary>
    /// A missing capability is allowed only when its revision is 0. When a capability is present,
    /// any non-negative revision passes.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Node is not null && Node.IsValid && MeshLiveness.IsKnown(Liveness)
        && Beat >= 0 && CapabilityRevision >= 0 && (Capability is null
            ? CapabilityRevision == 0 : Capability.IsWellFormed);
}

public sealed record MeshRoster(long Version, Guid? PrimaryNodeId, ImmutableArray<MeshMember> Members)
{
    public const int MaximumMembers = 256;

    /// <summary>
    /// A default array is rejected before Length is read. The last test rejects duplicate node ids:
    /// with ids A, A, B, Distinct gives 2 against a length of 3.
    /// </summary>
    [JsonIgnore]
    public bool IsWellFormed => Version >= 1 && PrimaryNodeId != Guid.Empty
        && !Members.IsDefault && Members.Length <= MaximumMembers
        && Members.All(member => member is not null && member.IsWellFormed)
        && Members.Select(member => member.Node.NodeId).Distinct().Count() == Members.Length;
}

public sealed record MeshRosterUpdate(MeshRoster Roster) : IMeshMessage
{
    public static string Kind => "roster";

    [JsonIgnore]
    public bool IsWellFormed => Roster is not null && Roster.IsWellFormed;
}
