using System;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The three-way turnout's mapping between the shared two-value points model
/// and its three legs: the Normal leg is (centre, centre), the Left leg is
/// (reverse, centre) and the Right leg is (centre, reverse). Moving is reported
/// but never settable.
/// </summary>
public static class ThreeWayTurnoutState
{
    /// <summary>The element-type code of a three-way turnout.</summary>
    public const string ElementTypeCode = "turnout-three-way";

    /// <summary>Whether an element-type code names a three-way turnout.</summary>
    public static bool IsThreeWay(string elementTypeCode) =>
        string.Equals(elementTypeCode, ElementTypeCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a leg toggle may move the turnout to an operator-targetable leg.</summary>
    public static bool IsSettable(TurnoutPosition position) =>
        position is TurnoutPosition.CenterPoints or TurnoutPosition.Points1Closed or TurnoutPosition.Points2Closed;

    /// <summary>The position to show: a leg or Moving; any other position, and null, shows nothing.</summary>
    public static TurnoutPosition? Displayable(TurnoutPosition? state) => state is
        TurnoutPosition.CenterPoints or TurnoutPosition.Moving or TurnoutPosition.Points1Closed or TurnoutPosition.Points2Closed
            ? state
            : null;

    /// <summary>
    /// Composes the turnout's reported state from its two points positions: Moving on either
    /// is Moving; otherwise the pair maps back to the leg it belongs to. Any other pair, or a
    /// missing report, is null.
    /// </summary>
    public static TurnoutPosition? Compose(TurnoutPosition? first, TurnoutPosition? second)
    {
        // Moving is checked first, so a Moving report on one side wins even when the other side is
        // null.
        if (first == TurnoutPosition.Moving || second == TurnoutPosition.Moving)
            return TurnoutPosition.Moving;
        // This is the inverse of Points: each leg's pair maps back to that leg. Reverse on both
        // sides, or any other pair, has no leg and gives null; for example (Reverse, Reverse)
        // composes to null.
        return (first, second) switch
        {
            (TurnoutPosition.CenterPoints, TurnoutPosition.CenterPoints) => TurnoutPosition.CenterPoints,
            (TurnoutPosition.CenterPoints, TurnoutPosition.Reverse) => TurnoutPosition.Points2Closed,
            (TurnoutPosition.Reverse, TurnoutPosition.CenterPoints) => TurnoutPosition.Points1Closed,
            _ => null,
        };
    }

    /// <summary>
    /// The two-value points positions each leg's operate proposal carries:
    /// NORMAL -> (CENTER, CENTER), LEFT -> (REVERSE, CENTER),
    /// RIGHT -> (CENTER, REVERSE); any other position has none.
    /// </summary>
    public static (TurnoutPosition Points1, TurnoutPosition Points2)? Points(TurnoutPosition position) =>
        position switch
        {
            TurnoutPosition.CenterPoints => (TurnoutPosition.CenterPoints, TurnoutPosition.CenterPoints),
            TurnoutPosition.Points1Closed => (TurnoutPosition.Reverse, TurnoutPosition.CenterPoints),
            TurnoutPosition.Points2Closed => (TurnoutPosition.CenterPoints, TurnoutPosition.Reverse),
            _ => null,
        };

    /// <summary>The leg a toggle moves to next: Normal, Left, Right, then Normal again;
    /// any other position starts at Normal.</summary>
    public static TurnoutPosition Next(TurnoutPosition? current) => current switch
    {
        TurnoutPosition.CenterPoints => TurnoutPosition.Points1Closed,
        TurnoutPosition.Points1Closed => TurnoutPosition.Points2Closed,
        _ => TurnoutPosition.CenterPoints,
    };

    /// <summary>Leg ports speak the object board's own words (Normal/Left/Right);
    /// anything else has no leg.</summary>
    public static TurnoutPosition? ForLeg(string portName) => portName switch
    {
        _ when string.Equals(portName, "Normal", StringComparison.OrdinalIgnoreCase) => TurnoutPosition.CenterPoints,
        _ when string.Equals(portName, "Left", StringComparison.OrdinalIgnoreCase) => TurnoutPosition.Points1Closed,
        _ when string.Equals(portName, "Right", StringComparison.OrdinalIgnoreCase) => TurnoutPosition.Points2Closed,
        _ => null,
    };

    /// <summary>The accessibility/tooltip word for a position.</summary>
    public static string Label(TurnoutPosition? position) => position switch
    {
        TurnoutPosition.CenterPoints => "Normal",
        TurnoutPosition.Points1Closed => "Left",
        TurnoutPosition.Points2Closed => "Right",
        TurnoutPosition.Moving => "Moving",
        _ => "Unknown",
    };
}
