namespace RenvaTor.Runtime.Core;

/// <summary>
/// Outcome of taking a decoder over from another throttle: the write result, whether the slot is now
/// held exclusively, the slot, the throttle that held it before, the speed observed at takeover and
/// how many ramp writes were sent.
/// </summary>
internal sealed record LocoNetTakeoverResult(
    HardwareWriteResult Result,
    bool Exclusive,
    int SlotNumber,
    int PreviousControllerId,
    int ObservedSpeed128,
    int RampWrites)
{
    internal static LocoNetTakeoverResult Refuse(string reason, bool effectUncertain = false) =>
        new(new HardwareWriteResult(false, reason, effectUncertain), false, 0, 0, 0, 0);
}
