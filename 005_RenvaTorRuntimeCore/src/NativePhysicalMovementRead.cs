namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which movement a physical control evaluation reads: for a command, whether its movement is
/// known, unchanged (a retained replay) or unavailable (a stop step); for an evaluation, the path
/// it reads the train's movement from.
/// </summary>
internal enum NativePhysicalMovementRead
{
    Known,
    Unchanged,
    Unavailable,
    DirectedPath,
    Ceiling,
    StopObservation,
    RetainedCommand,
    ProposedCommand,
    CurrentOrSourceOwned,
    RetainedPlan,
    StartupUncertain,
}
