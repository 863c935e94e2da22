namespace RenvaTor.Runtime.Core;

/// <summary>
/// What the owner knows of a physical train's motion, from the speed step it last applied and the
/// position estimate: a step above 1 (0 is stop, 1 the emergency stop) or an estimate still
/// carrying speed is motion; an estimate with a reason is no position at all.
/// </summary>
internal static class NativeObservedMotion
{
    internal enum Reading
    {
        Stationary,
        Moving,
        Unknown,
    }

    internal static Reading Read(int appliedStep, NativePhysicalPositionEstimate position)
    {
        // An unknown position decides first: without it nothing tells the train is at rest.
        if (position.Reason is not null) return Reading.Unknown;
        return appliedStep > 1 || position.EstimatedSpeedStep > 1 ? Reading.Moving : Reading.Stationary;
    }

    /// <summary>Known to stand still.</summary>
    internal static bool AtRest(int appliedStep, NativePhysicalPositionEstimate position) =>
        Read(appliedStep, position) == Reading.Stationary;

    /// <summary>Moving, or not known to stand.</summary>
    internal static bool NotStanding(int appliedStep, NativePhysicalPositionEstimate position) =>
        Read(appliedStep, position) != Reading.Stationary;

    /// <summary>Whether the motion is known either way.</summary>
    internal static bool Known(int appliedStep, NativePhysicalPositionEstimate position) =>
        Read(appliedStep, position) != Reading.Unknown;
}
