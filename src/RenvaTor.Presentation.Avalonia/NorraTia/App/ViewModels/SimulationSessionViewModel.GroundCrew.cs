/*
 * Drives the ground-crew part of a simulated trip: text properties describe the ground work, the
 * selected instruction and its stage, and nine commands send ground actions to the session. Each
 * command calls GroundCrewAsync with an action name. That method re-checks the matching guard,
 * builds one SimulationOperationsCommand from the session, the conductor job and the draft inputs,
 * and awaits the stop-work call. NotifyGroundCrew then rebuilds the instruction choices, keeps or
 * picks a selection, and raises change events for every ground property and command.
 * InitializeGroundCrew has to run before NotifyGroundCrew, because the latter touches every
 * command.
 */
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel
{
    /// <summary>
    /// Counts instructions by saved stage. With five orders where two are accepted, one performed
    /// and one clear, it reads 2 of 5 accepted, 1 awaiting report and 1 awaiting acceptance; any
    /// other stage counts only in the total.
    /// </summary>
    public string GroundSummary =>
        GroundWork is { } work
            ? $"{work.Orders.Count(row => row.Stage == "accepted")} of {work.Orders.Length} instructions accepted by the Conductor; {work.Orders.Count(row => row.Stage == "performed")} exchanges awaiting workers-clear report; {work.Orders.Count(row => row.Stage == "clear")} reports awaiting acceptance."
            : "Ground crew work has not been enabled for this trip.";
    public string GroundProtectionStatus
    {
        get
        {
            var protection = GroundWork?.Protection;
            // Ownership is decided by comparing the protection owner with the signed-in account's
            // user id.
            return protection is null
                ? "No ground-crew worker protection is currently applied."
                : "Worker protection active: " + (protection.OwnerOperatorId == Context.Account.UserId ? "owned by you" : "owned by another operator") + ". It protects the actual train and selected equipment through the exchange. Only its owner can clear it. Releasing the assignment does not remove protection.";
        }
    }
    public string GroundOrderTitle
    {
        get
        {
            var order = CurrentGroundOrder;
            // The position passed to OrderTitle is the number of conductor orders before the one
            // with this id. For orders A, B, C with C selected it is 2; an id not in the list
            // gives the full count.
            return order is null
                ? "Choose a saved ground instruction."
                : OrderTitle(order, ConductorWork!.Orders.TakeWhile(row => row.Order.OrderId != order.OrderId).Count());
        }
    }
    public string GroundOrderLocation
    {
        get
        {
            var order = CurrentGroundOrder;
            // The offset uses invariant culture, at most two decimals and no grouping, so 2500
            // shows as 2500 and 1234.5 as 1234.5 in any locale.
            return order is null
                ? ""
                : $"Coupler face of the standing cars: {EdgeName(order.EdgeId)} at {order.OffsetMm.ToString("0.##", CultureInfo.InvariantCulture)} mm.";
        }
    }
    public string[] GroundOrderCars
    {
        get
        {
            var progress = CurrentGroundProgress;
            var order = CurrentGroundOrder;
            // Each car id is titled from the matching equipment row in the progress when one
            // exists, otherwise from the id alone. Without both a progress and an order the list
            // is empty.
            return progress is not null && order is not null
                ? order.CarIds.Select(id => progress.Equipment.FirstOrDefault(row => row.RollingStockId == id) is { } equipment ? EquipmentTitle(equipment) : CarTitle(id)).ToArray()
                : [];
        }
    }
    /// <summary>
    /// A missing progress gives a null stage, which falls to the default text like any unlisted
    /// stage.
    /// </summary>
    public string GroundOrderStatus => CurrentGroundProgress?.Stage switch
    {
        "waiting" => "Use the existing Engineer controls to reach the work location and stop. Refresh the actual cars, check the selected instruction and apply worker protection.",
        "protected" => "Your protection is applied. Record the setup you observed before the stationary exchange.",
        "prepared" => "Setup report saved. Confirm the actual stationary coupling or uncoupling, then submit the exchange.",
        "performed" => "The physical exchange is saved. Worker protection remains active. Record the actual post-work condition and workers-clear report.",
        "clear" => "Workers-clear report saved and this job's protection removed. The current Conductor must accept the actual exchange and report before continuing.",
        "accepted" => "The Conductor accepted this exchange and report. Changed-consist review and trip readiness remain separate.",
        _ => "The saved instruction stays available through physical work, clearing and Conductor acceptance.",
    };
    public string GroundSetupReport => CurrentGroundProgress?.SetupEvidence is { } setup ? "Saved setup observation: " + setup : "No setup observation recorded for this instruction.";
    public string GroundCompletionReport => CurrentGroundProgress?.CompletionEvidence is { } completion ? "Saved workers-clear report: " + completion : "No workers-clear report recorded for this instruction.";
    /// <summary>
    /// Only protected and performed have their own prompts. Every other stage, including no
    /// progress, gets the wording for cancel, the third action that sends evidence.
    /// </summary>
    public string GroundEvidencePrompt => CurrentGroundProgress?.Stage switch
    {
        "protected" => "Observed setup for these actual cars and this work location",
        "performed" => "Observed post-work condition and confirmation workers are clear",
        _ => "Observed workers-clear evidence when cancelling preparation",
    };
    public string GroundReason => ExplainGround(GroundWork?.Reason);
    public string GroundMessage => groundMessage;
    public string[] GroundHistory => GroundWork?.Events.Select(GroundEntryText).ToArray() ?? [];
    /// <summary>
    /// These are assigned in InitializeGroundCrew and stay null until then, despite the
    /// non-nullable type.
    /// </summary>
    public AsyncRelayCommand EnableGroundWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimGroundWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseGroundWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ProtectGroundOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand PrepareGroundOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand ExecuteGroundOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand ClearGroundOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand AcceptGroundOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand CancelGroundOrderCommand { get; private set; } = null!;

    /// <summary>
    /// Each command only forwards its action name, and its can-execute reads the matching Can*
    /// property. NotifyGroundCrew calls NotifyCanExecuteChanged on all nine commands, so it must
    /// not run before this method.
    /// </summary>
    private void InitializeGroundCrew()
    {
        EnableGroundWorkCommand = new AsyncRelayCommand(() => GroundCrewAsync("enable-ground-work"), () => CanEnableGroundWork);
        ClaimGroundWorkCommand = new AsyncRelayCommand(() => GroundCrewAsync("claim-ground-work"), () => CanClaimGroundWork);
        ReleaseGroundWorkCommand = new AsyncRelayCommand(() => GroundCrewAsync("release-ground-work"), () => CanReleaseGroundWork);
        ProtectGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("protect-ground-order"), () => CanProtectGroundOrder);
        PrepareGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("prepare-ground-order"), () => CanPrepareGroundOrder);
        ExecuteGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("execute-ground-order"), () => CanExecuteGroundOrder);
        ClearGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("clear-ground-order"), () => CanClearGroundOrder);
        AcceptGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("accept-ground-order"), () => CanAcceptGroundOrder);
        CancelGroundOrderCommand = new AsyncRelayCommand(() => GroundCrewAsync("cancel-ground-order"), () => CanCancelGroundOrder);
    }
    public async Task GroundCrewAsync(string action)
    {
        // Throws when called off the Avalonia UI thread, which keeps this method's reads and
        // writes of view-model state on that thread.
        Avalonia.Threading.Dispatcher.UIThread.VerifyAccess();
        // The matching Can* guard is read again, since the command may run after the state moved
        // on; an unknown action does nothing.
        if (!(action switch
            {
                "enable-ground-work" => CanEnableGroundWork, "claim-ground-work" => CanClaimGroundWork,
                "release-ground-work" => CanReleaseGroundWork, "protect-ground-order" => CanProtectGroundOrder,
                "prepare-ground-order" => CanPrepareGroundOrder, "execute-ground-order" => CanExecuteGroundOrder,
                "clear-ground-order" => CanClearGroundOrder, "accept-ground-order" => CanAcceptGroundOrder,
                "cancel-ground-order" => CanCancelGroundOrder, _ => false
            })) return;
        // Captured before the await, so the command and the later staleness check use the job the
        // user acted on.
        var previous = SelectedConductorJob!;
        var work = GroundWork;
        // Only prepare, clear and cancel carry the trimmed evidence text; every other action sends
        // null.
        var evidence = action is "prepare-ground-order" or "clear-ground-order" or "cancel-ground-order";
        // The ground job and its assignment generation let the server turn away an action built
        // on a stale assignment; the order, evidence and execution go only with the actions that use them
        // (the execution with protect, which checks the cars and length, and with execute).
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations!.Revision, action,
            previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            // Enabling names the new ground job (the runtime refused an enable without one).
            GroundJobId = work?.GroundJobId ?? Guid.NewGuid(),
            GroundAssignmentGeneration = work?.AssignmentGeneration,
            GroundRole = action == "enable-ground-work" ? GroundRole : null,
            GroundOrderId = action is "enable-ground-work" or "claim-ground-work" or "release-ground-work" ? null : GroundOrder?.Id,
            GroundEvidence = evidence ? GroundEvidence.Trim() : null,
            GroundExecution = action is "protect-ground-order" or "execute-ground-order"
                ? new SimulationConductorFreightExecution(GroundOrder!.Id, freight!.Revision, freight.FormationRevision,
                    GroundOrderNeedsLength ? (double)GroundCutLength!.Value : null, GroundConfirmed)
                : null
        };
        // The response is set inside the lambda passed to BeginCommand. If it is still null
        // afterwards, the outcome is reported as unknown below.
        SimulationSessionResult? response = null;
        groundMessage = "Waiting for the ground action to be acknowledged and saved.";
        await BeginCommand(async () => response = await SendStopWorkAsync(intent, previous), intent.SessionId);
        // After the await, the view may show another session or conductor job, or may be disposed.
        // In that case the method leaves without touching the message or drafts, because they no
        // longer belong to this request.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId
            || SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // On rejection the draft input is kept so the user can correct and resubmit without retyping.
        if (response?.Success == true && response.Session == session && observed)
        {
            // After prepare, execute, clear, cancel or accept succeeds, evidence and confirmation
            // are reset. Enable, claim, release and protect leave them in place.
            if (action is "prepare-ground-order" or "execute-ground-order" or "clear-ground-order" or "cancel-ground-order" or "accept-ground-order")
            {
                groundEvidence = "";
                groundConfirmed = false;
            }
            groundMessage = GroundActionTitle(action);
        }
        else groundMessage = response is null || response.Success ? "The ground outcome is unknown. Refresh trip work before choosing again." : ExplainGround(response.ErrorMessage);
        NotifyGroundCrew();
    }
    private void NotifyGroundCrew()
    {
        // Nested calls made while change events are raised return at once, so a bound control
        // reacting to a change cannot start a second rebuild. The finally block clears the flag
        // even if a handler throws.
        if (notifyingGround) return;
        notifyingGround = true;
        try
        {
            // The scope is the session and conductor job pair. It is null when the scope is not
            // current, there is no session, or no job is selected.
            var scope = ScopeCurrent && session is not null && SelectedConductorJob is { } job ? (session.SessionId, job.ConductorJobId) : ((Guid, Guid)?)null;
            // Moving to another session or job, or losing either, discards the selected order,
            // role, evidence, message, length and confirmation, so drafts do not carry over
            // between jobs.
            if (scope != groundScope)
            {
                groundScope = scope;
                groundOrder = null;
                groundRole = null;
                groundEvidence = groundMessage = "";
                groundCutLength = null;
                groundConfirmed = false;
            }
            // The selected id is read before Replace rebuilds the choices, so the same order can
            // be found again by id in the new list.
            Guid? selectedId = groundOrder?.Id;
            Replace(GroundOrders, GroundWork?.Orders.Select(GroundProgressChoice).ToArray() ?? []);
            // The selection falls back in this order: the previous choice if it is still listed,
            // then the ground work's active order, then the next conductor order, then the first
            // entry. An empty list leaves it null.
            groundOrder = GroundOrders.FirstOrDefault(row => row.Id == selectedId)
                ?? GroundOrders.FirstOrDefault(row => row.Id == GroundWork?.ActiveOrderId)
                ?? GroundOrders.FirstOrDefault(row => row.Id == NextConductorOrder?.OrderId)
                ?? GroundOrders.FirstOrDefault();
            // Change events are raised for every ground property whether or not its value changed,
            // so bindings re-read all derived texts and flags.
            foreach (var property in new[] { nameof(GroundRoles), nameof(GroundOrders), nameof(GroundRole), nameof(GroundOrder), nameof(GroundEvidence), nameof(CanEditGroundLength), nameof(GroundCutLength), nameof(GroundConfirmed), nameof(GroundWork), nameof(HasGroundWork), nameof(CanEnableGroundWork), nameof(CanClaimGroundWork), nameof(CanReleaseGroundWork), nameof(GroundOrderIsSetout), nameof(GroundOrderNeedsLength), nameof(GroundNeedsPhysicalConfirmation), nameof(GroundLengthLabel), nameof(GroundConfirmationText), nameof(CanProtectGroundOrder), nameof(CanPrepareGroundOrder), nameof(CanExecuteGroundOrder), nameof(CanClearGroundOrder), nameof(CanCancelGroundOrder), nameof(CanAcceptGroundOrder), nameof(GroundAssignment), nameof(GroundSummary), nameof(GroundProtectionStatus), nameof(GroundOrderTitle), nameof(GroundOrderLocation), nameof(GroundOrderCars), nameof(GroundOrderStatus), nameof(GroundSetupReport), nameof(GroundCompletionReport), nameof(GroundEvidencePrompt), nameof(GroundReason), nameof(GroundMessage), nameof(GroundHistory) }) OnPropertyChanged(property);
            foreach (var command in new[] { EnableGroundWorkCommand, ClaimGroundWorkCommand, ReleaseGroundWorkCommand, ProtectGroundOrderCommand, PrepareGroundOrderCommand, ExecuteGroundOrderCommand, ClearGroundOrderCommand, AcceptGroundOrderCommand, CancelGroundOrderCommand }) command.NotifyCanExecuteChanged();
        }
        finally { notifyingGround = false; }
    }
    private static string GroundStageTitle(string stage) => stage switch
    {
        "waiting" => "Waiting",
        "protected" => "Worker protection applied",
        "prepared" => "Setup reported",
        "performed" => "Exchange saved, workers-clear report required",
        "clear" => "Awaiting Conductor acceptance",
        "accepted" => "Accepted",
        _ => "Retained work",
    };
    /// <summary>
    /// Supplies the success message for GroundCrewAsync; an unlisted action gets a generic line.
    /// </summary>
    private static string GroundActionTitle(string action) => action switch
    {
        "enable-ground-work" => "Ground crew enabled for saved plan",
        "claim-ground-work" => "Ground assignment accepted",
        "release-ground-work" => "Ground assignment released",
        "protect-ground-order" => "Worker protection applied",
        "prepare-ground-order" => "Setup observation saved",
        "execute-ground-order" => "Actual stationary exchange saved",
        "clear-ground-order" => "Workers-clear report saved",
        "accept-ground-order" => "Conductor accepted ground report",
        "cancel-ground-order" => "Preparation cancelled with workers-clear report",
        _ => "Ground action recorded",
    };
}
