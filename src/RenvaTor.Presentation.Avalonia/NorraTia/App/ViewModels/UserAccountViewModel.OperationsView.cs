/*
 * Backs the operations screen of a running physical control. It turns the operations snapshot into
 * status texts, choice lists and editor state, and it turns user actions into job commands for the
 * dispatcher desk, engineer, hostler, yardmaster and conductor roles. Every job action is built by
 * OperationsCommand, which pins the operating session and its revision. It then passes through
 * SendOperationsCommandAsync into SendPhysicalOperationsViewAsync, which validates the request,
 * marks the view busy and hands the exchange the snapshot it was built from. The selected engineer
 * job drives the yardmaster, conductor and trip texts, and each input setter re-queries the
 * commands that depend on it. NotifyOperationsView and NotifyOperationsViewCommands refresh the
 * screen after exchanges and selection changes.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What the operations screen (PhysicalOperationsView) reads beyond the start and read commands of
/// .Operations: the session's status and save, its end, the dispatcher desk, engineer job
/// preparation and work, the hostler, yardmaster and conductor jobs, and the crew packet. Every
/// job action is one command of the operations exchange (physical-operations/command), checked by
/// PhysicalOperationsValidation against the snapshot it was built from before it is adopted.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Outcome text for the session end and for the dispatcher, engineer and conductor actions.
    /// SendPhysicalOperationsViewAsync writes it through its default report callback, and null
    /// means no message is shown.
    /// </summary>
    private string? physicalOperationsViewMessage;
    /// <summary>
    /// Hostler actions report into this field instead of the shared message, so their outcome
    /// appears beside the hostler section.
    /// </summary>
    private string? physicalHostlerMessage;
    /// <summary>
    /// Yardmaster sends, stock reads and editor edits write their outcome or guidance here. Null
    /// reads as empty text through PhysicalYardmasterMessage.
    /// </summary>
    private string? physicalYardmasterMessage;

    // ---- Session status, save and end ----

    public bool IsPhysicalOperationsVisible => HasPhysicalControl;

    /// <summary>The operations snapshot read for the running control on this backend.</summary>
    private PhysicalOperationsSnapshot? ShownPhysicalOperations =>
        physicalOperationsObserved && physicalOperations is { } operations && physicalOperationsHost == observation.RuntimeInstanceId
        && HasPhysicalControl && operations.Control.SessionId == physicalControl!.SessionId
            ? operations
            : null;

    /// <summary>
    /// ShownPhysicalOperations is null unless the snapshot was observed on the current runtime
    /// instance and belongs to the running control's session, so a snapshot left over from another
    /// host or session reads as not read. The profile then picks the label: OperatingSession,
    /// Arcade, or anything else. For example, profile Arcade, status active, revision 12 and no
    /// reason gives "Pickup session active · revision 12".
    /// </summary>
    public string PhysicalOperationsStatusText => ShownPhysicalOperations is not { } operations
        ? "Operations have not been read for this control."
        : (operations.Profile == "OperatingSession" ? "Operating session" : operations.Profile == "Arcade" ? "Pickup session" : "Operations")
            + " " + operations.Status + " · revision " + operations.Revision.ToString(CultureInfo.InvariantCulture)
            + (string.IsNullOrWhiteSpace(operations.Reason) ? "" : ": " + ControlReason(operations.Reason));

    /// <summary>
    /// When the saved revision equals the current one (for example 7 and 7), the text reads "Saved
    /// at revision 7.". Otherwise (for example 5 of 7) it reads "Saved revision 5 of 7.". Because +
    /// binds tighter than the conditional operator, the control's session save status, when
    /// present, is appended in that second branch.
    /// </summary>
    public string PhysicalOperationsSessionSaveText => ShownPhysicalOperations is not { } operations
        ? ""
        : operations.SavedRevision == operations.Revision
            ? "Saved at revision " + operations.SavedRevision.ToString(CultureInfo.InvariantCulture) + "."
            : "Saved revision " + operations.SavedRevision.ToString(CultureInfo.InvariantCulture) + " of " + operations.Revision.ToString(CultureInfo.InvariantCulture) + "."
        + (operations.Control.SessionSave is { } save
            ? " Session save " + save.Status + (string.IsNullOrWhiteSpace(save.Reason) ? "" : ": " + ControlReason(save.Reason))
            : "");

    /// <summary>
    /// Only the status string "active" counts. Any other status, or a snapshot
    /// ShownPhysicalOperations rejects, disables the end command.
    /// </summary>
    public bool HasActivePhysicalOperations => ShownPhysicalOperations is { Status: "active" };

    /// <summary>
    /// Null is mapped to empty so the binding always receives a string.
    /// </summary>
    public string PhysicalOperationsMessage => physicalOperationsViewMessage ?? "";

    /// <summary>
    /// Empty and null both hide the message area.
    /// </summary>
    public bool HasPhysicalOperationsMessage => !string.IsNullOrEmpty(physicalOperationsViewMessage);

    /// <summary>
    /// Sends the end path with no job command, and the done text appears only when the exchange
    /// succeeds. CanExecute needs readable operations and an active session, and
    /// NotifyOperationsViewCommands re-queries it after each exchange.
    /// </summary>
    public IAsyncRelayCommand EndPhysicalOperationsCommand => field ??= new AsyncRelayCommand(
        () => SendPhysicalOperationsViewAsync(PhysicalOperationsProtocol.EndPath, null, "Operations ended and saved."),
        () => CanReadPhysicalOperations && HasActivePhysicalOperations);

    /// <summary>The jobs of the active operating session (empty outside one).</summary>
    private SimulationOperationsSnapshot? FormalOperations => HasPhysicalFormalSession ? physicalOperations!.Operations : null;

    /// <summary>
    /// The signed-in user's id from the observed account snapshot. Ownership checks compare
    /// AssignedOperatorId with it, and when it is null no owner ever equals it, so owner-only
    /// actions stay disabled.
    /// </summary>
    private Guid? OperatorId => observation.Snapshot.UserId;

    /// <summary>
    /// Sends one end or job command for the running control: the request names the operations
    /// revision held, and the reply is adopted only when it matches the request, the actor and the
    /// snapshot it was built from.
    /// </summary>
    private async Task SendPhysicalOperationsViewAsync(string path, SimulationOperationsCommand? command, string done, Action? succeeded = null,
        Action<string?>? report = null)
    {
        // Returns silently when any of these holds: the view is stopping, the operations cannot be
        // read, the client lacks the operations interface, no control scope exists, or no snapshot
        // has been read. The snapshot captured here as previous is the one the reply is later
        // checked against.
        if (IsStopping || !CanReadPhysicalOperations || client is not IPhysicalOperationsClient operationsClient
            || ControlScope() is not { } scope || physicalOperations is not { } previous)
        {
            return;
        }
        // With no caller-supplied report, outcomes go to the shared operations message. The
        // hostler and yardmaster sends pass their own callbacks so each section shows its own
        // result.
        report ??= message => physicalOperationsViewMessage = message;
        // The request carries the revision of the snapshot held, which lets the reply be tied to
        // the state the command was built from.
        var intent = new PhysicalOperationsRequest(scope, previous.Revision, null, command);
        // A request the validation rejects for this path is never sent. The user sees the
        // unavailable reason, the screen refreshes, and the busy flag is left as it was.
        if (!PhysicalOperationsValidation.ValidRequest(intent, path))
        {
            report(ControlReason("account_action_unavailable"));
            NotifyOperationsView();
            return;
        }
        // Host and actor are captured before the await and passed to the exchange with the
        // previous snapshot. The reply is therefore judged against the state at send time, not
        // against whatever holds after the await.
        Guid? host = observation.RuntimeInstanceId;
        Guid? actor = OperatorId;
        // Busy is set and the message cleared before the await, so the commands re-query as busy
        // and the old text disappears while the exchange runs.
        physicalOperationsBusy = true;
        report(null);
        NotifyPhysicalOperationsState();
        // A null result from the exchange makes the method return at once, without reporting or
        // notifying.
        if (await ExchangePhysicalOperationsAsync(() => operationsClient.SendPhysicalOperationsAsync(path, intent, stop.Token),
                intent, path, host, actor, previous) is not { } result)
        {
            return;
        }
        if (result.Success)
        {
            // The success callback runs before the message is set, so an input such as a note or
            // briefing is cleared before the done text appears.
            succeeded?.Invoke();
        }
        // On failure the error message goes through ControlReason; on success the caller's done
        // text is shown.
        report(result.Success ? done : ControlReason(result.ErrorMessage));
        // Both notifications run after the report, so the new message and the adopted state are
        // read in the same refresh.
        NotifyState();
        NotifyPhysicalOperationsState();
    }

    /// <summary>A job command of the active operating session, pinned to the operations revision held.</summary>
    private SimulationOperationsCommand? OperationsCommand(string action, Guid jobId, Guid? scheduleId = null, Guid? trainId = null,
        string? text = null, Guid? personaId = null, string? era = null, Guid? conductorJobId = null) =>
        HasPhysicalFormalSession && physicalOperations is { OperatingSessionId: { } session } operations
            ? new SimulationOperationsCommand(session, operations.Operations.Revision, action, jobId, scheduleId, trainId, text, personaId, era,
                null, conductorJobId)
            : null;

    /// <summary>
    /// OperationsCommand returns null outside an operating session. Such a null command completes
    /// at once without sending anything; any other command goes to the command path.
    /// </summary>
    private Task SendOperationsCommandAsync(SimulationOperationsCommand? command, string done, Action? succeeded = null, Action<string?>? report = null) =>
        command is null ? Task.CompletedTask : SendPhysicalOperationsViewAsync(PhysicalOperationsProtocol.CommandPath, command, done, succeeded, report);

    /// <summary>
    /// The shared first gate of every job command's CanExecute: operations must be readable and an
    /// operating session must be running.
    /// </summary>
    private bool MaySendOperationsCommand => CanReadPhysicalOperations && HasPhysicalFormalSession;

    /// <summary>
    /// A default (uninitialised) immutable array counts as allowing nothing, so Contains is never
    /// called on it and a snapshot without an action list simply disables the action.
    /// </summary>
    private static bool Allows(ImmutableArray<string> allowed, string action) => !allowed.IsDefault && allowed.Contains(action);

    /// <summary>
    /// Trims the text and returns the trimmed value when the protocol accepts it, else null.
    /// Callers treat null as not sendable, so what counts as valid, blank text included, rests on
    /// ValidText.
    /// </summary>
    private static string? Typed(string text) => PhysicalOperationsProtocol.ValidText(text.Trim()) ? text.Trim() : null;

    // ---- Dispatcher desk ----

    public SimulationDispatcherStaffing? PhysicalDispatcherStaffing => FormalOperations?.Dispatcher;

    /// <summary>
    /// Rebuilt on every read from the staffing candidates. No staffing, or a default candidate
    /// array, gives an empty list.
    /// </summary>
    public ImmutableArray<SimulationDispatcherChoice> PhysicalDispatcherChoices =>
        PhysicalDispatcherStaffing is { Candidates.IsDefault: false } staffing
            ? staffing.Candidates.Select(static row => new SimulationDispatcherChoice(row)).ToImmutableArray()
            : [];

    public SimulationDispatcherChoice? PhysicalDispatcherChoice
    {
        // Returns the current list entry equal to the stored choice. If a refresh drops that
        // candidate, the property reads null while the field still holds the old choice.
        get => field is { } chosen ? PhysicalDispatcherChoices.FirstOrDefault(row => row == chosen) : null;
        set
        {
            // Only a real change re-queries the assign command, whose gate needs an available
            // choice.
            if (SetProperty(ref field, value))
            {
                AssignPhysicalDispatcherCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// An assignment with AssignmentRequired false reads as staffed. A null assignment, or one that
    /// still requires assignment, reads as unstaffed; these are the same cases in which assign is
    /// offered.
    /// </summary>
    public string PhysicalDispatcherAssignment => PhysicalDispatcherStaffing is not { } staffing
        ? "No operating session staffs a dispatcher desk."
        : staffing.Assignment is { AssignmentRequired: false } assignment
            ? assignment.Name + " (" + assignment.Era + ") staffs the dispatcher desk."
            : "The dispatcher desk is not staffed.";

    /// <summary>
    /// A null or empty reason gives empty text; any other reason is worded by
    /// SimulationSessionViewModel.ExplainStaffing.
    /// </summary>
    public string PhysicalDispatcherStatus => PhysicalDispatcherStaffing?.Reason is { Length: > 0 } reason ? SimulationSessionViewModel.ExplainStaffing(reason) : "";

    // An assign gets a fresh assignment id, as the simulation's desk sends; the desk may be staffed while no
    // current assignment stands.
    public IAsyncRelayCommand AssignPhysicalDispatcherCommand => field ??= new AsyncRelayCommand(
        () => PhysicalDispatcherChoice is { } choice && PhysicalDispatcherStaffing is not null
            ? SendOperationsCommandAsync(OperationsCommand("assign-dispatcher", Guid.NewGuid(),
                personaId: choice.Candidate.PersonaId, era: choice.Candidate.Era), choice.Candidate.Name + " now staffs the dispatcher desk.")
            : Task.CompletedTask,
        () => MaySendOperationsCommand && PhysicalDispatcherStaffing is { Assignment: null or { AssignmentRequired: true } } && PhysicalDispatcherChoice is { Available: true });

    /// <summary>
    /// CanExecute requires a current assignment that is staffed, and the action sends that
    /// assignment's id. The execute body checks only that staffing exists, so it relies on this
    /// gate.
    /// </summary>
    public IAsyncRelayCommand ReleasePhysicalDispatcherCommand => field ??= new AsyncRelayCommand(
        () => PhysicalDispatcherStaffing is { } staffing
            ? SendOperationsCommandAsync(OperationsCommand("release-dispatcher", staffing.Assignment.AssignmentId), "The dispatcher desk is released.")
            : Task.CompletedTask,
        () => MaySendOperationsCommand && PhysicalDispatcherStaffing is { Assignment.AssignmentRequired: false });

    /// <summary>
    /// Same gate and same assignment id as release; only the action name sent differs.
    /// </summary>
    public IAsyncRelayCommand TakeOverPhysicalDispatcherCommand => field ??= new AsyncRelayCommand(
        () => PhysicalDispatcherStaffing is { } staffing
            ? SendOperationsCommandAsync(OperationsCommand("take-over-dispatcher", staffing.Assignment.AssignmentId), "You took over the dispatcher desk.")
            : Task.CompletedTask,
        () => MaySendOperationsCommand && PhysicalDispatcherStaffing is { Assignment.AssignmentRequired: false });

    // ---- Engineer job preparation ----

    public ImmutableArray<PhysicalScheduleDefinition> PhysicalJobSchedules =>
        ShownPhysicalSchedule is { Schedules.IsDefault: false } schedules ? schedules.Schedules : [];

    public PhysicalScheduleDefinition? PhysicalJobSchedule
    {
        // The stored schedule is matched by ScheduleId in the current schedule list. A schedule a
        // refresh removes therefore reads null and disables create, even though the field keeps
        // it.
        get => physicalJobSchedule is { } chosen ? PhysicalJobSchedules.FirstOrDefault(row => row.ScheduleId == chosen.ScheduleId) : null;
        set
        {
            // Setting null is ignored, so a binding that clears its selection does not drop the
            // chosen schedule.
            if (value is not null && SetProperty(ref physicalJobSchedule, value))
            {
                CreatePhysicalEngineerJobCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Unlike the schedule, the train is returned as stored, without a lookup in any current list.
    /// </summary>
    public PhysicalControlTrain? PhysicalJobTrain
    {
        get => physicalJobTrain;
        set
        {
            // Setting null is ignored here too, and only a real change re-queries create.
            if (value is not null && SetProperty(ref physicalJobTrain, value))
            {
                CreatePhysicalEngineerJobCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Null input is stored as empty text. Each change re-queries create, whose gate needs the
    /// briefing to pass Typed.
    /// </summary>
    public string PhysicalJobBriefing
    {
        get => field ?? "";
        set
        {
            if (SetProperty(ref field, value ?? ""))
            {
                CreatePhysicalEngineerJobCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Create gets a fresh job id and sends the schedule id, train id and trimmed briefing; on
    /// success the briefing box is cleared. If Typed rejects the briefing, create stays disabled,
    /// and at run time the null checks and OperationsCommand decide whether anything is sent.
    /// </summary>
    public IAsyncRelayCommand CreatePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => PhysicalJobSchedule is { } schedule && PhysicalJobTrain is { } train
            ? SendOperationsCommandAsync(OperationsCommand("create", Guid.NewGuid(), schedule.ScheduleId, train.TrainId, Typed(PhysicalJobBriefing)),
                "Engineer job created and saved.", () => PhysicalJobBriefing = "")
            : Task.CompletedTask,
        () => MaySendOperationsCommand && PhysicalJobSchedule is not null && PhysicalJobTrain is not null && Typed(PhysicalJobBriefing) is not null);

    // ---- Engineer job work ----

    private ImmutableArray<SimulationEngineerJobObservation> PhysicalEngineerJobs =>
        FormalOperations is { Jobs.IsDefault: false } operations ? operations.Jobs : [];

    /// <summary>
    /// Each label joins three parts: the schedule name, the train name found in PhysicalJobTrains
    /// ("Retained train" when that train is not listed), and the stage. For example, schedule Local
    /// 3, train Blue and stage running give "Local 3 / Blue: running".
    /// </summary>
    public ImmutableArray<SimulationEngineerJobChoice> PhysicalEngineerChoices =>
        PhysicalEngineerJobs.Select(row => new SimulationEngineerJobChoice(row.JobId,
            row.ScheduleName + " / " + (PhysicalJobTrains.FirstOrDefault(train => train.TrainId == row.TrainId)?.Name ?? "Retained train") + ": " + row.Stage))
            .ToImmutableArray();

    public SimulationEngineerJobChoice? PhysicalEngineerChoice
    {
        // The shown choice follows SelectedPhysicalEngineerJob. With no explicit choice, or one
        // that has left the list, it shows the operator's own job from PhysicalEngineer.
        get => SelectedPhysicalEngineerJob is { } job ? PhysicalEngineerChoices.FirstOrDefault(row => row.JobId == job.JobId) : null;
        set
        {
            // A list refresh that drops the shown row sets null; the chosen job stays.
            if (value is null || value.JobId == physicalEngineerId)
            {
                return;
            }
            // Storing the new id re-aims everything derived from the selected engineer job: the
            // yardmaster and conductor jobs, the trip text and the stop list.
            physicalEngineerId = value?.JobId;
            OnPropertyChanged();
            // Reloading here replaces the yardmaster editor with the new trip's saved target, so
            // unsaved edits for the previous job are discarded.
            LoadPhysicalYardmasterTarget();
            NotifyState();
            NotifyOperationsView();
        }
    }

    /// <summary>The engineer job chosen, else the operator's own job on the control train.</summary>
    private SimulationEngineerJobObservation? SelectedPhysicalEngineerJob =>
        PhysicalEngineerJobs.FirstOrDefault(row => row.JobId == physicalEngineerId) ?? PhysicalEngineer;

    /// <summary>
    /// The leg shown is LegIndex + 1 capped at LegCount, so LegIndex 3 of 3 legs shows "leg 3 of 3"
    /// rather than 4. Ownership is worded relative to OperatorId, distance is rounded to whole
    /// millimetres, and notes and reason go on their own lines.
    /// </summary>
    public string PhysicalEngineerSummary => SelectedPhysicalEngineerJob is not { } job
        ? HasPhysicalFormalSession ? "No engineer job chosen." : "Start an operating session to prepare engineer jobs."
        : job.ScheduleName + " · " + job.Stage + " · leg " + Math.Min(job.LegIndex + 1, job.LegCount).ToString(CultureInfo.InvariantCulture)
            + " of " + job.LegCount.ToString(CultureInfo.InvariantCulture)
            + (job.AssignedOperatorId is { } assigned ? assigned == OperatorId ? " · assigned to you" : " · assigned to another operator" : " · unassigned")
            + (job.RemainingDistanceMm is { } distance ? " · " + distance.ToString("0", CultureInfo.InvariantCulture) + " mm to go" : "")
            + (job.Notes.IsDefaultOrEmpty ? "" : "\nNotes: " + string.Join(" · ", job.Notes))
            + (string.IsNullOrWhiteSpace(job.Reason) ? "" : "\n" + ControlReason(job.Reason));

    /// <summary>
    /// One note box is shared by the engineer note action and by the conductor hold, complete,
    /// cancel and ready actions.
    /// </summary>
    public string PhysicalJobNote
    {
        get => field ?? "";
        set
        {
            if (SetProperty(ref field, value ?? ""))
            {
                // Because several sections read the note, each change re-queries every command of
                // the screen rather than only the note command.
                NotifyOperationsViewCommands();
            }
        }
    }

    /// <summary>
    /// The action must be listed in the job's AllowedActions. Claim also needs the job to still
    /// require assignment; every other action needs the job assigned to this operator; note also
    /// needs a note Typed accepts. For example, an unassigned job that still requires assignment
    /// enables claim, and every other action fails the owner check.
    /// </summary>
    private bool MayEngineer(string action) =>
        MaySendOperationsCommand && SelectedPhysicalEngineerJob is { } job && Allows(job.AllowedActions, action)
        && (action == "claim" ? job.AssignmentRequired : job.AssignedOperatorId is { } owner && owner == OperatorId)
        && (action != "note" || Typed(PhysicalJobNote) is not null);

    /// <summary>
    /// The gate is checked again at run time, because the selection or snapshot can change after
    /// the button was enabled. Only the note action sends text and clears the note box on success.
    /// </summary>
    private Task SendEngineerAsync(string action, string done) =>
        SelectedPhysicalEngineerJob is { } job && MayEngineer(action)
            ? SendOperationsCommandAsync(OperationsCommand(action, job.JobId, text: action == "note" ? Typed(PhysicalJobNote) : null), done,
                action == "note" ? () => PhysicalJobNote = "" : null)
            : Task.CompletedTask;

    /// <summary>
    /// Each engineer command pairs an action name with its done text and uses the same MayEngineer
    /// gate for enabling and sending. Which actions exist at each stage comes from the job's
    /// AllowedActions, not from this view.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("claim", "Engineer job claimed."), () => MayEngineer("claim"));

    public IAsyncRelayCommand ReleasePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("release", "Engineer job released."), () => MayEngineer("release"));

    public IAsyncRelayCommand CancelPhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("cancel", "Engineer job cancelled."), () => MayEngineer("cancel"));

    public IAsyncRelayCommand NotePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("note", "Note saved with the engineer job."), () => MayEngineer("note"));

    /// <summary>
    /// Arrive, continue and complete share the owner rule, so only the operator the job is assigned
    /// to can advance it.
    /// </summary>
    public IAsyncRelayCommand ArrivePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("arrive", "Arrival saved."), () => MayEngineer("arrive"));

    public IAsyncRelayCommand ContinuePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("continue", "The next leg has begun."), () => MayEngineer("continue"));

    public IAsyncRelayCommand CompletePhysicalEngineerJobCommand => field ??= new AsyncRelayCommand(
        () => SendEngineerAsync("complete", "Engineer job completed."), () => MayEngineer("complete"));

    // ---- Crew paperwork ----

    public bool ShowPhysicalCrewPaperwork => PhysicalEngineer is not null;

    /// <summary>
    /// The gate is CanSaveCrewPaperwork. SavePhysicalCrewPaperworkAsync re-queries it once the
    /// export is prepared and again after completion.
    /// </summary>
    public IAsyncRelayCommand SavePhysicalCrewPaperworkCommand => field ??= new AsyncRelayCommand(SavePhysicalCrewPaperworkAsync, () => CanSaveCrewPaperwork);

    /// <summary>
    /// Saves the crew packet of the operator's engineer job as a PDF: the scope is captured, the
    /// file chosen, the scope checked again and the packet exported (PaperworkPreparation,
    /// PaperworkPicker, PaperworkRequest and PaperworkCompletion of .RequestScopes).
    /// </summary>
    private async Task SavePhysicalCrewPaperworkAsync()
    {
        // The export object carries state from step to step. Preparation fills it, the destination
        // and request read it, and the completion receives its result and captured identities.
        var export = new PaperworkExport { owner = this };
        var preparation = new PaperworkPreparation { export = export };
        preparation.Prepare();
        // After Prepare, a null session id or job id means there is nothing to export, and the
        // method returns before any file dialog opens.
        if (export.sessionId is null || export.jobId is null)
        {
            return;
        }
        SavePhysicalCrewPaperworkCommand.NotifyCanExecuteChanged();
        // Linked to the view's stop token, so closing the view also cancels the picker and the
        // export. It is disposed when the method ends.
        using var cancelled = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        var destination = new PaperworkDestination { cancelled = cancelled, preparation = preparation };
        try
        {
            var picker = new PaperworkPicker { destination = destination };
            picker.Pick();
            destination.path = await picker.selection;
        }
        catch (OperationCanceledException)
        {
            // A cancelled picker is handled like choosing no file.
            destination.path = null;
        }
        if (destination.path is null)
        {
            // No file chosen: the empty outcome clears the message.
            export.result = new CrewPaperworkExportResult(false, null!, null!);
        }
        else
        {
            var request = new PaperworkRequest { destination = destination };
            // Begin may leave no running request. In that case nothing is awaited and completion
            // runs with export.result as it stands.
            request.Begin();
            if (request.request is { } running)
            {
                try
                {
                    export.result = await running;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation reads as view closed while stopping and as interrupted
                    // otherwise. Any other exception becomes an uncertain outcome instead of
                    // escaping the command.
                    export.result = new CrewPaperworkExportResult(false, null!, IsStopping ? "account_view_closed" : "account_request_interrupted");
                }
                catch (Exception)
                {
                    export.result = new CrewPaperworkExportResult(false, null!, "account_outcome_uncertain");
                }
            }
        }
        // Completion runs on every path past preparation, file or no file. It receives the host,
        // actor, session and job captured at preparation, so the outcome is tied to the job the
        // export started for.
        new PaperworkCompletion
        {
            owner = this, result = export.result, host = export.host, actor = export.actor, sessionId = export.sessionId, jobId = export.jobId,
        }.Complete();
        SavePhysicalCrewPaperworkCommand.NotifyCanExecuteChanged();
    }

    // ---- Hostler ----

    private ImmutableArray<SimulationHostlerJobObservation> PhysicalHostlerJobs =>
        FormalOperations is { HostlerJobs.IsDefault: false } operations ? operations.HostlerJobs : [];

    /// <summary>
    /// Hostler choices reuse the engineer choice type, and each label comes from
    /// PhysicalHostlerJobChoice.
    /// </summary>
    public ImmutableArray<SimulationEngineerJobChoice> PhysicalHostlerChoices =>
        PhysicalHostlerJobs.Select(PhysicalHostlerJobChoice).ToImmutableArray();

    public SimulationEngineerJobChoice? PhysicalHostlerChoice
    {
        // As with the engineer choice, the shown row follows the selected job, so with no explicit
        // choice it shows the hostler job for the control train.
        get => SelectedPhysicalHostlerJob is { } job ? PhysicalHostlerChoices.FirstOrDefault(row => row.JobId == job.HostlerJobId) : null;
        set
        {
            // A null set from a list refresh is ignored, so the chosen job stays. Unlike the
            // engineer choice, no yardmaster reload follows a change.
            if (value is null || value.JobId == physicalHostlerId)
            {
                return;
            }
            physicalHostlerId = value?.JobId;
            OnPropertyChanged();
            NotifyState();
            NotifyOperationsView();
        }
    }

    /// <summary>The hostler job chosen, else the one moving the control train for the operator.</summary>
    private SimulationHostlerJobObservation? SelectedPhysicalHostlerJob =>
        PhysicalHostlerJobs.FirstOrDefault(row => row.HostlerJobId == physicalHostlerId) ?? PhysicalHostlerForControlTrain;

    /// <summary>
    /// Checks run in order: assigned to you, then the handed-off stage, then another operator, else
    /// available. A handed-off job still assigned to you therefore reads "assigned to you".
    /// </summary>
    public string PhysicalHostlerAssignment => SelectedPhysicalHostlerJob is not { } job
        ? "No hostler job chosen."
        : job.AssignedOperatorId is { } assigned && assigned == OperatorId ? "Hostler: assigned to you."
        : job.Stage == "handed-off" ? "Power handed off. Hostler assignment closed."
        : job.AssignedOperatorId is not null ? "Hostler: assigned to another operator."
        : "Hostler assignment available.";

    /// <summary>
    /// Every stage other than the four named ones, handed-off included, falls to the closing
    /// handoff text. A non-blank reason is appended after a space.
    /// </summary>
    public string PhysicalHostlerStatus => SelectedPhysicalHostlerJob is not { } job
        ? "Choose the power, plan its service and ready intervals, and create a hostler job."
        : job.Stage switch
        {
            "inbound" => "Move the power to its service interval.",
            "servicing" => "Servicing is active. Record only work you observed on each locomotive.",
            "staging" => "Service notes are saved. Move the power to its ready interval.",
            "ready" => "Power is staged ready for handoff.",
            _ => "Hostler work is handed off. An engineer job can now be prepared for this power.",
        } + (string.IsNullOrWhiteSpace(job.Reason) ? "" : " " + ControlReason(job.Reason));

    /// <summary>
    /// Fixed guidance. The draft check only tests each interval's end against its section length;
    /// the rest is judged by SimulationHostlerProtocol.ValidPlan.
    /// </summary>
    public string PhysicalHostlerAnchorHelp =>
        "Intervals are millimetres from the start of their track section. Service and ready tracks must be terminal tracks; the whole power body must stand within an interval.";

    public PhysicalControlTrain? PhysicalHostlerPower
    {
        get => PhysicalHostlerTrain;
        set
        {
            // Compares train ids, so picking a train with the same id does nothing, and null is
            // ignored. The value is stored in PhysicalHostlerTrain, which the getter reads back.
            if (value is not null && PhysicalHostlerTrain?.TrainId != value.TrainId)
            {
                PhysicalHostlerTrain = value;
                OnPropertyChanged();
                CreatePhysicalHostlerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Track sections of the running control. Without a control, or with a default array, the list
    /// is empty, and PhysicalEdgeTitle then falls back to its generic title.
    /// </summary>
    public ImmutableArray<PhysicalControlTrackSection> PhysicalHostlerEdges =>
        HasPhysicalControl && !physicalControl!.TrackSections.IsDefault ? physicalControl.TrackSections : [];

    public PhysicalControlTrackSection? PhysicalHostlerEdge
    {
        get => physicalHostlerEdge;
        set
        {
            // A change re-queries only the add command; the edge is not part of the plan until it
            // is added to the terminal list.
            if (SetProperty(ref physicalHostlerEdge, value))
            {
                AddPhysicalHostlerEdgeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The editor's terminal track list. AddPhysicalHostlerEdgeCommand keeps it free of duplicate
    /// edge ids and caps it at the protocol maximum, and the draft copies its edge ids in list
    /// order.
    /// </summary>
    public ObservableCollection<PhysicalControlTrackSection> PhysicalHostlerTerminalEdges { get; } = [];

    public PhysicalControlTrackSection? PhysicalHostlerTerminalEdge
    {
        get => physicalHostlerTerminalEdge;
        set => SetProperty(ref physicalHostlerTerminalEdge, value);
    }

    public IRelayCommand AddPhysicalHostlerEdgeCommand => field ??= new RelayCommand(() =>
        {
            // Adds the picked section only when no listed row has its edge id and the list holds
            // fewer than MaximumTerminalEdges. For example, with a maximum of 4 and four rows
            // listed, the add is skipped.
            if (PhysicalHostlerEdge is { } edge && PhysicalHostlerTerminalEdges.All(row => row.EdgeId != edge.EdgeId)
                && PhysicalHostlerTerminalEdges.Count < SimulationHostlerProtocol.MaximumTerminalEdges)
            {
                PhysicalHostlerTerminalEdges.Add(edge);
                // Edits to the collection do not re-query commands by themselves, so both the
                // create gate and the add gate are refreshed here.
                CreatePhysicalHostlerCommand.NotifyCanExecuteChanged();
                AddPhysicalHostlerEdgeCommand.NotifyCanExecuteChanged();
            }
        },
        () => PhysicalHostlerEdge is { } edge && PhysicalHostlerTerminalEdges.All(row => row.EdgeId != edge.EdgeId)
            && PhysicalHostlerTerminalEdges.Count < SimulationHostlerProtocol.MaximumTerminalEdges);

    public PhysicalControlTrackSection? PhysicalHostlerServiceEdge
    {
        get => physicalHostlerServiceEdge;
        // The service and ready sections are bound separately from the terminal list, and each
        // change re-queries create because PhysicalHostlerDraft reads them.
        set { if (SetProperty(ref physicalHostlerServiceEdge, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); }
    }

    public PhysicalControlTrackSection? PhysicalHostlerReadyEdge
    {
        get => physicalHostlerReadyEdge;
        set { if (SetProperty(ref physicalHostlerReadyEdge, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// Each bound, and the speed, re-queries create, because PhysicalHostlerDraft is rebuilt from
    /// these values on every query. Entering them in any order leaves create disabled until all are
    /// present.
    /// </summary>
    public decimal? PhysicalHostlerServiceFrom { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public decimal? PhysicalHostlerServiceTo { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public decimal? PhysicalHostlerReadyFrom { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public decimal? PhysicalHostlerReadyTo { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public decimal? PhysicalHostlerMaximumSpeed { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    /// <summary>
    /// The four service flags feed PhysicalHostlerServices, which the plan carries as its required
    /// services.
    /// </summary>
    public bool PhysicalHostlerFuel { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public bool PhysicalHostlerSand { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public bool PhysicalHostlerWater { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public bool PhysicalHostlerFluids { get => field; set { if (SetProperty(ref field, value)) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); } }

    public string PhysicalHostlerBriefing
    {
        get => field ?? "";
        // Null is stored as empty text. The create gate needs the briefing to pass Typed.
        set { if (SetProperty(ref field, value ?? "")) CreatePhysicalHostlerCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>The plan the editor holds, when its intervals fit their tracks and the protocol accepts it.</summary>
    private SimulationHostlerPlan? PhysicalHostlerDraft =>
        PhysicalHostlerServiceEdge is { } service && PhysicalHostlerReadyEdge is { } ready
        && PhysicalHostlerServiceFrom is { } serviceFrom && PhysicalHostlerServiceTo is { } serviceTo
        && PhysicalHostlerReadyFrom is { } readyFrom && PhysicalHostlerReadyTo is { } readyTo
        && PhysicalHostlerMaximumSpeed is { } speed
        && serviceTo <= (decimal)service.LengthMm && readyTo <= (decimal)ready.LengthMm
        && new SimulationHostlerPlan(PhysicalHostlerTerminalEdges.Select(static row => row.EdgeId).ToImmutableArray(), service.EdgeId,
            (double)serviceFrom, (double)serviceTo, ready.EdgeId, (double)readyFrom, (double)readyTo, (double)speed,
            PhysicalHostlerServices) is var plan
        && SimulationHostlerProtocol.ValidPlan(plan)
            ? plan
            : null;

    /// <summary>
    /// Spreads a one-element or empty array per flag, keeping the fixed order fuel, sand, water,
    /// fluids. For example, fuel and water ticked give ["fuel", "water"].
    /// </summary>
    private ImmutableArray<string> PhysicalHostlerServices =>
    [
        .. PhysicalHostlerFuel ? ["fuel"] : Array.Empty<string>(),
        .. PhysicalHostlerSand ? ["sand"] : Array.Empty<string>(),
        .. PhysicalHostlerWater ? ["water"] : Array.Empty<string>(),
        .. PhysicalHostlerFluids ? ["fluids"] : Array.Empty<string>(),
    ];

    /// <summary>
    /// Create needs the chosen power, PhysicalHostlerDraft and a command pinned to the session. The
    /// draft exists only when every edge, bound and speed is entered and each interval's end fits
    /// its section, and ValidPlan must accept the plan. For example, a 1200 mm service section
    /// accepts serviceTo 1200 but not 1250. The decimals are converted to double, and the plan is
    /// attached to the command with a with-expression.
    /// </summary>
    public IAsyncRelayCommand CreatePhysicalHostlerCommand => field ??= new AsyncRelayCommand(
        () => PhysicalHostlerPower is { } power && PhysicalHostlerDraft is { } plan && OperationsCommand(SimulationHostlerProtocol.Create, Guid.NewGuid(),
            trainId: power.TrainId, text: Typed(PhysicalHostlerBriefing)) is { } command
            ? SendOperationsCommandAsync(command with { HostlerPlan = plan }, "Hostler job created and saved.", () =>
            {
                // On success the job created under the fresh id becomes the selected hostler job,
                // and the briefing clears. The outcome text goes to the hostler message.
                physicalHostlerId = command.JobId;
                PhysicalHostlerBriefing = "";
            }, message => physicalHostlerMessage = message)
            : Task.CompletedTask,
        () => MaySendOperationsCommand && PhysicalHostlerPower is not null && PhysicalHostlerDraft is not null && Typed(PhysicalHostlerBriefing) is not null);

    /// <summary>
    /// Empty unless the selected job carries a plan. Default service and terminal arrays are
    /// replaced with empty ones before joining, and the speed shows up to two decimals.
    /// </summary>
    public string PhysicalHostlerPlanSummary => SelectedPhysicalHostlerJob is not { Plan: { } plan }
        ? ""
        : "Service: " + PhysicalEdgeTitle(plan.ServiceEdgeId) + " " + Interval(plan.ServiceFromMm, plan.ServiceToMm)
          + "\nReady: " + PhysicalEdgeTitle(plan.ReadyEdgeId) + " " + Interval(plan.ReadyFromMm, plan.ReadyToMm)
          + "\nTerminal speed ceiling: " + plan.MaximumSpeedMph.ToString("0.##", CultureInfo.InvariantCulture) + " mph. Required services: "
          + string.Join(", ", plan.RequiredServices.IsDefault ? [] : plan.RequiredServices)
          + "\nTerminal tracks: " + string.Join(", ", plan.TerminalEdgeIds.IsDefault ? [] : plan.TerminalEdgeIds.Select(PhysicalEdgeTitle));

    /// <summary>
    /// Rounds both ends to whole millimetres. For example, 120.4 and 980.6 give "120–981 mm".
    /// </summary>
    private static string Interval(double from, double to) =>
        from.ToString("0", CultureInfo.InvariantCulture) + "–" + to.ToString("0", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// An edge id not among the control's track sections reads as the generic "Track section"
    /// instead of a start–end name.
    /// </summary>
    private string PhysicalEdgeTitle(Guid edge) =>
        PhysicalHostlerEdges.FirstOrDefault(row => row.EdgeId == edge) is { } section ? section.StartName + " – " + section.EndName : "Track section";

    /// <summary>
    /// The two flags from the selected job each produce one sentence, so both positions are always
    /// stated.
    /// </summary>
    public string PhysicalHostlerPosition => SelectedPhysicalHostlerJob is not { } job
        ? ""
        : (job.AtServiceTrack ? "The whole power body is within the service interval. " : "The power is not within the service interval. ")
          + (job.AtReadyTrack ? "The whole power body is within the ready interval." : "The power is not within the ready interval.");

    /// <summary>
    /// RecordService alone has extra inputs: a chosen locomotive, a service kind listed in the
    /// plan's required services, and evidence text Typed accepts. All other hostler actions need
    /// only the AllowedActions entry.
    /// </summary>
    private bool MayHostler(string action) =>
        MaySendOperationsCommand && SelectedPhysicalHostlerJob is { } job && Allows(job.AllowedActions, action)
        && (action != SimulationHostlerProtocol.RecordService
            || PhysicalHostlerUnit is not null && PhysicalHostlerServiceKinds.Contains(PhysicalHostlerServiceKind ?? "") && Typed(PhysicalHostlerEvidence) is not null);

    private Task SendHostlerAsync(string action)
    {
        // Returns without sending when no hostler job is selected, when the gate fails, or when
        // OperationsCommand yields nothing outside an operating session.
        if (SelectedPhysicalHostlerJob is not { } job || !MayHostler(action)
            || OperationsCommand(action, job.HostlerJobId) is not { } command)
        {
            return Task.CompletedTask;
        }
        bool recording = action == SimulationHostlerProtocol.RecordService;
        // Every hostler command carries the job's assignment generation. Only RecordService adds
        // the evidence text, locomotive id and service kind; the other actions send these as null.
        command = command with
        {
            Text = recording ? Typed(PhysicalHostlerEvidence) : null,
            HostlerAssignmentGeneration = job.AssignmentGeneration,
            HostlerRollingStockId = recording ? PhysicalHostlerUnit!.Id : null,
            HostlerService = recording ? PhysicalHostlerServiceKind : null,
        };
        // The done text is built from PhysicalHostlerActionTitle. Recording clears the evidence
        // box on success, and every outcome goes to the hostler message.
        return SendOperationsCommandAsync(command, PhysicalHostlerActionTitle(action) + " and saved.",
            recording ? () => PhysicalHostlerEvidence = "" : null, message => physicalHostlerMessage = message);
    }

    /// <summary>
    /// Each hostler command binds one protocol action constant to both SendHostlerAsync and
    /// MayHostler, so the gate used to enable the button is the one checked at send time.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalHostlerCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.Claim), () => MayHostler(SimulationHostlerProtocol.Claim));

    public IAsyncRelayCommand ReleasePhysicalHostlerCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.Release), () => MayHostler(SimulationHostlerProtocol.Release));

    public IAsyncRelayCommand BeginPhysicalHostlerServiceCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.BeginService), () => MayHostler(SimulationHostlerProtocol.BeginService));

    public IAsyncRelayCommand RecordPhysicalHostlerServiceCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.RecordService), () => MayHostler(SimulationHostlerProtocol.RecordService));

    public IAsyncRelayCommand EndPhysicalHostlerServiceCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.EndService), () => MayHostler(SimulationHostlerProtocol.EndService));

    public IAsyncRelayCommand ReadyPhysicalHostlerCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.Ready), () => MayHostler(SimulationHostlerProtocol.Ready));

    /// <summary>
    /// Handoff follows the same pattern. The stage text above then reports that an engineer job can
    /// be prepared for the power.
    /// </summary>
    public IAsyncRelayCommand HandoffPhysicalHostlerCommand => field ??= new AsyncRelayCommand(
        () => SendHostlerAsync(SimulationHostlerProtocol.Handoff), () => MayHostler(SimulationHostlerProtocol.Handoff));

    /// <summary>The locomotives of the chosen hostler job.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalHostlerUnits =>
        SelectedPhysicalHostlerJob is { Equipment.IsDefault: false } job
            ? job.Equipment.Select(static car => new SimulationInspectionChoice(car.RollingStockId, SimulationSessionViewModel.EquipmentTitle(car))).ToImmutableArray()
            : [];

    public SimulationInspectionChoice? PhysicalHostlerUnit
    {
        // Matched by id in the current unit list. Switching to another hostler job makes a unit of
        // the old job read null, which disables recording.
        get => field is { } chosen ? PhysicalHostlerUnits.FirstOrDefault(row => row.Id == chosen.Id) : null;
        set { if (SetProperty(ref field, value)) RecordPhysicalHostlerServiceCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// The required services of the selected job's plan. Recording is offered only for a kind in
    /// this list.
    /// </summary>
    public ImmutableArray<string> PhysicalHostlerServiceKinds =>
        SelectedPhysicalHostlerJob is { Plan.RequiredServices.IsDefault: false } job ? job.Plan.RequiredServices : [];

    public string? PhysicalHostlerServiceKind
    {
        get => field;
        // Each change re-queries only the record command, the one action that reads the service
        // kind.
        set { if (SetProperty(ref field, value)) RecordPhysicalHostlerServiceCommand.NotifyCanExecuteChanged(); }
    }

    public string PhysicalHostlerEvidence
    {
        get => field ?? "";
        // Null is stored as empty text; the evidence is cleared after a successful record.
        set { if (SetProperty(ref field, value ?? "")) RecordPhysicalHostlerServiceCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>Each required service of each locomotive, with what was observed.</summary>
    public ImmutableArray<string> PhysicalHostlerServiceLedger =>
        SelectedPhysicalHostlerJob is { Services.IsDefault: false } job
            ? job.Services.Select(row => (job.Equipment.FirstOrDefault(car => car.RollingStockId == row.RollingStockId) is { } unit
                    ? SimulationSessionViewModel.EquipmentTitle(unit) : "Unavailable locomotive")
                + " · " + row.Kind + ": " + (row.Evidence ?? "No observed service recorded")).ToImmutableArray()
            : [];

    /// <summary>
    /// Each event is worded by PhysicalHostlerEventTitle. A default event array gives an empty
    /// history.
    /// </summary>
    public ImmutableArray<string> PhysicalHostlerHistory =>
        SelectedPhysicalHostlerJob is { Events.IsDefault: false } job ? job.Events.Select(PhysicalHostlerEventTitle).ToImmutableArray() : [];

    public string PhysicalHostlerMessage => physicalHostlerMessage ?? "";

    // ---- Yardmaster ----

    /// <summary>The yardmaster job that builds the train of the chosen engineer job.</summary>
    private SimulationYardmasterJobObservation? SelectedPhysicalYardmasterJob =>
        SelectedPhysicalEngineerJob is { } engineer && FormalOperations is { YardmasterJobs.IsDefault: false } operations
            ? operations.YardmasterJobs.FirstOrDefault(row => row.EngineerJobId == engineer.JobId)
            : null;

    /// <summary>
    /// Shown whenever an engineer job is selected, even before a yardmaster job exists, so a first
    /// target can be created from it.
    /// </summary>
    public bool ShowPhysicalYardmaster => SelectedPhysicalEngineerJob is not null;

    /// <summary>
    /// Finds the train name the same way the engineer choice labels do, with "Retained train" when
    /// the train is not listed.
    /// </summary>
    public string PhysicalYardmasterTrip => SelectedPhysicalEngineerJob is not { } engineer
        ? "Choose an engineer job to build its train."
        : "Trip: " + engineer.ScheduleName + " / " + (PhysicalJobTrains.FirstOrDefault(train => train.TrainId == engineer.TrainId)?.Name ?? "Retained train");

    /// <summary>
    /// The same ordering as the hostler text: assigned to you first, then another operator, else
    /// available.
    /// </summary>
    public string PhysicalYardmasterAssignment => SelectedPhysicalYardmasterJob is not { } job
        ? "No yardmaster target is saved for this trip."
        : job.AssignedOperatorId is { } assigned && assigned == OperatorId ? "Yardmaster: assigned to you."
        : job.AssignedOperatorId is not null ? "Yardmaster: assigned to another operator."
        : "Yardmaster assignment available.";

    /// <summary>
    /// Handoff accepted takes precedence over ready for handoff. For example, stage building, a
    /// matching target, 18450.6 mm, at origin and ready give "building · the train matches the
    /// target · 18451 mm measured · at origin · ready for handoff".
    /// </summary>
    public string PhysicalYardmasterStatus => SelectedPhysicalYardmasterJob is not { } job
        ? ""
        : job.Stage + " · " + (job.TargetMatches ? "the train matches the target" : "the train does not match the target yet")
          + " · " + job.ActualLengthMm.ToString("0", CultureInfo.InvariantCulture) + " mm measured"
          + (job.AtOrigin ? " · at origin" : "") + (job.HandoffAccepted ? " · handoff accepted" : job.ReadyForHandoff ? " · ready for handoff" : "")
          + (string.IsNullOrWhiteSpace(job.Reason) ? "" : "\n" + ControlReason(job.Reason));

    /// <summary>
    /// Ready also needs a latest inspection to send. Accept needs a ready inspection and a selected
    /// engineer job with an assignment generation above zero. Every other action needs only the
    /// AllowedActions entry.
    /// </summary>
    private bool MayYardmaster(string action) =>
        MaySendOperationsCommand && SelectedPhysicalYardmasterJob is { } job && Allows(job.AllowedActions, action)
        && action switch
        {
            SimulationYardmasterProtocol.Ready => job.LatestInspectionId is not null,
            SimulationYardmasterProtocol.Accept => job.ReadyInspectionId is not null && SelectedPhysicalEngineerJob is { AssignmentGeneration: > 0 },
            _ => true,
        };

    private Task SendYardmasterAsync(string action)
    {
        // The command is addressed by the engineer job's id; the yardmaster job id is added next.
        if (SelectedPhysicalYardmasterJob is not { } job || !MayYardmaster(action)
            || OperationsCommand(action, job.EngineerJobId) is not { } command)
        {
            return Task.CompletedTask;
        }
        // Ready sends the latest inspection. Accept sends the ready inspection together with the
        // engineer's assignment generation. Other actions send neither, and the yardmaster
        // assignment generation always goes along.
        command = command with
        {
            YardmasterJobId = job.YardmasterJobId,
            YardmasterAssignmentGeneration = job.AssignmentGeneration,
            InspectionId = action switch
            {
                SimulationYardmasterProtocol.Ready => job.LatestInspectionId,
                SimulationYardmasterProtocol.Accept => job.ReadyInspectionId,
                _ => null,
            },
            EngineerAssignmentGeneration = action == SimulationYardmasterProtocol.Accept ? SelectedPhysicalEngineerJob!.AssignmentGeneration : null,
        };
        // No success callback is passed; the outcome text goes to the yardmaster message.
        return SendOperationsCommandAsync(command, PhysicalYardmasterActionTitle(action) + " and saved.", null,
            message => physicalYardmasterMessage = message);
    }

    /// <summary>
    /// The four yardmaster commands share SendYardmasterAsync and MayYardmaster, differing only in
    /// the protocol action constant.
    /// </summary>
    public IAsyncRelayCommand ClaimPhysicalYardmasterCommand => field ??= new AsyncRelayCommand(
        () => SendYardmasterAsync(SimulationYardmasterProtocol.Claim), () => MayYardmaster(SimulationYardmasterProtocol.Claim));

    public IAsyncRelayCommand ReleasePhysicalYardmasterCommand => field ??= new AsyncRelayCommand(
        () => SendYardmasterAsync(SimulationYardmasterProtocol.Release), () => MayYardmaster(SimulationYardmasterProtocol.Release));

    public IAsyncRelayCommand ReadyPhysicalYardmasterCommand => field ??= new AsyncRelayCommand(
        () => SendYardmasterAsync(SimulationYardmasterProtocol.Ready), () => MayYardmaster(SimulationYardmasterProtocol.Ready));

    public IAsyncRelayCommand AcceptPhysicalYardmasterCommand => field ??= new AsyncRelayCommand(
        () => SendYardmasterAsync(SimulationYardmasterProtocol.Accept), () => MayYardmaster(SimulationYardmasterProtocol.Accept));

    /// <summary>The target consist being edited, in train order.</summary>
    public ObservableCollection<SimulationFormationChoice> PhysicalYardmasterCars { get; } = [];

    public SimulationFormationChoice? PhysicalYardmasterCar
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
            {
                // Keeps the build editor's selected car in step, matched by rolling stock id. A
                // car the build does not list gives null there.
                PhysicalYardmasterBuild.SelectedCar = PhysicalYardmasterBuild.Cars.FirstOrDefault(row => row.CarId == value?.Equipment.RollingStockId);
                NotifyPhysicalYardmasterEditor();
            }
        }
    }

    /// <summary>Destination blocking and consist limits of the target.</summary>
    public YardmasterBuildEditor PhysicalYardmasterBuild { get; } = new();

    public decimal? PhysicalYardmasterLength
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value))
            {
                // A new length clears the confirmation, so the user must confirm again before
                // PhysicalYardmasterDraft exists.
                PhysicalYardmasterConfirmed = false;
                NotifyPhysicalYardmasterEditor();
            }
        }
    }

    /// <summary>
    /// PhysicalYardmasterDraft needs this to be true. Length changes reset it through the length
    /// setter, and reloads, makeup copies and block arrangement reset it directly.
    /// </summary>
    public bool PhysicalYardmasterConfirmed
    {
        get => field;
        set { if (SetProperty(ref field, value)) NotifyPhysicalYardmasterEditor(); }
    }

    /// <summary>
    /// Optional. A blank note passes the save gate; any other note must pass Typed.
    /// </summary>
    public string PhysicalYardmasterNote
    {
        get => field ?? "";
        set { if (SetProperty(ref field, value ?? "")) NotifyPhysicalYardmasterEditor(); }
    }

    /// <summary>Puts the saved target of the chosen trip (or nothing) into the editor.</summary>
    private void LoadPhysicalYardmasterTarget()
    {
        // With a saved yardmaster job, the editor takes its target cars, planned length and saved
        // build. Without one, the cars and length clear and the build loads nothing. Either way,
        // unsaved edits are replaced.
        if (SelectedPhysicalYardmasterJob is { } job)
        {
            SetPhysicalYardmasterDraft(job.TargetEquipment, (decimal)job.Plan.LengthMm);
            PhysicalYardmasterBuild.LoadSaved(job.Plan.Build, PhysicalYardmasterCars, PhysicalYardmasterStops);
        }
        else
        {
            SetPhysicalYardmasterDraft([], null);
            PhysicalYardmasterBuild.LoadSaved(null, PhysicalYardmasterCars, PhysicalYardmasterStops);
        }
        NotifyPhysicalYardmasterEditor();
    }

    /// <summary>
    /// Stops of the selected engineer job, which the build editor uses for destination blocking. A
    /// default array gives none.
    /// </summary>
    private ImmutableArray<SimulationConductorStop> PhysicalYardmasterStops =>
        SelectedPhysicalEngineerJob is { Stops.IsDefault: false } engineer ? engineer.Stops : [];

    private void SetPhysicalYardmasterDraft(ImmutableArray<SimulationConductorEquipment> cars, decimal? length)
    {
        // Clearing first means the draft always mirrors the given cars exactly, without leftovers
        // from an earlier target.
        PhysicalYardmasterCars.Clear();
        // Locomotives are never part of the target car order.
        foreach (SimulationConductorEquipment car in (cars.IsDefault ? [] : cars).Where(static car => !car.IsLocomotive))
        {
            PhysicalYardmasterCars.Add(new SimulationFormationChoice(car, SimulationSessionViewModel.EquipmentTitle(car)));
        }
        // Selecting the first car also syncs the build's selected car through the car setter. The
        // length setter clears the confirmation when the length changes, and the explicit reset
        // covers an unchanged length.
        PhysicalYardmasterCar = PhysicalYardmasterCars.FirstOrDefault();
        PhysicalYardmasterLength = length;
        PhysicalYardmasterConfirmed = false;
    }

    /// <summary>
    /// Offered only when a saved target exists and no operations exchange is running.
    /// </summary>
    public IRelayCommand ReloadPhysicalYardmasterTargetCommand => field ??= new RelayCommand(LoadPhysicalYardmasterTarget,
        () => SelectedPhysicalYardmasterJob is not null && !physicalOperationsBusy);

    /// <summary>Copies the train as it stands (the job's observed makeup) into the target.</summary>
    public IRelayCommand UsePhysicalYardmasterMakeupCommand => field ??= new RelayCommand(() =>
        {
            // Needs an observed makeup array; locomotives in it are dropped by
            // SetPhysicalYardmasterDraft. The confirmation stays cleared, so the copied measured
            // length must be confirmed before saving.
            if (SelectedPhysicalYardmasterJob is not { ActualEquipment.IsDefault: false } job)
            {
                return;
            }
            SetPhysicalYardmasterDraft(job.ActualEquipment, (decimal)job.ActualLengthMm);
            // The build editor is refreshed with the trip's stops and then the new car list, the
            // same order EditPhysicalYardmasterCar uses.
            PhysicalYardmasterBuild.RefreshStops(PhysicalYardmasterStops);
            PhysicalYardmasterBuild.SyncCars(PhysicalYardmasterCars);
            physicalYardmasterMessage = "The train's makeup is copied into the target. Confirm the measured length before saving.";
            NotifyPhysicalYardmasterEditor();
        },
        () => SelectedPhysicalYardmasterJob is { ActualEquipment.IsDefaultOrEmpty: false });

    /// <summary>
    /// Add appends the chosen stock unless it is a locomotive or already listed. Remove drops the
    /// selected car. Up and down swap it with a neighbour, stopping at either end. Early returns
    /// leave the length, build and message untouched.
    /// </summary>
    private void EditPhysicalYardmasterCar(string action)
    {
        if (action == "add")
        {
            if (PhysicalYardmasterStockChoice is not { Equipment.IsLocomotive: false } stock || PhysicalYardmasterCars.Any(row => row.Equipment.RollingStockId == stock.Equipment.RollingStockId))
            {
                return;
            }
            PhysicalYardmasterCars.Add(stock);
            PhysicalYardmasterCar = stock;
        }
        else if (PhysicalYardmasterCar is { } car && PhysicalYardmasterCars.IndexOf(car) is var index and >= 0)
        {
            if (action == "remove")
            {
                PhysicalYardmasterCars.RemoveAt(index);
                // Selects the car now at the removed index, or the new last one. For example,
                // removing index 2 of 3 cars selects index min(2, 1) = 1. Removing the only car
                // gives index -1, for which ElementAtOrDefault returns null.
                PhysicalYardmasterCar = PhysicalYardmasterCars.ElementAtOrDefault(Math.Min(index, PhysicalYardmasterCars.Count - 1));
            }
            else
            {
                // Up moves toward index 0, down toward the end. For example, down on the last of 4
                // cars gives target 4, which is out of range, so the method returns.
                int target = index + (action == "up" ? -1 : 1);
                if (target < 0 || target >= PhysicalYardmasterCars.Count)
                {
                    return;
                }
                PhysicalYardmasterCars.Move(index, target);
            }
        }
        // Any change to the cars drops the measured length and its confirmation.
        PhysicalYardmasterLength = null;
        PhysicalYardmasterBuild.RefreshStops(PhysicalYardmasterStops);
        PhysicalYardmasterBuild.SyncCars(PhysicalYardmasterCars);
        physicalYardmasterMessage = "Target car order changed. Enter and confirm the measured full train length.";
        NotifyPhysicalYardmasterEditor();
    }

    /// <summary>
    /// Uses the same locomotive and duplicate checks as the add action and also caps the target at
    /// 511 cars, since the count must be below 511 before an add.
    /// </summary>
    public IRelayCommand AddPhysicalYardmasterCarCommand => field ??= new RelayCommand(() => EditPhysicalYardmasterCar("add"),
        () => PhysicalYardmasterStockChoice is { Equipment.IsLocomotive: false } stock && PhysicalYardmasterCars.Count < 511
            && PhysicalYardmasterCars.All(row => row.Equipment.RollingStockId != stock.Equipment.RollingStockId));

    public IRelayCommand RemovePhysicalYardmasterCarCommand => field ??= new RelayCommand(() => EditPhysicalYardmasterCar("remove"),
        () => PhysicalYardmasterCar is not null);

    public IRelayCommand MovePhysicalYardmasterCarUpCommand => field ??= new RelayCommand(() => EditPhysicalYardmasterCar("up"),
        () => PhysicalYardmasterCar is { } car && PhysicalYardmasterCars.IndexOf(car) > 0);

    /// <summary>
    /// Enabled only when the selected car is in the list and not already last.
    /// </summary>
    public IRelayCommand MovePhysicalYardmasterCarDownCommand => field ??= new RelayCommand(() => EditPhysicalYardmasterCar("down"),
        () => PhysicalYardmasterCar is { } car && PhysicalYardmasterCars.IndexOf(car) is var index && index >= 0 && index < PhysicalYardmasterCars.Count - 1);

    public IRelayCommand AssignPhysicalYardmasterDestinationCommand => field ??= new RelayCommand(() =>
        {
            // Destination assignment is delegated to the build editor; the view only refreshes the
            // bound values and commands afterwards.
            PhysicalYardmasterBuild.AssignSelected();
            NotifyPhysicalYardmasterEditor();
        }, () => PhysicalYardmasterBuild.CanAssign);

    public IRelayCommand ClearPhysicalYardmasterDestinationCommand => field ??= new RelayCommand(() =>
        {
            PhysicalYardmasterBuild.ClearSelectedAssignment();
            NotifyPhysicalYardmasterEditor();
        }, () => PhysicalYardmasterBuild.CanClearAssignment);

    /// <summary>Orders the target so earlier deliveries are nearest the rear, as the build's blocks need.</summary>
    public IRelayCommand ArrangePhysicalYardmasterBlocksCommand => field ??= new RelayCommand(() =>
        {
            // The build editor returns the wanted id order. An empty or default result means there
            // is nothing to arrange.
            ImmutableArray<Guid> order = PhysicalYardmasterBuild.ArrangeCarIds();
            if (order.IsDefaultOrEmpty)
            {
                return;
            }
            // Ids with no matching row are dropped by OfType, so the arranged list never holds a
            // null row.
            var arranged = order.Select(id => PhysicalYardmasterCars.FirstOrDefault(row => row.Equipment.RollingStockId == id)).OfType<SimulationFormationChoice>()
                .ToList();
            PhysicalYardmasterCars.Clear();
            foreach (SimulationFormationChoice row in arranged)
            {
                PhysicalYardmasterCars.Add(row);
            }
            // Reselects the build editor's selected car when it is still listed, else the first
            // car.
            PhysicalYardmasterCar = PhysicalYardmasterCars.FirstOrDefault(row => row.Equipment.RollingStockId == PhysicalYardmasterBuild.SelectedCar?.CarId)
                ?? PhysicalYardmasterCars.FirstOrDefault();
            // Arranging keeps the entered length but clears its confirmation.
            PhysicalYardmasterConfirmed = false;
            physicalYardmasterMessage = "Blocks arranged with earlier deliveries nearest the rear. Confirm the measured full train length.";
            NotifyPhysicalYardmasterEditor();
        }, () => PhysicalYardmasterBuild.CanArrange);

    /// <summary>The target the editor holds, when the protocol accepts it.</summary>
    private SimulationYardmasterPlan? PhysicalYardmasterDraft =>
        PhysicalYardmasterLength is { } length && PhysicalYardmasterConfirmed && PhysicalYardmasterBuild.AllowsSave
        && new SimulationYardmasterPlan(PhysicalYardmasterCars.Select(static row => row.Equipment.RollingStockId).ToImmutableArray(), (double)length)
        {
            // ValidPlan judges the whole plan, including whatever TryCreateBuild returns for the
            // build part.
            Build = PhysicalYardmasterBuild.TryCreateBuild(),
        } is var plan
        && SimulationYardmasterProtocol.ValidPlan(plan)
            ? plan
            : null;

    /// <summary>
    /// With no saved yardmaster job the save creates one, so only the general checks apply; with a
    /// saved job the Plan action must pass MayYardmaster. The draft must exist in both cases.
    /// </summary>
    private bool MaySavePhysicalYardmasterTarget =>
        MaySendOperationsCommand && SelectedPhysicalEngineerJob is not null && PhysicalYardmasterDraft is not null
        && (SelectedPhysicalYardmasterJob is not { } job || MayYardmaster(SimulationYardmasterProtocol.Plan))
        && (string.IsNullOrWhiteSpace(PhysicalYardmasterNote) || Typed(PhysicalYardmasterNote) is not null);

    public IAsyncRelayCommand SavePhysicalYardmasterTargetCommand => field ??= new AsyncRelayCommand(() =>
        {
            if (!MaySavePhysicalYardmasterTarget || SelectedPhysicalEngineerJob is not { } engineer || PhysicalYardmasterDraft is not { } plan)
            {
                return Task.CompletedTask;
            }
            SimulationYardmasterJobObservation? job = SelectedPhysicalYardmasterJob;
            // Create when the trip has no yardmaster job yet, otherwise Plan on the existing one.
            string action = job is null ? SimulationYardmasterProtocol.Create : SimulationYardmasterProtocol.Plan;
            if (OperationsCommand(action, engineer.JobId, text: Typed(PhysicalYardmasterNote)) is not { } command)
            {
                return Task.CompletedTask;
            }
            // A new job gets a fresh yardmaster id and no assignment generation. An existing job
            // sends its own id and generation, and both carry the draft plan.
            command = command with
            {
                YardmasterJobId = job?.YardmasterJobId ?? Guid.NewGuid(),
                YardmasterAssignmentGeneration = job?.AssignmentGeneration,
                YardmasterPlan = plan,
            };
            // Success clears the note; every outcome goes to the yardmaster message.
            return SendOperationsCommandAsync(command, "Yardmaster target saved.", () => PhysicalYardmasterNote = "",
                message => physicalYardmasterMessage = message);
        }, () => MaySavePhysicalYardmasterTarget);

    // The stock a car can be added from: the car pages of the trip's train (the formation read).

    public string PhysicalYardmasterSearch { get => field ?? ""; set => SetProperty(ref field, value ?? ""); }

    /// <summary>
    /// A default array reads as empty, so bindings never receive an uninitialised array.
    /// </summary>
    public ImmutableArray<SimulationFormationChoice> PhysicalYardmasterStock { get => field.IsDefault ? [] : field; private set => SetProperty(ref field, value); }

    public SimulationFormationChoice? PhysicalYardmasterStockChoice
    {
        get => field;
        // Each change re-queries only the add command, whose gate reads the chosen stock.
        set { if (SetProperty(ref field, value)) AddPhysicalYardmasterCarCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// Set during a stock read. It is part of MayReadPhysicalYardmasterStock, so load and search
    /// disable while a read runs.
    /// </summary>
    private bool physicalYardmasterStockBusy;

    private bool MayReadPhysicalYardmasterStock =>
        !IsStopping && !physicalYardmasterStockBusy && CanContactBackend && client is IPhysicalFormationClient
        && SelectedPhysicalEngineerJob is not null && ControlScope() is not null;

    /// <summary>
    /// Load reads with no search text; search sends the typed text trimmed.
    /// </summary>
    public IAsyncRelayCommand LoadPhysicalYardmasterStockCommand => field ??= new AsyncRelayCommand(
        () => ReadPhysicalYardmasterStockAsync(""), () => MayReadPhysicalYardmasterStock);

    public IAsyncRelayCommand SearchPhysicalYardmasterStockCommand => field ??= new AsyncRelayCommand(
        () => ReadPhysicalYardmasterStockAsync(PhysicalYardmasterSearch.Trim()), () => MayReadPhysicalYardmasterStock);

    /// <summary>Reads the first stock page of the trip's train, with the search typed.</summary>
    private async Task ReadPhysicalYardmasterStockAsync(string search)
    {
        if (!MayReadPhysicalYardmasterStock || client is not IPhysicalFormationClient formationClient
            || ControlScope() is not { } scope || SelectedPhysicalEngineerJob is not { } engineer)
        {
            return;
        }
        // Requests page 0 for the selected trip's train with the given search.
        var intent = new PhysicalFormationRequest(scope, engineer.TrainId, 0, search);
        Guid? host = observation.RuntimeInstanceId;
        // The busy flag is set and the commands re-queried before the await, so load and search
        // disable during the read.
        physicalYardmasterStockBusy = true;
        NotifyOperationsViewCommands();
        PhysicalFormationResult result;
        try
        {
            // Cancellation reads as view closed while stopping and as interrupted otherwise. Any
            // other exception becomes an uncertain outcome.
            result = await formationClient.ReadPhysicalFormationAsync(intent, stop.Token);
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalFormationResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new PhysicalFormationResult(false, null, "account_outcome_uncertain");
        }
        // Cleared before the stopping check, so the flag is not left set after a failed or
        // cancelled read.
        physicalYardmasterStockBusy = false;
        if (IsStopping)
        {
            return;
        }
        // ApplyCurrent runs before the checks, so the reply is compared with the scope as it now
        // stands. A reply is replaced by a payload-invalid failure in three cases: it comes from
        // another runtime instance, the scope no longer matches, or it does not match the request.
        ApplyCurrent();
        if (host != observation.RuntimeInstanceId || ControlScope() is not { } current || !PhysicalFormationValidation.SameScope(current, intent.Startup)
            || !PhysicalFormationValidation.Matches(result, intent, PhysicalFormationProtocol.ReadPath, null))
        {
            result = new PhysicalFormationResult(false, null, "account_payload_invalid");
        }
        // On success the stock list is replaced, and the message says no stock matches when the
        // list is empty and clears otherwise. A successful reply without a stock array falls to
        // the error branch.
        if (result.Success && result.Formation is { Stock.IsDefault: false } formation)
        {
            PhysicalYardmasterStock = formation.Stock
                .Select(static row => new SimulationFormationChoice(row.Equipment, SimulationSessionViewModel.EquipmentTitle(row.Equipment), row.AssignedTrainId,
                    row.DetachedCutId))
                .ToImmutableArray();
            physicalYardmasterMessage = PhysicalYardmasterStock.IsEmpty ? "No stock matches." : "";
        }
        else
        {
            physicalYardmasterMessage = ControlReason(result.ErrorMessage);
        }
        NotifyPhysicalYardmasterEditor();
    }

    /// <summary>
    /// The ready inspection wins over the latest one. The "N" format has no hyphens, and the first
    /// eight hex digits are shown.
    /// </summary>
    public string PhysicalYardmasterInspectionReference => SelectedPhysicalYardmasterJob is not { } job
        ? ""
        : job.ReadyInspectionId is { } ready ? "Ready inspection " + ready.ToString("N")[..8]
        : job.LatestInspectionId is { } latest ? "Latest inspection " + latest.ToString("N")[..8]
        : "No car inspection of this train is saved yet.";

    /// <summary>
    /// Looks the same inspection up in PhysicalInspectionLedger. The text is blank when the ledger
    /// has no entry for it.
    /// </summary>
    public string PhysicalYardmasterInspectionEvidence =>
        SelectedPhysicalYardmasterJob is { } job && (job.ReadyInspectionId ?? job.LatestInspectionId) is { } inspection
        && PhysicalInspectionLedger is { Work.IsDefault: false } ledger && ledger.Work.FirstOrDefault(row => row.InspectionId == inspection) is { } work
            ? "Inspection " + work.Status + (string.IsNullOrWhiteSpace(work.Reason) ? "" : ": " + ControlReason(work.Reason))
            : "";

    /// <summary>Reads the car inspections and chooses the one the yardmaster's train last had.</summary>
    public async Task ShowPhysicalYardmasterInspectionAsync()
    {
        // Does nothing when inspections cannot be read.
        if (!CanReadPhysicalInspection)
        {
            return;
        }
        // The inspection choice is set only after the read completes, labelled with the same
        // reference text the yardmaster section shows.
        await BeginPhysicalInspectionAsync("read");
        if (SelectedPhysicalYardmasterJob is { } job && (job.ReadyInspectionId ?? job.LatestInspectionId) is { } inspection)
        {
            PhysicalInspectionWork = new SimulationInspectionChoice(inspection, PhysicalYardmasterInspectionReference);
        }
        NotifyOperationsView();
    }

    /// <summary>
    /// Each event is worded by PhysicalYardmasterEventTitle. A default event array gives an empty
    /// history.
    /// </summary>
    public ImmutableArray<string> PhysicalYardmasterHistory =>
        SelectedPhysicalYardmasterJob is { Events.IsDefault: false } job ? job.Events.Select(PhysicalYardmasterEventTitle).ToImmutableArray() : [];

    public string PhysicalYardmasterMessage => physicalYardmasterMessage ?? "";

    /// <summary>
    /// Raises change notices for the editor's bound values, then re-queries every command, because
    /// most yardmaster gates read the draft.
    /// </summary>
    private void NotifyPhysicalYardmasterEditor()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalYardmasterCar), nameof(PhysicalYardmasterLength), nameof(PhysicalYardmasterConfirmed),
                     nameof(PhysicalYardmasterStock), nameof(PhysicalYardmasterMessage),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyOperationsViewCommands();
    }

    // ---- Conductor ----

    /// <summary>The conductor job that crews the chosen engineer job.</summary>
    private SimulationConductorJobObservation? SelectedPhysicalConductorJob =>
        SelectedPhysicalEngineerJob is { } engineer && FormalOperations is { ConductorJobs.IsDefault: false } operations
            ? operations.ConductorJobs.FirstOrDefault(row => row.EngineerJobId == engineer.JobId)
            : null;

    /// <summary>
    /// Lists stage, ownership, the briefing and consist flags and the car count. Hold text and
    /// reason go on their own lines.
    /// </summary>
    public string PhysicalConductorSummary => SelectedPhysicalConductorJob is not { } job
        ? SelectedPhysicalEngineerJob is null ? "Choose an engineer job to crew." : "No conductor job crews this trip yet."
        : job.Stage
          + (job.AssignedOperatorId is { } assigned ? assigned == OperatorId ? " · assigned to you" : " · assigned to another operator" : " · unassigned")
          + (job.BriefingReviewed ? " · briefing reviewed" : "") + (job.ConsistConfirmed ? " · consist confirmed" : "")
          + (job.Equipment.IsDefaultOrEmpty ? "" : " · " + job.Equipment.Length.ToString(CultureInfo.InvariantCulture) + " cars")
          + (string.IsNullOrWhiteSpace(job.HoldText) ? "" : "\nHeld: " + job.HoldText)
          + (string.IsNullOrWhiteSpace(job.Reason) ? "" : "\n" + ControlReason(job.Reason));

    /// <summary>
    /// Create is allowed only while no conductor job crews the trip, without consulting
    /// AllowedActions. Claim needs the job to still require assignment, and the other actions need
    /// it assigned to this operator. Hold, complete and cancel also need a note Typed accepts.
    /// </summary>
    private bool MayConductor(string action) =>
        MaySendOperationsCommand && SelectedPhysicalEngineerJob is not null
        && (action == "create-conductor"
            ? SelectedPhysicalConductorJob is null
            : SelectedPhysicalConductorJob is { } job && Allows(job.AllowedActions, action)
              && (action == "claim-conductor" ? job.AssignmentRequired : job.AssignedOperatorId is { } owner && owner == OperatorId))
        && (action is not ("hold-conductor" or "complete-conductor" or "cancel-conductor") || Typed(PhysicalJobNote) is not null);

    private Task SendConductorAsync(string action, string done)
    {
        if (!MayConductor(action) || SelectedPhysicalEngineerJob is not { } engineer)
        {
            return Task.CompletedTask;
        }
        // Ready also sends the note but does not require one, so it sends null text when the box
        // is blank or Typed rejects it. The note clears on success only when text was sent.
        string? text = action is "hold-conductor" or "complete-conductor" or "cancel-conductor" or "ready-conductor" ? Typed(PhysicalJobNote) : null;
        // Every conductor command is addressed by the engineer job. Create supplies a fresh
        // conductor job id, because no conductor job exists yet for the trip.
        return SendOperationsCommandAsync(
            OperationsCommand(action, engineer.JobId, text: text, conductorJobId: SelectedPhysicalConductorJob?.ConductorJobId ?? Guid.NewGuid()),
            done, text is null ? null : () => PhysicalJobNote = "");
    }

    /// <summary>
    /// Each conductor command pairs an action name and done text with the same MayConductor gate
    /// used at send time.
    /// </summary>
    public IAsyncRelayCommand CreatePhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("create-conductor", "Conductor job created."), () => MayConductor("create-conductor"));

    public IAsyncRelayCommand ClaimPhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("claim-conductor", "Conductor job claimed."), () => MayConductor("claim-conductor"));

    public IAsyncRelayCommand ReleasePhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("release-conductor", "Conductor job released."), () => MayConductor("release-conductor"));

    public IAsyncRelayCommand CancelPhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("cancel-conductor", "Conductor job cancelled."), () => MayConductor("cancel-conductor"));

    public IAsyncRelayCommand ReviewPhysicalConductorBriefingCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("review-conductor-briefing", "Briefing reviewed."), () => MayConductor("review-conductor-briefing"));

    public IAsyncRelayCommand ConfirmPhysicalConductorConsistCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("confirm-conductor-consist", "Consist confirmed."), () => MayConductor("confirm-conductor-consist"));

    public IAsyncRelayCommand HoldPhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("hold-conductor", "Conductor hold saved."), () => MayConductor("hold-conductor"));

    public IAsyncRelayCommand ReadyPhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("ready-conductor", "Conductor ready."), () => MayConductor("ready-conductor"));

    public IAsyncRelayCommand CompletePhysicalConductorCommand => field ??= new AsyncRelayCommand(
        () => SendConductorAsync("complete-conductor", "Conductor job completed."), () => MayConductor("complete-conductor"));

    // ---- Notifications ----

    private void NotifyOperationsView()
    {
        // Raises the three message texts, both selection choices and the inspection texts, then
        // re-queries every command.
        foreach (string property in new[]
                 {
                     nameof(PhysicalOperationsMessage), nameof(HasPhysicalOperationsMessage), nameof(PhysicalHostlerMessage),
                     nameof(PhysicalYardmasterMessage), nameof(PhysicalEngineerChoice), nameof(PhysicalHostlerChoice),
                     nameof(PhysicalYardmasterInspectionReference), nameof(PhysicalYardmasterInspectionEvidence),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyOperationsViewCommands();
    }

    /// <summary>Re-reads whether each command of the operations screen can run.</summary>
    private void NotifyOperationsViewCommands()
    {
        // Lists every command on the screen. A command left out would keep a stale enabled state
        // after exchanges, input edits and selection changes.
        foreach (IRelayCommand command in new IRelayCommand[]
                 {
                     EndPhysicalOperationsCommand, AssignPhysicalDispatcherCommand, ReleasePhysicalDispatcherCommand, TakeOverPhysicalDispatcherCommand,
                     CreatePhysicalEngineerJobCommand, ClaimPhysicalEngineerJobCommand, ReleasePhysicalEngineerJobCommand, CancelPhysicalEngineerJobCommand,
                     NotePhysicalEngineerJobCommand, ArrivePhysicalEngineerJobCommand, ContinuePhysicalEngineerJobCommand, CompletePhysicalEngineerJobCommand,
                     SavePhysicalCrewPaperworkCommand, AddPhysicalHostlerEdgeCommand, CreatePhysicalHostlerCommand, ClaimPhysicalHostlerCommand,
                     ReleasePhysicalHostlerCommand, BeginPhysicalHostlerServiceCommand, RecordPhysicalHostlerServiceCommand, EndPhysicalHostlerServiceCommand,
                     ReadyPhysicalHostlerCommand, HandoffPhysicalHostlerCommand, ClaimPhysicalYardmasterCommand, ReleasePhysicalYardmasterCommand,
                     ReadyPhysicalYardmasterCommand, AcceptPhysicalYardmasterCommand, ReloadPhysicalYardmasterTargetCommand, UsePhysicalYardmasterMakeupCommand,
                     AddPhysicalYardmasterCarCommand, RemovePhysicalYardmasterCarCommand, MovePhysicalYardmasterCarUpCommand,
                     MovePhysicalYardmasterCarDownCommand, AssignPhysicalYardmasterDestinationCommand, ClearPhysicalYardmasterDestinationCommand,
                     ArrangePhysicalYardmasterBlocksCommand, SavePhysicalYardmasterTargetCommand, LoadPhysicalYardmasterStockCommand,
                     SearchPhysicalYardmasterStockCommand, CreatePhysicalConductorCommand, ClaimPhysicalConductorCommand, ReleasePhysicalConductorCommand,
                     CancelPhysicalConductorCommand, ReviewPhysicalConductorBriefingCommand, ConfirmPhysicalConductorConsistCommand,
                     HoldPhysicalConductorCommand, ReadyPhysicalConductorCommand, CompletePhysicalConductorCommand,
                 })
        {
            command.NotifyCanExecuteChanged();
        }
    }
}
