namespace RenvaTor.Runtime.Core;

internal enum ConsistFunctionTarget
{
    /// <summary>
    /// Zero is LeadOnly; None is 4, not the default.
    /// </summary>
    LeadOnly = 0,
    RearOnly = 1,
    AllPower = 2,
    AllUnits = 3,
    None = 4,
    /// <summary>
    /// Every unit, each driving the function in its own direction of travel.
    /// </summary>
    ForwardFunction = 5,
}
