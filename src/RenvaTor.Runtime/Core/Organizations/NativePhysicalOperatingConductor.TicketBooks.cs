/*
 * Governs the ticket books that a conductor job keeps for its passenger. The code decides which
 * ticket actions to offer, whether a new book may be opened for a station stop, and how events are
 * appended to a book. It also estimates the remaining ticket events and validations.
 * ValidateTicketBooks replays each book's event log from its first "created" entry, rebuilding
 * stage, owner, generation, reconciliation and tickets, and requires them to equal the stored
 * book. Validation entries are matched against the job row's own event facts in both directions.
 * Work pairs a job state with the operator currently assigned to it.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Offers nothing once retired. An open book with no entry in ticketAssignments only offers
    /// claiming. Once it is claimed, the holder can release it, issue tickets, report collections
    /// or reconcile, depending on progress.
    /// </summary>
    private ImmutableArray<string> TicketActions(Work work, OrganizationTicketBookState book)
    {
        if (retired) return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        if (book.Stage == "open")
        {
            if (!ticketAssignments.TryGetValue(book.TicketBookId, out var owner))
                actions.Add("claim-ticket-book");
            else
            {
                actions.Add("release-ticket-book");
                // Each group gets at most one ticket, so issuing stays possible while tickets are
                // fewer than groups.
                if (book.Tickets.Length < book.GroupIds.Length) actions.Add("issue-passenger-ticket");
                if (book.Tickets.Any(ticket => ticket.CollectionEvidence is null)) actions.Add("report-ticket-collection");
                // Reconcile needs every group ticketed and every ticket collected, for example 3
                // groups with 3 collected tickets.
                if (book.Tickets.Length == book.GroupIds.Length && book.Tickets.All(ticket => ticket.CollectionEvidence is not null))
                    actions.Add("reconcile-ticket-book");
            }
        }
        // This check does not depend on stage or claim, so a reconciled book can still offer
        // validation. Replay also accepts "validated" entries after reconciliation.
        if (book.Tickets.Any(ticket => TicketCanValidate(work, ticket))) actions.Add("validate-passenger-ticket");
        return actions.ToImmutable();
    }

    private bool CanCreateTicketBook(Work work)
    {
        // A passenger may hold at most 16 books, and the validator enforces the same cap.
        if (retired || work.State.Passenger is not { } passenger || TicketBooks(passenger).Length >= 16) return false;
        var context = lookup(work.State.EngineerJobId);
        // A stop qualifies only if no existing book already covers its station job and the stop is
        // eligible.
        return Stations(passenger).Any(station => TicketBooks(passenger).All(book => book.StationJobId != station.StationJobId)
            && TicketStopEligible(work, context, passenger, station));
    }

    private bool TicketStopEligible(
        Work work, NativePhysicalConductorContext? context, OrganizationConductorPassengerState passenger,
        OrganizationStationPassengerState station)
    {
        var groups = TicketGroups(passenger, station.LegIndex);
        // The job must not be terminal, and the station must be accepted and have groups boarding
        // there. The stop must not already be cleared, and the engineer context must exist, be
        // non-terminal and be current.
        if (Terminal(work.State.Stage) || station.Stage != "accepted" || groups.IsEmpty
            || passenger.ClearedStops.Contains(station.LegIndex) || context is null || context.EngineerTerminal
            || !Current(work.State, context)) return false;
        // Every group boarding at this stop must still be waiting, so none has boarded or moved
        // on.
        if (passenger.Groups.Where(group => groups.Contains(group.Group.GroupId)).Any(group => group.Status != "waiting"))
            return false;
        // Leg -1 needs the train at origin. Any other stop also accepts a context leg not yet past
        // it: station leg 2 with context leg 1 passes, while context leg 3 fails unless AtOrigin
        // is set.
        return station.LegIndex == -1 ? context.AtOrigin : context.AtOrigin || context.LegIndex <= station.LegIndex;
    }

    private static bool TicketCanValidate(Work work, SimulationPassengerTicket ticket)
    {
        // Validation needs an assigned operator, a non-terminal job, and a collected ticket that
        // is not yet validated. The ticket's group must currently be onboard.
        if (!work.AssignedOperatorId.HasValue || Terminal(work.State.Stage) || ticket.CollectionEvidence is null
            || ticket.Validated) return false;
        return work.State.Passenger is { } passenger
            && passenger.Groups.Any(group => group.Group.GroupId == ticket.GroupId && group.Status == "onboard");
    }

    private OrganizationTicketBookState TicketEvent(
        OrganizationTicketBookState book, string kind, Guid actor,
        SimulationPassengerTicket? ticket = null, SimulationTicketReconciliation? reconciliation = null,
        long? conductorGeneration = null)
    {
        var tick = completedTick();
        // A negative completed tick is rejected rather than recorded, matching the replay rule
        // that event ticks are never negative.
        if (tick < 0) throw new InvalidDataException("native_physical_operations_tick_invalid");
        // The sequence is the log length plus one, which the replay requires to run 1, 2, 3 and so
        // on. Generation defaults to the book's current assignment generation.
        return book with { Events = book.Events.Add(new(
            book.Events.Length + 1, sessionId, tick, kind, actor,
            conductorGeneration ?? book.AssignmentGeneration, ticket, reconciliation)) };
    }

    /// <summary>
    /// Group order follows passenger.Groups. The validator compares a book's GroupIds to this
    /// result with SequenceEqual, so order matters.
    /// </summary>
    private static ImmutableArray<Guid> TicketGroups(OrganizationConductorPassengerState passenger, int stop) =>
        [.. passenger.Groups.Where(group => group.Group.BoardLegIndex == stop && group.AcceptedCount > 0)
            .Select(group => group.Group.GroupId)];

    private static decimal TicketSales(OrganizationTicketBookState book) => book.Tickets.Sum(ticket => ticket.TotalFare);

    private static ImmutableArray<OrganizationTicketBookState> TicketBooks(OrganizationConductorPassengerState? passenger) =>
        passenger is null || passenger.TicketBooks.IsDefault ? [] : passenger.TicketBooks;
    /// <summary>
    /// Each unissued group counts 3, an uncollected ticket 2, a collected but unvalidated ticket 1,
    /// and an open book 3 more. For 4 groups, with one uncollected and one collected ticket, on an
    /// open book: 2*3 + 2 + 1 + 3 = 12.
    /// </summary>
    private static int RemainingTicketEvents(OrganizationTicketBookState book) =>
        (book.GroupIds.Length - book.Tickets.Length) * 3 + book.Tickets.Sum(ticket => ticket.CollectionEvidence is null ? 2
            : ticket.Validated ? 0 : 1) + (book.Stage == "open" ? 3 : 0);
    private static int RemainingTicketValidations(OrganizationConductorJobState state)
    {
        if (state.Passenger is not { } passenger || Terminal(state.Stage)) return 0;
        // For each book, groups minus validated tickets, so unissued groups count as pending too.
        return TicketBooks(passenger).Sum(book => book.GroupIds.Length - book.Tickets.Count(ticket => ticket.Validated));
    }

    private void ValidateTicketBooks(
        OrganizationConductorJobState row, OrganizationConductorPassengerState passenger)
    {
        var books = TicketBooks(passenger);
        // At most 16 books, none null, with unique book ids and at most one book per station job.
        if (books.Length > 16 || books.Any(book => book is null)
            || books.Select(book => book.TicketBookId).Distinct().Count() != books.Length
            || books.Select(book => book.StationJobId).Distinct().Count() != books.Length)
            throw InvalidState();
        var validationIds = new HashSet<Guid>();
        foreach (var book in books)
        {
            var station = Stations(passenger).SingleOrDefault(candidate => candidate.StationJobId == book.StationJobId);
            // The book id must not coincide with any job, engineer, baggage or station id. Its
            // station must exist, be accepted, and match the book's report sequence and leg.
            if ((book.TicketBookId == Guid.Empty || book.TicketBookId == row.ConductorJobId
                || book.TicketBookId == row.EngineerJobId || jobs.ContainsKey(book.TicketBookId)
                || jobs.Values.Any(work => work.State.EngineerJobId == book.TicketBookId)
                || passenger.Baggage?.BaggageJobId == book.TicketBookId
                || Stations(passenger).Any(candidate => candidate.StationJobId == book.TicketBookId)
                || station is null || station.Stage != "accepted"
                || station.AcceptedReportSequence != book.AcceptedReportSequence
                || station.LegIndex != book.LegIndex
                || !SimulationTicketBookProtocol.ValidTariff(book.Tariff))
                || book.Stage is not ("open" or "reconciled")
                || book.AssignmentGeneration is < 0 or long.MaxValue
                || book.GroupIds.IsDefaultOrEmpty || book.GroupIds.Length > 16
                || !book.GroupIds.SequenceEqual(TicketGroups(passenger, book.LegIndex))
                || book.Tickets.IsDefault || book.Tickets.Length > book.GroupIds.Length
                || book.Tickets.Any(ticket => ticket is null)
                || book.Events.IsDefaultOrEmpty || book.Events.Length > 64) throw InvalidState();
            // Replay state, rebuilt from the events and compared with the stored book at the end.
            List<SimulationPassengerTicket> issued = [];
            var derived = "open";
            Guid? owner = null; Guid? claimSession = null; long generation = 0; bool assigned = false;
            SimulationTicketReconciliation? reconciliation = null;
            foreach (var (entry, index) in book.Events.Select((entry, index) => (entry, index)))
            {
                // The envelope checks come first. Only the first entry is "created", and only
                // "validated" may carry a generation above the book's. Tickets appear only on
                // issue, collection and validation entries. After reconciliation, only validations
                // may follow.
                if (entry is null || entry.Sequence != index + 1 || entry.SessionId == Guid.Empty
                    || entry.OperatorId == Guid.Empty || entry.Tick < 0
                    || (entry.Kind == "created") != (index == 0)
                    || entry.AssignmentGeneration < 0
                    || (entry.Kind != "validated" && entry.AssignmentGeneration > book.AssignmentGeneration)
                    || (entry.Kind is not ("issued" or "collected" or "validated") && entry.Ticket is not null)
                    || (entry.Kind != "reconciled" && entry.Reconciliation is not null)
                    || (derived == "reconciled" && entry.Kind != "validated")) throw InvalidState();
                switch (entry.Kind)
                {
                    case "created":
                        if (entry.AssignmentGeneration != 0) throw InvalidState();
                        break;
                    case "claimed":
                        // Claims must raise the generation by exactly one, so the first claim is
                        // 1, and the claimant and its session become the active owner.
                        if (entry.AssignmentGeneration != generation + 1) throw InvalidState();
                        generation = entry.AssignmentGeneration; owner = entry.OperatorId;
                        claimSession = entry.SessionId; assigned = true;
                        break;
                    case "issued":
                        RequireActive(); var issue = entry.Ticket;
                        // A fresh ticket has a new id, belongs to one of the book's groups not yet
                        // ticketed, and starts uncollected and unvalidated.
                        if (issue is null || issue.TicketId == Guid.Empty || !book.GroupIds.Contains(issue.GroupId)
                            || issued.Any(ticket => ticket.GroupId == issue.GroupId || ticket.TicketId == issue.TicketId)
                            || issue.CollectionEvidence is not null || issue.Validated) throw InvalidState();
                        var progress = passenger.Groups.Single(a => a.Group.GroupId == issue.GroupId);
                        // Count and legs must match the group, and the fare is FarePerPerson times
                        // Count: 12.50 × 4 = 50.00.
                        if (issue.Count != progress.AcceptedCount || issue.BoardLegIndex != progress.Group.BoardLegIndex
                            || issue.AlightLegIndex != progress.Group.AlightLegIndex
                            || issue.TotalFare != book.Tariff.FarePerPerson * issue.Count) throw InvalidState();
                        issued.Add(issue); break;
                    case "collected" or "validated":
                        var changed = entry.Ticket;
                        var existing = changed is null ? null : issued.SingleOrDefault(ticket => ticket.TicketId == changed.TicketId);
                        if (changed is null || existing is null) throw InvalidState();
                        if (entry.Kind == "collected")
                        {
                            RequireActive();
                            // Collection may only add evidence text to an uncollected ticket.
                            // Every other field must stay unchanged.
                            if (existing.CollectionEvidence is not null
                                || !SimulationTicketBookProtocol.Text(changed.CollectionEvidence, false)
                                || changed != existing with { CollectionEvidence = changed.CollectionEvidence }) throw InvalidState();
                        }
                        else
                        {
                            // Validation may only flip Validated on a collected ticket.
                            // validationIds is shared across books, so each ticket id validates
                            // once overall.
                            if (existing.CollectionEvidence is null || existing.Validated
                                || changed != existing with { Validated = true }
                                || !validationIds.Add(changed.TicketId)) throw InvalidState();
                            // Exactly one row fact must name this ticket, with the same session,
                            // tick, operator and generation as the book entry.
                            var facts = row.Events.Where(fact => fact.Kind == "passenger-ticket-validated"
                                && fact.Text == changed.TicketId.ToString("D")).ToArray();
                            if (facts.Length != 1 || facts[0].SessionId != entry.SessionId || facts[0].Tick != entry.Tick
                                || facts[0].OperatorId != entry.OperatorId
                                || facts[0].AssignmentGeneration != entry.AssignmentGeneration) throw InvalidState();
                            // Before that fact, the ticket's group must have boarded and must not
                            // have alighted.
                            var before = row.Events.Where(fact => fact.Sequence < facts[0].Sequence);
                            if (!before.Any(fact => fact.Kind == "passengers-boarded" && fact.Text == changed.GroupId.ToString("D"))
                                || before.Any(fact => fact.Kind == "passengers-alighted" && fact.Text == changed.GroupId.ToString("D")))
                                throw InvalidState();
                        }
                        issued[issued.IndexOf(existing)] = changed;
                        break;
                    case "reconciled":
                        RequireActive();
                        // Reconciling needs all groups ticketed and collected. A reported total
                        // that differs from the fare sum must come with a note.
                        if (issued.Count != book.GroupIds.Length
                            || issued.Any(ticket => ticket.CollectionEvidence is null)
                            || !SimulationTicketBookProtocol.ValidReconciliation(entry.Reconciliation)
                            || entry.Reconciliation!.ReportedTotal != issued.Sum(ticket => ticket.TotalFare)
                                && !SimulationTicketBookProtocol.Text(entry.Reconciliation.Note, false)) throw InvalidState();
                        // Reconciliation ends the assignment but keeps owner, which is compared
                        // with LastAssignedOperatorId.
                        reconciliation = entry.Reconciliation; derived = "reconciled"; assigned = false;
                        break;
                    case "released":
                        // Release ends the assignment while owner stays set. Further active
                        // entries need a new claim with the next generation.
                        RequireActive(); assigned = false;
                        break;
                    default:
                        throw InvalidState();
                }

                // Active entries must come from the current claim holder, in the claiming session
                // and at the current generation, while the book is assigned.
                void RequireActive()
                {
                    if (!assigned || entry.OperatorId != owner || entry.AssignmentGeneration != generation
                        || entry.SessionId != claimSession) throw InvalidState();
                }
            }
            // The rebuilt stage, last owner, generation, reconciliation and ticket list must equal
            // the stored book exactly.
            if (derived != book.Stage || owner != book.LastAssignedOperatorId || generation != book.AssignmentGeneration
                || reconciliation != book.Reconciliation || !issued.SequenceEqual(book.Tickets)) throw InvalidState();
        }
        // Every row validation fact must parse as a "D"-format ticket id that some book validated,
        // so neither side has unmatched validations.
        if (row.Events.Where(entry => entry.Kind == "passenger-ticket-validated")
            .Any(entry => !Guid.TryParseExact(entry.Text, "D", out var ticket) || !validationIds.Contains(ticket)))
            throw InvalidState();
    }

    /// <summary>
    /// Wraps a job's state together with the assigned operator that TicketCanValidate requires.
    /// </summary>
    private sealed class Work(OrganizationConductorJobState state)
    {
        internal OrganizationConductorJobState State { get; set; } = state;
        internal Guid? AssignedOperatorId { get; set; }
    }
}
