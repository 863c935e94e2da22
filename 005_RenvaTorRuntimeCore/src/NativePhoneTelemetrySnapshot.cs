using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The command station a phone sees: its name, whether it is live, its wire state, track power
/// when all live stations agree on it, how many virtual addresses are bound out of the pool, and
/// when this was read.
/// </summary>
internal sealed record NativePhoneHardwareTelemetry(
    string? StationName,
    bool StationLive,
    string StationState,
    bool TrackPowerOn,
    bool TrackPowerKnown,
    int BoundAddresses,
    int AddressPoolSize,
    DateTimeOffset ObservedAtUtc);

/// <summary>
/// One locomotive slot a command station reports: its address and the throttle holding it, speed
/// and direction when motion is known, its known function states, and where the report came from.
/// </summary>
internal sealed record NativePhoneThrottleTelemetry(
    string Address,
    string ThrottleId,
    int Speed,
    int SpeedSteps,
    bool Forward,
    string? TrainName,
    bool? EmergencyStopped,
    IReadOnlyDictionary<int, bool> Functions,
    bool MotionKnown,
    Guid SourceConnectionId,
    Guid ConnectionEpoch,
    Guid InputEpoch,
    long ObservationSequence);

/// <summary>
/// What the phone telemetry routes serve: the station summary and the throttles, in source,
/// throttle and sequence order.
/// </summary>
internal sealed record NativePhoneTelemetrySnapshot(
    NativePhoneHardwareTelemetry Hardware,
    IReadOnlyList<NativePhoneThrottleTelemetry> Throttles)
{
    /// <summary>
    /// With no hardware owner running: no station, power unknown, no throttles.
    /// </summary>
    internal static NativePhoneTelemetrySnapshot Empty(ConsistAddressPoolSnapshot pool, DateTimeOffset now) =>
        new(new NativePhoneHardwareTelemetry(null, false, "disconnected", false, false,
            pool.BoundCount, pool.Count, now), ImmutableArray<NativePhoneThrottleTelemetry>.Empty);
}
