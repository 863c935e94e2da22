/*
 * Handles two operator tasks for a simulation session: reporting the observed position of a
 * manually thrown switch, and setting, starting or stopping the session's railroad clock.
 * NotifyManualSwitches rebuilds the switch, request and actor choice lists while keeping the
 * operator's earlier picks where they still exist. ReportManualSwitchAsync then sends one dispatch
 * command stamped with the current dispatch revision. Clock edits live in RequestedClockTime and
 * RequestedClockRatio, are checked by TryReadClockInput and sent by ClockAsync with the clock
 * revision. ApplyClock seeds those fields once per session. Both paths write message fields
 * directly and rely on NotifyManualSwitches or NotifyClock to raise property and
 * command-enablement changes, so InitializeClock must run before any clock notification.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Coordinates one replayable current simulation session over the existing desktop client.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>One explicit, truthful human report of a manually thrown switch's observed direction.</summary>
    public async Task ReportManualSwitchAsync()
    {
        // Avalonia throws here when called off the UI thread, so every field below is read and
        // written on that thread.
        Dispatcher.UIThread.VerifyAccess();
        // The command can still fire after state has changed, so the guard is checked again rather
        // than trusted.
        if (!CanReportManualSwitch) return;
        // The dispatch revision read here goes into the command, tying the report to the dispatch
        // state seen at this moment.
        var previous = session!.Dispatch;
        // The actor is captured before the await so a selection change during the send cannot
        // alter whose report was sent.
        var actor = ManualSwitchActor;
        // The request id is null when the "Report without a route request" choice is selected,
        // because that choice carries no Request.
        var intent = new SimulationDispatchCommand(session.SessionId, previous.Revision, "attest-turnout",
            SelectedManualTurnout!.TurnoutId, null, ManualSwitchPosition!)
        {
            ManualReport = new SimulationManualSwitchReportIntent(actor.Role, ManualSwitchEvidence.Trim(),
                ManualSwitchRequest?.Request?.RequestId, actor.JobId, actor.AssignmentGeneration)
        };
        // This stays null unless the send completes and assigns it; the null case is reported
        // below as an unknown outcome.
        SimulationSessionResult? response = null;
        // Written straight to the field; NotifyManualSwitches at the end raises the change.
        manualSwitchMessage = "Waiting for the observed switch report to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationDispatchAsync(intent), intent.SessionId);
        // After the await the view model may be disposed or showing another session; returning
        // here keeps that session's message untouched.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId) return;
        // Success also requires the returned session to equal the one now held and the session to
        // be observed; otherwise acceptance cannot be confirmed.
        if (response is { Success: true } && response.Session == session && observed)
        {
            // Evidence is cleared only if the operator has not edited it during the wait,
            // comparing trimmed text with what was sent.
            if (manualSwitchEvidence.Trim() == intent.ManualReport!.Evidence) manualSwitchEvidence = "";
            manualSwitchMessage = "Observed switch report acknowledged and saved. Review the current route and signal state before moving.";
        }
        else
        {
            // A missing response, or a success that could not be matched to the current session,
            // both count as unknown; only an explicit failure gets a specific explanation.
            manualSwitchMessage = response is null || response.Success
                ? "The report outcome is unknown. Refresh before reporting again."
                : ExplainManualSwitch(response.ErrorMessage);
        }
        // Rebuilds the lists from the new session and publishes the message and evidence fields
        // written directly above.
        NotifyManualSwitches();
    }

    /// <summary>
    /// Resets every manual-switch field in one tuple assignment, including the explicit-choice
    /// flag, so no earlier pick survives.
    /// </summary>
    private void ResetManualSwitches()
        => (manualSwitchScope, manualSwitchRequest, manualSwitchRequestChosen, manualSwitchActor, manualSwitchPosition, manualSwitchEvidence, manualSwitchMessage)
            = (null, null, false, null, null, "", "Choose the actual switch and request, then report what you observed.");

    private void NotifyManualSwitches()
    {
        // Replacing the bound collections can feed selections back into this method, so re-entry
        // is refused; it also waits while dispatch state is being reconciled.
        if (reconcilingManualSwitches || reconcilingDispatch) return;
        reconcilingManualSwitches = true;
        try
        {
            // Only turnouts whose ControlType is exactly "Manual" are offered.
            Replace(ManualTurnouts, Turnouts.Where(row => row.ControlType == "Manual").ToArray());
            // A different turnout means the previous evidence, request and position no longer
            // apply, so they are cleared to keep one switch's report from being sent for another.
            if (manualSwitchScope != SelectedManualTurnout?.TurnoutId)
            {
                manualSwitchScope = SelectedManualTurnout?.TurnoutId;
                manualSwitchEvidence = "";
                manualSwitchRequest = null;
                manualSwitchRequestChosen = false;
                manualSwitchPosition = null;
                manualSwitchMessage = "Review this switch's direction and report what you observed. Previous reports remain in saved history.";
            }
            // Keeps open requests of this session and turnout. Cancelled rows sort last because
            // false orders before true, then oldest first. Example: Pending created second,
            // Cancelled created first and TimedOut created third become Pending, TimedOut,
            // Cancelled. A missing Dispatch or ManualSwitches yields an empty list.
            var requests = session?.Dispatch?.ManualSwitches?.Requests
                .Where(row => row.SessionId == session.SessionId && row.TurnoutId == manualSwitchScope
                    && row.State is "Pending" or "TimedOut" or "Cancelled")
                .OrderBy(row => row.State == "Cancelled").ThenBy(row => row.CreatedAt)
                .Select(row => new SimulationManualSwitchRequestChoice(
                    row, $"{row.Position} · {ManualRouteName(row.RouteId)} · {row.State}")).ToList() ?? [];
            // The no-request entry is always present and always last, so the list is never empty.
            requests.Add(new SimulationManualSwitchRequestChoice(null, "Report without a route request"));
            var previous = manualSwitchRequest?.Request?.RequestId;
            // An earlier pick is kept only if it named a real request or the operator explicitly
            // chose the no-request entry; an automatic default is re-derived.
            var previousManualIntent = manualSwitchRequest is not null && (previous is not null || manualSwitchRequestChosen);
            Replace(ManualSwitchRequests, requests.ToArray());
            // Matching on RequestId also finds the no-request entry when the previous id was null,
            // since its Request is null too.
            manualSwitchRequest = previousManualIntent
                ? ManualSwitchRequests.FirstOrDefault(row => row.Request?.RequestId == previous)
                : null;
            // Falls back to the first entry, which is the oldest open request or, when none
            // exists, the no-request entry.
            manualSwitchRequest ??= ManualSwitchRequests.FirstOrDefault();
            // A chosen request fixes the position to the directed one; with no request the
            // operator's own position is kept.
            if (manualSwitchRequest?.Request is { } choosenRequest) manualSwitchPosition = choosenRequest.Position;
            var actor = manualSwitchActor;
            Replace(ManualSwitchActors, CurrentManualSwitchActors().ToArray());
            // The actor is kept only if role, job and assignment generation all still match; a
            // changed generation falls back to the first entry, which is the Dispatcher
            // self-attestation whenever the list is non-empty.
            manualSwitchActor = ManualSwitchActors.FirstOrDefault(row => row.Role == actor?.Role
                && row.JobId == actor?.JobId && row.AssignmentGeneration == actor?.AssignmentGeneration)
                ?? ManualSwitchActors.FirstOrDefault();
        }
        finally { reconcilingManualSwitches = false; }
        // These names are plain strings, so renaming a property will not update this list and its
        // change event would silently stop.
        foreach (var name in new[] { "HasManualSwitches", "IsPoweredTurnout", "SelectedManualTurnout", "ManualSwitchRequest", "ManualSwitchActor",
            "ManualSwitchPosition", "ManualSwitchEvidence", "HasDirectedManualSwitchRequest", "HasManualSwitchTimeout", "ManualSwitchTimeoutText",
            "ManualSwitchMessage", "ManualSwitchStatus", "ManualSwitchPointText", "ManualSwitchRequestText", "ManualSwitchReportAvailability",
            "ManualSwitchHistory", "HasManualSwitchHistory", "CanReportManualSwitch" })
            OnPropertyChanged(name);
        // CanReportManualSwitch depends on everything rebuilt above, so the command's enablement
        // is refreshed last.
        ReportManualSwitchCommand.NotifyCanExecuteChanged();
    }

    private IEnumerable<SimulationManualSwitchActorChoice> CurrentManualSwitchActors()
    {
        // With no signed-in user id or no session nothing is offered, not even the Dispatcher
        // entry.
        if (Context.Account.UserId is not { } user || session is null) yield break;
        // Whenever the list is non-empty the Dispatcher entry comes first, which
        // NotifyManualSwitches relies on for its default.
        yield return new SimulationManualSwitchActorChoice("Dispatcher", null, null, "Human Dispatcher: self-attestation");
        var operations = session.Operations;
        if (operations is null) yield break;
        // Engineer entries need a job assigned to this user, no outstanding assignment
        // requirement, and a stage other than completed or cancelled.
        foreach (var job in operations.Jobs.Where(row => row.AssignedOperatorId == user && !row.AssignmentRequired
            && row.Stage is not ("completed" or "cancelled")))
            yield return new SimulationManualSwitchActorChoice("Engineer", job.JobId, job.AssignmentGeneration,
                $"Engineer · {job.ScheduleName} · {ManualTrainName(job.TrainId)}");
        // ConductorJobs is an immutable array; enumerating a default one throws, so the remaining
        // roles are skipped.
        if (operations.ConductorJobs.IsDefault) yield break;
        foreach (var job in operations.ConductorJobs.Where(row => row.AssignedOperatorId == user && !row.AssignmentRequired
            && row.Stage is not ("completed" or "cancelled")))
            yield return new SimulationManualSwitchActorChoice("Conductor", job.ConductorJobId, job.AssignmentGeneration,
                $"Conductor · {ManualTrainName(job.TrainId)}");
        // Ground work is checked on every active conductor job, whoever the conductor is; only the
        // ground work's own assignee, role and assignment flag decide eligibility.
        foreach (var job in operations.ConductorJobs.Where(row => row.Stage is not ("completed" or "cancelled")))
            if (job.GroundWork is { AssignedOperatorId: { } assignee } work && !work.AssignmentRequired && assignee == user
                && work.Role is "Switchman" or "Brakeman")
                yield return new SimulationManualSwitchActorChoice(work.Role, work.GroundJobId, work.AssignmentGeneration,
                    $"{work.Role} · {ManualTrainName(job.TrainId)}");
    }

    /// <summary>
    /// Phrases who directed a request relative to the signed-in account, with automation taking
    /// precedence.
    /// </summary>
    private string ManualSwitchDirector(SimulationManualSwitchRequest request)
        => request.SourceKind == "Automation" ? "an automation rule"
            : request.DirectedBy == Context.Account.UserId ? "you" : "another operator";

    private string ManualRouteName(Guid? routeId)
        => Routes.FirstOrDefault(row => row.RouteId == routeId)?.Name ?? "unavailable route";

    private string ManualTrainName(Guid trainId) => Trains.FirstOrDefault(row => row.TrainId == trainId)?.Name ?? "unavailable train";

    /// <summary>
    /// Maps manual-switch reason codes to guidance; any other code, including null, falls through
    /// to ExplainDispatch.
    /// </summary>
    private static string ExplainManualSwitch(string? reason) => reason switch
    {
        "simulation_payload_invalid" => "The saved switch report could not be verified. Refresh before reporting again.",
        "no_matching_request" => "Choose the actual dispatcher direction for this switch and position.",
        "not_manual" or "simulation_manual_not_manual" => "This switch uses powered controls. Refresh the selected switch.",
        "simulation_manual_report_required" => "Use Manual switch work to submit an explicit observed position report.",
        "simulation_manual_history_capacity" => "The saved manual-work history is full. This report was not accepted.",
        "simulation_manual_assignment_changed" or "simulation_manual_assignment_required" => "The reporting assignment changed. Refresh and use your current role.",
        "simulation_manual_request_changed" => "The switch direction changed. Refresh and review the actual request.",
        _ => ExplainDispatch(reason)
    };

    /// <summary>True when the current simulation session exposes its own railroad time and rate.</summary>
    public bool HasClock => session?.Clock is not null;
    /// <summary>Railroad date and time with seconds, shown exactly like the public UTC time elsewhere.</summary>
    public string ClockTimeText => session?.Clock is { } clock
        ? clock.Time.ToString(RailroadTimeFormat, CultureInfo.InvariantCulture) : "Clock unavailable";
    /// <summary>One exact decimal multiplier over elapsed real time.</summary>
    public string ClockRateText => session?.Clock is { } clock
        ? clock.Ratio.ToString("G9", CultureInfo.InvariantCulture) + "× railroad time" : "";
    /// <summary>Independent requested-running and also-currently-advancing state.</summary>
    public string ClockStateText => ScopeCurrent && observed
        ? session?.Clock is null ? "Clock unavailable"
            : session.Clock is { Advancing: true } ? "Clock advancing"
            : session.Clock is { Running: true }
                ? session.Status == "paused" ? "Clock requested to run. Advancement is paused with the session."
                    : session.Clock.Ratio == 0 ? "Clock requested to run. Rate zero holds railroad time."
                        : "Clock requested to run. Advancement is currently held."
                : "Clock stopped"
            : "Clock observation unavailable. Refresh to reconcile.";
    /// <summary>
    /// Backed by a field that ClockAsync and ApplyClock write directly; NotifyClock publishes it.
    /// </summary>
    public string ClockMessage => clockMessage;

    /// <summary>True while the current respective session can accept a clock command.</summary>
    public bool CanControlClock => Active && observed && !IsBusy
        && session is { Status: "running" or "paused", Clock: not null };
    /// <summary>
    /// Set also needs input that parses, so an invalid time or rate disables it.
    /// </summary>
    public bool CanSetClock => CanControlClock && TryReadClockInput(out _, out _);
    /// <summary>
    /// Start is only offered while the session status is running; stop below is also allowed when
    /// paused.
    /// </summary>
    public bool CanStartClock => CanControlClock && session is { Status: "running", Clock.Running: false };
    public bool CanStopClock => CanControlClock && session?.Clock?.Running == true;
    /// <summary>
    /// Copying the observed clock into the fields does not need an active session or an idle
    /// command.
    /// </summary>
    public bool CanUseObservedClock => ScopeCurrent && observed && !disposed && !departing && session?.Clock is not null;

    public string RequestedClockTime
    {
        get => requestedClockTime;
        // Notifies only on a real change, which refreshes CanSetClock and the input hint.
        set { if (SetProperty(ref requestedClockTime, value)) NotifyClock(); }
    }

    public decimal? RequestedClockRatio
    {
        get => requestedClockRatio;
        set { if (SetProperty(ref requestedClockRatio, value)) NotifyClock(); }
    }

    /// <summary>
    /// The hint switches to format guidance as soon as the current input fails to parse.
    /// </summary>
    public string ClockInputHint => TryReadClockInput(out _, out _)
        ? "Rate 1 follows real elapsed time; higher rates advance the railroad faster. Rate 0 holds railroad time."
        : "Enter a railroad date and time as yyyy-MM-dd HH:mm:ss and a rate from 0 to 60.";

    /// <summary>
    /// Assigned in InitializeClock; NotifyClock dereferences these, so it throws if called before
    /// initialization.
    /// </summary>
    public AsyncRelayCommand SetClockCommand { get; private set; } = null!;
    public AsyncRelayCommand StartClockCommand { get; private set; } = null!;
    public AsyncRelayCommand StopClockCommand { get; private set; } = null!;
    public RelayCommand UseObservedClockCommand { get; private set; } = null!;

    private void InitializeClock()
    {
        // Each CanExecute mirrors a Can* property; ClockAsync checks the same guard again.
        SetClockCommand = new AsyncRelayCommand(() => ClockAsync("set"), () => CanSetClock);
        StartClockCommand = new AsyncRelayCommand(() => ClockAsync("start"), () => CanStartClock);
        StopClockCommand = new AsyncRelayCommand(() => ClockAsync("stop"), () => CanStopClock);
        UseObservedClockCommand = new RelayCommand(UseObservedClock, () => CanUseObservedClock);
    }

    /// <summary>Strict UTC parser, bounded rate. Never changes session railroad time by itself.</summary>
    private bool TryReadClockInput(out DateTimeOffset time, out float ratio)
    {
        // Outputs are defaulted first so callers get zero values whenever this returns false.
        time = default;
        ratio = 0;
        // The rate must lie from 0 to 60 inclusive, so 60 passes and 60.5 fails. The time must
        // match RailroadTimeFormat exactly under the invariant culture, and DateTime.MinValue is
        // rejected.
        if (requestedClockRatio is not { } value || value < 0 || value > 60 ||
            !DateTime.TryParseExact(requestedClockTime, RailroadTimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var local) || local == DateTime.MinValue) return false;
        // The parsed value is taken as UTC with a zero offset, never converted from local time.
        time = new DateTimeOffset(local, TimeSpan.Zero);
        // The decimal is narrowed to float, so a value such as 1.1 is sent as the nearest float.
        ratio = (float)requestedClockRatio.Value;
        return true;
    }

    private void UseObservedClock()
    {
        if (!CanUseObservedClock) return;
        // Overwrites any unsent edits, but only because the operator asked for the observed
        // values.
        CopyClockFields(session!.Clock!);
        NotifyClock();
    }

    /// <summary>Populate editable clock fields without losing an unsent revision (operator action or first load only).</summary>
    private void CopyClockFields(SimulationClockSnapshot clock)
    {
        requestedClockTime = clock.Time.ToString(RailroadTimeFormat, CultureInfo.InvariantCulture);
        // float to decimal keeps about seven significant digits, so the round-trip check below
        // decides whether the shown value matches the snapshot.
        var ratio = (decimal)clock.Ratio;
        // If the decimal does not convert back to the same float, the rate field is left empty
        // rather than showing a value that differs from the server's.
        requestedClockRatio = (float)ratio == clock.Ratio ? ratio : null;
        // Once set, ApplyClock stops copying snapshots, so later refreshes do not overwrite the
        // operator's edits.
        clockFieldsInitialized = true;
        OnPropertyChanged(nameof(RequestedClockTime));
        OnPropertyChanged(nameof(RequestedClockRatio));
    }

    private void ApplyClock(SimulationClockSnapshot? next, bool newSession)
    {
        // A new session clears the fields and the flag so its first clock snapshot seeds them.
        if (newSession)
        {
            clockFieldsInitialized = false;
            requestedClockTime = "";
            requestedClockRatio = null;
            clockMessage = "Set the railroad time and rate, then start its clock when you are ready.";
            OnPropertyChanged(nameof(RequestedClockTime));
            OnPropertyChanged(nameof(RequestedClockRatio));
        }
        // Seeds the fields at most once per session; a session without a clock leaves them empty
        // until one arrives.
        if (!clockFieldsInitialized && next is not null) CopyClockFields(next);
    }

    /// <summary>One fully prepared request while preserving the railroad time and rate being corrected.</summary>
    public Task ClockAsync(string action)
    {
        // The method is public, so the guard is checked again here; any action other than set,
        // start or stop does nothing.
        if (action switch { "set" => !CanSetClock, "start" => !CanStartClock, "stop" => !CanStopClock, _ => true })
            return Task.CompletedTask;
        DateTimeOffset? time = null;
        float? ratio = null;
        if (action == "set")
        {
            // The return value is ignored because CanSetClock has already confirmed the input
            // parses.
            TryReadClockInput(out var localTime, out var localRatio);
            time = localTime;
            ratio = localRatio;
        }
        // Start and stop send null time and rate, and every action carries the clock revision
        // observed now.
        var intent = new SimulationClockCommand(session!.SessionId, session.Clock!.Revision, action, time, ratio);
        clockMessage = "Waiting for the railroad clock action to complete.";
        return BeginCommand(async () =>
        {
            SimulationSessionResult result;
            // A thrown send makes the outcome unknown, so the message says so before rethrowing to
            // BeginCommand.
            try { result = await client.SendSimulationClockAsync(intent); }
            catch
            {
                if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
                    clockMessage = "The clock action's outcome is unknown. Refresh its current state before choosing again.";
                throw;
            }
            // The message is written only if this view model still shows the session the command
            // was sent for.
            if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
                clockMessage = result.Success
                    ? action == "set" ? "Railroad time and rate applied."
                        : action == "start" ? "Clock start accepted. Its current advancement is shown above."
                        : "Clock stop accepted. Train controls remain separate."
                    : ExplainClock(result.ErrorMessage);
            // Returned so BeginCommand receives the result.
            return result;
        }, intent.SessionId);
    }

    private void NotifyClock()
    {
        // Uses nameof, so renames stay in sync here, unlike the string list in
        // NotifyManualSwitches.
        foreach (var name in new[] { nameof(HasClock), nameof(ClockTimeText), nameof(ClockRateText), nameof(ClockStateText),
            nameof(ClockMessage), nameof(CanControlClock), nameof(CanSetClock), nameof(CanStartClock), nameof(CanStopClock),
            nameof(CanUseObservedClock), nameof(ClockInputHint) })
            OnPropertyChanged(name);
        SetClockCommand.NotifyCanExecuteChanged();
        StartClockCommand.NotifyCanExecuteChanged();
        StopClockCommand.NotifyCanExecuteChanged();
        UseObservedClockCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A null reason counts as an unknown outcome, and unlisted codes fall back to Explain.
    /// </summary>
    private static string ExplainClock(string? reason) => reason switch
    {
        "simulation_clock_changed" or "simulation_clock_revision_conflict" => "The clock changed before this action arrived. Review its current time and rate, then choose again.",
        "simulation_clock_invalid" or "simulation_clock_time_invalid" or "simulation_clock_ratio_invalid"
            or "simulation_clock_command_invalid" or "simulation_request_invalid" => "Choose a valid railroad date and time and a rate from 0 to 60.",
        "simulation_session_paused" or "simulation_clock_paused" => "Resume the session before starting its clock. Time and rate can still be set while paused.",
        "simulation_scope_changed" or "simulation_session_changed" => "The session changed. Refresh before choosing another clock action.",
        "simulation_session_ended" or "simulation_clock_retired" => "The clock belongs to a closed session. Start a new simulation to use it.",
        "simulation_clock_revision_exhausted" => "This session's clock can no longer accept changes. End and save the session before starting another.",
        "simulation_payload_invalid" or "simulation_outcome_uncertain" or "simulation_unavailable" or null => "The clock action's outcome is unknown. Refresh its current state before choosing again.",
        _ => Explain(reason)
    };

    /// <summary>
    /// The Has* flags below are computed from these collections and the session; nothing in this
    /// code raises their change events.
    /// </summary>
    public ObservableCollection<SimulationScheduleObservation> Schedules { get; } = new();
    public ObservableCollection<SimulationTrainViewModel> ScheduleTrains { get; } = new();
    public ObservableCollection<SimulationScheduleRunViewModel> ScheduleRuns { get; } = new();
    public bool HasSchedulesObservation => session?.Schedules is not null;
    public bool HasAuthoredSchedules => Schedules.Count > 0;
    public bool HasScheduleTrains => ScheduleTrains.Count > 0;
    public bool HasScheduleRuns => ScheduleRuns.Count > 0;
    public string ScheduleMessage => scheduleMessage;
}
