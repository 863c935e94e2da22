/*
 * Simulation program that captures its execution scope, runs each phase with a tick context and is
 * told of scheduler faults.
 */
namespace RenvaTor.Runtime.Core;

internal interface ISimulationTickProgram
{
    SimulationExecutionScope CaptureExecutionScope();

    void Execute(SimulationPhase phase, SimulationTickContext context);

    void SchedulerFaulted(SimulationSchedulerFault fault);
}
