/*
 * Immutable data records describing one ticket book's work on a station job leg: its tariff,
 * passenger tickets, a reconciliation against a reported total, events and allowed actions.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray members by their underlying array rather than
/// element by element, so two books with equal contents in separate arrays are unequal.
/// </summary>
public sealed record SimulationTicketBookWork(
    Guid TicketBookId,
    Guid StationJobId,
    long AcceptedReportSequence,
    int LegIndex,
    SimulationTicketTariff Tariff,
    ImmutableArray<Guid> GroupIds,
    string Stage,
    Guid? AssignedOperatorId,
    long AssignmentGeneration,
    bool AssignmentRequired,
    ImmutableArray<SimulationPassengerTicket> Tickets,
    SimulationTicketReconciliation Reconciliation,
    decimal SalesTotal,
    decimal? Difference,
    ImmutableArray<SimulationTicketBookEvent> Events,
    ImmutableArray<string> AllowedActions,
    string Reason);

public sealed record SimulationTicketTariff(
    decimal FarePerPerson,
    string Currency,
    int NominalYear,
    string FareBasis);

public sealed record SimulationTicketReconciliation(
    decimal ReportedTotal,
    string Note);
