namespace RenvaTor.Runtime.Core;

/// <summary>
/// Capacity-fit admission, shared so the lease-time gate and the reservation gate
/// evaluator project identical fit facts.
/// </summary>
internal static class NativeBlockFit
{
    /// <summary>
    /// True when the train fits the block: a block length limits the train directly; without
    /// a block length, an admitted <c>design.maximumTrainLengthMm</c> does.
    /// </summary>
    internal static bool Fits(
        double trainLengthMm,
        double? blockLengthMm,
        double? maximumTrainLengthMm) =>
        blockLengthMm is { } length
            ? trainLengthMm <= length
            : maximumTrainLengthMm is not { } maximum || trainLengthMm <= maximum;
}
