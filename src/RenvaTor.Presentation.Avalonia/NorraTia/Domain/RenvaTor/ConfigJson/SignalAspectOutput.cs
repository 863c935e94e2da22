namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Per-aspect raw output states for one element address
/// (1 or 2): <c>addr1State</c> drives bit 0, <c>addr2State</c> drives bit 1.
///
/// Each state is one of <c>None</c> (LED off), <c>Off</c>, <c>On</c>, or <c>Blink</c>.
/// </summary>
public class SignalAspectOutput
{
    /// <summary>
    /// Aspect number this row belongs to. Both states default to None, so an address this aspect
    /// does not set stays dark.
    /// </summary>
    public int Index { get; set; }

    /// <summary>
    /// Bitmask of which output bits the aspect drives: bit 0 = address
    /// 1, bit 1 = address 2. A value of 3 means both addresses; a value
    /// of 1 means addr1 only; a value of 2 means addr2 only.
    /// JSON key <c>mask</c>.
    /// </summary>
    public int Mask { get; set; }

    /// <summary>JSON key <c>addr1State</c>.</summary>
    public string Addr1State { get; set; } = "None";

    /// <summary>JSON key <c>addr2State</c>.</summary>
    public string Addr2State { get; set; } = "None";
}
