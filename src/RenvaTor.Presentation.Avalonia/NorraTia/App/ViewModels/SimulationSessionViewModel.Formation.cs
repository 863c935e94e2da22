/*
 * Holds the train-makeup editor and inspection picker state for a simulation session. It loads a
 * train's saved makeup and a paged, searchable car-stock list, and keeps a local draft of car
 * order that the user edits with add, remove and move commands. Every formation setter and edit
 * ends in NotifyFormation. When the scope is no longer current, NotifyFormation first drops stale
 * draft state. It then re-raises every derived property and every command's CanExecute. Saving is
 * gated on an unchanged draft revision, a train with no active work, and a confirmed measured
 * length that each car-order edit clears.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    public ObservableCollection<SimulationFormationChoice> FormationCars { get; } = [];
    public ObservableCollection<SimulationFormationChoice> FormationStock { get; } = [];
    public SimulationFormationChoice? SelectedFormationStock { get => selectedFormationStock; set { if (SetProperty(ref selectedFormationStock, value)) NotifyFormation(); } }
    public SimulationFormationChoice? SelectedFormationCar { get => selectedFormationCar; set { if (SetProperty(ref selectedFormationCar, value)) NotifyFormation(); } }
    public string FormationSearch { get => formationSearch; set { if (SetProperty(ref formationSearch, value ?? "")) NotifyFormation(); } }
    /// <summary>
    /// Only a real change clears the confirmation, so an earlier confirmation never covers a newly
    /// entered length.
    /// </summary>
    public decimal? FormationMeasuredLength { get => formationMeasuredLength; set { if (!SetProperty(ref formationMeasuredLength, value)) return; formationLengthConfirmed = false; NotifyFormation(); } }
    public bool FormationLengthConfirmed { get => formationLengthConfirmed; set { if (SetProperty(ref formationLengthConfirmed, value)) NotifyFormation(); } }
    public bool HasFormation => formation is not null;
    public string FormationMessage => formationMessage;
    /// <summary>
    /// Checks run in order: nothing loaded, then a saved revision that moved away from the draft's
    /// base revision, then editability, and only then the server's reason.
    /// </summary>
    public string FormationStatus => formation is null ? "Car stock is loaded only when requested."
        : formation.Revision != formationDraftRevision ? "Saved makeup changed. Load saved makeup again before saving your edits."
        : formation.CanEdit ? "Fixed locomotives stay with this train. Edit the car order, then confirm the measured full train length."
        : ExplainFormation(formation.Reason);
    /// <summary>
    /// A SavedRevision of 0 means the makeup was never saved. A SavedRevision equal to Revision
    /// means the loaded makeup matches the saved one.
    /// </summary>
    public string FormationSavedText => formation is null ? "" : formation.SavedRevision == 0 ? "Train makeup has not been saved yet."
        : formation.SavedRevision == formation.Revision ? "Loaded makeup is saved locally." : "The latest makeup has unsaved changes.";
    /// <summary>
    /// Only locomotive members are listed here, as fixed power. Cars are edited separately through
    /// FormationCars.
    /// </summary>
    public string[] FormationPowerLines => formation is null ? [] : formation.Members.Where(row => row.IsLocomotive).Select(EquipmentTitle).ToArray();
    public string FormationCarSummary => FormationCars.Count.ToString(CultureInfo.InvariantCulture) + " cars, in front-to-rear order.";
    /// <summary>
    /// The page count is a ceiling division done in long so the sum cannot overflow int, with a
    /// minimum of 1. For example, 45 matches at 20 per page gives (45 + 19) / 20 = 3, so the text
    /// reads "Page 1 of 3 · 45 matching cars". With zero matches it reads "Page 1 of 1".
    /// </summary>
    public string FormationPageText => formation is null ? ""
        : "Page " + (formation.Page + 1).ToString(CultureInfo.InvariantCulture) + " of "
            + Math.Max(1L, ((long)formation.TotalStock + formation.PageSize - 1) / formation.PageSize).ToString(CultureInfo.InvariantCulture)
            + " · " + formation.TotalStock.ToString(CultureInfo.InvariantCulture) + " matching cars";
    public bool CanLoadFormation => Active && observed && !IsBusy && session!.Status is "running" or "paused" && SelectedTrain is not null
        && SimulationFormationValidation.ValidSearch(FormationSearch);
    /// <summary>
    /// The loaded formation must belong to the selected train and the current session, and its
    /// revision must equal the draft's base revision. The train's observation steps must both be at
    /// most 1. No Operations job or Schedules run for the train may still be unfinished. A null
    /// Operations or Schedules counts as no conflict.
    /// </summary>
    public bool CanEditFormation => CanLoadFormation && formation?.CanEdit == true && formation.TrainId == SelectedTrain?.TrainId
        && formation.SessionId == session?.SessionId && formation.Revision == formationDraftRevision && SelectedTrain?.Observation is { RequestedStep: <= 1, EffectiveStep: <= 1 }
        && (session?.Operations is not { } operations || !operations.Jobs.Any(job => job.TrainId == SelectedTrain!.TrainId
            && job.Stage is not ("completed" or "cancelled")))
        && (session?.Schedules is not { } schedules || !schedules.Runs.Any(run => run.TrainId == SelectedTrain!.TrainId
            && run.Status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired")));
    public bool CanPreviousFormationPage => CanLoadFormation && formation?.Page > 0;
    /// <summary>
    /// A next page exists while the rows before it do not cover the total. With 45 matches at 20
    /// per page, page 1 gives 40 &lt; 45, which is true, and page 2 gives 60 &lt; 45, which is
    /// false.
    /// </summary>
    public bool CanNextFormationPage => CanLoadFormation && formation is not null && (formation.Page + 1) * formation.PageSize < formation.TotalStock;
    /// <summary>
    /// A stock row can be added only when it is still in the current stock list and is not standing
    /// as a detached cut. It must also be unassigned or assigned to this train, and its
    /// RollingStockId must not already be in the draft. The draft must hold under 512 cars, and
    /// cars plus locomotives must stay under 512. For example, 10 locomotives with 501 cars gives
    /// 511, which allows one more; at 502 cars the total of 512 blocks adding.
    /// </summary>
    public bool CanAddFormationCar => CanEditFormation && SelectedFormationStock is { } choice && FormationStock.Contains(choice)
        && choice.DetachedCutId is null && (choice.AssignedTrainId is null || choice.AssignedTrainId == SelectedTrain!.TrainId)
        && !FormationCars.Any(row => row.Equipment.RollingStockId == choice.Equipment.RollingStockId)
        && FormationCars.Count < 512 && FormationCars.Count + formation!.Members.Count(row => row.IsLocomotive) < 512;
    public bool CanRemoveFormationCar => CanEditFormation && SelectedFormationCar is not null && FormationCars.Contains(SelectedFormationCar);
    public bool CanMoveFormationCarUp => CanRemoveFormationCar && FormationCars.IndexOf(SelectedFormationCar!) > 0;
    public bool CanMoveFormationCarDown => CanRemoveFormationCar && FormationCars.IndexOf(SelectedFormationCar!) < FormationCars.Count - 1;
    /// <summary>
    /// The measured length must lie in the range from just above 0 up to and including 1,000,000,
    /// and it must be confirmed.
    /// </summary>
    public bool CanSaveFormation => CanEditFormation && FormationMeasuredLength is > 0 and <= 1000000 && FormationLengthConfirmed;
    public AsyncRelayCommand LoadFormationCommand { get; private set; } = null!;
    public AsyncRelayCommand SearchFormationCommand { get; private set; } = null!;
    public AsyncRelayCommand PreviousFormationPageCommand { get; private set; } = null!;
    public AsyncRelayCommand NextFormationPageCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveFormationCommand { get; private set; } = null!;
    public RelayCommand AddFormationCarCommand { get; private set; } = null!;
    public RelayCommand RemoveFormationCarCommand { get; private set; } = null!;
    public RelayCommand MoveFormationCarUpCommand { get; private set; } = null!;
    public RelayCommand MoveFormationCarDownCommand { get; private set; } = null!;
    /// <summary>
    /// NotifyFormation calls NotifyCanExecuteChanged on every one of these commands, so this must
    /// run before any formation setter fires. Until then the properties hold null.
    /// </summary>
    private void InitializeFormation()
    {
        LoadFormationCommand = new(() => FormationAsync("load"), () => CanLoadFormation);
        SearchFormationCommand = new(() => FormationAsync("search"), () => CanLoadFormation);
        PreviousFormationPageCommand = new(() => FormationAsync("previous"), () => CanPreviousFormationPage);
        NextFormationPageCommand = new(() => FormationAsync("next"), () => CanNextFormationPage);
        SaveFormationCommand = new(() => FormationAsync("save"), () => CanSaveFormation);
        AddFormationCarCommand = new(() => EditFormation("add"), () => CanAddFormationCar);
        RemoveFormationCarCommand = new(() => EditFormation("remove"), () => CanRemoveFormationCar);
        MoveFormationCarUpCommand = new(() => EditFormation("up"), () => CanMoveFormationCarUp);
        MoveFormationCarDownCommand = new(() => EditFormation("down"), () => CanMoveFormationCarDown);
    }
    private void EditFormation(string action)
    {
        // FormationCars and the selection are bound to the view, so edits are only allowed on the
        // UI thread.
        Dispatcher.UIThread.VerifyAccess();
        // The same guards as the commands' CanExecute are checked again, so a direct or stale
        // invocation does nothing. Any unknown action string also returns early.
        if (action switch
        {
            "add" => !CanAddFormationCar, "remove" => !CanRemoveFormationCar, "up" => !CanMoveFormationCarUp,
            "down" => !CanMoveFormationCarDown, _ => true
        }) return;
        if (action == "add")
        {
            var source = SelectedFormationStock!;
            // The draft row is a new choice built from the stock row's equipment. Duplicates are
            // therefore detected by RollingStockId rather than by instance.
            FormationCars.Add(new(source.Equipment, EquipmentTitle(source.Equipment)));
            SelectedFormationCar = FormationCars[^1];
        }
        else
        {
            var selected = SelectedFormationCar!;
            var index = FormationCars.IndexOf(selected);
            if (action == "remove")
            {
                FormationCars.RemoveAt(index);
                // The selection moves to the car that now holds the removed index, or to the new
                // last car. For example, removing index 2 of 3 selects index 1. Removing the only
                // car gives index -1, so ElementAtOrDefault returns null and the selection clears.
                SelectedFormationCar = FormationCars.ElementAtOrDefault(Math.Min(index, FormationCars.Count - 1));
            }
            else
            {
                // Move keeps the same instance, so the selection stays on the moved car. The
                // NotifyFormation call below refreshes the up and down guards for its new
                // position.
                FormationCars.Move(index, index + (action == "up" ? -1 : 1));
                SelectedFormationCar = selected;
            }
        }
        // Any change to car order invalidates the measured length. The backing fields are written
        // directly, so one NotifyFormation call raises every change together.
        formationMeasuredLength = null; formationLengthConfirmed = false;
        formationMessage = "Car order changed. Measure the full coupled train and confirm its total length before saving.";
        NotifyFormation();
    }
    /// <summary>
    /// Non-blank road name, number and name are joined with spaces, and a non-empty stock type is
    /// appended after " · ". For example, "Northern", "1234", "" and "Boxcar" give "Northern 1234 ·
    /// Boxcar".
    /// </summary>
    internal static string EquipmentTitle(SimulationConductorEquipment row) => string.Join(" ",
        new[] { row.RoadName, row.RoadNumber, row.Name }.Where(text => !string.IsNullOrWhiteSpace(text))) + (row.RollingStockType.Length > 0 ? " · " + row.RollingStockType : "");
    /// <summary>
    /// A detached cut is described before any assignment. A train that is not in Trains falls back
    /// to the first 8 hex digits of its id in "N" format. A known length prints with up to two
    /// decimals.
    /// </summary>
    private string StockTitle(SimulationFormationStock row) => EquipmentTitle(row.Equipment) +
        (row.DetachedCutId is { } standing ? " · Standing on the track in " +
            (Trains.FirstOrDefault(train => train.TrainId == standing)?.Name ?? "train " + standing.ToString("N")[..8]) + ". Use Switching to couple to it."
        : row.AssignedTrainId is { } assigned ? (assigned == SelectedTrain?.TrainId ? " · Assigned to this train" :
            " · Assigned to " + (Trains.FirstOrDefault(train => train.TrainId == row.AssignedTrainId)?.Name ?? "train " + assigned.ToString("N")[..8]))
        : " · Available") + (row.KnownLengthMm is { } length ? " · Source length " + length.ToString("0.##", CultureInfo.InvariantCulture) + " mm" : " · Source length unknown");
    /// <summary>
    /// Fields are written directly, so no change notifications fire here. Callers such as
    /// NotifyFormation raise them after the reset.
    /// </summary>
    private void ResetFormation()
    {
        formationEpoch++; formation = null; formationDraftRevision = 0; FormationCars.Clear(); FormationStock.Clear();
        selectedFormationCar = selectedFormationStock = null; formationMeasuredLength = null; formationLengthConfirmed = false;
        formationSearch = ""; formationMessage = "Load the selected train's saved makeup to review its fixed power and car order.";
    }
    private void NotifyFormation()
    {
        // The reset runs before the notifications so the derived properties below report empty
        // state. The emptiness check stops repeated resets, and repeated epoch increments, when
        // nothing is left to drop.
        if (!ScopeCurrent && (formation is not null || FormationCars.Count > 0 || FormationSearch.Length > 0)) ResetFormation();
        // The computed getters have no backing fields of their own, so each one is raised
        // explicitly whenever any formation input changes.
        foreach (var property in new[] { nameof(SelectedFormationStock), nameof(SelectedFormationCar), nameof(FormationSearch), nameof(FormationMeasuredLength), nameof(FormationLengthConfirmed), nameof(HasFormation), nameof(FormationMessage),
            nameof(FormationStatus), nameof(FormationSavedText), nameof(FormationPowerLines), nameof(FormationCarSummary), nameof(FormationPageText),
            nameof(CanLoadFormation), nameof(CanEditFormation), nameof(CanPreviousFormationPage), nameof(CanNextFormationPage),
            nameof(CanAddFormationCar), nameof(CanRemoveFormationCar), nameof(CanMoveFormationCarUp), nameof(CanMoveFormationCarDown), nameof(CanSaveFormation) })
            OnPropertyChanged(property);
        LoadFormationCommand.NotifyCanExecuteChanged(); SearchFormationCommand.NotifyCanExecuteChanged();
        PreviousFormationPageCommand.NotifyCanExecuteChanged(); NextFormationPageCommand.NotifyCanExecuteChanged();
        SaveFormationCommand.NotifyCanExecuteChanged(); AddFormationCarCommand.NotifyCanExecuteChanged();
        RemoveFormationCarCommand.NotifyCanExecuteChanged(); MoveFormationCarUpCommand.NotifyCanExecuteChanged(); MoveFormationCarDownCommand.NotifyCanExecuteChanged();
        NotifyYardmaster(); NotifyHostler();
    }
    /// <summary>
    /// Specific reason codes must come before the prefix arm, or that arm would swallow them. An
    /// unlisted code starting with "simulation_formation_" gets a general makeup message, and every
    /// other code is handed to Explain. A null reason means the makeup is not editable and no
    /// reason was given.
    /// </summary>
    private static string ExplainFormation(string reason) => reason switch
    {
        null => "This train's makeup cannot be edited in its current operating state.",
        "simulation_formation_revision_changed" => "Saved makeup changed. Load saved makeup again, review it, then apply your changes.",
        "simulation_formation_train_owned" => "Finish or cancel this train's active Engineer job or automatic run before changing its makeup.",
        "simulation_formation_car_assigned" => "A selected car is assigned to another train. Review its assignment before adding it.",
        "simulation_formation_footprint_changed" => "The proposed train length does not fit its current clear track footprint. Review the placement and available track before saving.",
        "simulation_formation_scale_mismatch" => "A selected car has a different scale from this train. Choose matching equipment.",
        "simulation_formation_member_limit" => "This train has reached its equipment limit. Remove a car before adding more.",
        "simulation_formation_train_unresolved" or "simulation_formation_source_changed" => "The train's source equipment could not be matched. Load saved makeup and review the current roster.",
        "simulation_formation_length_required" => "Enter and confirm the measured full train length, including its locomotives and all coupled cars.",
        "native_train_vehicle_required" => "A train needs at least one locomotive or car. Add a car before saving its makeup.",
        "simulation_payload_invalid" => "The makeup response could not be verified. Load saved makeup before choosing another action.",
        "account_disconnected" or "simulation_outcome_uncertain" => "The makeup action's outcome is unknown. Load saved makeup to reconcile before trying again.",
        var other when other.StartsWith("simulation_formation_", StringComparison.Ordinal) =>
            "The train makeup could not be changed. Review its current work, car assignments and measured length, then load saved makeup.",
        _ => Explain(reason)
    };
    public ObservableCollection<SimulationInspectionChoice> InspectionWorks { get; } = [];
    public ObservableCollection<SimulationInspectionChoice> InspectionCars { get; } = [];
    public ObservableCollection<SimulationInspectionChoice> InspectionFindings { get; } = [];
    /// <summary>
    /// Multi-word labels are turned into identifier form by FocusValue, and single-word labels pass
    /// through unchanged.
    /// </summary>
    public string[] InspectionFocusOptions { get; } = ["Full", "Brakes", "Wheels", "Couplers", "Body", "Load securement", "Hazmat placard", "Air hose"];
    public string[] InspectionOutcomeOptions { get; } = ["Observed clear", "Defect found"];
    public string[] InspectionSeverityOptions => [.. SimulationInspectionProtocol.Severities];
    /// <summary>
    /// Selection changes are ignored while notifyingInspection is set. A real change clears the
    /// report that was written for the previous selection.
    /// </summary>
    public SimulationInspectionChoice? InspectionWork
    { get => inspectionWork; set { if (!notifyingInspection && SetProperty(ref inspectionWork, value)) { ClearInspectionReport(); NotifyInspection(); } } }
    public SimulationInspectionChoice? InspectionCar
    { get => inspectionCar; set { if (!notifyingInspection && SetProperty(ref inspectionCar, value)) { ClearInspectionReport(); NotifyInspection(); } } }
    public SimulationInspectionChoice? InspectionFinding
    { get => inspectionFinding; set { if (!notifyingInspection && SetProperty(ref inspectionFinding, value)) { ClearInspectionReport(); NotifyInspection(); } } }
    /// <summary>
    /// Changing the focus, outcome, severity or report clears the confirmation. The clear goes
    /// through SetProperty, so the view sees InspectionConfirmed change as well.
    /// </summary>
    public string InspectionFocus
    { get => inspectionFocus; set { if (SetProperty(ref inspectionFocus, value ?? "")) { SetProperty(ref inspectionConfirmed, false, nameof(InspectionConfirmed)); NotifyInspection(); } } }
    public string InspectionOutcome
    { get => inspectionOutcome; set { if (SetProperty(ref inspectionOutcome, value ?? "")) { SetProperty(ref inspectionConfirmed, false, nameof(InspectionConfirmed)); NotifyInspection(); } } }
    public string InspectionSeverity
    { get => inspectionSeverity; set { if (SetProperty(ref inspectionSeverity, value ?? "")) { SetProperty(ref inspectionConfirmed, false, nameof(InspectionConfirmed)); NotifyInspection(); } } }
    public string InspectionReport
    { get => inspectionReport; set { if (SetProperty(ref inspectionReport, value ?? "")) { SetProperty(ref inspectionConfirmed, false, nameof(InspectionConfirmed)); NotifyInspection(); } } }
    public bool InspectionConfirmed { get => inspectionConfirmed; set { if (SetProperty(ref inspectionConfirmed, value)) NotifyInspection(); } }
    /// <summary>
    /// For example, "Load securement" becomes "LoadSecurement", while "Brakes" is returned
    /// unchanged.
    /// </summary>
    private static string FocusValue(string label) => label switch
    {
        "Load securement" => "LoadSecurement",
        "Hazmat placard" => "HazmatPlacard",
        "Air hose" => "AirHose",
        _ => label
    };
    /// <summary>
    /// Any label other than the two outcome options, including an empty string, yields null.
    /// </summary>
    private string? InspectionOutcomeValue => InspectionOutcome == "Observed clear" ? "clear"
        : InspectionOutcome == "Defect found" ? "defect" : null;
    /// <summary>
    /// The work item must match both the selected inspection's id and the selected train. This
    /// gives null when no inspection is loaded or nothing matches.
    /// </summary>
    private SimulationInspectionWork? CurrentInspection => inspection?.Work.FirstOrDefault(work =>
        work.InspectionId == inspectionWork?.Id && work.TrainId == SelectedTrain?.TrainId);
}
