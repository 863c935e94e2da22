/*
 * Layout-side helpers of the plan. BlockConfigs gathers a block's config roots from its block
 * panel cells and graph node; these feed the out-of-service and direction rules. MirroredCells
 * finds which drawings of a block run against their axis, and those cells are attached to each
 * observation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static partial class NativeBlockExitVerdicts
{
    private sealed partial class Plan
    {
        /// <summary>
        /// The block's configuration roots: those of its panel cells of a
        /// block element type, then that of its graph node.
        /// </summary>
        internal static List<JsonElement> BlockConfigs(
            LayoutRuntimeDefinition layout,
            Guid block)
        {
            var result = new List<JsonElement>();
            foreach (var cell in layout.PanelDocument.TopologyPanels
                .SelectMany(panel => panel.Cells)
                .Where(cell => cell.GraphNodeId == block && cell.ElementTypeCode.StartsWith(
                    "block",
                    StringComparison.OrdinalIgnoreCase)))
            {
                // A cell whose config does not parse to an object, or has no governed root, adds
                // nothing.
                var parsed = Parse(cell.ConfigJson);
                if (parsed is { } value
                    && BlockGovernedConfiguration.Root(value) is { } root)
                    result.Add(root);
            }
            // The node's root comes last, so callers that take the first match prefer cell
            // configs.
            var node = layout.Nodes.FirstOrDefault(row => row.Id == block);
            if (node is not null && Parse(node.ConfigJson) is { } nodeConfig
                && BlockGovernedConfiguration.Root(nodeConfig) is { } nodeRoot)
                result.Add(nodeRoot);
            return result;
        }

        /// <summary>
        /// The mirror geometry: the cells of each drawing whose ordered ends
        /// run against the drawing's axis.
        /// </summary>
        private static ImmutableArray<Guid> MirroredCells(
            LayoutRuntimeDefinition layout,
            IReadOnlyList<BlockEndGeometryPanel> panels,
            Guid block)
        {
            var projection = BlockEndDirections.Project(layout, block);
            if (projection?.Drawings.IsDefaultOrEmpty ?? true)
                return [];
            // A cell repeated across panels keeps the first copy seen.
            var cells = panels.SelectMany(panel => panel.Cells)
                .GroupBy(cell => cell.CellId)
                .ToDictionary(group => group.Key, group => group.First());
            var result = ImmutableArray.CreateBuilder<Guid>();
            foreach (var drawing in projection.Drawings)
            {
                var first = drawing.Ends.FirstOrDefault(row => row.OrderedEnd == 1)?.Direction;
                var second = drawing.Ends.FirstOrDefault(row => row.OrderedEnd == 2)?.Direction;
                // A drawing lacking either ordered end, or with an unrecognised direction, is
                // skipped.
                if (Vector(first) is not { } a || Vector(second) is not { } b) continue;
                var span = drawing.CellIds.Select(id => cells.GetValueOrDefault(id))
                    .OfType<BlockEndGeometryCell>()
                    .Where(cell => cell.IsBlockMarker).ToArray();
                // Example: end1 "right" (1,0) and end2 "left" (-1,0) in a horizontal drawing give
                // 1 > -1, so all its cells are mirrored. A vertical drawing compares y first,
                // where "down" is +1.
                var vertical = span.Length != 0 && span.All(cell => cell.SpanHeight > cell.SpanWidth);
                var mirrored = vertical
                    ? a.cy > b.cy || (a.cy == b.cy && a.cx > b.cx)
                    : a.cx > b.cx || (a.cx == b.cx && a.cy > b.cy);
                if (mirrored) result.AddRange(drawing.CellIds);
            }
            return result.ToImmutable();
        }

        /// <summary>
        /// Screen vectors with y growing downward. Any other string, including differently cased
        /// text, gives null.
        /// </summary>
        private static (int cx, int cy)? Vector(string? direction) => direction switch
        {
            "right" => (1, 0),
            "up-right" => (1, -1),
            "up" => (0, -1),
            "up-left" => (-1, -1),
            "left" => (-1, 0),
            "down-left" => (-1, 1),
            "down" => (0, 1),
            "down-right" => (1, 1),
            _ => null,
        };
    }
}
