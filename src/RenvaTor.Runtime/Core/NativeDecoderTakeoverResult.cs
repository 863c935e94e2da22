/*
 * Immutable outcome of a decoder takeover attempt, with a shortcut for building refusals.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeDecoderTakeoverResult(
    bool Accepted,
    string Reason,
    bool EffectUncertain,
    bool Exclusive,
    int SlotNumber,
    int PreviousControllerId,
    int ObservedSpeed128,
    int RampWrites
)
{
    /// <summary>
    /// Clears both flags and zeroes every number, so only the reason survives.
    /// </summary>
    internal static NativeDecoderTakeoverResult Refuse(string reason) =>
        new(false, reason, false, false, 0, 0, 0, 0);
}
