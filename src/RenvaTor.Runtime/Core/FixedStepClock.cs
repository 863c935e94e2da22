namespace RenvaTor.Runtime.Core;

/// <summary>
/// The simulation's fixed-step timeline. Observed time that counts (executing frames only) builds up
/// as owed time; every whole period of it is one step due. Consuming a step pays one period back.
/// Timestamps are in the time provider's ticks and never move the clock backwards.
/// </summary>
internal sealed class FixedStepClock
{
    /// <summary>One simulation step: 10 ms.</summary>
    internal static readonly TimeSpan Period = TimeSpan.FromMilliseconds(10);

    private readonly long frequency;
    private TimeSpan owed;

    internal FixedStepClock(long frequency, long startTimestamp)
    {
        if (frequency <= 0) throw new InvalidDataException("Simulation clock frequency is invalid.");
        this.frequency = frequency;
        LastTimestamp = startTimestamp;
    }

    /// <summary>The latest timestamp observed.</summary>
    internal long LastTimestamp { get; private set; }

    /// <summary>Whole steps due now.</summary>
    internal long BacklogSteps => owed.Ticks / Period.Ticks;

    /// <summary>How far past its due time the oldest due step is; zero when none is due.</summary>
    internal TimeSpan Lateness => owed >= Period ? owed - Period : TimeSpan.Zero;

    /// <summary>Time until the next step falls due; zero when one is already due.</summary>
    internal TimeSpan UntilNextStep => owed >= Period ? TimeSpan.Zero : Period - owed;

    /// <summary>
    /// Moves the clock to <paramref name="timestamp"/>; the time since the last observation is owed
    /// only when <paramref name="accumulate"/> is set. An earlier timestamp changes nothing.
    /// </summary>
    internal void Observe(long timestamp, bool accumulate)
    {
        if (timestamp <= LastTimestamp) return;
        if (accumulate) owed += Elapsed(LastTimestamp, timestamp);
        LastTimestamp = timestamp;
    }

    /// <summary>Pays one due step back.</summary>
    internal void ConsumeStep()
    {
        if (owed < Period) throw new InvalidOperationException("No simulation step is due.");
        owed -= Period;
    }

    /// <summary>Time from <paramref name="from"/> to <paramref name="to"/>, never negative.</summary>
    internal TimeSpan Elapsed(long from, long to) =>
        to <= from ? TimeSpan.Zero : TimeSpan.FromTicks((long)((to - from) * ((double)TimeSpan.TicksPerSecond / frequency)));

    /// <summary>Time since the last observation, without moving the clock.</summary>
    internal TimeSpan PeekElapsed(long now) => Elapsed(LastTimestamp, now);
}
