/*
 * Backs a simulation session's dispatcher staffing and dispatcher desk. Staffing commands assign,
 * release or take over an NPC Dispatcher, and desk commands send, reply to or close human requests
 * tied to an Engineer job. Both entry points first run on the UI thread, re-check the matching
 * Can* predicate, and build a SimulationOperationsCommand carrying the session's current
 * operations revision. They then hand the send to BeginCommand. ApplyStaffing and
 * ApplyDispatcherDesk rebuild the choice collections from a new snapshot while trying to keep the
 * user's selection, and NotifyStaffing and NotifyDispatcherDesk refresh every derived property and
 * each command's CanExecute.
 */
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel :
    ObservableObject,
    IAsyncDisposable
{
    /// <summary>Gets the DispatcherStaffingStatus value or view-model input state.</summary>
    public string DispatcherStaffingStatus {
        get {
            // The checks run in order: observation state, then missing crew evidence, then
            // assignment state, and only then the reason code or the candidate list.
            if (!observed || !ScopeCurrent) return
                "Staffing observation unavailable. Refresh to reconcile.";
            if (DispatcherStaffing is null)
                return "Dispatcher crew evidence is unavailable for this session.";
            var assignment = DispatcherStaffing.Assignment;
            // AssignmentRequired is tested before the plain non-null case because an inactive
            // saved assignment is still a non-null Assignment.
            if (assignment?.AssignmentRequired == true)
                return "This saved assignment is not active. Choose a Dispatcher and assign again for this session.";
            if (assignment is not null)
                return "Assigned to this session. Radio and automatic dispatch are not available yet.";
            // Without an assignment, a null reason distinguishes an empty candidate list from a
            // choosable one; any reason code is worded by ExplainStaffing.
            var reason = DispatcherStaffing.Reason;
            return reason is null
                ? DispatcherStaffing.Candidates.Length == 0
                    ? "No Dispatcher candidates are available in the current crew evidence."
                    : "Review the available crew and choose a Dispatcher for this session."
                : ExplainStaffing(reason);
        }
    }
    /// <summary>Gets the SelectedDispatcherAvailability value or view-model input state.</summary>
    public string SelectedDispatcherAvailability => SelectedDispatcher is null
        ? "Choose a Dispatcher candidate to review availability."
        : SelectedDispatcher.Available
            ? "Available for this session. Radio and automatic dispatch are not available yet."
            : ExplainStaffing(SelectedDispatcher.Candidate.Reason);
    /// <summary>Gets a value indicating whether CanAssignDispatcher is enabled.</summary>
    public bool CanAssignDispatcher {
        get {
            var assignment = DispatcherStaffing?.Assignment;
            // Assigning is allowed only when no active assignment exists (none, or one marked
            // AssignmentRequired). The selected choice must also be available and still present in
            // DispatcherChoices, which ApplyStaffing replaces on every snapshot.
            return CanControlOperations && DispatcherStaffing is not null &&
                (assignment is null || assignment.AssignmentRequired) &&
                SelectedDispatcher is { Available: true } selected &&
                DispatcherChoices.Contains(selected);
        }
    }
    /// <summary>Gets a value indicating whether CanReleaseDispatcher is enabled.</summary>
    public bool CanReleaseDispatcher {
        get {
            var assignment = DispatcherStaffing?.Assignment;
            // Releasing needs an active assignment, meaning one that is not marked
            // AssignmentRequired.
            return CanControlOperations && assignment is not null &&
                !assignment.AssignmentRequired;
        }
    }
    /// <summary>Gets a value indicating whether CanTakeOverDispatcher is enabled.</summary>
    public bool CanTakeOverDispatcher =>
        CanControlOperations && HasDispatcherAssignment;
    /// <summary>Gets the TakeOverDispatcherCommand value or view-model input state.</summary>
    public AsyncRelayCommand TakeOverDispatcherCommand { get; private set; }
    /// <summary>Gets the AssignDispatcherCommand value or view-model input state.</summary>
    public AsyncRelayCommand AssignDispatcherCommand { get; private set; }
    /// <summary>Gets the ReleaseDispatcherCommand value or view-model input state.</summary>
    public AsyncRelayCommand ReleaseDispatcherCommand { get; private set; }

    private void InitializeStaffing() {
        // Take-over reuses the release path (assign false) but sends its own action name. Each
        // CanExecute delegate re-reads a property, so it only refreshes when NotifyStaffing calls
        // NotifyCanExecuteChanged.
        TakeOverDispatcherCommand = new(
            () => DispatcherStaffingAsync(false, true),
            () => CanTakeOverDispatcher);
        AssignDispatcherCommand = new(
            () => DispatcherStaffingAsync(true), () => CanAssignDispatcher);
        ReleaseDispatcherCommand = new(
            () => DispatcherStaffingAsync(false), () => CanReleaseDispatcher);
    }

    /// <summary>Handles dispatcher staffing.</summary>
    public Task DispatcherStaffingAsync(
        bool assign, bool takeover = false) {
        // Throws when called off the UI thread, because the view-model state read below is only
        // touched there.
        Dispatcher.UIThread.VerifyAccess();
        // The takeover flag is checked before assign, so takeover with assign true would still be
        // gated by CanTakeOverDispatcher. A disallowed call returns a completed task without
        // sending anything.
        if (takeover ? !CanTakeOverDispatcher :
            assign ? !CanAssignDispatcher : !CanReleaseDispatcher) {
            return Task.CompletedTask;
        }
        // CanAssignDispatcher has already ensured SelectedDispatcher is non-null when assign is
        // true.
        SimulationDispatcherCandidate candidate =
            assign ? SelectedDispatcher.Candidate : null;
        // Assign mints a fresh Guid as the new assignment id. Release and take-over send the
        // existing AssignmentId, so the response can be matched to that same assignment. Persona
        // and era are set only for assign.
        var intent = new SimulationOperationsCommand(
            session.SessionId, session.Operations.Revision,
            takeover ? "take-over-dispatcher" :
            assign ? "assign-dispatcher" :
            "release-dispatcher",
            assign ? Guid.NewGuid() :
            DispatcherStaffing.Assignment.AssignmentId,
            null, null, null, candidate?.PersonaId, candidate?.Era, null, null);
        // The backing field is set without a change notification.
        dispatcherStaffingMessage =
            "Waiting for the staffing action to be acknowledged and saved.";
        return BeginCommand(async () => {
            SimulationSessionResult result;
            try {
                // If the send throws and the session is still the same one, the message says the
                // outcome is unknown. The exception is then rethrown so BeginCommand still sees
                // the failure.
                result = await client.SendSimulationOperationsAsync(intent);
            } catch {
                if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId) {
                    dispatcherStaffingMessage =
                        "The staffing action's outcome is unknown. Refresh before choosing again.";
                }
                throw;
            }

            // Because && binds tighter than ||, the response is rejected when the returned session
            // has a different id, or when it claims success without matching the intent. Success
            // must come with the same account, Revision and SavedRevision both above the expected
            // revision, and a dispatcher block. Assign requires an active assignment with the same
            // id, persona, template and era. Release and take-over require an assignment marked
            // AssignmentRequired with the same id. For example, expected revision 7 passes with
            // 8/8 and fails with 8/7.
            if (result.Session is { } returned &&
                returned.SessionId != intent.SessionId ||
                result.Success && !(result.Account == Context.Account &&
                result.Session?.Operations is { } returnedOps &&
                returnedOps.Revision > intent.ExpectedRevision &&
                returnedOps.SavedRevision > intent.ExpectedRevision &&
                returnedOps.Dispatcher is { } returnedDispatcher && (
                    assign
                        ? returnedDispatcher.Assignment is { AssignmentRequired: false } returnedAssignment &&
                            returnedAssignment.AssignmentId == intent.JobId &&
                            returnedAssignment.PersonaId == intent.NpcPersonaId &&
                            returnedAssignment.TemplateId == candidate?.TemplateId &&
                            returnedAssignment.Era == intent.NpcEra
                        : returnedDispatcher.Assignment is { AssignmentRequired: true } releasedAssignment &&
                            releasedAssignment.AssignmentId == intent.JobId))) {
                // The replacement result carries no session, so the rejected payload is not passed
                // on, and it gets the code that ExplainStaffing words as unverifiable.
                result = new(false, result.Account, null,
                    "simulation_payload_invalid");
            }

            // The message is only updated if the view-model still shows the session the command
            // was sent for.
            if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId) {
                dispatcherStaffingMessage = result.Success
                    ? assign ? "Dispatcher assignment saved locally. Radio and automatic dispatch are not available yet."
                    : takeover ? "Dispatcher control handed to you and saved locally. Existing signal holds stay in place until you release them."
                    : "Dispatcher released. The staffing change is saved locally."
                    : ExplainStaffing(result.ErrorMessage);
            }
            // The possibly rewritten result is what BeginCommand receives.
            return result;
        }, intent.SessionId, false);
    }

    /// <summary>
    /// Rebuilds the candidate choices from a staffing snapshot. For a new session it first clears
    /// the selection and message, so nothing from the old session can be reselected.
    /// </summary>
    private void ApplyStaffing(
        SimulationDispatcherStaffing next, bool newSession) {
        if (newSession) {
            selectedDispatcher = null;
            dispatcherStaffingMessage = "";
        }
        SimulationDispatcherCandidate previous = selectedDispatcher?.Candidate;
        // Null staffing and a default Candidates array both yield an empty list, because a null
        // next makes the comparison null != false, which is true.
        Replace(DispatcherChoices, next?.Candidates.IsDefault != false
                ? Array.Empty<SimulationDispatcherChoice>()
                : next.Candidates.Select(row => new SimulationDispatcherChoice(row)).ToArray());
        // Reselection matches the previous candidate by PersonaId and Era, because the choice
        // objects are new. Otherwise it takes the first available choice, then the first choice,
        // else null. For example, if the previous pick is now unavailable it stays selected, since
        // only identity is compared.
        var choice = DispatcherChoices.FirstOrDefault(row =>
                previous is not null && row.Candidate.PersonaId == previous.PersonaId &&
                row.Candidate.Era == previous.Era)
            ?? DispatcherChoices.FirstOrDefault(row => row.Available)
            ?? DispatcherChoices.FirstOrDefault();
        // The backing field is set directly, so the change notification is raised here, and only
        // when the choice differs.
        if (!Equals(selectedDispatcher, choice)) {
            selectedDispatcher = choice;
            OnPropertyChanged(nameof(SelectedDispatcher));
        }
    }

    /// <summary>
    /// Raises every staffing property derived from staffing state and the selection, then
    /// re-evaluates the three staffing commands.
    /// </summary>
    private void NotifyStaffing() {
        foreach (string property in new[] {
                nameof(HasDispatcherChoices),
                nameof(HasDispatcherAssignment),
                nameof(DispatcherStaffingMessage),
                nameof(DispatcherAssignmentText),
                nameof(DispatcherStaffingStatus),
                nameof(SelectedDispatcherAvailability),
                nameof(CanAssignDispatcher),
                nameof(CanReleaseDispatcher),
                nameof(CanTakeOverDispatcher)
            })
            OnPropertyChanged(property);
        AssignDispatcherCommand.NotifyCanExecuteChanged();
        ReleaseDispatcherCommand.NotifyCanExecuteChanged();
        TakeOverDispatcherCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Maps response reason codes to user text. A null or unknown code falls through to the generic
    /// refresh message, and the three uncertain-outcome codes share the same wording as a failed
    /// send.
    /// </summary>
    internal static string ExplainStaffing(string reason) => reason switch {
        "simulation_dispatcher_service_required" =>
            "Radio and automatic dispatch are not available yet.",
        "simulation_dispatcher_assignment_required" =>
            "Choose a Dispatcher for this session.",
        "simulation_dispatcher_crew_required" =>
            "This organization has no Dispatcher crew to choose from.",
        "organization_npc_crew_source_unavailable" =>
            "Crew information is unavailable for this layout.",
        "npc_crew_persona_unavailable" =>
            "This crew member is unavailable for assignment.",
        "npc_crew_persona_already_assigned" =>
            "This crew member already has an assignment in the imported crew roster.",
        "npc_crew_compatible_seat_missing" =>
            "This crew member has no matching Dispatcher job.",
        "npc_crew_compatible_seat_ambiguous" =>
            "This crew member has multiple matching Dispatcher jobs. Review the crew setup.",
        "npc_crew_history_completed" =>
            "This crew roster belongs to a completed session. Select a current crew roster.",
        "simulation_payload_invalid" =>
            "The staffing response could not be verified. Refresh before choosing again.",
        "simulation_operations_changed" =>
            "Session work changed before this staffing action arrived. Refresh and choose again.",
        "simulation_outcome_uncertain" or
        "account_disconnected" or
        "simulation_unavailable" =>
            "The staffing action's outcome is unknown. Refresh before choosing again.",
        "organization_npc_crew_refresh_required" =>
            "This import needs its authenticated crew evidence refreshed before a Dispatcher can be selected.",
        _ => "This Dispatcher selection is unavailable. Refresh the session and review its crew evidence."
    };
    /// <summary>Provides dispatcher request choices.</summary>
    public ObservableCollection<SimulationDispatcherRequestChoice> DispatcherRequests {
        // Rebuilt from each snapshot by ApplyDispatcherDesk.
        get;
    } = new();
    /// <summary>Gets or sets the selected dispatcher request.</summary>
    public SimulationDispatcherRequestChoice SelectedDispatcherRequest {
        get => selectedDispatcherRequest;
        set {
            // SetProperty reports true only on an actual change. The desk is then refreshed so the
            // reply draft, transcript and availability switch to the new request.
            if (SetProperty(ref selectedDispatcherRequest, value)) NotifyDispatcherDesk();
        }
    }
    /// <summary>Gets or sets the composer text for a selected Engineer job. Drafts are keyed by job.</summary>
    public string DispatcherRequestText {
        get {
            // Request drafts are keyed by the selected Engineer job's JobId, so each job keeps its
            // own unsent text. Without a job or a draft the text is empty.
            var job = SelectedEngineerJob;
            return job is not null && dispatcherRequestDrafts.TryGetValue(
                job.JobId, out var text) ? text : "";
        }
        set {
            var job = SelectedEngineerJob;
            // Input is dropped when no job is selected, and an identical value skips the
            // notification.
            if (job is null || value == DispatcherRequestText) return;
            // Text over 240 characters is not stored. The notification still fires, so a bound
            // control reads back the previous draft.
            SetDispatcherDraft(dispatcherRequestDrafts, job.JobId, value);
            NotifyDispatcherDesk();
        }
    }
    /// <summary>Gets or sets the unsent reply text for one conversation. Drafts are never transferred between conversations.</summary>
    public string DispatcherReplyText {
        // Reply drafts are keyed by RequestId in a separate dictionary from request drafts.
        get {
            var choice = SelectedDispatcherRequest;
            return choice is not null && dispatcherReplyDrafts.TryGetValue(
                choice.Request.RequestId, out var text) ? text : "";
        }
        set {
            var choice = SelectedDispatcherRequest;
            // Same rules as the request composer: no selection ignores the input, and values over
            // 240 characters leave the old draft in place.
            if (choice is null || value == DispatcherReplyText) return;
            SetDispatcherDraft(dispatcherReplyDrafts, choice.Request.RequestId, value);
            NotifyDispatcherDesk();
        }
    }
    /// <summary>Gets a value indicating whether HasDispatcherRequests is enabled.</summary>
    public bool HasDispatcherRequests => DispatcherRequests.Count > 0;
    /// <summary>Gets a value indicating whether HasSelectedDispatcherRequest is enabled.</summary>
    public bool HasSelectedDispatcherRequest => SelectedDispatcherRequest is not null;
    /// <summary>Gets the DispatcherDeskMessage value or view-model input state.</summary>
    public string DispatcherDeskMessage => dispatcherDeskMessage;
    /// <summary>Gets the DispatcherRequestJobText value or view-model input state.</summary>
    public string DispatcherRequestJobText =>
        $"Request for: {EngineerJobTitle}";
    /// <summary>Gets the DispatcherRequestContext value or view-model input state.</summary>
    public string DispatcherRequestContext => SelectedDispatcherRequest?.Title ??
        "Choose a saved request to read its human messages.";
    /// <summary>Gets the DispatcherDeskStatus value or view-model input state.</summary>
    public string DispatcherDeskStatus {
        get {
            // An active NPC assignment blocks human replies, which CanReplyDispatcher also
            // enforces.
            if (!observed || !ScopeCurrent) return "Request observation unavailable. Refresh to reconcile.";
            var assignment = DispatcherStaffing?.Assignment;
            return assignment is { AssignmentRequired: false }
                ? "A Dispatcher NPC is assigned. Use Take over Dispatcher in Dispatcher staffing before replying as a human."
                : "Human reply desk is available. Request text does not provide movement clearance.";
        }
    }
    /// <summary>Gets the DispatcherRequestAvailability value or view-model input state.</summary>
    public string DispatcherRequestAvailability {
        get {
            var job = SelectedEngineerJob;
            if (job is null) return "Choose an Engineer job before writing a request.";
            // 32 is the cap on saved requests per session, matching the check in
            // CanRequestDispatcher.
            return OwnsDispatcherRequestJob
                ? DispatcherRequests.Count < 32
                    ? "Send a message for the selected Engineer job. Its train and job stay attached to the saved conversation."
                    : "This session's request history is full. Existing requests remain available."
                : "Take the selected Engineer job before sending its request.";
        }
    }
    /// <summary>Gets the DispatcherReplyAvailability value or view-model input state.</summary>
    public string DispatcherReplyAvailability {
        get {
            var choice = SelectedDispatcherRequest;
            if (choice is null) return "";
            // A closed request takes priority. Otherwise replies are allowed below 15 messages,
            // matching CanReplyDispatcher, while closing stays possible.
            return choice.Request.Status == "closed"
                ? "This request is closed. Its complete transcript is retained."
                : choice.Request.Messages.Length < 15
                    ? "Reply as a human operator, or explicitly close the request when finished. Closing does not complete the job or change its route."
                    : "This conversation has reached its reply limit. You can still explicitly close it.";
        }
    }
    /// <summary>Gets the DispatcherTranscript value or view-model input state.</summary>
    public string[] DispatcherTranscript {
        get {
            var choice = SelectedDispatcherRequest;
            // A default Messages array yields an empty transcript. Other operators and sessions
            // are shown by the first 8 hex digits of the Guid's "N" form, for example 3f2a9c01.
            // The tick uses invariant culture so digits don't depend on locale.
            return choice?.Request?.Messages.IsDefault == false
                ? choice.Request.Messages.Select(message =>
                        $"{(message.Kind == "request" ? "Request" : message.Kind == "reply" ? "Human reply" : "Closed")} · {(message.OperatorId == Context.Account.UserId ? "You" : "Operator " + message.OperatorId.ToString("N")[..8])}" +
                        $" · {(message.SessionId == session?.SessionId ? "Current session" : "Session " + message.SessionId.ToString("N")[..8])}" +
                        $" · Tick {message.Tick.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {message.Text}")
                    .ToArray()
                : Array.Empty<string>();
        }
    }
    private bool OwnsDispatcherRequestJob {
        get {
            var job = SelectedEngineerJob;
            // The job must still be in EngineerJobs, not completed or cancelled, actively assigned
            // with a generation above 0, and held by the current account's user.
            return job is not null && EngineerJobs.Contains(job) &&
                job.Stage is not "completed" and not "cancelled" &&
                !job.AssignmentRequired && job.AssignmentGeneration > 0 &&
                job.AssignedOperatorId is { } operatorId &&
                operatorId == Context.Account.UserId;
        }
    }
    /// <summary>
    /// The request must be open, still present in the current list, and hold at least one message.
    /// </summary>
    private bool CurrentOpenDispatcherRequest =>
        SelectedDispatcherRequest is { Request.Status: "open" } choice &&
        DispatcherRequests.Contains(choice) && !choice.Request.Messages.IsDefaultOrEmpty;
    /// <summary>Gets a value indicating whether CanRequestDispatcher is enabled.</summary>
    public bool CanRequestDispatcher =>
        CanControlOperations && OwnsDispatcherRequestJob &&
        DispatcherRequests.Count < 32 &&
        ValidEngineerText(DispatcherRequestText);
    /// <summary>Gets a value indicating whether CanReplyDispatcher is enabled.</summary>
    public bool CanReplyDispatcher =>
        CanControlOperations && CurrentOpenDispatcherRequest &&
        DispatcherStaffing?.Assignment is not { AssignmentRequired: false } &&
        SelectedDispatcherRequest.Request.Messages.Length < 15 &&
        ValidEngineerText(DispatcherReplyText);
    /// <summary>Gets a value indicating whether CanCloseDispatcherRequest is enabled.</summary>
    public bool CanCloseDispatcherRequest =>
        CanControlOperations && CurrentOpenDispatcherRequest;
    /// <summary>Exposes the request command.</summary>
    public AsyncRelayCommand RequestDispatcherCommand { get; private set; }
    /// <summary>Exposes the reply command.</summary>
    public AsyncRelayCommand ReplyDispatcherCommand { get; private set; }
    /// <summary>Exposes the close command.</summary>
    public AsyncRelayCommand CloseDispatcherRequestCommand { get; private set; }
    /// <summary>
    /// Each desk command routes its action name through DispatcherDeskAsync and is gated by the
    /// matching Can* property.
    /// </summary>
    private void InitializeDispatcherDesk() {
        RequestDispatcherCommand = new(() => DispatcherDeskAsync(
            "request-dispatcher"), () => CanRequestDispatcher);
        ReplyDispatcherCommand = new(() => DispatcherDeskAsync(
            "reply-dispatcher"), () => CanReplyDispatcher);
        CloseDispatcherRequestCommand = new(() => DispatcherDeskAsync(
            "close-dispatcher-request"), () => CanCloseDispatcherRequest);
    }

    private static void SetDispatcherDraft(
        Dictionary<Guid, string> drafts, Guid id, string value) {
        // An empty value deletes the draft. Values longer than 240 characters are ignored, so the
        // existing draft is kept.
        if (string.IsNullOrEmpty(value)) drafts.Remove(id); else if (value.Length <=
            240) drafts[id] = value;
    }

    /// <summary>Handles the DispatcherDeskAsync operation.</summary>
    public Task DispatcherDeskAsync(string action) {
        Dispatcher.UIThread.VerifyAccess();
        // Any unknown action name is treated as disallowed and becomes a no-op.
        if (action switch {
                "request-dispatcher" => !CanRequestDispatcher,
                "reply-dispatcher" => !CanReplyDispatcher,
                "close-dispatcher-request" => !CanCloseDispatcherRequest,
                _ => true }) return Task.CompletedTask;
        var requesting = action == "request-dispatcher";
        // A reply or close uses the selected request's job, train and request id. A new request
        // takes the job and train from the selected Engineer job and gets a fresh Guid.
        var previous = requesting ? null : SelectedDispatcherRequest.Request;
        var trainId = requesting ? SelectedEngineerJob.TrainId : previous.TrainId;
        // Request and reply text is trimmed before sending. A close sends no text.
        var intent = new SimulationOperationsCommand(session.SessionId,
            session.Operations.Revision, action,
            requesting ? SelectedEngineerJob.JobId : previous.JobId,
            null, null,
            requesting ? DispatcherRequestText.Trim() :
                action == "reply-dispatcher" ? DispatcherReplyText.Trim() : null,
            null, null,
            requesting ? Guid.NewGuid() : previous.RequestId,
            null);
        // Set without a notification.
        dispatcherDeskMessage = "Waiting for the human message to be acknowledged and saved.";
        // The send checks the acknowledgement against the stored request and words the outcome.
        return BeginCommand(() => SendDispatcherDeskAsync(intent, action, requesting, trainId), intent.SessionId, false);
    }

    private void ApplyDispatcherDesk(
        SimulationOperationsSnapshot next, bool newSession) {
        // On a new session, selection, pending acknowledgement, message and both draft
        // dictionaries are cleared, so no draft follows into another session.
        if (newSession) {
            selectedDispatcherRequest = null;
            acknowledgedDispatcherRequestId = null;
            dispatcherDeskMessage = "";
            dispatcherRequestDrafts.Clear();
            dispatcherReplyDrafts.Clear();
        }
        // A pending acknowledged request id wins over the current selection and is consumed once.
        var selectedRequestId = acknowledgedDispatcherRequestId ??
            selectedDispatcherRequest?.Request.RequestId;
        acknowledgedDispatcherRequestId = null;
        // Each title combines status, the job's schedule name (or "Saved job") and the train name,
        // or "Saved train" plus the first 8 hex digits of its id when the train is not in Trains.
        Replace(DispatcherRequests, next?.DispatcherRequests.IsDefault != false
            ? Array.Empty<SimulationDispatcherRequestChoice>()
            : next.DispatcherRequests.Select(request => new SimulationDispatcherRequestChoice(request,
                $"{(request.Status == "closed" ? "Closed" : "Open")} · " +
                $"{EngineerJobs.FirstOrDefault(job => job.JobId == request.JobId)?.ScheduleName ?? "Saved job"} · " +
                $"{Trains.FirstOrDefault(train => train.TrainId == request.TrainId)?.Name ?? $"Saved train {request.TrainId.ToString("N")[..8]}"}"))
            .ToArray());
        // Reselection by RequestId, then the first open request, then the first request, else
        // null.
        selectedDispatcherRequest = DispatcherRequests.FirstOrDefault(row =>
                selectedRequestId is { } id && row.Request.RequestId == id)
            ?? DispatcherRequests.FirstOrDefault(row => row.Request.Status == "open")
            ?? DispatcherRequests.FirstOrDefault();
        // Raised unconditionally because the backing field was assigned directly.
        OnPropertyChanged(nameof(SelectedDispatcherRequest));
    }

    /// <summary>
    /// Raises every desk property derived from the drafts, selection and request list, then
    /// re-evaluates the three desk commands.
    /// </summary>
    private void NotifyDispatcherDesk() {
        foreach (var name in new[] { nameof(DispatcherRequestText), nameof(DispatcherReplyText),
            nameof(HasDispatcherRequests), nameof(HasSelectedDispatcherRequest), nameof(DispatcherDeskMessage),
            nameof(DispatcherRequestJobText), nameof(DispatcherRequestContext), nameof(DispatcherDeskStatus),
            nameof(DispatcherRequestAvailability), nameof(DispatcherReplyAvailability), nameof(DispatcherTranscript),
            nameof(CanRequestDispatcher), nameof(CanReplyDispatcher), nameof(CanCloseDispatcherRequest)})
            OnPropertyChanged(name);
        RequestDispatcherCommand.NotifyCanExecuteChanged();
        ReplyDispatcherCommand.NotifyCanExecuteChanged();
        CloseDispatcherRequestCommand.NotifyCanExecuteChanged();
    }
}
