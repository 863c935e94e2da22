namespace RenvaTor.Runtime.Core;

/// <summary>
/// One wall-clock observation. It has no ordinal authority, and either a wall stall or an ordinal
/// gap is an ordinary cold-start case. Chronology never changes a current native value.
/// </summary>
internal readonly struct NativeAccumulatorHistoryObservation
{
    internal NativeAccumulatorHistoryObservation(DateTimeOffset observedUtc, decimal value, long resetGeneration)
    {
        // Only UTC-offset timestamps are accepted; a local offset is rejected rather than
        // converted.
        if (observedUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("accumulator_timestamp_invalid");
        }

        // Validates the same exact representation as every retained numeric result.
        NativeAccumulatorDecimal.Format(value);
        if (resetGeneration < 0)
        {
            throw new InvalidDataException("accumulator_history_invalid");
        }

        ObservedUtc = observedUtc;
        Value = value;
        ResetGeneration = resetGeneration;
    }

    internal DateTimeOffset ObservedUtc { get; }

    internal decimal Value { get; }

    internal long ResetGeneration { get; }
}

/// <summary>
/// One adjacent owner-committed transformation. Ordinal is receipt order, not utcObserved; a wall
/// regression appends instead of rewriting this immutable pair. Value is exact before/after and
/// never repaired, averaged, clamped, rounded, or reconciled to today's current balance.
/// </summary>
internal readonly struct NativeAccumulatorHistorySample
{
    internal NativeAccumulatorHistorySample(
        DateTimeOffset simulatedUtc,
        decimal before,
        decimal after,
        long resetGeneration,
        long ordinal)
    {
        if (simulatedUtc.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("accumulator_timestamp_invalid");
        }

        NativeAccumulatorDecimal.Format(before);
        NativeAccumulatorDecimal.Format(after);
        // Reset generation starts at 0, but ordinals start at 1, so 0 is not a valid receipt
        // position.
        if (resetGeneration < 0 || ordinal <= 0)
        {
            throw new InvalidDataException("accumulator_history_invalid");
        }

        SimulatedUtc = simulatedUtc;
        Before = before;
        After = after;
        ResetGeneration = resetGeneration;
        Ordinal = ordinal;
    }

    internal DateTimeOffset SimulatedUtc { get; }

    internal decimal Before { get; }

    internal decimal After { get; }

    /// <summary>
    /// Delta is computed, never stored, so it always agrees with Before and After; for example 10
    /// to 7.5 gives -2.5.
    /// </summary>
    internal decimal Delta => After - Before;

    internal long ResetGeneration { get; }

    internal long Ordinal { get; }
}
