namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>The blocksView projection of one block: its ends and the drawings they appear in.</summary>
public sealed record BlockEndProjection(
    Guid BlockNodeId,
    string Reason,
    ImmutableArray<BlockEndRow> Ends,
    ImmutableArray<BlockEndDrawing> Drawings)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it keeps the enum's default value unless
    /// an initializer sets it.
    /// </summary>
    public RailroadDirection RailroadDirection { get; init; }
}

/// <summary>One block end, showing what its track joins to.</summary>
public sealed record BlockEndRow(
    Guid EdgeId,
    Guid NeighbourNodeId,
    string NeighbourName,
    bool FacingTowardBlockEnd,
    string Direction,
    string DirectionReason,
    string Refusal)
{
    /// <summary>Which end of the block's ordered Ends this is, or null.</summary>
    public int? OrderedEnd { get; init; }
}
