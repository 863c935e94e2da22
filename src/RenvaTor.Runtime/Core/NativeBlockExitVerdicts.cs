using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The native graph exit walk. It turns a block's two ordered ends into
/// arrival verdicts by walking the network — through the junctions, the
/// signals and the next block — and citing the first binding restriction it
/// meets. The atlas geometry comes from <see cref="LayoutRuntimeDefinition"/>,
/// planned once per layout, and the live facts from the caller. The derived
/// aggregates — the turnout cell map and the signal-along-edge facings — may
/// be supplied; otherwise they are derived from the layout.
/// </summary>
internal static partial class NativeBlockExitVerdicts
{
    /// <summary>The walk's hop limit. Also the JsonDocumentOptions.MaxDepth
    /// of a block config parse: one constant guards both the route walk's
    /// node count and the JSON document's nesting depth.</summary>
    internal const int MaximumHops = 64;

    /// <summary>
    /// How a walk ended. Only NextBlock carries a next block and entry edge; every other kind
    /// leaves the verdict to Decide.
    /// </summary>
    private enum WayKind
    {
        NextBlock,
        EndOfTrack,
        PointsAgainst,
        PointsUnknown,
        Ambiguous,
        Movable,
    }

    /// <summary>
    /// The block is out of service: one of its configs carries
    /// <c>rules.isOutOfService</c> set to <c>true</c>. <c>false</c> reads
    /// the same as absence.
    /// </summary>
    internal static bool IsOutOfService(LayoutRuntimeDefinition layout, Guid block)
    {
        // Reads the configs afresh on each call rather than the plan's cached OutOfService set, so
        // it needs no plan and cannot fail on a plan that cannot be built.
        return Plan.BlockConfigs(layout, block).Any(config =>
            Flag(config, "rules", "isOutOfService"));
    }

    /// <summary>
    /// Convenience overload: flattens the organization facts into Inputs and always derives the
    /// turnout and signal aggregates from the layout.
    /// </summary>
    internal static ImmutableArray<BlockExitObservation> Calculate(
        LayoutRuntimeDefinition layout,
        OrganizationSimulationAutomationFacts facts) =>
        Calculate(layout, Inputs.From(facts));

    /// <summary>
    /// Returns one observation per distinct block id, in ascending Guid order, whether or not the
    /// plan could be built.
    /// </summary>
    internal static ImmutableArray<BlockExitObservation> Calculate(
        LayoutRuntimeDefinition layout,
        Inputs inputs,
        Derived? derived = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(inputs);
        Plan plan;
        try
        {
            // The plan is cached per layout instance, so a derived argument only counts on the
            // first call for that layout; later calls reuse the cached plan and ignore it.
            plan = Plans.GetValue(layout, key => new Plan(key, derived));
        }
        catch (Exception exception) when (
            exception is InvalidDataException or InvalidOperationException
                or ArgumentException)
        {
            // The plan cannot be built — the shell is corrupt, its graph is
            // discontinuous, or two panels dispute one cell. Every block
            // answers unknown/"block_ends_not_ordered" rather than one bad
            // document failing every observation of the layout.
            return [..layout.Blocks.Select(row => row.BlockId).Distinct().Order()
                .Select(block => new BlockExitObservation(
                    block, "unknown", "unknown", "block_ends_not_ordered",
                    "block_ends_not_ordered"))];
        }
        // Turnout keys that do not parse are dropped, and a later key resolving to the same
        // identity overwrites an earlier one.
        var turnouts = new Dictionary<TurnoutIdentity, (bool IsKnown, bool IsThrown)>();
        foreach (var pair in inputs.Turnouts)
            if (TurnoutIdentity.TryParse(pair.Key, out var key)) turnouts[key] = pair.Value;
        // The Calculate pass owns the recursion's memo: created here, dropped
        // on return, so no two observations of one alignment could share a
        // line — and each walk is charged to this run only.
        var pass = new Pass(plan, inputs, turnouts);
        // Every run decides exactly BlockIds, in order.
        return [.. plan.BlockIds.Select(pass.Observe)];
    }

    /// <summary>
    /// Maps a coarse aspect name to a verdict. The match is case-sensitive, so "stop" in lower case
    /// reads unknown; any unparsed or unlisted aspect reads unknown.
    /// </summary>
    internal static (string Verdict, string Reason) FromSignal(string coarse) =>
        Enum.TryParse<SignalCoarseAspect>(coarse, ignoreCase: false, out var aspect)
            ? aspect switch
            {
                SignalCoarseAspect.Stop => ("stop", "exit_signal_stop"),
                SignalCoarseAspect.Approach or SignalCoarseAspect.Restricting
                    or SignalCoarseAspect.AdvanceApproach or SignalCoarseAspect.ApproachMedium
                    or SignalCoarseAspect.ApproachLimited =>
                    ("approach", "exit_signal_approach"),
                SignalCoarseAspect.Clear or SignalCoarseAspect.LimitedClear =>
                    ("clear", "exit_signal_clear"),
                _ => ("unknown", "exit_signal_unknown"),
            }
            : ("unknown", "exit_signal_unknown");

    /// <summary>
    /// Parses a config document; only a JSON object counts, anything else —
    /// blank, malformed or another kind of root — is no config.
    /// </summary>
    private static JsonElement? Parse(string? json)
    {
        // Blank text short-circuits before the parser, which would otherwise throw on it.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A document nested deeper than MaximumHops throws JsonException and so reads as no
            // config.
            using var document = JsonDocument.Parse(
                json, new JsonDocumentOptions { MaxDepth = MaximumHops });
            // The root is cloned because disposing the document frees its backing buffer; an
            // uncloned element would be unusable after return.
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The named member of an object, matched exactly first and then
    /// ignoring case.
    /// </summary>
    private static JsonElement? Member(JsonElement element, string name)
    {
        // A non-object element has no members; TryGetProperty would throw on it.
        if (element.ValueKind != JsonValueKind.Object)
            return null;
        // An exact match wins, so a config holding both "Rules" and "rules" always yields "rules".
        if (element.TryGetProperty(name, out var value))
            return value;
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value;
        }
        return null;
    }

    /// <summary>
    /// Only a JSON true counts; a string "true" or a number 1 reads false.
    /// </summary>
    private static bool Flag(JsonElement config, string parent, string name) =>
        Member(config, parent) is { } section
        && Member(section, name) is { } value
        && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A non-string value, such as a number, reads as absent rather than being converted.
    /// </summary>
    private static string? Text(JsonElement config, string name) =>
        Member(config, name) is { ValueKind: JsonValueKind.String } value
            ? value.GetString()
            : null;

    /// <summary>
    /// Weakly keyed: a plan lives only as long as its layout object, and a replaced layout gets a
    /// new plan instead of a stale one.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Plan> Plans = new();

    /// <summary>
    /// NextBlock is Guid.Empty unless Kind is NextBlock. EnteredBy is the last edge walked, which
    /// for NextBlock is the edge into the next block. Signal is the first signal found facing the
    /// walk.
    /// </summary>
    private readonly record struct Way(
        WayKind Kind,
        Guid NextBlock,
        Guid EnteredBy,
        Guid? Signal);

    /// <summary>
    /// EdgeId is null when the end could not be tied to exactly one edge. IsExit is false when the
    /// block's direction rule forbids leaving by this end.
    /// </summary>
    private readonly record struct End(Guid? EdgeId, bool IsEndOfTrack, bool IsExit);

    /// <summary>
    /// The decided walk of one block end: the way the walk found and, where
    /// a condition already settled it, the verdict and its reason. A null
    /// verdict leaves the answer to the signal and next-block reading.
    /// </summary>
    private readonly record struct Base(string? Verdict, string? Reason, Way Way);

    /// <summary>
    /// A published set of exit observations under its sequence: a stale
    /// attempt never overwrites a newer one.
    /// </summary>
    internal sealed record Publication(long Sequence, ImmutableArray<BlockExitObservation> Exits)
    {
        /// <summary>
        /// Sequence 0, so any publication with a positive sequence replaces it.
        /// </summary>
        internal static Publication None { get; } = new(0, ImmutableArray<BlockExitObservation>.Empty);

        /// <summary>
        /// A lock-free compare-and-swap loop. It retries only while the next sequence is newer than
        /// the current one; an equal or older sequence never replaces it.
        /// </summary>
        internal static void Publish(ref Publication target, Publication next)
        {
            var seen = Volatile.Read(ref target);
            while (next.Sequence > seen.Sequence)
            {
                var witness = Interlocked.CompareExchange(ref target, next, seen);
                if (ReferenceEquals(witness, seen)) return;
                seen = witness;
            }
        }
    }

    /// <summary>
    /// The topology-derived lines the exit walk may be given instead of
    /// deriving them: the turnout definitions of RuntimeTurnoutDefinitions.Build
    /// and the signal bindings of DeriveSignalTopology. When absent, the plan
    /// derives them from the layout.
    /// </summary>
    internal sealed record Derived(
        IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> Turnouts,
        IReadOnlyList<SignalTopologyBinding> Signals);

    /// <summary>
    /// The per-run facts the pass is given: the organization's facts,
    /// flattened to the shapes the walk reads.
    /// </summary>
    internal sealed class Inputs
    {
        /// <summary>
        /// Private: instances come only from From, which copies each collection so that later
        /// changes to the source facts do not reach a running pass.
        /// </summary>
        private Inputs(
            IReadOnlyDictionary<Guid, OrganizationSimulationAutomationBlockFact> blockFacts,
            IReadOnlyDictionary<Guid, (bool IsKnown, bool IsThrown)> blocks,
            IReadOnlyDictionary<Guid, ImmutableArray<Guid>> occupants,
            IReadOnlyDictionary<string, (bool IsKnown, bool IsThrown)> turnouts,
            IReadOnlySet<Guid> lockedRoutes,
            IReadOnlyDictionary<Guid, (string Aspect, bool Held)> signals)
        {
            BlockFacts = blockFacts;
            Blocks = blocks;
            Occupants = occupants;
            Turnouts = turnouts;
            LockedRoutes = lockedRoutes;
            Signals = signals;
        }

        internal IReadOnlyDictionary<Guid, OrganizationSimulationAutomationBlockFact> BlockFacts { get; }

        internal IReadOnlyDictionary<Guid, (bool IsKnown, bool IsThrown)> Blocks { get; }

        internal IReadOnlyDictionary<Guid, ImmutableArray<Guid>> Occupants { get; }

        internal IReadOnlyDictionary<string, (bool IsKnown, bool IsThrown)> Turnouts { get; }

        internal IReadOnlySet<Guid> LockedRoutes { get; }

        internal IReadOnlyDictionary<Guid, (string Aspect, bool Held)> Signals { get; }

        /// <summary>
        /// Only routes whose Locked flag is set survive, as a plain id set; RouteSet checks
        /// entrance routes against it.
        /// </summary>
        internal static Inputs From(OrganizationSimulationAutomationFacts facts)
        {
            ArgumentNullException.ThrowIfNull(facts);
            return new(
                new Dictionary<Guid, OrganizationSimulationAutomationBlockFact>(facts.BlockFacts),
                new Dictionary<Guid, (bool, bool)>(facts.Blocks),
                new Dictionary<Guid, ImmutableArray<Guid>>(facts.BlockOccupants),
                new Dictionary<string, (bool, bool)>(facts.Turnouts, StringComparer.Ordinal),
                facts.Routes.Where(pair => pair.Value.Locked).Select(pair => pair.Key).ToHashSet(),
                new Dictionary<Guid, (string, bool)>(facts.SignalIndications));
        }
    }

    /// <summary>
    /// The layout-derived lines one block's walk reads, built once per
    /// layout. Everything here is a function of the layout row alone; the
    /// per-block block config JSON <see cref="BlockConfigs"/> is read off
    /// the owning panel cells and the block node.
    /// </summary>
    private sealed partial class Plan
    {
        internal readonly ImmutableArray<Guid> BlockIds;
        internal readonly FrozenSet<Guid> Blocks;
        internal readonly FrozenSet<Guid> Dark;
        internal readonly FrozenSet<Guid> OutOfService;
        internal readonly FrozenDictionary<Guid, RuntimeGraphNode> Nodes;
        internal readonly FrozenDictionary<Guid, RuntimeGraphEdge> Edges;
        internal readonly FrozenDictionary<Guid, ImmutableArray<RuntimeGraphEdge>> Incident;
        internal readonly FrozenDictionary<Guid, Guid> TurnoutCells;
        internal readonly FrozenDictionary<Guid, FrozenSet<Guid>> SignalFirstEdges;
        internal readonly FrozenDictionary<Guid, ImmutableArray<Guid>> SignalsAt;
        internal readonly FrozenDictionary<Guid, ImmutableArray<Guid>> RouteEntrances;
        internal readonly FrozenDictionary<Guid, (End End1, End End2)> Ends;
        internal readonly FrozenDictionary<Guid, ImmutableArray<Guid>> Mirrored;

        internal Plan(LayoutRuntimeDefinition layout, Derived? derived)
        {
            // Distinct and sorted so that Calculate's output order holds steady whatever the order
            // of the layout rows.
            BlockIds = [.. layout.Blocks.Select(row => row.BlockId).Distinct().Order()];
            Blocks = BlockIds.ToFrozenSet();
            Dark = layout.Blocks.Where(row => row.IsDarkTerritory).Select(row => row.BlockId).ToFrozenSet();
            // Duplicate node and edge ids keep their first row; later duplicates are ignored
            // silently.
            Nodes = layout.Nodes.GroupBy(row => row.Id).ToFrozenDictionary(group => group.Key, group => group.First());
            Edges = layout.Edges.GroupBy(row => row.Id).ToFrozenDictionary(group => group.Key, group => group.First());
            // Maps each node to its edges, listed once each and sorted by id. A self-loop edge is
            // listed once under its node, and the fixed order keeps the walk's candidate order
            // repeatable.
            Incident = Edges.Values
                .SelectMany(edge => new[]
                {
                    new KeyValuePair<Guid, RuntimeGraphEdge>(edge.SourceNodeId, edge),
                    new KeyValuePair<Guid, RuntimeGraphEdge>(edge.TargetNodeId, edge),
                })
                .GroupBy(pair => pair.Key)
                .ToFrozenDictionary(
                    group => group.Key,
                    group => group.Select(pair => pair.Value).DistinctBy(edge => edge.Id)
                        .OrderBy(edge => edge.Id).ToImmutableArray());
            TurnoutCells = TurnoutCellMap(layout, derived?.Turnouts);
            SignalFirstEdges = SignalFacing(layout, derived?.Signals);
            var identities = SignalIdentities.For(layout);
            // Groups the facing signals by the graph node that holds them, so Facing can look them
            // up from a node the walk reaches.
            SignalsAt = SignalFirstEdges.Keys.GroupBy(identities.NodeOf)
                .ToFrozenDictionary(group => group.Key, group => group.Order().ToImmutableArray());
            // Route ids that are not Guids, and routes whose entrance signal resolves to no node,
            // are left out. A signal with no entry here has no route to check, so Decide never
            // gives it exit_route_not_set.
            RouteEntrances = layout.SignalInterlockingRoutes.Select(route => (
                    Id: Guid.TryParse(route.Id, out var parsed) ? parsed : Guid.Empty,
                    Node: SignalNode(layout, route.EntranceSignalId)))
                .Where(row => row.Id != Guid.Empty && row.Node is not null)
                .GroupBy(row => row.Node!.Value)
                .ToFrozenDictionary(
                    group => group.Key,
                    group => group.Select(row => row.Id).Distinct().Order().ToImmutableArray());
            var outOfService = new HashSet<Guid>();
            var ends = new Dictionary<Guid, (End End1, End End2)>();
            var mirrored = new Dictionary<Guid, ImmutableArray<Guid>>();
            var panels = BlockEndOrders.Panels(layout);
            foreach (var block in BlockIds)
            {
                var configs = BlockConfigs(layout, block);
                // Out of service if any config says so, even when another config does not.
                if (configs.Any(config => Flag(config, "rules", "isOutOfService"))) outOfService.Add(block);
                var order = BlockEndOrders.For(layout, block);
                // A block whose ends cannot be ordered gets no Ends entry, and also no Mirrored
                // entry; Observe answers block_ends_not_ordered for it.
                if (!order.IsOrdered) continue;
                // The first config that has a string direction wins: panel cells first, then the
                // node. Example: " LeftOnly " becomes "leftonly", which allows exit by End1 only.
                // Anything else, or no direction, allows both ends.
                var thrown = configs.Select(config => Text(config, "direction"))
                    .FirstOrDefault(text => text is not null)?.Trim().ToLowerInvariant() switch
                {
                    "leftonly" => (true, false),
                    "rightonly" => (false, true),
                    _ => (true, true),
                };
                ends[block] = (
                    EndOf(block, order.End1, thrown.Item1),
                    EndOf(block, order.End2, thrown.Item2));
                mirrored[block] = MirroredCells(layout, panels, block);
            }
            OutOfService = outOfService.ToFrozenSet();
            Ends = ends.ToFrozenDictionary();
            Mirrored = mirrored.ToFrozenDictionary();
        }

        private End EndOf(Guid block, OrderedBlockEnd end, bool exit)
        {
            // Prefers the recorded edge, but only if that edge still exists in the graph.
            if (end.EdgeId is { } edgeId && Edges.ContainsKey(edgeId))
                return new End(edgeId, false, exit);

            if (end.NeighbourNodeId is { } neighbour
                && Incident.TryGetValue(block, out var edges))
            {
                // Falls back to the neighbour node, and only when exactly one edge joins the block
                // to it. Parallel edges make the end unresolved.
                var toward = edges.Where(row => Other(row, block) == neighbour).ToArray();
                if (toward is [var only])
                    return new End(only.Id, false, exit);
            }
            return new End(null, end.IsEndOfTrack, exit);
        }

        /// <summary>
        /// For a self-loop edge both ends are the node, so the result is the node itself.
        /// </summary>
        internal static Guid Other(RuntimeGraphEdge edge, Guid node) =>
            edge.SourceNodeId == node ? edge.TargetNodeId : edge.SourceNodeId;

        private static FrozenDictionary<Guid, Guid> TurnoutCellMap(
            LayoutRuntimeDefinition layout, IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition>? derived)
        {
            try
            {
                // Turnouts with no cell are dropped, and the first turnout wins for a shared cell,
                // so a supplied map never fails on duplicates.
                return (derived ?? RuntimeTurnoutDefinitions.Build(layout)).Values
                    .Where(row => row.CellId.HasValue)
                    .DistinctBy(row => row.CellId)
                    .ToFrozenDictionary(row => row.CellId!.Value, row => row.Id.NodeId);
            }
            catch (InvalidDataException)
            {
                // Two panels dispute one cell; no turnout cell map survives.
                return FrozenDictionary<Guid, Guid>.Empty;
            }
        }

        /// <summary>
        /// Maps each signal to the set of first edges of its relations. Resolve and Facing read the
        /// edge the walk uses against this set to judge which way the signal faces.
        /// </summary>
        private static FrozenDictionary<Guid, FrozenSet<Guid>> SignalFacing(
            LayoutRuntimeDefinition layout, IReadOnlyList<SignalTopologyBinding>? derived)
        {
            // A layout with no masts skips topology derivation entirely.
            if (layout.SignalMasts.Count == 0)
                return FrozenDictionary<Guid, FrozenSet<Guid>>.Empty;
            IReadOnlyList<SignalTopologyBinding> bindings;
            try
            {
                bindings = derived ?? layout.DeriveSignalTopology().Signals;
            }
            catch (Exception exception) when (
                exception is InvalidDataException or InvalidOperationException)
            {
                // No topology, no signal facing.
                return FrozenDictionary<Guid, FrozenSet<Guid>>.Empty;
            }
            // A signal with no relations gets no entry, so Facing never picks it. Relations with
            // no parsable first edge add nothing to the set.
            return bindings.Where(row => row.Relations.Count > 0)
                .ToFrozenDictionary(
                    row => row.SignalNodeId,
                    row => row.Relations.Select(relation =>
                            relation.ViaGraphEdgeIds.Count > 0
                            && Guid.TryParse(relation.ViaGraphEdgeIds[0], out var edge)
                            ? edge : Guid.Empty)
                        .Where(edge => edge != Guid.Empty).ToFrozenSet());
        }

        private static Guid? SignalNode(LayoutRuntimeDefinition layout, string? id) =>
            SignalIdentities.For(layout).KeyOfRouteEnd(id);
    }
}
