/*
 * Converts train facing between two conventions: graph orientation, which follows edge
 * source-to-target direction, and block-end order, which follows the numbered ends (1 and 2) that
 * BlockEndOrders gives a block's tracks when the block is ordered. Convention picks the one that
 * applies to a block. Restore converts a saved facing, FromHead derives facing from the edge under
 * the train's head, and Behind lists the edges at the end the facing points away from. Unordered
 * blocks, and head edges with no resolved end, fall back to the graph mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class BlockEndFacing
{
    internal static SavedFacingConvention Convention(
        LayoutRuntimeDefinition layout,
        Guid blockId)
    {
        return BlockEndOrders.For(layout, blockId).IsOrdered
            ? SavedFacingConvention.BlockEndOrder
            : SavedFacingConvention.GraphOrientation;
    }

    internal static TrainFacingOrientation Restore(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        TrainFacingOrientation facing,
        SavedFacingConvention convention)
    {
        // A GraphOrientation save is reinterpreted through the graph mapping, while a
        // BlockEndOrder save is already in block-end terms and passes through unchanged.
        return convention == SavedFacingConvention.GraphOrientation
            ? FromGraph(
                layout,
                blockId,
                facing == TrainFacingOrientation.TowardBlockEnd)
            : facing;
    }

    internal static TrainFacingOrientation FromGraph(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        bool graphTowardEnd)
    {
        // A null result means no end-resolved edge was found or the edges disagree, and it counts
        // as true, so graph toward-end maps straight to TowardBlockEnd; false inverts the mapping.
        bool flipped = StoredMatchesGraph(layout, blockId) ?? true;
        return graphTowardEnd != flipped
            ? TrainFacingOrientation.TowardBlockStart
            : TrainFacingOrientation.TowardBlockEnd;
    }

    internal static TrainFacingOrientation FromHead(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        RuntimeGraphEdge headEdge,
        bool facesAlongEdge)
    {
        ArgumentNullException.ThrowIfNull(headEdge);

        BlockEndOrdering order = BlockEndOrders.For(layout, blockId);
        bool leavesFrom = headEdge.SourceNodeId == blockId;
        bool enters = headEdge.TargetNodeId == blockId;
        // Only edges touching the block on exactly one side qualify, so self-loops and edges away
        // from the block fall through to FromGraph.
        if (order.IsOrdered && leavesFrom != enters &&
            order.EndOf(new BlockEndTrack(
                headEdge.Id,
                leavesFrom
                    ? headEdge.TargetNodeId
                    : headEdge.SourceNodeId)) is { } end
        )
        {
            // Example: the head edge leaves the block from end 2 and the train faces along it,
            // giving towardEnd 2 and TowardBlockEnd; facing against it gives 3 - 2 = 1 and
            // TowardBlockStart.
            int towardEnd = leavesFrom == facesAlongEdge
                ? end
                : (3 - end);
            return towardEnd == 2
                ? TrainFacingOrientation.TowardBlockEnd
                : TrainFacingOrientation.TowardBlockStart;
        }

        return FromGraph(layout, blockId, facesAlongEdge);
    }

    internal static IReadOnlyList<(RuntimeGraphEdge Edge, bool Leaving)> Behind(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        IEnumerable<RuntimeGraphEdge> incident,
        TrainFacingOrientation stored)
    {
        BlockEndOrdering order = BlockEndOrders.For(layout, blockId);
        if (!order.IsOrdered)
        {
            // Callers get null, not an empty list, for an unordered block.
            return null;
        }

        int behind = stored == TrainFacingOrientation.TowardBlockEnd
            ? 1
            : 2;
        List<(RuntimeGraphEdge, bool)> result = [];
        // Each pair's flag is true when the edge's target is the block.
        result.AddRange(incident
            .Where(edge => (edge.SourceNodeId == blockId)
                != (edge.TargetNodeId == blockId) &&
                order.EndOf(new BlockEndTrack(
                    edge.Id,
                    edge.SourceNodeId == blockId
                        ? edge.TargetNodeId
                        : edge.SourceNodeId)) == behind)
            .Select(edge => (edge, edge.TargetNodeId == blockId)));
        return result.AsReadOnly();
    }

    private static bool? StoredMatchesGraph(
        LayoutRuntimeDefinition layout,
        Guid blockId)
    {
        BlockEndOrdering order = BlockEndOrders.For(layout, blockId);
        if (!order.IsOrdered)
        {
            return true;
        }

        bool? flipped = null;
        foreach (RuntimeGraphEdge edge
            in BlockEndDirections.Incident(layout, blockId))
        {
            bool leavesFrom =
                edge.SourceNodeId == blockId;
            if (leavesFrom == (edge.TargetNodeId == blockId) ||
                order.EndOf(new BlockEndTrack(
                    edge.Id,
                    leavesFrom
                        ? edge.TargetNodeId
                        : edge.SourceNodeId)) is not { } end)
            {
                continue;
            }

            // This is true when the edge leaves through end 2 or enters through end 1, and a
            // single disagreeing edge makes the whole answer null.
            bool isFlip = leavesFrom == (end == 2);
            if (flipped is { } known && known != isFlip)
            {
                return null;
            }
            flipped = isFlip;
        }

        return flipped;
    }
}
