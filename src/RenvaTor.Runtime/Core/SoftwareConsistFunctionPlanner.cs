/*
 * Builds a function plan for a consist. Power units are sorted by position, and the target indexes
 * come from the caller or from the router, which gets the routing, the function and the DPU
 * indexes. Each selected index becomes one command for that unit's bus and real DCC address. Bad
 * input, a router InvalidDataException or an out-of-range index returns a refusal with a reason
 * code.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Plans a function change on a software consist from its stored function route, or from the
/// given positions when a caller narrows it. Units without a connection are left out.
/// </summary>
internal static class SoftwareConsistFunctionPlanner
{
    internal static ConsistFunctionPlan Plan(
        SoftwareConsistDefinition definition, int function, bool on, ImmutableArray<int>? positions = null)
    {
        if (definition is null || definition.PowerUnits.IsDefaultOrEmpty)
            return ConsistFunctionPlan.Refuse("consist_units_invalid");
        if (function is < 0 or > ConsistFunctionRouter.MaximumFunction)
            return ConsistFunctionPlan.Refuse("invalid_locomotive_value");
        // Selected positions index this sorted array, not Position itself: Positions 3, 1, 7 sort
        // to indexes 0, 1, 2, so index 2 is the unit at Position 7.
        var units = definition.PowerUnits.OrderBy(unit => unit.Position).ToImmutableArray();
        ImmutableArray<int> selected;
        try
        {
            selected = positions ?? ConsistFunctionRouter.ResolveTargetPositions(
                definition.FunctionRouting, function, units.Length,
                [.. units.Select((unit, index) => (unit, index)).Where(row => row.unit.IsDpu).Select(row => row.index)]);
        }
        catch (InvalidDataException error)
        {
            return ConsistFunctionPlan.Refuse(error.Message);
        }
        var commands = ImmutableArray.CreateBuilder<ConsistFunctionCommand>();
        // Duplicates collapse, and one bad index refuses the whole plan, discarding any commands
        // already built.
        foreach (var position in selected.Distinct().Order())
        {
            if (position < 0 || position >= units.Length)
                return ConsistFunctionPlan.Refuse("consist_function_route_invalid");
            var unit = units[position];
            if (unit.WithoutConnection)
                continue;
            commands.Add(new ConsistFunctionCommand(
                NativeTrainBuses.BusOf(definition, unit), unit.RealDccAddress, function, on));
        }
        return new ConsistFunctionPlan(commands.ToImmutable(), null);
    }
}
