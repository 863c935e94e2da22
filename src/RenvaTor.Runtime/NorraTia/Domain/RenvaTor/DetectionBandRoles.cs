using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor;

/// <summary>
/// The three kinds of cell that appear in the Detection band (switchboard 320).
/// </summary>
public enum DetectionCellRole
{
    /// <summary>Not a Detection-band cell at all.</summary>
    NotDetection = 0,

    /// <summary>A block occupancy marker: a track segment authored in the Detection band, declaring physical occupancy.</summary>
    BlockOccupancyMarker = 3,

    /// <summary>
    /// A feedback contact — a WCS Feedback or Manual Block element, asserting its own block is occupied by reporting a
    /// contact opening (PelvaVan switchboard §5a).
    /// </summary>
    FeedbackContact = 1,

    /// <summary>
    /// A computed virtual contact: fed into the WCS as a logical item WITHOUT occupying the block, contributing a
    /// distinct signal topology for peer interlock (PelvaVan switchboard §5b, §5c).
    /// </summary>
    ComputedContact = 2,
}

/// <summary>
/// Shared classification of what a cell in the Detection band IS. Used by both the compiler (to route) and the canvas
/// legend (so the legend can never disagree with the compiler about what a marker means).
/// </summary>
public static class DetectionBandRoles
{
    /// <summary>
    /// Computed contacts are told apart from feedback contacts by explicit element type. Only `virtual-contact` has a
    /// function type yet (WCS `RailtrackSegmentType.Virtual`, value 6 — <c>RailTrackSegmentTypes.cs</c>); a
    /// computed-contact *element* type is a WCS-team confirmation item (03c §5, §11.5). When it lands, add it here.
    /// </summary>
    public static DetectionCellRole RoleOf(SwitchboardBand band, string elementTypeCode, bool isBlockSegment)
    {
        // Outside the Detection band the element code and the block flag never matter.
        if (band != SwitchboardBand.Detection) return DetectionCellRole.NotDetection;

        // Prefix checks, mirroring BlockCommandSystem's reference detection: a variant code must never mis-route here.
        // (`switch-absent`, PelvaVan-only, is deliberately NOT matched — it governs a track route, it is not detection.)
        if (string.Equals(elementTypeCode, "virtual-contact", StringComparison.OrdinalIgnoreCase))
            return DetectionCellRole.ComputedContact;

        // feedback / feedback-block / feedback-fake — a contact element.
        if (elementTypeCode is not null
            && elementTypeCode.StartsWith("feedback", StringComparison.OrdinalIgnoreCase))
            return DetectionCellRole.FeedbackContact;

        // block-marker-page and the like: a segment that proves occupancy for its OWN block.
        if (elementTypeCode is not null
            && elementTypeCode.StartsWith("block", StringComparison.OrdinalIgnoreCase))
            return DetectionCellRole.BlockOccupancyMarker;

        // A bare track segment inside a Detection band defaults to a block occupancy marker (full functional coverage is §7,
        // out of β-compile scope but the canvas must still treat the band sensibly — RS-OQ-320-LANE-IN-D21).
        if (isBlockSegment) return DetectionCellRole.BlockOccupancyMarker;

        // Any other code, including null or empty, on a cell that is not a block segment counts as
        // a contact. This also covers "switch-absent" inside this band.
        return DetectionCellRole.FeedbackContact;
    }

    /// <summary>True when this cell marks its own block physically occupied (needs a <c>RailtrackSegmentType.Block</c> member).</summary>
    public static bool IsBlockOccupancyMarker(SwitchboardBand band, string? elementTypeCode, bool isBlockSegment)
        => RoleOf(band, elementTypeCode, isBlockSegment) == DetectionCellRole.BlockOccupancyMarker;

    /// <summary>True when this cell is a contact into the WCS — feedback or computed (needs a <c>LogicType</c> member).</summary>
    public static bool IsFeedbackContact(SwitchboardBand band, string? elementTypeCode, bool isBlockSegment)
    {
        var role = RoleOf(band, elementTypeCode, isBlockSegment);
        // Computed contacts count here as well, so this cannot tell the two apart. Use RoleOf when
        // the difference matters.
        return role is DetectionCellRole.FeedbackContact or DetectionCellRole.ComputedContact;
    }

    /// <summary>
    /// True when this cell is part of a block's body rather than a contact into it (switchboard §3 / §3a): an occupancy
    /// marker on an authoring-bearing band, or a plain governed track cell on any other band.
    /// </summary>
    public static bool BelongsToABlock(SwitchboardBand band, string? elementTypeCode, bool isBlockSegment)
    {
        var role = RoleOf(band, elementTypeCode, isBlockSegment);
        // Outside the Detection band, membership falls back to the block flag. Inside it, only
        // occupancy markers belong. A feedback- or virtual-contact code wins over a true block
        // flag, because those prefix checks run first.
        return role != DetectionCellRole.NotDetection ? role == DetectionCellRole.BlockOccupancyMarker : isBlockSegment;
    }

    /// <summary>
    /// True for a band whose track cells COVER a block's spatial extent — Zone / Detection / Track Structure — rather
    /// than one whose item occupies a single cell (PelvaVan switchboard §3: "the Zone band's element spans the whole
    /// block"). β-compile §2: a signal/route on such a cell joins the block; a switch does not.
    /// </summary>
    public static bool IsBlockSpanBand(SwitchboardBand band)
        => band <= SwitchboardBand.TrackStructure;
}
