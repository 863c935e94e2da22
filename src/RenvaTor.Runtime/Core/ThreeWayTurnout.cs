using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>Internal addressing/geometry used when a turnout is physically three-way.</summary>
/// <remarks>
/// The UI may specialize a final normal/reverse command by transaction. The driver decomposes it
/// without asking an operator to identify point 1 or point 2.
/// </remarks>
internal static class ThreeWayTurnout
{
    /// <summary>
    /// Only a point-1 identity can qualify, and only when its point-2 sibling exists on the same
    /// node.
    /// </summary>
    internal static bool IsThreeWay(TurnoutIdentity point, Func<TurnoutIdentity, bool> exists)
        => point.Points == 1 && exists(new TurnoutIdentity(point.NodeId, 2));

    /// <summary>Whether the control declares swapped three-way coil wiring.</summary>
    internal static bool Swapped(TurnoutControlDefinition? control)
        => control?.Data is { ValueKind: JsonValueKind.Object } data &&
           RuntimeDefinitionJson.Field(data, "threeWayWiring") is { ValueKind: JsonValueKind.String } value &&
           string.Equals(value.GetString(), "swapped", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unswapped, point 1 uses bindingAddress and point 2 uses DccAddress. Swapped, point 1 uses
    /// DccAddress2 and point 2 uses bindingAddress. Without a control, point 2 gets null.
    /// </summary>
    internal static int? CommandAddress(TurnoutIdentity id, TurnoutControlDefinition? control, int? bindingAddress)
    {
        // Only a known, operator-declared coil wiring may reassign the two
        // physical three-way addresses.
        var threeWay = id.Points == 2 ||
            (control?.ElementType.Equals("turnout-three-way", StringComparison.OrdinalIgnoreCase) ?? false);
        var swapped = threeWay && Swapped(control);
        // A point-2 command carries no ordinary alternate address. Only three-way coils
        // may use the point-1 second address when their wiring is swapped.
        if (id.Points == 2) return swapped ? bindingAddress : control?.DccAddress;
        return swapped ? control?.DccAddress2 : bindingAddress;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, unlike Leg.
    /// </summary>
    internal static TurnoutPosition? Command(string? value) => value switch
    {
        "Normal" => TurnoutPosition.Normal,
        "Reverse" => TurnoutPosition.Reverse,
        "Left" => TurnoutPosition.Left,
        "Right" => TurnoutPosition.Right,
        _ => null
    };

    /// <summary>
    /// Reverse, Moving and Unknown have no two-coil decomposition and give null.
    /// </summary>
    internal static (TurnoutPosition Point1, TurnoutPosition Point2)? Points(TurnoutPosition position)
        => position switch
        {
            TurnoutPosition.Normal => (TurnoutPosition.Normal, TurnoutPosition.Normal),
            TurnoutPosition.Left => (TurnoutPosition.Reverse, TurnoutPosition.Normal),
            TurnoutPosition.Right => (TurnoutPosition.Normal, TurnoutPosition.Reverse),
            _ => null
        };

    /// <summary>Final three-way state represented by the two independent coils.</summary>
    internal static TurnoutPosition Compose(TurnoutPosition first, TurnoutPosition second)
        => first is TurnoutPosition.Moving || second is TurnoutPosition.Moving ? TurnoutPosition.Moving :
           first is TurnoutPosition.Normal && second is TurnoutPosition.Normal ? TurnoutPosition.Normal :
           first is TurnoutPosition.Reverse && second is TurnoutPosition.Normal ? TurnoutPosition.Left :
           first is TurnoutPosition.Normal && second is TurnoutPosition.Reverse ? TurnoutPosition.Right :
           TurnoutPosition.Unknown;

    /// <summary>
    /// Coil commands for a three-way position; point two is commanded first when point one reverses.
    /// </summary>
    internal static IReadOnlyList<(TurnoutIdentity Turnout, TurnoutPosition Position)> Commands(
        Guid node, TurnoutPosition position)
    {
        var points = Points(position);
        // A position with no decomposition yields no commands.
        if (points is not (var p1, var p2)) return [];
        var first = (new TurnoutIdentity(node, 1), p1);
        var second = (new TurnoutIdentity(node, 2), p2);
        // Left is (Reverse, Normal), so point 2 goes Normal before point 1 reverses. Normal and
        // Right set point 1 first. After any step, at most one coil is reversed.
        return p1 == TurnoutPosition.Reverse ? [second, first] : [first, second];
    }

    /// <summary>Whether both coils of a three-way turnout would be reversed.</summary>
    internal static bool BothReversed(TurnoutIdentity point, TurnoutPosition requested, TurnoutPosition sibling)
        => requested is TurnoutPosition.Reverse && sibling is TurnoutPosition.Reverse;

    /// <summary>
    /// Any point number other than 1 maps to point 1.
    /// </summary>
    internal static TurnoutIdentity Sibling(TurnoutIdentity point)
        => new TurnoutIdentity(point.NodeId, point.Points == 1 ? 2 : 1);

    /// <summary>
    /// Generic reverse words resolve only through a Left or Right port. Any other port or state
    /// gives null.
    /// </summary>
    internal static TurnoutPosition? Leg(string requiredState, string port) => requiredState.ToLowerInvariant() switch
    {
        "left" => TurnoutPosition.Left,
        "right" => TurnoutPosition.Right,
        "normal" or "closed" or "straight" => TurnoutPosition.Normal,
        "reverse" or "thrown" or "diverging" => port.Equals("Left", StringComparison.OrdinalIgnoreCase) ? TurnoutPosition.Left :
            port.Equals("Right", StringComparison.OrdinalIgnoreCase) ? TurnoutPosition.Right : null,
        _ => null
    };
}
