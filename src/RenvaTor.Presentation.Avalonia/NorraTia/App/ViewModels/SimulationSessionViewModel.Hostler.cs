using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Current-session simulation control, Communication, and finite interface peers.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>All conductors match and the drafted plan is valid.</summary>
    public bool CanCreateHostler => CanPlanHostler && session!.Status == "running" && SelectedTrain?.Observation is { EdgeId: not null, RequestedStep: <= 1, EffectiveStep: <= 1, SpeedMmPerSecond: 0 } && formation?.Members.IsDefaultOrEmpty == false && formation.TrainId == SelectedTrain.TrainId && formation.Members.All(car => car.IsLocomotive) && CurrentEngineerAssignment(SelectedTrain.TrainId) is null && !ScheduleOwnsSelectedTrain && SimulationHostlerProtocol.ValidPlan(HostlerDraft) && HostlerServiceTo <= (decimal)HostlerServiceEdge.LengthMm && HostlerReadyTo <= (decimal)HostlerReadyEdge.LengthMm && ValidEngineerText(HostlerBriefing);
    /// <summary>At least one current schedule run owns the selected train.</summary>
    private bool ScheduleOwnsSelectedTrain => session?.Schedules?.Runs.Any(run => run.TrainId == SelectedTrain?.TrainId && run.Status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired")) == true;
    /// <summary>The displayed Hostler job's allowed actions decide; a default array allows nothing.</summary>
    private bool HostlerAction(string action) =>
        CanControlOperations && HostlerJob is { AllowedActions.IsDefault: false } job && job.AllowedActions.Contains(action);
    /// <summary>Claim the displayed Hostler job.</summary>
    public bool CanClaimHostler => HostlerAction("claim-hostler");
    /// <summary>Surface the engineer's stop/observe authority for displayed work.</summary>
    public bool CanBeginHostlerService => HostlerAction("begin-hostler-service");
    /// <summary>Record visibly observed service.</summary>
    public bool CanRecordHostlerService => HostlerAction("record-hostler-service") && HostlerUnit is not null && HostlerUnits.Contains(HostlerUnit) && HostlerServiceOptions.Contains(HostlerService) && HostlerJob.Services.Any(row => row.RollingStockId == HostlerUnit.Equipment.RollingStockId && row.Kind == HostlerService && row.Evidence is null) && ValidEngineerText(HostlerEvidence);
    /// <summary>End service review after required service is observed.</summary>
    public bool CanEndHostlerService => HostlerAction("end-hostler-service");
    /// <summary>Ready reviewed, fully staged equipment.</summary>
    public bool CanReadyHostler => HostlerAction("ready-hostler");
    /// <summary>Hand ready equipment to an Engineer.</summary>
    public bool CanHandoffHostler => HostlerAction("handoff-hostler");
    /// <summary>Release a staged hostler hold in this station account.</summary>
    public bool CanReleaseHostler => HostlerAction("release-hostler");
    /// <summary>Exact terminal result of the most recent command.</summary>
    public string HostlerMessage => hostlerMessage;
    /// <summary>Current assignment state from this account's perspective.</summary>
    public string HostlerAssignment => HostlerJob is { } job ? job.AssignedOperatorId is { } assigned && assigned == Context.Account.UserId ? "Hostler: assigned to you." : job.Stage == "handed-off" ? "Power handed off. Hostler assignment closed." : job.AssignedOperatorId is not null ? "Hostler: assigned to another operator." : "Hostler assignment available. Saved service evidence remains." : "No Hostler assignment for this plan.";
    /// <summary>Concise explanation of required engineer action.</summary>
    public string HostlerStatus => HostlerJob is null ? "Load the actual train makeup. Hostler work requires locomotives without freight cars." : HostlerJob.Stage switch { "inbound" => "Move the power to its service interval using the assigned throttle.", "servicing" => "Servicing is active. Record only work you observed on each actual locomotive.", "staging" => "Service notes are saved. Move the power to its ready interval.", "ready" => "Power is staged ready for explicit handoff.", _ => "Hostler work is handed off. An Engineer job can now be prepared for this power." };
    /// <summary>Why the selected action is unavailable, if it is.</summary>
    public string HostlerReason => ExplainHostler(HostlerJob?.Reason);
    /// <summary>Engineer briefing that was saved with this interval plan.</summary>
    public string HostlerSavedBriefing => HostlerJob?.Events.FirstOrDefault(entry => entry.Kind == "create-hostler")?.Text ?? "";
    /// <summary>Authoritative plan summary from the loaded session snapshot.</summary>
    public string HostlerPlanSummary => HostlerJob is { } job ? $"Service: {HostlerTrack(job.Plan.ServiceEdgeId)} {IntervalText(job.Plan.ServiceFromMm, job.Plan.ServiceToMm)}\nReady: {HostlerTrack(job.Plan.ReadyEdgeId)} {IntervalText(job.Plan.ReadyFromMm, job.Plan.ReadyToMm)}\nTerminal speed ceiling: {job.Plan.MaximumSpeedMph.ToString("0.##", CultureInfo.InvariantCulture)} mph. Required services: {string.Join(", ", job.Plan.RequiredServices)}\nTerminal tracks: {string.Join(", ", job.Plan.TerminalEdgeIds.Select(HostlerTrack))}" : "";
    /// <summary>Whether the whole body can be observed in the required interval.</summary>
    public string HostlerPosition => HostlerJob is { } job ? (job.AtServiceTrack ? "Whole power body is within the service interval. " : "Power is not within the service interval. ") + (job.AtReadyTrack ? "Whole power body is within the ready interval." : "Power is not within the ready interval.") : "";
    /// <summary>Equipment included in the immutable hostler assignment.</summary>
    public string[] HostlerEquipmentLines => (HostlerJob?.Equipment ?? formation?.Members ?? ImmutableArray<SimulationConductorEquipment>.Empty).Select(EquipmentTitle).ToArray();
    /// <summary>Observed services plus the fixed production vocabulary.</summary>
    public ObservableCollection<string> HostlerServiceOptions { get; } = [];
    /// <summary>Each reported unit and whether required work is observed.</summary>
    public string[] HostlerServiceLines => HostlerJob?.Services.Select(row => $"{(HostlerJob.Equipment.FirstOrDefault(car => car.RollingStockId == row.RollingStockId) is { } unit ? EquipmentTitle(unit) : "Unavailable locomotive")} · {row.Kind}: {row.Evidence ?? "No observed service recorded"}").ToArray() ?? [];
    /// <summary>Saved evidence for the selected unit and current service.</summary>
    public string HostlerSelectedEvidence => HostlerJob?.Services.FirstOrDefault(row => row.RollingStockId == HostlerUnit?.Equipment.RollingStockId && row.Kind == HostlerService)?.Evidence ?? "No saved observation for this locomotive and service.";
    /// <summary>Compact, safe saved chronology.</summary>
    public string[] HostlerHistory => HostlerJob?.Events.Select(entry => $"{HostlerActionTitle(entry.Kind)} · {(entry.OperatorId == Context.Account.UserId ? "You" : "Another operator")} · {(entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")}{(entry.Service is null ? "" : $" · {entry.Service}")}{(entry.Text is null ? "" : $": {entry.Text}")}").ToArray() ?? [];
    /// <summary>
    /// Tracks missing from the placement list show a placeholder name instead of failing the
    /// summary.
    /// </summary>
    private string HostlerTrack(Guid id) => PlacementEdges.FirstOrDefault(edge => edge.EdgeId == id)?.Name ?? "Unavailable track";
    /// <summary>
    /// Invariant culture keeps the decimal point the same in every locale; for example 1234.5 shows
    /// as "1234.5" and 10 shows as "10".
    /// </summary>
    private static string IntervalText(double from, double to) => $"{from.ToString("0.##", CultureInfo.InvariantCulture)} to {to.ToString("0.##", CultureInfo.InvariantCulture)} mm";
    /// <summary>Submit a server-validated Hostler plan.</summary>
    public AsyncRelayCommand CreateHostlerCommand { get; private set; }
    /// <summary>Claim the selected Hostler job.</summary>
    public AsyncRelayCommand ClaimHostlerCommand { get; private set; }
    /// <summary>Surface the service stop/observe authority.</summary>
    public AsyncRelayCommand BeginHostlerServiceCommand { get; private set; }
    /// <summary>Record one observed service.</summary>
    public AsyncRelayCommand RecordHostlerServiceCommand { get; private set; }
    /// <summary>End service after required work is recorded.</summary>
    public AsyncRelayCommand EndHostlerServiceCommand { get; private set; }
    /// <summary>Mark the reviewed equipment staged ready.</summary>
    public AsyncRelayCommand ReadyHostlerCommand { get; private set; }
    /// <summary>Hand the ready staged work to an Engineer.</summary>
    public AsyncRelayCommand HandoffHostlerCommand { get; private set; }
    /// <summary>Release the staged hold.</summary>
    public AsyncRelayCommand ReleaseHostlerCommand { get; private set; }
    /// <summary>Add the selected edge to the under-construction service area.</summary>
    public RelayCommand AddHostlerEdgeCommand { get; private set; }
    /// <summary>Remove the selected service terminal.</summary>
    public RelayCommand RemoveHostlerEdgeCommand { get; private set; }
    /// <summary>Abandon visible draft edits and start from current train identity.</summary>
    public RelayCommand NewHostlerPlanCommand { get; private set; }
    private void InitializeHostler()
    {
        // Each command's CanExecute uses the same property that HostlerAsync checks again before
        // it sends anything.
        CreateHostlerCommand = new AsyncRelayCommand(() => HostlerAsync("create-hostler"), () => CanCreateHostler);
        ClaimHostlerCommand = new AsyncRelayCommand(() => HostlerAsync("claim-hostler"), () => CanClaimHostler);
        BeginHostlerServiceCommand = new AsyncRelayCommand(() => HostlerAsync("begin-hostler-service"), () => CanBeginHostlerService);
        RecordHostlerServiceCommand = new AsyncRelayCommand(() => HostlerAsync("record-hostler-service"), () => CanRecordHostlerService);
        EndHostlerServiceCommand = new AsyncRelayCommand(() => HostlerAsync("end-hostler-service"), () => CanEndHostlerService);
        ReadyHostlerCommand = new AsyncRelayCommand(() => HostlerAsync("ready-hostler"), () => CanReadyHostler);
        HandoffHostlerCommand = new AsyncRelayCommand(() => HostlerAsync("handoff-hostler"), () => CanHandoffHostler);
        ReleaseHostlerCommand = new AsyncRelayCommand(() => HostlerAsync("release-hostler"), () => CanReleaseHostler);
        // The guard is checked again inside the action, since Execute can be called directly
        // without CanExecute.
        AddHostlerEdgeCommand = new RelayCommand(() => { if (CanAddHostlerEdge) { HostlerTerminalEdges.Add(HostlerEdge); NotifyHostler(); } }, () => CanAddHostlerEdge);
        // Removing a terminal track also clears any service or ready interval that used it, so the
        // draft never points at a track outside the terminal set.
        RemoveHostlerEdgeCommand = new RelayCommand(() => { if (!CanRemoveHostlerEdge) return; var removed = HostlerTerminalEdge; HostlerTerminalEdges.Remove(removed); hostlerTerminalEdge = null; if (hostlerServiceEdge?.EdgeId == removed.EdgeId) { hostlerServiceEdge = null; hostlerServiceFrom = hostlerServiceTo = null; } if (hostlerReadyEdge?.EdgeId == removed.EdgeId) { hostlerReadyEdge = null; hostlerReadyFrom = hostlerReadyTo = null; } NotifyHostler(); }, () => CanRemoveHostlerEdge);
        // Dropping the viewed job and resetting the draft means the new plan starts from empty
        // inputs instead of the previously shown job.
        NewHostlerPlanCommand = new RelayCommand(() => { if (CanNewHostlerPlan) { hostlerViewedJob = null; hostlerNewPlan = true; ResetHostlerDraft(); NotifyHostler(); } }, () => CanNewHostlerPlan);
    }
    /// <summary>Submit a prevalidated hostler command and require an acknowledged server snapshot.</summary>
    public Task HostlerAsync(string action)
    {
        // Guards and fields read here are UI-bound state, so calls must come from the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // Every guard is re-evaluated at execution time, because selection, session or draft may
        // have changed since CanExecute was last raised. An unknown action string is treated as
        // not allowed and does nothing.
        if (action switch { "create-hostler" => !CanCreateHostler, "claim-hostler" => !CanClaimHostler, "begin-hostler-service" => !CanBeginHostlerService, "record-hostler-service" => !CanRecordHostlerService, "end-hostler-service" => !CanEndHostlerService, "ready-hostler" => !CanReadyHostler, "handoff-hostler" => !CanHandoffHostler, "release-hostler" => !CanReleaseHostler, _ => true }) return Task.CompletedTask;
        // The job is captured before sending so the acknowledgement is checked against the state
        // the command was built from, not whatever is shown when the reply arrives.
        var previous = HostlerJob;
        // The command carries the operations revision and the previous job's assignment
        // generation, which lets the server turn away actions built on a stale snapshot. A new job
        // id is generated only when no job is shown, which is the create case. Briefing, evidence,
        // plan, unit and service are filled only for the actions that use them and sent as null
        // otherwise.
        var intent = new SimulationOperationsCommand(session.SessionId, session.Operations.Revision, action, previous?.HostlerJobId ?? Guid.NewGuid(), null, action == "create-hostler" ? SelectedTrain.TrainId : null, action == "create-hostler" ? HostlerBriefing.Trim() : action == "record-hostler-service" ? HostlerEvidence.Trim() : null, null, null, null, null) { HostlerPlan = action == "create-hostler" ? HostlerDraft : null, HostlerRollingStockId = action == "record-hostler-service" ? HostlerUnit.Equipment.RollingStockId : null, HostlerService = action == "record-hostler-service" ? HostlerService : null, HostlerAssignmentGeneration = previous?.AssignmentGeneration };
        // The message is set before sending, so the pending state is visible while the command is
        // in flight.
        hostlerMessage = "Waiting for the Hostler action to be acknowledged and saved.";
        return BeginCommand(async () =>
        {
            // The result may be replaced below, so it is declared outside the try.
            SimulationSessionResult result;
            try { result = await client.SendSimulationOperationsAsync(intent); }
            catch { if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId) hostlerMessage = "The Hostler outcome is unknown. Refresh saved work before choosing again."; throw; }
            // A success is downgraded to a failure with "simulation_payload_invalid" unless the
            // account is unchanged, a session came back, and that session matches the sent intent
            // for this user and the prior job. A returned session for a different session id is
            // rejected even on failure, so a stray snapshot is never applied.
            if ((result.Session is { } acknowledged && acknowledged.SessionId != intent.SessionId) || (result.Success && (result.Account != Context.Account || result.Session is not { } verified || !SimulationHostlerValidation.MatchesAcknowledgement(verified, intent, Context.Account.UserId, previous)))) result = new(false, result.Account, null, "simulation_payload_invalid");
            // The message and draft are only touched if the view model is live, its scope is
            // current and the same session is still loaded; a late reply for a session the
            // operator has left changes nothing here.
            if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
            {
                // A failure message comes from the server error code, or from the invalid-payload
                // code set above.
                hostlerMessage = result.Success ? $"{HostlerActionTitle(action)} saved locally. Other movement authority and mechanical holds still apply." : ExplainHostler(result.ErrorMessage);
                if (result.Success)
                {
                    // After a successful create, the view follows the new job by its
                    // client-generated id and leaves new-plan mode.
                    if (action == "create-hostler") { hostlerViewedJob = intent.JobId; hostlerNewPlan = false; }
                    // Evidence is cleared only when the box still holds the text that was sent, so
                    // anything typed while the command was in flight is kept.
                    if (action == "record-hostler-service" && HostlerEvidence.Trim() == intent.Text) hostlerEvidence = "";
                }
            }
            // The result is returned whether or not this view was still current, so BeginCommand
            // always gets the outcome.
            return result;
        }, intent.SessionId, false);
    }
    /// <summary>Return visible Hostler inputs to their conservative defaults.</summary>
    private void ResetHostlerDraft()
    {
        // Edge selections are cleared along with the terminal list, so no service or ready pick
        // survives without its track.
        HostlerTerminalEdges.Clear(); hostlerEdge = hostlerTerminalEdge = hostlerServiceEdge = hostlerReadyEdge = null;
        hostlerServiceFrom = hostlerServiceTo = hostlerReadyFrom = hostlerReadyTo = null;
        // The default speed ceiling is 5; the draft unit is the one the plan uses for its speed
        // ceiling.
        hostlerMaximumSpeed = 5m;
        // Service flags default to false, so required services must be picked on purpose for each
        // new plan.
        hostlerBriefing = ""; hostlerFuel = hostlerSand = hostlerWater = hostlerFluids = false; hostlerEvidence = ""; hostlerUnit = null; hostlerService = "";
    }
}
