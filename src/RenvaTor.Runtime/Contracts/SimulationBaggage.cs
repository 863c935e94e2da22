using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

// Baggage check is a checkpoint obligation anchored by an immutable physical
// check, not a passenger action and not a scalar cargo count. Evidence remains
// separate from final outbound state so a wrong-leg or absent presentation can
// be recorded without inventing passenger custody.
public sealed record SimulationBaggageCheckPlan(
    Guid TicketBookId,
    Guid TicketId,
    string CheckNumber,
    int Pieces,
    string Description);

/// <summary>
/// Unlike the plan, an accepted check belongs to a passenger group and spans OriginLegIndex to
/// DestinationLegIndex.
/// </summary>
public sealed record SimulationBaggageCheck(
    Guid CheckId,
    Guid TicketBookId,
    Guid TicketId,
    Guid GroupId,
    int AcceptedPassengerCount,
    int OriginLegIndex,
    int DestinationLegIndex,
    string CheckNumber,
    int Pieces,
    string Description);

public sealed record SimulationBaggageHandling(
    Guid RollingStockId,
    int LegIndex,
    bool Open);

public sealed record SimulationBaggageEvent(
    long Sequence,
    Guid SessionId,
    long Tick,
    string Kind,
    Guid OperatorId,
    long AssignmentGeneration,
    SimulationBaggageCheck Check,
    Guid? CheckId,
    Guid? RollingStockId,
    int? LegIndex,
    string Evidence,
    string PresentedCheckNumber)
{
    /// <summary>
    /// Not in the positional constructor, so Deconstruct leaves it out, but record equality still
    /// compares it; null unless an initializer sets it.
    /// </summary>
    public long? TicketBookSequence { get; init; }
}
