/*
 * Works out which signal heads may share an accessory address on one connection, caching the
 * result per layout definition so For resolves each definition once. Resolve first marks heads
 * whose address a turnout owns. It then groups the other addressed heads by connection and base
 * address, and keeps only the groups with two or more heads. A group is settled when exactly one
 * of its heads is drawn on the layout and all its masts differ: the drawn head then decides the
 * others. Conflicts are spread across groups and masts until nothing changes, and masts that still
 * follow one target mast head-for-head are marked as mirrors.
 */
using System.Collections.Frozen;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Core;

/// <summary>Heads sharing one accessory address on one connection: a single head drawn on the layout decides the aspect and the other masts mirror it; anything else, and any routed mast, is a conflict.</summary>
internal sealed class SharedSignalHeads
{
    internal const string MirrorReason = "signal_output_mirrors_head";
    internal const string ConflictReason = "signal_output_address_conflict";

    /// <summary>
    /// Keys are held weakly, so a cached result lasts only as long as its definition.
    /// </summary>
    static readonly ConditionalWeakTable<LayoutRuntimeDefinition, SharedSignalHeads> Cache = new();

    private SharedSignalHeads(
        IReadOnlyList<NativeSignalHeadBinding> heads,
        FrozenDictionary<Guid, Guid> mirrorOf)
    {
        Heads = heads;
        MirrorOf = mirrorOf;
    }

    internal IReadOnlyList<NativeSignalHeadBinding> Heads { get; }
    /// <summary>Mirroring mast key to the key of the mast whose aspect it shows.</summary>
    internal FrozenDictionary<Guid, Guid> MirrorOf { get; }

    internal static SharedSignalHeads For(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Cache.GetValue(definition, Resolve);
    }

    private static SharedSignalHeads Resolve(LayoutRuntimeDefinition definition)
    {
        var ownership = AccessoryAddressOwnership.For(definition);
        var heads = definition.SignalHeadBindings;
        // The list is rebuilt only when some head without a reason is turnout-owned; heads that
        // already carry a reason keep it.
        if (heads.Any(head => head.Reason is null && ownership.HeadOwnedByTurnout(head)))
            heads = Array.AsReadOnly(heads.Select(head => head.Reason is not null || !ownership.HeadOwnedByTurnout(head)
                ? head : head with { Reason = "signal_output_turnout_owned" }).ToArray());

        // Turnout-owned heads, and heads without a connection or base address, never share an
        // address.
        var groups = heads
            .Where(head => head.Reason != "signal_output_turnout_owned" && head.ConnectionId is not null && head.HeadBaseAddress is not null)
            .GroupBy(head => (head.ConnectionId, head.HeadBaseAddress))
            .Where(group => group.Count() > 1)
            .Select(group => group.ToArray())
            .ToArray();
        // With no shared address, the heads come back with only the turnout marks and an empty
        // mirror map, and the layout and route lookups are skipped.
        if (groups.Length == 0) return new SharedSignalHeads(heads, FrozenDictionary<Guid, Guid>.Empty);
        var identities = SignalIdentities.For(definition);
        // A mast without an identity key falls back to its signal node id.
        Guid Key(Guid mastId, Guid node) => identities.KeyOfMast(mastId) ?? node;
        var drawnOnLayout = definition.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Select(cell => cell.GraphNodeId).OfType<Guid>().ToHashSet();

        // Route signal ids that are not GUIDs, or are empty, are dropped. A mast named as any
        // route's entrance or exit can never mirror.
        var routed = definition.SignalInterlockingRoutes
            .SelectMany(route => new[] { route.EntranceSignalId, route.ExitSignalId })
            .Select(id => Guid.TryParse(id, out var g) ? g : Guid.Empty)
            .Where(id => id != Guid.Empty).ToHashSet();
        var conflicted = new HashSet<Guid>();
        var decidedBy = new Dictionary<Guid, NativeSignalHeadBinding>();
        foreach (var group in groups)
        {
            var drawn = group.Where(head => drawnOnLayout.Contains(head.SignalNodeId)).ToArray();
            // Example: three heads on three masts with one drawn gives true; two drawn heads, or
            // two heads with the same key, put the whole group in conflict.
            bool aspectShared = drawn.Length == 1 && group.Select(head => Key(head.MastId, head.SignalNodeId)).Distinct().Count() == group.Length;
            foreach (var head in group)
            {
                // The drawn head gets no entry, so it is never the one being decided.
                if (!aspectShared) conflicted.Add(head.HeadId);
                else if (head.HeadId != drawn[0].HeadId) decidedBy[head.HeadId] = drawn[0];
            }
        }
        var mastIds = heads.Where(head => decidedBy.ContainsKey(head.HeadId)).Select(head => head.MastId).Distinct().ToArray();
        // A mast mirrors only when it is unrouted and every head is decided and unconflicted. All
        // of its heads must also be decided by one target mast at the same ordinal, and the mast
        // must have as many heads as that target. Example: heads 0 and 1 decided by heads 0 and 1
        // of a two-head target mirror; if the target has three heads, they do not.
        bool Mirrored(Guid mast)
        {
            var members = heads.Where(head => head.MastId == mast).ToArray();
            if (routed.Contains(mast) || members.Any(head => conflicted.Contains(head.HeadId) || !decidedBy.ContainsKey(head.HeadId)))
                return false;
            var target = decidedBy[members[0].HeadId].MastId;
            return members.All(head => decidedBy[head.HeadId].MastId == target && decidedBy[head.HeadId].Ordinal == head.Ordinal)
                && members.Length == heads.Count(head => head.MastId == target);
        }
        // A conflict anywhere in a group taints the whole group, and a mast that fails Mirrored
        // puts all its decided heads in conflict, which can taint further groups. The loop ends
        // because the conflict set only grows.
        bool changed;
        do
        {
            changed = false;
            foreach (var group in groups.Where(g => g.Any(h => conflicted.Contains(h.HeadId))))
                foreach (var head in group) changed |= conflicted.Add(head.HeadId);
            foreach (var mast in mastIds.Where(mast => !Mirrored(mast)))
                foreach (var head in heads.Where(head => head.MastId == mast && decidedBy.ContainsKey(head.HeadId)))
                    changed |= conflicted.Add(head.HeadId);
        } while (changed);
        var mirroredMasts = mastIds.Where(Mirrored).ToHashSet();
        // Each mirroring mast's key maps to the key of the mast that decided its first head.
        var mirrorOf = heads.Where(head => mirroredMasts.Contains(head.MastId)).GroupBy(head => head.MastId).ToDictionary(
            group => Key(group.Key, group.First().SignalNodeId),
            group => Key(decidedBy[group.First().HeadId].MastId, decidedBy[group.First().HeadId].SignalNodeId));
        // A conflict wins over a mirror; other heads keep their existing reason, including the
        // turnout mark.
        return new SharedSignalHeads(
            Array.AsReadOnly(heads.Select(head => !conflicted.Contains(head.HeadId) ? mirroredMasts.Contains(head.MastId)
                ? head with { Reason = MirrorReason } : head : head with { Reason = ConflictReason }).ToArray()),
            mirrorOf.ToFrozenDictionary());
    }
}
