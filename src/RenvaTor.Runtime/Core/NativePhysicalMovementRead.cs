namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which movement a physical control evaluation reads: for a command, whether its movement is
/// known, unchanged (a retained replay) or unavailable (a stop step); for an evaluation, the path
/// it reads the train's movement from. A command's known movement is read from the observed
/// world (as a stop observation is) and a retained replay's from its retained command.
/// </summary>
internal enum NativePhysicalMovementRead
{
    Unavailable,
    DirectedPath,
    Ceiling,
    StopObservation,
    RetainedCommand,
    Known = StopObservation,
    Unchanged = RetainedCommand,
    ProposedCommand,
    CurrentOrSourceOwned,
    RetainedPlan,
    StartupUncertain,
}
