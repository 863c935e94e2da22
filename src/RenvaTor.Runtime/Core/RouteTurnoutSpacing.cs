/*
 * Converts a connection's turnout interval to a TimeSpan, defaulting to 200 ms.
 */
namespace RenvaTor.Runtime.Core;

internal static class RouteTurnoutSpacing
{
    internal const int DefaultMs = 200;

    internal const int MaximumMs = 60000;

    internal static TimeSpan Default => TimeSpan.FromMilliseconds(DefaultMs);

    /// <summary>
    /// For example, an interval setting of 500 yields half a second.
    /// </summary>
    internal static TimeSpan For(ConnectionTurnoutSettings? connection)
        => TimeSpan.FromMilliseconds(connection?.TurnoutIntervalMilliseconds ?? DefaultMs);
}
