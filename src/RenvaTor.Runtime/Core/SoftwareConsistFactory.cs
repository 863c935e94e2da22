using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Builds the consist definitions the runtime drives from a roster package consist or from one
/// adopted locomotive. Prototype weight and length stay zero (unknown): the physical world
/// measures trains from their equipment instead.
/// </summary>
internal static class SoftwareConsistFactory
{
    /// <summary>
    /// Power units are the package members that are locomotives (or that the inventory no longer
    /// knows, so the caller can report them), in package position order. With
    /// <paramref name="includeHeadAndEndAngles"/> a locomotive that stands behind cars of its own
    /// train is marked as distributed power.
    /// </summary>
    internal static SoftwareConsistDefinition FromPackage(
        RuntimePackageConsist consist,
        int virtualAddress,
        Guid outputConnectionId,
        ImmutableArray<RuntimeRollingStock> inventory,
        bool includeHeadAndEndAngles)
    {
        Dictionary<Guid, RuntimeRollingStock> stock = [];
        foreach (RuntimeRollingStock item in inventory.IsDefault ? [] : inventory)
            stock.TryAdd(item.Id, item);
        RuntimeConsistMember[] members = consist.Members.IsDefault ? [] : [.. consist.Members
            .OrderBy(member => member.Position)
            .ThenBy(member => member.RollingStockId)];
        ImmutableArray<ConsistPowerUnit>.Builder units = ImmutableArray.CreateBuilder<ConsistPowerUnit>();
        int carsAhead = 0;
        foreach (RuntimeConsistMember member in members)
        {
            bool known = stock.TryGetValue(member.RollingStockId, out RuntimeRollingStock? item);
            if (known && !item!.IsLocomotive)
            {
                carsAhead++;
                continue;
            }
            units.Add(new ConsistPowerUnit(
                member.RollingStockId,
                member.DccAddress,
                member.WithoutConnection ? Guid.Empty : member.OutputConnectionId,
                member.FacingForward,
                member.Position,
                includeHeadAndEndAngles && carsAhead > 0,
                member.WithoutConnection));
        }
        ImmutableArray<ConsistPowerUnit> powerUnits = units.ToImmutable();
        return new SoftwareConsistDefinition(
            consist.Id,
            consist.TrainId,
            virtualAddress,
            consist.Name,
            Guid.Empty,
            outputConnectionId,
            0,
            0,
            powerUnits,
            ConsistFunctionRouter.CreateDefault(powerUnits.Any(unit => unit.IsDpu)));
    }

    /// <summary>A lone adopted locomotive: one forward-facing unit on the given output.</summary>
    internal static SoftwareConsistDefinition FromLocomotive(
        RuntimeRollingStock locomotive,
        Guid trainId,
        Guid consistId,
        Guid outputConnectionId,
        int virtualAddress)
    {
        ImmutableArray<ConsistPowerUnit> powerUnits =
            [new ConsistPowerUnit(locomotive.Id, locomotive.DccAddress, outputConnectionId, true, 0, false, false)];
        return new SoftwareConsistDefinition(
            consistId,
            trainId,
            virtualAddress,
            locomotive.Name,
            Guid.Empty,
            outputConnectionId,
            0,
            0,
            powerUnits,
            ConsistFunctionRouter.CreateDefault(false));
    }
}
