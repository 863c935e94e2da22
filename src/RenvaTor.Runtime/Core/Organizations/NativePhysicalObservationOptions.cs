namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// How a physical owner observes the railroad: the clock it reads, and whether its observation
/// passes run on the timer (ManualPasses false) or only when a caller asks for one (null or true).
/// </summary>
internal sealed record NativePhysicalObservationOptions(TimeProvider Clock, bool? ManualPasses = null)
{
    /// <summary>The running program: the system clock, passes on the timer.</summary>
    internal static NativePhysicalObservationOptions Production { get; } = new(TimeProvider.System, false);
}
