/*
 * Holds the passenger allocation editor: choice lists and selections for coaches, draft rows and
 * parked cuts, plus guards that decide when a group's per-coach counts can be edited, extended or
 * saved. Every selection change and count change leads to NotifyPassengerCoaches, and unsaved
 * drafts are kept per group id.
 */
namespace NorraTia.App.ViewModels;

using System.Collections.Immutable;
using System.Collections.ObjectModel;
using global::RenvaTor.Runtime.Contracts;

public sealed partial class SimulationSessionViewModel
{
    public ObservableCollection<SimulationInspectionChoice> PassengerAllocationCoaches { get; } = [];
    public ObservableCollection<SimulationInspectionChoice> PassengerAllocationRows { get; } = [];
    public ObservableCollection<SimulationInspectionChoice> PassengerParkedCuts { get; } = [];
    public SimulationInspectionChoice? PassengerAllocationCoach
    {
        get => passengerAllocationCoach;
        // Writes that arrive while NotifyPassengerCoaches is running are ignored, so rebuilding
        // the lists cannot start another refresh. The count setter has no such check.
        set { if (!notifyingPassengerCoaches && SetProperty(ref passengerAllocationCoach, value)) NotifyPassengerCoaches(); }
    }
    public SimulationInspectionChoice? PassengerAllocationRow
    {
        get => passengerAllocationRow;
        set { if (!notifyingPassengerCoaches && SetProperty(ref passengerAllocationRow, value)) NotifyPassengerCoaches(); }
    }
    public SimulationInspectionChoice? PassengerParkedCut
    {
        get => passengerParkedCut;
        set { if (!notifyingPassengerCoaches && SetProperty(ref passengerParkedCut, value)) NotifyPassengerCoaches(); }
    }
    public decimal? PassengerAllocationCount
    {
        get => passengerAllocationCount;
        set { if (SetProperty(ref passengerAllocationCount, value)) NotifyPassengerCoaches(); }
    }
    /// <summary>
    /// Equipment is gathered from passenger coach locations, then baggage locations, then the
    /// selected job, keeping the first row seen for each rolling stock id.
    /// </summary>
    private IEnumerable<SimulationConductorEquipment> PassengerKnownEquipment =>
        (PassengerWork?.CoachLocations.Select(row => row.Equipment) ?? [])
        .Concat(BaggageWork?.Locations.Select(row => row.Equipment) ?? [])
        .Concat(SelectedConductorJob?.Equipment ?? [])
        .DistinctBy(row => row.RollingStockId);
    /// <summary>
    /// An unsaved draft for the current group takes precedence over its saved allocations. With no
    /// group the result is empty.
    /// </summary>
    private ImmutableArray<SimulationPassengerAllocation> PassengerAllocationDraft =>
        CurrentPassengerGroup is { } draftGroup && passengerAllocationDrafts.TryGetValue(draftGroup.Group.GroupId, out var draft)
            ? draft
            : CurrentPassengerGroup?.Allocations ?? [];
    /// <summary>
    /// Allocation is editable while the group is waiting, or once it is onboard only if nothing has
    /// been allocated yet.
    /// </summary>
    public bool CanEditPassengerAllocation =>
        CanConductorAction("allocate-conductor-passengers")
        && (CurrentPassengerGroup?.Status == "waiting"
            || (CurrentPassengerGroup?.Status == "onboard" && CurrentPassengerGroup.Allocations.IsEmpty));
    /// <summary>
    /// A coach already in the draft passes the size check even at 32 rows; a new coach needs fewer
    /// than 32 rows.
    /// </summary>
    public bool CanAddPassengerAllocation =>
        CanEditPassengerAllocation && PassengerAllocationCoach is not null
        && PassengerAllocationCoaches.Contains(PassengerAllocationCoach)
        && PassengerWholeCount(PassengerAllocationCount)
        && (PassengerAllocationDraft.Any(row => row.RollingStockId == PassengerAllocationCoach.Id)
            || PassengerAllocationDraft.Length < 32);
    public bool CanRemovePassengerAllocation => CanEditPassengerAllocation && PassengerAllocationRow is not null && PassengerAllocationRows.Contains(PassengerAllocationRow);
    /// <summary>
    /// Saving needs an edited draft of 1 to 32 rows, each with a count from 1 to 10000 for a listed
    /// coach, no coach twice, and a total equal to the effective count. For 120 passengers, 80 and
    /// 40 pass, while 80 and 30 fail.
    /// </summary>
    public bool CanSavePassengerAllocation => CanEditPassengerAllocation && CurrentPassengerGroup is { } draftGroup && passengerAllocationDrafts.ContainsKey(draftGroup.Group.GroupId)
        && !PassengerAllocationDraft.IsDefaultOrEmpty && PassengerAllocationDraft.Length <= 32
        && PassengerAllocationDraft.All(row => row.Count is > 0 and <= 10000 && PassengerAllocationCoaches.Any(coach => coach.Id == row.RollingStockId))
        && PassengerAllocationDraft.Select(row => row.RollingStockId).Distinct().Count() == PassengerAllocationDraft.Length
        && PassengerAllocationDraft.Sum(row => row.Count) == EffectivePassengerCount(draftGroup);
}
