namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>What the physical owner made of a throttle's request to drive its train.</summary>
internal enum PhysicalCabAdmission
{
    Admitted,
    Delayed,
    Stopped,
    Uncertain,
    StartupHold,
    NotLaunched,
    RejectedOwnership,
    TrackOccupied,
    Releasable,
}
