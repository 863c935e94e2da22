using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using NorraTia.RenvaTor.Rendering;

namespace RenvaTor.Presentation.Placement;

/// <summary>
/// Where a train's tag belongs, and how it sits on top of one diagram.
///
/// <para>
/// The geometry and the prose delegate to
/// RenvaTor.Rendering.TrainTagGeometry, so the coordinate contract is
/// never restated here.
/// </para>
/// </summary>
public static class TrainTagLayout
{
    /// <summary>The radial angle of a direction, or null when it has none here.</summary>
    public static double? DirectionAngle(string? direction) =>
        TrainTagGeometry.DirectionAngle(direction);

    /// <summary>The in-plane angle the tag text is drawn at.</summary>
    public static double TextAngle(double axisDegrees) => TrainTagGeometry.TextAngle(axisDegrees);

    /// <summary>True when the text still reads upside down after the flip.</summary>
    public static bool ReadsUpsideDown(double textAngle) =>
        TrainTagGeometry.ReadsUpsideDown(textAngle);

    /// <summary>The in-plane angle of a block whose cells span this many cells.</summary>
    public static double AxisAngle(int widthCells, int heightCells, string? direction) =>
        TrainTagGeometry.AxisAngle(widthCells, heightCells, direction);

    /// <summary>The phrase for a train.</summary>
    public static string Text(string? name, string? symbol) =>
        TrainTagGeometry.Text(name, symbol);

    /// <summary>
    /// The tags that belong on ONE diagram panel, for every mark of a valid
    /// tag whose cells this panel draws.
    ///
    /// <para>
    /// Each drawing of a mark contributes the cells of it that lie on this
    /// panel; a mark none of whose drawings lies on the panel falls back to
    /// its block's cells.
    /// </para>
    /// </summary>
    public static IReadOnlyList<TrainTagPlacement> Place(
        Guid trainId,
        string? name,
        string? symbol,
        TrainTagObservation? tag,
        Func<Guid, bool> onPanel,
        Func<Guid, IReadOnlyList<Guid>> blockCells)
    {
        ArgumentNullException.ThrowIfNull(onPanel);
        ArgumentNullException.ThrowIfNull(blockCells);

        // A missing or invalid tag yields an empty list, never null, so callers can iterate
        // without checking.
        if (tag is null || !TrainTagProtocol.IsValid(tag))
        {
            return Array.Empty<TrainTagPlacement>();
        }

        var text = Text(name, symbol);
        var placements = new List<TrainTagPlacement>();

        // One mark can yield several placements, one per drawing that has cells on this panel.
        foreach (var mark in tag.Marks)
        {
            var drawn = false;
            foreach (var drawing in mark.Drawings)
            {
                // Only cells this panel draws are kept; a drawing wholly off the panel adds
                // nothing and leaves the mark to fall back.
                var cells = drawing.CellIds.Where(onPanel).ToArray();
                if (cells.Length == 0)
                {
                    continue;
                }

                placements.Add(new TrainTagPlacement(
                    trainId, mark.End, mark.BlockId, cells,
                    drawing.Direction, text, symbol)
                {
                    Front = drawing.Front,
                    Motion = tag.Motion,
                    Engines = tag.Engines,
                    Name = name,
                });
                drawn = true;
            }

            // When no drawing of the mark lies on this panel, the mark's whole
            // block stands in for it, with no direction.
            if (!drawn)
            {
                var cells = blockCells(mark.BlockId);
                // The block fallback is skipped when blockCells returns null or no cells, so the
                // mark then has no placement on this panel.
                if (cells is not null && cells.Count > 0)
                {
                    // The fallback has no direction and no Front, so its arrow and arrow style
                    // come from a null direction.
                    placements.Add(new TrainTagPlacement(
                        trainId, mark.End, mark.BlockId, cells, null, text, symbol)
                    {
                        Motion = tag.Motion,
                        Engines = tag.Engines,
                        Name = name,
                    });
                }
            }
        }

        return placements;
    }
}

/// <summary>
/// One tag, resolved onto one panel: which cells to draw, which direction the
/// arrow points and what it says.
/// </summary>
public sealed record TrainTagPlacement(
    Guid TrainId,
    string End,
    Guid BlockId,
    IReadOnlyList<Guid> CellIds,
    string? Direction,
    string Text,
    string? Symbol)
{
    /// <summary>True for the front of the train.</summary>
    public bool IsHead => End == "head";

    /// <summary>The arrow drawn for <see cref="Direction"/>.</summary>
    public string Arrow => BlockEndLabels.Arrow(Direction);

    /// <summary>The "at front" phrase, or null.</summary>
    public string? Front { get; init; }

    /// <summary>The motion, or null.</summary>
    public string? Motion { get; init; }

    /// <summary>The engine marking, or null.</summary>
    public string? Engines { get; init; }

    /// <summary>The entity name whose tag this is, or null.</summary>
    public string? Name { get; init; }

    /// <summary>The arrow style for this motion and direction.</summary>
    public TrainTagArrowStyle ArrowStyle =>
        TrainTagGeometry.ArrowStyle(Motion, Direction);

    /// <summary>
    /// Everything the tag can say about itself, for a tooltip on the marked
    /// blocks.
    /// </summary>
    public string Tooltip
    {
        get
        {
            // Symbol and name are both shown only when both are non-empty and differ; otherwise
            // the plain tag text stands in. For symbol "X1" and name "Freight" this reads "X1
            // (Freight)".
            var designation = Name is { Length: > 0 } entity
                              && Symbol is { Length: > 0 } symbol
                              && symbol != entity
                ? $"{symbol} ({entity})"
                : Text;

            // Any end other than "head" is worded as the tail.
            var end = IsHead ? "head" : "tail";
            return $"{designation}: {end} of the train. {TrainTagGeometry.MotionSentence(Motion, Direction, Front)} " +
                   TrainTagGeometry.EngineSentence(Engines, Front);
        }
    }
}
