using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The one reading of a native rule's <c>train_from_start_block</c>. An action's drive-refusing predicate keeps its native
/// block chain alive precisely when the action would drive the train the authored starting block names, so the two must
/// never disagree about which train that is: stop and start route the block's train, and the route's own train when the
/// block names none, and startup-action dispatch and automation orchestration differed between them, so switching an
/// extant route's interlocking lineup, which skips a route selection and every stop, left the movement and
/// its driver running on past the signal, and one echoed leg pinned the fire on a train minted after the action had gone.
/// Every refusal keeps its existing name, so no automation event changes.
/// </summary>
internal static class NativeStartBlockTrain
{
    internal const string Empty = "automation_start_block_empty";
    internal const string Ambiguous = "automation_start_block_trains_ambiguous";
    internal const string OccupancyUnknown = "automation_start_block_occupancy_unknown";
    internal const string NoStartBlock = "automation_start_block_unknown";

    /// <summary>
    /// Keyed weakly on the layout, so each layout's start blocks are computed once and dropped with
    /// the layout.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Cache> Caches = new();

    /// <summary>A resolution is a train and a refusal, or neither for an action that names no train.</summary>
    internal readonly record struct Resolution(Guid? TrainId, string? Refusal)
    {
        /// <summary>
        /// True only for an inactive route being deactivated, or a non-start-block action whose
        /// TrainId is null.
        /// </summary>
        internal bool NothingToDo => TrainId is null && Refusal is null;
    }

    internal static Resolution Resolve(
        LayoutRuntimeDefinition layout,
        OrganizationSimulationAutomationFacts? facts,
        NativeAutomationRuleAction action)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(action);
        if (!action.TrainFromStartBlock)
        {
            return new Resolution(action.TrainId, null);
        }

        if (facts is null)
        {
            return new Resolution(null, OccupancyUnknown);
        }

        // A deactivation reads the route's own held train rather than any start block, since the
        // route may already have left that block.
        if (action.ActionType.Equals("DeactivateRoute", StringComparison.OrdinalIgnoreCase))
        {
            if (!facts.Routes.TryGetValue(action.TargetId, out var route)
                || !Enum.TryParse(route.Phase, out SignalRoutePhase phase)
                || phase == SignalRoutePhase.Inactive)
            {
                // An inactive route drives nothing, so there is nothing to stop, and naming some train here would
                // name one of several cascaded legs; only a held route carries a train worth protecting.
                return new Resolution(null, null);
            }

            // A held route with no train, or an empty train id, leaves occupancy unknown instead
            // of stopping nothing.
            return route.TrainId switch
            {
                Guid train when train != Guid.Empty => new Resolution(train, null),
                _ => new Resolution(null, OccupancyUnknown),
            };
        }

        var cache = Caches.GetValue(layout, static key => new Cache(key));
        var blocks = action.ActionType.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase)
            ? cache.ScheduleStartBlocks.GetValueOrDefault(action.TargetId)
            : cache.RouteStartBlocks.GetValueOrDefault(action.TargetId);
        // An action whose target has no cached start block resolves against an empty set and is
        // refused as naming no start block.
        return InBlocks(facts, blocks.IsDefaultOrEmpty ? [] : blocks);
    }

    internal static Resolution InBlocks(OrganizationSimulationAutomationFacts facts, IReadOnlyCollection<Guid> blocks)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(blocks);
        if (blocks.Count == 0)
        {
            return new Resolution(null, NoStartBlock);
        }

        var drivable = new SortedSet<Guid>();
        var plurality = false;
        foreach (var block in blocks)
        {
            if (!facts.BlockFacts.TryGetValue(block, out var blockFact) || !blockFact.TrainsKnown)
            {
                return new Resolution(null, OccupancyUnknown);
            }

            var trains = blockFact.Trains.IsDefault ? ImmutableArray<Guid>.Empty : blockFact.Trains;
            // An empty train list counts as empty only when the block reports occupancy and no
            // directional occupants; otherwise it may hide a train.
            if (trains.IsEmpty && facts.Blocks.TryGetValue(block, out var portion)
                && (!portion.Known || portion.Occupied))
            {
                return new Resolution(null, OccupancyUnknown);
            }

            // A block holding several drivable trains makes the whole set ambiguous even when
            // another block's trains would narrow the union to one.
            plurality |= BlockTrains.Single(trains, train => facts.TrainPositions.GetValueOrDefault(train)?.DriveRefusal, out var blockRefusal)
                is null && blockRefusal == "block_trains_ambiguous";
            drivable.UnionWith(trains);
        }

        if (plurality)
        {
            return new Resolution(null, Ambiguous);
        }

        // The union is sorted, so the same trains always reach the choice in the same order.
        // Several candidates map to the start-block ambiguity name, no candidate maps to Empty.
        return BlockTrains.Single(
            [.. drivable],
            train => facts.TrainPositions.GetValueOrDefault(train)?.DriveRefusal,
            out var refusal) is { } trainId
                ? new Resolution(trainId, null)
                : refusal == "block_trains_ambiguous"
                    ? new Resolution(null, Ambiguous)
                    : new Resolution(null, refusal ?? Empty);
    }

    private sealed class Cache
    {
        internal readonly FrozenDictionary<Guid, ImmutableArray<Guid>> ScheduleStartBlocks;
        internal readonly FrozenDictionary<Guid, ImmutableArray<Guid>> RouteStartBlocks;

        public Cache(LayoutRuntimeDefinition layout)
        {
            // Duplicate schedule ids keep only the first row, so a repeated id cannot throw while
            // freezing.
            ScheduleStartBlocks = layout.AuthoredSchedules.Schedules
                .GroupBy(row => row.Id)
                .ToFrozenDictionary(
                    group => group.Key,
                    group => AuthoredSchedulePathGraph.StartBlocks(group.First()));
            RouteStartBlocks = RouteStarts(layout);
        }

        /// <summary>
        /// A route drives onto the entrance mast's block, which lies outside the route's own block set by
        /// definition: the set is the route's trunk between the entrance and point masts, and the entrance mast
        /// itself never joins it. So the route's train is measured where it physically is, not where the driver's
        /// journey already sits, and every route's begin-blocked gate came up empty on that missing block.
        /// A faced approach edge with no block beyond it keeps the route's own first block, the station-throat
        /// case the gate has always cleared on.
        /// </summary>
        private static FrozenDictionary<Guid, ImmutableArray<Guid>> RouteStarts(LayoutRuntimeDefinition layout)
        {
            var blocks = layout.Blocks.Select(block => block.BlockId).ToHashSet();
            var routes = new Dictionary<Guid, ImmutableArray<Guid>>();
            foreach (var definition in layout.SignalInterlockingRoutes)
            {
                SignalRoutePlan plan;
                try
                {
                    // A route whose definition cannot be read is left out, so its start-block
                    // actions are refused as having no start block.
                    plan = SignalRoutePlan.Read(definition, blocks);
                }
                catch (InvalidDataException)
                {
                    continue;
                }

                var mast = layout.SignalMasts.FirstOrDefault(candidate => candidate.MastId == plan.EntranceMastId);
                var approach = mast is null
                    ? []
                    : layout.Edges
                        .Where(edge => edge.SourceNodeId == mast.NodeId || edge.TargetNodeId == mast.NodeId)
                        .Select(edge => edge.SourceNodeId == mast.NodeId ? edge.TargetNodeId : edge.SourceNodeId)
                        .Where(node => blocks.Contains(node) && !plan.Blocks.Contains(node))
                        .Distinct()
                        .ToImmutableArray();
                if (approach.IsEmpty && plan.OrderedBlocks.Count > 0)
                {
                    approach = [plan.OrderedBlocks[0]];
                }

                // The first readable definition of a route id wins.
                routes.TryAdd(plan.Id, approach);
            }

            return routes.ToFrozenDictionary();
        }
    }
}
