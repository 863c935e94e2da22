/*
 * Immutable record of a single hostler event, tied to a session, a tick and an operator.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationHostlerEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    Guid OperatorId,
    long AssignmentGeneration,
    Guid? RollingStockId,
    string Service,
    string Text);
