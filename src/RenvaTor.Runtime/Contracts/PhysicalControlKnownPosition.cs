/*
 * Describes a block position by entry edge, millimetre offset and facing, with optional init-only
 * end names; the static class lists the three recognized source strings.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalControlKnownPosition(
    Guid BlockId,
    Guid BlockEntryEdgeId,
    double OffsetMm,
    bool FacingIncreasing,
    string Source,
    double FromFacedEndMm,
    bool BehindFoulPoint)
{
    public string? FacedEndDirection { get; init; }
    public string? FacedEndName { get; init; }
    public string? BehindEndName { get; init; }
}

public static class PhysicalControlKnownPositionProtocol
{
    public const string Placement = "placement";
    public const string SavedPosition = "saved-position";
    public const string StartingPosition = "starting-position";

    /// <summary>
    /// Matches by exact, case-sensitive string equality; null or any other text returns false.
    /// </summary>
    public static bool IsSource(string value) => value is Placement or SavedPosition or StartingPosition;
}
