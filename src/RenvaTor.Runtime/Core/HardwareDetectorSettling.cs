using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Whether the detectors of the interrogated connections have had time to settle: how long is
/// left, how long ago the youngest interrogation was, how many reports came in, how many
/// interfaces were counted, and which of them reported nothing.
/// </summary>
internal sealed record HardwareDetectorSettling(
    bool Settling,
    TimeSpan Remaining,
    TimeSpan SettledAfter,
    long Reports,
    int Interfaces,
    ImmutableArray<Guid> Silent)
{
    /// <summary>
    /// The timer floor: five seconds, the bound used while no layout names its detectors.
    /// </summary>
    internal static TimeSpan Bound { get; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// No connection has been interrogated, so there is no evidence either way.
    /// </summary>
    internal static HardwareDetectorSettling Nothing { get; } =
        new(false, TimeSpan.Zero, TimeSpan.Zero, 0, 0, ImmutableArray<Guid>.Empty);

    /// <summary>
    /// The window the settling was judged against.
    /// </summary>
    internal TimeSpan Window { get; init; } = Bound;

    /// <summary>
    /// Whole seconds left, rounded up, so a remaining 0.2 s reads as 1 s.
    /// </summary>
    internal int RemainingSeconds => (int)Math.Ceiling(Remaining.TotalSeconds);

    /// <summary>
    /// The settle age capped at the window, in seconds.
    /// </summary>
    internal double SettledAfterSeconds => (SettledAfter < Window ? SettledAfter : Window).TotalSeconds;

    /// <summary>
    /// A layout's longest detector debounce, in 100 ms occupancy ticks, never shorter than the floor.
    /// </summary>
    internal static TimeSpan BoundFor(int debounceSteps)
    {
        var debounce = TimeSpan.FromMilliseconds(100) * Math.Max(0, debounceSteps);
        return debounce > Bound ? debounce : Bound;
    }
}
