/*
 * Two immutable value records carry numbers: residual run-first distance, factor and overrun, and
 * a ramp plan's done flag, next speed, timing, duration and remaining distance.
 */
namespace RenvaTor.Runtime.Core;


internal readonly record struct MarkerResidualDecision(
    double RunFirstMm,
    double Factor,
    double OverrunMm);

internal readonly record struct MarkerRampPlan(
    bool Done,
    double NextSpeedMmPerSecond,
    double NextInSeconds,
    double DurationSeconds,
    double RemainingMm);
