namespace RenvaTor.Runtime.Core;

/// <summary>WiThrottle route states, with the numeric codes the PRT title line announces.</summary>
public enum WiThrottleRouteWireState
{
    Unknown = 1,
    Active = 2,
    Inactive = 4,
    Inconsistent = 8,
}
