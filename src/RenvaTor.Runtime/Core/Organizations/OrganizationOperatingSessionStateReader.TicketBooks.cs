/*
 * Validates the passenger ticket books of a conductor job by replaying each book's event log and
 * comparing the rebuilt result with the stored fields. It also checks the raw JSON shape of
 * yardmaster jobs and their plans. Every failed check throws the exception from Invalid(), so
 * callers learn only pass or fail. One set of validated ticket ids is shared across all books of
 * the conductor, and the closing step matches it against the conductor's own validation events.
 * Yardmaster validation passes the session's jobs as parents to ValidateYardmasterJobs.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    private static void ValidateTicketBooks(OrganizationOperatingSessionState state, OrganizationConductorJobState conductor)
    {
        var books = conductor.Passenger.TicketBooks;
        // Rejects a default array, more than 16 books, null entries, any book in a state older
        // than schema version 10, and duplicate book ids or station job ids, so each station has
        // at most one book.
        if (books.IsDefault || books.Length > 16 || books.Any(book => book is null) ||
            (state.SchemaVersion < 10 && !books.IsEmpty) || books.Select(book => book.TicketBookId).Distinct().Count() != books.Length ||
            books.Select(book => book.StationJobId).Distinct().Count() != books.Length) throw Invalid();
        // Collects validated ticket ids across every book, so a ticket can be validated only once
        // within this conductor, and the closing check can match conductor facts against them.
        var validationIds = new HashSet<Guid>();
        foreach (var book in books)
        {
            // SingleOrDefault yields null when no station matches, and the next condition rejects
            // that; more than one match makes it throw InvalidOperationException instead.
            var stop = conductor.Passenger.Stations.SingleOrDefault(row => row.StationJobId == book.StationJobId);
            // The book id must be non-empty and must not reuse any job, conductor job or station
            // job id in the state. Its station must be accepted with the same report sequence and
            // leg. AssignmentGeneration may run from 0 to long.MaxValue - 1. GroupIds must list,
            // in order, exactly the groups boarding at the book's leg with a positive accepted
            // count: groups A (2 accepted), B (0) and C (1) at leg 1 give [A, C].
            if (book.TicketBookId == Guid.Empty || state.Jobs.Any(row => row.JobId == book.TicketBookId) ||
                state.ConductorJobs.Any(row => row.ConductorJobId == book.TicketBookId) ||
                state.ConductorJobs.SelectMany(row => row.Passenger?.Stations ?? ImmutableArray<OrganizationStationPassengerState>.Empty).Any(row => row.StationJobId == book.TicketBookId) ||
                stop is null || stop.Stage != "accepted" || stop.AcceptedReportSequence != book.AcceptedReportSequence || stop.LegIndex != book.LegIndex ||
                !SimulationTicketBookProtocol.ValidTariff(book.Tariff) || book.Stage is not ("open" or "reconciled") || book.AssignmentGeneration is < 0 or long.MaxValue ||
                book.GroupIds.IsDefaultOrEmpty || book.GroupIds.Length > 16 ||
                !book.GroupIds.SequenceEqual(conductor.Passenger.Groups.Where(group => group.Group.BoardLegIndex == book.LegIndex && group.AcceptedCount > 0).Select(group => group.Group.GroupId)) ||
                book.Tickets.IsDefault || book.Tickets.Length > book.GroupIds.Length || book.Tickets.Any(ticket => ticket is null) ||
                book.Events.IsDefaultOrEmpty || book.Events.Length > 64) throw Invalid();
            // Replay state: the tickets as issued and updated, the stage, the last claiming
            // operator and session, the current generation, whether a claim is held, and the
            // reconciliation once reached.
            var tickets = new List<SimulationPassengerTicket>();
            var stage = "open"; Guid? owner = null, claimSession = null; long generation = 0; var assigned = false;
            SimulationTicketReconciliation? reconciliation = null;
            foreach (var (entry, index) in book.Events.Select((entry, index) => (entry, index)))
            {
                // Sequences must run 1, 2, 3 without gaps, and "created" must come first and only
                // first. Only validated events may carry a generation above the book's, because
                // they are matched against conductor facts instead. Tickets appear only on ticket
                // events and a reconciliation only on reconciled events. After reconciliation only
                // validations may follow.
                if (entry is null || entry.Sequence != index + 1L || entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty || entry.Tick < 0 ||
                    entry.Kind == "created" != (index == 0) || entry.AssignmentGeneration < 0 || (entry.Kind != "validated" && entry.AssignmentGeneration > book.AssignmentGeneration) ||
                    entry.Kind is not ("issued" or "collected" or "validated") && entry.Ticket is not null ||
                    entry.Kind != "reconciled" && entry.Reconciliation is not null || stage == "reconciled" && entry.Kind != "validated") throw Invalid();
                switch (entry.Kind)
                {
                    case "created": if (entry.AssignmentGeneration != 0) throw Invalid(); break;
                    case "claimed":
                        // Each claim must raise the generation by exactly one, as in 0, 1, 2. No
                        // release is required first, so a later claim replaces the holder.
                        if (entry.AssignmentGeneration != generation + 1) throw Invalid();
                        generation = entry.AssignmentGeneration; owner = entry.OperatorId; claimSession = entry.SessionId; assigned = true; break;
                    case "issued":
                    {
                        Assert();
                        var issue = entry.Ticket;
                        // A ticket must name a group of this book that has no ticket yet, use a
                        // fresh non-empty id, and start uncollected and unvalidated.
                        if (issue is null || issue.TicketId == Guid.Empty || !book.GroupIds.Contains(issue.GroupId) || tickets.Any(ticket => ticket.GroupId == issue.GroupId || ticket.TicketId == issue.TicketId) ||
                            issue.CollectionEvidence is not null || issue.Validated) throw Invalid();
                        var group = conductor.Passenger.Groups.Single(row => row.Group.GroupId == issue.GroupId);
                        // The ticket must cover the whole accepted group and its legs, and its
                        // fare is the per-person fare times the count: 3 passengers at 250 give
                        // 750.
                        if (issue.Count != group.AcceptedCount || issue.BoardLegIndex != group.Group.BoardLegIndex || issue.AlightLegIndex != group.Group.AlightLegIndex ||
                            issue.TotalFare != book.Tariff.FarePerPerson * issue.Count) throw Invalid();
                        tickets.Add(issue);
                        break;
                    }
                    case "collected": case "validated":
                    {
                        // Both kinds must refer to a ticket that was already issued, found by its
                        // id.
                        var changed = entry.Ticket; var ticket = changed is null ? null : tickets.SingleOrDefault(ticket => ticket.TicketId == changed.TicketId);
                        if (changed is null || ticket is null) throw Invalid();
                        if (entry.Kind == "collected")
                        {
                            Assert();
                            // Collection sets the evidence once, and the `with` comparison
                            // requires that nothing else on the stored ticket changes.
                            if (ticket.CollectionEvidence is not null || !SimulationTicketBookProtocol.Text(changed.CollectionEvidence) || changed != ticket with { CollectionEvidence = changed.CollectionEvidence })
                                throw Invalid();
                        }
                        else
                        {
                            // Validation needs collected evidence and flips only Validated. It
                            // needs no held claim, so it may follow reconciliation.
                            // validationIds.Add returns false on a second validation of the same
                            // id in any book.
                            if (ticket.CollectionEvidence is null || ticket.Validated || changed != ticket with { Validated = true } || !validationIds.Add(changed.TicketId)) throw Invalid();
                            // The ticket id is matched against the fact text in the hyphenated "D"
                            // format. Exactly one such conductor fact must exist, with this
                            // event's session, tick, operator and generation.
                            var facts = conductor.Events.Where(fact => fact.Kind == "passenger-ticket-validated" && fact.Text == changed.TicketId.ToString("D")).ToArray();
                            if (facts.Length != 1 || facts[0].SessionId != entry.SessionId || facts[0].Tick != entry.Tick || facts[0].OperatorId != entry.OperatorId ||
                                facts[0].AssignmentGeneration != entry.AssignmentGeneration) throw Invalid();
                            // Among conductor events earlier than that fact, the group must have
                            // boarded and not yet alighted.
                            var before = conductor.Events.Where(fact => fact.Sequence < facts[0].Sequence);
                            if (!before.Any(fact => fact.Kind == "passengers-boarded" && fact.Text == changed.GroupId.ToString("D")) ||
                                before.Any(fact => fact.Kind == "passengers-alighted" && fact.Text == changed.GroupId.ToString("D"))) throw Invalid();
                        }
                        // Replaces the ticket in place, keeping issue order for the final
                        // SequenceEqual.
                        tickets[tickets.IndexOf(ticket)] = changed; break;
                    }
                    case "reconciled":
                        Assert();
                        // Reconciliation requires a collected ticket for every group. If the
                        // reported total differs from the sum of fares, such as 900 reported
                        // against 750, a note text is required. Reconciling ends the claim.
                        if (tickets.Count != book.GroupIds.Length || tickets.Any(ticket => ticket.CollectionEvidence is null) || !SimulationTicketBookProtocol.ValidReconciliation(entry.Reconciliation) ||
                            entry.Reconciliation!.ReportedTotal != tickets.Sum(ticket => ticket.TotalFare) && !SimulationTicketBookProtocol.Text(entry.Reconciliation.Note)) throw Invalid();
                        reconciliation = entry.Reconciliation; stage = "reconciled"; assigned = false; break;
                    // Releasing ends the claim but keeps the owner and generation, so
                    // LastAssignedOperatorId stays the last claimer.
                    case "released": Assert(); assigned = false; break;
                    default: throw Invalid();
                }
                // Each claimed-only step carries the claim's generation (only a claim advances it), made by the
                // claiming operator in the claiming session while the claim is held.
                void Assert() { if (entry.AssignmentGeneration != generation || entry.OperatorId != owner || entry.SessionId != claimSession || !assigned) throw Invalid(); }
            }
            // The replay must reproduce the stored stage, last claimer, generation, reconciliation
            // and tickets in order. A book that was never claimed must store a null operator and
            // generation 0.
            if (stage != book.Stage || owner != book.LastAssignedOperatorId || generation != book.AssignmentGeneration || reconciliation != book.Reconciliation || !tickets.SequenceEqual(book.Tickets)) throw Invalid();
        }
        // Each conductor validation fact must name, as a "D" formatted id, a ticket validated in
        // some book. Together with the one-fact-per-validation check, this pairs facts and
        // validation events one to one.
        if (conductor.Events.Where(entry => entry.Kind == "passenger-ticket-validated").Any(entry => !Guid.TryParseExact(entry.Text, "D", out var id) || !validationIds.Contains(id))) throw Invalid();
    }

    private static void YardmasterShape(JsonElement root)
    {
        // An absent yardmasterJobs property passes without checks; a present one must be an array.
        if (!root.TryGetProperty("yardmasterJobs", out var jobs)) return;
        if (jobs.ValueKind != JsonValueKind.Array) throw Invalid();
        foreach (var row in jobs.EnumerateArray())
        {
            // Passes the expected property names of a row to Shape; plan, power and events are
            // then inspected more closely.
            Shape(row, "yardmasterJobId", "engineerJobId", "trainId", "power", "plan", "stage", "lastAssignedOperatorId", "assignmentGeneration", "readyInspectionId", "events");
            YardmasterPlanShape(row.GetProperty("plan"));
            if (row.GetProperty("power").ValueKind != JsonValueKind.Array || row.GetProperty("events").ValueKind != JsonValueKind.Array) throw Invalid();
            foreach (var carrier in row.GetProperty("power").EnumerateArray()) Shape(carrier, "rollingStockId", "name", "roadName", "roadNumber", "rollingStockType", "isLocomotive", "declaredPosition");
            foreach (var entry in row.GetProperty("events").EnumerateArray())
            {
                Shape(entry, "sequence", "sessionId", "tick", "kind", "operatorId", "assignmentGeneration", "plan", "inspectionId", "engineerAssignmentGeneration", "text");
                // An event's plan may be JSON null; any other value must match the plan shape.
                if (entry.GetProperty("plan").ValueKind != JsonValueKind.Null) YardmasterPlanShape(entry.GetProperty("plan"));
            }
        }
    }

    private static void YardmasterPlanShape(JsonElement plan)
    {
        if (plan.ValueKind != JsonValueKind.Object) throw Invalid();
        // Names are compared ordinally, so case matters and "CarIds" would be rejected.
        var names = plan.EnumerateObject().Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        // carIds and lengthMm are required, build is optional, and any other property fails.
        if (!names.Contains("carIds") || !names.Contains("lengthMm") || names.Any(name => name is not ("carIds" or "lengthMm" or "build"))) throw Invalid();
        // A missing or null build ends the check without error.
        if (!names.Contains("build") || plan.GetProperty("build").ValueKind == JsonValueKind.Null) return;
        var build = plan.GetProperty("build"); Shape(build, "blocks", "limits");
        if (build.GetProperty("blocks").ValueKind != JsonValueKind.Array) throw Invalid();
        foreach (var block in build.GetProperty("blocks").EnumerateArray()) Shape(block, "legIndex", "blockId", "carIds");
        var limits = build.GetProperty("limits");
        if (limits.ValueKind != JsonValueKind.Object) throw Invalid();
        var limitNames = limits.EnumerateObject().Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        // Limits must hold both allowed lists as arrays. The three maximums are optional, and no
        // other names are allowed.
        if (!limitNames.Contains("allowedCarTypes") || !limitNames.Contains("allowedRoadNames") ||
            limitNames.Any(name => name is not ("maximumCars" or "maximumLengthMm" or "maximumWeightGrams" or "allowedCarTypes" or "allowedRoadNames")) ||
            limits.GetProperty("allowedCarTypes").ValueKind != JsonValueKind.Array || limits.GetProperty("allowedRoadNames").ValueKind != JsonValueKind.Array) throw Invalid();
    }

    private static void ValidateYardmasters(OrganizationOperatingSessionState state)
    {
        // Each session job becomes a parent keyed by its job id, carrying its train, generation
        // and leg count, with the last value left at its default. ToDictionary throws
        // ArgumentException on a duplicate job id.
        ValidateYardmasterJobs(state.YardmasterJobs, state.SchemaVersion, 6,
            18,
            state.Jobs.ToDictionary(job => job.JobId, job => new OrganizationYardmasterParent(job.JobId, job.TrainId, job.AssignmentGeneration, job.LegCount, default)),
            null, true);
    }
}
