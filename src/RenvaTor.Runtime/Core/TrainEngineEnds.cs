using System;
using System.Collections.Immutable;
using System.Linq;

using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which engine ends a train speaks of. Declared positions order the
/// composition end to end.
/// </summary>
internal static class TrainEngineEnds
{
    /// <summary>
    /// Null when the ends cannot be read: no items, a null item, missing or repeated positions, or
    /// no locomotive at all.
    /// </summary>
    internal static string? Of(
        ImmutableArray<SimulationConductorEquipment> equipment)
    {
        if (equipment.IsDefaultOrEmpty
            || equipment.Any(item => item is null))
        {
            return null;
        }
        // A single vehicle needs no position to be read.
        if (equipment.Length == 1)
        {
            return equipment[0].IsLocomotive ? "front" : null;
        }
        if (equipment.Any(item => item.DeclaredPosition is null)
            || equipment
                .Select(item => item.DeclaredPosition)
                .Distinct()
                .Count() != equipment.Length)
        {
            return null;
        }
        var ordered = equipment
            .OrderBy(item => item.DeclaredPosition)
            .ToArray();
        if (!ordered.Any(item => item.IsLocomotive))
        {
            return null;
        }
        // An all-locomotive train reads "front", not "both".
        if (ordered.All(item => item.IsLocomotive))
        {
            return "front";
        }
        // Read the ordered ends: locomotives at both ends read "both";
        // one at the head only is "front"; one at the tail only is
        // "rear"; none at either end is "middle".
        var headLocomotive = ordered[0].IsLocomotive;
        var tailLocomotive = ordered[^1].IsLocomotive;
        return headLocomotive
            ? tailLocomotive ? "both" : "front"
            : tailLocomotive ? "rear" : "middle";
    }
}
