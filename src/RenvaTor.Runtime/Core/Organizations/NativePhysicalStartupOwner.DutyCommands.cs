/*
 * Translates a simulation operations command into the crew-duty command it implies, and supplies
 * helpers that stamp duty times and copy rule-evaluation results into stored claim state.
 * ResolvePhysicalDutyCommand tries the command against ground coordinators, the dispatcher,
 * engineer jobs, conductor jobs and their subroles, yardmasters and hostlers, in that order. It
 * returns the first match, or null when no duty is affected. Each duty command carries a kind
 * ("claim", "end", "observe" or "observe-end"), a principal, role, target job, train and
 * assignment generation. Claims add one to the current generation, other kinds reuse it, and
 * Assigned records whether the actor already holds the slot.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null both for actions that change no duty (clearing ground orders, securing
    /// equipment, holding the conductor, accepting a yardmaster handoff) and for commands that
    /// match no tracked job. A branch whose conditions fail falls through to the next check rather
    /// than returning.
    /// </summary>
    private PhysicalDutyCommand? ResolvePhysicalDutyCommand(
        SimulationOperationsCommand command,
        Guid actor)
    {
        var action = command.Action;
        // Coordinator actions are NPC duties keyed by the ground job; the owning conductor row is
        // found by scanning captured conductor state for ground work with that id, so a ground job
        // not attached to any conductor skips this branch.
        if (PhysicalGroundProtocol.IsCoordinatorAction(action) &&
            command.GroundJobId is { } groundId &&
            physicalConductors?.CaptureState().FirstOrDefault(
                row => row.GroundWork?.GroundJobId == groundId)
                is { GroundWork: { } groundWork } physical)
        {
            // A missing coordinator claim leaves claim null, so the generation starts from 0 and
            // assigning a coordinator with no prior claim yields generation 1.
            groundCoordinators.TryGetValue(groundId, out var claim);
            // Assignment names the new persona from the command, while release and other
            // coordinator actions act on the persona already holding the claim; when neither
            // exists the method continues to the dispatcher and job checks.
            var assignedPersona = action == "assign-ground-coordinator"
                ? command.NpcPersonaId
                : claim?.PersonaId;
            // Maps assign to "claim", release to "end" and anything else to "observe"; only
            // assignment adds one, e.g. a stored generation of 2 yields 3 for assign and 2 for
            // release.
            if (assignedPersona is { } personaId)
                return new(action == "assign-ground-coordinator" ? "claim"
                    : action == "release-ground-coordinator" ? "end"
                    : "observe",
                    personaId, NativeCrewDutyPrincipalKind.Npc,
                    groundWork.Role, groundId, physical.TrainId,
                    (claim?.Generation ?? 0) + (action == "assign-ground-coordinator" ? 1 : 0),
                    PhysicalDutyEra);
        }
        // Dispatcher assignment needs an NPC persona on the command, targets command.JobId and
        // bumps the current dispatcher generation, which counts as 0 when none is held.
        if (action == "assign-dispatcher" && command.NpcPersonaId is { } dispatcher)
            return new("claim", dispatcher, NativeCrewDutyPrincipalKind.Npc,
                "Dispatcher", command.JobId,
                null, (physicalDispatcherAssignment?.Generation ?? 0) + 1, PhysicalDutyEra);
        // Releasing and taking over both end the existing NPC dispatcher assignment, reusing that
        // assignment's own id, generation and era instead of PhysicalDutyEra; with no current
        // assignment these actions fall through to the later checks.
        if ((action is "release-dispatcher" or "take-over-dispatcher") &&
            physicalDispatcherAssignment is { } assignment)
            return new("end", assignment.PersonaId, NativeCrewDutyPrincipalKind.Npc,
                "Dispatcher", assignment.AssignmentId,
                null, assignment.Generation, assignment.Era);
        // Engineer actions are looked up by command.JobId, and the pattern accepts only these
        // seven action names, so any other action on an engineer job falls through.
        if (physicalJobs.TryGetValue(command.JobId, out var engineer) &&
            action is "claim" or "arrive" or "cancel" or "continue"
                or "complete" or "note" or "release")
        {
            // claim starts the duty, release, complete and cancel end it, and arrive, continue and
            // note only observe it.
            var externalAction = action == "claim" ? "claim"
                : action is "release" or "complete" or "cancel" ? "end"
                : "observe";
            // Assigned is true only when the actor is the engineer recorded for the job.
            return new(externalAction, actor, NativeCrewDutyPrincipalKind.Human,
                "Engineer", engineer.State.JobId, engineer.State.Plan.TrainId,
                action == "claim"
                    ? engineer.State.AssignmentGeneration + 1
                    : engineer.State.AssignmentGeneration,
                PhysicalDutyEra)
            {
                Assigned = engineer.Actor == actor
            };
        }
        // Conductor details come from CaptureState, and the checks below try each subrole before
        // the conductor duty itself.
        if (command.ConductorJobId is { } conductorId &&
            physicalConductors?.CaptureState().FirstOrDefault(
                row => row.ConductorJobId == conductorId) is { } physicalConductor)
        {
            // Assigned operators are read from Capture rather than CaptureState, and every
            // Assigned flag in this block compares the actor with that row; a missing row makes
            // them false.
            var physicalRow = physicalConductors.Capture().FirstOrDefault(
                row => row.ConductorJobId == conductorId);
            var assigned = physicalRow?.AssignedOperatorId == actor;
            // Enabling ground work is recorded as an observation of the conductor duty, not a
            // claim on any ground role.
            if (action == "enable-ground-work")
                return new("observe", actor, NativeCrewDutyPrincipalKind.Human,
                    "Conductor", physicalConductor.ConductorJobId,
                    physicalConductor.TrainId, physicalConductor.AssignmentGeneration,
                    PhysicalDutyEra)
                    { Assigned = assigned };
            // Ground-order actions apply only when the conductor has ground work; otherwise they
            // fall through to the later protocol checks.
            if (SimulationGroundProtocol.IsAction(action) &&
                physicalConductor.GroundWork is { } ground)
            {
                // Clearing or cancelling a ground order changes no duty.
                if (action is "clear-ground-order" or "cancel-ground-order")
                    return null;
                if (action == "accept-ground-order")
                    return new("observe", actor, NativeCrewDutyPrincipalKind.Human,
                        "Conductor", physicalConductor.ConductorJobId,
                        physicalConductor.TrainId, physicalConductor.AssignmentGeneration,
                        PhysicalDutyEra)
                        { Assigned = assigned };
                // Remaining ground actions claim or release the ground role under the ground job's
                // own generation and assigned operator.
                return PhysicalSubrole(action, actor, ground.Role,
                    ground.GroundJobId, physicalConductor.TrainId, ground.AssignmentGeneration,
                    "claim-ground-work", "release-ground-work", PhysicalDutyEra,
                    assignedOperator: physicalRow?.GroundWork?.AssignedOperatorId);
            }
            // Station passenger actions need a station id on the command matching one of the
            // conductor's passenger stations.
            if (SimulationStationPassengerProtocol.IsAction(action) &&
                command.StationJobId is { } stationId &&
                physicalConductor.Passenger?.Stations.FirstOrDefault(
                    row => row.StationJobId == stationId) is { } station)
            {
                if (action == "accept-station-passengers")
                {
                    // The previous station holder's end command uses the station's current
                    // generation and is queued in pendingPhysicalDutyEnds, because this method
                    // returns only the observation of the conductor duty.
                    if (station.LastAssignedOperatorId is { } oldStationOperator)
                        pendingPhysicalDutyEnds.Add(new(
                            "end", oldStationOperator, NativeCrewDutyPrincipalKind.Human,
                            station.Role, station.StationJobId, physicalConductor.TrainId,
                            station.AssignmentGeneration, PhysicalDutyEra));
                    return new("observe", actor, NativeCrewDutyPrincipalKind.Human,
                        "Conductor", physicalConductor.ConductorJobId,
                        physicalConductor.TrainId, physicalConductor.AssignmentGeneration,
                        PhysicalDutyEra)
                        { Assigned = assigned };
                }
                // Other station actions claim or release the station role, with its assigned
                // operator read from the Capture row for the same station.
                return PhysicalSubrole(action, actor, station.Role, station.StationJobId,
                    physicalConductor.TrainId, station.AssignmentGeneration,
                    "claim-station-passenger-work", "release-station-passenger-work",
                    PhysicalDutyEra,
                    assignedOperator: physicalRow?.Passenger?.Stations.FirstOrDefault(
                        row => row.StationJobId == stationId)?.AssignedOperatorId);
            }
            // Ticket-book actions need a book id matching one of the conductor's books; the book's
            // role is taken from the station it belongs to.
            if (SimulationTicketBookProtocol.IsAction(action) &&
                command.TicketBookId is { } bookId &&
                physicalConductor.Passenger?.TicketBooks.FirstOrDefault(
            row => row.TicketBookId == bookId) is { } book)
            {
                // Single throws InvalidOperationException unless exactly one station has the
                // book's station job id.
                var bookRole = physicalConductor.Passenger.Stations.Single(
                    row => row.StationJobId == book.StationJobId).Role;
                // Validating a ticket is observed on the conductor duty, not on the book.
                if (action == "validate-passenger-ticket")
                    return new("observe", actor, NativeCrewDutyPrincipalKind.Human,
                        "Conductor", physicalConductor.ConductorJobId,
                        physicalConductor.TrainId, physicalConductor.AssignmentGeneration,
                        PhysicalDutyEra)
                        { Assigned = assigned };
                // Reconciling a book is passed as the complete action, so it yields "observe-end"
                // rather than "end".
                return PhysicalSubrole(action, actor, bookRole, book.TicketBookId,
                    physicalConductor.TrainId, book.AssignmentGeneration,
                    "claim-ticket-book", "release-ticket-book", PhysicalDutyEra,
                    "reconcile-ticket-book",
                    physicalRow?.Passenger?.TicketBooks.FirstOrDefault(
                        row => row.TicketBookId == bookId)?.AssignedOperatorId);
            }
            if (SimulationBaggageProtocol.IsAction(action) &&
                physicalConductor.Passenger?.Baggage is { } baggage)
            {
                // Securing baggage equipment changes no duty.
                if (action == "secure-baggage-equipment")
                    return null;
                // Issuing a baggage check is observed on the ticket book named by the check plan,
                // under that book's station role; without a plan or a matching book the action
                // falls to the generic baggage mapping below and yields "observe".
                if (action == "issue-baggage-check" &&
                    command.BaggageCheckPlan is { } check &&
                    physicalConductor.Passenger.TicketBooks.FirstOrDefault(
                        row => row.TicketBookId == check.TicketBookId) is { } issueBook)
                {
                    // Same exactly-one-station rule as for ticket books.
                    var issueRole = physicalConductor.Passenger.Stations.Single(
                        row => row.StationJobId == issueBook.StationJobId).Role;
                    var issued = new PhysicalDutyCommand(
                        "observe", actor, NativeCrewDutyPrincipalKind.Human,
                        issueRole, issueBook.TicketBookId,
                        physicalConductor.TrainId, issueBook.AssignmentGeneration,
                        PhysicalDutyEra)
                    { Assigned = physicalRow?.Passenger?.TicketBooks
                        .FirstOrDefault(row => row.TicketBookId == issueBook.TicketBookId)
                        ?.AssignedOperatorId == actor };
                    return issued;
                }
                // Other baggage actions claim or release the fixed "Baggage Handler" role on the
                // baggage job.
                return PhysicalSubrole(action, actor, "Baggage Handler", baggage.BaggageJobId,
                    physicalConductor.TrainId, baggage.AssignmentGeneration,
                    "claim-baggage-work", "release-baggage-work", PhysicalDutyEra,
                    assignedOperator: physicalRow?.Passenger?.Baggage?.AssignedOperatorId);
            }
            // Station cargo work also uses the "Baggage Handler" role, but targets the cargo job
            // and its own generation.
            if (SimulationStationCargoProtocol.IsAction(action) &&
                physicalConductor.StationCargo is { } stationCargo)
            {
                if (action == "secure-station-cargo-equipment")
                    return null;
                return PhysicalSubrole(action, actor, "Baggage Handler",
                    stationCargo.CargoJobId, physicalConductor.TrainId,
                    stationCargo.AssignmentGeneration,
                    "claim-station-cargo-work", "release-station-cargo-work",
                    PhysicalDutyEra,
                    assignedOperator: physicalRow?.StationCargo?.AssignedOperatorId);
            }
            // Any remaining action whose name contains "conductor" (ordinal, case-sensitive)
            // applies to the conductor duty itself.
            if (action.Contains("conductor", StringComparison.Ordinal))
            {
                if (action == "hold-conductor")
                    return null;
                // claim starts the duty, release, complete and cancel end it, and other conductor
                // actions only observe it.
                var conductorAction = action == "claim-conductor" ? "claim"
                    : action is "release-conductor" or "complete-conductor"
                        or "cancel-conductor" ? "end" : "observe";
                return new(conductorAction, actor, NativeCrewDutyPrincipalKind.Human,
                    "Conductor", physicalConductor.ConductorJobId,
                    physicalConductor.TrainId,
                    action == "claim-conductor"
                        ? physicalConductor.AssignmentGeneration + 1
                        : physicalConductor.AssignmentGeneration,
                    PhysicalDutyEra)
                    { Assigned = assigned };
            }
        }
        // Yardmaster commands are found by their own job id rather than by command.JobId.
        if (command.YardmasterJobId is { } yardmasterId &&
            physicalYardmasters.TryGetValue(yardmasterId, out var yardmaster))
        {
            if (action == "accept-yardmaster-handoff")
                return null;
            // Assigned compares the actor with the yardmaster's recorded actor.
            return PhysicalSubrole(action, actor, "Yardmaster", yardmasterId,
                yardmaster.State.TrainId, yardmaster.State.AssignmentGeneration,
                "claim-yardmaster", "release-yardmaster", PhysicalDutyEra,
                assignedOperator: yardmaster.Actor);
        }
        // Hostler jobs match on command.JobId with no action filter, so every action on a hostler
        // job yields a command, and "handoff-hostler" gives "observe-end".
        if (physicalHostlers.TryGetValue(command.JobId, out var hostler))
            return PhysicalSubrole(action, actor, "Hostler", hostler.State.HostlerJobId,
                hostler.State.TrainId, hostler.State.AssignmentGeneration,
                "claim-hostler", "release-hostler", PhysicalDutyEra,
                "handoff-hostler",
                hostler.Actor);
        return null;
    }

    /// <summary>
    /// Checks run claim, then release, then complete; e.g. "claim-hostler" at generation 5 yields
    /// "claim" at 6, "release-hostler" yields "end" at 5, and any other action "observe" at 5. A
    /// null assignedOperator leaves Assigned false.
    /// </summary>
    private static PhysicalDutyCommand PhysicalSubrole(
        string action,
        Guid principal,
        string role,
        Guid target,
        Guid train,
        long generation,
        string claim,
        string release,
        string era,
        string? complete = null,
        Guid? assignedOperator = null) =>
        new(action == claim ? "claim"
            : action == release ? "end"
            : action == complete ? "observe-end" : "observe",
            principal, NativeCrewDutyPrincipalKind.Human,
            role, target, train,
            action == claim ? generation + 1 : generation, era)
        { Assigned = assignedOperator == principal };
    /// <summary>
    /// The duty clock must already be set; its reading is normalised to a zero offset.
    /// </summary>
    private DateTimeOffset PhysicalDutyUtc()
    {
        var value = physicalDutyClock!.GetUtcNow();
        // ToUniversalTime keeps the instant and changes only the offset, so stored duty times all
        // carry UTC.
        if (value.Offset != TimeSpan.Zero)
            value = value.ToUniversalTime();
        // A reading equal to DateTimeOffset.MinValue is rejected with InvalidDataException.
        return value == DateTimeOffset.MinValue
            ? throw new InvalidDataException("crew_duty_rule_context_invalid")
            : value;
    }

    /// <summary>
    /// Builds stored claim state from a rules result: its provenance fields, the operating time,
    /// match outcome and reason, the caller's status and a copy of the evidence.
    /// </summary>
    private OrganizationCrewDutyClaimState PhysicalDutySlot(
        NativeCrewDutyRulesResult result,
        string status,
        DateTimeOffset operating) => new(
        result.Provenance.Kind, result.Provenance.CatalogRevision,
        result.Provenance.SelectedCatalogDigest, result.Provenance.DefaultTemplateVersion,
        result.Provenance.DefaultTemplateSha256, result.Provenance.ImportedDigest,
        operating, result.Matched, result.Reason, status, CopyPhysicalDutyEvidence(result.Evidence));

    /// <summary>
    /// Copies each evidence item field by field into the organization state type, keeping input
    /// order; empty evidence gives an empty array.
    /// </summary>
    private static ImmutableArray<OrganizationCrewDutyEvidenceState> CopyPhysicalDutyEvidence(
        ImmutableArray<NativeOperatingRuleEvidence> evidence) =>
        ImmutableArray.Create(evidence.Select(item => new OrganizationCrewDutyEvidenceState(
            item.SourceId, item.SourceDigest, item.TargetId, item.RulebookId, item.RuleId,
            item.OverrideId, item.Specificity, item.Value, item.Reason, item.Origin,
            item.BaseSystemRuleId, item.PrimarySourceSectionId, item.SourceCitation,
            item.OverrideReason, item.IsOrphanedOverride)).ToArray());
}
