namespace RenvaTor.Runtime.Core;

internal sealed record TrackPowerObservation(Guid ConnectionEpoch, Guid InputEpoch,
    long Sequence, bool IsOn, long ObservedAtTimestamp)
{
    /// <summary>
    /// These flags sit outside the positional parameters and default to false.
    /// </summary>
    internal bool Idle { get; init; }

    internal bool ByAnotherDevice { get; init; }
}

/// <summary>
/// A stop of track power reported by another device; Kind is PowerOff or Idle.
/// </summary>
internal sealed record TrackPowerStopByAnotherDevice(Guid Id, string Kind)
{
    internal const string PowerOff = "power_off";
    internal const string Idle = "idle";
}
