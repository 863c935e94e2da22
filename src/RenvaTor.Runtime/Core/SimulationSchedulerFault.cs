/*
 * Records a scheduler fault's code and its last started and completed ticks; differing ticks mark
 * an interrupted tick.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record SimulationSchedulerFault(
    string Code,
    long LastStartedTick,
    long LastCompletedTick,
    Exception? Cause = null)
{
    internal bool TickInterrupted => LastStartedTick != LastCompletedTick;

    public override string ToString() =>
        $"Scheduler fault {Code}, started tick {LastStartedTick}, completed tick {LastCompletedTick}";
}
