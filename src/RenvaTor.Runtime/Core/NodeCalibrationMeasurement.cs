using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// What one calibration run measured. CPU pathfinding and CPU event processing are
/// measured separately.
/// </summary>
/// <param name="Slices">
/// How many cooperative slices actually ran.
/// </param>
internal sealed record NodeCalibrationMeasurement(
    long Run,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    double? PathfindingPerSecond,
    double? EventsPerSecond,
    int? MemoryMb,
    ImmutableArray<NodeCapabilityProbeResult> Probes,
    int Slices)
{
    /// <summary>
    /// The mean of both CPU rates, in thousands. Null when either rate is missing, so a
    /// partial measurement never reads as a fast node.
    /// </summary>
    internal double? CpuScore => PathfindingPerSecond is { } pathfinding && EventsPerSecond is { } events
        ? (pathfinding + events) / 1_000.0 / 2d
        : null;
}
