using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// One node's row in a control server's record of the mesh: what the
/// console needs to draw it, and nothing it does not. The fields are not mesh semantics any more
/// than <see cref="MeshPlaybackSignal"/> is -- the registry reports what its sidecar announced and
/// lets the coordinator decide which row is authoritative.
/// </summary>
internal sealed record MeshRegistryNode(
    Guid NodeId,
    string MachineName,
    string Liveness,
    bool IsPrimary,
    bool IsClockMaster,
    double? CpuScore,
    bool HasHardware);

/// <summary>
/// What a mesh's coordinator last reported about itself: which layout it was disciplining, who its
/// rivals were, and every member it had observed -- so that losing the coordinator's own process
/// does not take the operator's picture of the trip with it. This is the record
/// <c>SystemStatus.MeshStatus</c> was built to carry at snapshot time but never could, because the
/// sidecar has no snapshot queries to answer with.
///
/// <para>
/// What is kept and what is deliberately not: the report identifies a node by
/// <c>(NodeId, Incarnation)</c>, but the table keys members by <see cref="Guid"/> alone (its
/// restart rule, documented on <c>MeshMemberTable.ObserveHeartbeat</c>) and the console joins
/// <c>PeerId</c> to nothing today. Carrying the dead incarnation would be a temporal inconsistency
/// with no reader, so the stored shape keeps only what survives a remount.
/// </para>
/// </summary>
internal sealed record MeshRegistryReport(
    Guid MeshSessionId,
    Guid? LayoutId,
    Guid PrimaryNodeId,
    long Term,
    Guid? LeaderNodeId,
    bool Ended,
    DateTimeOffset ReportedAtUtc,
    ImmutableArray<MeshRegistryNode> Nodes)
{
    /// <summary>Mirrors the bus's own cap: a report longer than this is the same malformed fact.</summary>
    internal const int MaximumMachineNameLength = 100;

    /// <summary>
    /// Everything about the report except its timestamp, in a stable order, as a comparable
    /// string. The sidecar uses it to refuse writes identical to what is already stored: the
    /// primary re-announces its group unchanged on a cadence (see the group heartbeat invariant in
    /// <c>MeshCoordinatorNode.Elect</c>), and without this filter every one of those would be a
    /// dirty write and an audit line -- noise that buries the transitions the audit exists for.
    /// Sorting by node is the same discipline <c>Snapshot</c> uses, and for the same reason: two
    /// nodes disagreeing about member order must not look like two different memberships.
    /// </summary>
    internal string Shape
    {
        get
        {
            var builder = new StringBuilder();
            // "N" format and InvariantCulture keep the string the same on every machine and
            // culture, so identical reports always compare equal.
            builder.Append(MeshSessionId.ToString("N"))
                .Append('|')
                .Append(LayoutId?.ToString("N"))
                .Append('|')
                .Append(PrimaryNodeId.ToString("N"))
                .Append('|')
                .Append(Term.ToString(CultureInfo.InvariantCulture))
                .Append('|')
                .Append(LeaderNodeId?.ToString("N"))
                .Append('|')
                .Append(Ended);
            // Ordering by NodeId means the same members listed in a different order give the same
            // shape and are not stored as a change.
            foreach (var node in Nodes.OrderBy(node => node.NodeId))
            {
                // CpuScore and IsPrimary are left out, so a report that differs only in those
                // fields counts as identical and the write is refused.
                builder.Append(';')
                    .Append(node.NodeId.ToString("N"))
                    .Append(':')
                    .Append(node.Liveness)
                    .Append(':')
                    .Append(node.HasHardware)
                    .Append(':')
                    .Append(node.IsClockMaster)
                    .Append(':')
                    .Append(node.MachineName);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Caps the machine name the way the bus caps every other stored string: a field over its
    /// limit is a malformed fact, and the bus trims it rather than either dropping a whole node's
    /// row or lying about it to the console. Shared rather than duplicated so the sidecar and the
    /// payload validation can never disagree about what a valid report is.
    /// </summary>
    internal static string MachineName(string name) =>
        name.Length > MaximumMachineNameLength
            ? name[..MaximumMachineNameLength].TrimEnd()
            : name;
}
