using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>A dispatcher's route request: no route ids, only what a human points at.</summary>
internal sealed class DispatcherClearanceResolver
{
    internal const string EndpointUnknown = "clearance_endpoint_unknown";
    internal const string SameEndpoint = "clearance_same_endpoint";
    internal const string NoWay = "clearance_no_way";

    /// <summary>Chains are short by intent.</summary>
    internal const int MaximumChain = 32;

    /// <summary>Only block occupancy is dispatcher's business. TVS and treadle excitation is not.</summary>
    private readonly FrozenSet<Guid> blocks;
    private readonly FrozenSet<Guid> signals;
    private readonly ImmutableArray<Route> routes;
    private readonly FrozenDictionary<Guid, ImmutableArray<Route>> byEntrance;

    /// <summary>All edges a node touches, both directions.</summary>
    private readonly FrozenDictionary<Guid, ImmutableArray<RuntimeGraphEdge>> incident;
    private readonly FrozenSet<Guid> undetected;
    private readonly RunToPathFinder finder;
    private readonly SignalIdentities identities;

    /// <summary>Routes come from the interlocking rows whose proceed plan was not refused and
    /// whose entrance and exit resolve to route ends. Given closed blocks replace the blocks
    /// a block-to-block run may not cross.</summary>
    internal DispatcherClearanceResolver(LayoutRuntimeDefinition definition, IReadOnlyDictionary<Guid, SignalRoutePlan> plans,
                                         IReadOnlySet<Guid>? closedBlocks = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(plans);
        blocks = definition.Blocks.Select(row => row.BlockId).ToFrozenSet();
        // When rows share an id, the first one wins. This keeps the frozen dictionaries from
        // throwing on duplicate keys.
        var nodes = definition.Nodes.GroupBy(row => row.Id).Select(group => group.First()).ToFrozenDictionary(group => group.Id);
        var edges = definition.Edges.GroupBy(row => row.Id).Select(group => group.First()).ToArray();
        incident = edges.SelectMany(edge => new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) }).GroupBy(pair => pair.Item1)
            .ToFrozenDictionary(group => group.Key, group => group.Select(pair => pair.edge).DistinctBy(edge => edge.Id).OrderBy(edge => edge.Id).ToImmutableArray());
        var facing = Facing(definition);
        identities = SignalIdentities.For(definition);
        var built = ImmutableArray.CreateBuilder<Route>();
        foreach (var interlocking in definition.SignalInterlockingRoutes)
        {
            if (!Guid.TryParse(interlocking.Id, out var interlockingId) || !plans.TryGetValue(interlockingId, out var plan) || plan.RefusalReason is not null)
            {
                continue;
            }

            // A route needs both ends to resolve to route-end keys and at least one ordered block.
            // Otherwise the chain search has nothing to match against.
            if (identities.KeyOfRouteEnd(interlocking.EntranceSignalId) is not { } entrance || identities.KeyOfRouteEnd(interlocking.ExitSignalId) is not { } exit || plan.OrderedBlocks.Count == 0)
            {
                continue;
            }

            // The ordered blocks are copied, so the route does not alias the plan's list.
            built.Add(new Route(interlockingId, entrance, exit, ImmutableCollectionsMarshal.AsImmutableArray(plan.OrderedBlocks.ToArray()),
                              Approach(identities.NodeOf(entrance), plan.Blocks, facing.GetValueOrDefault(entrance), nodes)));
        }

        routes = built.ToArray().OrderBy(route => route.Id).ToImmutableArray();
        byEntrance = routes.GroupBy(route => route.Entrance).ToFrozenDictionary(group => group.Key, group => group.ToImmutableArray());
        signals = routes.SelectMany(route => new[] { route.Entrance, route.Exit }).ToFrozenSet();
        undetected  = (closedBlocks?.ToFrozenSet()) is { } closed ? closed
                      : definition.Blocks.Where(row => row.Detection == BlockDetection.Undetected).Select(row => row.BlockId).ToFrozenSet();
        finder = new RunToPathFinder(definition, false);
    }

    internal bool IsEndpoint(Guid id) => blocks.Contains(id) || signals.Contains(Key(id));

    /// <summary>A route's approach blocks, by route id.</summary>
    internal IReadOnlySet<Guid> ApproachOf(Guid routeId) => routes.FirstOrDefault(route => route.Id == routeId)?.Approach ?? FrozenSet<Guid>.Empty;

    /// <summary>A signal mast collapses to its route-end key. A block, or an id with no
    /// mast behind it, keys to itself.</summary>
    internal Guid Key(Guid id) => blocks.Contains(id) ? id : identities.KeyOfMast(id) ?? id;

    /// <summary>Origin and destination may each be a signal or a block. A chain of routes is
    /// preferred; between two blocks a detected run is the fallback; otherwise the request
    /// is refused with a reason.</summary>
    internal DispatcherClearancePlan Resolve(Guid origin, Guid destination)
    {
        // Masts collapse to route-end keys before any check. Two masts of one route end then count
        // as the same endpoint.
        origin = Key(origin);
        destination = Key(destination);
        if (!IsEndpoint(origin) || !IsEndpoint(destination)) return DispatcherClearancePlan.Refused(origin, destination, EndpointUnknown);
        if (origin == destination) return DispatcherClearancePlan.Refused(origin, destination, SameEndpoint);
        if (Chain(origin, destination) is { } chain) return new DispatcherClearancePlan(origin, destination, chain, null, null);
        // The block-to-block run is used only when neither end is a signal and no route chain was
        // found. A plan carries either a chain or a path, never both.
        if (blocks.Contains(origin) && blocks.Contains(destination) && FoundPath(origin, destination) is { } path) return new DispatcherClearancePlan(origin, destination, [], path, null);
        return DispatcherClearancePlan.Refused(origin, destination, NoWay);
    }

    private ImmutableArray<Guid>? Chain(Guid origin, Guid destination)
    {
        // An origin that is an entrance signal starts only its own routes. An origin block starts
        // every route whose approach holds it. A signal with no route leaving it finds nothing,
        // because approach sets hold only blocks.
        var firsts = signals.Contains(origin) && byEntrance.TryGetValue(origin, out var exact)
            ? exact
            : routes.Where(route => route.Approach.Contains(origin)).ToImmutableArray();
        // An id that is both a block and a route end counts as a block. It is matched by route
        // blocks, not by route exit.
        var destinationIsSignal = signals.Contains(destination) && !blocks.Contains(destination);
        var previous = new Dictionary<Guid, Route?>();
        var frontier = new List<Route>();
        // A route already met is never queued again. This stops the search from looping round a
        // circular layout. It also means a route keeps the first predecessor that reached it.
        foreach (var route in firsts) if (previous.TryAdd(route.Id, null)) frontier.Add(route);

        // Each pass moves one route deeper. The search gives up past MaximumChain routes even if
        // more remain, and returns null, so Resolve may still fall back to a block run.
        for (var steps = 1; steps <= MaximumChain && frontier.Count > 0; steps++)
        {
            var reached = frontier.Where(route => destinationIsSignal ? route.Exit == destination : route.Blocks.Contains(destination)).ToArray();
            if (reached.Length > 0)
            {
                // Prefer ending on what was asked for: a route that undershoots and ends
                // somewhere else merely reaches the destination instead of asking for it.
                var end = reached.FirstOrDefault(route => route.Blocks[^1] == destination) ?? reached[0];
                var path = new List<Guid>();
                // Backtracking works because each route id gets its predecessor only once, on
                // first reach. That makes the chain the shortest by route count. A first route
                // maps to null, which ends the walk.
                for (Route? at = end; at is not null; at = previous[at.Id]) path.Add(at.Id);
                path.Reverse();
                return ImmutableCollectionsMarshal.AsImmutableArray(path.ToArray());
            }
            var next = new List<Route>();
            foreach (var route in frontier)
                if (byEntrance.TryGetValue(route.Exit, out var after))
                    foreach (var continuation in after)
                        if (previous.TryAdd(continuation.Id, route)) next.Add(continuation);
            frontier = next;
        }
        return null;
    }

    /// <summary>The cheapest block-to-block run that ends at the destination, stops at no dark
    /// boundary and crosses no undetected block; ties go to fewer diverging turnouts, then
    /// fewer blocks.</summary>
    private RunToPath? FoundPath(Guid origin, Guid destination)
    {
        RunToPath? best = null;
        foreach (var edge in incident.GetValueOrDefault(origin, ImmutableArray<RuntimeGraphEdge>.Empty))
        {
            // Each edge at the origin is tried in the direction that leaves the origin. The finder
            // is given both the edge and that direction.
            var forward = edge.SourceNodeId == origin;
            if (!forward && edge.TargetNodeId != origin) continue;
            var path = finder.Find(origin, edge.Id, forward, destination, undetected).Path;
            // The result is checked again, even though the finder was handed the destination and
            // the undetected set.
            if (path is null || path.EndBlockId != destination || path.StopsAtDarkBoundary || path.Blocks.Any(undetected.Contains)) continue;
            // Ties on cost compare diverging turnouts first and then block count, as a tuple, in
            // lexicographic order.
            if (best is null || path.CostMm < best.CostMm
                || (path.CostMm == best.CostMm
                    && (path.DivergingTurnouts, path.Blocks.Length).CompareTo((best.DivergingTurnouts, best.Blocks.Length)) < 0))
                best = path;
        }
        return best;
    }

    /// <summary>The blocks behind a signal: from its node, walk every edge except those it
    /// faces, stopping at the first block on each branch and at exits, bumpers and unknown
    /// nodes. Blocks of the route itself are not counted.</summary>
    private FrozenSet<Guid> Approach(Guid signal, IReadOnlySet<Guid> routeBlocks, FrozenSet<Guid>? faces,
                                     FrozenDictionary<Guid, RuntimeGraphNode> nodes)
    {
        var protectedApproach = new HashSet<Guid>();
        var seenNodes = new HashSet<Guid> { signal };
        var queue = new Queue<(Guid Node, Guid In)>();
        foreach (var edge in incident.GetValueOrDefault(signal, ImmutableArray<RuntimeGraphEdge>.Empty))
            // Exclusion is by the faced edge id, not by node.
            if (faces?.Contains(edge.Id) != true) queue.Enqueue((Other(edge, signal), edge.Id));
        // The visited-node cap bounds the walk on a large or malformed graph. Blocks past the cap
        // are simply not counted as approach.
        while (queue.Count > 0 && seenNodes.Count < 4096)
        {
            var (node, incoming) = queue.Dequeue();
            if (!seenNodes.Add(node)) continue;
            // A block ends its branch whether or not it is kept. Nothing beyond the first block on
            // a branch is approach.
            if (blocks.Contains(node)) { if (!routeBlocks.Contains(node)) protectedApproach.Add(node); continue; }
            if (nodes.TryGetValue(node, out var runtime) && runtime.Kind is RuntimeGraphNodeKind.Exit or RuntimeGraphNodeKind.Bumper or RuntimeGraphNodeKind.Unknown) continue;
            foreach (var edge in incident.GetValueOrDefault(node, ImmutableArray<RuntimeGraphEdge>.Empty))
                if (edge.Id != incoming) queue.Enqueue((Other(edge, node), edge.Id));
        }
        return protectedApproach.ToFrozenSet();
    }

    private static Guid Other(RuntimeGraphEdge edge, Guid node) => edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;

    /// <summary>Per signal node, the first graph edge of each of its relations: the edges the
    /// signal faces.</summary>
    private static FrozenDictionary<Guid, FrozenSet<Guid>> Facing(LayoutRuntimeDefinition definition)
    {
        if (definition.SignalMasts.Count == 0) return FrozenDictionary<Guid, FrozenSet<Guid>>.Empty;
        IReadOnlyList<SignalTopologyBinding> bindings;
        try { bindings = definition.DeriveSignalTopology().Signals; }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { return FrozenDictionary<Guid, FrozenSet<Guid>>.Empty; }
        // A row without relations has nothing to derive a facing from.
        return bindings.Where(row => row.Relations.Count > 0).GroupBy(row => row.SignalNodeId).ToFrozenDictionary(group => group.Key,
            group => group.SelectMany(row => row.Relations).Select(relation => relation.ViaGraphEdgeIds.Count > 0 && Guid.TryParse(relation.ViaGraphEdgeIds[0], out var edge) ? edge : Guid.Empty)
                .Where(edge => edge != Guid.Empty).ToFrozenSet());
    }

    /// <summary>One authored route through a signal.</summary>
    private sealed record Route(Guid Id, Guid Entrance, Guid Exit, ImmutableArray<Guid> Blocks, FrozenSet<Guid> Approach);
}
