using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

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
