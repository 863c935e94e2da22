namespace RenvaTor.Runtime.Core;

/// <summary>
/// Compares a movable device's internal routes (from port, to port, route name) without regard to
/// case, as its ports and route names are matched everywhere else.
/// </summary>
internal sealed class MovableInternalRouteComparer : IEqualityComparer<(string From, string To, string Route)>
{
    internal static MovableInternalRouteComparer Instance { get; } = new();

    private MovableInternalRouteComparer()
    {
    }

    public bool Equals((string From, string To, string Route) x, (string From, string To, string Route) y) =>
        StringComparer.OrdinalIgnoreCase.Equals(x.From, y.From) &&
        StringComparer.OrdinalIgnoreCase.Equals(x.To, y.To) &&
        StringComparer.OrdinalIgnoreCase.Equals(x.Route, y.Route);

    public int GetHashCode((string From, string To, string Route) obj) => HashCode.Combine(
        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.From),
        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.To),
        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Route));
}
