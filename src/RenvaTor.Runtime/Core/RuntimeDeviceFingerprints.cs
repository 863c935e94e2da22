/*
 * Derives SHA-256 hex fingerprints for panel cells and for movable graph nodes, so a change to
 * authored data, controls, bindings or edges shows up as a changed hash. Cells hashes each cell on
 * its own. MovableNodes folds those cell hashes into a hash per switch, crossing or track-segment
 * node, and computes them itself when none are passed in.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal static class RuntimeDeviceFingerprints
{
    /// <summary>
    /// A caller-supplied cellFingerprints map is used as is, so it decides which cells count toward
    /// each node.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, string> MovableNodes(
        LayoutRuntimeDefinition layout,
        IReadOnlyDictionary<Guid, string>? cellFingerprints = null)
    {
        // The filtered layout also goes to Cells, so turnout controls are resolved against the
        // same reduced panel set.
        cellFingerprints ??= Cells(layout with
        {
            // Control column cells take part only when they are turnouts.
            PanelDocument = layout.PanelDocument with
            {
                Panels = layout.PanelDocument.Panels
                    .Select(panel => panel with
                    {
                        Cells = panel.Cells
                            .Where(cell => cell.Band != 1 || cell.ElementTypeCode
                                .StartsWith("turnout", StringComparison.OrdinalIgnoreCase))
                            .ToImmutableArray()
                    })
                    .ToImmutableArray()
            }
        }, layout.PanelDocument.Panels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.Band != 1 || cell.ElementTypeCode
                .StartsWith("turnout", StringComparison.OrdinalIgnoreCase)));

        var hardware = layout.HardwareBindings.ToLookup(b => b.TargetId);
        // Only topology cells that have a graph node and a fingerprint are grouped, so cells
        // filtered out above add nothing to their node.
        var cells = layout.PanelDocument.TopologyPanels
            .SelectMany(p => p.Cells)
            .Where(c => c.GraphNodeId.HasValue && cellFingerprints.ContainsKey(c.CellId))
            .ToLookup(c => c.GraphNodeId!.Value);
        // A self-loop edge is indexed once under its node, so its data is not hashed twice.
        var edges = layout.Edges
            .SelectMany(edge => edge.SourceNodeId == edge.TargetNodeId
                ? new[] { (edge.SourceNodeId, edge) }
                : new[] { (edge.SourceNodeId, edge), (edge.TargetNodeId, edge) })
            .ToLookup(pair => pair.Item1, pair => pair.Item2);
        // Every part is sorted by Id, so input order does not change the hash; a node with no
        // cells, bindings or edges still hashes with empty newline-separated parts.
        return layout.Nodes
            .Where(n => n.Kind is RuntimeGraphNodeKind.Switch or RuntimeGraphNodeKind.Crossing or RuntimeGraphNodeKind.TrackSegment)
            .ToFrozenDictionary(n => n.Id, n => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{n.Data.GetRawText()}\n{string.Join('\n', cells[n.Id].OrderBy(c => c.CellId).Select(c => cellFingerprints[c.CellId]))}\n{string.Join('\n', hardware[n.Id].OrderBy(b => b.Id).Select(b => b.Data.GetRawText()))}\n{string.Join('\n', edges[n.Id].OrderBy(e => e.Id).Select(e => e.Data.GetRawText()))}"))));
    }

    /// <summary>
    /// One SHA-256 per cell: its authored data, the turnout control definition of its
    /// graph node, and its hardware binding(s). Pass just the cells you need to avoid
    /// hashing the whole layout.
    /// </summary>
    internal static IReadOnlyDictionary<Guid, string> Cells(
        LayoutRuntimeDefinition layout,
        IEnumerable<RuntimePanelCell>? selectedCells = null)
    {
        var controls = TurnoutControlProjection.Resolve(layout);
        var hardware = layout.HardwareBindings.ToLookup(b => b.TargetId);
        return (selectedCells ?? layout.PanelDocument.Panels.SelectMany(p => p.Cells)).ToFrozenDictionary(c => c.CellId, c =>
        {
            // A cell without a graph node, or whose node has no resolved control, contributes an
            // empty control line.
            var control = c.GraphNodeId.HasValue
                ? controls.Find(new TurnoutIdentity(c.GraphNodeId.Value, 1))?.Data.GetRawText()
                : null;
            // Bindings may target the cell or its graph node; DistinctBy keeps a binding listed
            // under both from being hashed twice.
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{c.Data.GetRawText()}\n{control ?? ""}\n{string.Join('\n', (c.GraphNodeId.HasValue ? hardware[c.CellId].Concat(hardware[c.GraphNodeId.Value]) : hardware[c.CellId]).DistinctBy(b => b.Id).OrderBy(b => b.Id).Select(b => b.Data.GetRawText()))}")));
        });
    }
}
