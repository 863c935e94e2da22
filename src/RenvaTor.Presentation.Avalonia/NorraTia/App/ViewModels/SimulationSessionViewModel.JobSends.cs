/*
 * Sends job, conductor and dispatcher-desk commands through the client and checks each response
 * against the command before passing it on. A response whose snapshot belongs to another session,
 * or whose success is not borne out by the returned operations, is replaced by a failure that
 * keeps only the account and the code "simulation_payload_invalid". The engineer and dispatcher
 * senders then set a user-facing message and drop drafts whose trimmed text matches what was sent.
 * They do this only while the view model is not disposed, its scope is current and the same
 * session is still shown. If the client throws, they note that the outcome is unknown and rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel :
    ObservableObject,
    IAsyncDisposable
{
    /// <summary>
    /// When creating is true, the job row must also carry the command's train and schedule. The
    /// action value selects the success message.
    /// </summary>
    private async Task<SimulationSessionResult> SendEngineerOperationsAsync(
        SimulationOperationsCommand intent,
        string action,
        bool creating)
    {
        SimulationSessionResult result;
        try
        {
            result = await client.SendSimulationOperationsAsync(intent);
        }
        catch
        {
            // Only the session still on screen gets the message, so a late failure from a session
            // the user has left stays silent.
            if (!disposed &&
                ScopeCurrent &&
                session?.SessionId == intent.SessionId)
            {
                operationsMessage =
                    "The job action's outcome is unknown. Refresh the train sheet before choosing again.";
            }
            throw;
        }

        var snapshot = result.Session;
        // Because && binds tighter than ||, this reads as a snapshot from another session, or a
        // claimed success that fails the checks. A success must raise both Revision and
        // SavedRevision above ExpectedRevision: with an expected revision of 4, both must be at
        // least 5, and the job row must be present. Failures from the same session pass through
        // unchanged.
        if (snapshot is not null &&
            snapshot.SessionId != intent.SessionId ||
            result.Success &&
            (snapshot?.Operations is not { } operations ||
             operations.Revision <= intent.ExpectedRevision ||
             operations.SavedRevision <= intent.ExpectedRevision ||
             !operations.Jobs.Any(row => row.JobId == intent.JobId &&
                 (!creating || (row.TrainId == intent.TrainId &&
                     row.ScheduleId == intent.ScheduleId)))))
        {
            // Never echo a stranger's message, authority ID, or payload.
            result = new SimulationSessionResult(
                false,
                result.Account,
                null,
                "simulation_payload_invalid");
        }

        if (!disposed &&
            ScopeCurrent &&
            session?.SessionId == intent.SessionId)
        {
            // An action not listed falls to the note message. Failures are worded by
            // ExplainOperations.
            operationsMessage = result.Success
                ? action switch
                {
                    "create" => "Job prepared. Review its briefing and take the job when ready.",
                    "claim" => "Assignment accepted. Select this train and use its throttle controls.",
                    "release" => "Handoff accepted. The job and its recorded progress are retained.",
                    "arrive" => "Arrival acknowledged from the train's stopped position.",
                    "continue" => "Next departure accepted. Apply throttle when its route permits movement.",
                    "complete" => "Job completion acknowledged and saved locally.",
                    "cancel" => "Job cancellation acknowledged. Recorded work is retained.",
                    _ => "Note recorded and saved locally."
                }
                : ExplainOperations(result.ErrorMessage);
            // The briefing is cleared only if the field still holds exactly the sent text after
            // trimming and the same itinerary and train are selected. Anything typed while the
            // request was in flight is kept.
            if (result.Success &&
                creating &&
                EngineerBriefing.Trim() == intent.Text &&
                EngineerItinerary?.ScheduleId == intent.ScheduleId &&
                EngineerTrain?.TrainId == intent.TrainId)
            {
                // The backing field is written directly, so the property change is raised by hand
                // on the next line.
                engineerBriefing = "";
                OnPropertyChanged(nameof(EngineerBriefing));
            }
            if (result.Success &&
                action == "note" &&
                engineerNoteDrafts.TryGetValue(intent.JobId, out var current) &&
                current.Trim() == intent.Text)
            {
                // The draft is dropped whatever is selected. The visible note box is cleared only
                // when that job is the selected one.
                engineerNoteDrafts.Remove(intent.JobId);
                if (SelectedEngineerJob?.JobId == intent.JobId)
                {
                    engineerNote = "";
                    OnPropertyChanged(nameof(EngineerNote));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike the other senders, a client exception propagates without setting any message. A
    /// success also requires the returned account to equal Context.Account.
    /// </summary>
    private async Task<SimulationSessionResult> SendConductorAsync(
        SimulationOperationsCommand intent,
        SimulationConductorJobObservation? previous)
    {
        var response = await client.SendSimulationOperationsAsync(intent);
        var snapshot = response.Session;
        if (snapshot is not null &&
            snapshot.SessionId != intent.SessionId ||
            response.Success &&
            (response.Account != Context.Account ||
             snapshot is null ||
             !SimulationStationPassengerValidation.MatchesAcknowledgement(
                 snapshot,
                 intent,
                 Context.Account.UserId,
                 previous)))
            response = new SimulationSessionResult(
                false,
                response.Account,
                null,
                "simulation_payload_invalid");
        return response;
    }

    private async Task<SimulationSessionResult> SendDispatcherDeskAsync(
        SimulationOperationsCommand intent,
        string action,
        bool requesting,
        Guid trainId)
    {
        // Captured before the await, so changing the selection during the send does not change
        // what the acknowledgement is checked against. A new request has no previous one.
        SimulationDispatcherRequest? previous = requesting
            ? null
            : SelectedDispatcherRequest?.Request;
        SimulationSessionResult result;
        try
        {
            result = await client.SendSimulationOperationsAsync(intent);
        }
        catch
        {
            if (!disposed && ScopeCurrent &&
                session?.SessionId == intent.SessionId)
                dispatcherDeskMessage =
                    "The message outcome is unknown. Refresh the saved transcript before choosing again.";
            throw;
        }
        var snapshot = result.Session;
        // Beyond the acknowledgement check, a success needs a request row with the command's
        // request ID on the given train.
        if (snapshot is not null &&
            snapshot.SessionId != intent.SessionId ||
            result.Success &&
            (result.Account != Context.Account ||
             snapshot is null ||
             !SimulationDispatcherRequestValidation
                 .MatchesAcknowledgement(
                     snapshot,
                     intent,
                     Context.Account.UserId,
                     previous) ||
             !snapshot.Operations.DispatcherRequests.Any(row =>
                 row.RequestId == intent.DispatcherRequestId &&
                 row.TrainId == trainId)))
            result = new SimulationSessionResult(
                false,
                result.Account,
                null,
                "simulation_payload_invalid");
        if (!disposed && ScopeCurrent &&
            session?.SessionId == intent.SessionId)
        {
            dispatcherDeskMessage = result.Success
                ? action switch
                {
                    "request-dispatcher" =>
                        "Human request saved locally. Select it below to read and respond.",
                    "reply-dispatcher" =>
                        "Human reply saved locally. The request remains open.",
                    _ =>
                        "Request explicitly closed and saved locally. Its transcript is retained."
                }
                : ExplainDispatcherDesk(result.ErrorMessage);
            if (result.Success)
            {
                acknowledgedDispatcherRequestId =
                    intent.DispatcherRequestId;
                // New-request drafts are keyed by job ID, and reply or close drafts by request ID.
                // That path reads DispatcherRequestId.Value, so those commands must carry an ID.
                var drafts = requesting
                    ? dispatcherRequestDrafts
                    : dispatcherReplyDrafts;
                Guid key = requesting
                    ? intent.JobId
                    : intent.DispatcherRequestId!.Value;
                // A command with no text, such as a close, leaves every draft in place.
                if (intent.Text is not null &&
                    drafts.TryGetValue(key, out var current) &&
                    current.Trim() == intent.Text)
                    drafts.Remove(key);
            }
        }
        return result;
    }
}
