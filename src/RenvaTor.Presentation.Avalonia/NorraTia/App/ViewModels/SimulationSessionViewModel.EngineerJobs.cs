/*
 * Holds the Engineer-job side of a simulation session view model. It keeps the server's job
 * observations, the job choices, the itineraries, and the user's picks of job, itinerary, train,
 * briefing and per-job note drafts. Picking a choice resolves the matching job. Picking a job
 * restores its note draft and rebuilds the train sheet. Each setter calls NotifyOperations only
 * when the value really changed. The getters turn the selected job into display text and into Can*
 * guards for the claim, release, arrive, continue, complete, cancel and note actions.
 */
using System.Collections.ObjectModel;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private Task command = Task.CompletedTask;
    private bool disposed, busy, observed;
    private string[] trainSheetLines = [];
    private string engineerBriefing = "";
    private string engineerNote = "";
    private string operationsMessage = "Choose an inseparable engine-and-train arrangement, an itinerary, then prepare one Engineer job. The server assigns itinerary progress from live track occupancy.";


    // Translates the server's stable reason code into plain sentences rather than
    // surfacing the identifier; a found schedule leg's own sentence comes first.
    public ObservableCollection<SimulationEngineerJobObservation> EngineerJobs { get; } = [];
    public ObservableCollection<SimulationEngineerJobChoice> EngineerJobChoices { get; } = [];
    public SimulationEngineerJobChoice? SelectedEngineerJobChoice
    {
        get => selectedEngineerJobChoice;
        set
        {
            // The job is found by JobId in EngineerJobs. A null choice, or a job id with no row
            // there, leaves SelectedEngineerJob null.
            if (SetProperty(ref selectedEngineerJobChoice, value))
                SelectedEngineerJob = EngineerJobs.FirstOrDefault(job => job.JobId == value?.JobId);
        }
    }
    public string[] EngineerTrainSheetLines => trainSheetLines;
    public bool HasEngineerTrainSheetEvents => trainSheetLines.Length > 0;
    public ObservableCollection<SimulationScheduleObservation> EngineerItineraries { get; } = [];
    public bool? OperatingSession
    {
        get => operatingSession;
        set
        {
            // When the profile can no longer be chosen, the value is not stored, but
            // PropertyChanged is still raised so a bound toggle goes back to the stored value.
            Dispatcher.UIThread.VerifyAccess();
            if (!CanChooseSessionProfile)
            {
                OnPropertyChanged();
                return;
            }
            if (SetProperty(ref operatingSession, value)) NotifyOperations();
        }
    }
    /// <summary>
    /// A null profile means nothing is chosen yet. In that case CanStartChosenSession stays false.
    /// </summary>
    private string? RequestedSessionProfile => operatingSession is null ? null :
        operatingSession.Value ? "OperatingSession" : "Arcade";
    /// <summary>
    /// The choice is offered only before any session exists or after the current one has ended,
    /// because a running session's kind is fixed.
    /// </summary>
    public bool ShowSessionProfileChoice => session is null or { Status: "ended" };
    public bool CanChooseSessionProfile => CanStart;

    /// <summary>Start needs a startable page and a chosen session profile (arcade or operating session).</summary>
    public bool CanStartChosenSession => CanStart && RequestedSessionProfile is not null;
    public string SessionProfileOffLabel => operatingSession is not null ? "Arcade pickup" : "Not chosen";
    public string SessionProfileOnLabel => operatingSession is not null ? "Operating session" : "Not chosen";
    public string StartButtonText => operatingSession is true ? "Start operating session" :
        operatingSession is false ? "Start Arcade simulation" :
        "Choose Arcade or an operating session";
    public string SessionProfileDescription => operatingSession is true ?
        "Prepared jobs, briefings and recorded arrivals. You drive with the existing train controls." :
        operatingSession is false ? "Pickup operation. Drive trains without required jobs, roles or paperwork." :
        "Choose the kind of session before starting. A session's kind is fixed once it starts — to change it, end the session and start a new one.";
    /// <summary>
    /// A job observation counts only for an operating-session profile. Arcade sessions never report
    /// operations here.
    /// </summary>
    public bool HasOperations => session is { Profile: "OperatingSession" } snapshot && snapshot.Operations is not null;
    public bool HasEngineerJobs => EngineerJobs.Count > 0;
    public bool HasEngineerItineraries => EngineerItineraries.Count > 0;
    public bool HasSelectedEngineerJob => SelectedEngineerJob is not null;
    /// <summary>
    /// HasOperations is tested before the status read and only holds for a non-null session, so the
    /// ! never meets null.
    /// </summary>
    public bool CanControlOperations => Active && observed && !IsBusy && HasOperations &&
        session!.Status is "running" or "paused";
    public string OperationsMessage => operationsMessage;
    public string OperationsSavedText
    {
        get
        {
            var operations = session?.Operations;
            if (operations is null) return "No job observation available.";
            // Revisions are compared to tell saved from unsaved work. For example, Revision 3 with
            // SavedRevision 0 reads as never saved, and with SavedRevision 2 as partly saved.
            if (operations.SavedRevision != operations.Revision)
                return operations.SavedRevision <= 0 ? "This work has not yet been saved locally." :
                    "Earlier work is saved locally. Current progress has unsaved changes.";
            return "Current work is saved locally.";
        }
    }
    public SimulationEngineerJobObservation? SelectedEngineerJob
    {
        get => selectedEngineerJob;
        set
        {
            var previousId = selectedEngineerJob?.JobId;
            if (!SetProperty(ref selectedEngineerJob, value)) return;
            // The draft is swapped only when the job id changes. A fresh observation of the same
            // job keeps the note being typed.
            if (previousId != value?.JobId)
            {
                // Drafts are keyed by job id, so a note survives switching to another job and
                // back.
                engineerNote = value is not null && engineerNoteDrafts.TryGetValue(value.JobId, out var draft) ? draft : "";
                OnPropertyChanged(nameof(EngineerNote));
            }
            RefreshEngineerTrainSheet();
            NotifyOperations();
        }
    }
    public SimulationScheduleObservation? EngineerItinerary
    {
        get => engineerItinerary;
        set { if (SetProperty(ref engineerItinerary, value)) NotifyOperations(); }
    }
    public SimulationTrainViewModel? EngineerTrain
    {
        get => engineerTrain;
        set { if (SetProperty(ref engineerTrain, value)) NotifyOperations(); }
    }
    public string EngineerBriefing
    {
        get => engineerBriefing;
        set { if (SetProperty(ref engineerBriefing, value ?? "")) NotifyOperations(); }
    }
    public string EngineerNote
    {
        get => engineerNote;
        set
        {
            if (!SetProperty(ref engineerNote, value ?? "")) return;
            if (SelectedEngineerJob is { } job)
            {
                // Clearing the note drops its draft. A note over 240 characters stays in the field
                // but is not stored, so the draft keeps its last stored text.
                if (engineerNote.Length == 0) engineerNoteDrafts.Remove(job.JobId);
                else if (engineerNote.Length <= 240) engineerNoteDrafts[job.JobId] = engineerNote;
            }
            NotifyOperations();
        }
    }
    public string EngineerJobTitle
    {
        get
        {
            var job = SelectedEngineerJob;
            // The train name is looked up live. A job whose train has left Trains shows
            // "Unavailable train".
            return job is null ? "Choose an Engineer job." : $"{job.ScheduleName} · {Trains.FirstOrDefault(row => row.TrainId == job.TrainId)?.Name ?? "Unavailable train"}";
        }
    }
    public string EngineerJobBriefing => SelectedEngineerJob?.Briefing ?? "";
    public string EngineerJobAssignment
    {
        get
        {
            var job = SelectedEngineerJob;
            if (job is null) return "";
            // Both checks are needed so that an unassigned job is never shown as yours when the
            // account id is also null.
            if (job.AssignedOperatorId == Context.Account.UserId && job.AssignedOperatorId is not null) return "Assigned to you.";
            return job.AssignedOperatorId is null
                ? (job.AssignmentRequired ? "A fresh assignment is required before this work can continue." : "This job has no current Engineer assignment.")
                : "Assigned to another operator.";
        }
    }
    public string EngineerJobProgress
    {
        get
        {
            var job = SelectedEngineerJob;
            if (job is null) return "";
            // LegIndex is zero-based and clamped into 1..LegCount. For example, LegIndex 4 with
            // LegCount 3 reads "Itinerary leg 3 of 3", and RemainingDelayMs 2500 adds "Remaining
            // wait: 2.5 s."
            return "Itinerary leg " + Math.Clamp(job.LegIndex + 1, 1, job.LegCount).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " of " + job.LegCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (job.RemainingDistanceMm is { } distance ? ". Distance to stop: " + distance.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm." : ".") +
                (job.RemainingDelayMs > 0 ? " Remaining wait: " + (job.RemainingDelayMs / 1000d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " s." : "");
        }
    }
    /// <summary>
    /// With no job selected the status is empty. Any stage not listed here gets a generic prompt
    /// instead of the raw code.
    /// </summary>
    public string EngineerJobStatus => SelectedEngineerJob?.Stage switch
    {
        "ready" => "Prepared itinerary",
        "driving" => "Engineer-controlled run in progress",
        "arrived" => "Itinerary stop reached",
        "completed" => "Job completed",
        "cancelled" => "Job cancelled",
        "exception" => "Work is held. Review its current reason.",
        null => "",
        _ => "Review the current work and available actions."
    };
    public string EngineerJobReason => ExplainOperations(SelectedEngineerJob?.Reason);
    public bool HasEngineerDuty => SelectedEngineerJob?.Duty is not null;
    public string EngineerDutySummary
    {
        get
        {
            var job = SelectedEngineerJob;
            var duty = job?.Duty;
            // A non-null duty can only come from a non-null job, so job! here never meets null.
            return duty is null ? "" : EngineerDutySummaryText(job!, duty);
        }
    }
    public string EngineerDutyDetail
    {
        get
        {
            var duty = SelectedEngineerJob?.Duty;
            return duty is null ? "" : EngineerDutyDetailText(duty);
        }
    }
    /// <summary>
    /// A default notes array is treated as having no notes, so ToArray is never called on it.
    /// </summary>
    public string[] EngineerJobNotes => SelectedEngineerJob is { Notes.IsDefault: false } job
        ? job.Notes.ToArray() : [];
    public bool HasEngineerJobNotes => EngineerJobNotes.Length > 0;
    /// <summary>
    /// A job can only be created while the session is running, not paused. It also needs an
    /// unrefused itinerary with no repeat pattern that is still listed, and a train placed on a
    /// track edge that is in ScheduleTrains and has no active hostler. A valid briefing is
    /// required, and fewer than 128 jobs may exist.
    /// </summary>
    public bool CanCreateEngineerJob => CanControlOperations && EngineerItinerary is { RefusalReason: null, Pattern.Type: "none" } &&
        session!.Status == "running" && EngineerItineraries.Contains(EngineerItinerary) && EngineerTrain?.Observation.EdgeId is not null &&
        ScheduleTrains.Contains(EngineerTrain) && ActiveHostler(EngineerTrain.TrainId) is null &&
	        ValidEngineerText(EngineerBriefing) && EngineerJobs.Count < 128;
    /// <summary>
    /// Each action guard passes its action name to CanEngineerAction, so the rules for every action
    /// live in one place.
    /// </summary>
    public bool CanClaimEngineerJob => CanEngineerAction("claim");
    public bool CanReleaseEngineerJob => CanEngineerAction("release");
    public bool CanArriveEngineerJob => CanEngineerAction("arrive");
    public bool CanContinueEngineerJob => CanEngineerAction("continue");
    public bool CanCompleteEngineerJob => CanEngineerAction("complete");
    public bool CanCancelEngineerJob => CanEngineerAction("cancel");
    /// <summary>
    /// A note also needs valid text, on top of the general note action check.
    /// </summary>
    public bool CanNoteEngineerJob => CanEngineerAction("note") && ValidEngineerText(EngineerNote);
    /// <summary>
    /// The selected job's train must still be listed in Trains before the view can jump to it.
    /// </summary>
    public bool CanSelectEngineerTrain =>
        !disposed && ScopeCurrent && SelectedEngineerJob is { } job &&
        Trains.Any(row => row.TrainId == job.TrainId);
    public AsyncRelayCommand CreateEngineerJobCommand { get; private set; }
    public AsyncRelayCommand ClaimEngineerJobCommand { get; private set; }
    public AsyncRelayCommand ReleaseEngineerJobCommand { get; private set; }
}
