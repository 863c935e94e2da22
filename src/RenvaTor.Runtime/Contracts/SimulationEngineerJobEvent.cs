/*
 * Immutable job event record that compares equal by value across all eight members.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationEngineerJobEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    int LegIndex,
    Guid? OperatorId,
    long AssignmentGeneration,
    string Text);
