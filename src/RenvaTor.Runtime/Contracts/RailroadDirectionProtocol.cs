/*
 * Defines the accepted direction-pair and screen-direction tokens and size limits, plus a record
 * whose IsValid checks both of its fields against those token lists by exact, case-sensitive
 * string match.
 */
namespace RenvaTor.Runtime.Contracts;

public static class RailroadDirectionProtocol
{
    public const string EastWest = "east-west";
    public const string NorthSouth = "north-south";
    public const string UpDown = "up-down";
    public const string Unrecognized = "railroad_direction_unrecognized";
    public const string SubdivisionOverrideUnrecognized =
        "railroad_direction_subdivision_override_unrecognized";
    public const int MaximumSubdivisionOverrides = 512;
    public const int MaximumNameLength = 240;

    public static IReadOnlyList<string> Pairs { get; } = Array.AsReadOnly([EastWest, NorthSouth, UpDown]);
    public static IReadOnlyList<string> ReferenceDirections { get; } =
        Array.AsReadOnly(["right", "left", "up", "down"]);

    /// <summary>
    /// A null token returns false before the list search, and matching is exact, so "East-West" or
    /// " east-west" also fail.
    /// </summary>
    public static bool IsPair(string? token) => token is not null && Pairs.Contains(token);
    public static bool IsReferenceDirection(string? token) => token is not null && ReferenceDirections.Contains(token);
}

public sealed record RailroadDirection(string Pair, string ReferenceScreenDirection)
{
    /// <summary>
    /// True only when both fields match; for example ("east-west", "right") passes, but
    /// ("east-west", "north") fails because "north" is not a reference direction.
    /// </summary>
    public bool IsValid =>
        RailroadDirectionProtocol.IsPair(Pair) &&
        RailroadDirectionProtocol.IsReferenceDirection(ReferenceScreenDirection);
}
