namespace RenvaTor.Runtime.Core;

// Hardware observations are discrete sampling events, not a timed
// pulse and not a real-world interval. [LRC-CLOCK]
internal readonly record struct DetectorTiming(
    int DebounceSteps,
    int MemorySteps)
{
    internal const int MaximumMs = 600_000;

    internal static readonly DetectorTiming Default = new(2, 0);

    internal int SettleSteps => DebounceSteps + MemorySteps;

    internal static DetectorTiming FromMilliseconds(
        int? debounceMs,
        int? memoryMs)
    {
        var debounce = debounceMs is { } d
            ? Steps(d)
            : Default.DebounceSteps;
        var memory = memoryMs is { } m
            ? Steps(m)
            : Default.MemorySteps;
        return new DetectorTiming(debounce, memory);
    }

    /// <summary>
    /// Each part takes the larger value on its own, so the result may pair values from both inputs.
    /// </summary>
    internal DetectorTiming Longer(DetectorTiming other) =>
        new(Math.Max(DebounceSteps, other.DebounceSteps),
            Math.Max(MemorySteps, other.MemorySteps));

    private static int Steps(int milliseconds)
    {
        if (milliseconds is < 0 or > MaximumMs)
            throw new ArgumentOutOfRangeException(nameof(milliseconds));
        var period = (int)FixedStepClock.Period.TotalMilliseconds;
        // Rounds up, so any nonzero time gives at least one step; with a 10 ms period, 25 ms
        // becomes 3 steps and 0 ms becomes 0.
        return (milliseconds + period - 1) / period;
    }
}

// Deliberately not a second IDetectors. Host and every tool project
// can construct their exact shipped adapter, then apply this one small
// hardware body. It is not replay semantics and owns no second runtime.
internal readonly record struct DetectorFilter(
    Guid? InputEpoch,
    bool Raw,
    int StableTicks,
    bool Known,
    bool Active,
    bool Settled)
{
    internal static readonly DetectorFilter Unknown =
        new(null, false, 0, false, true, false);

    // An absent hardware interval is a hardware uncertainty, never a
    // known-clear. Facts may already have known the old point, so keep
    // the replay-stable value conservative until a present sample and
    // the ordinary settle window prove otherwise.
    internal DetectorFilter Step(SensorReading sample, DetectorTiming timing)
    {
        var value = this;
        // A new input epoch drops the partial count so samples from two epochs never add up to one
        // settle window.
        if (InputEpoch != sample.InputEpoch)
        {
            value = value with
            {
                StableTicks = 0,
                Raw = false,
                InputEpoch = sample.InputEpoch,
            };
        }

        if (!sample.Known)
        {
            return value with
            {
                StableTicks = 0,
                Known = false,
                Active = true,
                Settled = false,
            };
        }

        // Going clear needs the debounce plus memory, but only when the last trusted state was
        // known occupied; turning occupied needs the debounce alone.
        var required = sample.Active
            ? timing.DebounceSteps
            : timing.DebounceSteps +
                (Known && Active ? timing.MemorySteps : 0);
        // Repeating the same raw value counts up, capped at required so the counter cannot
        // overflow; a flip restarts the count at zero under the new raw value.
        value = sample.Active == value.Raw
            ? value with
            {
                StableTicks = Math.Min(required, value.StableTicks + 1),
            }
            : value with { Raw = sample.Active, StableTicks = 0 };
        if (value.StableTicks >= required)
            return value with
            {
                Known = true,
                Active = value.Raw,
                Settled = true,
            };

        value = value with { Settled = false };
        // While unsettled after an epoch change, the old trusted state belongs to another input,
        // so it is replaced by unknown and occupied.
        return InputEpoch == sample.InputEpoch
            ? value
            : value with { Known = false, Active = true };
    }

    /// <summary>
    /// An unknown sample or a mismatched epoch yields unknown; a live occupied sample is passed on
    /// at once, while a clear sample yields the filtered state.
    /// </summary>
    internal SensorReading Current(SensorReading sample) =>
        !sample.Known || InputEpoch != sample.InputEpoch
            ? new SensorReading(false, false, sample.InputEpoch)
            : sample.Active
                ? new SensorReading(true, true, sample.InputEpoch)
                : new SensorReading(
                    Known,
                    Known && Active,
                    sample.InputEpoch);
}
