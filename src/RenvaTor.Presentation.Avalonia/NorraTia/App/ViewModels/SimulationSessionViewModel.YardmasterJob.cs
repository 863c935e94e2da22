/*
 * Backs the Yardmaster preparation panel of a simulation session. The backend's Yardmaster job is
 * found through the selected train's Engineer itinerary. Its saved target, actual equipment,
 * inspection links and event history are turned into display strings. The editable target is built
 * from car choices, a length and an optional build editor, gated by the train being stopped and by
 * backend-allowed actions. NotifyHostler refreshes the Hostler panel's selections and raises its
 * property and command notifications under a reentrancy flag.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Optional build section; when enabled, TryYardmasterPlan attaches its build to the plan, and
    /// a failed build blocks saving.
    /// </summary>
    public YardmasterBuildEditor YardmasterBuild { get; } = new();
    /// <summary>
    /// Target car order as edited, first entry first; TryYardmasterPlan sends the rolling-stock ids
    /// in this order.
    /// </summary>
    public ObservableCollection<SimulationFormationChoice> YardmasterCars { get; } = [];
    public SimulationFormationChoice? YardmasterCar
    {
        get => yardmasterCar;
        set
        {
            // While notifyingYardmaster is set, SetProperty is never reached, so a selection
            // pushed during a refresh is dropped rather than stored or re-notified.
            if (notifyingYardmaster || !SetProperty(ref yardmasterCar, value))
                return;
            NotifyYardmaster();
        }
    }
    public SimulationFormationChoice? YardmasterStock
    {
        get => yardmasterStock;
        set
        {
            if (notifyingYardmaster || !SetProperty(ref yardmasterStock, value))
                return;
            NotifyYardmaster();
        }
    }
    public decimal? YardmasterLength
    {
        get => yardmasterLength;
        set
        {
            // Any length change clears confirmation, so the operator must confirm again before
            // CanSaveYardmasterTarget can turn true.
            if (!SetProperty(ref yardmasterLength, value))
                return;
            yardmasterConfirmed = false;
            NotifyYardmaster();
        }
    }
    public bool YardmasterConfirmed
    {
        get => yardmasterConfirmed;
        set
        {
            if (SetProperty(ref yardmasterConfirmed, value))
                NotifyYardmaster();
        }
    }
    /// <summary>
    /// The train's current Engineer assignment wins; the selected Engineer job is used only when it
    /// belongs to the same train. With no train selected, the lookup uses Guid.Empty.
    /// </summary>
    private SimulationEngineerJobObservation? YardmasterEngineer =>
        CurrentEngineerAssignment(SelectedTrain?.TrainId ??
            Guid.Empty) ?? (SelectedEngineerJob?.TrainId == SelectedTrain?.TrainId
                ? SelectedEngineerJob
                : null);

    /// <summary>
    /// Matches a Yardmaster job to the itinerary by engineer job id; the first match in session
    /// order is taken.
    /// </summary>
    public SimulationYardmasterJobObservation? YardmasterJob
    {
        get
        {
            var engineer = YardmasterEngineer;
            return session?.Operations?.YardmasterJobs.FirstOrDefault(job =>
                job.EngineerJobId == engineer?.JobId);
        }
    }

    public bool HasYardmasterJob => YardmasterJob is not null;

    public string YardmasterMessage => yardmasterMessage;
    public string YardmasterTrip =>
        YardmasterEngineer is null
            ? "Prepare an Engineer itinerary for this train first. " +
                "Its Yardmaster preparation is optional until you create it."
            : YardmasterEngineer.ScheduleName + " · " +
                (SelectedTrain?.Name ??
                    "Selected train");

    /// <summary>
    /// Three outcomes: the job's operator equals the signed-in user, no operator is set, or someone
    /// else holds it.
    /// </summary>
    public string YardmasterAssignment =>
        YardmasterJob is null
            ? "No Yardmaster preparation saved for this trip."
            : YardmasterJob.AssignedOperatorId is not null &&
                YardmasterJob.AssignedOperatorId ==
                Context.Account.UserId
                    ? "Yardmaster: assigned to you."
                    : YardmasterJob.AssignedOperatorId is null
                        ? "Yardmaster assignment available. Earlier " +
                            "evidence is retained."
                        : "Yardmaster: assigned to another operator.";

    /// <summary>
    /// With a job, three sentences are joined: handoff state (accepted before ready), whether the
    /// target matches, and whether the train is at the origin.
    /// </summary>
    public string YardmasterStatus =>
        YardmasterJob is null
            ? "A saved target requests preparation; it does not move, " +
                "attach or certify cars."
            : (YardmasterJob.HandoffAccepted
                ? "Road crew accepted this preparation. "
                : YardmasterJob.ReadyForHandoff
                    ? "Ready for the assigned Engineer to accept. "
                    : "Preparation is not ready for handoff. ") +
                (YardmasterJob.TargetMatches
                    ? "Actual car order and length match the target. "
                    : "Actual train does not match the saved target. ") +
                (YardmasterJob.AtOrigin
                    ? "Train is at the trip origin."
                    : "Train is away from the trip origin.");

    public string YardmasterReason =>
        ExplainYardmaster(YardmasterJob?.Reason);

    /// <summary>
    /// Invariant "0.##" keeps at most two decimals without trailing zeros, so 1234.5 shows "1234.5
    /// mm" and 1200 shows "1200 mm".
    /// </summary>
    public string YardmasterActualLength =>
        YardmasterJob is null ? ""
            : "Actual measured train length: " +
                YardmasterJob.ActualLengthMm.ToString(
                    "0.##", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// Numbering is 1-based: the first target car reads "1. " followed by its title.
    /// </summary>
    public string[] YardmasterTargetLines =>
        YardmasterJob?.TargetEquipment.Select((car, index) =>
                $"{index + 1}. {EquipmentTitle(car)}").ToArray()
            ?? [];
    public string[] YardmasterActualLines =>
        YardmasterJob?.ActualEquipment.Select((car, index) =>
                $"{index + 1}. {EquipmentTitle(car)}").ToArray()
            ?? [];
    /// <summary>
    /// Locomotives come from the saved target when a job exists, otherwise from the loaded
    /// formation; with neither, the list is empty. This count also limits CanAddYardmasterCar.
    /// </summary>
    public string[] YardmasterPowerLines => (YardmasterJob?.TargetEquipment ??
        formation?.Members ?? ImmutableArray<SimulationConductorEquipment>.Empty)
        .Where(car => car.IsLocomotive)
        .Select(EquipmentTitle)
        .ToArray();
    public string YardmasterInspectionReference
    {
        get
        {
            var job = YardmasterJob;
            // Without a latest inspection id, the text is empty when there is no job at all, so
            // nothing is shown.
            if (job?.LatestInspectionId is not { } inspectionId)
                return job is null
                    ? ""
                    : "No inspection report is available for this train.";
            // Readiness is current only when it points at the latest inspection id; a different id
            // means a newer report arrived after readiness was declared.
            return job.ReadyInspectionId is null
                ? "An inspection report is available. Yardmaster readiness " +
                    "has not been declared."
                : job.ReadyInspectionId == job.LatestInspectionId
                    ? "Readiness references the latest inspection report."
                    : "A newer inspection requires review before this train " +
                        "can be handed over.";
        }
    }

    public string YardmasterInspectionEvidence
    {
        get
        {
            if (YardmasterJob?.LatestInspectionId is not { } inspectionId)
                return "No Car Inspector report is currently identified for " +
                    "this preparation.";
            // The report is looked up in the locally loaded Car Inspector work; when it is absent,
            // the operator is sent to that view instead.
            var work = inspection?.Work.FirstOrDefault(item =>
                item.InspectionId == inspectionId);
            return work is null
                ? "The latest report is identified by the backend. Open Car " +
                    "Inspector to review its actual status, observations and " +
                    "findings."
                : (work.Status == "completed"
                    ? "Completed inspection: "
                    : "Inspection in progress: ") +
                    work.Equipment.Count(car => !car.IsLocomotive) +
                    " cars. " + (work.SourceMatches
                        ? "Report matches the current train. "
                        : "The train has changed since this report. ") +
                    (work.ReadyForDeparture
                        ? "Current inspection clearance is recorded. "
                        : "Current inspection clearance is withheld. ") +
                    (work.Events
                        .LastOrDefault(entry => entry.Kind == "complete")
                        ?.Text ?? "Review the retained report.");
        }
    }

    /// <summary>
    /// Each event reads "title · who · which session", then "N cars, L mm" when the event carries a
    /// plan, then ": text" when it has text.
    /// </summary>
    public string[] YardmasterHistory =>
        YardmasterJob?.Events.Select(entry =>
                YardmasterActionTitle(entry.Kind) + " · " +
                    (entry.OperatorId == Context.Account.UserId
                        ? "You"
                        : "Another operator") + " · " +
                    (entry.SessionId == session?.SessionId
                        ? "Current session"
                        : "Earlier session") +
                    (entry.Plan is { } savedPlan
                        ? " · " + savedPlan.CarIds.Length + " cars, " +
                            savedPlan.LengthMm.ToString(
                                "0.##", CultureInfo.InvariantCulture) + " mm"
                        : "") + (entry.Text is null
                        ? ""
                        : ": " + entry.Text))
                .ToArray()
            ?? [];

    private bool YardmasterActive =>
        CanControlOperations && SelectedTrain is not null;

    /// <summary>
    /// Stopped means positioned on an edge, requested and effective steps at most 1, and speed
    /// exactly zero; any motion disables editing.
    /// </summary>
    private bool YardmasterStopped =>
        SelectedTrain?.Observation is { EdgeId: not null } observation &&
            observation.RequestedStep <= 1 &&
            observation.EffectiveStep <= 1 &&
            observation.SpeedMmPerSecond == 0;

    /// <summary>
    /// An existing job defers to the backend's "plan-yardmaster" permission. Without a job, the
    /// itinerary must still be on leg 0 in stage "ready" with no "departed" event, so a target can
    /// only be created before the trip starts.
    /// </summary>
    public bool CanEditYardmasterTarget =>
        YardmasterActive && YardmasterStopped && (YardmasterJob is not null
            ? YardmasterAction("plan-yardmaster")
            : YardmasterEngineer is
            {
                LegIndex: 0,
                Stage: "ready"
            } itinerary &&
            !itinerary.Events.Any(entry => entry.Kind == "departed"));

    /// <summary>
    /// The current makeup can be copied only when the loaded formation belongs to the selected
    /// train.
    /// </summary>
    public bool CanUseYardmasterMakeup =>
        CanEditYardmasterTarget && formation?.TrainId ==
            SelectedTrain?.TrainId;

    /// <summary>
    /// A car may be added only if it is offered stock, is not a locomotive, is not already listed
    /// by rolling-stock id, and cars plus locomotives stay under 512. With 2 locomotives, 509 cars
    /// still allow one more; 510 do not.
    /// </summary>
    public bool CanAddYardmasterCar =>
        CanEditYardmasterTarget &&
            YardmasterStock is { } stock &&
            FormationStock.Contains(stock) &&
            !stock.Equipment.IsLocomotive &&
            !YardmasterCars.Any(car =>
                car.Equipment.RollingStockId ==
                    stock.Equipment.RollingStockId) &&
            YardmasterCars.Count + YardmasterPowerLines.Length < 512;
    /// <summary>
    /// The selection must still be in the list, since the list can be rebuilt under it; the move
    /// checks below reuse this guard.
    /// </summary>
    public bool CanRemoveYardmasterCar =>
        CanEditYardmasterTarget && YardmasterCar is not null &&
            YardmasterCars.Contains(YardmasterCar);
    public bool CanMoveYardmasterCarUp =>
        CanRemoveYardmasterCar &&
            YardmasterCars.IndexOf(YardmasterCar!) > 0;
    public bool CanMoveYardmasterCarDown =>
        CanRemoveYardmasterCar &&
            YardmasterCars.IndexOf(YardmasterCar!) <
                YardmasterCars.Count - 1;

    /// <summary>
    /// Returns null only when the enabled build editor cannot produce a build; a disabled editor
    /// yields a plan without one.
    /// </summary>
    private SimulationYardmasterPlan? TryYardmasterPlan()
    {
        var cars = YardmasterCars
            .Select(car => car.Equipment.RollingStockId).ToImmutableArray();
        // An empty length becomes 0, which is left to the protocol check in
        // CanSaveYardmasterTarget.
        var length = (double)(YardmasterLength ?? 0m);
        if (!YardmasterBuild.Enabled)
            return new SimulationYardmasterPlan(cars, length);
        var build = YardmasterBuild.TryCreateBuild();
        return build is null
            ? null
            : new SimulationYardmasterPlan(cars, length) { Build = build };
    }

    /// <summary>
    /// Saving needs confirmation plus a plan that SimulationYardmasterProtocol.ValidPlan accepts;
    /// this getter rebuilds the plan on each read.
    /// </summary>
    public bool CanSaveYardmasterTarget =>
        CanEditYardmasterTarget && YardmasterConfirmed &&
            TryYardmasterPlan() is { } plan &&
            SimulationYardmasterProtocol.ValidPlan(plan);
    public bool CanAssignYardmasterDestination =>
        CanEditYardmasterTarget && YardmasterBuild.CanAssign;
    public bool CanClearYardmasterDestination =>
        CanEditYardmasterTarget && YardmasterBuild.CanClearAssignment;
    public bool CanArrangeYardmasterBlocks =>
        CanEditYardmasterTarget && YardmasterBuild.CanArrange;
    /// <summary>
    /// The label changes because the first save also creates the Yardmaster job.
    /// </summary>
    public string YardmasterSaveLabel =>
        HasYardmasterJob ? "Save revised target"
            : "Save target and create Yardmaster work";
    public bool CanClaimYardmaster => YardmasterAction("claim-yardmaster");
    public bool CanReleaseYardmaster =>
        YardmasterAction("release-yardmaster");
    public bool CanReadyYardmaster => YardmasterAction("ready-yardmaster");
    public bool CanAcceptYardmaster => YardmasterAction("accept-yardmaster-handoff");

    /// <summary>The backend's allowed actions of the train's Yardmaster job decide; a default array allows nothing.</summary>
    private bool YardmasterAction(string action) =>
        YardmasterActive && YardmasterJob is { AllowedActions.IsDefault: false } job && job.AllowedActions.Contains(action);

    public AsyncRelayCommand SaveYardmasterTargetCommand { get; private set; }

    private void NotifyHostler()
    {
        // Setting properties from the notifications below can re-enter this method; the flag turns
        // nested calls into no-ops.
        if (notifyingHostler)
            return;
        notifyingHostler = true;
        try
        {
            // Scope is the session and train pair only when ScopeCurrent holds and both exist;
            // otherwise it is null.
            var scope = ScopeCurrent && session is not null &&
                SelectedTrain is not null
                    ? (session.SessionId, SelectedTrain.TrainId)
                    : default((Guid SessionId, Guid TrainId)?);
            // A new scope discards the viewed job, the new-plan mode and the draft, so nothing
            // from another train or session carries over.
            if (hostlerScope != scope)
            {
                hostlerScope = scope;
                hostlerViewedJob = null;
                hostlerNewPlan = false;
                ResetHostlerDraft();
                hostlerMessage = "Prepare service work for the selected " +
                    "locomotive-only train.";
            }
            // An active Hostler job for the train always takes the view and ends new-plan mode.
            var active = ActiveHostler(SelectedTrain?.TrainId ?? Guid.Empty);
            if (active is not null)
            {
                hostlerViewedJob = active.HostlerJobId;
                hostlerNewPlan = false;
            }
            else if (hostlerViewedJob is null && !hostlerNewPlan)
            {
                // With no active job and nothing viewed, the train's last listed Hostler job is
                // shown, unless the operator chose to start a new plan.
                hostlerViewedJob = session?.Operations?.HostlerJobs.LastOrDefault(
                    job => job.TrainId == SelectedTrain?.TrainId)?.HostlerJobId;
            }
            // The selected unit's id is captured before the list is replaced, so the same unit is
            // reselected by id, falling back to the first unit or null.
            var unitId = hostlerUnit?.Equipment.RollingStockId;
            Replace(HostlerUnits, HostlerJob?.Equipment.Select(unit =>
                new SimulationFormationChoice(unit, EquipmentTitle(unit))).ToArray() ?? []);
            hostlerUnit = HostlerUnits.FirstOrDefault(unit =>
                unit.Equipment.RollingStockId == unitId) ??
                HostlerUnits.FirstOrDefault();
            Replace(HostlerServiceOptions, HostlerJob?.Plan.RequiredServices.ToArray() ?? []);
            // A service no longer offered is replaced by the first option, or by an empty string
            // when there are none.
            if (!HostlerServiceOptions.Contains(hostlerService))
                hostlerService = HostlerServiceOptions.FirstOrDefault() ?? "";
            // Fields were set directly above, so every dependent property is announced here in one
            // pass.
            foreach (var property in new[]
            {
                nameof(HostlerEdge), nameof(HostlerTerminalEdge),
                nameof(HostlerServiceEdge), nameof(HostlerReadyEdge),
                nameof(HostlerUnit), nameof(HostlerService),
                nameof(HostlerEvidence), nameof(HostlerBriefing),
                nameof(HostlerServiceFrom), nameof(HostlerServiceTo),
                nameof(HostlerReadyFrom), nameof(HostlerReadyTo),
                nameof(HostlerMaximumSpeed), nameof(HostlerFuel),
                nameof(HostlerSand), nameof(HostlerWater),
                nameof(HostlerFluids),
                nameof(HostlerJob), nameof(HasHostlerJob), nameof(CanPlanHostler),
                nameof(CanNewHostlerPlan), nameof(CanAddHostlerEdge),
                nameof(CanRemoveHostlerEdge), nameof(CanCreateHostler),
                nameof(CanClaimHostler), nameof(CanBeginHostlerService),
                nameof(CanRecordHostlerService), nameof(CanEndHostlerService),
                nameof(CanReadyHostler), nameof(CanHandoffHostler),
                nameof(CanReleaseHostler), nameof(HostlerMessage),
                nameof(HostlerAssignment), nameof(HostlerStatus),
                nameof(HostlerReason), nameof(HostlerSavedBriefing),
                nameof(HostlerPlanSummary), nameof(HostlerPosition),
                nameof(HostlerEquipmentLines), nameof(HostlerServiceOptions),
                nameof(HostlerServiceLines), nameof(HostlerSelectedEvidence),
                nameof(HostlerHistory)
            })
                OnPropertyChanged(property);
            // Command availability depends on the same state, so each command re-queries
            // CanExecute.
            foreach (var command in new[]
            {
                CreateHostlerCommand, ClaimHostlerCommand,
                BeginHostlerServiceCommand, RecordHostlerServiceCommand,
                EndHostlerServiceCommand, ReadyHostlerCommand,
                HandoffHostlerCommand, ReleaseHostlerCommand
            })
                command.NotifyCanExecuteChanged();
            AddHostlerEdgeCommand.NotifyCanExecuteChanged();
            RemoveHostlerEdgeCommand.NotifyCanExecuteChanged();
            NewHostlerPlanCommand.NotifyCanExecuteChanged();
        }
        finally
        {
            // Clearing the flag in finally keeps later refreshes working after an exception.
            notifyingHostler = false;
        }
    }

    /// <summary>
    /// Maps a Hostler event kind to its history title; any unlisted kind shows as "Hostler work".
    /// </summary>
    internal static string HostlerActionTitle(string action) => action switch
    {
        "create-hostler" => "Hostler service plan",
        "claim-hostler" => "Hostler assignment",
        "begin-hostler-service" => "Service-track work begun",
        "record-hostler-service" => "Observed service",
        "end-hostler-service" => "Service-track work finished",
        "ready-hostler" => "Power staging readiness",
        "handoff-hostler" => "Power handoff",
        "release-hostler" => "Hostler assignment release",
        _ => "Hostler work"
    };

}
