namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Col and Row locate the end cell and InsideCol and InsideRow the cell next to it inside the
/// block. EdgeId, when present, is what identifies the end; NeighbourNodeId is used only without
/// it.
/// </summary>
public sealed record OrderedBlockEnd(
    int Col,
    int Row,
    int InsideCol,
    int InsideRow,
    Guid? EdgeId,
    Guid? NeighbourNodeId,
    bool IsEndOfTrack);

/// <summary>
/// A block's two ends in a direction of travel.
/// </summary>
public sealed record BlockEndOrdering(
    Guid BlockNodeId,
    Guid? HomePanelId,
    Guid? HomeMarkerCellId,
    OrderedBlockEnd? End1,
    OrderedBlockEnd? End2,
    string Source,
    string? Unordered)
{
    /// <summary>
    /// True only when both ends are known. An unordered block stays unlockable
    /// at either end, so the entry/exit sense has no meaning here.
    /// </summary>
    public bool IsOrdered => End1 is not null && End2 is not null;

    /// <summary>
    /// The end number of a direction pair, when the ordering knows the block's
    /// ends and one of them is the pair's node toward the block.
    /// </summary>
    public int? EndOf(BlockEndTrack track)
    {
        // Null also when one end is known, since a single end cannot fix a direction.
        if (!IsOrdered)
        {
            return null;
        }

        // End1 is tested first, so a track that matches both ends resolves to 1.
        if (Matches(End1!, track))
        {
            return 1;
        }

        return Matches(End2!, track) ? 2 : null;
    }

    /// <summary>
    /// An end with an edge id matches on the edge alone, even if its neighbour node differs; only
    /// an end with no edge id falls back to comparing neighbour nodes, and a null neighbour never
    /// matches.
    /// </summary>
    static bool Matches(OrderedBlockEnd end, BlockEndTrack track) =>
        end.EdgeId is { } edge
            ? track.EdgeId == edge
            : end.NeighbourNodeId is { } node && track.NeighbourNodeId == node;
}
