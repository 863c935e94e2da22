/*
 * Derives per-block automation facts from train positions, reservations, schedules and end locks,
 * and writes them into the shared facts object. Build walks every distinct layout block and
 * gathers the trains evidenced there. It then asks Words and Descriptions for direction words and
 * train-description matches, and uses EndWords and LockedWords for end-lock state. Schedule
 * membership and block end projections are computed once per layout object in a weakly keyed
 * cache, which FacingWords also uses. Build reads TrainSchedules, TrainTravel, TrainSpeedsKmh,
 * BlockReservations and BlockEndLocks from facts, so those must be filled before it runs.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class NativeAutomationBlockFacts
{
    /// <summary>
    /// Keyed by layout reference, so each layout object gets its own Cache, which is dropped when
    /// the layout is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Cache> Caches = new();
    internal const string TrackWorkLock = "track-work";

    internal static void Build(Organizations.OrganizationSimulationAutomationFacts facts,
        LayoutRuntimeDefinition layout, IReadOnlyCollection<TrainPosition> trains,
        IReadOnlySet<Guid> trackWork)
    {
        ArgumentNullException.ThrowIfNull(facts); ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(trains); ArgumentNullException.ThrowIfNull(trackWork);
        Cache cache = Caches.GetValue(layout, static key => new Cache(key));
        BlockEndLockLayout endLocks = BlockEndLockLayout.For(layout);
        // Positions are stored by TrainId, so a later row with the same id overwrites an earlier
        // one.
        foreach (TrainPosition position in trains) facts.TrainPositions[position.TrainId] = position;
        // A placed train with no current block leaves occupancy incomplete. This flag turns the
        // schedule match into null for blocks without a current train, and it is passed inverted
        // into every block fact.
        bool emptyCurrentBlock = trains.Any(row => row.Placed && row.CurrentBlockId == Guid.Empty);
        var current = trains.Where(row => row.CurrentBlockId != Guid.Empty)
            .ToLookup(row => row.CurrentBlockId, row => row.TrainId);
        // Default OccupiedBlockIds are treated as empty so enumerating them cannot throw.
        var occupied = trains.SelectMany(row => (row.OccupiedBlockIds.IsDefault ? ImmutableArray<Guid>.Empty : row.OccupiedBlockIds)
            .Select(block => (block, row.TrainId))).ToLookup(pair => pair.block, pair => pair.TrainId);
        var descriptions = layout.AuthoredSchedules.TrainDescriptions;
        // Distinct keeps duplicate block rows from being processed twice.
        foreach (Guid block in layout.Blocks.Select(row => row.BlockId).Distinct())
        {
            var currentForBlock = current[block].Order().ToImmutableArray();
            // SortedSet de-duplicates the evidence and orders it by Guid, so a train that is both
            // current and reserving the block appears once.
            var allEvidence = new SortedSet<Guid>(currentForBlock); allEvidence.UnionWith(occupied[block]);
            if (facts.BlockReservations.TryGetValue(block, out var reserved)) allEvidence.UnionWith(reserved);
            ImmutableArray<Guid> units = allEvidence.ToImmutableArray();
            // A schedule is marked active only when a train evidenced here runs a schedule whose
            // members include this block.
            foreach (Guid train in units)
                if (facts.TrainSchedules.TryGetValue(train, out Guid schedule)
                    && cache.ScheduleBlocks.TryGetValue(schedule, out var scheduleBlocks)
                    && scheduleBlocks.Contains(block))
                    facts.SchedulesActiveOutward.Add(schedule);
            var (matches, unknown) = Descriptions(layout, descriptions, currentForBlock, facts.TrainSpeedsKmh);
            // Direction words are only computed when exactly one train is evidenced; with zero or
            // several trains all four are empty.
            var (forward, backward, forwardProjection, backwardProjection) = units.Length == 1
                ? Words(cache, layout, block, units[0], facts) : ([], [], [], []);
            string? entering = null, leaving = null;
            // Entering and leaving need exactly one current train. When reservations or occupancy
            // made units larger, words are computed for that current train alone. When units has a
            // single element it is that same train, since current trains are always included in
            // units.
            if (currentForBlock.Length == 1)
            {
                var (enterWords, _, leaveWords, _) = units.Length != 1
                    ? Words(cache, layout, block, currentForBlock[0], facts)
                    : (forward, backward, forwardProjection, backwardProjection);
                // Entering takes the word at the end the train faces, and leaving takes the word
                // in its travel direction; each is set only when exactly one word resolved.
                entering = enterWords.Length == 1 ? enterWords[0] : null;
                leaving = leaveWords.Length == 1 ? leaveWords[0] : null;
            }
            // With no current train, the result is null if any placed train lacks a current block
            // and false otherwise.
            bool? matched = !currentForBlock.IsEmpty
                ? currentForBlock.Any(train => facts.TrainSchedules.TryGetValue(train, out Guid schedule)
                    && cache.ScheduleBlocks.TryGetValue(schedule, out var blocks) && blocks.Contains(block))
                : emptyCurrentBlock ? null : false;
            // Track work adds the TrackWorkLock word. The end words of a lockable block combine
            // both ends, de-duplicated and sorted ordinally.
            facts.BlockFacts[block] = new Organizations.OrganizationSimulationAutomationBlockFact(currentForBlock, !emptyCurrentBlock, units,
                forward, backward, forwardProjection, backwardProjection, entering, leaving, matched,
                trackWork.Contains(block) ? ImmutableCollectionsMarshal.AsImmutableArray([TrackWorkLock]) : []) with
            {
                EndWords = endLocks.IsLockable(block)
                    ? ImmutableCollectionsMarshal.AsImmutableArray(endLocks.EndWords(block, "End1")
                        .Concat(endLocks.EndWords(block, "End2")).Distinct()
                        .Order(StringComparer.Ordinal).ToArray())
                    : [],
                EntryLockedWords = LockedWords(endLocks, facts.BlockEndLocks, block, "Entry"),
                ExitLockedWords = LockedWords(endLocks, facts.BlockEndLocks, block, "Exit"),
                EndLocks = ImmutableCollectionsMarshal.AsImmutableArray(BlockEndLockProtocol.Ends.SelectMany(
                    end => BlockEndLockProtocol.Kinds.Where(kind => facts.BlockEndLocks.IsLocked(block, end, kind))
                        .Select(kind => BlockEndLockProtocol.Position(end, kind))).ToArray()),
                DescriptionsMatched = matches, DescriptionsUnknown = unknown
            };
        }
    }

    /// <summary>
    /// Tests each authored description, in Id order, against the trains currently in the block. For
    /// example, evidence [false, null] puts the description in Unknown, [null, true] puts it in
    /// Matched, and [false, false] puts it in neither.
    /// </summary>
    private static (ImmutableArray<Guid> Matched, ImmutableArray<Guid> Unknown) Descriptions(
        LayoutRuntimeDefinition layout, ImmutableArray<AuthoredTrainDescription> descriptions,
        ImmutableArray<Guid> current,
        IReadOnlyDictionary<Guid, double?> speeds)
    {
        if (current.IsEmpty || descriptions.IsDefaultOrEmpty) return ([], []);
        // Each train is paired with its units and its speed; a train with no speed entry gets
        // null.
        var train = current.Select(train => (ScheduleTrainEligibility.Units(layout, train), speeds.GetValueOrDefault(train))).ToArray();
        var matched = ImmutableArray.CreateBuilder<Guid>(); var unknown = ImmutableArray.CreateBuilder<Guid>();
        foreach (AuthoredTrainDescription description in descriptions.OrderBy(row => row.Id))
        {
            bool?[] evidence = [.. train.Select(train => description.Matches(train.Item1, train.Item2))];
            if (evidence.Any(result => result == true)) matched.Add(description.Id);
            else if (evidence.Any(result => result == null)) unknown.Add(description.Id);
        }
        return (matched.ToImmutable(), unknown.ToImmutable());
    }

    /// <summary>
    /// Returns the words of the ends holding a lock of the given kind, or empty when there are no
    /// locks or the block is not lockable.
    /// </summary>
    private static ImmutableArray<string> LockedWords(BlockEndLockLayout layout, BlockEndLockSnapshot locks, Guid block, string kind) =>
        !locks.IsEmpty && layout.IsLockable(block)
            ? ImmutableCollectionsMarshal.AsImmutableArray(BlockEndLockProtocol.Ends.Where(end => locks.IsLocked(block, end, kind))
                .SelectMany(end => layout.EndWords(block, end)).Distinct()
                .Order(StringComparer.Ordinal).ToArray())
            : [];

    /// <summary>
    /// Forward and Backward come from the end the train faces and the opposite end, while the
    /// projection pair follows travel direction. For example, toward set to TowardBlockEnd with
    /// Forward false takes ForwardProjection from the other end. All four are empty without a
    /// travel record for this block or without a projection.
    /// </summary>
    private static (ImmutableArray<string> Forward, ImmutableArray<string> Backward,
        ImmutableArray<string> ForwardProjection, ImmutableArray<string> BackwardProjection) Words(
        Cache cache, LayoutRuntimeDefinition layout, Guid block, Guid train,
        Organizations.OrganizationSimulationAutomationFacts facts)
    {
        if (!facts.TrainTravel.TryGetValue(train, out TrainTravel? travel)
            || !travel.TowardByBlock.TryGetValue(block, out TrainFacingOrientation toward))
            return ([], [], [], []);
        // The projection result is stored per block, so later calls for the same layout reuse it
        // instead of projecting again.
        BlockEndProjection? projection = cache.Ends.GetOrAdd(block, id => BlockEndDirections.Project(layout, id));
        if (projection is null) return ([], [], [], []);
        TrainFacingOrientation forwardEnd = travel.Forward ? toward
            : TrainTagProjector.Opposite(toward);
        return (EndWords(projection, toward), EndWords(projection, TrainTagProjector.Opposite(toward)),
            EndWords(projection, forwardEnd), EndWords(projection, TrainTagProjector.Opposite(forwardEnd)));
    }

    /// <summary>
    /// Applies the same travel-based rule as the projection pair of Words, without needing a facts
    /// object, and shares the per-layout cache.
    /// </summary>
    internal static (ImmutableArray<string> Forward, ImmutableArray<string> Backward) FacingWords(
        LayoutRuntimeDefinition layout, Guid block, TrainTravel travel)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(travel);
        if (!travel.TowardByBlock.TryGetValue(block, out TrainFacingOrientation toward))
            return ([], []);
        BlockEndProjection? projection = Caches.GetValue(layout, static key => new Cache(key))
            .Ends.GetOrAdd(block, id => BlockEndDirections.Project(layout, id));
        if (projection is null) return ([], []);
        TrainFacingOrientation forwardEnd = travel.Forward ? toward
            : TrainTagProjector.Opposite(toward);
        return (EndWords(projection, forwardEnd),
            EndWords(projection, TrainTagProjector.Opposite(forwardEnd)));
    }

    /// <summary>
    /// A drawing contributes a direction only when exactly one of its rows faces the requested end
    /// and that row's direction passes IsDirection. Drawings with zero or several matching rows add
    /// nothing. Results are de-duplicated and sorted ordinally so the output is stable.
    /// </summary>
    private static ImmutableArray<string> EndWords(BlockEndProjection projection, TrainFacingOrientation end)
    {
        bool towardEnd = end == TrainFacingOrientation.TowardBlockEnd;
        return ImmutableCollectionsMarshal.AsImmutableArray(
        (projection.Drawings.IsDefault ? ImmutableArray<BlockEndDrawing>.Empty : projection.Drawings)
            .Select(drawing =>
            {
                var rows = drawing.Ends.IsDefaultOrEmpty
                    ? Array.Empty<BlockEndRow>()
                    : drawing.Ends.Where(row => row.FacingTowardBlockEnd == towardEnd).ToArray();
                return rows.Length == 1 && BlockEndProtocol.IsDirection(rows[0].Direction)
                    ? rows[0].Direction : null;
            }).OfType<string>().Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToArray());
    }

    internal sealed record TrainTravel(
        ImmutableDictionary<Guid, TrainFacingOrientation> TowardByBlock, bool Forward);
    internal sealed record TrainPosition(Guid TrainId, bool Placed, Guid CurrentBlockId,
        ImmutableArray<Guid> OccupiedBlockIds)
    { internal string? DriveRefusal { get; init; } }

    /// <summary>
    /// ScheduleBlocks groups schedules by Id, so schedules sharing an Id merge their member blocks
    /// into one set.
    /// </summary>
    private sealed class Cache
    {
        internal readonly ConcurrentDictionary<Guid, BlockEndProjection> Ends = new();
        internal readonly ImmutableDictionary<Guid, ImmutableHashSet<Guid>> ScheduleBlocks;

        public Cache(LayoutRuntimeDefinition layout) =>
            ScheduleBlocks = layout.AuthoredSchedules.Schedules.GroupBy(row => row.Id)
                .ToImmutableDictionary(group => group.Key,
                    group => group.SelectMany(row => row.Members).Select(member => member.BlockId)
                        .ToImmutableHashSet());
    }
}
