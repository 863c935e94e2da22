/*
 * Accepts or rejects physical track-work requests, snapshots and server results before the
 * presentation layer acts on them, checking every case against the physical-startup scope the
 * request carries. Matches is the entry point for a result: it rechecks the request, checks the
 * success or error shape, validates any snapshot, and keeps scope, organization and revisions from
 * moving backwards against an earlier snapshot. For a successful command it passes to
 * MatchesAcknowledgement, which either hands off to the ledger comparison when an earlier state is
 * known or checks that the newest event on the targeted work row reflects the command.
 */
namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

public static class PhysicalTrackWorkValidation
{
    /// <summary>
    /// The startup scope must name a session and pass the physical-startup read check. The read
    /// path must carry no command. The command path must carry a valid, non-read command for that
    /// same session. Any other path is rejected.
    /// </summary>
    public static bool ValidRequest(
        PhysicalTrackWorkRequest? request,
        string path) =>
        request?.Startup is { ExpectedSessionId: not null } startup &&
        PhysicalStartupProtocol.ValidRequest(startup, "/api/v1/organization-files/physical-startup/read") &&
        (path == "/api/v1/organization-files/physical-track-work/read"
            ? request.Command is null
            : path == "/api/v1/organization-files/physical-track-work/command" &&
              request.Command is { } command &&
              SimulationTrackWorkProtocol.ValidCommand(command) &&
              command.Action != "read" &&
              command.SessionId == startup.ExpectedSessionId);

    public static bool SameScope(
        PhysicalStartupRequest left,
        PhysicalStartupRequest right) =>
        PhysicalFormationValidation.SameScope(left, right);

    /// <summary>
    /// A snapshot is consistent when its scope, organization, track-work state and session all
    /// agree. A change reason may appear only when CanChange is false. Finished work may keep no
    /// assigned operator and no allowed actions.
    /// </summary>
    public static bool ValidSnapshot(
        PhysicalTrackWorkSnapshot? value) =>
        value is { Scope.ExpectedSessionId: not null } &&
        PhysicalStartupProtocol.ValidRequest(
            value.Scope,
            "/api/v1/organization-files/physical-startup/read") &&
        value.OrganizationId != System.Guid.Empty &&
        value.TrackWork is { } state &&
        state.SessionId == value.Scope.ExpectedSessionId.Value &&
        SimulationTrackWorkValidation.IsValid(
            state,
            value.Scope.ExpectedSessionId.Value) &&
        (value.ChangeReason is null ||
         PhysicalStartupValidation.ValidReason(value.ChangeReason)) &&
        (!value.CanChange || value.ChangeReason is null) &&
        state.Work.All(work =>
            !SimulationTrackWorkProtocol.Finished(work.Status) ||
            (!work.AssignedOperatorId.HasValue &&
             work.AllowedActions.IsDefaultOrEmpty));

    public static bool Matches(
        PhysicalTrackWorkResult? result,
        PhysicalTrackWorkRequest request,
        string path,
        System.Guid? actor = null,
        PhysicalTrackWorkSnapshot? previous = null)
    {
        // The request is checked by both the protocol rule and the local rule. A success must
        // carry no error message, and a failure must carry a recognised reason.
        if (!PhysicalTrackWorkProtocol.ValidRequest(
                request,
                path) ||
            !ValidRequest(request, path) ||
            result is null ||
            (result.Success
                ? result.ErrorMessage is not null
                : !PhysicalStartupValidation.ValidReason(
                    result.ErrorMessage)))
        {
            return false;
        }

        var snapshot = result.TrackWork;
        // A missing snapshot is acceptable only for a failed result.
        if (snapshot is null)
        {
            return !result.Success;
        }
        if (!ValidSnapshot(snapshot) ||
            !SameScope(snapshot.Scope, request.Startup!) ||
            snapshot.TrackWork.SessionId !=
                request.Startup!.ExpectedSessionId ||
            snapshot.Scope.ExpectedSessionId !=
                request.Startup.ExpectedSessionId)
        {
            return false;
        }
        // With an earlier snapshot, both Revision and SavedRevision may stay the same or rise, but
        // never fall. For example, a saved revision of 5 followed by 4 is rejected.
        if (previous is not null &&
            (!SameScope(previous.Scope, snapshot.Scope) ||
             previous.OrganizationId != snapshot.OrganizationId ||
             snapshot.TrackWork.Revision <
                 previous.TrackWork.Revision ||
             snapshot.TrackWork.SavedRevision <
                 previous.TrackWork.SavedRevision))
        {
            return false;
        }

        // Failures and reads need no acknowledgement check once the snapshot fits. Successful
        // commands must show their own effect.
        return !result.Success ||
            path == "/api/v1/organization-files/physical-track-work/read" ||
            MatchesAcknowledgement(
                snapshot.TrackWork,
                request.Command!,
                actor,
                previous?.TrackWork);
    }

    /// <summary>
    /// A null operatorId means any operator is accepted, and the operator is then taken from the
    /// last event. Guid.Empty is always rejected.
    /// </summary>
    public static bool MatchesAcknowledgement(
        SimulationTrackWorkSnapshot state,
        SimulationTrackWorkCommand command,
        System.Guid? operatorId,
        SimulationTrackWorkSnapshot? previous = null)
    {
        if (!SimulationTrackWorkProtocol.ValidCommand(command) ||
            command.Action == "read" ||
            state.SessionId != command.SessionId ||
            !SimulationTrackWorkValidation.IsValid(state, command.SessionId) ||
            operatorId == System.Guid.Empty)
        {
            return false;
        }
        // With a prior state known, the full ledger comparison decides the result, and the
        // single-step checks below are skipped.
        if (previous is not null)
        {
            return SimulationTrackWorkValidation.MatchesLedger(
                state,
                command,
                operatorId,
                previous);
        }

        // Without a prior state, the command must be the only change, and it must already be
        // saved. For example, ExpectedRevision 7 requires Revision 8 and SavedRevision 8.
        if (state.Revision != command.ExpectedRevision + 1 ||
            state.SavedRevision != state.Revision)
        {
            return false;
        }
        var work = state.Work.FirstOrDefault(row =>
            row.WorkId == command.WorkId);
        if (work is null || work.Events.IsEmpty)
        {
            return false;
        }
        // The newest event on the targeted work row must be this command. Its sequence equals the
        // new revision, and its role is derived from the action.
        var last = work.Events[^1];
        if (last is null ||
            last.Sequence != state.Revision ||
            last.SessionId != command.SessionId ||
            last.Action != command.Action ||
            last.Text != command.Text ||
            last.Role != SimulationTrackWorkProtocol.Role(command.Action) ||
            (operatorId.HasValue && last.OperatorId != operatorId.Value))
        {
            return false;
        }
        // A claim raises the assignment generation by one: a command generation of 3 expects 4.
        // Other actions keep the command's generation, and a null generation counts as 0. The work
        // row must carry the same generation as its last event.
        long? generation = command.Action == "claim"
            ? command.AssignmentGeneration + 1
            : command.AssignmentGeneration.GetValueOrDefault();
        if (last.AssignmentGeneration != generation ||
            work.AssignmentGeneration != last.AssignmentGeneration)
        {
            return false;
        }

        var resolved = operatorId ?? last.OperatorId;
        // Each action must leave the work in its matching status. Operator-holding actions must
        // keep the resolved operator and have every work block listed as protected. Unknown
        // actions fail.
        return command.Action switch
        {
            "request" =>
                work.Status == "requested" &&
                !work.AssignedOperatorId.HasValue &&
                work.BlockIds.SequenceEqual(command.BlockIds) &&
                work.Description == command.Text,
            "claim" => work.AssignedOperatorId == resolved,
            "release-assignment" => !work.AssignedOperatorId.HasValue,
            "protect" =>
                work.Status == "protected" &&
                work.AssignedOperatorId == resolved &&
                work.BlockIds.All(id => state.ProtectedBlockIds.Contains(id)),
            "start" =>
                work.Status == "working" &&
                work.AssignedOperatorId == resolved &&
                work.BlockIds.All(id => state.ProtectedBlockIds.Contains(id)),
            "report-clear" =>
                work.Status == "clear-reported" &&
                work.AssignedOperatorId == resolved &&
                work.BlockIds.All(id => state.ProtectedBlockIds.Contains(id)),
            "release-protection" =>
                work.Status == "released" &&
                !work.AssignedOperatorId.HasValue,
            "cancel" =>
                work.Status == "cancelled" &&
                !work.AssignedOperatorId.HasValue,
            _ => false
        };
    }
}
