namespace NorraTia.Domain.RenvaTor;

/// <summary>
/// A block band's coverage marker (03c §3a) — the authoring cell whose occupancy marker stands for the whole
/// <see cref="SpanWidth"/> × <see cref="SpanHeight"/> block, letting the canvas draw ONE dotted block outline instead
/// of one per track cell (D14). The marker itself is a NAME on its own track: its stored `GovernedByBlockId` is null,
/// so it neither holds a block nor needs one (Law 8). Structural fragments carry the name back via `BlockMarkerId`.
/// </summary>
/// <param name="MarkerId">The governed track cell carrying the span's block name — its β-compile branch IS the §3a.5 `block-marker`.</param>
/// <param name="PanelId">The block segment's panel.</param>
/// <param name="Col">The anchor cell's column (top-left).</param>
/// <param name="Row">The anchor cell's row (top-left).</param>
/// <param name="SpanWidth">Columns covered, east-west — both axes route horizontal today (β-compile §2).</param>
/// <param name="SpanHeight">Rows covered — only a vertical track alignment makes this exceed 1 today.</param>
public sealed record BlockCoverageMarker(Guid MarkerId, Guid PanelId, int Col, int Row, int SpanWidth, int SpanHeight);

/// <summary>
/// Which block-occupancy source wins where more than one marks the same cell. Lives here, not on the compiler: the
/// route assignment (`BetaCompile.AssignBlockSegments`) and the switchboard endpoint mutation
/// (`SwitchboardOccupancy.ApplyToEndpointGovernance`) must agree on the winner BEFORE both run
/// (03c §7 "implementation: coverage resolution", 03c §3a; fixup 0013 §B4.4).
/// </summary>
public static class BlockTrackCoverage {
    /// <summary>
    /// Every governed cell a marker covers — the block's body (03c §3a). Intersected with the governed set because a
    /// span's skeleton may carry non-governed cells (a signal-only column inside a span, §9 row 55) that no
    /// per-element marker owns; the marker defines its own membership and must not reach past it.
    /// </summary>
    public static IEnumerable<(Guid, int, int)> CoveredCoordinates(
        BlockCoverageMarker marker, IReadOnlySet<(Guid, int, int)> governedCoordinates)
    {
        // Math.Max(1, …) keeps a zero or negative span covering its anchor cell. A 3×2 span
        // anchored at column 5, row 7 visits columns 5–7 and rows 7–8, going down each column
        // before moving east.
        for (var dc = 0; dc < Math.Max(1, marker.SpanWidth); dc++)
            for (var dr = 0; dr < Math.Max(1, marker.SpanHeight); dr++)
            {
                // The panel always comes from the marker, so coverage never crosses into another
                // panel.
                var cell = (marker.PanelId, marker.Col + dc, marker.Row + dr);
                // Cells outside the governed set are dropped silently, so a marker can cover
                // nothing at all.
                if (governedCoordinates.Contains(cell)) yield return cell;
            }
    }

    /// <summary>
    /// A coordinate → marker-id index, FIRST marker wins on an overlap (callers pass authoring order down).
    /// Exposed so the switchboard endpoint mutation can read the SAME winner the route assignment already chose.
    /// </summary>
    public static IReadOnlyDictionary<(Guid panelId, int col, int row), Guid> Index(
        IEnumerable<BlockCoverageMarker> markers, IReadOnlySet<(Guid, int, int)> governedCoordinates)
    {
        // A cell that no marker covers has no entry, so callers must treat a missing key as "no
        // block marker".
        var index = new Dictionary<(Guid, int, int), Guid>();
        // The order of the markers decides who wins an overlap, so reordering them changes which
        // block owns the shared cells.
        foreach (var marker in markers)
            foreach (var cell in CoveredCoordinates(marker, governedCoordinates))
                index.TryAdd(cell, marker.MarkerId); // first marker wins on an overlap
        return index;
    }
}
