namespace RenvaTor.Runtime.Core;

/// <summary>
/// One turnout shown to WiThrottle clients: its system name, its user name (display label), the
/// state reported on the wire, and the position last commanded.
/// </summary>
internal sealed record WiThrottleTurnoutEntry(
    string SystemName,
    string UserName,
    WiThrottleTurnoutWireState State = WiThrottleTurnoutWireState.Unknown,
    WiThrottleTurnoutWireState Commanded = WiThrottleTurnoutWireState.Unknown);
