/*
 * Looks up an element code, ignoring case, in a fixed table of unrotated track ends and rotates
 * each end through ConnectionTable.Rotate for the placed orientation; unknown codes give an empty
 * list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.Domain.RenvaTor.CellConnections;

namespace NorraTia.App.TrackEditor.Model;

/// <summary>
/// Per-element dispatcher-track connection presets.
/// </summary>
public static class DispatcherTrackConnections
{
    /// <summary>
    /// Ends are listed for orientation 0; "curve" and "curve-narrow" share the same pair, and
    /// "stub" has a single west end.
    /// </summary>
    private static readonly Dictionary<string, CellDirection[]> Seeded =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["straight"] = [CellDirection.W, CellDirection.E],
            ["curve"] = [CellDirection.W, CellDirection.NE],
            ["curve-narrow"] = [CellDirection.W, CellDirection.NE],
            ["corner"] = [CellDirection.E, CellDirection.S],
            ["stub"] = [CellDirection.W],
        };

    /// <summary>The preset rotated into the placed orientation.</summary>
    public static IReadOnlyList<CellDirection> For(string code, int orientation) =>
        Seeded.TryGetValue(code, out var ends)
            ? ends.Select(d => ConnectionTable.Rotate(d, orientation)).ToArray()
            : Array.Empty<CellDirection>();
}
