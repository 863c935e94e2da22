/*
 * Enforces and drives the station-passenger and ticket-book workflows kept on a conductor job's
 * passenger state. ValidateStations replays each station's event log and requires the replayed
 * stage, operator, generation and report to equal the stored fields. TicketCommand checks a ticket
 * command against the engineer context, the conductor job and the book, builds the next book with
 * an appended event, and commits it through CommitPassenger. Ticket-book holders live in the
 * ticketAssignments map, which changes only after a successful commit. CaptureTicketBooks reads
 * that map and the books to build per-book snapshots with available actions and the next required
 * step.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Throws InvalidState on the first broken rule. It allows at most 16 stations, with no nulls
    /// and no repeated station job id or leg index. A station id must not clash with the conductor,
    /// the engineer, any tracked job or its engineer, the baggage job or any ticket book, and its
    /// leg must exist in the plan and be boarded or alighted by some group.
    /// </summary>
    private void ValidateStations(OrganizationConductorJobState row, OrganizationConductorPassengerState passenger)
    {
        var stations = Stations(passenger);
        var context = lookup(row.EngineerJobId);
        if (stations.Length > 16
            || stations.Any(station => station is null)
            || stations.Select(station => station.StationJobId).Distinct().Count() != stations.Length
            || stations.Select(station => station.LegIndex).Distinct().Count() != stations.Length)
            throw InvalidState();
        foreach (var station in stations)
        {
            if (station.StationJobId == Guid.Empty
                || station.StationJobId == row.ConductorJobId
                || station.StationJobId == row.EngineerJobId
                || jobs.ContainsKey(station.StationJobId)
                || jobs.Values.Any(work => work.State.EngineerJobId == station.StationJobId)
                || passenger.Baggage?.BaggageJobId == station.StationJobId || TicketBooks(passenger).Any(row => row.TicketBookId == station.StationJobId) || !SimulationStationPassengerProtocol.ValidPlan(new(station.LegIndex, station.Role))
                || context?.Plan is not { } planContext || station.LegIndex >= planContext.Legs.Length
                || !passenger.Groups.Any(group => group.Group.BoardLegIndex == station.LegIndex || group.Group.AlightLegIndex == station.LegIndex))
                throw InvalidState();
            // AssignmentGeneration stops below long.MaxValue so a later claim's checked increment
            // cannot overflow.
            if (station.Stage is not ("preparing" or "ready" or "accepted")
                || station.AssignmentGeneration is < 0 or long.MaxValue
                || station.Events.IsDefaultOrEmpty || station.Events.Length > 32)
                throw InvalidState();
            // Replay state, rebuilt from the event log and compared with the stored station at the
            // end.
            var stage = "preparing";
            Guid? active = null;
            var generation = 0L;
            var report = false;
            SimulationStationPassengerReport? acceptedReport = null;
            long? reportedSequence = null;
            long? acceptedSequence = null;
            foreach (var (entry, expected) in station.Events.Select((entry, index) => (entry, checked(index + 1))))
            {
                // Sequences must run 1, 2, 3 with no gaps, and only the first event may be
                // "created". Nothing may follow "accepted". Report and AcceptedReportSequence may
                // only appear on their own event kinds.
                if (entry is null || entry.Sequence != expected
                    || entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty
                    || entry.Tick < 0 || entry.AssignmentGeneration is < 0 || entry.AssignmentGeneration > station.AssignmentGeneration
                    || stage == "accepted" || entry.Kind == "created" != (expected == 1)
                    || (entry.Kind != "reported" && entry.Report is not null)
                    || (entry.Kind != "accepted" && entry.AcceptedReportSequence is not null))
                    throw InvalidState();
                switch (entry.Kind)
                {
                    case "created":
                        if (entry.AssignmentGeneration != 0)
                            throw InvalidState();
                        break;
                    case "claimed":
                        // Each claim raises the generation by exactly one, so claims at
                        // generations 1, 2, 3 replay cleanly but a jump from 1 to 3 fails.
                        if (entry.AssignmentGeneration != checked(generation + 1))
                            throw InvalidState();
                        active = entry.OperatorId;
                        generation = entry.AssignmentGeneration;
                        report = true;
                        break;
                    case "reported":
                        // Only the operator holding the latest claim, at that claim's generation,
                        // may report. A later report replaces the earlier one and its sequence.
                        if (!report || entry.OperatorId != active || entry.AssignmentGeneration != generation || !StationReportMatches(passenger, station.LegIndex, entry.Report))
                            throw InvalidState();
                        acceptedReport = entry.Report;
                        reportedSequence = entry.Sequence;
                        stage = "ready";
                        break;
                    case "released":
                        if (!report || entry.OperatorId != active || entry.AssignmentGeneration != generation)
                            throw InvalidState();
                        report = false;
                        break;
                    case "accepted":
                        // Acceptance must name the sequence of the latest report and needs exactly
                        // one matching "station-passengers-accepted" event on the conductor row,
                        // keyed by the station id in "D" format.
                        if (stage != "ready" || acceptedReport is null || entry.AssignmentGeneration != generation
                            || entry.AcceptedReportSequence != reportedSequence || row.Events.Count(item => item.Kind == "station-passengers-accepted" && item.Text == station.StationJobId.ToString("D")) != 1)
                            throw InvalidState();
                        acceptedSequence = reportedSequence;
                        stage = "accepted";
                        report = false;
                        break;
                    default:
                        throw InvalidState();
                }
            }
            var accepted = stage == "accepted";
            // The stored row event count must be 1 for an accepted station and 0 otherwise, so
            // acceptance events cannot appear without the station reaching "accepted".
            if (stage != station.Stage || active != station.LastAssignedOperatorId || generation != station.AssignmentGeneration
                || reportedSequence != station.ReportSequence || acceptedSequence != station.AcceptedReportSequence
                || !SameStationReport(acceptedReport, station.Report) || row.Events.Count(item => item.Kind == "station-passengers-accepted" && item.Text == station.StationJobId.ToString("D")) != (accepted ? 1 : 0))
                throw InvalidState();
            if (accepted)
                continue;
            // A station that is not accepted is only valid while its stop is still ahead. The leg
            // must not be cleared, and no scheduled or alighting group may have boarded before it.
            // Also, leg -1 requires the train at its origin, and any other leg requires the origin
            // or a current leg at or before it. For example, a station on leg 2 is valid while the
            // context is on leg 1 but not on leg 3.
            if (!passenger.ClearedStops.Contains(station.LegIndex))
            {
                if (!passenger.Groups.Where(group => group.Status is "scheduled" or "alighting").Any(group => group.Group.BoardLegIndex < station.LegIndex))
                {
                    if (station.LegIndex == -1
                        ? context is { AtOrigin: true }
                        : context is not null && (context.AtOrigin || context.LegIndex <= station.LegIndex))
                        continue;
                }
            }
            throw InvalidState();
        }
    }
    /// <summary>
    /// Both reports null counts as equal. Otherwise both must be present and their groups equal in
    /// order.
    /// </summary>
    private static bool SameStationReport(SimulationStationPassengerReport? first, SimulationStationPassengerReport? second)
        => first is null
            ? second is null
            : second is not null && !second.Groups.IsDefault && first.Groups.SequenceEqual(second.Groups);

    /// <summary>
    /// A null passenger or default Stations array gives an empty array, so callers can enumerate
    /// without checks.
    /// </summary>
    private static ImmutableArray<OrganizationStationPassengerState> Stations(OrganizationConductorPassengerState? passenger)
        => passenger is { Stations.IsDefault: false } ? passenger.Stations : [];
    /// <summary>
    /// Reserves room for events a station can still add: 4 while preparing, 2 once ready, 0 once
    /// accepted, and none when the job stage is terminal. Two preparing stations and one ready
    /// station reserve 10.
    /// </summary>
    private static int RemainingStationEvents(OrganizationConductorJobState state)
        => state.Passenger is { } passenger && !Terminal(state.Stage)
            ? Stations(passenger).Sum(station => station.Stage is "accepted" ? 0 : station.Stage is "preparing" ? 4 : 2)
            : 0;
    /// <summary>
    /// Checks run cheapest first, and each failure returns a Refused code without changing state.
    /// The holder map is read here but only written after CommitPassenger succeeds.
    /// </summary>
    private NativePhysicalConductorResult TicketCommand(SimulationOperationsCommand command, Guid actor)
    {
        if (!PhysicalOperationsProtocol.ValidCommand(command))
            return Refused("simulation_operations_command_invalid");
        var context = lookup(command.JobId);
        if (context is null || context.EngineerJobId != command.JobId)
            return Refused("simulation_operations_job_unknown");
        var conductorJobId = command.ConductorJobId!.Value;
        if (!jobs.TryGetValue(conductorJobId, out var work) || work.State.EngineerJobId != command.JobId || work.State.Passenger is not { } passenger)
            return Refused("simulation_conductor_job_unknown");
        var bookId = command.TicketBookId!.Value;
        var book = TicketBooks(passenger).SingleOrDefault(row => row.TicketBookId == bookId);
        // The holder comes from the in-memory map, not from the book's LastAssignedOperatorId.
        var currentAssignment = ticketAssignments.TryGetValue(bookId, out var holder) ? holder : (Guid?)null;
        var assigned = currentAssignment is not null;
        OrganizationTicketBookState next;
        if (command.Action == "create-ticket-book")
        {
            if (!Current(work.State, context))
                return Refused("simulation_conductor_source_changed");
            if (book is not null || OccupiedWorkId(bookId))
                return Refused("simulation_ticket_book_exists");
            var existingBooks = TicketBooks(passenger);
            if (existingBooks.Length >= 16)
                return Refused("simulation_operations_capacity");
            var plan = command.TicketPlan!;
            var station = Stations(passenger).SingleOrDefault(row => row.StationJobId == plan.StationJobId);
            // A book needs an eligible station that has no book yet, so each station has at most
            // one ticket book.
            if (station is null || !TicketStopEligible(work, context, passenger, station) || TicketBooks(passenger).Any(row => row.StationJobId == plan.StationJobId))
                return Refused("simulation_ticket_accepted_waiting_stop_required");
            // The new book copies the station's accepted report sequence, leg and groups, and
            // starts "open" at generation 0 with no holder.
            next = TicketEvent(new(bookId, station.StationJobId, station.AcceptedReportSequence!.Value, station.LegIndex, plan.Tariff, TicketGroups(passenger, station.LegIndex), "open", null, 0, [], null, []), "created", actor);
            assigned = false;
        }
        else
        {
            if (book is null)
                return Refused("simulation_ticket_book_unknown");
            // The caller's generation must match the book's, so a command made before a claim
            // changed the book is refused.
            if (book.AssignmentGeneration != command.TicketAssignmentGeneration)
                return Refused("simulation_ticket_assignment_changed");
            // Validation depends on the conductor job's assigned operator. Claiming is refused
            // only when another actor holds the book, and the remaining book actions need the
            // caller as holder.
            if (command.Action == "validate-passenger-ticket" && work.AssignedOperatorId != actor)
                return Refused("simulation_conductor_assignment_required");
            if (command.Action == "claim-ticket-book" && currentAssignment is { } currentHolder && currentHolder != actor)
                return Refused("simulation_ticket_assignment_required");
            if ((command.Action is "issue-passenger-ticket" or "report-ticket-collection" or "reconcile-ticket-book" or "release-ticket-book") && currentAssignment != actor)
                return Refused("simulation_ticket_assignment_required");
            var actions = TicketActions(work, book);
            if (!actions.Contains(command.Action!))
                return Refused("simulation_ticket_action_unavailable");
            next = book;
            switch (command.Action)
            {
                case "claim-ticket-book":
                    // Refuses before the increment so the generation never reaches long.MaxValue.
                    if (book.AssignmentGeneration >= long.MaxValue - 1)
                        return Refused("simulation_operations_capacity");
                    next = book with { AssignmentGeneration = checked(book.AssignmentGeneration + 1), LastAssignedOperatorId = actor };
                    next = TicketEvent(next, "claimed", actor);
                    assigned = true;
                    break;
                case "issue-passenger-ticket":
                    if (!book.GroupIds.Contains(command.TicketGroupId!.Value) || book.Tickets.Any(ticket => ticket.GroupId == command.TicketGroupId!.Value))
                        return Refused("simulation_ticket_group_unavailable");
                    var group = passenger.Groups.Single(row => row.Group.GroupId == command.TicketGroupId!.Value);
                    if (group.AcceptedCount is not > 0)
                        return Refused("simulation_ticket_group_unavailable");
                    // The fare total is FarePerPerson times the accepted count. A fare of 3 for 4
                    // accepted people gives 12.
                    var ticket = new SimulationPassengerTicket(
                        Guid.NewGuid(), group.Group.GroupId, group.AcceptedCount!.Value,
                        group.Group.BoardLegIndex, group.Group.AlightLegIndex, book.Tariff.FarePerPerson * group.AcceptedCount!.Value, null, false);
                    var updated = book with { Tickets = book.Tickets.Add(ticket) };
                    next = TicketEvent(updated, "issued", actor, ticket);
                    break;
                case "report-ticket-collection":
                case "validate-passenger-ticket":
                    var target = book.Tickets.SingleOrDefault(ticket => ticket.TicketId == command.TicketId);
                    if (target is null)
                        return Refused("simulation_ticket_unknown");
                    var validating = command.Action == "validate-passenger-ticket";
                    if (validating ? !TicketCanValidate(work, target) : target.CollectionEvidence is not null)
                        return Refused(validating ? "simulation_ticket_onboard_collection_required" : "simulation_ticket_collection_already_reported");
                    var updatedTicket = validating
                        ? target with { Validated = true }
                        : target with { CollectionEvidence = command.TicketCollectionEvidence };
                    var updatedBook = book with
                    {
                        Tickets = [.. book.Tickets.Select(ticket => ticket.TicketId == updatedTicket.TicketId ? updatedTicket : ticket)]
                    };
                    // A validation event records the conductor job's assignment generation, while
                    // a collection event passes null.
                    next = TicketEvent(updatedBook, validating ? "validated" : "collected", actor, updatedTicket, null, validating ? work.State.AssignmentGeneration : null);
                    break;
                case "reconcile-ticket-book":
                    var reconciliation = command.TicketReconciliation!;
                    // A reported total that differs from TicketSales needs a note that
                    // SimulationTicketBookProtocol.Text accepts.
                    if (reconciliation.ReportedTotal != TicketSales(book) && !SimulationTicketBookProtocol.Text(reconciliation.Note, false))
                        return Refused("simulation_ticket_discrepancy_explanation_required");
                    next = TicketEvent(book with { Stage = "reconciled", Reconciliation = reconciliation }, "reconciled", actor, null, reconciliation);
                    assigned = false;
                    break;
                case "release-ticket-book":
                    next = TicketEvent(book, "released", actor);
                    assigned = false;
                    break;
                default:
                    return Refused("simulation_ticket_action_unavailable");
            }
        }
        // A created book is appended. Any other action replaces the book with the same id and
        // keeps the others' order.
        var books = book is null ? TicketBooks(passenger).Add(next) : ImmutableArray.ToImmutableArray(TicketBooks(passenger).Select(row => row.TicketBookId == bookId ? next : row));
        var row = work.State with { Passenger = passenger with { TicketBooks = books } };
        // Validation also adds an event to the conductor row with the ticket id in "D" format.
        if (command.Action == "validate-passenger-ticket")
            row = Event(row, "passenger-ticket-validated", actor, command.TicketId!.Value.ToString("D"));
        // The book's events plus its reserved future events may not exceed 64.
        if (next.Events.Length + RemainingTicketEvents(next) > 64)
            return Refused("simulation_operations_capacity");
        var result = CommitPassenger(work, row);
        if (!result.Success)
            return result;
        // Updating the map only after a successful commit keeps holders unchanged when the commit
        // fails. An existing holder is kept, and the actor is used only when there was none.
        if (assigned)
            ticketAssignments[bookId] = currentAssignment ?? actor;
        else
            ticketAssignments.Remove(bookId);
        return result;
    }
    /// <summary>
    /// Builds one snapshot per book. A book is claimable only while open with no holder, and the
    /// discrepancy is reported total minus sales, null before reconciliation.
    /// </summary>
    private ImmutableArray<SimulationTicketBookWork> CaptureTicketBooks(Work work)
    {
        if (work.State.Passenger is not { } passenger)
            return [];
        return ImmutableArray.ToImmutableArray(TicketBooks(passenger).Select(book =>
        {
            var holder = ticketAssignments.TryGetValue(book.TicketBookId, out var actor) ? actor : (Guid?)null;
            return new SimulationTicketBookWork(
                book.TicketBookId, book.StationJobId, book.AcceptedReportSequence, book.LegIndex, book.Tariff, book.GroupIds, book.Stage,
                holder, book.AssignmentGeneration, book.Stage is "open" && holder is null, book.Tickets, book.Reconciliation,
                TicketSales(book), book.Reconciliation is null ? null : book.Reconciliation.ReportedTotal - TicketSales(book),
                book.Events, TicketActions(work, book),
                book.Stage == "reconciled" ? null
                : holder is null ? "simulation_ticket_assignment_required"
                : book.Tickets.Length < book.GroupIds.Length ? "simulation_ticket_issue_required"
                : book.Tickets.Any(ticket => ticket.CollectionEvidence is null) ? "simulation_ticket_collection_required"
                : "simulation_ticket_reconciliation_required");
        }));
    }
}
