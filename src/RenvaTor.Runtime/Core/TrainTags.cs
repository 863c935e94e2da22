using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

// ========================================================================
// Train tag projection: the observation for a train's head and tail blocks,
// projected from the measured block-end facts (BlockEndDirections) and the
// block's end order.
// ========================================================================

internal static class TrainTagProjector
{
    // The cache lives as long as the definition it was built from and must
    // not keep it alive.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        LayoutRuntimeDefinition,
        System.Collections.Concurrent.ConcurrentDictionary<
            System.Guid,
            RenvaTor.Runtime.Contracts.BlockEndProjection>> Ends = new();

    /// <summary>
    /// A presence frame's end marks: the head tag at its occupied block and —
    /// when the tail stands in a different block — the tail tag at its block.
    /// Null when the head block is empty or absent from the compiled layout.
    /// </summary>
    internal static RenvaTor.Runtime.Contracts.TrainTagObservation? Project(
        LayoutRuntimeDefinition layout, System.Guid headBlock, TrainFacingOrientation? headTravel,
        System.Guid? tailBlock = null, TrainFacingOrientation? tailTravel = null,
        TrainTagFacts facts = default)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (headBlock == System.Guid.Empty)
            return null;
        var head = Mark(layout, "head", headBlock, headTravel, facts.HeadFront);
        // An unresolved head drops the whole observation, even when the tail would resolve.
        if (head is null)
            return null;
        // Capacity 2 covers the head plus an optional tail.
        var marks = ImmutableArray.CreateBuilder<RenvaTor.Runtime.Contracts.TrainTagMark>(2);
        marks.Add(head);
        // Two marks only when the blocks differ (a split across two blocks) —
        // one block holding both front-to-back is a single mark.
        if (tailBlock is { } tail && tail != System.Guid.Empty && tail != headBlock)
        {
            var tailMark = Mark(layout, "tail", tail, tailTravel, facts.TailFront);
            // An unresolved tail drops only the tail mark, and the head is still reported.
            if (tailMark is not null)
                marks.Add(tailMark);
        }

        // Motion and engine texts the protocol does not accept stay absent.
        return new(marks.ToImmutable())
        {
            Motion = RenvaTor.Runtime.Contracts.TrainTagProtocol.IsMotion(facts.Motion) ? facts.Motion : null,
            Engines = RenvaTor.Runtime.Contracts.TrainTagProtocol.IsEngines(facts.Engines) ? facts.Engines : null,
        };
    }

    /// <summary>The tag's front facing from its travel facing: forward keeps
    /// the travel facing, reverse inverts it. Null when either the travel
    /// facing or the direction is unknown.</summary>
    internal static TrainFacingOrientation? FrontOf(
        TrainFacingOrientation? travel, bool? forward) =>
        travel is { } facing && forward is { } isForward
            ? isForward ? facing : Opposite(facing)
            : null;

    /// <summary>
    /// Every value other than TowardBlockEnd maps to TowardBlockEnd.
    /// </summary>
    internal static TrainFacingOrientation Opposite(TrainFacingOrientation facing) =>
        facing == TrainFacingOrientation.TowardBlockEnd
            ? TrainFacingOrientation.TowardBlockStart
            : TrainFacingOrientation.TowardBlockEnd;

    private static RenvaTor.Runtime.Contracts.TrainTagMark? Mark(
        LayoutRuntimeDefinition layout,
        string end, System.Guid blockId, TrainFacingOrientation? travel,
        TrainFacingOrientation? front)
    {
        // The per-layout cache also keeps a null projection, so a block absent from this
        // definition stays absent until a new definition is built. GetOrAdd may run the factory
        // more than once under contention, so Project must tolerate repeated calls.
        var projection = Ends.GetValue(
                layout,
                _ => new System.Collections.Concurrent.ConcurrentDictionary<
                    System.Guid, RenvaTor.Runtime.Contracts.BlockEndProjection>())
            .GetOrAdd(blockId, id => BlockEndDirections.Project(layout, id));
        if (projection is null)
            return null;
        // A default array would throw when enumerated, so it is read as empty.
        var all = projection.Drawings.IsDefault
            ? ImmutableArray<RenvaTor.Runtime.Contracts.BlockEndDrawing>.Empty
            : projection.Drawings;
        var ordered = BlockEndOrders.For(layout, blockId).IsOrdered;
        // The 16-drawing cap is applied before empty drawings are dropped, so fewer than 16 may
        // remain even when later drawings have cells.
        return new(
            end,
            blockId,
            ImmutableArray.ToImmutableArray(all
                // At most 16 drawings of at most 64 cells each; drawings
                // without cells are left out.
                .Take(16)
                .Select(drawing => new RenvaTor.Runtime.Contracts.TrainTagDrawing(
                    drawing.PanelId,
                    drawing.CellIds.IsDefault ? ImmutableArray<System.Guid>.Empty
                        : System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                            drawing.CellIds
                                .Take(64).ToArray()),
                    Direction(drawing, travel))
                {
                    // Front uses the same lookup as the direction, keyed by the front facing. For
                    // example, travel TowardBlockEnd with FrontOf(..., false) gives
                    // TowardBlockStart.
                    Front = Direction(drawing, front),
                })
                .Where(drawing => drawing.CellIds.Length > 0)))
        {
            // End words are reported for ordered blocks only.
            TravelEnd = ordered ? EndWord(travel) : null,
            FrontEnd = ordered ? EndWord(front) : null,
        };
    }

    /// <summary>
    /// Block start maps to "TowardEnd1" and block end to "TowardEnd2". Any other value gives no
    /// word.
    /// </summary>
    internal static string? EndWord(TrainFacingOrientation? facing) =>
        facing is TrainFacingOrientation.TowardBlockStart ? "TowardEnd1"
        : facing is TrainFacingOrientation.TowardBlockEnd ? "TowardEnd2"
        : null;

    /// <summary>
    /// The drawing's direction for a travel facing: exactly one end row facing
    /// the travel orientation with a valid direction gives it; zero, several,
    /// or a null travel orientation give none.
    /// </summary>
    private static string? Direction(
        RenvaTor.Runtime.Contracts.BlockEndDrawing drawing, TrainFacingOrientation? travel)
    {
        if (travel is not { } facing || drawing.Ends.IsDefaultOrEmpty)
            return null;
        var towardEnd = facing == TrainFacingOrientation.TowardBlockEnd;
        // Two rows facing the same way make the direction ambiguous, so none is reported.
        var lit = drawing.Ends.Where(row => row.FacingTowardBlockEnd == towardEnd).ToArray();
        if (lit.Length != 1 || !RenvaTor.Runtime.Contracts.BlockEndProtocol.IsDirection(lit[0].Direction))
            return null;
        return lit[0].Direction;
    }
}

/// <summary>
/// The facts a presence frame carries for every tag of a train: motion and
/// engine texts and the head and tail front facings.
/// </summary>
internal readonly record struct TrainTagFacts(
    string? Motion,
    string? Engines,
    TrainFacingOrientation? HeadFront,
    TrainFacingOrientation? TailFront);
