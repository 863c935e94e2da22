/*
 * Measures points along a train in millimetres behind its leading end, and picks the boundary
 * where a train is split. Lengths are the sum of each unit's value, resolved by
 * RuntimeTrainComposition.UnitLengthMm against the inventory, and one unknown unit makes the whole
 * total unknown. Bad input returns null with a refusal code in the out parameter instead of
 * throwing.
 */
namespace RenvaTor.Runtime.Core;
using System;
using System.Collections.Generic;
using System.Linq;
/// <summary>Pure train-point and ordered boundary geometry.</summary>
internal static class NativeTrainPoints
{
    internal const string Head = "Head";
    internal const string Middle = "Middle";
    internal const string Tail = "Tail";
    internal const string LengthUnknown = "train_point_length_unknown";
    internal const string Unsupported = "train_point_unsupported";
    internal const string VehiclesFromLead = "VehiclesFromLead";
    internal const string CarsFromLead = "CarsFromLead";
    internal const string BoundaryOutsideTrain = "train_point_boundary_outside_train";
    internal const string BoundaryCountUnknown = "train_point_boundary_count_unknown";
    internal static double? LengthMm(
        IReadOnlyList<NativeTrainContactSpot.Unit> units,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        ArgumentNullException.ThrowIfNull(units); ArgumentNullException.ThrowIfNull(inventory);
        if (units.Count == 0) return null;
        double total = 0;
        foreach (var unit in units)
        {
            var value = RuntimeTrainComposition.UnitLengthMm(
                unit.RollingStockId, unit.LengthMm, inventory);
            if (value is null) return null;
            total += value.Value;
        }
        // A total over 1,000,000 mm counts as unknown: four 300,000 mm units sum to 1,200,000 and
        // give null.
        return total <= 1_000_000 ? total : null;
    }
    internal static double? BehindLeadingEndMm(
        string point, IReadOnlyList<NativeTrainContactSpot.Unit> units,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(point); ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(inventory); refusal = null;
        // Head needs no lengths, so it succeeds even when unit lengths are unknown.
        if (point == Head) return 0;
        if (point != Middle && point != Tail) { refusal = Unsupported; return null; }
        var length = LengthMm(units, inventory);
        if (length is not { } value) { refusal = LengthUnknown; return null; }
        // A 40,000 mm train puts Middle at 20,000 mm and Tail at 40,000 mm.
        return point == Middle ? value / 2d : value;
    }
    internal static int? SeparateAt(
        IReadOnlyList<bool> enginesFromLead, int number, string count,
        out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(enginesFromLead); ArgumentNullException.ThrowIfNull(count);
        refusal = null;
        // Gives the index just after the cars-th non-engine entry: [true,false,false] with cars 2
        // gives 3. It gives null if cars is below 1 or there are too few cars.
        int? StartCars(IReadOnlyList<bool> engines, int cars)
        {
            if (cars < 1) return null; int found = 0;
            for (int i = 0; i < engines.Count; i++)
                if (!engines[i] && ++found == cars) return i + 1;
            return null;
        }
        var boundary = count switch
        {
            VehiclesFromLead => number,
            CarsFromLead => StartCars(enginesFromLead, number),
            _ => null
        };
        // This is checked after the switch, so an unknown count reports BoundaryCountUnknown
        // rather than BoundaryOutsideTrain.
        if (count != VehiclesFromLead && count != CarsFromLead)
        {
            refusal = BoundaryCountUnknown; return null;
        }
        // The boundary must leave at least one vehicle on each side; the 3 from the example above
        // equals Count for that list and is refused.
        if (boundary is not { } slot || slot < 1 || slot >= enginesFromLead.Count)
        {
            refusal = BoundaryOutsideTrain; return null;
        }
        return slot;
    }
    /// <summary>
    /// Forward gives the front part's length; otherwise the result is the total minus the front,
    /// which is the rear part's length.
    /// </summary>
    internal static double? BoundaryBehindLeadingEndMm(
        int separateAt, IReadOnlyList<NativeTrainContactSpot.Unit> unitsFromLead,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory, bool forward,
        out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(unitsFromLead);
        ArgumentNullException.ThrowIfNull(inventory); refusal = null;
        if (separateAt < 1 || separateAt >= unitsFromLead.Count)
        { refusal = BoundaryOutsideTrain; return null; }
        var head = unitsFromLead.Take(separateAt).ToArray();
        if (LengthMm(head, inventory) is not { } length)
        { refusal = LengthUnknown; return null; }
        if (forward) return length;
        if (LengthMm(unitsFromLead, inventory) is not { } total)
        { refusal = LengthUnknown; return null; }
        // Units of 20,000, 15,000 and 15,000 mm with separateAt 1 give 20,000 forward and 30,000
        // otherwise.
        return total - length;
    }
}
