namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The words the two tools share for the three-way points already on the layout.
/// A three-way is not a new kind of turnout: both tools read and drive the
/// <c>turnout-three-way</c> ports it already has, two independent points with a
/// shared middle road.
/// </summary>
public static class ThreeWayTurnoutProtocol
{
    /// <summary>
    /// This is the existing port type that both tools already read. Renaming it would stop either
    /// tool from finding the three-way points on the layout.
    /// </summary>
    public const string ElementType = "turnout-three-way";

    /// <summary>
    /// Normal and Reverse name the state of one of the two points. Left, Right, Moving and Unknown
    /// name only the combined result.
    /// </summary>
    public const string Normal = "Normal";
    public const string Reverse = "Reverse";
    public const string Left = "Left";
    public const string Right = "Right";
    /// <summary>
    /// Moving and Unknown can be read back but never commanded. IsCommandPosition rejects both of
    /// them.
    /// </summary>
    public const string Moving = "Moving";
    /// <summary>
    /// Compose returns Unknown for Reverse on both points, since that pair maps to no road. It also
    /// returns Unknown for any value it does not recognise.
    /// </summary>
    public const string Unknown = "Unknown";

    /// <summary>
    /// Whether <paramref name="value"/> names a place the points may be put,
    /// rather than mid-swing or unread.
    /// </summary>
    public static bool IsCommandPosition(string value)
        => value is Normal or Reverse or Left or Right;

    /// <summary>
    /// Whether <paramref name="value"/> names a lead rather than where the points
    /// are in the middle of a swing. Presentation uses this; <see cref="Compose"/>
    /// is the rule that keeps the two points together.
    /// </summary>
    public static string Compose(string first, string second)
        => (first, second) switch
        {
            _ when first == Moving || second == Moving => Moving,
            (Normal, Normal) => Normal,
            (Normal, Reverse) => Right,
            (Reverse, Normal) => Left,
            _ => Unknown
        };

    /// <summary>
    /// Whether <paramref name="value"/> names one of the two side leads.
    /// </summary>
    public static bool IsLeg(string value)
        => value is Left or Right;
}
