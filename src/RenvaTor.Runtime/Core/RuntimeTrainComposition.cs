using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The ONE fold for modeled train composition: locomotive resolution, total
/// length and the reversal facts. A length is null whenever any vehicle's
/// length is unknown or the total falls outside the 1,000 m ceiling, so an
/// unknown length never silently composes to a short train.
/// </summary>
internal static class RuntimeTrainComposition
{
    /// <summary>1,000 m ceiling: exactly 1,000,000 mm.</summary>
    internal const double MaximumLengthMm = 1_000_000;

    /// <summary>Vehicles whose classification is powered rolling stock.</summary>
    private static readonly string[] SelfPropelledTypes =
        ["Trolley", "ElectricUnit", "MultipleUnit"];

    /// <summary>True when <paramref name="rollingStockId"/> classifies as
    /// locomotive; an unknown id is not.</summary>
    internal static bool IsLocomotive(
        Guid rollingStockId, IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        return inventory.TryGetValue(rollingStockId, out RuntimeRollingStock unit) && unit.IsLocomotive;
    }

    /// <summary>
    /// Total length in mm, or null when ANY vehicle's length is unknown. A
    /// consist whose locomotives are not exactly the given locomotive set fails
    /// closed here too, so no caller can compose a length for a fleet the model
    /// rejected.
    /// </summary>
    internal static double? LengthMm(
        RuntimePackageConsist consist,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        IEnumerable<Guid> locomotiveIds)
    {
        // This is true for a null consist (null != false) as well as for a default or empty
        // composition.
        if (consist?.Composition.IsDefaultOrEmpty != false)
        {
            return null;
        }

        HashSet<Guid> powered = consist.Composition
            .Where(unit => IsLocomotive(unit.RollingStockId, inventory))
            .Select(unit => unit.RollingStockId)
            .ToHashSet();
        // Order and duplicates are ignored, so a locomotive listed twice in the consist still
        // matches a set naming it once.
        if (!powered.SetEquals(locomotiveIds))
        {
            return null;
        }

        double total = 0;
        foreach (RuntimeCompositionMember unit in consist.Composition)
        {
            // One unknown length makes the whole total unknown rather than shorter.
            if (UnitLengthMm(unit.RollingStockId, unit.LengthMm, inventory) is not { } length)
            {
                return null;
            }
            total += length;
        }

        // A total past the ceiling yields null, not a capped value: 900 coaches of 1,200 mm total
        // 1,080,000 mm.
        return total is > 0 and <= MaximumLengthMm ? total : null;
    }

    /// <summary>
    /// A vehicle's length: its STATED member length when the run recorded one,
    /// else what the inventory knows. Null when neither knows.
    /// </summary>
    internal static double? UnitLengthMm(
        Guid rollingStockId,
        double statedLengthMm,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        // A stated length wins over the inventory; zero, a negative value or NaN means none was
        // recorded.
        if (Known(statedLengthMm))
        {
            return statedLengthMm;
        }

        if (!inventory.TryGetValue(rollingStockId, out RuntimeRollingStock unit) || !Known(unit.LengthMm))
        {
            return null;
        }

        return unit.LengthMm;
    }

    /// <summary>True when <paramref name="length"/> is a modeled, finite length.</summary>
    private static bool Known(double length)
    {
        // NaN and infinities fail the finite check, and zero or negative lengths count as unknown.
        return double.IsFinite(length) && length > 0;
    }

    /// <summary>The vehicle's self-propelled classification: true for a
    /// locomotive or one of the self-propelled designators; false for
    /// non-powered rolling stock; null when the vehicle is unknown.</summary>
    private static bool? Powered(Guid rollingStockId, IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        if (!inventory.TryGetValue(rollingStockId, out RuntimeRollingStock unit))
        {
            return null;
        }

        // The type is trimmed and matched without regard to case, so " multipleunit" counts; a
        // null type matches nothing.
        return unit.IsLocomotive
            || Array.Exists(SelfPropelledTypes, type => string.Equals(type, unit.RollingStockType?.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The reversal facts of one train. A formation (given
    /// <paramref name="formedCarIds"/>) is judged over its locomotives followed
    /// by its formed cars, with the length taken from the inventory; a train
    /// without a consist is judged over its locomotives alone; otherwise the
    /// consist's composition is judged when its locomotives match
    /// <paramref name="locomotiveIds"/>, and its package facts stay unknown
    /// when they do not.
    /// </summary>
    internal static NativeTrainReversalFacts ReversalFacts(
        string kind,
        Guid trainId,
        NativeTrainType trainType,
        RuntimePackageConsist consist,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        IReadOnlyCollection<Guid> locomotiveIds,
        bool lightEngine,
        IReadOnlyCollection<Guid> formedCarIds = null)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(locomotiveIds);

        // Every member is a locomotive: a nonempty set of recognized locomotives.
        bool locomotiveOnly = locomotiveIds.Count != 0
            && locomotiveIds.All(id => IsLocomotive(id, inventory));
        bool? mayReverse = consist?.MayReverse;

        // Inventory lengths of the vehicles in order; null when any is unknown
        // or the total is outside the ceiling.
        double? ConsistLengthMm(IEnumerable<Guid> vehicles)
        {
            double total = 0;
            foreach (Guid id in vehicles)
            {
                if (!inventory.TryGetValue(id, out RuntimeRollingStock unit) || !Known(unit.LengthMm))
                {
                    return null;
                }
                total += unit.LengthMm;
            }

            // This is the same rule as LengthMm, but lengths come only from the inventory; stated
            // member lengths are not seen here.
            return total is > 0 and <= MaximumLengthMm ? total : null;
        }

        if (formedCarIds is not null)
        {
            // A formation's vehicles are the locomotive set followed by the
            // formed cars.
            bool? engineEnds = Tri(
                locomotiveIds.Concat(formedCarIds).Select(id => Powered(id, inventory)));
            // Only an all-powered train proves both ends powered; otherwise the ends stay unknown,
            // never false.
            bool? vehicleEnds = engineEnds == true ? true : null;
            return new NativeTrainReversalFacts(
                kind, trainId, trainType, "formation", mayReverse, engineEnds, vehicleEnds,
                formedCarIds.Count, locomotiveIds.Count, locomotiveOnly, lightEngine,
                ConsistLengthMm(locomotiveIds.Concat(formedCarIds)));
        }

        if (consist is null)
        {
            // No consist: the locomotives alone are the train, with no cars.
            bool? engineEnds = Tri(locomotiveIds.Select(id => Powered(id, inventory)));
            bool? vehicleEnds = engineEnds == true ? true : null;
            return new NativeTrainReversalFacts(
                kind, trainId, trainType, "none", null, engineEnds, vehicleEnds,
                0, locomotiveIds.Count, locomotiveOnly, lightEngine,
                ConsistLengthMm(locomotiveIds));
        }

        // A train whose consist disagrees with the locomotive set adds no
        // package facts.
        bool rosterMatches = !consist.Composition.IsDefaultOrEmpty
            && consist.Composition
                .Where(unit => IsLocomotive(unit.RollingStockId, inventory))
                .Select(unit => unit.RollingStockId)
                .ToHashSet()
                .SetEquals(locomotiveIds);
        // rosterMatches implies a nonempty composition, which keeps composition[0] and
        // composition[^1] in range.
        RuntimeCompositionMember[] composition = rosterMatches
            ? consist.Composition.OrderBy(unit => unit.Position).ToArray()
            : Array.Empty<RuntimeCompositionMember>();

        bool? packageEngineEnds = rosterMatches
            ? Tri(composition.Select(unit => Powered(unit.RollingStockId, inventory)))
            : null;
        bool? packageEnds = rosterMatches
            ? Tri([Powered(composition[0].RollingStockId, inventory), Powered(composition[^1].RollingStockId, inventory)])
            : null;
        // Self-propelled units that are not locomotives count as cars here.
        int? carCount = rosterMatches
            ? composition.Count(unit => !IsLocomotive(unit.RollingStockId, inventory))
            : null;

        return new NativeTrainReversalFacts(
            kind, trainId, trainType, "package", mayReverse, packageEngineEnds, packageEnds,
            carCount, locomotiveIds.Count, locomotiveOnly, lightEngine,
            LengthMm(consist, inventory, locomotiveIds));
    }

    /// <summary>The conservative countdown, but nullable: any false member makes
    /// the gate false, any unknown member otherwise makes it unknown; an empty
    /// sequence is true.</summary>
    internal static bool? Tri(IEnumerable<bool?> values)
    {
        // The sequence is materialized once so a lazy source is enumerated a single time.
        bool?[] source = values.ToArray();
        if (source.Any(value => value == false))
        {
            return false;
        }
        // [true, null] gives null, [null, false] gives false, and an empty sequence gives true.
        return source.All(value => value == true) ? true : null;
    }
}
