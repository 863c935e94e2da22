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
    public AsyncRelayCommand ArriveEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand ContinueEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand CompleteEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelEngineerJobCommand { get; private set; } = null!;
    public AsyncRelayCommand NoteEngineerJobCommand { get; private set; } = null!;
    public RelayCommand SelectEngineerTrainCommand { get; private set; } = null!;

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
                // Single throws unless exactly one train row matches. CanSelectEngineerTrain is
                // expected to guarantee that match.
                SelectedTrain = Trains.Single(row => row.TrainId == SelectedEngineerJob!.TrainId);
            }
        }, () => CanSelectEngineerTrain);
    }

    /// <summary>
    /// Note and briefing text must be non-blank and at most 240 characters, with no control
    /// characters. Surrogates are rejected too, so any character outside the Basic Multilingual
    /// Plane, such as an emoji, is refused.
    /// </summary>
    private static bool ValidEngineerText(string value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= 240
            && !value.Any(char.IsControl)
            && !value.Any(char.IsSurrogate);

    /// <summary>
    /// Completed and cancelled jobs do not count as a train's current assignment.
    /// </summary>
    private SimulationEngineerJobObservation? CurrentEngineerAssignment(Guid trainId)
        => session?.Operations?.Jobs.FirstOrDefault(job => job.TrainId == trainId && job.Stage is not ("completed" or "cancelled"));

    /// <summary>
    /// The job must still be in EngineerJobs, because a selection kept from an older snapshot must
    /// not act. A default AllowedActions array is treated as allowing nothing, since Contains would
    /// throw on it.
    /// </summary>
    private bool CanEngineerAction(string action) => CanControlOperations
        && SelectedEngineerJob is { } job
        && EngineerJobs.Contains(job)
        && !job.AllowedActions.IsDefault
        && job.AllowedActions.Contains(action);

    public Task EngineerJobAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        // "create" is checked against its own gate because no job exists yet. Every other action
        // must appear in the selected job's AllowedActions, and "note" must also pass the
        // note-text check.
        if (action == "create" ? !CanCreateEngineerJob : !CanEngineerAction(action) || action == "note" && !CanNoteEngineerJob)
        {
            return Task.CompletedTask;
        }

        var creating = action == "create";
        // The observed Revision is sent with the intent so the other side can refuse an action
        // based on stale work. That refusal comes back as "simulation_operations_changed".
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
        operationsMessage = "Waiting for the job action to be acknowledged.";
        return BeginCommand(
            () => client.SubmitSimulationOperationsCommandAsync(intent, CancellationToken.None),
            intent.SessionId);
    }

    private void RefreshEngineerTrainSheet()
    {
        OnPropertyChanged(nameof(HasEngineerDuty));
        OnPropertyChanged(nameof(EngineerDutySummary));
        OnPropertyChanged(nameof(EngineerDutyDetail));
        var events = SelectedEngineerJob is { Events.IsDefault: false } selected
            ? selected.Events
            : ImmutableArray<SimulationEngineerJobEvent>.Empty;
        // The sheet lines are rebuilt only when the job or its event sequence actually changes.
        // This avoids resetting the bound list on every snapshot.
        if (trainSheetJobId == SelectedEngineerJob?.JobId && trainSheetEvents.SequenceEqual(events))
        {
            return;
        }

        trainSheetJobId = SelectedEngineerJob?.JobId;
        trainSheetEvents = events;
        trainSheetLines = events.Select(ExplainEngineerJobEvent).ToArray();
        OnPropertyChanged(nameof(EngineerTrainSheetLines));
        OnPropertyChanged(nameof(HasEngineerTrainSheetEvents));
    }

    private void ApplyOperations(SimulationOperationsSnapshot? next, bool newSession)
    {
        ApplyStaffing(next?.Dispatcher, newSession);
        // A new session discards every selection and draft from the previous one before the
        // snapshot is applied. The selections below therefore fall back to the first entries.
        if (newSession)
        {
            selectedEngineerJob = null;
            engineerItinerary = null;
            engineerTrain = null;
            engineerNote = "";
            engineerBriefing = "";
            engineerNoteDrafts.Clear();
            operationsMessage = "Choose prepared work, then take an Engineer job. Driving remains under your throttle control.";
            // An ended session clears the profile to null. A live session sets it from Profile.
            // With no session at all, the previous value is kept.
            if (session is not null && session.Status != "ended")
            {
                operatingSession = session.Profile == "OperatingSession";
            }
            else if (session is not null) operatingSession = null;
            OnPropertyChanged(nameof(EngineerNote));
            OnPropertyChanged(nameof(EngineerBriefing));
        }

        // The ids are captured before the collections are replaced, so the same job, itinerary and
        // train can be selected again by id afterwards. When an id has gone, the first entry is
        // used instead, or null when the list is empty.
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
        selectedEngineerJob = EngineerJobs.FirstOrDefault(row => row.JobId == jobId)
            ?? EngineerJobs.FirstOrDefault();
        // Each job keeps its own note draft. When the selected job changes, its saved draft is
        // restored, or the note is cleared when the job has none.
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
        if (!Equals(selectedEngineerJobChoice, nextJobChoice))
        {
            selectedEngineerJobChoice = nextJobChoice;
            OnPropertyChanged(nameof(SelectedEngineerJobChoice));
        }
        RefreshEngineerTrainSheet();
        ApplyDispatcherDesk(next, newSession);
        ApplyConductor(newSession);
        OnPropertyChanged(nameof(SelectedEngineerJob));
        OnPropertyChanged(nameof(EngineerItinerary));
        OnPropertyChanged(nameof(EngineerTrain));
    }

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
        // A default or empty RuleIds array gives the same sentence, so the text never enumerates a
        // default array.
        parts.Add(duty.RuleIds.IsDefaultOrEmpty
            ? "No duty rule IDs are recorded."
            : "Duty rule IDs: " + string.Join(", ", duty.RuleIds.Select(id => id.ToString("D"))) + ".");
        if (duty.TenureId is { } tenureId)
        {
            parts.Add($"Duty tenure: {tenureId:D}.");
        }
        if (duty.AssignedUtc is { } assigned)
        {
            // The "u" format with invariant culture gives a sortable UTC text such as "2024-01-02
            // 03:04:05Z", whatever the user's locale.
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
    /// Saving needs a picker, a client that can produce paperwork, a non-empty session id and job
    /// id, and an account operating locally.
    /// </summary>
    public bool CanSaveCrewPaperwork => !disposed && !departing && ScopeCurrent
        && savePdfPicker is not null
        && client is ICrewPaperworkClient
        && !paperworkBusy
        && HasOperations
        && SelectedEngineerJob is { JobId: var jobId } && jobId != Guid.Empty
        && session is { SessionId: var sessionId } && sessionId != Guid.Empty
        && Context.Account.OperatesLocally();

    private void InitializePaperwork()
    {
        SaveCrewPaperworkCommand = new(() => SaveCrewPaperworkAsync(), () => CanSaveCrewPaperwork);
    }


    private async Task SaveCrewPaperworkCoreAsync()
    {
        var sessionId = session!.SessionId;
        var jobId = SelectedEngineerJob!.JobId;
        var scopeGeneration = scopeSource.Version;
        // Each save takes a new ordinal. The checks after every await and the finally block only
        // act while this ordinal is still the latest, so an older run cannot clear the busy flag
        // or overwrite the message of a newer one.
        var ordinal = ++paperworkOrdinal;
        paperworkBusy = true;
        crewPaperworkMessage = CrewPaperworkPresentation.Working;
        NotifyPaperwork();
        try
        {
            // A native save dialog cannot be scope-cancelled; its result is
            // discarded when the operating scope has already changed.
            var file = await savePdfPicker!.SaveAsync(
                CrewPaperworkPresentation.SaveTitle,
                CrewPaperworkPresentation.DefaultFileName,
                CrewPaperworkPresentation.SaveExtension,
                CrewPaperworkPresentation.FileType,
                ThrowIfCancellationRequested);
            // The dialog can stay open for a long time. Any newer save, scope change, session
            // change or job change during that time makes this run obsolete, so it returns without
            // touching the message, which now belongs to the newer state.
            if (ordinal != paperworkOrdinal || scopeGeneration != scopeSource.Version
                || sessionId != session?.SessionId || jobId != SelectedEngineerJob?.JobId)
            {
                return;
            }

            if (file is null)
            {
                crewPaperworkMessage = CrewPaperworkPresentation.Cancelled;
                return;
            }

            // The generated paperwork is disposed when this block ends, so the PDF bytes must be
            // written inside it and not kept for later.
            using var outcome = await ((ICrewPaperworkClient)client!).GenerateCrewPaperworkAsync(
                sessionId,
                jobId,
                ThrowIfCancellationRequested);
            var outcomeSessionId = sessionId;
            var outcomeJobId = jobId;
            var outcomeRevision = session.Operations!.Revision;
            // This is compared again after generation because the selected job may have changed
            // while the request was in flight. Paperwork for a job that is no longer selected is
            // reported and never written.
            if (ordinal != paperworkOrdinal || scopeGeneration != scopeSource.Version
                || sessionId != outcomeSessionId || jobId != outcomeJobId
                || SelectedEngineerJob?.JobId != outcomeJobId)
            {
                crewPaperworkMessage = "Saved paperwork no longer matches this session and job. Discard it or prepare new paperwork in the current scope.";
                return;
            }
            // Only the "paperworkSaved" classification writes the file. A stale or corrupt result
            // leaves the chosen file untouched and only changes the message.
            switch (CrewPaperworkPresentation.Classify(outcome.SourceRevision, outcome.Operations.Revision, outcome.PdfBytes))
            {
                case "paperworkStaleRejected":
                    crewPaperworkMessage = CrewPaperworkPresentation.Stale;
                    break;
                case "paperworkCorrupt":
                    crewPaperworkMessage = CrewPaperworkPresentation.Corrupt;
                    break;
                case "paperworkSaved":
                    await file.WriteAsync(outcome.PdfBytes, ThrowIfCancellationRequested);
                    crewPaperworkMessage = CrewPaperworkPresentation.Saved;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation caused by a scope change stays silent, since the old scope's message no
            // longer applies. Inside the same scope it offers a retry.
            if (scopeGeneration == scopeSource.Version) crewPaperworkMessage = CrewPaperworkPresentation.Retry;
        }
        catch (Exception exception) when (exception is AccountSessionController.ApiException or HttpRequestException or ObjectDisposedException or IOException)
        {
            if (scopeGeneration == scopeSource.Version) crewPaperworkMessage = CrewPaperworkPresentation.Retry;
        }
        finally
        {
            // The busy flag is cleared only by the run that still owns the current ordinal and
            // scope. A superseded run leaves it alone because the newer run is still working.
            if (ordinal == paperworkOrdinal && scopeGeneration == scopeSource.Version)
            {
                paperworkBusy = false;
                NotifyPaperwork();
            }
        }
    }

    private void NotifyPaperwork()
    {
        var current = SelectedEngineerJob?.JobId;
        // The selection notice replaces the message only when the selected job changes and no save
        // is running. This way a result such as Saved stays visible while the same job remains
        // selected.
        if (!paperworkBusy && current != paperworkNoticeJobId)
        {
            paperworkNoticeJobId = current;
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
        // The null-conditional is needed because NotifyPaperwork can run before
        // InitializePaperwork has created the command.
        SaveCrewPaperworkCommand?.NotifyCanExecuteChanged();
    }
    public ObservableCollection<SimulationDispatcherChoice> DispatcherChoices { get; } = [];
    public SimulationDispatcherChoice? SelectedDispatcher
    {
        get => selectedDispatcher;
        set { if (SetProperty(ref selectedDispatcher, value)) { NotifyStaffing(); } }
    }
    private SimulationDispatcherStaffing? DispatcherStaffing => session?.Operations?.Dispatcher;
    public bool HasDispatcherChoices => DispatcherChoices.Count != 0;
    public bool HasDispatcherAssignment => DispatcherStaffing?.Assignment is not null;
    public string DispatcherStaffingMessage => dispatcherStaffingMessage;
    /// <summary>
    /// AssignmentRequired selects the "Saved" prefix instead of "Assigned".
    /// </summary>
    public string DispatcherAssignmentText => DispatcherStaffing?.Assignment is { } assignment
        ? (assignment.AssignmentRequired ? "Saved Dispatcher: " : "Assigned Dispatcher: ")
            + assignment.Name + " · " + assignment.Era
        : "No Dispatcher is assigned.";
}
