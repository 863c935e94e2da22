using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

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
