namespace RenvaTor.Runtime.Core;

/// <summary>
/// One native WiThrottle roster entry.
/// </summary>
/// <param name="Name">Roster name shown by WiThrottle.</param>
/// <param name="Address">Decimal DCC address.</param>
/// <param name="LongAddress">When true, the roster line encodes the entry as <c>L</c>;
/// otherwise as <c>S</c>. Defaults to <c>true</c>.</param>
internal sealed record WiThrottleRosterEntry(string Name, int Address, bool LongAddress = true);

/// <summary>
/// One native Route registry row.
/// </summary>
/// <param name="SystemName">Route system name; encoded into the wire form.</param>
/// <param name="UserName">Route user name (display label).</param>
/// <param name="State">Wire route state.</param>
internal sealed record WiThrottleRouteEntry(
    string SystemName,
    string UserName,
    WiThrottleRouteWireState State = WiThrottleRouteWireState.Unknown);
