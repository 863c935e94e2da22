using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal static class NativeTrainContactSpot
{
    /// <summary>The distance from a train's leading contact to its leading unit's leading contact along the direction of travel.</summary>
    internal static double? LeadingContactMm(
        IReadOnlyList<Unit> units,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        bool forward)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(inventory);
        var setback = 0d;
        // In reverse travel the last listed unit leads, so the list is walked from its tail.
        foreach (var unit in forward ? units : units.Reverse())
        {
            if (!inventory.TryGetValue(unit.RollingStockId, out var stock)) return null;
            var contacts = stock.Contacts;
            double? contact;
            bool noContact;
            // With no known facing, a contact is taken only when both ends measure the same, and
            // the vehicle counts as contactless only when both ends lack one.
            if (unit.FacingForward is not { } facingForward)
            {
                if (contacts.EndAMm is { } a && contacts.EndBMm is { } b && a == b)
                {
                    contact = a;
                }
                else
                {
                    contact = null;
                }

                noContact = contacts is { NoContactEndA: true, NoContactEndB: true };
            }
            else if (facingForward != forward)
            {
                contact = contacts.EndBMm;
                noContact = contacts.NoContactEndB;
            }
            else
            {
                contact = contacts.EndAMm;
                noContact = contacts.NoContactEndA;
            }

            // For example, a first vehicle with no leading contact and length 200 followed by one
            // with its contact at 15 gives 215.
            if (contact is { } measured)
            {
                return setback + measured;
            }
            // A contact that is neither measured nor declared absent makes the whole train
            // unmeasurable.
            if (!noContact)
            {
                return null;
            }

            // A vehicle that ships no contact at its leading end adds its whole length to the setback, and the next
            // vehicle's contact is measured behind it. A vehicle whose length cannot be read leaves the
            // train's contact unmeasurable.
            if (RuntimeTrainComposition.UnitLengthMm(unit.RollingStockId, unit.LengthMm, inventory) is not { } length)
            {
                return null;
            }

            setback += length;
        }

        // An empty formation has no leading vehicle to measure, so it answers no spot rather than zero.
        return units.Count == 0 ? null : setback;
    }

    internal readonly record struct Unit(Guid RollingStockId, bool? FacingForward, double LengthMm);

    /// <summary>
    /// A consist's configured formation, leading unit first, or null where the train carries none — its lone locomotive is
    /// then the whole story.
    /// </summary>
    internal static IReadOnlyList<Unit>? Units(
        RuntimePackageConsist? consist,
        IReadOnlyCollection<Guid> locomotiveIds,
        IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory)
    {
        ArgumentNullException.ThrowIfNull(locomotiveIds);
        ArgumentNullException.ThrowIfNull(inventory);
        // The consist formation is used only when its locomotives match the train's locomotives
        // exactly; otherwise its lengths describe another train.
        if (consist is not null
            && !consist.Composition.IsDefaultOrEmpty
            && consist.Composition
                .Where(unit => RuntimeTrainComposition.IsLocomotive(unit.RollingStockId, inventory))
                .Select(unit => unit.RollingStockId)
                .ToHashSet()
                .SetEquals(locomotiveIds))
        {
            // Composition is sorted by Position so the leading unit comes first regardless of
            // stored order.
            return [.. consist.Composition
                .OrderBy(unit => unit.Position)
                .Select(unit => new Unit(unit.RollingStockId, unit.FacingForward, unit.LengthMm))];
        }

        // A formation with no consist to carry its lengths is readable only as the single leader the bootstrap defaults
        // to, where a zero setback is the whole story; more than one vehicle without a consist can only be measured
        // by the cold path, which is told to look that way.
        return consist is null && locomotiveIds.Count == 1
            ? [new Unit(locomotiveIds.First(), true, 0d)]
            : null;
    }
}
