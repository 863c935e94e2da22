using System;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Where a train's head is placed behind a faced block end, and how that placement came about.</summary>
/// <param name="FromFacedEndMm">Where the head comes to rest: the inset, measured from the faced rail end.</param>
/// <param name="BehindFoulPoint">The placement was taken from the foul point of the turnout behind the block.</param>
/// <param name="BlockLengthMm">The head's block length, when it is known.</param>
/// <param name="Clamped">The inset would have run past the block end, so the head was placed at the rail end.</param>
internal readonly record struct BlockHeadPosition(double FromFacedEndMm, bool BehindFoulPoint,
    double? BlockLengthMm, bool Clamped)
{
    /// <summary>Room the block offers behind the head, when its length is known.</summary>
    internal double? RoomBehindMm => BlockLengthMm is { } length ? Math.Max(0, length - FromFacedEndMm) : null;

    /// <summary>The train overhangs the block's far end by this much; null when the length is not known.</summary>
    internal double? OverhangMm(double trainLengthMm) => RoomBehindMm is { } room && double.IsFinite(trainLengthMm) &&
        trainLengthMm > 0 ? Math.Max(0, trainLengthMm - room) : null;
}

/// <summary>Pure head placement: the physical arithmetic of how far in a head sits behind the rail end a train faces.
/// The inset comes from the placement rule; the only per-block input, the foul point behind a protecting turnout, is
/// read from the marker's configuration.</summary>
internal static class BlockHeadPlacement
{
    internal const double MillimetresPerInch = 25.4;

    /// <summary>The inset from placement facts alone: the foul length plus the rule's foul allowance when such a length
    /// is known, the rule's block-end offset otherwise. A placement that runs past the block end is clamped to the rail
    /// end and reported, so a misconfigured allowance resolves visibly.</summary>
    internal static BlockHeadPosition Inset(double? foulLengthMm, double? blockLengthMm, HeadPlacementRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // A foul length that is missing, NaN, infinite, zero or negative means no turnout, so the
        // block-end offset is used.
        var foulTurnout = foulLengthMm is { } foul && double.IsFinite(foul) && foul > 0;
        // Rule offsets are in inches and converted here; for example a 100 mm foul length with a 2
        // inch allowance places the head at 100 + 50.8 = 150.8 mm.
        var placed = foulTurnout ? foulLengthMm!.Value + (rule.FromFoulPointInches * MillimetresPerInch)
            : rule.FromBlockEndInches * MillimetresPerInch;
        // An unusable block length becomes null, so no clamping happens and room and overhang stay
        // unknown.
        double? length = blockLengthMm is { } measured && double.IsFinite(measured) && measured > 0 ? measured : null;
        // For example 150.8 mm placed in a 120 mm block is clamped to 120 mm and reported as
        // clamped.
        var clamped = length is { } block && placed > block;
        return new BlockHeadPosition(clamped ? length!.Value : placed, foulTurnout, length, clamped);
    }

    /// <summary>The whole resolution for one block and facing: the marker's foul point read from the topology panels,
    /// the block length from the native physical geometry, and the rule's inset (the owner rule when none is given).
    /// A facing other than end 1 or 2, or a block without a marker, resolves by the rule's block-end offset.</summary>
    internal static BlockHeadPosition Resolve(LayoutRuntimeDefinition layout, Guid blockId, int? facedEnd,
        HeadPlacementRule? rule = null, Guid? markerCellId = default)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // Only ends 1 and 2 read a marker; any other facing, null included, falls through to the
        // block-end offset.
        var configuration = facedEnd is 1 or 2 ? Marker(layout, blockId, markerCellId) : null;
        var foulLength = configuration is null ? null : FoulLengthMm(configuration, facedEnd!.Value);
        return Inset(foulLength, NativePhysicalBlockGeometry.BlockLengthMm(layout, blockId), rule ?? HeadPlacementRule.Owner);
    }

    /// <summary>One end's foul point from a marker configuration. Null when the configuration is empty, oversized or
    /// does not parse as JSON.</summary>
    internal static double? FoulLengthMm(string configJson, int end)
    {
        // Oversized text is refused before parsing so a huge configuration is never parsed.
        if (string.IsNullOrWhiteSpace(configJson) || configJson.Length > 16777216) return null;
        try
        {
            using var configuration = JsonDocument.Parse(configJson, new JsonDocumentOptions
            {
                MaxDepth = 64
            });
            return RuntimeBlockLength.FoulMm(configuration.RootElement, end);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The block-end marker's configuration, by the chosen cell when one is given and it belongs to the block,
    /// and otherwise by the block's home marker cell. Null when neither resolves to a present cell.</summary>
    private static string? Marker(LayoutRuntimeDefinition layout, Guid blockId, Guid? markerCellId)
    {
        var cells = layout.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells);
        // A chosen cell counts only when it belongs to this block; a cell of another block falls
        // back to the home marker.
        if (markerCellId is { } identity && cells.FirstOrDefault(cell =>
                cell.CellId == identity && cell.GraphNodeId == blockId) is { } chosen)
        {
            return chosen.ConfigJson;
        }
        if (BlockEndOrders.For(layout, blockId).HomeMarkerCellId is not { } home) return null;
        // A home marker id with no matching topology cell yields null, which also falls back to
        // the block-end offset.
        return cells.FirstOrDefault(cell => cell.CellId == home)?.ConfigJson;
    }
}
