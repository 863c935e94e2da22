/*
 * Drives the Engineer job part of a simulation session screen. InitializeOperations wires each job
 * command to EngineerJobAsync with a fixed action string; that method checks the action is
 * allowed, builds a SimulationOperationsCommand stamped with the current operations revision, and
 * passes it to BeginCommand. ApplyOperations copies an operations snapshot into the bound
 * collections, keeping the selected job, itinerary and train by id where they still exist.
 * NotifyOperations then raises change notifications and CanExecute updates for the whole panel.
 * Text helpers format duty state and train-sheet lines, and further members gate crew paperwork
 * saving and show Dispatcher staffing.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// These are assigned in InitializeOperations, not at construction, so `null!` only defers the
    /// non-null promise and reading them before that call gives null.
    /// </summary>
    public AsyncRelayCommand ArriveEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand ContinueEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand CompleteEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand NoteEngineerJobCommand { get; private set; } = null!;
    public RelayCommand SelectEngineerTrainCommand { get; private set; } = null!;

    /// <summary>
    /// The other desks are initialized before the Engineer commands. Each job command calls
    /// EngineerJobAsync with its own action string, and its CanExecute reads the matching Can
    /// property.
    /// </summary>
    private void InitializeOperations()
    {
        InitializeStaffing();
        InitializeDispatcherDesk();
        InitializeConductor();
        InitializeYardmaster();
        InitializeHostler();
        CreateEngineerJobCommand = new(() => EngineerJobAsync("create"), () => CanCreateEngineerJob);
        ClaimEngineerJobCommand = new(() => EngineerJobAsync("claim"), () => CanClaimEngineerJob);
        ReleaseEngineerJobCommand = new(() => EngineerJobAsync("release"), () => CanReleaseEngineerJob);
        ArriveEngineerJobCommand = new(() => EngineerJobAsync("arrive"), () => CanArriveEngineerJob);
        ContinueEngineerJobCommand = new(() => EngineerJobAsync("continue"), () => CanContinueEngineerJob);
        CompleteEngineerJobCommand = new(() => EngineerJobAsync("complete"), () => CanCompleteEngineerJob);
        CancelEngineerJobCommand = new(() => EngineerJobAsync("cancel"), () => CanCancelEngineerJob);
        NoteEngineerJobCommand = new(() => EngineerJobAsync("note"), () => CanNoteEngineerJob);
        SelectEngineerTrainCommand = new(() =>
        {
            if (CanSelectEngineerTrain)
            {
                // Single throws when no row, or more than one row, in Trains has the job's
                // TrainId. The CanSelectEngineerTrain check is the only guard before it.
                SelectedTrain = Trains.Single(row => row.TrainId == SelectedEngineerJob!.TrainId);
            }
        }, () => CanSelectEngineerTrain);
    }

    /// <summary>
    /// The value must be non-blank, at most 240 characters counted before any trim, and free of
    /// control and surrogate characters. So "   " fails, a 241-character string fails, a string
    /// with a tab fails, and any text with an emoji fails.
    /// </summary>
    private static bool ValidEngineerText(string value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= 240
            && !value.Any(char.IsControl)
            && !value.Any(char.IsSurrogate);

    /// <summary>
    /// Returns the first job for the train whose stage is neither "completed" nor "cancelled",
    /// taken in Jobs order. Returns null when there is no session, no operations snapshot, or no
    /// such job.
    /// </summary>
    private SimulationEngineerJobObservation? CurrentEngineerAssignment(Guid trainId)
        => session?.Operations?.Jobs.FirstOrDefault(job => job.TrainId == trainId && job.Stage is not ("completed" or "cancelled"));

    /// <summary>
    /// An active Hostler job gives the throttle to its assignee; otherwise a train under a current
    /// Engineer assignment answers only to the assigned operator, and a train with neither is free.
    /// </summary>
    private bool CanDriveEngineerTrain(Guid trainId) =>
        ActiveHostler(trainId) is { } hostler
            ? hostler.AssignedOperatorId == Context.Account.UserId
            : CurrentEngineerAssignment(trainId) is not { } job || job.AssignedOperatorId == Context.Account.UserId;

    /// <summary>
    /// The Contains check rejects a selected job that is no longer in EngineerJobs after a refresh.
    /// The IsDefault check comes first because calling Contains on a default ImmutableArray would
    /// throw.
    /// </summary>
    private bool CanEngineerAction(string action) => CanControlOperations
        && SelectedEngineerJob is { } job
        && EngineerJobs.Contains(job)
        && !job.AllowedActions.IsDefault
        && job.AllowedActions.Contains(action);

    /// <summary>
    /// Must run on the UI thread. It returns a completed task without sending anything when the
    /// action is not allowed; otherwise it returns the task from BeginCommand.
    /// </summary>
    public Task EngineerJobAsync(string action)
    {
        // VerifyAccess throws off the UI thread, which protects the selection and text fields read
        // below.
        Dispatcher.UIThread.VerifyAccess();
        // The ternary binds before `||` and `&&`. So "create" checks only CanCreateEngineerJob,
        // and every other action needs CanEngineerAction. "note" must also pass
        // CanNoteEngineerJob.
        if (action == "create" ? !CanCreateEngineerJob : !CanEngineerAction(action) || action == "note" && !CanNoteEngineerJob)
        {
            return Task.CompletedTask;
        }

        var creating = action == "create";
        // The snapshot Revision travels with the intent. "create" gets a new job id plus schedule,
        // train and trimmed briefing. "note" sends the selected job id and the trimmed note. Other
        // actions, such as "claim", send only the selected job id, with null schedule, train and
        // text.
        var intent = new SimulationOperationsCommand(
            session!.SessionId,
            session.Operations!.Revision,
            action,
            creating ? Guid.NewGuid() : SelectedEngineerJob!.JobId,
            ScheduleId: creating ? EngineerItinerary!.ScheduleId : null,
            TrainId: creating ? EngineerTrain!.TrainId : null,
            Text: creating
                ? EngineerBriefing.Trim()
                : action == "note" ? EngineerNote.Trim() : null);
        // This writes the backing field, so no change notification is raised here.
        operationsMessage = "Waiting for the job action to be acknowledged.";
        return BeginCommand(
            () => SendEngineerOperationsAsync(intent, action, creating),
            intent.SessionId);
    }

    /// <summary>
    /// The three duty properties are re-announced on every call. The train-sheet lines are rebuilt
    /// and announced only when the selected job or its events have changed.
    /// </summary>
    private void RefreshEngineerTrainSheet()
    {
        OnPropertyChanged(nameof(HasEngineerDuty));
        OnPropertyChanged(nameof(EngineerDutySummary));
        OnPropertyChanged(nameof(EngineerDutyDetail));
        var events = SelectedEngineerJob is { Events.IsDefault: false } selected
            ? selected.Events
            : ImmutableArray<SimulationEngineerJobEvent>.Empty;
        // A default Events array counts as empty. When the job id matches and the events match
        // element by element, the cached lines are reused.
        if (trainSheetJobId == SelectedEngineerJob?.JobId && trainSheetEvents.SequenceEqual(events))
        {
            return;
        }

        trainSheetJobId = SelectedEngineerJob?.JobId;
        trainSheetEvents = events;
        // ToArray builds the lines once, so the bound property does not re-run
        // ExplainEngineerJobEvent on each read.
        trainSheetLines = events.Select(ExplainEngineerJobEvent).ToArray();
        OnPropertyChanged(nameof(EngineerTrainSheetLines));
        OnPropertyChanged(nameof(HasEngineerTrainSheetEvents));
    }

    /// <summary>
    /// Writes the backing fields directly and raises notifications itself, mostly at the end, so
    /// bindings see a consistent selection.
    /// </summary>
    private void ApplyOperations(SimulationOperationsSnapshot? next, bool newSession)
    {
        ApplyStaffing(next?.Dispatcher, newSession);
        // A new session clears the selections, the note and briefing text, and every saved note
        // draft before the snapshot is applied.
        if (newSession)
        {
            selectedEngineerJob = null;
            engineerItinerary = null;
            engineerTrain = null;
            engineerNote = "";
            engineerBriefing = "";
            engineerNoteDrafts.Clear();
            operationsMessage = "Choose prepared work, then take an Engineer job. Driving remains under your throttle control.";
            // A live session sets operatingSession from its Profile. An ended session sets it to
            // null. With no session at all, the field is left unchanged.
            if (session is not null && session.Status != "ended")
            {
                operatingSession = session.Profile == "OperatingSession";
            }
            else if (session is not null) operatingSession = null;
            OnPropertyChanged(nameof(EngineerNote));
            OnPropertyChanged(nameof(EngineerBriefing));
        }

        // The ids are captured before the collections are replaced, so the previous selections can
        // be found again by id afterwards.
        var jobId = selectedEngineerJob?.JobId;
        var scheduleId = engineerItinerary?.ScheduleId;
        var trainId = engineerTrain?.TrainId;
        Replace(EngineerJobs, next?.Jobs.ToArray() ?? []);
        Replace(
            EngineerJobChoices,
            EngineerJobs.Select(job => new SimulationEngineerJobChoice(
                job.JobId,
                $"{job.ScheduleName} · {Trains.FirstOrDefault(train => train.TrainId == job.TrainId)?.Name ?? "Unavailable train"}")).ToArray());
        Replace(
            EngineerItineraries,
            Schedules.Where(row => row.Pattern?.Type == "none").ToArray());
        // Restores the previous job by id, otherwise falls back to the first job. With no jobs it
        // becomes null.
        selectedEngineerJob = EngineerJobs.FirstOrDefault(row => row.JobId == jobId)
            ?? EngineerJobs.FirstOrDefault();
        // Note drafts are kept per job id. Switching to a job with no saved draft gives an empty
        // note.
        var nextNote = selectedEngineerJob is not null
            && engineerNoteDrafts.TryGetValue(selectedEngineerJob.JobId, out var saved) ? saved : "";
        if (EngineerNote != nextNote)
        {
            engineerNote = nextNote;
            OnPropertyChanged(nameof(EngineerNote));
        }
        engineerItinerary = EngineerItineraries.FirstOrDefault(row => row.ScheduleId == scheduleId)
            ?? EngineerItineraries.FirstOrDefault();
        engineerTrain = ScheduleTrains.FirstOrDefault(row => row.TrainId == trainId)
            ?? ScheduleTrains.FirstOrDefault();
        var nextJobChoice = EngineerJobChoices.FirstOrDefault(row => row.JobId == selectedEngineerJob?.JobId);
        // The choice is only notified when it actually changes, which avoids a needless binding
        // round-trip.
        if (!Equals(selectedEngineerJobChoice, nextJobChoice))
        {
            selectedEngineerJobChoice = nextJobChoice;
            OnPropertyChanged(nameof(SelectedEngineerJobChoice));
        }
        RefreshEngineerTrainSheet();
        // The Dispatcher desk and Conductor are applied after the Engineer state is settled.
        ApplyDispatcherDesk(next, newSession);
        ApplyConductor(newSession);
        OnPropertyChanged(nameof(SelectedEngineerJob));
        OnPropertyChanged(nameof(EngineerItinerary));
        OnPropertyChanged(nameof(EngineerTrain));
    }

    /// <summary>
    /// Re-announces every operations-related property and re-queries every command, ending with the
    /// paperwork section.
    /// </summary>
    private void NotifyOperations()
    {
        NotifyStaffing();
        NotifyDispatcherDesk();
        NotifyConductor();
        NotifyYardmaster();
        NotifyHostler();
        foreach (var name in new[]
        {
            nameof(OperatingSession),
            nameof(ShowSessionProfileChoice),
            nameof(CanChooseSessionProfile),
            nameof(CanStartChosenSession),
            nameof(SessionProfileOffLabel),
            nameof(SessionProfileOnLabel),
            nameof(StartButtonText),
            nameof(SessionProfileDescription),
            nameof(HasOperations),
            nameof(HasEngineerJobs),
            nameof(HasEngineerItineraries),
            nameof(HasSelectedEngineerJob),
            nameof(CanControlOperations),
            nameof(OperationsMessage),
            nameof(OperationsSavedText),
            nameof(EngineerJobTitle),
            nameof(EngineerJobBriefing),
            nameof(EngineerJobAssignment),
            nameof(EngineerJobStatus),
            nameof(EngineerJobProgress),
            nameof(EngineerJobReason),
            nameof(HasEngineerDuty),
            nameof(EngineerDutySummary),
            nameof(EngineerDutyDetail),
            nameof(EngineerJobNotes),
            nameof(HasEngineerJobNotes),
            nameof(CanCreateEngineerJob),
            nameof(CanClaimEngineerJob),
            nameof(CanReleaseEngineerJob),
            nameof(CanArriveEngineerJob),
            nameof(CanContinueEngineerJob),
            nameof(CanCompleteEngineerJob),
            nameof(CanCancelEngineerJob),
            nameof(CanNoteEngineerJob),
            nameof(CanSelectEngineerTrain)
        })
        {
            OnPropertyChanged(name);
        }

        // Calling NotifyCanExecuteChanged makes each bound button re-read its Can property.
        StartCommand.NotifyCanExecuteChanged();
        StartFreshCommand.NotifyCanExecuteChanged();
        CreateEngineerJobCommand.NotifyCanExecuteChanged();
        ClaimEngineerJobCommand.NotifyCanExecuteChanged();
        ReleaseEngineerJobCommand.NotifyCanExecuteChanged();
        ArriveEngineerJobCommand.NotifyCanExecuteChanged();
        ContinueEngineerJobCommand.NotifyCanExecuteChanged();
        CompleteEngineerJobCommand.NotifyCanExecuteChanged();
        CancelEngineerJobCommand.NotifyCanExecuteChanged();
        NoteEngineerJobCommand.NotifyCanExecuteChanged();
        SelectEngineerTrainCommand.NotifyCanExecuteChanged();
        NotifyPaperwork();
    }


    /// <summary>One line of duty state for the selected job: its status, time on duty when known,
    /// whether positive commands are held back, and the explained reason.</summary>
    private static string EngineerDutySummaryText(SimulationEngineerJobObservation job, SimulationEngineerDutyObservation duty)
    {
        // For example, status "on" with 12.5 minutes gives "Run: duty on, 12.5 minutes on duty",
        // followed by the reason. ElapsedUnavailable takes precedence over minutes. The "0.#"
        // format turns 30 into "30" and 12.54 into "12.5".
        var text = job.ScheduleName + ": duty " + duty.Status;
        text += duty.ElapsedUnavailable ? ", time on duty unavailable"
            : duty.OnDutyMinutes is { } minutes ? ", " + minutes.ToString("0.#", CultureInfo.InvariantCulture) + " minutes on duty" : "";
        // Only an explicit false adds this sentence. A null permission adds nothing.
        if (duty.PositiveCommandsAllowed == false) text += ". Positive movement commands are held";
        return text + (string.IsNullOrEmpty(duty.Reason) ? "." : ". " + ExplainOperations(duty.Reason));
    }

    /// <summary>A train-sheet line: tick, leg, event kind, who acted, and any text.</summary>
    private string ExplainEngineerJobEvent(SimulationEngineerJobEvent entry) =>
        "Tick " + entry.Tick.ToString(CultureInfo.InvariantCulture) + " · leg " + (entry.LegIndex + 1).ToString(CultureInfo.InvariantCulture) + " · " + entry.Kind +
        " · " + (entry.OperatorId is null ? "System" : entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") +
        (string.IsNullOrWhiteSpace(entry.Text) ? "" : " · " + entry.Text);

    /// <summary>
    /// Joins the sentences with spaces. Source and digest appear only when non-empty, and tenure
    /// and assignment time only when present. The rule-ID and permission sentences always appear.
    /// </summary>
    private static string EngineerDutyDetailText(SimulationEngineerDutyObservation duty)
    {
        var parts = new List<string>();
        if (duty.SourceKind is { Length: > 0 })
        {
            parts.Add($"Duty source: {duty.SourceKind}.");
        }
        if (duty.CatalogDigest is { Length: > 0 })
        {
            parts.Add($"Catalog digest: {duty.CatalogDigest}.");
        }
        // IsDefaultOrEmpty covers a default array as well as an empty one, so neither throws. Each
        // id is printed in "D" form.
        parts.Add(duty.RuleIds.IsDefaultOrEmpty
            ? "No duty rule IDs are recorded."
            : "Duty rule IDs: " + string.Join(", ", duty.RuleIds.Select(id => id.ToString("D"))) + ".");
        if (duty.TenureId is { } tenureId)
        {
            parts.Add($"Duty tenure: {tenureId:D}.");
        }
        if (duty.AssignedUtc is { } assigned)
        {
            // The "u" format gives a sortable UTC time ending in "Z", after conversion with
            // ToUniversalTime.
            parts.Add("Duty assigned at " + assigned.ToUniversalTime().ToString("u", CultureInfo.InvariantCulture) + ".");
        }
        parts.Add(duty.PositiveCommandsAllowed switch
        {
            true => "Observed positive commands are allowed.",
            false => "Observed positive commands are not allowed.",
            null => "Observed positive-command permission is unknown."
        });
        return string.Join(" ", parts);
    }
    public AsyncRelayCommand SaveCrewPaperworkCommand { get; private set; } = null!;
    public bool ShowCrewPaperwork => HasSelectedEngineerJob;
    public bool HasCrewPaperworkHistoricalLabel => CrewPaperworkHistoricalLabel.Length > 0;
    public string CrewPaperworkHistoricalLabel => CrewPaperworkPresentation.HistoricalLabel(session?.Status);
    public string CrewPaperworkMessage => crewPaperworkMessage;
    /// <summary>
    /// Saving needs a live, current scope, a PDF picker, a client that implements
    /// ICrewPaperworkClient, no save in progress, a selected job and a session whose ids are not
    /// Guid.Empty, and a locally operating account.
    /// </summary>
    public bool CanSaveCrewPaperwork => !disposed && !departing && ScopeCurrent
        && savePdfPicker is not null
        && client is ICrewPaperworkClient
        && !paperworkBusy
        && HasOperations
        && SelectedEngineerJob is { JobId: var jobId } && jobId != Guid.Empty
        && session is { SessionId: var sessionId } && sessionId != Guid.Empty
        && Context.Account.OperatesLocally();

    /// <summary>
    /// The save command's CanExecute reads CanSaveCrewPaperwork, so it needs NotifyPaperwork to
    /// refresh.
    /// </summary>
    private void InitializePaperwork()
    {
        SaveCrewPaperworkCommand = new(() => SaveCrewPaperworkAsync(), () => CanSaveCrewPaperwork);
    }


    /// <summary>
    /// The message resets only when the selected job changes and no save is running, so a message
    /// written during a save is not overwritten.
    /// </summary>
    private void NotifyPaperwork()
    {
        var current = SelectedEngineerJob?.JobId;
        if (!paperworkBusy && current != paperworkNoticeJobId)
        {
            paperworkNoticeJobId = current;
            // Clearing the selection empties the message; selecting a job shows the selection
            // notice for its schedule.
            crewPaperworkMessage = current is null
                ? ""
                : CrewPaperworkPresentation.SelectionNotice(SelectedEngineerJob?.ScheduleName);
        }
        foreach (var name in new[]
        {
            nameof(ShowCrewPaperwork),
            nameof(HasCrewPaperworkHistoricalLabel),
            nameof(CrewPaperworkHistoricalLabel),
            nameof(CrewPaperworkMessage),
            nameof(CanSaveCrewPaperwork),
        })
        {
            OnPropertyChanged(name);
        }
        // The null-conditional allows this to run before InitializePaperwork has assigned the
        // command.
        SaveCrewPaperworkCommand?.NotifyCanExecuteChanged();
    }
    public ObservableCollection<SimulationDispatcherChoice> DispatcherChoices { get; } = [];
    public SimulationDispatcherChoice? SelectedDispatcher
    {
        get => selectedDispatcher;
        // NotifyStaffing runs only when SetProperty reports that the value really changed.
        set { if (SetProperty(ref selectedDispatcher, value)) { NotifyStaffing(); } }
    }
    private SimulationDispatcherStaffing? DispatcherStaffing => session?.Operations?.Dispatcher;
    public bool HasDispatcherChoices => DispatcherChoices.Count != 0;
    public bool HasDispatcherAssignment => DispatcherStaffing?.Assignment is not null;
    public string DispatcherStaffingMessage => dispatcherStaffingMessage;
    /// <summary>
    /// For example, an assignment with AssignmentRequired set reads "Saved Dispatcher: Name · Era";
    /// otherwise the prefix is "Assigned Dispatcher: ".
    /// </summary>
    public string DispatcherAssignmentText => DispatcherStaffing?.Assignment is { } assignment
        ? (assignment.AssignmentRequired ? "Saved Dispatcher: " : "Assigned Dispatcher: ")
            + assignment.Name + " · " + assignment.Era
        : "No Dispatcher is assigned.";
}
