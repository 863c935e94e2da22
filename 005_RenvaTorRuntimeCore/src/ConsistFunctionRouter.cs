using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which consist units a function number drives: a target for every function not listed, and the
/// functions routed elsewhere.
/// </summary>
internal sealed record ConsistFunctionRoutingDefinition(
    ConsistFunctionTarget DefaultTarget,
    ImmutableDictionary<int, ConsistFunctionTarget> Routes);

/// <summary>
/// Turns a consist's function route into the unit positions a function reaches. Position 0 is
/// the lead; the last position is the rear.
/// </summary>
internal static class ConsistFunctionRouter
{
    internal const int MaximumFunction = 68;

    /// <summary>
    /// A plain consist sends every function to its lead; a consist with distributed power sends
    /// them to the lead and its remote power units, which follow the lead.
    /// </summary>
    internal static ConsistFunctionRoutingDefinition CreateDefault(bool hasDistributedPower) =>
        new(hasDistributedPower ? ConsistFunctionTarget.AllPower : ConsistFunctionTarget.LeadOnly,
            ImmutableDictionary<int, ConsistFunctionTarget>.Empty);

    /// <summary>
    /// Throws InvalidDataException for a function number outside 0 to 68 or a route naming no
    /// known target.
    /// </summary>
    internal static ConsistFunctionTarget GetTarget(ConsistFunctionRoutingDefinition routes, int function)
    {
        if (routes is null || function is < 0 or > MaximumFunction)
            throw new InvalidDataException("consist_function_route_invalid");
        var target = routes.Routes is { } listed && listed.TryGetValue(function, out var routed)
            ? routed
            : routes.DefaultTarget;
        return Enum.IsDefined(target) ? target : throw new InvalidDataException("consist_function_route_invalid");
    }

    internal static ImmutableArray<int> ResolveTargetPositions(
        ConsistFunctionRoutingDefinition routes, int function, int unitCount, ImmutableArray<int> dpuPositions) =>
        ResolvePositions(GetTarget(routes, function), unitCount, dpuPositions);

    /// <summary>
    /// Positions in ascending order. All power is the lead and the distributed power units; with no
    /// distributed power named it is every unit.
    /// </summary>
    internal static ImmutableArray<int> ResolvePositions(
        ConsistFunctionTarget target, int unitCount, ImmutableArray<int> dpuPositions)
    {
        if (unitCount <= 0)
            return ImmutableArray<int>.Empty;
        var all = Enumerable.Range(0, unitCount);
        return target switch
        {
            ConsistFunctionTarget.LeadOnly => [0],
            ConsistFunctionTarget.RearOnly => [unitCount - 1],
            ConsistFunctionTarget.AllPower when !dpuPositions.IsDefaultOrEmpty =>
                [.. dpuPositions.Where(position => position > 0 && position < unitCount)
                    .Prepend(0).Distinct().Order()],
            ConsistFunctionTarget.AllPower or ConsistFunctionTarget.AllUnits
                or ConsistFunctionTarget.ForwardFunction => [.. all],
            _ => ImmutableArray<int>.Empty,
        };
    }
}

/// <summary>
/// The decoder commands one function change sends across a consist, or why none can be sent.
/// </summary>
internal sealed record ConsistFunctionPlan(ImmutableArray<ConsistFunctionCommand> Commands, string? Reason)
{
    internal static ConsistFunctionPlan Refuse(string reason) =>
        new(ImmutableArray<ConsistFunctionCommand>.Empty, reason);
}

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
