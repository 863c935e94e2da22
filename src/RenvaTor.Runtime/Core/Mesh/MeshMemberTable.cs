using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// One node's answer to "who is on this trip": the members it has directly observed, what each one
/// is, whether it is still present, how long it can be relied upon, and what it can do.
///
/// <para>
/// This is mesh design section 9.1.1, and the member list is what every later section consumes:
/// placement reads which members are alive and competent, presentation reads which of them hold the
/// clock, recovery reads which are gone, and the virtual fabric reads which nodes exist. None of
/// those consumers repeats the presence rule -- they read the members from here, so "alive" has one
/// meaning across the mesh.
/// </para>
///
/// <para>
/// Three properties, each carrying the failure it prevents:
/// </para>
///
/// <para>
/// <b>Presence comes from heartbeats this node received itself</b> (section 6.4 conclusion 1).
/// There is no operation here for told-by-a-peer presence, and no action
/// returns one from any other node. Were there one, a member this node could not reach would stay
/// listed, placement would target it, and the trip would hang -- a wrong answer delivered at full
/// confidence, which is exactly the trouble with heartbeats that never arrive.
/// </para>
///
/// <para>
/// <b>One member per NodeId</b>, and when a node restarts under a new incarnation the old one is put
/// to <c>lost</c> immediately rather than joined beside it. Were restart a "new member", the dead
/// incarnation would sit in the list until the timeout ran down, and during that time it would be
/// the preferred target of the node about to replace it.
/// </para>
///
/// <para>
/// <b>A stale heartbeat cannot undo a newer fact</b>, and one that repeats a beat already seen is
/// dropped, so that a late datagram does not rewrite a member back to alive behind whatever removed
/// it.
/// </para>
///
/// <para>
/// Every operation evaluates time once, under the lock, and hands the caller back only data
/// (the governor and administration consumers read the same time driver).
/// </para>
/// </summary>
internal sealed class MeshMemberTable
{
    /// <summary>
    /// How many retired incarnations the table remembers per node so that a late datagram from one
    /// that has restarted cannot repopulate it. Bounded on purpose: it names incarnations this node
    /// has actually seen die, not every incarnation there has ever been (section 6.3.2).
    /// </summary>
    internal const int RetiredIncarnationsPerNode = 8;

    /// <summary>
    /// Set once in the constructor and compared against every incoming node id so this node never
    /// becomes a member of its own table.
    /// </summary>
    private readonly Guid localNodeId;
    private readonly MeshTimingOptions timing;
    /// <summary>
    /// Guards every read and write of entries and of the mutable fields inside each Entry; none of
    /// them may be touched outside this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<Guid, Entry> entries = new();

    internal MeshMemberTable(Guid localNodeId, MeshTimingOptions timing)
    {
        if (localNodeId == Guid.Empty)
        {
            throw new ArgumentException("A mesh member table needs its own node id.", nameof(localNodeId));
        }

        this.localNodeId = localNodeId;
        // Validated() runs here, before the table is usable, so Prune can compare elapsed time
        // against NodeTimeout without checking it again.
        this.timing = (timing ?? throw new ArgumentNullException(nameof(timing))).Validated();
    }

    /// <summary>
    /// Folds in one validated heartbeat and reports what changed.
    /// </summary>
    internal MeshMemberChange ObserveHeartbeat(MeshNodeIdentity node, long beat, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(node);
        // Beat counts from 1: a new entry stores the first beat as is, and the later beat <=
        // entry.Beat test only works if a real beat is never zero or negative.
        if (!node.IsValid || beat < 1)
        {
            throw new ArgumentException("mesh_message_malformed", nameof(node));
        }

        // This node is not a member of its own table. Callers use Self to mean "nothing learned",
        // which is the only honest answer about the node's own presence.
        if (node.NodeId == localNodeId)
        {
            return MeshMemberChange.Self;
        }

        lock (gate)
        {
            // The first heartbeat from an unseen NodeId is the only path that creates an entry;
            // capability and goodbye never add one.
            if (!entries.TryGetValue(node.NodeId, out var entry))
            {
                entries[node.NodeId] = new Entry(node, beat, now);
                return MeshMemberChange.Joined;
            }

            if (entry.Node.Incarnation != node.Incarnation)
            {
                // A new incarnation under the same NodeId is a restart, not a second member: the
                // dead incarnation is gone now, not after the timeout, so it cannot sit in the list
                // claiming to be alive in the meantime.
                if (entry.Retired.Contains(node.Incarnation))
                {
                    return MeshMemberChange.Stale;
                }

                // The queue keeps at most 8 retired incarnations, oldest dropped first. After a
                // ninth restart, a datagram from the earliest incarnation is no longer recognised
                // and is treated as another restart.
                entry.Retired.Enqueue(entry.Node.Incarnation);
                while (entry.Retired.Count > RetiredIncarnationsPerNode)
                {
                    entry.Retired.Dequeue();
                }

                entry.Node = node;
                // The beat count belongs to the incarnation, so it is reset to the new
                // incarnation's value even when that value is lower than the old one.
                entry.Beat = beat;
                entry.LastSeen = now;
                entry.Liveness = "alive";

                // A restarted node re-advertises: whatever it had means nothing now.
                entry.CapabilityRevision = 0;
                entry.Capability = null;
                return MeshMemberChange.Restarted;
            }

            // A beat equal to the stored one counts as a repeat, so a duplicated datagram never
            // refreshes LastSeen or extends the timeout.
            if (beat <= entry.Beat)
            {
                // A heartbeat that repeats or predates what this node has cannot be a fresher fact,
                // and accepting it anyway would let the order of datagrams in the air decide what
                // the member says.
                return MeshMemberChange.Stale;
            }

            // Must be read before Liveness is overwritten; a left or lost member heard again
            // reports Reappeared, not Refreshed.
            var wasAlive = entry.Liveness == "alive";
            entry.Node = node;
            entry.Beat = beat;
            entry.LastSeen = now;
            entry.Liveness = "alive";

            return wasAlive ? MeshMemberChange.Refreshed : MeshMemberChange.Reappeared;
        }
    }

    /// <summary>
    /// Folds in a capability advertisement the table is entitled to believe (section 9.1.2 -- the
    /// entitlement is checked before this is reached, not here, because a table holds no keys).
    ///
    /// <para>
    /// Only ever <em>from the node itself</em>. There is no operation for a peer to say what another
    /// node can do, and the absence is the point: advertisements travel by announcement, never by
    /// gossip, so this member table has nothing to suppress, rate-limit, or get wrong about a node
    /// it cannot hear directly.
    /// </para>
    /// </summary>
    internal MeshMemberChange ObserveCapability(
        MeshNodeIdentity node,
        MeshCapabilityAdvertisement advertisement)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(advertisement);
        if (!advertisement.IsWellFormed)
        {
            throw new ArgumentException("mesh_message_malformed", nameof(advertisement));
        }

        if (node.NodeId == localNodeId)
        {
            return MeshMemberChange.Self;
        }

        lock (gate)
        {
            if (!entries.TryGetValue(node.NodeId, out var entry))
            {
                // No entry to hang it on: the node has not been heard from and the advertisement
                // must not create one on its own -- that would make capability a route to membership
                // this node never observed (section 6.3.2).
                return MeshMemberChange.Unknown;
            }

            // Revision must be strictly higher than the stored one. The stored value goes back to
            // 0 on restart, so a new incarnation's first advertisement with revision 1 or higher
            // is accepted.
            if (entry.Node.Incarnation != node.Incarnation
                || advertisement.Revision <= entry.CapabilityRevision)
            {
                return MeshMemberChange.Stale;
            }

            entry.CapabilityRevision = advertisement.Revision;
            entry.Capability = advertisement.Capability;
            return MeshMemberChange.Refreshed;
        }
    }

    /// <summary>
    /// A member leaving cleanly (section 7.4). <c>left</c> is recorded as its own state, because a
    /// node that announced an orderly departure is not a node that failed, and the difference is
    /// what lets the coordinator wait briefly for a playback handover before invoking recovery.
    /// </summary>
    internal MeshMemberChange ObserveGoodbye(MeshNodeIdentity node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (node.NodeId == localNodeId)
        {
            return MeshMemberChange.Self;
        }

        lock (gate)
        {
            if (!entries.TryGetValue(node.NodeId, out var entry))
            {
                return MeshMemberChange.Unknown;
            }

            // A repeated goodbye is Stale so it is reported once. A goodbye for a lost member
            // still moves it to left, because only left is tested here.
            if (entry.Node.Incarnation != node.Incarnation || entry.Liveness == "left")
            {
                return MeshMemberChange.Stale;
            }

            entry.Liveness = "left";
            return MeshMemberChange.Left;
        }
    }

    /// <summary>
    /// Puts every member that is past its timeout to <c>lost</c> and returns what was lost, so the
    /// caller can invoke recovery (section 9.6).
    ///
    /// <para>
    /// A left or already-lost member is not reported again: a goodbye that recovery would then also
    /// fail on is the same work twice.
    /// </para>
    /// </summary>
    internal ImmutableArray<MeshMemberLoss> Prune(DateTimeOffset now)
    {
        lock (gate)
        {
            var lost = ImmutableArray.CreateBuilder<MeshMemberLoss>();
            // Ordered by NodeId so that losses come back in the same order for the same state,
            // whatever the dictionary's internal order.
            foreach (var entry in entries.Values.OrderBy(entry => entry.Node.NodeId))
            {
                // Only alive members can time out, so each loss is reported once; a later
                // heartbeat makes the member alive again and it can be lost again.
                if (entry.Liveness != "alive")
                {
                    continue;
                }

                // The timeout is exceeded only when the gap is strictly greater: with a 5 s
                // NodeTimeout, a member last seen exactly 5 s ago is still alive.
                if (now - entry.LastSeen <= timing.NodeTimeout)
                {
                    continue;
                }

                entry.Liveness = "lost";
                lost.Add(new MeshMemberLoss(entry.Node, entry.LastSeen, "mesh_node_timed_out"));
            }

            return lost.ToImmutable();
        }
    }

    /// <summary>
    /// A snapshot of every member this node has seen, alive or otherwise.
    /// </summary>
    internal ImmutableArray<MeshMember> Snapshot()
    {
        lock (gate)
        {
            // The copy is built inside the lock, so callers get immutable rows and never a live
            // Entry.
            return [.. entries
                .OrderBy(entry => entry.Value.Node.NodeId)
                .Select(entry => new MeshMember(
                    entry.Value.Node,
                    entry.Value.Liveness,
                    entry.Value.Beat,
                    entry.Value.CapabilityRevision,
                    entry.Value.Capability))];
        }
    }

    internal bool IsAlive(Guid nodeId)
    {
        lock (gate)
        {
            // An unknown node and a left or lost node both give false.
            return entries.TryGetValue(nodeId, out var entry) && entry.Liveness == "alive";
        }
    }

    internal DateTimeOffset? LastSeen(Guid nodeId)
    {
        lock (gate)
        {
            // A left or lost member still has a LastSeen; only a node never heard from returns
            // null.
            return entries.TryGetValue(nodeId, out var entry) ? entry.LastSeen : null;
        }
    }

    private sealed class Entry
    {
        public Entry(MeshNodeIdentity node, long beat, DateTimeOffset lastSeen)
        {
            Node = node;
            Beat = beat;
            LastSeen = lastSeen;
            Liveness = "alive";
            Retired = new Queue<Guid>();
        }

        internal MeshNodeIdentity Node;
        internal long Beat;
        internal DateTimeOffset LastSeen;
        internal string Liveness;
        internal long CapabilityRevision;
        internal MeshNodeCapability? Capability;
        /// <summary>
        /// Readonly so that the retired set survives every restart of the same NodeId along with
        /// the entry.
        /// </summary>
        internal readonly Queue<Guid> Retired;
    }
}
