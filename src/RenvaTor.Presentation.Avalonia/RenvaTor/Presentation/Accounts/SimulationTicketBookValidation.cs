using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationTicketBookValidation
{
    /// <summary>
    /// The ticket books of a conductor row's passenger work: a bounded list of books with unique
    /// ids that differ from the job ids, each on a leg of the engineer job (or -1) with a valid
    /// tariff, its own groups among the work's groups, a consistent assignment, known actions,
    /// amounts that are money, a valid reconciliation when one is held, unique tickets of its
    /// groups on legs of the engineer job (boarding at -1, the origin, or later), and events numbered 1, 2, 3 whose ticks from the given
    /// session do not pass its completed tick.
    /// </summary>
    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        SimulationSessionSnapshot? session = null)
    {
        if (child.Passenger is not { } work) return true;
        if (work.TicketBooks.IsDefault || work.TicketBooks.Length > SimulationTicketBookProtocol.MaximumBooks ||
            work.Groups.IsDefault)
            return false;
        var groups = work.Groups.Where(row => row?.Group is not null).Select(row => row.Group.GroupId).ToHashSet();
        var books = new HashSet<Guid>();
        return work.TicketBooks.All(book => book is not null && book.TicketBookId != Guid.Empty &&
            books.Add(book.TicketBookId) && book.TicketBookId != child.ConductorJobId && book.TicketBookId != parent.JobId &&
            book.StationJobId != Guid.Empty && book.AcceptedReportSequence >= 0 &&
            book.LegIndex >= -1 && book.LegIndex < parent.LegCount &&
            SimulationTicketBookProtocol.ValidTariff(book.Tariff) &&
            !book.GroupIds.IsDefault && book.GroupIds.All(groups.Contains) &&
            book.GroupIds.Distinct().Count() == book.GroupIds.Length &&
            !string.IsNullOrEmpty(book.Stage) && book.AssignedOperatorId != Guid.Empty &&
            book.AssignmentGeneration is >= 0 and < long.MaxValue &&
            (book.AssignedOperatorId is null || book.AssignmentGeneration > 0) &&
            SimulationTicketBookProtocol.Money(book.SalesTotal) &&
            (book.Reconciliation is null || SimulationTicketBookProtocol.ValidReconciliation(book.Reconciliation)) &&
            !book.AllowedActions.IsDefault && book.AllowedActions.All(SimulationTicketBookProtocol.IsAction) &&
            !book.Tickets.IsDefault && book.Tickets.Length <= SimulationTicketBookProtocol.MaximumTickets &&
            book.Tickets.All(ticket => ticket is not null && ticket.TicketId != Guid.Empty &&
                book.GroupIds.Contains(ticket.GroupId) && ticket.Count > 0 &&
                ticket.BoardLegIndex >= -1 && ticket.AlightLegIndex > ticket.BoardLegIndex &&
                ticket.AlightLegIndex < parent.LegCount && SimulationTicketBookProtocol.Money(ticket.TotalFare) &&
                (ticket.CollectionEvidence is null || SimulationTicketBookProtocol.Text(ticket.CollectionEvidence))) &&
            book.Tickets.Select(ticket => ticket.TicketId).Distinct().Count() == book.Tickets.Length &&
            !book.Events.IsDefault && book.Events.Length <= SimulationTicketBookProtocol.MaximumEvents &&
            book.Events.Select((entry, index) => (entry, index)).All(pair => pair.entry is { } entry &&
                entry.Sequence == pair.index + 1 && entry.SessionId != Guid.Empty && entry.OperatorId != Guid.Empty &&
                entry.Tick >= 0 && (session is null || entry.SessionId != session.SessionId || entry.Tick <= session.CompletedTick) &&
                entry.AssignmentGeneration >= 0 && entry.AssignmentGeneration <= book.AssignmentGeneration &&
                !string.IsNullOrEmpty(entry.Kind)));
    }

    /// <summary>
    /// An acknowledged ticket book command: the same operating session, live and saved revisions past
    /// the one the command expected, valid conductor work, and the command's conductor row (under
    /// its engineer job) still held by the operator, with ticket book work that passes IsValid.
    /// </summary>
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationOperationsCommand command, Guid? operatorId)
    {
        if (operatorId is null || operatorId == Guid.Empty
            || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision
            || !SimulationConductorValidation.IsValid(operations, state)
            || operations.ConductorJobs.FirstOrDefault(row =>
                row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId)
                is not { } child
            || operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId) is not { } parent
            || child.AssignedOperatorId != operatorId
            || child.Passenger is null)
            return false;
        return IsValid(child, parent, state);
    }
}
