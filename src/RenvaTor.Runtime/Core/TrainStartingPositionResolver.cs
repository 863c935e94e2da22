/*
 * Checks imported train starting positions against a layout and turns them into report rows.
 * ForBlock drives the flow: it first finds trains listed more than once across the whole catalog.
 * For each row on the requested block, it gets the first problem from Review and passes it, with a
 * "ready" or "needs_review" status, to Describe. Describe adds the facing edge and head placement
 * only when the block exists, the facing end is 1 or 2 and the block's ends are ordered. Report
 * keeps at most 1000 rows.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class TrainStartingPositionResolver
{
    /// <summary>
    /// Groups by RuntimeTrainId over every row, not one block, so a train placed on two blocks is
    /// flagged on both; rows with neither TrainId nor RollingStockId share Guid.Empty and count as
    /// duplicates of each other.
    /// </summary>
    internal static HashSet<Guid> TrainsListedTwice(TrainStartingPositionCatalog catalog)
    {
        return catalog.Rows
            .GroupBy(row => row.RuntimeTrainId)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet();
    }

    internal static string? Review(
        LayoutRuntimeDefinition layout,
        TrainStartingPosition row,
        bool trainKnown,
        IReadOnlySet<Guid> listedTwice)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(row);
        // Checks run in a fixed order and the first failure is returned, so a duplicated train on
        // a missing block reports listed_twice; an imported NeedsReview text is passed through as
        // the reason.
        if (listedTwice.Contains(row.RuntimeTrainId)) { return "starting_position_train_listed_twice"; }
        if (row.NeedsReview is { } source) { return source; }
        if (row.BlockNodeId is not { } block || layout.Blocks.All(entry => entry.BlockId != block))
        {
            return "starting_position_block_not_on_layout";
        }
        if (!trainKnown) { return "starting_position_train_not_on_layout"; }
        if (row.FacingEnd is not (1 or 2)) { return "starting_position_facing_missing"; }
        return BlockEndOrders.For(layout, block).IsOrdered
            ? null
            : "starting_position_block_ends_unordered";
    }

    internal static TrainStartingPositionRow Describe(
        LayoutRuntimeDefinition layout,
        TrainStartingPosition row,
        string? runtimeName,
        string status,
        string? reason)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(row);
        // The block is kept only when it appears in layout.Blocks; otherwise Describe returns the
        // plain projection without placement fields.
        var block = row.BlockNodeId is { } id
            && layout.Blocks.Any(entry => entry.BlockId == id)
                ? id
                : (Guid?)null;
        // A non-empty node name from the layout wins over the imported BlockName.
        string? blockName = block is { } known
            ? layout.Nodes.FirstOrDefault(node => node.Id == known)?.Name is { Length: > 0 } name
                ? name
                : row.BlockName
            : row.BlockName;
        var projection = new TrainStartingPositionRow(
            row.Id,
            row.BlockNodeId,
            Clip(blockName),
            runtimeName is not null ? row.RuntimeTrainId : null,
            Clip(string.IsNullOrWhiteSpace(runtimeName) ? row.TrainName : runtimeName),
            row.FacingEnd,
            status,
            reason);
        if (block is not { } resolvedBlock
            || row.FacingEnd is not (1 or 2)
            || !BlockEndOrders.For(layout, resolvedBlock).IsOrdered)
        {
            return projection;
        }

        var placement = BlockHeadPlacement.Resolve(
            layout,
            resolvedBlock,
            row.FacingEnd.Value,
            row.HeadPlacement,
            row.BlockMarkerCellId);
        // End 2 sets FacingTowardBlockEnd; the head distance is rounded to one decimal, e.g. 12.34
        // becomes 12.3.
        return projection with
        {
            FacingEdgeId = FacingEdge(layout, resolvedBlock, row.FacingEnd.Value),
            FacingTowardBlockEnd = row.FacingEnd.Value == 2,
            HeadFromFacedEndMm = Math.Round(placement.FromFacedEndMm, 1),
            HeadBehindFoulPoint = placement.BehindFoulPoint
        };
    }

    internal static Guid? FacingEdge(LayoutRuntimeDefinition layout, Guid blockId, int end)
    {
        var order = BlockEndOrders.For(layout, blockId);
        if (!order.IsOrdered) { return null; }
        // Keeps edges with exactly one endpoint on the block, which excludes self-loops, whose far
        // node the end order maps to the requested end.
        var candidates = BlockEndDirections.Incident(layout, blockId)
            .Where(edge =>
                edge.SourceNodeId == blockId != (edge.TargetNodeId == blockId)
                && order.EndOf(new BlockEndTrack(
                    edge.Id,
                    edge.SourceNodeId == blockId ? edge.TargetNodeId : edge.SourceNodeId)) == end)
            .Select(edge => edge.Id)
            .ToArray();
        // Zero matches or several ambiguous ones both give null.
        return candidates.Length == 1 ? candidates[0] : null;
    }

    internal static TrainStartingPositionReport Report(
        string source,
        TrainStartingPositionCatalog catalog,
        IEnumerable<TrainStartingPositionRow> rows)
    {
        var (sourceName, importedAt) = catalog.Import;
        return new TrainStartingPositionReport(
            source,
            sourceName,
            importedAt,
            rows.Take(1000).ToArray().ToImmutableArray(),
            catalog.Skipped.IsDefault ? [] : catalog.Skipped);
    }

    internal static TrainStartingPositionReport? ForBlock(
        LayoutRuntimeDefinition layout,
        Guid blockId,
        string source,
        Func<Guid, string?> trainName)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(trainName);
        TrainStartingPositionCatalog catalog = layout.StartingPositions;
        // Returns null when the layout has no catalog, which differs from a report with no rows.
        if (!catalog.Present) { return null; }
        var listedTwice = TrainsListedTwice(catalog);
        return Report(
            source,
            catalog,
            catalog.Rows
                .Where(row => row.BlockNodeId is { } value && value == blockId)
                .Select(row =>
                {
                    var runtimeName = trainName(row.RuntimeTrainId);
                    var reason = Review(layout, row, runtimeName is not null, listedTwice);
                    return Describe(layout, row, runtimeName, reason is null ? "ready" : "needs_review", reason);
                }));
    }

    private static string Clip(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Null becomes empty; trimmed text is cut to 240 characters.
        return text.Length > 240 ? text[..240] : text;
    }
}
