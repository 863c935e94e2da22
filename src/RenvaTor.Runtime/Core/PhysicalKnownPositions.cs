using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Facing facts of a train known to stand in a block: which of the block's ends it faces, read from
/// the edge it entered by and whether it faces away from that edge (toward increasing offsets).
/// </summary>
internal static class PhysicalKnownPositions
{
    /// <summary>
    /// Null when the entry edge is unknown or does not join the block at exactly one end.
    /// </summary>
    internal static TrainFacingOrientation? FacingOf(
        LayoutRuntimeDefinition layout, Guid blockId, Guid entryEdgeId, bool facingIncreasing)
    {
        ArgumentNullException.ThrowIfNull(layout);
        var entry = layout.Edges.FirstOrDefault(edge => edge.Id == entryEdgeId);
        if (entry is null) return null;
        var leaves = entry.SourceNodeId == blockId;
        var enters = entry.TargetNodeId == blockId;
        if (leaves == enters) return null;
        // Facing into the block along the entry edge runs with the edge when the edge enters the
        // block; facing back out runs with it when the edge leaves the block.
        return BlockEndFacing.FromHead(layout, blockId, entry, facingIncreasing ? enters : leaves);
    }

    /// <summary>
    /// The facing evidence a reported position gives: only a position inside a block, with its
    /// entry edge, says which end the train faces.
    /// </summary>
    internal static PhysicalFacingEvidence? FromPosition(
        LayoutRuntimeDefinition layout, PhysicalControlPosition position, bool thisRun)
    {
        ArgumentNullException.ThrowIfNull(position);
        return position.BlockId is { } block && position.BlockEntryEdgeId is { } entry
            && FacingOf(layout, block, entry, position.FacingIncreasing) is { } facing
                ? new PhysicalFacingEvidence(block, facing, position.UpdatedAtUtc, thisRun)
                : null;
    }
}
