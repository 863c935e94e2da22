using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The workload families the mesh plans, each with the traits the placement is decided on.
/// </summary>
internal sealed record MeshWorkloadTraits(
    string Workload,
    string Category,
    MeshPlacementConstraints Constraints,
    bool Singleton,
    bool Stateful);

/// <summary>The workload families one primary plans for, and the rules its plan is checked against.</summary>
internal static class MeshWorkloadCatalog
{
    /// <summary>Every workload the mesh can place, in the order a plan reports them.</summary>
    internal static ImmutableArray<MeshWorkloadTraits> All { get; } =
    [
        new("sim_engine", "sequencer", MeshPlacementConstraints.None, Singleton: true, Stateful: true),
        new("dispatcher", "presentation", MeshPlacementConstraints.Display, Singleton: false, Stateful: false),
        new("audio_engine", "compute", MeshPlacementConstraints.None, Singleton: false, Stateful: true),
        new("data_sync", "compute", MeshPlacementConstraints.SessionAuthority | MeshPlacementConstraints.CloudReachability, Singleton: false, Stateful: true),
        new("camera_feed", "compute", MeshPlacementConstraints.None, Singleton: false, Stateful: false),
        new("micro_node_broker", "compute", MeshPlacementConstraints.SessionAuthority, Singleton: true, Stateful: false),
    ];

    internal static MeshWorkloadTraits? Find(string workload) =>
        All.FirstOrDefault(traits => string.Equals(traits.Workload, workload, StringComparison.Ordinal));
}

/// <summary>What one member is known to be willing to do, for planning.</summary>
/// <param name="Authenticated">
/// Whether the channel the member is reachable on authenticated it as <see cref="NodeId"/> — a
/// handshake the mesh accepted, never a claim inside a message.
/// </param>
/// <param name="Capability">What it last reported of itself; <see langword="null"/> until it has.</param>
/// <param name="HasSessionTenure">Whether it holds the session's current authority tenure.</param>
internal sealed record MeshPlanCandidate(
    Guid NodeId,
    bool Authenticated,
    MeshNodeCapability? Capability,
    bool HasSessionTenure)
{
    internal NodeWorkloadCandidate AsNodeCandidate() => new(
        NodeId,
        Capability?.CpuScore is not null,
        Capability?.CpuScore ?? 0,
        Capability?.GpuScore ?? 0,
        Capability?.MemoryMb ?? 0,
        Capability?.NetworkLatencyMs,
        Capability?.HasHardware ?? false);
}

/// <summary>What a Plan is decided with.</summary>
/// <param name="Tier">One of <c>Auto</c>, <c>Guided</c> or <c>Expert</c>.</param>
/// <param name="Pins">Honoured only at the <c>Expert</c> tier.</param>
/// <param name="NodeRoles">The role each node announced itself with.</param>
/// <param name="WorkloadRoles">
/// The role a workload is specified to run on, consulted at the <c>Guided</c> tier.
/// A family with no entry is open to every capable member.
/// </param>
internal sealed record MeshPlanConfiguration(
    string Tier,
    ImmutableDictionary<string, Guid> Pins,
    ImmutableDictionary<Guid, string> NodeRoles,
    ImmutableDictionary<string, string> WorkloadRoles)
{
    internal static MeshPlanConfiguration Auto { get; } = new(
        "Auto",
        ImmutableDictionary<string, Guid>.Empty,
        ImmutableDictionary<Guid, string>.Empty,
        ImmutableDictionary<string, string>.Empty);
}

/// <summary>
/// Chooses where the mesh placed each workload — the one place that decision is made.
/// </summary>
/// <remarks>
/// <para>
/// With no quorum a singleton is <i>withheld</i> (<c>no_quorum</c>), never guessed between two
/// primaries.
/// </para>
/// <para>
/// Every capable member is ranked by <see cref="NodeWorkloadPlanner"/> for the workload's
/// category; the least-loaded one is chosen, the ranking breaking ties.
/// </para>
/// </remarks>
internal static class MeshWorkloadPlanner
{
    /// <summary>
    /// Plans one primary's view of its members.
    /// </summary>
    /// <param name="members">
    /// Who the caller believes willing to take part. A member that is not in this list is
    /// unknown, not assumed.
    /// </param>
    /// <param name="primaryNodeId">The node the session's current tenure names.</param>
    /// <param name="quorumHeld">Whether a strict majority of members is reachable right now.</param>
    internal static MeshWorkloadAssignment Plan(
        MeshPlanConfiguration configuration,
        IReadOnlyList<MeshPlanCandidate> members,
        Guid primaryNodeId,
        bool quorumHeld,
        Guid sessionId,
        long authorityGeneration,
        long generation)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(members);
        if (!MeshWorkloads.IsTier(configuration.Tier))
        {
            throw new ArgumentException("mesh_message_malformed", nameof(configuration));
        }
        if (primaryNodeId == Guid.Empty || sessionId == Guid.Empty || authorityGeneration < 1 || generation < 1)
        {
            throw new ArgumentException("mesh_message_malformed");
        }
        if (members.Select(member => member.NodeId).Distinct().Count() != members.Count)
        {
            throw new ArgumentException("A node appears twice among the plan's members.", nameof(members));
        }

        // Every member starts with no placements; the count rises only for workloads actually
        // placed, so load reflects this plan alone.
        var load = members.ToDictionary(member => member.NodeId, _ => 0);
        var entries = ImmutableArray.CreateBuilder<MeshWorkloadAssignmentEntry>(MeshWorkloadCatalog.All.Length);

        foreach (var workload in MeshWorkloadCatalog.All)
        {
            // Pins are consulted only at the Expert tier; at other tiers a pinned family is placed
            // as if unpinned.
            if (configuration.Tier == "Expert"
                && configuration.Pins.TryGetValue(workload.Workload, out var pinned))
            {
                var target = members.FirstOrDefault(member => member.NodeId == pinned);
                // A pin is never redirected: an absent or incapable pinned node leaves the family
                // unplaced rather than falling back to ranking.
                var reason = target is null
                    ? "pinned_node_absent"
                    : !IsNodeCapable(workload, target, primaryNodeId)
                        ? "pinned_node_incapable"
                        : workload.Singleton && !quorumHeld
                            ? "no_quorum"
                            : "placed";
                if (reason == "placed")
                {
                    // Only a placement that succeeded counts against the node, so a refused pin
                    // leaves its load untouched.
                    load[pinned]++;
                }
                entries.Add(new MeshWorkloadAssignmentEntry(
                    workload.Workload, workload.Category, reason == "placed" ? pinned : null, Pinned: true, reason));
                continue;
            }

            // Withheld before any candidate is considered, so two primaries without quorum never
            // both place the same singleton.
            if (workload.Singleton && !quorumHeld)
            {
                entries.Add(new MeshWorkloadAssignmentEntry(
                    workload.Workload, workload.Category, Node: null, Pinned: false, "no_quorum"));
                continue;
            }

            // Capability is checked before the Guided role filter; at Auto and Expert the role
            // filter is skipped entirely.
            var viable = members
                .Where(member => IsNodeCapable(workload, member, primaryNodeId)
                    && (configuration.Tier != "Guided" || RoleMatches(configuration, workload.Workload, member.NodeId)))
                .ToList();
            if (viable.Count == 0)
            {
                entries.Add(new MeshWorkloadAssignmentEntry(
                    workload.Workload, workload.Category, Node: null, Pinned: false, "no_capable_node"));
                continue;
            }

            // The stable OrderBy keeps the ranking's order within equal load, so the ranking only
            // breaks ties; with loads 1 and 0 the less-ranked node holding 0 is chosen.
            var chosen = NodeWorkloadPlanner
                .Order(viable.Select(member => member.AsNodeCandidate()), workload.Category)
                .OrderBy(candidate => load[candidate.NodeId])
                .First();
            // Counting here spreads later families; after sim_engine lands on the primary,
            // dispatcher prefers another node with zero load.
            load[chosen.NodeId]++;
            entries.Add(new MeshWorkloadAssignmentEntry(
                workload.Workload, workload.Category, chosen.NodeId, Pinned: false, "placed"));
        }

        // MoveToImmutable requires the builder to hold exactly its capacity, one entry per
        // catalogued workload, which every branch above adds.
        return new MeshWorkloadAssignment(
            generation, sessionId, authorityGeneration, primaryNodeId, configuration.Tier, entries.MoveToImmutable());
    }

    /// <summary>
    /// Whether one node may be placed <paramref name="workload"/> — the eligibility every
    /// placement, discovered or pinned, is checked against.
    /// </summary>
    internal static bool IsNodeCapable(MeshWorkloadTraits workload, MeshPlanCandidate member, Guid primaryNodeId)
    {
        ArgumentNullException.ThrowIfNull(workload);
        ArgumentNullException.ThrowIfNull(member);
        // An unauthenticated member is never eligible, whatever capability it reported.
        if (member.NodeId == Guid.Empty || !member.Authenticated)
        {
            return false;
        }
        var capability = member.Capability;
        // An unknown category is never placeable, so a new category must be added here before it
        // can be planned.
        var kindOk = workload.Category switch
        {
            "sequencer" => member.NodeId == primaryNodeId,
            "hardware_io" => capability?.HasHardware ?? false,
            "ai" or "presentation" or "compute" => true,
            _ => false,
        };
        if (!kindOk)
        {
            return false;
        }
        // SessionAuthority needs both to be the primary and to hold the current tenure; being
        // named primary alone is not enough.
        if (workload.Constraints.HasFlag(MeshPlacementConstraints.SessionAuthority)
            && (member.NodeId != primaryNodeId || !member.HasSessionTenure))
        {
            return false;
        }
        if (workload.Constraints.HasFlag(MeshPlacementConstraints.CloudReachability)
            && capability?.CanReachCloud != true)
        {
            return false;
        }
        return !workload.Constraints.HasFlag(MeshPlacementConstraints.Display)
            || capability?.GpuScore is > 0;
    }

    /// <summary>Guided only narrows: a <c>target_role</c> on a member outside it makes it ineligible.</summary>
    private static bool RoleMatches(MeshPlanConfiguration configuration, string workload, Guid nodeId)
    {
        // A missing or empty role leaves the family open to every member.
        if (!configuration.WorkloadRoles.TryGetValue(workload, out var role) || string.IsNullOrEmpty(role))
        {
            return true;
        }
        // A member with no announced role never matches a specified role; the comparison ignores
        // case.
        return configuration.NodeRoles.TryGetValue(nodeId, out var held)
            && string.Equals(held, role, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One past the highest a node has acted under — the order a plan is ranked by.</summary>
    internal static long NextGeneration(long highestObserved) =>
        checked(Math.Max(0, highestObserved) + 1);

    /// <summary>
    /// Whether an assignment is still true on one node: not superseded either by a later
    /// primary leadership (promotion) or by a rebooted seat asserting a new session.
    /// </summary>
    internal static bool IsCurrent(MeshWorkloadAssignment plan, Guid sessionId, long authorityGeneration, out string? staleReason)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A malformed plan is reported as superseded by session, the same as one from another
        // session.
        if (!plan.IsWellFormed || plan.SessionId != sessionId)
        {
            staleReason = "plan_superseded_by_session";
            return false;
        }
        if (plan.AuthorityGeneration != authorityGeneration)
        {
            staleReason = "plan_superseded_by_authority";
            return false;
        }
        staleReason = null;
        return true;
    }

    /// <summary>
    /// Whether a member should replace its held assignment with <paramref name="incoming"/> —
    /// the acceptance rule a member runs on every plan it is shown.
    /// </summary>
    /// <remarks>
    /// Idempotent: the same plan again is not a newer plan, so a re-sent one is ignored rather
    /// than re-applied.
    /// </remarks>
    internal static bool Supersedes(
        MeshWorkloadAssignment incoming,
        Guid sender,
        MeshWorkloadAssignment? accepted,
        Guid followedPrimary,
        Guid sessionId,
        long authorityGeneration,
        out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(incoming);
        // Both the transport sender and the plan's own author must be the followed primary; a
        // relayed plan is refused.
        if (sender != followedPrimary || incoming.PrimaryNodeId != sender)
        {
            refusal = "mesh_author_refused";
            return false;
        }
        if (!IsCurrent(incoming, sessionId, authorityGeneration, out refusal))
        {
            return false;
        }
        // A plan must carry every catalogued family, each under its own category.
        if (MeshWorkloadCatalog.All.Any(workload =>
            {
                var entry = incoming.Find(workload.Workload);
                return entry is null || entry.Category != workload.Category;
            }))
        {
            refusal = "mesh_message_malformed";
            return false;
        }
        // Generation is compared only within the same session and authority tenure; a plan under a
        // new tenure replaces the held one even with a lower generation.
        if (accepted is not null
            && accepted.SessionId == incoming.SessionId
            && accepted.AuthorityGeneration == incoming.AuthorityGeneration
            && incoming.Generation <= accepted.Generation)
        {
            refusal = "mesh_assignment_stale_generation";
            return false;
        }
        refusal = null;
        return true;
    }
}
