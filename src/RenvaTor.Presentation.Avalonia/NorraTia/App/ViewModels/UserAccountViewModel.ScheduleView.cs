/*
 * Turns the backend's schedule snapshot into text, choice lists and enabled states for automatic
 * train operation, and sends Read, Start, Resume and Cancel requests. Every list and text reads
 * through ShownPhysicalSchedule, which yields nothing unless the held snapshot belongs to the
 * current runtime instance and to the running startup's session. Selections live in private fields
 * whose setters refresh dependent text and command states, and NotifyScheduleViewState re-finds
 * each selection by id in a newer snapshot. RunPhysicalScheduleAsync builds and starts a request
 * in one dispatch, awaits it, then re-checks scope in a second dispatch before storing any
 * answered snapshot.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalScheduleView reads of automatic train operation: the schedule snapshot the backend
/// reported for the running startup (physicalSchedule), the schedule, train, speed and starting
/// position chosen for a run, the retained runs, and the Start/Resume/Cancel requests sent through
/// RunPhysicalScheduleAsync.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Holds a row object from the snapshot it was chosen in, so NotifyScheduleViewState swaps it
    /// for the row with the same ScheduleId when a newer snapshot arrives.
    /// </summary>
    private PhysicalScheduleDefinition? scheduleChoice;
    private PhysicalControlTrain? scheduleTrain;
    private PhysicalScheduleRunChoice? scheduleRun;
    /// <summary>
    /// The snapshot the cached scheduleRuns were built from; it is compared by reference, so the
    /// run choice list is rebuilt only when a different snapshot object is shown.
    /// </summary>
    private PhysicalScheduleSnapshot? scheduleRunsSource;
    private ImmutableArray<PhysicalScheduleRunChoice> scheduleRuns = ImmutableArray<PhysicalScheduleRunChoice>.Empty;
    /// <summary>
    /// When true, Start and Resume carry the section, offset and facing below, and
    /// ScheduleAnchorReady requires the section and offset to be valid.
    /// </summary>
    private bool scheduleAnchored;
    private PhysicalControlTrackSection? scheduleAnchorSection;
    /// <summary>
    /// Kept as typed text and parsed with the invariant culture only when checking readiness and
    /// when building a request; the default "0" is a valid offset.
    /// </summary>
    private string scheduleAnchorOffset = "0";
    private bool scheduleAnchorForward = true;
    /// <summary>
    /// True while a request is in flight; CanReadPhysicalSchedule is then false, which disables
    /// every schedule command and prevents overlapping requests.
    /// </summary>
    private bool scheduleBusy;
    /// <summary>
    /// Null and "" both appear as an empty message through PhysicalScheduleMessage.
    /// </summary>
    private string? scheduleMessage;

    /// <summary>The schedules this view read belong to the running startup on this backend.</summary>
    private bool HasPhysicalSchedule =>
        HasPhysicalStartup
        && physicalScheduleObserved
        && physicalSchedule is { } schedule
        && physicalScheduleHost == observation.RuntimeInstanceId
        && schedule.Control.SessionId == physicalStartup!.SessionId;

    /// <summary>
    /// Null whenever HasPhysicalSchedule fails, so a snapshot from another runtime instance or an
    /// earlier session shows as unread rather than as current data.
    /// </summary>
    private PhysicalScheduleSnapshot? ShownPhysicalSchedule => HasPhysicalSchedule ? physicalSchedule : null;

    /// <summary>Automatic operation is shown on the run page while a physical startup runs.</summary>
    public bool IsInPhysicalPage => HasPhysicalStartup;

    /// <summary>
    /// The busy check comes before the snapshot check. Example: 3 schedules with runs completed,
    /// running, cancelled and waiting gives "3 schedules · 2 runs active"; a held output suffix
    /// takes precedence over the inactive-control suffix.
    /// </summary>
    public string PhysicalScheduleStatusText =>
        !HasPhysicalStartup ? "Prepare the real railroad before running schedules."
        : scheduleBusy ? "Sending to the schedule runner..."
        : ShownPhysicalSchedule is not { } schedule ? "Schedules have not been read yet. Refresh them."
        : !schedule.CatalogPresent ? "This layout has no authored schedules."
        : schedule.Schedules.Length + " schedules · "
            + schedule.Runs.Count(run => run.Status is not ("completed" or "cancelled")) + " runs active"
            + (schedule.Control.OutputHeld ? " · train output is held" : schedule.Control.Active ? "" : " · train control is not active");

    /// <summary>
    /// A non-empty snapshot Reason wins; otherwise the catalog reason is used, which may itself be
    /// empty.
    /// </summary>
    private string? PhysicalScheduleFaultReason =>
        ShownPhysicalSchedule is { } schedule
            ? !string.IsNullOrEmpty(schedule.Reason) ? schedule.Reason : schedule.CatalogReason
            : null;

    public bool HasPhysicalScheduleFault => !string.IsNullOrEmpty(PhysicalScheduleFaultReason);

    public string PhysicalScheduleFaultText => ControlReason(PhysicalScheduleFaultReason);

    public bool IsPhysicalScheduleDetailsExpanded { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// A default ImmutableArray cannot be enumerated, so it is mapped to Empty; the train and
    /// section lists below use the same pattern.
    /// </summary>
    public ImmutableArray<PhysicalScheduleDefinition> PhysicalSchedules =>
        ShownPhysicalSchedule is { Schedules.IsDefault: false } schedule ? schedule.Schedules : ImmutableArray<PhysicalScheduleDefinition>.Empty;

    public PhysicalScheduleDefinition? SelectedPhysicalSchedule
    {
        get => scheduleChoice;
        set
        {
            // While stopping the new value is not stored and nothing is raised.
            if (!IsStopping && SetProperty(ref scheduleChoice, value))
            {
                OnPropertyChanged(nameof(PhysicalScheduleSummary));
                StartPhysicalScheduleCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Empty names and zero counts are omitted. Example: a row with 1 leg, StartName "A",
    /// DestinationName "B" and RepeatCount 3 gives "&lt;type&gt; · 1 leg · from A to B · repeats 3
    /// times".
    /// </summary>
    public string PhysicalScheduleSummary => scheduleChoice is not { } row ? ""
        : row.Type + " · " + row.LegCount + (row.LegCount == 1 ? " leg" : " legs")
            + (string.IsNullOrEmpty(row.StartName) ? "" : " · from " + row.StartName)
            + (string.IsNullOrEmpty(row.DestinationName) ? "" : " to " + row.DestinationName)
            + (row.RepeatCount > 0 ? " · repeats " + row.RepeatCount + " times" : "")
            + (row.QueuedStarts > 0 ? " · " + row.QueuedStarts + " starts queued" : "")
            + (string.IsNullOrEmpty(row.Reason) ? "" : " · " + ControlReason(row.Reason));

    public ImmutableArray<PhysicalControlTrain> AvailablePhysicalScheduleTrains =>
        ShownPhysicalSchedule is { Control.Trains.IsDefault: false } schedule ? schedule.Control.Trains : ImmutableArray<PhysicalControlTrain>.Empty;

    public PhysicalControlTrain? SelectedPhysicalScheduleTrain
    {
        get => scheduleTrain;
        set
        {
            if (!IsStopping && SetProperty(ref scheduleTrain, value))
            {
                OnPropertyChanged(nameof(PhysicalSchedulePositionText));
                StartPhysicalScheduleCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// The offset is rounded to whole millimetres with the invariant culture, so 152.6 reads "153
    /// mm"; the section name comes from the anchor section with the same EdgeId, or "an unknown
    /// section" when none matches.
    /// </summary>
    public string PhysicalSchedulePositionText =>
        scheduleTrain is not { } train ? "No train selected."
        : train.Position is not { } position ? "This train has no reported position."
        : "Reported " + position.OffsetMm.ToString("0", CultureInfo.InvariantCulture) + " mm into "
            + (AvailablePhysicalAnchorSections.FirstOrDefault(row => row.EdgeId == position.EdgeId) is { } section
                ? section.StartName + " to " + section.EndName : "an unknown section")
            + (position.FacingIncreasing ? ", facing forward" : ", facing back")
            + (string.IsNullOrEmpty(position.Source) ? "" : " · " + position.Source);

    /// <summary>The requested cruising step a Start sends; the drive form reads the same text.</summary>
    public string PhysicalControlSpeedText
    {
        get => controlSpeed;
        set
        {
            // Null becomes "", so the speed parse in CanStartPhysicalSchedule simply fails instead
            // of receiving null.
            if (SetProperty(ref controlSpeed, value ?? ""))
            {
                StartPhysicalScheduleCommand.NotifyCanExecuteChanged();
                // controlSpeed is also the manual drive form's speed text, so the control state is
                // refreshed as well.
                NotifyPhysicalControlState();
            }
        }
    }

    public bool IsPhysicalControlPositionAnchored
    {
        get => scheduleAnchored;
        set
        {
            // Toggling anchoring changes ScheduleAnchorReady, which gates Start and Resume.
            if (SetProperty(ref scheduleAnchored, value))
            {
                NotifyScheduleViewCommands();
            }
        }
    }

    public ImmutableArray<PhysicalControlTrackSection> AvailablePhysicalAnchorSections =>
        ShownPhysicalSchedule is { Control.TrackSections.IsDefault: false } schedule
            ? schedule.Control.TrackSections : ImmutableArray<PhysicalControlTrackSection>.Empty;

    public PhysicalControlTrackSection? SelectedPhysicalAnchorSection
    {
        get => scheduleAnchorSection;
        set
        {
            if (SetProperty(ref scheduleAnchorSection, value))
            {
                NotifyScheduleViewCommands();
            }
        }
    }

    public string PhysicalAnchorOffsetText
    {
        get => scheduleAnchorOffset;
        set
        {
            if (SetProperty(ref scheduleAnchorOffset, value ?? ""))
            {
                NotifyScheduleViewCommands();
            }
        }
    }

    public bool PhysicalAnchorForwardSame
    {
        get => scheduleAnchorForward;
        // Facing is not part of ScheduleAnchorReady, so no command refresh is needed here.
        set => SetProperty(ref scheduleAnchorForward, value);
    }

    public ImmutableArray<PhysicalScheduleRunChoice> PhysicalScheduleRuns
    {
        get
        {
            PhysicalScheduleSnapshot? schedule = ShownPhysicalSchedule;
            // The reference check makes repeated reads return the same choice objects for the same
            // snapshot, so a selected choice stays a member of the bound list.
            if (!ReferenceEquals(schedule, scheduleRunsSource))
            {
                scheduleRunsSource = schedule;
                // Each label reads "<schedule name> · <train name>: <status>", using the names
                // from ScheduleRunTitle.
                scheduleRuns = schedule is { Runs.IsDefault: false }
                    ? schedule.Runs.Select(run => new PhysicalScheduleRunChoice(run, ScheduleRunTitle(schedule, run) + ": " + run.Status)).ToImmutableArray()
                    : ImmutableArray<PhysicalScheduleRunChoice>.Empty;
            }
            return scheduleRuns;
        }
    }

    public PhysicalScheduleRunChoice? SelectedPhysicalScheduleRun
    {
        get => scheduleRun;
        set
        {
            // Title, progress and arrival text depend on the selected run, and Resume and Cancel
            // depend on its allowed actions.
            if (!IsStopping && SetProperty(ref scheduleRun, value))
            {
                OnPropertyChanged(nameof(PhysicalScheduleRunTitle));
                OnPropertyChanged(nameof(PhysicalScheduleProgressText));
                OnPropertyChanged(nameof(PhysicalScheduleArrivalEstimateText));
                NotifyScheduleViewCommands();
            }
        }
    }

    public bool HasPhysicalScheduleRun => !PhysicalScheduleRuns.IsEmpty;

    public string PhysicalScheduleRunTitle =>
        scheduleRun is { } choice && ShownPhysicalSchedule is { } schedule ? ScheduleRunTitle(schedule, choice.Source) : "";

    /// <summary>
    /// The leg number is one-based and clamped to LegCount, so LegIndex 3 of 3 legs reads "leg 3 of
    /// 3". The delay rounds up to whole seconds: 1 ms and 1000 ms give 1 s, 1001 ms gives 2 s.
    /// </summary>
    public string PhysicalScheduleProgressText => scheduleRun?.Source is not { } run ? "Choose a retained run."
        : run.Status + " · leg " + Math.Min(run.LegIndex + 1, run.LegCount) + " of " + run.LegCount
            + " · step " + run.RequestedSpeedStep
            + (run.RemainingDelayMs > 0 ? " · departs in " + (run.RemainingDelayMs + 999) / 1000 + " s" : "")
            + (string.IsNullOrEmpty(run.Reason) ? "" : " · " + ControlReason(run.Reason));

    /// <summary>
    /// The detection time is converted from UTC to the local clock and shown on a 24-hour clock.
    /// </summary>
    public string PhysicalScheduleArrivalEstimateText => scheduleRun?.Source is not { } run ? ""
        : run.LastArrival is not { } arrival ? "No arrival detected yet."
        : "Last arrival detected at " + arrival.DetectedAtUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            + (arrival.StopAcknowledged ? "; the stop was acknowledged." : "; the stop is not acknowledged yet.");

    public string PhysicalScheduleMessage => scheduleMessage ?? "";

    /// <summary>
    /// Each command is created once, on first access, through its field-backed getter; all four
    /// route through RunPhysicalScheduleAsync with a different path.
    /// </summary>
    public IAsyncRelayCommand RefreshPhysicalScheduleCommand =>
        field ??= new AsyncRelayCommand(() => RunPhysicalScheduleAsync(PhysicalScheduleProtocol.ReadPath), () => CanReadPhysicalSchedule);

    public IAsyncRelayCommand StartPhysicalScheduleCommand =>
        field ??= new AsyncRelayCommand(() => RunPhysicalScheduleAsync(PhysicalScheduleProtocol.StartPath), () => CanStartPhysicalSchedule);

    public IAsyncRelayCommand ResumeSelectedPhysicalScheduleCommand =>
        field ??= new AsyncRelayCommand(() => RunPhysicalScheduleAsync(PhysicalScheduleProtocol.ResumePath), () => CanActOnScheduleRun("resume"));

    public IAsyncRelayCommand CancelSelectedPhysicalScheduleCommand =>
        field ??= new AsyncRelayCommand(() => RunPhysicalScheduleAsync(PhysicalScheduleProtocol.CancelPath), () => CanActOnScheduleRun("cancel"));

    /// <summary>
    /// Base condition for every schedule command: not stopping, a running startup, a reachable
    /// backend, a client that supports schedules and no request in flight.
    /// </summary>
    private bool CanReadPhysicalSchedule =>
        !IsStopping && HasPhysicalStartup && CanContactBackend && client is IPhysicalScheduleClient && !scheduleBusy;

    /// <summary>A reported starting position names a section and a non-negative offset.</summary>
    private bool ScheduleAnchorReady =>
        !scheduleAnchored
        || scheduleAnchorSection is not null
        && double.TryParse(scheduleAnchorOffset, NumberStyles.Float, CultureInfo.InvariantCulture, out double offset)
        && double.IsFinite(offset) && offset >= 0;

    /// <summary>
    /// Start also needs a shown snapshot whose control is active and not held, a chosen schedule
    /// and train, a ready anchor, and a whole-number speed step from 2 to 128; "1" or "129" keep it
    /// disabled.
    /// </summary>
    private bool CanStartPhysicalSchedule =>
        CanReadPhysicalSchedule && ShownPhysicalSchedule is { Control: { Active: true, OutputHeld: false } }
        && scheduleChoice is not null && scheduleTrain is not null && ScheduleAnchorReady
        && int.TryParse(controlSpeed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int step) && step is >= 2 and <= 128;

    /// <summary>
    /// The run must list the action among its AllowedActions; only Resume also needs a ready
    /// anchor, since only Resume of the two can carry one.
    /// </summary>
    private bool CanActOnScheduleRun(string action) =>
        CanReadPhysicalSchedule && HasPhysicalSchedule && scheduleRun?.Source is { } run
        && !run.AllowedActions.IsDefault && run.AllowedActions.Contains(action)
        && (action != "resume" || ScheduleAnchorReady);

    /// <summary>
    /// When the schedule list exists but has no matching id the name reads "Direct path"; a train
    /// id with no match reads "Retained train".
    /// </summary>
    private static string ScheduleRunTitle(PhysicalScheduleSnapshot schedule, PhysicalScheduleRun run) =>
        (schedule.Schedules.IsDefault ? null : schedule.Schedules.FirstOrDefault(row => row.ScheduleId == run.ScheduleId)?.Name ?? "Direct path")
        + " · " + ((schedule.Control.Trains.IsDefault ? null : schedule.Control.Trains.FirstOrDefault(row => row.TrainId == run.TrainId)?.Name)
            ?? "Retained train");

    /// <summary>
    /// Sends one schedule request for the running startup; its answer is applied only while the same
    /// backend, account, files and layout stand.
    /// </summary>
    private async Task RunPhysicalScheduleAsync(string path)
    {
        // Filled during the first dispatch and read after the await; together they record the
        // request and the scope it was made in.
        PhysicalScheduleRequest? intent = null;
        PhysicalScheduleSnapshot? previous = null;
        Guid? host = null;
        Guid? actor = null;
        Guid? mount = null;
        Guid? layout = null;
        UserAccountObservation? requested = null;
        Task<PhysicalScheduleResult>? request = null;
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping) return;
            ApplyCurrent();
            // The command's condition is evaluated again here because state may have changed since
            // the command was enabled; the read path and any other path use the read check.
            bool allowed = path switch
            {
                PhysicalScheduleProtocol.StartPath => CanStartPhysicalSchedule,
                PhysicalScheduleProtocol.ResumePath => CanActOnScheduleRun("resume"),
                PhysicalScheduleProtocol.CancelPath => CanActOnScheduleRun("cancel"),
                _ => CanReadPhysicalSchedule,
            };
            // Returning here leaves request null, so the method ends without sending anything.
            if (!allowed || client is not IPhysicalScheduleClient schedules || ControlScope() is not { } scope)
                return;
            // Start, Resume and Cancel carry the held snapshot's revision, while a read sends
            // revision 0; the speed parse cannot fail here because CanStartPhysicalSchedule
            // already proved it parses.
            intent = path switch
            {
                PhysicalScheduleProtocol.StartPath => new PhysicalScheduleRequest(scope, physicalSchedule!.Revision,
                    scheduleChoice!.ScheduleId, scheduleTrain!.TrainId,
                    SpeedStep: int.Parse(controlSpeed, NumberStyles.Integer, CultureInfo.InvariantCulture)),
                PhysicalScheduleProtocol.ResumePath or PhysicalScheduleProtocol.CancelPath =>
                    new PhysicalScheduleRequest(scope, physicalSchedule!.Revision, RunId: scheduleRun!.Source.RunId),
                _ => new PhysicalScheduleRequest(scope, 0L),
            };
            // A reported starting position rides on Start and Resume only.
            if (scheduleAnchored && path is PhysicalScheduleProtocol.StartPath or PhysicalScheduleProtocol.ResumePath)
                intent = intent with
                {
                    EdgeId = scheduleAnchorSection!.EdgeId,
                    OffsetMm = double.Parse(scheduleAnchorOffset, NumberStyles.Float, CultureInfo.InvariantCulture),
                    FacingIncreasing = scheduleAnchorForward,
                };
            // These captured values are compared against current state once the answer arrives.
            previous = physicalSchedule;
            host = observation.RuntimeInstanceId;
            actor = observation.Snapshot.UserId;
            mount = files.MountId;
            layout = files.SelectedLayoutId;
            requested = observation;
            // Set before sending, so every schedule command stays disabled until the second
            // dispatch clears it.
            scheduleBusy = true;
            scheduleMessage = "";
            NotifyState();
            request = path == PhysicalScheduleProtocol.ReadPath
                ? schedules.ReadPhysicalScheduleAsync(intent, stop.Token)
                : schedules.SendPhysicalScheduleAsync(path, intent, stop.Token);
        });
        // Null when the first dispatch refused the request or the view was stopping.
        if (request is null) return;
        PhysicalScheduleResult result;
        // Cancellation becomes a failed result with reason runtime_request_cancelled, so the
        // second dispatch still runs and clears the busy flag.
        try { result = await request; }
        catch (OperationCanceledException) { result = new(false, null!, "runtime_request_cancelled"); }
        await UiDispatch.PostTracked(() =>
        {
            if (IsStopping) return;
            ApplyCurrent();
            // Cleared before the checks, so every outcome that reaches this dispatch, including a
            // refused answer, re-enables the commands.
            scheduleBusy = false;
            // Checks run in order: changed scope, an answer that does not match the request, then
            // an older revision within the same session. Example: held revision 7 and answered
            // revision 6 in the same session give physical_schedule_response_superseded. An answer
            // from a different session is accepted at any revision.
            if (intent is null || requested is null || host != observation.RuntimeInstanceId
                || !SameSignedInFilesUser(requested, observation)
                || files.MountId != mount || files.SelectedLayoutId != layout)
                result = new(false, null!, "auth_account_changed");
            else if (!PhysicalScheduleValidation.Matches(result, intent, path, actor, previous))
                result = new(false, null!, "account_payload_invalid");
            else if (result.Schedules is { } answered && physicalSchedule is { } held
                && answered.Control.SessionId == held.Control.SessionId && answered.Revision < held.Revision)
                result = new(false, null!, "physical_schedule_response_superseded");
            else if (result.Schedules is { } current)
            {
                // Only an accepted answer replaces the snapshot, recorded against the host
                // captured when sending; a failed read with no snapshot instead marks schedules
                // unobserved.
                physicalSchedule = current;
                physicalScheduleHost = host;
                physicalScheduleObserved = true;
            }
            else if (!result.Success && path == PhysicalScheduleProtocol.ReadPath)
                physicalScheduleObserved = false;
            // A successful read leaves the message empty; any failure shows its reason through
            // ControlReason.
            scheduleMessage = result.Success
                ? path switch
                {
                    PhysicalScheduleProtocol.StartPath => "Schedule run started.",
                    PhysicalScheduleProtocol.ResumePath => "Run resumed.",
                    PhysicalScheduleProtocol.CancelPath => "Run cancelled.",
                    _ => "",
                }
                : ControlReason(result.ErrorMessage);
            NotifyState();
        });
    }

    /// <summary>Keeps the chosen schedule, train, section and run where they still stand in the current snapshot.</summary>
    private void NotifyScheduleViewState()
    {
        // Each selection is re-found by id in the current lists; a missing id makes FirstOrDefault
        // give null, clearing the selection, except that the schedule, train and run setters
        // ignore changes while stopping.
        if (scheduleChoice is { } chosen)
            SelectedPhysicalSchedule = PhysicalSchedules.FirstOrDefault(row => row.ScheduleId == chosen.ScheduleId);
        if (scheduleTrain is { } train)
            SelectedPhysicalScheduleTrain = AvailablePhysicalScheduleTrains.FirstOrDefault(row => row.TrainId == train.TrainId);
        if (scheduleAnchorSection is { } section)
            SelectedPhysicalAnchorSection = AvailablePhysicalAnchorSections.FirstOrDefault(row => row.EdgeId == section.EdgeId);
        if (scheduleRun is { } run)
            SelectedPhysicalScheduleRun = PhysicalScheduleRuns.FirstOrDefault(row => row.Source.RunId == run.Source.RunId);
        // Raised last so command states reflect the re-matched selections.
        NotifyScheduleViewCommands();
    }

    /// <summary>
    /// The four commands are refreshed together because each depends on CanReadPhysicalSchedule.
    /// </summary>
    private void NotifyScheduleViewCommands()
    {
        RefreshPhysicalScheduleCommand.NotifyCanExecuteChanged();
        StartPhysicalScheduleCommand.NotifyCanExecuteChanged();
        ResumeSelectedPhysicalScheduleCommand.NotifyCanExecuteChanged();
        CancelSelectedPhysicalScheduleCommand.NotifyCanExecuteChanged();
    }
}
