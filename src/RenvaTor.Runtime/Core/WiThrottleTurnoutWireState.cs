namespace RenvaTor.Runtime.Core;

/// <summary>WiThrottle turnout states, with the numeric codes the PTT title line announces.</summary>
public enum WiThrottleTurnoutWireState
{
    Unknown = 1,
    Closed = 2,
    Thrown = 4,
    Inconsistent = 8,
}
