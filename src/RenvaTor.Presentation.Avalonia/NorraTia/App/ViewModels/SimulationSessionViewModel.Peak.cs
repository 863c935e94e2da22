/*
 * Handles mechanical work on the locomotives of the selected train and their usage-based
 * maintenance intervals. Ten commands all go through MechanicAsync, which builds one
 * SimulationMechanicCommand, sends it through BeginCommand, checks the acknowledgement, and
 * applies the reply only if the session and train are still the same after the await.
 * NotifyMechanic resets the state when the session/train scope changes, rebuilds the unit and work
 * choice lists while keeping earlier selections where it can, and raises every dependent property
 * and CanExecute. It ends by calling NotifyUsage, because the usage properties read the selected
 * mechanic unit.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel
{
    /// <summary>
    /// Each event becomes one line: its action title, whether the current user performed it, and
    /// whether it happened in this session, followed by any outcome, serviceability, speed and
    /// text. For example, a "test" event by the current user in this session with outcome "pass"
    /// and speed 12.5 gives "Observed test · You · Current session · pass · 12.5 mph". The value is
    /// an empty array when no work is selected.
    /// </summary>
    public string[] MechanicHistory => CurrentMechanicWork?.Events.Select(entry =>
        $"{MechanicActionTitle(entry.Kind)} · {(entry.OperatorId == Context.Account.UserId ? "You" : "Another mechanic")} · {(entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")}" +
        (entry.Outcome == null ? "" : " · " + entry.Outcome) +
        (entry.Serviceability == null ? "" : " · " + entry.Serviceability) +
        (entry.MaximumSpeedMph is double speed ? " · " + speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mph" : "") +
        (entry.Text == null ? "" : ": " + entry.Text)).ToArray() ?? [];
    /// <summary>
    /// These stay null until InitializeMechanic runs. NotifyMechanic iterates over all ten
    /// commands, so it needs InitializeMechanic to have run first.
    /// </summary>
    public AsyncRelayCommand ReadMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand ProtectMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseMechanicProtectionCommand { get; private set; } = null!;
    public AsyncRelayCommand DiagnoseMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand RecordMechanicRepairCommand { get; private set; } = null!;
    public AsyncRelayCommand TestMechanicCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseMechanicToServiceCommand { get; private set; } = null!;
    /// <summary>
    /// Each command passes its action string to MechanicAsync, and its CanExecute reads the Can*
    /// property for that action. NotifyMechanic raises CanExecuteChanged again whenever mechanic
    /// state changes.
    /// </summary>
    private void InitializeMechanic()
    {
        ReadMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("read"), () => CanReadMechanic);
        CreateMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("create"), () => CanCreateMechanic);
        ClaimMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("claim"), () => CanClaimMechanic);
        ReleaseMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("release"), () => CanReleaseMechanic);
        ProtectMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("protect"), () => CanProtectMechanic);
        ReleaseMechanicProtectionCommand = new AsyncRelayCommand(() => MechanicAsync("release-protection"), () => CanReleaseMechanicProtection);
        DiagnoseMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("diagnose"), () => CanDiagnoseMechanic);
        RecordMechanicRepairCommand = new AsyncRelayCommand(() => MechanicAsync("record-repair"), () => CanRecordMechanicRepair);
        TestMechanicCommand = new AsyncRelayCommand(() => MechanicAsync("test"), () => CanTestMechanic);
        ReleaseMechanicToServiceCommand = new AsyncRelayCommand(() => MechanicAsync("release-to-service"), () => CanReleaseMechanicToService);
    }
    public async Task MechanicAsync(string action)
    {
        // VerifyAccess throws off the UI thread. The fields read and written below are not
        // synchronised.
        Dispatcher.UIThread.VerifyAccess();
        // Because the method is public, the guard is checked again here. An unknown action reaches
        // the final "&&", which gives false, so nothing is sent.
        if (!(action == "read" ? CanReadMechanic : action == "create" ? CanCreateMechanic : action == "claim" ? CanClaimMechanic : action == "release" ? CanReleaseMechanic : action == "protect" ? CanProtectMechanic : action == "release-protection" ? CanReleaseMechanicProtection : action == "diagnose" ? CanDiagnoseMechanic : action == "record-repair" ? CanRecordMechanicRepair : action == "test" ? CanTestMechanic : action == "release-to-service" && CanReleaseMechanicToService))
        {
            return;
        }

        // Captured before the await so that MatchesAcknowledgement compares the reply against the
        // state the command was built from.
        var previous = mechanic;
        var reading = action == "read";
        var creating = action == "create";
        var work = CurrentMechanicWork;
        // Read sends revision 0 and no work id. Create makes a new work order id and carries the
        // unit, kind and system. Every other action reuses the selected work's id and assignment
        // generation. Trimmed text goes only with the five reporting actions. Outcome goes only
        // with test. Serviceability goes only with release-to-service, and the maximum speed is
        // added only when that release is restricted. The last flag is false only for read.
        var intent = new SimulationMechanicCommand(session!.SessionId, reading ? 0 : mechanic!.Revision, action,
            SelectedTrain!.TrainId,
            reading ? null : creating ? Guid.NewGuid() : work!.WorkOrderId,
            reading || creating ? null : work!.AssignmentGeneration,
            creating ? MechanicUnit!.Id : null, creating ? MechanicKind : null, creating ? MechanicSystemValue : null,
            action is "create" or "diagnose" or "record-repair" or "test" or "release-to-service" ? MechanicText.Trim() : null,
            action == "test" ? MechanicOutcomeValue : null,
            action == "release-to-service" ? MechanicServiceabilityValue : null,
            action == "release-to-service" && MechanicRestricted ? (double)MechanicMaximumSpeed!.Value : null,
            !reading);
        // Set inside the lambda below, so that after BeginCommand returns the exact result it
        // handled is still available here.
        SimulationSessionResult? response = null;
        mechanicMessage = reading ? "Loading actual power and retained mechanical work." : "Waiting for the mechanical observation to be acknowledged and saved.";
        // A successful reply becomes the failure "simulation_payload_invalid" when its account
        // differs from the context account or it does not match the intent. Because "&&" binds
        // tighter than "||", any reply that carries a different session id is turned into that
        // failure as well, whether or not it succeeded.
        await BeginCommand(async () => { var result = await client.SendSimulationMechanicAsync(intent); if (result.Success && (result.Account != Context.Account || !SimulationMechanicValidation.MatchesAcknowledgement(result, intent, Context.Account.UserId, previous)) || result.Session is not null && result.Session.SessionId != intent.SessionId) result = new(false, result.Account, null, "simulation_payload_invalid"); response = result; return result; }, intent.SessionId, false);
        // During the await the view may have been disposed, or the session or train may have
        // changed. Such a reply is dropped without touching the message or calling NotifyMechanic,
        // so it never lands in the new scope.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedTrain?.TrainId != intent.TrainId) return;
        // A reply is applied only when it succeeded, carries a mechanic payload, names the current
        // session, and observed is set.
        if (response?.Success == true && response.Mechanic is { } accepted && response.Session == session && observed)
        {
            mechanic = accepted;
            // The label is left empty because NotifyMechanic looks this id up again in the rebuilt
            // MechanicWorks list. If the id is missing there, the last work is selected instead.
            if (creating) mechanicWork = new(intent.WorkOrderId!.Value, "");
            // The draft is cleared only if the user has not edited the text during the await, so a
            // newer report is not lost.
            if (intent.Text is not null && intent.Text == MechanicText.Trim()) ClearMechanicReport();
            mechanicMessage = reading ? "Mechanical work refreshed." : MechanicActionTitle(action) + " saved locally. Other role protection and movement requirements still apply.";
        }
        else mechanicMessage = response is null || response.Success ? "The mechanical outcome is unknown. Refresh saved work before choosing again." : ExplainMechanic(response.ErrorMessage);
        NotifyMechanic();
    }
    /// <summary>
    /// Writes the backing fields directly and raises no notifications. Callers rely on
    /// NotifyMechanic to publish the change.
    /// </summary>
    private void ClearMechanicReport()
    {
        mechanicText = ""; mechanicConfirmed = false;
    }
    /// <summary>
    /// "read" and any unknown action fall back to "Mechanical work".
    /// </summary>
    internal static string MechanicActionTitle(string action) => action == "create" ? "Mechanical work" : action == "claim" ? "Mechanic assignment" : action == "release" ? "Mechanic assignment release" : action == "protect" ? "Worker protection" : action == "release-protection" ? "Owner protection removal" : action == "diagnose" ? "Diagnosis" : action == "record-repair" ? "Observed repair" : action == "test" ? "Observed test" : action == "release-to-service" ? "Explicit release to service" : "Mechanical work";
    private void NotifyMechanic()
    {
        // Reentrancy guard: raising property changes can reach bound setters, which may call back
        // into this method.
        if (notifyingMechanic) return;
        notifyingMechanic = true;
        try
        {
            // The scope is null when the scope is not current or no session or train is selected.
            var scope = ScopeCurrent && session is not null && SelectedTrain is not null ? (session.SessionId, SelectedTrain.TrainId) : ((Guid, Guid)?)null;
            // Any change of scope, including to null, discards loaded work, selections and the
            // draft, and restores the defaults "corrective" and "General".
            if (mechanicScope != scope)
            {
                mechanicScope = scope;
                mechanic = null; mechanicWork = null; mechanicUnit = null;
                ClearMechanicReport();
                mechanicOutcome = ""; mechanicServiceability = ""; mechanicMaximumSpeed = null; mechanicKind = "corrective"; mechanicSystem = "General";
                mechanicMessage = "Load actual power and its retained mechanical work before recording observations.";
            }
            // The ids are saved before the lists are replaced, so the same unit and work can be
            // selected again afterwards.
            var unitId = mechanicUnit?.Id; var workId = mechanicWork?.Id;
            // Only locomotives become mechanic units.
            Replace(MechanicUnits, mechanic?.Equipment.Where(car => car.IsLocomotive).Select(car => new SimulationInspectionChoice(car.RollingStockId, EquipmentTitle(car))).ToArray() ?? []);
            mechanicUnit = MechanicUnits.FirstOrDefault(unit => unitId is Guid id && unit.Id == id) ?? MechanicUnits.FirstOrDefault();
            // Works are filtered by the unit chosen on the line above, so this step must come
            // after the unit has been resolved.
            Replace(MechanicWorks, mechanic?.Work.Where(work => work.LocomotiveId == mechanicUnit?.Id).Select(work => new SimulationInspectionChoice(work.WorkOrderId, work.WorkKind + " · " + work.SystemArea + " · " + work.Status)).ToArray() ?? []);
            mechanicWork = MechanicWorks.FirstOrDefault(work => workId is Guid id && work.Id == id) ?? MechanicWorks.LastOrDefault();
            foreach (var name in new[] { nameof(MechanicUnit), nameof(MechanicWork), nameof(MechanicKind), nameof(MechanicSystem), nameof(MechanicText), nameof(MechanicOutcome), nameof(MechanicServiceability), nameof(MechanicMaximumSpeed), nameof(MechanicConfirmed), nameof(HasMechanic), nameof(HasMechanicWork), nameof(MechanicRestricted), nameof(MechanicMessage), nameof(CanReadMechanic), nameof(CanCreateMechanic), nameof(CanClaimMechanic), nameof(CanReleaseMechanic), nameof(CanProtectMechanic), nameof(CanReleaseMechanicProtection), nameof(CanDiagnoseMechanic), nameof(CanRecordMechanicRepair), nameof(CanTestMechanic), nameof(CanReleaseMechanicToService), nameof(MechanicConditionText), nameof(MechanicAssignment), nameof(MechanicWorkStatus), nameof(MechanicReason), nameof(MechanicProtectionText), nameof(MechanicTrainCondition), nameof(HasMechanicTrainCondition), nameof(MechanicReadSummary), nameof(MechanicHistory) })
                OnPropertyChanged(name);
            foreach (var command in new AsyncRelayCommand[] { ReadMechanicCommand, CreateMechanicCommand, ClaimMechanicCommand, ReleaseMechanicCommand, ProtectMechanicCommand, ReleaseMechanicProtectionCommand, DiagnoseMechanicCommand, RecordMechanicRepairCommand, TestMechanicCommand, ReleaseMechanicToServiceCommand })
                command.NotifyCanExecuteChanged();
        }
        finally { notifyingMechanic = false; }
        // Called after the guard is released, because the usage properties depend on the
        // MechanicUnit that was just resolved.
        NotifyUsage();
    }
    /// <summary>
    /// Any change to an interval goes through UsageEdited.
    /// </summary>
    public decimal? UsageMilesInterval { get => usageMilesInterval; set { if (SetProperty(ref usageMilesInterval, value)) UsageEdited(); } }
    public decimal? UsageHoursInterval { get => usageHoursInterval; set { if (SetProperty(ref usageHoursInterval, value)) UsageEdited(); } }
    /// <summary>
    /// Editing the text or system withdraws the confirmation, so the user must confirm again before
    /// any usage action. Null is stored as "".
    /// </summary>
    public string UsageText { get => usageText; set { if (SetProperty(ref usageText, value ?? "")) { usageConfirmed = false; NotifyUsage(); } } }
    public string UsageSystem { get => usageSystem; set { if (SetProperty(ref usageSystem, value ?? "")) { usageConfirmed = false; NotifyUsage(); } } }
    public bool UsageConfirmed { get => usageConfirmed; set { if (SetProperty(ref usageConfirmed, value)) NotifyUsage(); } }
    /// <summary>
    /// The usage record for the selected mechanic unit. It is null when no usage is loaded or no
    /// record matches that unit.
    /// </summary>
    private SimulationUsageUnit? CurrentUsage => usage?.Units.FirstOrDefault(unit => unit.LocomotiveId == MechanicUnit?.Id);
    /// <summary>
    /// Maps display labels to protocol identifiers, for example "Air brakes" becomes "AirBrakes".
    /// Any other value, such as "General", is passed through unchanged.
    /// </summary>
    private string UsageSystemValue => UsageSystem switch
    {
        "Prime mover" => "PrimeMover",
        "Traction electrical" => "TractionElectrical",
        "Air brakes" => "AirBrakes",
        "Running gear" => "RunningGear",
        "Valve gear" => "ValveGear",
        _ => UsageSystem
    };
    public bool HasUsage => CurrentUsage is not null;
    public bool UsageHasDraft => usageDirty;
    public bool CanReadUsage => MechanicActive;
    /// <summary>
    /// Requires an edited, confirmed draft. An empty interval is passed as null, and ValidInterval
    /// decides whether that is allowed. The caps are 1,000,000,000 miles and 1,000,000 hours.
    /// </summary>
    public bool CanConfigureUsage => MechanicActive && CurrentUsage is not null && UsageConfirmed && usageDirty &&
        SimulationUsageProtocol.ValidInterval(UsageMilesInterval is decimal miles ? (double)miles : null, 1_000_000_000) &&
        SimulationUsageProtocol.ValidInterval(UsageHoursInterval is decimal hours ? (double)hours : null, 1_000_000);
    /// <summary>
    /// Opening is allowed only when the unit has no linked work order, the locomotive has no
    /// unreleased work, the system maps to a known area and the trimmed text is valid.
    /// </summary>
    public bool CanOpenUsageMaintenance => MechanicActive && CurrentUsage is { LinkedWorkOrderId: null } unit && mechanic is not null && UsageConfirmed && !mechanic.Work.Any(work => work.LocomotiveId == unit.LocomotiveId && work.Status != "released") && SimulationMechanicProtocol.SystemAreas.Contains(UsageSystemValue) && SimulationMechanicProtocol.ValidText(UsageText.Trim());
    /// <summary>
    /// Linking needs the selected work to be unreleased maintenance on the same locomotive as the
    /// usage record.
    /// </summary>
    public bool CanLinkUsageMaintenance => MechanicActive && CurrentUsage is { LinkedWorkOrderId: null } unit && mechanic is not null && UsageConfirmed && CurrentMechanicWork is { WorkKind: "maintenance", Status: not "released" } work && work.LocomotiveId == unit.LocomotiveId;
    /// <summary>Showing needs a confirmed link to maintenance and a mechanical read to be possible.</summary>
    public bool CanShowUsageMaintenance => CanReadMechanic && CurrentUsage is { LinkedWorkOrderId: not null };
    public string UsageMessage => usageMessage;
    /// <summary>
    /// Seconds are divided by 3600 to give hours, so 5400 seconds shows as 1.5 moving hours.
    /// </summary>
    public string UsageTotals => CurrentUsage is { } unit ? "Cumulative virtual-run usage: " + Number(unit.ScaleMiles) + " scale miles · " + Number(unit.RunSeconds / 3600d) + " moving hours." : "Select an actual locomotive and load its usage.";
    /// <summary>
    /// Subtracts the counters recorded at the last credited maintenance. For example, 1200 total
    /// scale miles minus 900 at maintenance gives 300.
    /// </summary>
    public string UsageSinceService => CurrentUsage is { } unit ? "Since credited maintenance: " + Number(unit.ScaleMiles - unit.MaintenanceScaleMiles) + " scale miles · " + Number((unit.RunSeconds - unit.MaintenanceRunSeconds) / 3600d) + " moving hours." : "";
    /// <summary>
    /// There are three cases: no plan, due, and not reached. When both intervals are due the text
    /// reads "scale miles and moving hours".
    /// </summary>
    public string UsageDue => CurrentUsage is { } unit ? unit.Plan is null ? "No usage interval configured. Due status is advisory." : unit.MaintenanceDue ? "Maintenance due: " + string.Join(" and ", new[] { unit.MilesDue ? "scale miles" : null, unit.HoursDue ? "moving hours" : null }.Where(value => value is not null)) + ". This advisory alone does not hold the train." : "Configured usage intervals have not been reached. This is not a mechanical clearance." : "";
    /// <summary>
    /// A null interval is shown as disabled rather than as zero.
    /// </summary>
    public string UsageSavedPlan => CurrentUsage?.Plan is { } plan ? "Saved intervals: " + (plan.MilesInterval is double miles ? Number(miles) + " scale miles" : "miles disabled") + " · " + (plan.HoursInterval is double hours ? Number(hours) + " moving hours" : "hours disabled") + ". Either interval can make maintenance due." : "";
}
