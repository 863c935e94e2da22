/*
 * Builds the conductor's passenger-service view: status and summary texts derived from the saved
 * passenger work, the conductor's freight work and the selected crew jobs, the flags that gate
 * platform actions, and an editable draft manifest of seat capacity and named groups. Edits go
 * through EditPassenger into two in-memory draft lists and mark the draft dirty, while
 * LoadPassengerDraft resets those lists from the saved PassengerWork. Saving and crew actions are
 * dispatched by action name through PassengerAsync. The commands are null until
 * InitializePassenger assigns them, so it must run before the view binds to them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Checks run in priority order and the first match wins: no passenger work gives an empty
    /// string, then active switching, then a leg already secured for switching, then a current stop
    /// whose clearance is saved, then pending local freight, and otherwise the after-freight text.
    /// </summary>
    public string PassengerSwitchingStatus =>
        PassengerWork is { } passengers
            ? PassengerSwitchingActive
                ? ConductorWork.Returning
                    ? "Returning from switching. Rejoin every declared passenger coach, review the full consist and Finish. Parked passenger work follows each coach location."
                    : HasParkedPassengerCoaches
                        ? "Switching is active. Parked passenger work is available only at the coaches' confirmed service location. The locomotive's location does not move those passengers."
                        : "Switching is active. Passenger work follows each coach’s confirmed service location. Finish switching before final platform clearance."
                : passengers.SecuredForSwitchingLegIndex is { } secured
                    ? PassengerStopName(secured) + ": passengers and platform secured for switching. Passenger exchange or accepting updated station attendance requires a fresh secure confirmation before switching begins."
                    : PassengerWorkStop is { } stop && passengers.ClearedStops.Contains(stop)
                        ? PassengerStopName(stop) + ": final doors and platform clearance is saved. Departure still requires crew readiness and route and signal authority."
                        : PassengerLocalFreightPending
                            ? "At this stop, serve passengers before or after freight work. Secure passengers and the platform before beginning switching. This is separate from final platform clearance."
                            : "After freight work, finish passenger exchange and the authored dwell, then confirm doors closed and platform clear for departure."
            : "";
    /// <summary>
    /// With a current stop, only uncompleted orders on that leg are counted; without one, every
    /// uncompleted order on the trip is counted. For example, two open orders on the current leg
    /// and one elsewhere yield "Stop name: 2 local freight instructions pending; " followed by
    /// PassengerSummary.
    /// </summary>
    public string MixedConductorWorkSummary => HasMixedConductorWork
        ? (PassengerWorkStop is { } stop ? PassengerStopName(stop) + ": " : "Combined trip: ") +
          (PassengerWorkStop is { } local
              ? ConductorWork.Orders.Count(order => order.Order.LegIndex == local && order.CompletedMoveSequence is null) +
                " local freight instructions pending; "
              : ConductorWork.Orders.Count(order => order.CompletedMoveSequence is null) +
                " freight instructions pending; ") +
          PassengerSummary
        : "";
    /// <summary>
    /// Requires an uncleared current stop, no switching, no pending local freight, alighting or
    /// boarding, and a remaining dwell of exactly zero. If no engineer job is selected, the
    /// comparison with zero is false, so clearance stays unavailable.
    /// </summary>
    public bool CanClearPassengerPlatform =>
        CanConductorAction("clear-conductor-platform") &&
        PassengerWork is { CurrentStopLegIndex: { } stop } passengers &&
        !passengers.ClearedStops.Contains(stop) && !PassengerSwitchingActive && !PassengerLocalFreightPending &&
        !PassengerAlightingPending && !PassengerBoardingPending &&
        SelectedEngineerJob?.RemainingDelayMs == 0;
    /// <summary>Switching is active while the conductor's freight work holds an active leg.</summary>
    private bool PassengerSwitchingActive => ConductorWork?.ActiveLegIndex is not null;
    /// <summary>
    /// Securing for switching is offered at a stop with local freight still pending, before
    /// switching begins, with no exchange pending and not already secured at this stop.
    /// </summary>
    public bool CanSecurePassengerPlatformForSwitching =>
        CanConductorAction("secure-conductor-platform-for-switching") &&
        PassengerWork is { CurrentStopLegIndex: { } stop } passengers &&
        passengers.SecuredForSwitchingLegIndex != stop && !PassengerSwitchingActive && PassengerLocalFreightPending &&
        !PassengerAlightingPending && !PassengerBoardingPending;
    public string PassengerMessage => passengerMessage;
    /// <summary>
    /// Groups are counted by the exact status strings "waiting", "alighted" and "not-traveling", so
    /// any other status appears in none of the counts. Waiting passengers are summed with
    /// EffectivePassengerCount: two waiting groups planned at 10 and 5, with the first accepted at
    /// 8, give "2 groups waiting (13 passengers)".
    /// </summary>
    public string PassengerSummary => PassengerWork is { } passengers
        ? (HasParkedPassengerCoaches
            ? "Passengers in attached and parked coaches: "
            : "On board: ") + passengers.Onboard.ToString() + " / " +
          passengers.Seats + " declared seats. " +
          passengers.Groups.Count(row => row.Status == "waiting") +
          " groups waiting (" + passengers.Groups.Where(row => row.Status == "waiting").Sum(EffectivePassengerCount) + " passengers); " +
          passengers.Groups.Count(row => row.Status == "alighted") + " groups alighted; " +
          passengers.Groups.Count(row => row.Status == "not-traveling") + " groups not traveling."
        : "No passenger service manifest is saved for this trip. Declare actual seats and named groups before departure.";
    /// <summary>
    /// Returns an empty array when there is no saved passenger work.
    /// </summary>
    public string[] PassengerManifestLines => PassengerWork?.Groups.Select(PassengerProgressTitle).ToArray() ?? [];
    public string[] PassengerSavedCapacity => PassengerWork?.Capacity
        .Select(row => PassengerEquipmentName(row.RollingStockId) + " · " + row.Seats.ToString() + " seats").ToArray() ?? [];
    /// <summary>
    /// Shows observed coach locations when any are saved, and otherwise the capacity lines marked
    /// as unobserved. With no passenger work, the check is false and the fallback is already empty,
    /// so the result is an empty array.
    /// </summary>
    public string[] PassengerRetainedEquipment =>
        PassengerWork?.CoachLocations.IsEmpty == false
            ? PassengerCoachLocationLines
            : PassengerSavedCapacity.Select(line => line + " · coach location not separately observed").ToArray();
    /// <summary>
    /// While switching is active, the switching text replaces every stop-specific message.
    /// Otherwise the checks run in this order: cleared, alighting pending, an unaccepted station
    /// report for this leg, boarding pending, local freight, remaining dwell, and finally ready for
    /// clearance.
    /// </summary>
    public string PassengerStopStatus => PassengerWork is { } passengers
        ? PassengerSwitchingActive
            ? PassengerSwitchingStatus
            : passengers.CurrentStopLegIndex is { } stop
                ? PassengerStopName(stop) + ": " +
                  (passengers.ClearedStops.Contains(stop) ? "Doors closed and platform clear confirmation saved."
                   : PassengerAlightingPending ? "Confirm alighting before boarding the next groups."
                   : passengers.Stations.Any(station => station.LegIndex == stop && station.Stage != "accepted")
                       ? "A station passenger report must be accepted by the Conductor before boarding or platform clearance."
                   : PassengerBoardingPending ? "Confirm the named groups boarding this stop."
                   : PassengerLocalFreightPending ? PassengerSwitchingStatus
                   : SelectedEngineerJob?.RemainingDelayMs > 0 ? "Passenger work is complete; wait for the authored stop dwell before platform clearance."
                   : "Confirm doors closed and platform clear when you have checked them.")
                : "No passenger work is active at an uncleared stop. Saved platform confirmations are listed below; use the existing Engineer controls to continue the trip."
        : "Author service only at the actual origin with both live crew assignments.";
    /// <summary>
    /// Station work takes precedence over the mixed-work explanation, and the plain manifest text
    /// applies only when neither is present.
    /// </summary>
    public string PassengerPlanReason => PassengerWork is { Stations.IsEmpty: false }
        ? "The original passenger manifest is retained after station work is created. Station reports can update attendance before Conductor acceptance."
        : HasMixedConductorWork
            ? "Passenger service and freight instructions share this trip. Explicit coach allocations permit protected coach parking and actual rejoin. Every declared coach must return; review the briefing after saving either plan."
            : "Saving a passenger manifest requires a fresh briefing acknowledgement. Departure still requires crew readiness, authored dwell and route and signal authority.";
    /// <summary>
    /// Validity is checked only when the draft differs from the saved manifest, using a plan
    /// snapshot built from the current draft lists.
    /// </summary>
    public string PassengerDraftStatus => !passengerDirty
        ? "The editor matches the saved manifest. Capacity and demand are entered by you."
        : !SimulationPassengerProtocol.ValidPlan(PassengerDraftPlan())
            ? "Unsaved manifest: include seats and groups, keep boarding before alighting, and provide enough seats at every stop."
            : "Unsaved manifest changes. Review seats, group counts and actual stops before saving.";
    public string[] PassengerClearedStops => PassengerWork?.ClearedStops
        .Select(stop => PassengerStopName(stop) + ": human doors and platform confirmation saved")
        .ToArray() ?? [];
    /// <summary>
    /// The stop name comes from the selected conductor job. If none matches, leg -1 reads "Before
    /// departure" and other legs are shown 1-based, so leg 2 becomes "Itinerary stop 3".
    /// </summary>
    private string PassengerStopName(int leg) => SelectedConductorJob?.Stops.FirstOrDefault(stop => stop.LegIndex == leg)?.Name ??
        (leg == -1 ? "Before departure" : "Itinerary stop " + (leg + 1));
    /// <summary>
    /// Capacity rows can refer to rolling stock that is no longer among the known equipment, and
    /// they get a fixed label instead.
    /// </summary>
    private string PassengerEquipmentName(Guid id) =>
        PassengerKnownEquipment.FirstOrDefault(car => car.RollingStockId == id) is { } car
            ? EquipmentTitle(car)
            : "Equipment no longer in the declared train";
    private string PassengerGroupTitle(SimulationPassengerGroup group) => group.Name + " · " + group.Count + " planned passengers · " +
        PassengerStopName(group.BoardLegIndex) + " to " + PassengerStopName(group.AlightLegIndex);
    // Reported station passengers have precedence from report acceptance onward; the saved manifest count remains authoritative before it.
    private static int EffectivePassengerCount(SimulationPassengerProgress row) => row.AcceptedCount ?? row.Group.Count;
    /// <summary>
    /// The reported count is the first matching group found across all station reports, in station
    /// order. "not yet" appears when no report lists the group or when no accepted count exists.
    /// </summary>
    private string PassengerProgressTitle(SimulationPassengerProgress row) =>
        PassengerGroupTitle(row.Group) + " · reported " + (PassengerWork?.Stations.SelectMany(station => station.Report?.Groups ?? ImmutableArray<SimulationStationPassengerGroup>.Empty)
            .FirstOrDefault(group => group.GroupId == row.Group.GroupId)?.PresentCount.ToString() ?? "not yet") +
        " · accepted " + (row.AcceptedCount?.ToString() ?? "not yet") + " · " +
        (row.Status == "not-traveling" ? "not traveling" : row.Status);
    /// <summary>
    /// Creates a new plan each time from the current contents of both draft lists.
    /// </summary>
    private SimulationPassengerPlan PassengerDraftPlan() => new(passengerCapacityDraft.ToImmutableArray(), passengerGroupDraft.ToImmutableArray());
    /// <summary>
    /// All of these commands are assigned in InitializePassenger.
    /// </summary>
    public RelayCommand AddPassengerCapacityCommand { get; private set; } = null!;
    public RelayCommand RemovePassengerCapacityCommand { get; private set; } = null!;
    public RelayCommand AddPassengerGroupCommand { get; private set; } = null!;
    public RelayCommand RemovePassengerGroupCommand { get; private set; } = null!;
    public RelayCommand ReloadPassengerPlanCommand { get; private set; } = null!;
    public AsyncRelayCommand SavePassengerPlanCommand { get; private set; } = null!;
    public AsyncRelayCommand BoardPassengerGroupCommand { get; private set; } = null!;
    public AsyncRelayCommand AlightPassengerGroupCommand { get; private set; } = null!;
    public AsyncRelayCommand SecurePassengerPlatformForSwitchingCommand { get; private set; } = null!;
    public AsyncRelayCommand ClearPassengerPlatformCommand { get; private set; } = null!;

    private void InitializePassenger()
    {
        // Each command's CanExecute uses the same flag that EditPassenger or the action checks
        // again before it acts.
        AddPassengerCapacityCommand = new(() => EditPassenger("capacity"), () => CanAddPassengerCapacity);
        RemovePassengerCapacityCommand = new(() => EditPassenger("remove-capacity"), () => CanRemovePassengerCapacity);
        AddPassengerGroupCommand = new(() => EditPassenger("group"), () => CanAddPassengerGroup);
        RemovePassengerGroupCommand = new(() => EditPassenger("remove-group"), () => CanRemovePassengerGroup);
        // Reload drops unsaved edits and clears the dirty flag before the views refresh.
        ReloadPassengerPlanCommand = new(() => { LoadPassengerDraft(); NotifyPassenger(); }, () => CanEditPassengerPlan);
        SavePassengerPlanCommand = new(() => PassengerAsync("save-conductor-passengers"), () => CanSavePassengerPlan);
        BoardPassengerGroupCommand = new(() => PassengerAsync("board-conductor-passengers"), () => CanBoardPassengerGroup);
        AlightPassengerGroupCommand = new(() => PassengerAsync("alight-conductor-passengers"), () => CanAlightPassengerGroup);
        SecurePassengerPlatformForSwitchingCommand = new(() => PassengerAsync("secure-conductor-platform-for-switching"), () => CanSecurePassengerPlatformForSwitching);
        ClearPassengerPlatformCommand = new(() => PassengerAsync("clear-conductor-platform"), () => CanClearPassengerPlatform);
        // The related baggage, coach and station-passenger parts are set up after the manifest
        // commands.
        InitializeBaggage();
        InitializePassengerCoaches();
        InitializeStationPassenger();
    }
    private void EditPassenger(string action)
    {
        // Re-checks the flag that matches the action, so an invocation made when the action is no
        // longer allowed changes nothing. An unknown action returns without marking the draft
        // dirty.
        if (!(action switch
            {
                "capacity" => CanAddPassengerCapacity,
                "remove-capacity" => CanRemovePassengerCapacity,
                "group" => CanAddPassengerGroup,
                "remove-group" => CanRemovePassengerGroup,
                _ => false
            })) return;
        passengerDirty = true;
        if (action == "capacity")
        {
            // Works as an upsert keyed by rolling stock id: adding seats for a unit already in the
            // draft replaces its seat count instead of adding a second row.
            var capacity = new SimulationPassengerCapacity(PassengerUnit!.Id, (int)PassengerSeats!.Value);
            var existingCapacity = passengerCapacityDraft.FindIndex(row => row.RollingStockId == capacity.RollingStockId);
            if (existingCapacity < 0) passengerCapacityDraft.Add(capacity); else passengerCapacityDraft[existingCapacity] = capacity;
            // Selects the row just written and clears the seat input. The fields are assigned
            // directly, and NotifyPassenger at the end raises the refresh.
            passengerCapacityRow = new(capacity.RollingStockId, "");
            passengerSeats = null;
        }
        else if (action == "remove-capacity") passengerCapacityDraft.RemoveAll(row => row.RollingStockId == PassengerCapacityRow!.Id);
        else if (action == "group")
        {
            // Each added group gets a new Guid, so two groups with the same name, count and stops
            // stay separate rows that can be removed individually. The name is trimmed.
            var group = new SimulationPassengerGroup(Guid.NewGuid(), PassengerName.Trim(), (int)PassengerCount!.Value, PassengerBoardStop!.LegIndex, PassengerAlightStop!.LegIndex);
            passengerGroupDraft.Add(group); passengerDraftGroup = new(group.GroupId, ""); passengerName = ""; passengerCount = null;
        }
        else passengerGroupDraft.RemoveAll(row => row.GroupId == PassengerDraftGroup!.Id);
        NotifyPassenger();
    }
    private void LoadPassengerDraft()
    {
        // Both lists are cleared first, so with no saved passenger work the draft is left empty
        // but is still marked as not dirty.
        passengerCapacityDraft.Clear(); passengerGroupDraft.Clear();
        if (PassengerWork is { } passengers)
        {
            passengerCapacityDraft.AddRange(passengers.Capacity);
            // Only the planned group is copied from each progress row, so accepted counts and
            // statuses never enter the draft.
            passengerGroupDraft.AddRange(passengers.Groups.Select(row => row.Group));
        }
        passengerDirty = false;
    }
}
