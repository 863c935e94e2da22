using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One turnout shown to WiThrottle clients: its system name, its user name (display label), the
/// state reported on the wire, and the position last commanded.
/// </summary>
internal sealed record WiThrottleTurnoutEntry(
    string SystemName,
    string UserName,
    WiThrottleTurnoutWireState State = WiThrottleTurnoutWireState.Unknown,
    WiThrottleTurnoutWireState Commanded = WiThrottleTurnoutWireState.Unknown)
{
    /// <summary>The accessory addresses that drive the turnout; a client may name it by any of them.</summary>
    internal ImmutableArray<int> AccessoryAddresses { get; init; }
}
