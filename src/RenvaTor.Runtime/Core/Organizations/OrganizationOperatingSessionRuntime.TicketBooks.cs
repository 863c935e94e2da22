/*
 * Manages ticket books on a conductor job's passenger state. TicketActions works out which
 * commands a book allows right now. CaptureTicketBooks turns each book into a snapshot that
 * carries those actions and the step still missing. TicketCommand checks one command and applies
 * it. It runs every precondition and capacity check before changing any shared state, then updates
 * work.State, the ticketAssignments set, role duty and revision together. The Remaining helpers
 * count the work still owed, for capacity budgets, and the Yardmaster helpers build and compare
 * the consist that a yardmaster plan targets.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    /// <summary>
    /// Returns the command names the current operator may send for this book. TicketCommand checks
    /// requested actions against this list, so it sets the order of the workflow: claim, issue one
    /// ticket per group, report collection for each ticket, then reconcile. A paused or retired
    /// session gets an empty list.
    /// </summary>
    private ImmutableArray<string> TicketActions(ConductorWork work, OrganizationTicketBookState book)
    {
        if (retired || paused) return ImmutableArray<string>.Empty;
        var actions = ImmutableArray.CreateBuilder<string>();
        if (book.Stage == "open")
        {
            if (!ticketAssignments.Contains(book.TicketBookId)) actions.Add("claim-ticket-book");
            else
            {
                actions.Add("release-ticket-book");
                if (book.Tickets.Length < book.GroupIds.Length) actions.Add("issue-passenger-ticket");
                if (book.Tickets.Any(ticket => ticket.CollectionEvidence is null)) actions.Add("report-ticket-collection");
                // Reconcile is offered only when every group has a ticket and every ticket has
                // collection evidence.
                if (book.Tickets.Length == book.GroupIds.Length &&
                    book.Tickets.All(ticket => ticket.CollectionEvidence is not null)) actions.Add("reconcile-ticket-book");
            }
        }
        // Validation sits outside the open-stage block and does not depend on the book claim, so
        // it can still be offered after the book is reconciled.
        if (book.Tickets.Any(ticket => TicketCanValidate(work, ticket))) actions.Add("validate-passenger-ticket");
        return actions.ToImmutable();
    }

    /// <summary>
    /// Projects every book of a passenger conductor job into a snapshot. It yields an empty array
    /// when the job has no passenger data or no live conductor work. The last field names the first
    /// step still missing, checked in order: assignment, issuing, collection, then reconciliation.
    /// A reconciled book has none.
    /// </summary>
    private ImmutableArray<SimulationTicketBookWork> CaptureTicketBooks(OrganizationConductorJobState state) =>
        state.Passenger is not null && conductorJobs.TryGetValue(state.ConductorJobId, out var work)
            ? [.. state.Passenger.TicketBooks.Select(book => new SimulationTicketBookWork(
                book.TicketBookId, book.StationJobId, book.AcceptedReportSequence, book.LegIndex,
                book.Tariff, book.GroupIds, book.Stage,
                ticketAssignments.Contains(book.TicketBookId) ? operatorId : null,
                book.AssignmentGeneration,
                book.Stage == "open" && !ticketAssignments.Contains(book.TicketBookId), book.Tickets,
                book.Reconciliation, TicketSales(book),
                book.Reconciliation is null ? null : book.Reconciliation.ReportedTotal - TicketSales(book),
                book.Events, TicketActions(work, book),
                book.Stage == "reconciled" ? null
                : !ticketAssignments.Contains(book.TicketBookId) ? "simulation_ticket_assignment_required"
                : book.Tickets.Length < book.GroupIds.Length ? "simulation_ticket_issue_required"
                : book.Tickets.Any(ticket => ticket.CollectionEvidence is null) ? "simulation_ticket_collection_required"
                : "simulation_ticket_reconciliation_required"))]
            : [];

    /// <summary>
    /// Returns null on success or an error code. The order of checks decides which error the caller
    /// sees. All failure returns come before the writes at the end, so a rejected command leaves
    /// the session unchanged.
    /// </summary>
    private string? TicketCommand(SimulationOperationsCommand command)
    {
        if (!SimulationTicketBookProtocol.ValidCommand(command))
            return "simulation_operations_command_invalid";
        if (!jobs.TryGetValue(command.JobId, out var job))
            return "simulation_operations_job_unknown";
        if (!conductorJobs.TryGetValue(command.ConductorJobId!.Value, out var work) ||
            work.State.EngineerJobId != job.State.JobId || work.State.Passenger is null)
            return "simulation_conductor_job_unknown";
        if (paused)
            return "simulation_operations_paused";
        var passenger = work.State.Passenger;
        var id = command.TicketBookId!.Value;
        var book = passenger.TicketBooks.SingleOrDefault(row => row.TicketBookId == id);
        var wasAssigned = ticketAssignments.Contains(id);
        RoleClaimCandidate? candidate = null;
        OrganizationTicketBookState next;
        if (command.Action == "create-ticket-book")
        {
            // A new book id must not clash with any ticket book or station id on any passenger
            // job. It must also not clash with any engineer, conductor, hostler or yardmaster job
            // id.
            if (conductorJobs.Values.Any(row => row.State.Passenger is { } rowPassenger && (rowPassenger.TicketBooks.Any(candidate => candidate.TicketBookId == id) ||
                rowPassenger.Stations.Any(station => station.StationJobId == id))) || jobs.ContainsKey(id) || conductorJobs.ContainsKey(id) || hostlerJobs.ContainsKey(id) || yardmasterJobs.ContainsKey(id))
                return "simulation_ticket_book_exists";
            // Each passenger job holds at most 16 books.
            if (passenger.TicketBooks.Length >= 16)
                return "simulation_operations_capacity";
            var plan = command.TicketPlan!;
            var station = passenger.Stations.SingleOrDefault(row => row.StationJobId == plan.StationJobId);
            // The station must belong to this passenger job and be eligible for a ticket stop. It
            // must not already have a book, and the conductor job must not be terminal.
            if (ConductorTerminal(work.State.Stage) || station is null || !TicketStopEligible(job, passenger, station) ||
                passenger.TicketBooks.Any(row => row.StationJobId == plan.StationJobId))
                return "simulation_ticket_accepted_waiting_stop_required";
            // A book cannot be created if the schedule source, the geometry hash or the train's
            // current equipment has changed since the job captured them.
            if (job.State.SourceSha256 != definition.AuthoredSchedules.SourceSha256 ||
                job.State.GeometrySha256 != geometrySha256 ||
                !work.State.Equipment.SequenceEqual(trains.CaptureEquipment(work.State.TrainId)))
                return "simulation_conductor_source_changed";
            // New books start open at assignment generation 0, with no tickets. Their groups come
            // from TicketGroups for the station's leg.
            next = TicketEvent(new(id, station.StationJobId, station.AcceptedReportSequence!.Value, station.LegIndex,
                plan.Tariff, TicketGroups(passenger, station.LegIndex), "open", null, 0, [], null, []), "created");
        }
        else
        {
            if (book is null)
                return "simulation_ticket_book_unknown";
            // The caller must send the generation it last saw. A claim by someone else in between
            // bumps the generation and turns this command away.
            if (command.TicketAssignmentGeneration != book.AssignmentGeneration)
                return "simulation_ticket_assignment_changed";
            if (command.Action == "validate-passenger-ticket" && !work.Assigned)
                return "simulation_conductor_assignment_required";
            // Validation depends on the conductor job being assigned, while the book-level actions
            // depend on this operator holding the book.
            if (command.Action is "issue-passenger-ticket" or "report-ticket-collection" or "reconcile-ticket-book" or "release-ticket-book" && !wasAssigned)
                return "simulation_ticket_assignment_required";
            var actions = TicketActions(work, book);
            if (!actions.Contains(command.Action))
                return "simulation_ticket_action_unavailable";
            var role = passenger.Stations.Single(row => row.StationJobId == book.StationJobId).Role;
            if (command.Action == "claim-ticket-book")
            {
                // The claim path checks overflow before PrepareRoleClaim, so the generation + 1
                // handed to it cannot overflow.
                if (book.AssignmentGeneration >= long.MaxValue - 1)
                    return "simulation_operations_capacity";
                if (PrepareRoleClaim(operatorId, NativeCrewDutyPrincipalKind.Human, role, id, work.State.TrainId,
                    book.AssignmentGeneration + 1, dutyEra, out candidate) is { } heldError) return heldError;
            }
            else if (command.Action is "issue-passenger-ticket" or "report-ticket-collection" or "reconcile-ticket-book")
            {
                // Issuing, collecting and reconciling need the operator to still hold the duty for
                // the station's role on this book.
                if (ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, role, id,
                    work.State.TrainId, dutyEra) is { } canonicalBookError) return canonicalBookError;
            }
            // Validation checks the Conductor role duty on the conductor job instead of the book's
            // role.
            if (command.Action == "validate-passenger-ticket" &&
                ObserveRoleDuty(operatorId, NativeCrewDutyPrincipalKind.Human, "Conductor",
                    work.State.ConductorJobId, work.State.TrainId, dutyEra) is { } canonicalTrainError)
                return canonicalTrainError;
            next = book;
        }
        string? kind;
        switch (command.Action)
        {
            case "claim-ticket-book":
                if (book!.AssignmentGeneration >= long.MaxValue - 1)
                    return "simulation_operations_capacity";
                // A claim bumps the generation, which makes any command sent with the old
                // generation stale.
                next = book with { AssignmentGeneration = book.AssignmentGeneration + 1, LastAssignedOperatorId = operatorId };
                kind = "claimed";
                next = TicketEvent(next, kind);
                wasAssigned = true; break;
            case "issue-passenger-ticket":
                if (!book!.GroupIds.Contains(command.TicketGroupId!.Value) || book.Tickets.Any(ticket => ticket.GroupId == command.TicketGroupId))
                    return "simulation_ticket_group_unavailable";
                var row = passenger.Groups.Single(row => row.Group.GroupId == command.TicketGroupId);
                // The fare is the tariff's per-person fare times the accepted count. For example,
                // 250 with 4 accepted people gives 1000.
                var ticket = new SimulationPassengerTicket(Guid.NewGuid(), row.Group.GroupId, row.AcceptedCount!.Value,
                    row.Group.BoardLegIndex, row.Group.AlightLegIndex, book.Tariff.FarePerPerson * row.AcceptedCount!.Value, null, false);
                next = book with { Tickets = book.Tickets.Add(ticket) };
                kind = "issued";
                next = TicketEvent(next, kind, ticket);
                break;
            case "report-ticket-collection":
            case "validate-passenger-ticket":
                if (book!.Tickets.SingleOrDefault(ticket => ticket.TicketId == command.TicketId) is not { } target)
                    return "simulation_ticket_unknown";
                var validation = command.Action == "validate-passenger-ticket";
                // Validation needs TicketCanValidate to pass. A collection report is rejected if
                // evidence is already recorded, so each ticket is reported only once.
                if (validation ? !TicketCanValidate(work, target) : target.CollectionEvidence is not null)
                    return validation ? "simulation_ticket_onboard_collection_required"
                        : "simulation_ticket_collection_already_reported";
                var updated = validation ? target with { Validated = true }
                    : target with { CollectionEvidence = command.TicketCollectionEvidence };
                next = book with { Tickets = [.. book.Tickets.Select(ticket =>
                    ticket.TicketId == updated.TicketId ? updated : ticket)] };
                // Validation events record the conductor's assignment generation, while other
                // events fall back to the book's.
                next = TicketEvent(next, validation ? "validated" : "collected", updated,
                    conductorGeneration: validation ? work.State.AssignmentGeneration : null);
                break;
            case "reconcile-ticket-book":
                var reconciliation = command.TicketReconciliation!;
                // A reported total that differs from sales needs a note accepted by
                // SimulationTicketBookProtocol.Text.
                if (reconciliation.ReportedTotal != TicketSales(book!) && !SimulationTicketBookProtocol.Text(reconciliation.Note, false))
                    return "simulation_ticket_discrepancy_explanation_required";
                next = book! with { Stage = "reconciled", Reconciliation = reconciliation };
                // Reconciling and releasing both clear the book's assignment. The set is updated
                // only after the capacity checks pass.
                wasAssigned = false;
                next = TicketEvent(next, "reconciled", null, reconciliation);
                break;
            case "release-ticket-book":
                next = book!;
                wasAssigned = false;
                next = TicketEvent(next, "released");
                break;
            default:
                // "create-ticket-book" lands here, because next was already built above.
                break;
        }

        // A created book is appended, and an existing one is replaced by id.
        var updatedBooks = book is null ? passenger.TicketBooks.Add(next)
            : [.. passenger.TicketBooks.Select(row => row.TicketBookId == id ? next : row)];
        var updatedConductor = work.State with { Passenger = passenger with { TicketBooks = updatedBooks } };
        if (command.Action == "validate-passenger-ticket")
            updatedConductor = ConductorEvent(updatedConductor, "passenger-ticket-validated", command.TicketId!.Value.ToString("D"));
        // Rejects the command if it would break a limit. The book's events plus those still
        // expected must not pass 64. A conductor job that is not terminal must stay within 128
        // events, counting its remaining passenger and freight facts plus 5. The whole projected
        // state, at the next revision, must also pass Capacity.
        if (next.Events.Length + RemainingTicketEvents(next) > 64 ||
            updatedConductor.Events.Length + (ConductorTerminal(updatedConductor.Stage) ? 0 :
                RemainingPassengerFacts(updatedConductor) + RemainingConductorFreightFacts(updatedConductor) + 5) > 128 ||
            !Capacity(CaptureState() with { Revision = revision + 1,
                ConductorJobs = [.. ConductorState().Select(row => row.ConductorJobId == updatedConductor.ConductorJobId ? updatedConductor : row)],
                CrewDuty = RoleDuty(candidate) }))
            return "simulation_operations_capacity";
        // From here on nothing can fail. The conductor state, assignment set, role claim or tenure
        // end, and revision change together.
        work.State = updatedConductor;
        if (wasAssigned) ticketAssignments.Add(id); else ticketAssignments.Remove(id);
        if (command.Action == "claim-ticket-book") CommitRoleClaim(candidate!); else if (command.Action is "release-ticket-book" or "reconcile-ticket-book") EndRoleTenure(operatorId, id);
        revision++;
        return null;
    }

    /// <summary>
    /// Appends an event whose sequence number is the current event count plus one. It is stamped
    /// with the session, tick and operator. It records conductorGeneration when one is given, and
    /// otherwise the book's assignment generation.
    /// </summary>
    private OrganizationTicketBookState TicketEvent(
        OrganizationTicketBookState book, string kind,
        SimulationPassengerTicket? ticket = null,
        SimulationTicketReconciliation? reconciliation = null,
        long? conductorGeneration = null) =>
        book with
        {
            Events = book.Events.Add(new SimulationTicketBookEvent(book.Events.Length + 1, scope.SessionId, tick, kind,
                operatorId,
                conductorGeneration ?? book.AssignmentGeneration, ticket, reconciliation))
        };

    /// <summary>
    /// Counts the most events this book can still produce. Each group without a ticket adds 3. Each
    /// ticket adds 2 if it has no collection evidence, 0 if it is collected and validated, and 1 if
    /// collected but not validated. An open book adds 3 more. Example: 5 groups with 2 tickets, one
    /// uncollected and one collected but unvalidated, while open, gives 9 + 2 + 1 + 3 = 15.
    /// </summary>
    private static int RemainingTicketEvents(OrganizationTicketBookState book) =>
        (book.GroupIds.Length - book.Tickets.Length) * 3 +
        book.Tickets.Sum(ticket => ticket.CollectionEvidence is null ? 2 : ticket.Validated ? 0 : 1) +
        (book.Stage == "open" ? 3 : 0);

    /// <summary>
    /// Budgets 3000 bytes for every event still expected across the job's ticket books.
    /// </summary>
    private static long RemainingTicketBytes(OrganizationConductorJobState state) =>
        state.Passenger is null ? 0 : state.Passenger.TicketBooks.Sum(book => RemainingTicketEvents(book) *
            3000L);

    /// <summary>
    /// Counts, across all books, how many groups still lack a validated ticket.
    /// </summary>
    private static int RemainingTicketValidations(OrganizationConductorJobState state) =>
        state.Passenger is null ? 0 : state.Passenger.TicketBooks.Sum(book =>
            book.GroupIds.Length - book.Tickets.Count(ticket => ticket.Validated));

    /// <summary>
    /// Sorted by id so the snapshot order does not depend on dictionary order.
    /// </summary>
    private ImmutableArray<OrganizationYardmasterJobState> YardmasterState() => [.. yardmasterJobs.Values
        .Select(work => work.State).OrderBy(work => work.YardmasterJobId)];

    private bool YardmasterAtOrigin(Job job) =>
        ActiveConductorFreight(job) is null && ConductorOriginAvailable(job);

    private static bool YardmasterUnstarted(Job job) =>
        OrganizationOperatingSessionStateReader.ConductorOrigin(job.State);

    private static bool YardmasterTargetMatches(OrganizationYardmasterJobState state,
        ImmutableArray<SimulationConductorEquipment> actual, double length)
    {
        // Matches only when the locomotive ids equal Power in order, the non-locomotive ids equal
        // the plan's car ids in order, and the length is within 0.000001 mm of the plan.
        if (state.Power.Select(car => car.RollingStockId)
                .SequenceEqual(actual.Where(car => car.IsLocomotive).Select(car => car.RollingStockId)) &&
            state.Plan.CarIds.SequenceEqual(actual.Where(car => !car.IsLocomotive).Select(car => car.RollingStockId))) return Math.Abs(state.Plan.LengthMm - length) <= .000001;
        return false;
    }

    private ImmutableArray<SimulationConductorEquipment> YardmasterTarget(OrganizationYardmasterJobState state)
    {
        // ToDictionary throws on duplicate roster ids, and the indexer below throws if a plan car
        // is missing from the inventory.
        var inventory = definition.Roster.Inventory.ToDictionary(car => car.Id);
        return [.. state.Power.Concat(state.Plan.CarIds.Select((id, index) =>
        {
            var car = inventory[id];
            // Plan cars come after the power, so their positions start at the power count. They
            // are all marked as non-locomotives.
            return new SimulationConductorEquipment(car.Id, car.Name, car.RoadName, car.RoadNumber, car.RollingStockType,
                false, state.Power.Length + index);
        }))];
    }
}
