/*
 * Decides whether a server reply to a physical operations request is consistent with that request
 * and, when given, the caller's earlier snapshot and acting operator. Matches first checks the
 * request, the pairing of success flag and error text, and the snapshot's shape, control state,
 * revisions and retained history. For reads and failures it stops there. It then applies rules for
 * start and end, and for session commands it routes by action family to the matching validator or
 * to its own event-log checks on conductor and engineer jobs. Retains and ValidSnapshot supply the
 * history-preservation and structural rules that Matches builds on.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class PhysicalOperationsValidation
{
    /// <summary>
    /// A missing reason is allowed; any text present must pass the startup reason rule.
    /// </summary>
    private static bool Reason(string? value) => value is null || PhysicalStartupValidation.ValidReason(value);
    private static bool Text(string? value) => PhysicalOperationsProtocol.ValidText(value);
    /// <summary>
    /// Null fails; otherwise up to 1024 characters with no control characters are accepted.
    /// </summary>
    private static bool Name(string? value) => value is not null && value.Length <= 1024 && !value.Any(char.IsControl);
    /// <summary>
    /// Only these two stages count as finished, so any other stage string, known or not, is treated
    /// as still open.
    /// </summary>
    private static bool Terminal(string stage) => stage is "completed" or "cancelled";
    public static bool ValidRequest(PhysicalOperationsRequest? value, string path) => PhysicalOperationsProtocol.ValidRequest(value, path);
    /// <summary>
    /// Example: actor null, generation 0, job open, required true passes for any status; actor set,
    /// generation 3, required false, job open passes only while status is "active". Capping
    /// generation below long.MaxValue leaves room for the one-step bump a claim is checked for.
    /// </summary>
    private static bool Assignment(Guid? actor, long generation, bool required, bool terminal, string status) => actor != Guid.Empty && generation >= 0L && generation < long.MaxValue && (actor is null || generation > 0L) && required == (!terminal && actor is null) && ((!terminal && status == "active") || actor is null);
    /// <summary>
    /// Checks that depend on actor or previous are skipped when they are null.
    /// </summary>
    public static bool Matches(PhysicalOperationsResult? result, PhysicalOperationsRequest? request, string path, Guid? actor = null, PhysicalOperationsSnapshot? previous = null)
    {
        // A success must carry no error message, and a failure must carry a valid reason.
        if (!ValidRequest(request, path) || result is null || (result.Success ? result.ErrorMessage is not null : !PhysicalStartupValidation.ValidReason(result.ErrorMessage)))
            return false;
        var value = result.Operations;
        // A failure may come without a snapshot, but a success may not.
        if (value is null)
            return !result.Success;
        // The snapshot's control state must also pass as a control read. The organization must not
        // change. Within the same operating session, neither revision may move backwards, while a
        // new session may restart them.
        if (!ValidSnapshot(value) || !PhysicalControlValidation.Matches(new(true, value.Control, null), new(request!.Startup, null, null, null, true, false), "/api/v1/organization-files/physical-control/read")
            || previous is not null && (value.Control.OrganizationId != previous.Control.OrganizationId || (value.OperatingSessionId == previous.OperatingSessionId && (value.Revision < previous.Revision || value.SavedRevision < previous.SavedRevision)))
            || !SessionSaveFollows(value, previous, path)
            || !PhysicalGroundCoordinationValidation.Retains(previous, value, request.Command))
            return false;
        // Failed calls and plain reads are accepted once the snapshot is consistent; every other
        // path must also show progress.
        if (!result.Success || path == "/api/v1/organization-files/physical-operations/read")
            return true;
        // Example: with ExpectedRevision 5, a saved revision of 6 passes and 5 fails.
        if (value.SavedRevision <= request.ExpectedRevision)
            return false;
        // Start must open a session whose id differs from the previous one, with active control
        // and no pending session save.
        if (path == "/api/v1/organization-files/physical-operations/start")
            return value.Status == "active" && value.Profile == request.Profile && value.OperatingSessionId is not null && value.OperatingSessionId != previous?.OperatingSessionId && value.Control.Active && value.Control.SessionSave is null;
        // End and commands must advance the live revision and stay in the same operating session
        // as the previous snapshot.
        if (value.Revision <= request.ExpectedRevision || (previous is not null && value.OperatingSessionId != previous.OperatingSessionId))
            return false;
        // End must leave everything saved, keep all prior job history, and any session save must
        // belong to this session.
        if (path == "/api/v1/organization-files/physical-operations/end")
            return value.Status == "ended" && value.SavedRevision == value.Revision && Retains(previous?.Operations, value.Operations) && (value.Control.SessionSave is null || value.Control.SessionSave.SessionId == value.OperatingSessionId);
        var command = request.Command;
        // Commands apply only to an active OperatingSession whose id equals the command's session
        // id.
        if (value.Status != "active" || value.Profile != "OperatingSession" || value.OperatingSessionId != command!.SessionId)
            return false;
        var operations = value.Operations;
        // The operations revision must pass the command's expected revision, prior history must be
        // kept, and when a previous snapshot exists, only dispatcher actions may change the
        // dispatcher assignment.
        if (operations is null || operations.Revision <= command.ExpectedRevision || !Retains(previous?.Operations, operations, command) || (!PhysicalOperationsProtocol.IsDispatcherAction(command.Action) && operations.Dispatcher?.Assignment != previous?.Operations?.Dispatcher?.Assignment && previous is not null)) return false;
        if (PhysicalOperationsProtocol.IsHostlerAction(command.Action))
        {
            // The prior hostler row is looked up by job id; it is null when there is no previous
            // snapshot or its list is empty or default.
            var row = previous?.Operations?.HostlerJobs is { IsDefaultOrEmpty: false } rows ? rows.FirstOrDefault(row => row is not null && row.HostlerJobId == command.JobId) : null;
            return PhysicalHostlerValidation.MatchesAcknowledgement(value, command, actor, row);
        }
        if (PhysicalOperationsProtocol.IsYardmasterAction(command.Action))
        {
            var row = previous?.Operations?.YardmasterJobs is { IsDefaultOrEmpty: false } rows ? rows.FirstOrDefault(row => row is not null && row.YardmasterJobId == command.YardmasterJobId) : null;
            return PhysicalYardmasterValidation.MatchesAcknowledgement(value, command, actor, row);
        }
        if (PhysicalOperationsProtocol.IsDispatcherAction(command.Action))
        {
            // Dispatcher actions carry the assignment id in JobId, and the resulting assignment
            // must exist.
            if (operations.Dispatcher?.Assignment is not { } dispatcherAssignment || dispatcherAssignment.AssignmentId != command.JobId) return false;
            var before = previous?.Operations?.Dispatcher?.Assignment;
            if (command.Action == "assign-dispatcher")
            {
                // The candidate is taken from the previous snapshot by persona and era.
                var candidate = previous?.Operations?.Dispatcher?.Candidates.FirstOrDefault(row => row.PersonaId == command.NpcPersonaId && row.Era == command.NpcEra);
                // The assignment must be filled with the requested persona and era. With a
                // previous snapshot, the candidate must have no blocking reason and a template.
                // Its template and name must be copied, and the generation must rise by one, e.g.
                // before generation 2 gives 3, no prior assignment gives 1.
                return !dispatcherAssignment.AssignmentRequired && dispatcherAssignment.PersonaId == command.NpcPersonaId && dispatcherAssignment.Era == command.NpcEra && (previous is null || (candidate is { Reason: null, TemplateId: not null } && dispatcherAssignment.TemplateId == candidate.TemplateId && dispatcherAssignment.Name == candidate.Name && dispatcherAssignment.Generation == (before?.Generation ?? 0L) + 1));
            }
            // Other dispatcher actions may only set AssignmentRequired; every other field must
            // equal the prior record. Without a prior record, this passes only when there is no
            // previous snapshot.
            return dispatcherAssignment.AssignmentRequired && (before is not null ? dispatcherAssignment == before with { AssignmentRequired = true } : previous is null);
        }
        if (PhysicalGroundProtocol.IsCoordinatorAction(command.Action))
            return PhysicalGroundCoordinationValidation.Matches(value, request, actor, previous);
        if (SimulationGroundProtocol.IsAction(command.Action))
        {
            // The new row must match both conductor and engineer ids, while the prior row is found
            // by conductor id alone.
            var child = operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId);
            return child is not null && SimulationGroundValidation.MatchesTransition(child, command, actor, previous?.Operations?.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId));
        }
        if (PhysicalStationCargoValidation.IsPhysicalStationCargoAction(command.Action))
            return PhysicalStationCargoValidation.MatchesAcknowledgement(value, command, actor, previous);
        if (PhysicalBaggageValidation.IsPhysicalBaggageAction(command.Action))
            return PhysicalBaggageValidation.MatchesAcknowledgement(value, command, actor, previous);
        if (PhysicalTicketBookValidation.IsPhysicalTicketAction(command.Action))
            return PhysicalTicketBookValidation.MatchesAcknowledgement(value, command, actor, previous);
        if (SimulationStationPassengerProtocol.IsAction(command.Action))
            return PhysicalStationPassengerValidation.MatchesAcknowledgement(value, command, actor, previous);
        if (PhysicalPassengerValidation.IsPhysicalPassengerAction(command.Action))
            return PhysicalPassengerValidation.MatchesAcknowledgement(value, command, actor, previous);
        if (PhysicalOperationsProtocol.IsConductorAction(command.Action))
        {
            var child = operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId && row.EngineerJobId == command.JobId);
            var before = previous?.Operations?.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId);
            // Unknown conductor actions map to an empty kind, which the event check below then
            // fails to match.
            var kind = command.Action switch
            {
                "create-conductor" => "created",
                "claim-conductor" => "claimed",
                "review-conductor-briefing" => "briefing-reviewed",
                "confirm-conductor-consist" => "consist-confirmed",
                "ready-conductor" => "ready",
                "hold-conductor" => "held",
                "release-conductor" => "released",
                "complete-conductor" => "completed",
                "cancel-conductor" => "cancelled",
                _ => "" };
            // Only events appended since the previous row are searched, and one must match
            // session, kind, actor, text and the current generation. A claim must assign the actor
            // and raise the generation by exactly one. Prior work, equipment ownership, baggage
            // and the secured switching leg must carry over.
            return child is not null
                && child.Events.Skip(before?.Events.Length ?? 0).Count(entry => entry.SessionId == command.SessionId && entry.Kind == kind && (actor is null || entry.OperatorId == actor) && entry.Text == command.Text && entry.AssignmentGeneration == child.AssignmentGeneration) >= 1
                && !(command.Action == "claim-conductor" && ((actor is not null && child.AssignedOperatorId != actor) || (before is not null && child.AssignmentGeneration != before.AssignmentGeneration + 1)))
                && (before is null || SimulationStationCargoValidation.SameWork(before, child) && SimulationServiceEquipmentValidation.SameOwnership(before, child))
                && (before?.Passenger is null || (child.Passenger is { } passenger && before.Passenger is { } previousPassenger && SimulationMixedConductorValidation.SameBaggage(previousPassenger, passenger) && previousPassenger.SecuredForSwitchingLegIndex == passenger.SecuredForSwitchingLegIndex));
        }
        // Remaining actions target engineer jobs by JobId; the prior job gives the count of events
        // already seen.
        var job = operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId);
        var previousJob = previous?.Operations?.Jobs.FirstOrDefault(row => row.JobId == command.JobId);
        var eventKind = command.Action switch
        {
            "create" => "ready",
            "claim" => "claimed",
            "release" => "released",
            "arrive" => "arrival-acknowledged",
            "continue" => "continued",
            "complete" => "completed",
            "cancel" => "cancelled",
            "note" => "note",
            _ => "" };
        // A create must also copy train, schedule and briefing from the command. The event and
        // claim rules then mirror the conductor branch above.
        return job is not null
            && (command.Action != "create"
                || (job.TrainId == command.TrainId && job.ScheduleId == command.ScheduleId && job.Briefing == command.Text))
            && job.Events.Skip(previousJob?.Events.Length ?? 0).Count(entry => entry.SessionId == command.SessionId
                && entry.Kind == eventKind && (actor is null || entry.OperatorId == actor) && entry.Text == command.Text && entry.AssignmentGeneration == job.AssignmentGeneration) >= 1
            && !(command.Action == "claim"
                && ((actor is not null && job.AssignedOperatorId != actor) || (previousJob is not null && job.AssignmentGeneration != previousJob.AssignmentGeneration + 1)));
    }
    /// <summary>
    /// Session-save ordering is judged entirely on the control parts of both snapshots.
    /// </summary>
    private static bool SessionSaveFollows(PhysicalOperationsSnapshot value, PhysicalOperationsSnapshot? previous, string path)
        => PhysicalControlValidation.SessionSaveFollows(value.Control, previous?.Control, path);
    /// <summary>
    /// No prior operations always passes, and prior operations with none after fails. Each old
    /// engineer job must survive with its identity, legs and stops, and its old events as an exact
    /// prefix. Conductor jobs must likewise keep their ids, train and event prefix. The
    /// ground-retention check is waived only for the conductor job a ground action targets.
    /// </summary>
    private static bool Retains(SimulationOperationsSnapshot? before, SimulationOperationsSnapshot? after, SimulationOperationsCommand? command = null)
        => before is null || after is not null
            && before.Jobs.All(old => after.Jobs.Any(row => row.JobId == old.JobId && row.TrainId == old.TrainId && row.ScheduleId == old.ScheduleId && row.Briefing == old.Briefing && row.LegCount == old.LegCount && SimulationYardmasterValidation.SameStops(old, row) && row.Events.Length >= old.Events.Length && row.Events.Take(old.Events.Length).SequenceEqual(old.Events)))
            && before.ConductorJobs.All(old => after.ConductorJobs.Any(row => row.ConductorJobId == old.ConductorJobId && row.EngineerJobId == old.EngineerJobId && row.TrainId == old.TrainId && row.Events.Length >= old.Events.Length && SimulationMixedConductorValidation.SameEvents(row.Events.Take(old.Events.Length), old.Events) && ((command?.ConductorJobId == row.ConductorJobId && SimulationGroundProtocol.IsAction(command.Action)) || SimulationGroundValidation.SameRetained(old, row))))
            && PhysicalYardmasterValidation.Retains(before, after, command) && PhysicalHostlerValidation.Retains(before, after);

    /// <summary>
    /// A physical operations snapshot: its control state, known profile (none before a session) and status tokens,
    /// revisions where the saved one never passes the live one, a valid reason, and (while a
    /// session is on) engineer jobs with distinct ids whose staffing follows the assignment rules,
    /// and ground staffing that checks out.
    /// </summary>
    public static bool ValidSnapshot(PhysicalOperationsSnapshot? value) =>
        value is not null && value.Control is not null &&
        (value.Profile is { Length: > 0 and <= 64 } || value.Profile is null && value.OperatingSessionId is null) &&
        value.Status is { Length: > 0 and <= 64 } &&
        value.OperatingSessionId != Guid.Empty &&
        value.Revision >= 0 && value.SavedRevision >= 0 && value.SavedRevision <= value.Revision &&
        value.CompletedTick >= 0 && Reason(value.Reason) &&
        (value.Operations is null
            ? value.OperatingSessionId is null || value.Profile != "OperatingSession"
            : !value.Operations.Jobs.IsDefault && value.Operations.Jobs.Length <= UserAccountHttpTransport.AutomationMaximumDecisions &&
              value.Operations.Jobs.All(job => job is not null && job.JobId != Guid.Empty && job.TrainId != Guid.Empty &&
                  Assignment(job.AssignedOperatorId, job.AssignmentGeneration, job.AssignmentRequired,
                      Terminal(job.Stage), value.Status)) &&
              value.Operations.Jobs.Select(job => job.JobId).Distinct().Count() == value.Operations.Jobs.Length) &&
        PhysicalGroundCoordinationValidation.Valid(value);
}
