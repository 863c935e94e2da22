/*
 * Keeps the inspection pickers in step with the latest inspection snapshot and holds the editable
 * inputs for industry service. NotifyInspection rebuilds the work, car and finding choice lists
 * and restores earlier selections by id. It then raises change events only for inputs whose values
 * moved, re-raises every derived flag, refreshes command availability, and passes on to
 * NotifyYardmaster. The industry setters share one pattern: a real change clears the matching
 * confirmation flag and calls NotifyIndustry. The read-only industry texts are derived from the
 * industry snapshot and SelectedFreightCut.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Rebuilds all inspection choice lists and notifications in one pass. Event handlers run from
    /// inside this method may call back into it, and the guard flag turns those nested calls into
    /// no-ops.
    /// </summary>
    private void NotifyInspection()
    {
        if (notifyingInspection) return;
        notifyingInspection = true;
        // Input values are captured before anything changes, so the loop below can compare them
        // and raise events only for inputs that actually changed.
        var old = InspectionInputs();
        try
        {
            // Because && binds tighter than ||, this resets when the scope is no longer current,
            // or when a loaded inspection belongs to another session or another train.
            if (!ScopeCurrent || inspection is not null && (inspection.SessionId != session?.SessionId || inspection.TrainId != SelectedTrain?.TrainId))
            {
                ResetInspection();
            }

            // The selected ids are taken before the lists are rebuilt, so the same rows can be
            // chosen again afterward by id.
            var workId = inspectionWork?.Id;
            var carId = inspectionCar?.Id;
            var findingId = inspectionFinding?.Id;
            // Labels are numbered by position among the selected train's work. For example, two
            // matching items become "Inspection 1 · status" and "Inspection 2 · status". With no
            // inspection, the list is empty.
            Replace(InspectionWorks, inspection?.Work.Where(work => work.TrainId == SelectedTrain?.TrainId).Select((work, index) => new SimulationInspectionChoice(work.InspectionId, $"Inspection {index + 1} · {work.Status}")).ToArray() ?? []);
            // If the previous work is gone, the selection falls back to the last row. It becomes
            // null when the list is empty.
            inspectionWork = InspectionWorks.FirstOrDefault(row => row.Id == workId) ?? InspectionWorks.LastOrDefault();
            var current = CurrentInspection;
            // Cars come from the current inspection's own equipment only when SourceMatches is
            // true. Otherwise they come from the snapshot's equipment, or from an empty array.
            var source = current?.SourceMatches == true ? current.Equipment : inspection?.Equipment ?? ImmutableArray<SimulationConductorEquipment>.Empty;
            Replace(InspectionCars, source.Where(car => !car.IsLocomotive).Select(car => new SimulationInspectionChoice(car.RollingStockId, EquipmentTitle(car))).ToArray());
            // Unlike work and findings, a lost car selection falls back to the first row.
            inspectionCar = InspectionCars.FirstOrDefault(row => row.Id == carId) ?? InspectionCars.FirstOrDefault();
            // The finding filter uses the snapshot's non-locomotive cars, not the source chosen
            // above. A finding whose car is missing from InspectionCars is therefore still listed,
            // titled "Captured car".
            var carIds = inspection?.Equipment.Where(car => !car.IsLocomotive).Select(car => car.RollingStockId).ToHashSet() ?? [];
            Replace(InspectionFindings, inspection?.Findings.Where(finding => carIds.Contains(finding.RollingStockId)).Select(finding => new SimulationInspectionChoice(finding.FindingId, $"{InspectionCars.FirstOrDefault(car => car.Id == finding.RollingStockId)?.Title ?? "Captured car"} · {finding.Severity} · {finding.Status}")).ToArray() ?? []);
            inspectionFinding = InspectionFindings.FirstOrDefault(row => row.Id == findingId) ?? InspectionFindings.LastOrDefault();

            // Zip pairs entries by position, and both arrays come from the same ordered method, so
            // each pair refers to one property. Equals compares the boxed values.
            foreach (var pair in old.Zip(InspectionInputs()))
            {
                if (!Equals(pair.First.Value, pair.Second.Value)) OnPropertyChanged(pair.Second.Name);
            }
            // These derived values are raised every time, whether or not they changed.
            foreach (var name in new[] { nameof(HasInspection), nameof(HasInspectionWork), nameof(HasInspectionFindings), nameof(InspectionHasDefectOutcome), nameof(InspectionMessage), nameof(InspectionActionReason), nameof(InspectionAssignment), nameof(InspectionSummary), nameof(InspectionSafetyMessage), nameof(HasInspectionSafetyMessage), nameof(InspectionCarStatus), nameof(InspectionFocusStatus), nameof(InspectionFindingDetail), nameof(InspectionHistory), nameof(CanReadInspection), nameof(CanCreateInspection), nameof(CanClaimInspection), nameof(CanReleaseInspection), nameof(CanProtectInspection), nameof(CanReleaseInspectionProtection), nameof(CanFocusInspection), nameof(CanObserveInspection), nameof(CanRecordInspectionResolution), nameof(CanReinspect), nameof(CanCompleteInspection) }) OnPropertyChanged(name);
            foreach (var command in new[] { ReadInspectionCommand, CreateInspectionCommand, ClaimInspectionCommand, ReleaseInspectionCommand, ProtectInspectionCommand, ReleaseInspectionProtectionCommand, FocusInspectionCommand, ObserveInspectionCommand, RecordInspectionResolutionCommand, ReinspectCommand, CompleteInspectionCommand }) command.NotifyCanExecuteChanged();
        }
        finally
        {
            notifyingInspection = false;
        }

        // Runs after the guard is cleared, and only for the outermost call. A re-entrant call
        // returns before reaching it.
        NotifyYardmaster();
    }

    /// <summary>
    /// The order of entries must stay fixed, because the comparison above pairs old and new values
    /// by index.
    /// </summary>
    private (string Name, object? Value)[] InspectionInputs() => [(nameof(InspectionWork), InspectionWork), (nameof(InspectionCar), InspectionCar), (nameof(InspectionFinding), InspectionFinding), (nameof(InspectionFocus), InspectionFocus), (nameof(InspectionOutcome), InspectionOutcome), (nameof(InspectionSeverity), InspectionSeverity), (nameof(InspectionReport), InspectionReport), (nameof(InspectionConfirmed), InspectionConfirmed)];


    public ObservableCollection<SimulationIndustrySite> IndustrySites { get; } = [];
    public ObservableCollection<IndustrySpotDefinition> IndustrySpots { get; } = [];
    public ObservableCollection<SimulationPlacementEdge> IndustryEdges { get; } = [];
    public ObservableCollection<SimulationIndustryChoice> IndustryCars { get; } = [];
    public ObservableCollection<SimulationIndustryChoice> IndustryWorks { get; } = [];
    /// <summary>
    /// IndustryInitialConfirmation tests for exactly "load". Any other value gets the unloading
    /// wording.
    /// </summary>
    public string[] IndustryOperations { get; } = ["load", "unload"];

    /// <summary>
    /// Writes are dropped while notifyingIndustry is set. A new site clears the edge, the service
    /// range and the initial confirmation.
    /// </summary>
    public SimulationIndustrySite? IndustrySite
    {
        get => industrySite;
        set
        {
            if (notifyingIndustry) return;
            if (SetProperty(ref industrySite, value))
            {
                // The spot is cleared through its field, so no IndustrySpot change event is raised
                // at this step.
                industrySpot = null;
                SetProperty(ref industryEdge, null, nameof(IndustryEdge));
                SetProperty(ref industryFrom, null, nameof(IndustryFrom));
                SetProperty(ref industryTo, null, nameof(IndustryTo));
                SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed));
                NotifyIndustry();
            }
        }
    }

    public IndustrySpotDefinition? IndustrySpot
    {
        get => industrySpot;
        set
        {
            if (notifyingIndustry) return;
            if (SetProperty(ref industrySpot, value))
            {
                SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed));
                NotifyIndustry();
            }
        }
    }

    public bool HasIndustrySpots => IndustrySpots.Count > 0;
    /// <summary>
    /// Unlike site and spot, this setter has no notifyingIndustry guard.
    /// </summary>
    public SimulationPlacementEdge? IndustryEdge
    {
        get => industryEdge;
        set
        {
            if (SetProperty(ref industryEdge, value))
            {
                SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed));
                NotifyIndustry();
            }
        }
    }
    public SimulationIndustryChoice? IndustryCar
    {
        get => industryCar;
        set
        {
            if (SetProperty(ref industryCar, value))
            {
                SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed));
                NotifyIndustry();
            }
        }
    }
    /// <summary>
    /// Choosing other work invalidates the completion confirmation, not the initial one.
    /// </summary>
    public SimulationIndustryChoice? IndustryWork
    {
        get => industryWork;
        set
        {
            if (SetProperty(ref industryWork, value))
            {
                SetProperty(ref industryCompleteConfirmed, false, nameof(IndustryCompleteConfirmed));
                NotifyIndustry();
            }
        }
    }
    public string IndustryOperation
    {
        get => industryOperation;
        set
        {
            if (SetProperty(ref industryOperation, value)) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    public string IndustryCommodity
    {
        get => industryCommodity;
        set
        {
            // A null value is stored as an empty string, so the commodity is never null.
            if (SetProperty(ref industryCommodity, value ?? "")) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    public decimal? IndustryFrom
    {
        get => industryFrom;
        set
        {
            if (SetProperty(ref industryFrom, value)) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    public decimal? IndustryTo
    {
        get => industryTo;
        set
        {
            if (SetProperty(ref industryTo, value)) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    public decimal? IndustryMinimumCycles
    {
        get => industryMinimum;
        set
        {
            if (SetProperty(ref industryMinimum, value)) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    public decimal? IndustryMaximumCycles
    {
        get => industryMaximum;
        set
        {
            if (SetProperty(ref industryMaximum, value)) { SetProperty(ref industryInitialConfirmed, false, nameof(IndustryInitialConfirmed)); NotifyIndustry(); }
        }
    }
    /// <summary>
    /// Each confirmation flag calls NotifyIndustry only when its value actually changes.
    /// </summary>
    public bool IndustryInitialConfirmed { get => industryInitialConfirmed; set { if (SetProperty(ref industryInitialConfirmed, value)) NotifyIndustry(); } }
    public bool IndustryCompleteConfirmed { get => industryCompleteConfirmed; set { if (SetProperty(ref industryCompleteConfirmed, value)) NotifyIndustry(); } }
    public bool IndustryCycleConfirmed { get => industryCycleConfirmed; set { if (SetProperty(ref industryCycleConfirmed, value)) NotifyIndustry(); } }
    public bool HasIndustry => industry is not null;
    public bool HasIndustrySites => IndustrySites.Count > 0;
    /// <summary>
    /// True only when an industry snapshot is loaded and it lists no sites.
    /// </summary>
    public bool NoIndustrySites => HasIndustry && !HasIndustrySites;
    /// <summary>
    /// False when no site is selected. True only for a selected site with no saved spots.
    /// </summary>
    public bool CanEditIndustrySettings => industrySite?.Spots.IsEmpty == true;
    public string IndustryMessage => industryMessage;
    public string IndustryCutContext => SelectedFreightCut is null ? "Select cars standing with no engine in Manual switching before starting industry service." : SelectedFreightCut.Title;
    /// <summary>
    /// For a spot named "A" with capacity 3 and no accepted types, the text reads "A: capacity 3
    /// cars. Accepted types: Any. …".
    /// </summary>
    public string IndustrySpotDescription
        => IndustrySpot is { } spot
            ? $"{spot.Name}: capacity {spot.CapacityCars} cars. Accepted types: {(spot.AcceptedCarTypes.IsEmpty ? "Any" : string.Join(", ", spot.AcceptedCarTypes))}. Capacity checks all cars occupying this spot. Saved settings apply to new work."
            : HasIndustrySpots ? "Choose a saved spot for this service." : "No saved spots here. Enter the measured service interval and settings.";

    public string IndustryInitialConfirmation => IndustryOperation == "load" ? "I have observed that the selected cars are empty and correctly placed for loading" : "I have observed that the selected cars are loaded with this commodity and correctly placed for unloading";
    /// <summary>
    /// With a car chosen, this holds only that car's id, or nothing if the car is not in the cut.
    /// With no car chosen, it holds every car in the cut. With no cut, it is empty.
    /// </summary>
    private ImmutableArray<Guid> IndustrySelectedCarIds => SelectedFreightCut is { } cut
        ? IndustryCar?.Id is { } selected ? cut.Cut.Cars.Where(car => car.RollingStockId == selected).Select(car => car.RollingStockId).ToImmutableArray() : cut.Cut.Cars.Select(car => car.RollingStockId).ToImmutableArray()
        : [];
    private SimulationIndustryWork? SelectedIndustryWork => industry?.Work.FirstOrDefault(work => work.Service.WorkId == IndustryWork?.Id);
    /// <summary>
    /// Lines follow the cut's car order. The id set is evaluated again for each car.
    /// </summary>
    public string[] IndustrySelectedCarLines => SelectedFreightCut is { } cut ? cut.Cut.Cars.Where(car => IndustrySelectedCarIds.Contains(car.RollingStockId)).Select(car => $"{EquipmentTitle(car)} · {IndustryLoadText(car.RollingStockId)}").ToArray() : [];
    private string IndustryLoadText(Guid id)
    {
        var car = industry?.Cars.FirstOrDefault(car => car.RollingStockId == id);
        // Only the exact state "empty" reads as Empty. Any other recorded state is shown as loaded
        // with its commodity.
        return car is null ? "Condition not recorded" : car.LoadState == "empty" ? "Empty" : $"Loaded: {car.Commodity}";
    }
    /// <summary>
    /// Any status other than working, ready or completed is described as cancelled.
    /// </summary>
    public string IndustryWorkStatus => SelectedIndustryWork is { } work
        ? $"{WorkTitle(work)}. {(work.Status == "working" ? $"{work.RemainingCycles} operating cycles remain." : work.Status == "ready" ? "Ready for explicit completion. These cars remain held until completion or cancellation." : work.Status == "completed" ? "Completion saved. The resulting load condition is available to the next pickup." : "Cancelled. The incoming load condition is preserved.")}"
        : "Select saved industry work to see its status.";
    public string[] IndustryHistory => industry?.Work.Select(work => $"{WorkTitle(work)} · {work.Service.Commodity} · {work.Service.CarIds.Length} cars · {work.RemainingCycles} cycles remaining").ToArray() ?? [];
    /// <summary>
    /// Empty when no industry snapshot is loaded.
    /// </summary>
    public string IndustryCycleStatus => industry is null ? "" : $"{industry.Cycles.Length} operating cycles recorded. Advance applies once to all pending industry work in this session.";
    /// <summary>
    /// False when there is no session. Otherwise the session must be running or paused, while the
    /// view is active, observed and not busy.
    /// </summary>
    private bool IndustryActive => Active && observed && !IsBusy && session?.Status is "running" or "paused";
    public bool CanReadIndustry => IndustryActive;
}
