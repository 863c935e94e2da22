/*
 * Builds the conductor's freight-order drafts, keeps the conductor bindings in step with the
 * selected job, and backs the locomotive mechanic work form. NotifyConductorFreight is the central
 * refresh. It resets per-job editing state when the owning job changes and reloads drafts from
 * saved work unless the operator has edited them. It then re-projects the pickup choices and
 * raises change notifications for every dependent property and command. Each mechanic report
 * setter clears the confirmation and calls NotifyMechanic. The mechanic Can* gates combine an
 * active session, the selected work's allowed actions and a confirmed report, and switches map
 * display labels to protocol values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Numbering is one-based, and any action other than "setout-cars" reads as a pickup. The stop
    /// name comes from the selected job's stop with the same leg index; failing that, leg -1 reads
    /// "Before departure" and leg n reads "Itinerary stop n+1". For example, index 0, a set-out of
    /// 3 cars on an unnamed leg 1 gives "1. Set out 3 cars · Itinerary stop 2 · …".
    /// </summary>
    private string OrderTitle(SimulationConductorFreightOrder order, int index) =>
        (index + 1).ToString(CultureInfo.InvariantCulture) + ". " +
        (order.Action == "setout-cars" ? "Set out " : "Pick up ") +
        order.CarIds.Length.ToString(CultureInfo.InvariantCulture) + " cars · " +
        (SelectedConductorJob?.Stops.FirstOrDefault(stop => stop.LegIndex == order.LegIndex)?.Name ??
            (order.LegIndex == -1 ? "Before departure" : "Itinerary stop " + (order.LegIndex + 1))) + " · " +
        EdgeName(order.EdgeId) + " · " + order.Instructions;

    private void LoadConductorOrderDraft()
    {
        // Clearing the dirty flag lets later refreshes overwrite the drafts again whenever the
        // saved orders change.
        conductorOrdersDirty = false;
        // With no conductor work this yields an empty draft list rather than null.
        Replace(ConductorOrderDrafts, ConductorWork?.Orders.Select((progress, index) =>
            new SimulationConductorOrderChoice(progress.Order, OrderTitle(progress.Order, index))).ToArray() ?? []);
        // The backing field is written directly, without notification; NotifyConductorFreight
        // raises SelectedConductorOrder afterwards.
        selectedConductorOrder = ConductorOrderDrafts.FirstOrDefault();
    }

    private void NotifyConductorFreight()
    {
        // Guards against re-entry, since Replace and OnPropertyChanged can make bindings write
        // properties that call back here. The finally block clears the flag even if a step throws.
        if (notifyingConductorFreight)
            return;
        notifyingConductorFreight = true;
        try
        {
        // The job is null when the scope is not current or no job is selected. Comparing it with
        // the stored owner detects any switch, including to or from null.
        Guid? job = ScopeCurrent ? SelectedConductorJob?.ConductorJobId : null;
        if (job != conductorOrdersOwner)
        {
            // Every per-job editing field returns to its default so nothing from the previous job
            // carries over, and then the drafts are rebuilt for the new job.
            conductorOrdersOwner = job;
            conductorCarNames.Clear();
            conductorFreightMessage = "";
            conductorOrderInstructions = "";
            conductorOrderConfirmed = false;
            conductorOrderCutLength = null;
            conductorOrderTailCount = 1;
            conductorOrderOffset = 0;
            conductorOrderStop = null;
            conductorOrderEdge = null;
            conductorPickupChoice = null;
            conductorPickupCount = null;
            conductorPickupEnd = "End that was coupled";
            LoadConductorOrderDraft();
        }
        // The stop's leg index is captured before the stop list is replaced, so the selection is
        // restored by leg index rather than by object reference, falling back to the first stop.
        int? stopLeg = conductorOrderStop?.LegIndex;
        // A non-null job implies SelectedConductorJob was non-null when job was read.
        Replace(ConductorOrderStops, job is null ? [] : SelectedConductorJob!.Stops.ToArray());
        conductorOrderStop = ConductorOrderStops.FirstOrDefault(stop => stop.LegIndex == stopLeg) ??
            ConductorOrderStops.FirstOrDefault();
        // For pickup orders the edge is left as it is; otherwise the previous edge is kept by id
        // if it is still a placement edge.
        if (!IsConductorPickupOrder)
            conductorOrderEdge = PlacementEdges.FirstOrDefault(edge => edge.EdgeId == conductorOrderEdge?.EdgeId) ?? PlacementEdges.FirstOrDefault();
        CacheConductorCarNames();
        // Drafts are reloaded only when unedited and the saved orders differ in count or in any
        // pair by SameOrder. "== false" treats the null from a missing ConductorWork as no
        // difference, so two empty lists don't reload.
        if (!conductorOrdersDirty && ((ConductorWork?.Orders.Length ?? 0) != ConductorOrderDrafts.Count ||
            ConductorWork?.Orders.Zip(ConductorOrderDrafts).All(pair => SimulationConductorFreightValidation.SameOrder(pair.First.Order, pair.Second.Order)) == false))
            LoadConductorOrderDraft();
        // When the next order changes, its confirmation and cut length reset so a confirmation
        // cannot carry over to a different order.
        if (conductorConfirmedOrder != NextConductorOrder?.OrderId)
        {
            conductorConfirmedOrder = NextConductorOrder?.OrderId;
            conductorOrderConfirmed = false;
            conductorOrderCutLength = null;
        }
        // The previous pickup is kept so that changes in the re-projected cut can be detected
        // below.
        SimulationConductorPickupChoice? previousPickup = conductorPickupChoice;
        Guid? previousPickupId = previousPickup?.CutId;
        TryProjectConductorDraft(out _, out Dictionary<Guid, SimulationConductorPickupChoice> projectedPickups);
        SimulationConductorPickupChoice[] refreshedPickups = projectedPickups.Values.ToArray();
        // The "with" copy swaps in the new CarIds so record equality ignores the array reference,
        // while SequenceEqual compares car contents. The collection is replaced only on a real
        // difference, which keeps the UI selection stable.
        if (ConductorPickupChoices.Count != refreshedPickups.Length ||
            !ConductorPickupChoices.Zip(refreshedPickups).All(pair =>
                pair.First with { CarIds = pair.Second.CarIds } == pair.Second &&
                pair.First.CarIds.SequenceEqual(pair.Second.CarIds)))
            Replace(ConductorPickupChoices, refreshedPickups);
        // The selection is kept by cut id, falling back to the first choice.
        conductorPickupChoice = ConductorPickupChoices.FirstOrDefault(cut => cut.CutId == previousPickupId) ??
            ConductorPickupChoices.FirstOrDefault();
        // For a pickup, a different cut, or the same cut with changed cars, face-position
        // knowledge or opposite end, clears the count and reapplies the location from the
        // refreshed cut.
        if (IsConductorPickupOrder && conductorPickupChoice is { } refreshedPickup &&
            (refreshedPickup.CutId != previousPickupId || previousPickup is not null &&
            (!previousPickup.CarIds.SequenceEqual(refreshedPickup.CarIds) ||
            previousPickup.FacePositionKnown != refreshedPickup.FacePositionKnown ||
            previousPickup.OppositeEnd != refreshedPickup.OppositeEnd)))
        {
            conductorPickupCount = null;
            ApplyConductorPickupLocation(refreshedPickup);
        }
        // The backing fields above were written without notification, so every dependent property
        // is raised here.
        foreach (string property in new[] { nameof(SelectedConductorOrder), nameof(ConductorOrderStop), nameof(ConductorOrderEdge), nameof(ConductorOrderAction), nameof(ConductorOrderInstructions), nameof(ConductorOrderTailCount),
            nameof(ConductorOrderOffset), nameof(ConductorPickupChoice), nameof(ConductorOrderCutLength), nameof(ConductorOrderConfirmed), nameof(IsConductorSetoutOrder), nameof(IsConductorPickupOrder), nameof(CanRefreshConductorFreight),
            nameof(CanEditConductorOrders), nameof(ConductorFreightMessage), nameof(ConductorOrderDraftStatus), nameof(HasNextConductorOrder), nameof(NextConductorOrderIsSetout), nameof(ConductorFreightStatus),
            nameof(ConductorSavedOrderLines), nameof(ConductorBeginLabel), nameof(ConductorReturnLabel), nameof(ConductorFinishLabel), nameof(ConductorReturnGuidance), nameof(ConductorPickupCount),
            nameof(ConductorPickupEnd), nameof(ConductorPickupLocationHint), nameof(NextConductorOrderNeedsLength), nameof(ConductorOrderLengthLabel), nameof(NextConductorOrderTitle),
            nameof(NextConductorOrderCars), nameof(NextConductorOrderLocation), nameof(ConductorOrderConfirmationText), nameof(ConductorOrderCarPreview), nameof(CanAddConductorOrder),
            nameof(CanRemoveConductorOrder), nameof(CanMoveConductorOrderUp), nameof(CanMoveConductorOrderDown), nameof(CanSaveConductorOrders), nameof(CanBeginConductorSwitching),
            nameof(CanReturnConductorStop), nameof(CanFinishConductorSwitching), nameof(CanExecuteConductorOrder) })
            OnPropertyChanged(property);
        // The commands re-query CanExecute so buttons reflect the refreshed state.
        RefreshConductorFreightCommand.NotifyCanExecuteChanged();
        SaveConductorOrdersCommand.NotifyCanExecuteChanged();
        BeginConductorSwitchingCommand.NotifyCanExecuteChanged();
        ExecuteConductorOrderCommand.NotifyCanExecuteChanged();
        ReturnConductorStopCommand.NotifyCanExecuteChanged();
        FinishConductorSwitchingCommand.NotifyCanExecuteChanged();
        AddConductorOrderCommand.NotifyCanExecuteChanged();
        RemoveConductorOrderCommand.NotifyCanExecuteChanged();
        MoveConductorOrderUpCommand.NotifyCanExecuteChanged();
        MoveConductorOrderDownCommand.NotifyCanExecuteChanged();
        ReloadConductorOrdersCommand.NotifyCanExecuteChanged();
        }
        finally { notifyingConductorFreight = false; }
    }

    public ObservableCollection<SimulationInspectionChoice> MechanicUnits { get; } = [];
    public ObservableCollection<SimulationInspectionChoice> MechanicWorks { get; } = [];
    public string[] MechanicKinds { get; } = ["corrective", "maintenance"];
    /// <summary>
    /// The leading "" stands for no choice; the value switches below map it to null or pass it
    /// through.
    /// </summary>
    public string[] MechanicSystems { get; } = ["", "Prime mover", "Traction electrical", "Air brakes", "Running gear", "Valve gear", "Turbo", "PC panel", "Other"];
    public string[] MechanicOutcomes { get; } = ["", "Test passed", "Test failed"];
    public string[] MechanicServiceabilities { get; } = ["", "Serviceable", "Restricted speed"];

    public SimulationInspectionChoice? MechanicUnit {
        get => mechanicUnit;
        // Setting a unit is ignored while NotifyMechanic runs. Changing it clears the work
        // selection and report, because CurrentMechanicWork matches on both the work id and the
        // locomotive id.
        set { if (!notifyingMechanic && SetProperty(ref mechanicUnit, value)) { mechanicWork = null; ClearMechanicReport(); NotifyMechanic(); } }
    }
    public SimulationInspectionChoice? MechanicWork {
        get => mechanicWork;
        // Setting work is ignored while notifying; changing it clears the report but keeps the
        // unit.
        set { if (!notifyingMechanic && SetProperty(ref mechanicWork, value)) { ClearMechanicReport(); NotifyMechanic(); } }
    }
    public string MechanicKind {
        get => mechanicKind;
        // A null value is stored as "", and any report edit clears the confirmation so the
        // operator must confirm again.
        set { if (SetProperty(ref mechanicKind, value ?? "")) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public string MechanicSystem {
        get => mechanicSystem;
        set { if (SetProperty(ref mechanicSystem, value ?? "")) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public string MechanicText {
        get => mechanicText;
        set { if (SetProperty(ref mechanicText, value ?? "")) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public string MechanicOutcome {
        get => mechanicOutcome;
        set { if (SetProperty(ref mechanicOutcome, value ?? "")) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public string MechanicServiceability {
        get => mechanicServiceability;
        set { if (SetProperty(ref mechanicServiceability, value ?? "")) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public decimal? MechanicMaximumSpeed {
        get => mechanicMaximumSpeed;
        set { if (SetProperty(ref mechanicMaximumSpeed, value)) { mechanicConfirmed = false; NotifyMechanic(); } }
    }
    public bool MechanicConfirmed {
        get => mechanicConfirmed;
        // Confirming does not clear anything else; it only refreshes the gates.
        set { if (SetProperty(ref mechanicConfirmed, value)) NotifyMechanic(); }
    }
    public bool HasMechanic => mechanic is not null;
    public bool HasMechanicWork => CurrentMechanicWork is not null;
    public bool MechanicRestricted => MechanicServiceability == "Restricted speed";
    public string MechanicMessage => mechanicMessage;
    /// <summary>
    /// Work counts as current only when both its work order id and its locomotive id match the
    /// selections.
    /// </summary>
    private SimulationMechanicWork? CurrentMechanicWork => mechanic?.Work.FirstOrDefault(work =>
        work.WorkOrderId == mechanicWork?.Id && work.LocomotiveId == mechanicUnit?.Id);
    /// <summary>
    /// Mechanic actions need an active, observed, idle view with a train selected and a running or
    /// paused session.
    /// </summary>
    private bool MechanicActive => Active && observed && !IsBusy && SelectedTrain is not null &&
        session?.Status is "running" or "paused";
    /// <summary>
    /// The text is trimmed before protocol validation, so surrounding whitespace does not count.
    /// </summary>
    private bool MechanicReportReady => MechanicConfirmed && SimulationMechanicProtocol.ValidText(MechanicText.Trim());

    public bool CanReadMechanic => MechanicActive;
    /// <summary>
    /// A unit that has left MechanicUnits fails the check, and so does a locomotive with any work
    /// not yet "released". The kind and the mapped system must both be protocol values.
    /// </summary>
    public bool CanCreateMechanic => MechanicActive && mechanic?.CanCreate == true && MechanicUnit is not null &&
        MechanicUnits.Contains(MechanicUnit) && !mechanic.Work.Any(work =>
            work.LocomotiveId == MechanicUnit.Id && work.Status != "released") && MechanicReportReady &&
        SimulationMechanicProtocol.WorkKinds.Contains(MechanicKind) &&
        SimulationMechanicProtocol.SystemAreas.Contains(MechanicSystemValue);
    /// <summary>The selected work's allowed actions decide; a default array allows nothing.</summary>
    private bool MechanicAction(string action) =>
        MechanicActive && CurrentMechanicWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action);
    public bool CanClaimMechanic => MechanicAction("claim");
    public bool CanReleaseMechanic => MechanicAction("release");
    public bool CanProtectMechanic => MechanicAction("protect");
    public bool CanReleaseMechanicProtection => MechanicAction("release-protection");
    /// <summary>
    /// Actions that record findings also need a confirmed, valid report, and a test also needs an
    /// outcome chosen.
    /// </summary>
    public bool CanDiagnoseMechanic => MechanicAction("diagnose") && MechanicReportReady;
    public bool CanRecordMechanicRepair => MechanicAction("record-repair") && MechanicReportReady;
    public bool CanTestMechanic => MechanicAction("test") && MechanicReportReady && MechanicOutcomeValue is not null;
    /// <summary>
    /// Release needs "Serviceable", or "Restricted speed" with a maximum speed above 0 and no more
    /// than 125. For example, Restricted with 130, 0 or no speed fails.
    /// </summary>
    public bool CanReleaseMechanicToService => MechanicAction("release-to-service") && MechanicReportReady &&
        (MechanicServiceability == "Serviceable" || (MechanicRestricted && MechanicMaximumSpeed is > 0 and <= 125));

    /// <summary>
    /// "Turbo", "PC panel", "Other" and "" pass through unchanged.
    /// </summary>
    private string MechanicSystemValue => MechanicSystem switch { "Prime mover" => "PrimeMover", "Traction electrical" => "TractionElectrical", "Air brakes" => "AirBrakes",
        "Running gear" => "RunningGear", "Valve gear" => "ValveGear", _ => MechanicSystem };
    private string? MechanicOutcomeValue => MechanicOutcome switch { "Test passed" => "passed", "Test failed" => "failed", _ => null };
    private string? MechanicServiceabilityValue => MechanicServiceability switch { "Serviceable" => "serviceable", "Restricted speed" => "restricted", _ => null };

    public string MechanicConditionText {
        get {
            var condition = mechanic?.Conditions.FirstOrDefault(row => row.LocomotiveId == MechanicUnit?.Id);
            if (condition is null)
                return "Select an actual locomotive to review its last-read condition.";
            // Any status other than unknown, held or restricted reads as a recorded serviceable
            // release.
            string state = condition.Status switch { "unknown" => "No recorded serviceability decision", "held" => "Held for mechanical work", "restricted" => "Restricted speed", _ => "Serviceable release recorded" };
            // The speed prints with up to two decimals, so 25.50 shows as "25.5 mph maximum".
            return "Last-read unit condition: " + state + (condition.MaximumSpeedMph is { } limit
                ? " · " + limit.ToString("0.##", CultureInfo.InvariantCulture) + " mph maximum" : "") +
                (condition.Summary is null ? "" : "\n" + condition.Summary);
        }
    }

    public string MechanicAssignment {
        get {
            var work = CurrentMechanicWork;
            // The checks run in order: no work, assigned to this account, released, assigned to
            // another operator, then unassigned. Released work assigned to this account therefore
            // still reads "assigned to you".
            return work is null ? "Create corrective or maintenance work for the selected locomotive." :
                (work.AssignedOperatorId is not null && work.AssignedOperatorId == Context.Account.UserId ? "Locomotive Mechanic: assigned to you." :
                    (work.Status == "released" ? "This work has an explicit release-to-service record." :
                        (work.AssignedOperatorId is not null ? "Locomotive Mechanic: assigned to another operator." :
                            "Mechanic assignment available. Protection and prior findings remain.")));
        }
    }
    public string MechanicWorkStatus {
        // Any status not listed reads as a recorded release to service.
        get { var work = CurrentMechanicWork; if (work is null) return ""; string status = work.Status switch { "reported" => "Symptom reported", "diagnosed" => "Diagnosis recorded", "repair-recorded" => "Observed repair recorded", "test-passed" => "Test passed; release to service still required", "test-failed" => "Test failed; power remains held", _ => "Release to service recorded" }; return work.WorkKind + " · " + work.SystemArea + " · " + status; }
    }
    /// <summary>
    /// Without current work, the reason explains why creation is or isn't allowed.
    /// </summary>
    public string MechanicReason => ExplainMechanic(CurrentMechanicWork?.Reason ?? mechanic?.CreateReason);
    public string MechanicProtectionText {
        get {
            if (mechanic is null || MechanicUnit is null)
                return "";
            // Each protection flag on the unit yields one sentence, joined with spaces, giving ""
            // when there are none.
            return string.Join(" ", mechanic.Protections.Where(flag => flag.LocomotiveId == MechanicUnit.Id).Select(flag =>
                flag.OwnerOperatorId == Context.Account.UserId ? "Mechanical worker protection is owned by you." :
                "Mechanical worker protection is owned by another operator."));
        }
    }
    public string MechanicTrainCondition {
        get {
            string? reason = SelectedTrain?.Observation.HoldReason;
            // Only hold reasons with the mechanic prefix are shown, matched ordinally.
            return reason is not null && reason.StartsWith("simulation_mechanic_", StringComparison.Ordinal)
                ? ExplainMechanic(reason) : "";
        }
    }
    public bool HasMechanicTrainCondition => MechanicTrainCondition.Length > 0;
    /// <summary>
    /// "saved locally" appears only when the saved revision equals the loaded revision.
    /// </summary>
    public string MechanicReadSummary => mechanic is null ? "" :
        "Last loaded mechanical revision " + mechanic.Revision.ToString(CultureInfo.InvariantCulture) + (mechanic.SavedRevision == mechanic.Revision ? ", saved locally." : ", with unsaved observations.") +
        (mechanic.MaximumSpeedMph is { } limit ? " Last-read power speed ceiling: " + limit.ToString("0.##", CultureInfo.InvariantCulture) + " mph." : "") + " Refresh for current unit condition and work details.";
}
