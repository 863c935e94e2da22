/*
 * Builds, once per layout instance, frozen lookups that map signal masts, head bindings and panel
 * cells to one equipment key per signal. A mast alone on its graph node is keyed by the node id.
 * Masts that share a node keep their own mast ids, so the node itself stays ambiguous. The
 * constructor computes the mast keys first, and every other index is derived from them; CellKeys
 * resolves panel cells by node, then declared cell, then block-end slot. Callers get an instance
 * through For, which caches it per layout, and then query keys, names, cells and nodes or resolve
 * a raw target against a set of known ids.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Recognises the ids that designate a single grouped signal.</summary>
/// <remarks>Identity is normalized once per immutable authored layout.  Signals are joined by a
/// shared graph node, panel cell, head binding or manual-block marker slot, always by exact ids.</remarks>
internal sealed class SignalIdentities
{
    /// <summary>
    /// Refusal code that Resolve sets when the target is a graph node carrying more than one mast.
    /// </summary>
    internal const string Ambiguous = "signal_identity_ambiguous";
    /// <summary>
    /// Weakly keyed on the layout instance, so a cached entry lives only as long as its layout and
    /// is reused by every For call on it.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, SignalIdentities> Cache = new();

    private readonly FrozenDictionary<Guid, Guid> keyByMast;
    private readonly FrozenDictionary<Guid, SignalMastDefinition> mastByKey;
    private readonly FrozenDictionary<Guid, ImmutableArray<Guid>> keysByNode;
    /// <summary>
    /// Only heads bound exactly once to a mast in the layout appear here, so a head bound twice
    /// never resolves.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid> keyByHead;
    private readonly FrozenDictionary<Guid, Guid> keyByCell;
    /// <summary>
    /// Holds display names only for masts on shared nodes, where the node name cannot tell the
    /// signals apart.
    /// </summary>
    private readonly FrozenDictionary<Guid, string> nameByKey;
    /// <summary>
    /// Reverse of keyByCell, built on the first CellsOf call and then reused.
    /// </summary>
    private FrozenDictionary<Guid, ImmutableArray<Guid>>? cellsByKey;

    private SignalIdentities(LayoutRuntimeDefinition layout)
    {
        var candidates = layout.SignalMasts.GroupBy(mast => mast.NodeId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var keys = new Dictionary<Guid, Guid>();
        foreach (var mast in layout.SignalMasts)
            keys[mast.MastId] = candidates[mast.NodeId].Length == 1 ? mast.NodeId : mast.MastId;

        keyByMast = keys.ToFrozenDictionary();
        // Indexed by key, so a lone mast is found by its node id and a shared-node mast by its
        // mast id.
        mastByKey = layout.SignalMasts.ToFrozenDictionary(mast => keys[mast.MastId]);
        // Ordering by guid keeps every shared-node answer identical regardless of the
        // order in which the layout lists its signal masts.
        keysByNode = candidates.ToFrozenDictionary(row => row.Key,
            row => row.Value.Select(mast => keys[mast.MastId]).Order().ToImmutableArray());

        keyByHead = layout.SignalHeadBindings
            .Where(head => keys.ContainsKey(head.MastId))
            .GroupBy(head => head.HeadId)
            .Where(group => group.Count() == 1)
            .ToFrozenDictionary(group => group.Key, group => keys[group.First().MastId]);

        keyByCell = CellKeys(layout, keys);
        // Cells with blank names are skipped, and a repeated cell id keeps the first name seen.
        var cellNames = layout.PanelDocument.Panels.SelectMany(panel => panel.Cells)
            .Where(cell => !string.IsNullOrWhiteSpace(cell.Name))
            .GroupBy(cell => cell.CellId)
            .ToDictionary(group => group.Key, group => group.First().Name);
        // The test keys[mast.MastId] != mast.NodeId keeps only shared-node masts; when several
        // named cells map to one key, the cell with the lowest id supplies the name.
        nameByKey = keyByCell.Where(row => mastByKey.TryGetValue(row.Value, out var mast)
                && keys[mast.MastId] != mast.NodeId && cellNames.ContainsKey(row.Key))
            .GroupBy(row => row.Value)
            .ToFrozenDictionary(group => group.Key,
                group => cellNames[group.OrderBy(row => row.Key).First().Key]);
    }

    /// <summary>
    /// Falls back to the caller's name for the node behind the key; for an unknown key, NodeOf
    /// returns the key itself.
    /// </summary>
    internal string NameOf(Guid key, Func<Guid, string> nodeName)
        => nameByKey.TryGetValue(key, out var name) ? name : nodeName(NodeOf(key));

    private static FrozenDictionary<Guid, Guid> CellKeys(
        LayoutRuntimeDefinition layout, IReadOnlyDictionary<Guid, Guid> keys)
    {
        var result = new Dictionary<Guid, Guid>();
        var candidates = layout.SignalMasts.GroupBy(mast => mast.NodeId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var byCell = layout.SignalMasts.Where(mast => mast.CellId.HasValue)
            .GroupBy(mast => mast.CellId!.Value)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single());
        foreach (var cell in layout.PanelDocument.Panels.SelectMany(panel => panel.Cells))
        {
            // A cell that is not on a graph node carrying at least one mast is never claimed.
            if (cell.GraphNodeId is not { } node || !candidates.TryGetValue(node, out var rows))
                continue;
            // Tests run in order: a lone mast wins outright; next, a mast on this node that is the
            // only one naming this cell; next, exactly one block-end slot match. Otherwise the
            // cell stays unclaimed.
            if (rows.Length == 1) result[cell.CellId] = keys[rows[0].MastId];
            else if (byCell.TryGetValue(cell.CellId, out var mast) && mast.NodeId == node)
                result[cell.CellId] = keys[mast.MastId];
            else if (BlockEndSlot(cell.ConfigJson) is { } slot)
            {
                // Role is compared by its enum name text against the slot's Entry or Exit.
                var match = rows.Where(mast => mast.Attachment is { } attachment
                    && attachment.BlockMarkerCellId == slot.MarkerCellId
                    && attachment.BlockEnd == slot.BlockEnd
                    && attachment.Role.ToString() == slot.Role).ToArray();
                if (match.Length == 1) result[cell.CellId] = keys[match[0].MastId];
            }
        }
        return result.ToFrozenDictionary();
    }

    /// <summary>The marker/end/role slot named by the header-panel facade cell.</summary>
    internal static (Guid MarkerCellId, string BlockEnd, string Role)? BlockEndSlot(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                || !document.RootElement.TryGetProperty("blockEndSlot", out var value)
                || value.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;
            // Expects a marker guid, an end and a role separated by colons, e.g. a non-empty guid
            // followed by :End2:Exit. Any other shape, an empty guid or unparsable JSON yields
            // null.
            var parts = value.GetString()!.Split(':');
            return parts.Length == 3 && Guid.TryParse(parts[0], out var marker) && marker != Guid.Empty
                && parts[1] is "End1" or "End2" && parts[2] is "Entry" or "Exit"
                ? (marker, parts[1], parts[2]) : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Combines mast keys with signal-kind graph nodes and hardware-bound signal targets. The last
    /// two are dropped when the id is a node carrying masts, since the mast keys already cover it.
    /// The result is distinct and sorted.
    /// </summary>
    internal ImmutableArray<Guid> AllSignalIds(LayoutRuntimeDefinition layout)
        => keyByMast.Values.Concat(layout.Nodes.Where(node => node.Kind == RuntimeGraphNodeKind.Signal)
                .Select(node => node.Id)
                .Concat(layout.HardwareBindings.Where(row => row.Target == RuntimeHardwareTarget.Signal)
                    .Select(row => row.TargetId))
                .Where(id => !keysByNode.ContainsKey(id)))
            .Distinct().Order().ToImmutableArray();

    /// <summary>
    /// Returns the cell ids that claim the key, sorted, or an empty array when none do.
    /// </summary>
    internal ImmutableArray<Guid> CellsOf(Guid key)
        => (cellsByKey ??= keyByCell.GroupBy(row => row.Value).ToFrozenDictionary(
            group => group.Key, group => group.Select(row => row.Key).Order().ToImmutableArray()))
            .GetValueOrDefault(key, []);

    /// <summary>A signalling cell's owning equipment key, or null when the cell is not
    /// one this instance claims.</summary>
    internal Guid? KeyOfCell(Guid cellId)
        => keyByCell.TryGetValue(cellId, out var key) ? key : null;

    internal static SignalIdentities For(LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Cache.GetValue(layout, static definition => new SignalIdentities(definition));
    }

    internal bool HasSharedNodes => keysByNode.Values.Any(keys => keys.Length > 1);
    /// <summary>
    /// The indexer throws KeyNotFoundException for a mast not in the layout; KeyOfMast is the form
    /// that returns null instead.
    /// </summary>
    internal Guid KeyOf(SignalMastDefinition mast) => keyByMast[mast.MastId];
    internal Guid? KeyOfMast(Guid mastId)
        => keyByMast.TryGetValue(mastId, out var key) ? key : null;

    /// <summary>Signalling markers name a route end by a mast id; falls back to the raw id
    /// for topology nodes and unknown ends.</summary>
    internal Guid? KeyOfRouteEnd(string id)
        => SignalTopologyIdentity.Node(id) is { } mast ? KeyOfMast(mast) ?? mast : null;
    internal IReadOnlyDictionary<Guid, Guid> KeysByMast => keyByMast;

    /// <summary>The mast behind an equipment key,
    /// or null when the key is bound to a shared graph node.</summary>
    internal SignalMastDefinition? MastOf(Guid key)
        => mastByKey.GetValueOrDefault(key);

    /// <summary>The shared graph node a key serves; the key itself when it has one signal.</summary>
    internal Guid NodeOf(Guid key) => mastByKey.TryGetValue(key, out var mast) ? mast.NodeId : key;
    /// <summary>
    /// Returns the sorted keys of the masts on the node, or an empty array for a node without
    /// masts.
    /// </summary>
    internal ImmutableArray<Guid> KeysOnNode(Guid node) => keysByNode.GetValueOrDefault(node, []);
    internal bool IsSharedNode(Guid node) => keysByNode.TryGetValue(node, out var keys) && keys.Length > 1;

    /// <summary>
    /// Checks run in order. An empty target gives null with no refusal. A shared node is refused
    /// before known is consulted, even when known contains it. Then the raw target, its mast key
    /// and its head key are tried in turn, each accepted only if known contains the result. A miss
    /// returns null with refusal left null.
    /// </summary>
    internal Guid? Resolve(Guid target, IReadOnlySet<Guid> known, out string? refusal)
    {
        refusal = null;
        if (target == Guid.Empty) return null;
        if (keysByNode.TryGetValue(target, out var sharedKeys) && sharedKeys.Length > 1)
        {
            refusal = Ambiguous;
            return null;
        }
        if (known.Contains(target)) return target;
        if (keyByMast.TryGetValue(target, out var key) && known.Contains(key)) return key;
        return keyByHead.TryGetValue(target, out key) && known.Contains(key) ? key : null;
    }
}
