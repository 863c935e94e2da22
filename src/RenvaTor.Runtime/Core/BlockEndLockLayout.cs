using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Where block-end locks can stand on one runtime layout, and what they hold: which blocks have
/// two ordered ends, the drawn direction words of each end, the block-end slot each attached
/// signal guards, and the slots a route or a scheduled travel passes through. One instance per
/// layout instance, held weakly so it is dropped together with the layout.
/// </summary>
internal sealed class BlockEndLockLayout
{
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, BlockEndLockLayout> Cache = new();

    private readonly LayoutRuntimeDefinition layout;
    private readonly ImmutableHashSet<Guid> blocks;
    private readonly ImmutableDictionary<Guid, RuntimeGraphEdge> edges;
    private readonly ImmutableDictionary<Guid, string> names;
    private readonly ConcurrentDictionary<Guid, BlockEndOrdering> orders = new();
    private readonly ConcurrentDictionary<(Guid Block, string End), ImmutableArray<string>> words = new();
    private readonly Lazy<ImmutableDictionary<Guid, BlockEndSlot>> slotOfSignal;
    private readonly Lazy<ImmutableDictionary<Guid, ImmutableArray<BlockEndSlot>>> routeSlots;

    private BlockEndLockLayout(LayoutRuntimeDefinition layout)
    {
        this.layout = layout;
        blocks = layout.Blocks.Select(row => row.BlockId).Where(id => id != Guid.Empty).ToImmutableHashSet();
        // A repeated edge or node id keeps its first row, so a duplicate cannot throw here.
        edges = layout.Edges.GroupBy(edge => edge.Id).ToImmutableDictionary(group => group.Key, group => group.First());
        names = layout.Nodes.GroupBy(node => node.Id).ToImmutableDictionary(group => group.Key, group => group.First().Name);
        slotOfSignal = new(BuildSignalSlots);
        routeSlots = new(BuildRouteSlots);
    }

    internal static BlockEndLockLayout For(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Cache.GetValue(layout, static definition => new BlockEndLockLayout(definition));
    }

    /// <summary>
    /// The block-end slot each signal guards, by signal equipment key: a mast attached at a block
    /// end as its entry or exit signal guards that end's entry or exit. Approach masts and masts
    /// with no block end guard none.
    /// </summary>
    internal IReadOnlyDictionary<Guid, BlockEndSlot> SlotOfSignal => slotOfSignal.Value;

    internal bool HasBlock(Guid block) => blocks.Contains(block);

    /// <summary>A block is lockable when it is on the layout and both its ends are ordered.</summary>
    internal bool IsLockable(Guid block) => HasBlock(block) && Order(block).IsOrdered;

    /// <summary>
    /// The drawn direction words of one end of a block, from every drawing that shows that end with
    /// a valid direction; deduplicated and sorted ordinally. Empty for a block that is not lockable.
    /// </summary>
    internal ImmutableArray<string> EndWords(Guid block, string end)
    {
        if (!IsLockable(block) || !BlockEndLockProtocol.ValidEnd(end)) return [];
        return words.GetOrAdd((block, end), key =>
        {
            var number = key.End == BlockEndLockProtocol.End1 ? 1 : 2;
            var projection = BlockEndDirections.Project(layout, key.Block);
            if (projection is null || projection.Drawings.IsDefaultOrEmpty) return [];
            return projection.Drawings
                .SelectMany(drawing => drawing.Ends.IsDefaultOrEmpty ? ImmutableArray<BlockEndRow>.Empty : drawing.Ends)
                .Where(row => row.OrderedEnd == number && BlockEndProtocol.IsDirection(row.Direction))
                .Select(row => row.Direction)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToImmutableArray();
        });
    }

    /// <summary>
    /// The end a direction word names on this block, or null when the word names neither end or
    /// both (drawings that disagree leave the word without an end).
    /// </summary>
    internal string? EndOfWord(Guid block, string word)
    {
        if (string.IsNullOrEmpty(word) || !IsLockable(block)) return null;
        var matches = BlockEndLockProtocol.Ends.Where(end => EndWords(block, end).Contains(word)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>Why a slot cannot be locked on this layout, or null when it can.</summary>
    internal string? SlotRefusal(BlockEndSlot slot)
    {
        if (!slot.IsValid) return BlockEndLockProtocol.SlotInvalid;
        if (!HasBlock(slot.BlockId)) return BlockEndLockProtocol.BlockUnknown;
        return IsLockable(slot.BlockId) ? null : BlockEndLockProtocol.EndsNotOrdered;
    }

    /// <summary>
    /// The refusal of the first locked slot among the given ones: an entry lock refuses entry and
    /// an exit lock refuses departure. Null when none of them is locked.
    /// </summary>
    internal static string? Refusal(BlockEndLockSnapshot locks, IEnumerable<BlockEndSlot> slots)
    {
        ArgumentNullException.ThrowIfNull(locks);
        if (slots is null || locks.IsEmpty) return null;
        foreach (var slot in slots)
        {
            if (locks.IsLocked(slot))
            {
                return slot.IsEntry ? BlockEndLockProtocol.EntryLocked : BlockEndLockProtocol.ExitLocked;
            }
        }
        return null;
    }

    /// <summary>
    /// The slots a travel passes, in travel order: starting in the origin block (whose exit the first
    /// span that leaves it passes), each span runs over
    /// one edge, along it (source to target) or against it. Leaving a lockable block over an edge
    /// passes that end's exit; arriving at a lockable block passes that end's entry. Unknown edges
    /// and ends the order cannot place add nothing; a slot passed twice is listed once.
    /// </summary>
    internal ImmutableArray<BlockEndSlot> TravelSlots(
        Guid originBlock,
        IEnumerable<(Guid EdgeId, bool AlongEdge)> spans)
    {
        ArgumentNullException.ThrowIfNull(spans);
        var result = ImmutableArray.CreateBuilder<BlockEndSlot>();
        var seen = new HashSet<BlockEndSlot>();
        void Add(BlockEndSlot? slot)
        {
            if (slot is { } value && seen.Add(value)) result.Add(value);
        }
        var previous = Guid.Empty;
        foreach (var (edgeId, along) in spans)
        {
            // Consecutive spans on one edge are one passage over it.
            if (edgeId == previous || !edges.TryGetValue(edgeId, out var edge)) continue;
            previous = edgeId;
            var from = along ? edge.SourceNodeId : edge.TargetNodeId;
            var to = along ? edge.TargetNodeId : edge.SourceNodeId;
            Add(SlotAt(from, edge, to, BlockEndLockProtocol.Exit));
            Add(SlotAt(to, edge, from, BlockEndLockProtocol.Entry));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// The slots setting a route passes: the slot its entrance signal guards, and the entry of the
    /// block its exit signal closes, at the end opposite that signal. Unknown routes pass none.
    /// </summary>
    internal ImmutableArray<BlockEndSlot> RouteSlots(Guid routeId)
        => routeSlots.Value.GetValueOrDefault(routeId, []);

    /// <summary>
    /// The locks as a front end reads them, in the snapshot's order, each named with its block. A
    /// lock whose block is not on this layout, or cannot be locked here, is dormant.
    /// </summary>
    internal ImmutableArray<BlockEndLockObservation> Rows(BlockEndLockSnapshot locks)
    {
        ArgumentNullException.ThrowIfNull(locks);
        return locks.Ordered.Select(row => new BlockEndLockObservation(
                row.Slot.BlockId,
                row.Slot.End,
                row.Slot.Kind,
                row.Source,
                row.WhoId,
                row.WhoName,
                row.Reason,
                row.LockedAtUtc.ToUniversalTime())
            {
                BlockName = names.GetValueOrDefault(row.Slot.BlockId),
                Dormant = !IsLockable(row.Slot.BlockId),
            })
            .ToImmutableArray();
    }

    private BlockEndOrdering Order(Guid block) => orders.GetOrAdd(block, id => BlockEndOrders.For(layout, id));

    /// <summary>The slot of the given kind where the edge meets the block, when the block is lockable.</summary>
    private BlockEndSlot? SlotAt(Guid block, RuntimeGraphEdge edge, Guid neighbour, string kind)
    {
        // A self-loop has no single end.
        if (block == neighbour || !IsLockable(block)) return null;
        return Order(block).EndOf(new BlockEndTrack(edge.Id, neighbour)) switch
        {
            1 => new BlockEndSlot(block, BlockEndLockProtocol.End1, kind),
            2 => new BlockEndSlot(block, BlockEndLockProtocol.End2, kind),
            _ => null,
        };
    }

    private ImmutableDictionary<Guid, BlockEndSlot> BuildSignalSlots()
    {
        var identities = SignalIdentities.For(layout);
        var builder = ImmutableDictionary.CreateBuilder<Guid, BlockEndSlot>();
        foreach (var mast in layout.SignalMasts)
        {
            if (mast.Attachment is not { BlockNodeId: { } block, BlockEnd: { } end } attachment
                || attachment.Role is not (SignalAttachmentRole.Entry or SignalAttachmentRole.Exit)
                || identities.KeyOfMast(mast.MastId) is not { } key)
            {
                continue;
            }
            var slot = new BlockEndSlot(block, end, attachment.Role == SignalAttachmentRole.Entry
                ? BlockEndLockProtocol.Entry
                : BlockEndLockProtocol.Exit);
            // A key shared by two masts that guard different slots guards neither.
            if (!slot.IsValid) continue;
            if (builder.TryGetValue(key, out var existing) && existing != slot)
            {
                builder.Remove(key);
                continue;
            }
            builder[key] = slot;
        }
        return builder.ToImmutable();
    }

    private ImmutableDictionary<Guid, ImmutableArray<BlockEndSlot>> BuildRouteSlots()
    {
        var identities = SignalIdentities.For(layout);
        var signals = SlotOfSignal;
        var builder = ImmutableDictionary.CreateBuilder<Guid, ImmutableArray<BlockEndSlot>>();
        foreach (var route in layout.SignalInterlockingRoutes)
        {
            if (!Guid.TryParse(route.Id, out var routeId) || routeId == Guid.Empty) continue;
            var slots = ImmutableArray.CreateBuilder<BlockEndSlot>();
            if (identities.KeyOfRouteEnd(route.EntranceSignalId) is { } entrance
                && signals.TryGetValue(entrance, out var departure))
            {
                slots.Add(departure);
            }
            // An exit signal guarding a block's exit closes a route that ran into that block
            // through its other end.
            if (identities.KeyOfRouteEnd(route.ExitSignalId) is { } exit
                && signals.TryGetValue(exit, out var closing) && !closing.IsEntry)
            {
                var arrival = new BlockEndSlot(closing.BlockId,
                    closing.End == BlockEndLockProtocol.End1 ? BlockEndLockProtocol.End2 : BlockEndLockProtocol.End1,
                    BlockEndLockProtocol.Entry);
                if (!slots.Contains(arrival)) slots.Add(arrival);
            }
            builder[routeId] = slots.ToImmutable();
        }
        return builder.ToImmutable();
    }
}
