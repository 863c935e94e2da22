/*
 * Checks train-placement traffic for the current session before the presentation layer uses it. A
 * request is passed to the shared protocol check. A response is accepted only when it describes
 * the requested layout and block. Its train list, starting-position report and optional block-end
 * projection must all be well formed and refer back to that block. OpenEnds and Token are internal
 * helpers that other code in this assembly can reuse for block-end rows.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Guards current-session train-placement requests and responses.</summary>
public static class TrainPlacementValidation
{
    /// <summary>
    /// Adds no rules of its own and defers entirely to the protocol's request check.
    /// </summary>
    public static bool ValidRequest(TrainPlacementRequest? request, string? path)
        => TrainPlacementProtocol.ValidRequest(request, path);

    /// <summary>Accepts only a response scoped to the same layout and block.</summary>
    public static bool ValidBoard(TrainPlacementBoardSnapshot? board, TrainPlacementRequest request)
    {
        // A board for a different layout or block is rejected even if it is otherwise well formed.
        // Source must be exactly "physical" or "simulation".
        if (board is null || board.LayoutId != request.LayoutId
            || board.BlockNodeId != request.BlockNodeId
            || board.Source is not ("physical" or "simulation")
            || board.BlockName is null || board.BlockName.Length > 240
            || board.Trains.IsDefault || board.Trains.Length > 500)
            return false;
        // Collects train ids so that a duplicate id anywhere in the list fails the whole board.
        var ids = new HashSet<Guid>();
        foreach (var train in board.Trains)
        {
            // When a train lists occupied blocks, its current block must be one of them. For
            // example, current X with occupied [Y, Z] is rejected, while an empty occupied list
            // skips that check.
            if (train is null || train.TrainId == Guid.Empty || !ids.Add(train.TrainId)
                || train.Name is null || train.Name.Length is 0 or > 240
                || train.CurrentBlockId == Guid.Empty
                || train.OccupiedBlocks.IsDefault || train.OccupiedBlocks.Length > 64
                || train.OccupiedBlocks.Any(block => block is null || block.BlockNodeId == Guid.Empty
                    || block.Name is null || block.Name.Length > 240)
                || (train.CurrentBlockId is { } currentId && train.OccupiedBlocks.Length > 0
                    && train.OccupiedBlocks.All(block => block.BlockNodeId != currentId)))
                return false;
        }
        // Starting positions must share the board's source and sit on the requested block. Block
        // ends may be absent but are checked when present.
        return TrainStartingPositionValidation.Valid(board.StartingPositions, board.Source,
                   request.BlockNodeId)
               && (board.BlockEnds is null || ValidBlockEnds(board.BlockEnds, request.BlockNodeId));
    }

    /// <summary>Rejects stale block ends or malformed authored-end ordering.</summary>
    public static bool ValidBlockEnds(BlockEndProjection ends, Guid blockNodeId)
    {
        // Every drawing's ends may only use edge ids that appear in the projection's own ends.
        if (ends.BlockNodeId != blockNodeId || !Token(ends.Reason) || ends.RailroadDirection is { IsValid: false }
            || ends.Ends.IsDefault || ends.Ends.Length > 16
            || !OpenEnds(ends.Ends)) return false;
        // Built only after OpenEnds has passed, so the edge ids here are known to be distinct and
        // non-empty.
        var known = ends.Ends.Select(row => row.EdgeId).ToHashSet();
        // Each drawing needs at least one non-empty cell id, and all of its end rows must pass the
        // same row rules.
        if (ends.Drawings.IsDefault || ends.Drawings.Length > 64) return false;
        foreach (var drawing in ends.Drawings)
            if (drawing is null || drawing.PanelId == Guid.Empty
                || drawing.CellIds.IsDefaultOrEmpty || drawing.CellIds.Length > 256
                || drawing.CellIds.Any(id => id == Guid.Empty) || drawing.Ends.IsDefault
                || !OpenEnds(drawing.Ends) || drawing.Ends.Any(row => !known.Contains(row.EdgeId)))
                return false;
        return true;
    }

    /// <summary>
    /// A success must carry no error or refusal subject and a matching board. A failure must carry
    /// no board, a 1–120 character error, and an optional refusal subject of at most 240 characters
    /// with no control characters.
    /// </summary>
    public static bool Matches(TrainPlacementResult? result, TrainPlacementRequest request)
        => result is { Success: true }
           ? result.ErrorMessage is null && result.RefusalSubject is null && ValidBoard(result.Board, request)
           : result is not null && result.Board is null && result.ErrorMessage is { Length: > 0 and <= 120 }
             && result.RefusalSubject?.Length is null or <= 240
             && result.RefusalSubject?.Any(char.IsControl) != true;

    /// <summary>
    /// Edge ids must be distinct; null rows collapse to a single null there and then fail the
    /// per-row check. OrderedEnd values 1 and 2 may each appear at most once, so two rows both
    /// marked 1 are rejected.
    /// </summary>
    internal static bool OpenEnds(ImmutableArray<BlockEndRow> rows)
        => rows.Length <= 16
           && rows.Select(row => row?.EdgeId).Distinct().Count() == rows.Length
           && rows.All(row => row is not null && row.EdgeId != Guid.Empty
                              && row.NeighbourNodeId != Guid.Empty
                              && row.NeighbourName is not null
                              && row.NeighbourName.Length <= 240
                              && (row.Direction is null || BlockEndProtocol.IsDirection(row.Direction))
                              && (row.OrderedEnd is null or 1 or 2)
                              && Token(row.DirectionReason) && Token(row.Refusal))
           && rows.Where(row => row.OrderedEnd is not null).GroupBy(row => row.OrderedEnd).All(group => group.Count() == 1);
    /// <summary>
    /// Null passes; otherwise the value must be 1–120 characters of lowercase ASCII letters, digits
    /// or underscore. For example, "too_far" passes and "Too far" fails.
    /// </summary>
    internal static bool Token(string? value)
        => value is null || value is { Length: > 0 and <= 120 } && value.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
}
