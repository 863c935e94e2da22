using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// Whether a block's End1 is painted first along the screen axis, and the mappings from
/// end-order measurements into screen order.
/// </summary>
/// <remarks>
/// In an inverted frame every placement is mirrored (<c>p' = 1 - p</c>) and every travel toward
/// one end is swapped for travel toward the other, so distances between markers are unchanged.
/// </remarks>
public readonly record struct BlockScreenFrame(bool End1First)
{
    /// <summary>
    /// The frame of an ordinary row, with End1 first.
    /// </summary>
    public static BlockScreenFrame EndOrder { get; } = new(End1First: true);

    /// <summary>
    /// Maps a fraction measured from End1 into screen order.
    /// </summary>
    public double Place(double fromEnd1)
        => End1First ? fromEnd1 : 1 - fromEnd1;

    /// <summary>
    /// Maps a travel given in end order into screen order.
    /// </summary>
    /// <remarks>
    /// In an inverted frame the two end-bound travels swap; any other value passes through.
    /// </remarks>
    public BlockMarkerTravel Travel(BlockMarkerTravel inEndOrder)
        => End1First ? inEndOrder : inEndOrder switch
        {
            BlockMarkerTravel.TowardEnd1 => BlockMarkerTravel.TowardEnd2,
            BlockMarkerTravel.TowardEnd2 => BlockMarkerTravel.TowardEnd1,
            _ => inEndOrder,
        };

    /// <summary>
    /// Which end is painted at the start of the screen axis, End2 when the frame is inverted.
    /// </summary>
    public BlockEnd FirstOnScreen => End1First ? BlockEnd.End1 : BlockEnd.End2;

    /// <summary>
    /// Two values an end holds, laid out in this frame's screen reading order.
    /// </summary>
    public (T First, T Second) InScreenOrder<T>(T end1, T end2)
        => End1First ? (end1, end2) : (end2, end1);
}
