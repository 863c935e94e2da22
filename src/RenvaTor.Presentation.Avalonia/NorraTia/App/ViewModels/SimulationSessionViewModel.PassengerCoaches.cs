/*
 * Passenger coach work for the simulation session view model. It turns the session's passenger and
 * baggage snapshots into status text and per-coach lines, and keeps unsaved coach allocations for
 * each party. It also exposes commands that edit, reload and save those allocations and that
 * secure a parked coach cut. Edits go into passengerAllocationDrafts, keyed by party id, and
 * reload removes that entry. Save and secure each send a named conductor action through
 * PassengerCoachesAsync. Much of the text depends on the selected conductor job and the selected
 * parked cut. The command properties stay null until InitializePassengerCoaches runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using RenvaTor.Runtime.Contracts;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    public string PassengerAllocationStatus
    {
        get
        {
            if (CurrentPassengerGroup is not { } group)
            {
                return "Choose a saved party to assign its passengers to actual coaches.";
            }
            // A party counts as unsaved only while passengerAllocationDrafts holds an entry for
            // its group id. Reloading removes that entry and adding or removing a row creates it.
            var unsaved = passengerAllocationDrafts.ContainsKey(group.Group.GroupId);
            var assigned = PassengerAllocationDraft.Sum(row => row.Count);
            // Assigned and expected are shown side by side and not compared, so the text can
            // report 12 / 15 without blocking anything here.
            var expected = EffectivePassengerCount(group);
            var state = unsaved ? "Unsaved allocations: " : "Saved allocations: ";
            return state + assigned + " / " + expected + " passengers in " +
                PassengerAllocationDraft.Length + " coaches. " +
                (PassengerAllocationDraft.IsEmpty
                    ? "Passenger location has not been assigned. No coach is assumed."
                    : "Every passenger needs an explicit coach. Accepted attendance changes can require new allocations before boarding.");
        }
    }

    /// <summary>
    /// With no passenger work the null-conditional gives null, and null &gt; 0 is false.
    /// </summary>
    public bool HasParkedPassengerCoaches => PassengerWork?.ParkedCuts.Length > 0;

    /// <summary>
    /// Resolves the picked parked cut id against the current passenger snapshot. It gives null when
    /// nothing is picked or that cut is no longer listed.
    /// </summary>
    private SimulationPassengerParkedCut? SelectedParkedPassengerCut =>
        PassengerWork?.ParkedCuts.FirstOrDefault(
            row => row.CutId == PassengerParkedCut?.Id);

    /// <summary>
    /// Securing needs four things: the conductor action is allowed, the selected cut is not yet
    /// secured, and no baggage location in that cut still has handling open. The fourth is that at
    /// least one passenger coach, or one closed baggage location, in that cut and at the cut's leg
    /// is reserved to the selected conductor job.
    /// </summary>
    public bool CanSecureParkedPassengerCoaches =>
        CanConductorAction("secure-conductor-parked-coaches") &&
        SelectedParkedPassengerCut is { SecuredForPickup: false } cut &&
        BaggageWork?.Locations.Any(
            row => row.CutId == cut.CutId && row.HandlingOpen) != true &&
        (PassengerWork!.CoachLocations.Any(row =>
             row.CutId == cut.CutId &&
             row.ServiceLegIndex == cut.LegIndex &&
             row.ReservedConductorJobId == SelectedConductorJob!.ConductorJobId) ||
         BaggageWork?.Locations.Any(row =>
             row.CutId == cut.CutId &&
             row.ServiceLegIndex == cut.LegIndex &&
             !row.HandlingOpen &&
             row.ReservedConductorJobId == SelectedConductorJob!.ConductorJobId)
             == true);
    public string PassengerCoachesMessage => passengerCoachesMessage;
    public string PassengerLocationSummary
    {
        get
        {
            if (PassengerWork is null)
            {
                return "No passenger equipment is declared.";
            }
            // With no observed locations only the overall onboard count is known, so no attached
            // or parked split is attempted.
            if (PassengerWork.CoachLocations.IsEmpty)
            {
                return "Passengers in coaches: " + PassengerWork.Onboard +
                    ". Coach locations have not been observed.";
            }
            // Attached means not in a cut and on the selected job's train. Coaches on another
            // train fall into neither group, so their passengers end up in the unplaced remainder.
            var attached = PassengerWork.CoachLocations.Where(row =>
                row.CutId is null && row.TrainId == SelectedConductorJob?.TrainId).ToArray();
            var parked = PassengerWork.CoachLocations.Where(row =>
                row.CutId is not null).ToArray();
            var attachedTotal = attached.Sum(row => row.Onboard ?? 0);
            var parkedTotal = parked.Sum(row => row.Onboard ?? 0);
            // Unknown counts are summed as zero here. For example, 40 onboard, 25 attached and 10
            // parked leaves 5 unplaced, and that remainder appears only when positive.
            var unplaced = PassengerWork.Onboard - attachedTotal - parkedTotal;
            // A single null count in a group makes the whole group's figure read "unknown", even
            // though the total above still adds up the known rows.
            var attachedKnown = attached.Any(row => row.Onboard is null) ? "unknown" :
                attachedTotal.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var parkedKnown = parked.Any(row => row.Onboard is null) ? "unknown" :
                parkedTotal.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "Passengers in coaches: " + PassengerWork.Onboard +
                ". Attached to trip train: " + attachedKnown +
                "; parked: " + parkedKnown +
                (unplaced > 0 ? "; coach location unassigned or unavailable: " + unplaced : "") + ".";
        }
    }
    /// <summary>
    /// Builds one line per observed coach, listing each onboard party's allocation to that rolling
    /// stock id. Parties in any other status are left out of the list.
    /// </summary>
    public string[] PassengerCoachLocationLines =>
        PassengerWork is { } work
            ? work.CoachLocations.Select(location =>
                  EquipmentTitle(location.Equipment) + " · " +
                  (location.Onboard?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown") +
                  " passengers · " +
                  (location.ReservedConductorJobId == SelectedConductorJob?.ConductorJobId
                      ? "Reserved to this Conductor trip"
                      : "Protection belongs to another work owner") + ": " +
                  string.Join("; ", work.Groups.Where(group => group.Status == "onboard")
                      .SelectMany(group => group.Allocations.Where(
                          allocation => allocation.RollingStockId == location.Equipment.RollingStockId)
                          .Select(allocation => group.Group.Name + " " + allocation.Count))))
                .ToArray()
            : [];
    private string PassengerCoachLocationTitle(SimulationPassengerCoachLocation location)
    {
        // Nested choice: a coach in no cut is either on the trip train, on another train, or of
        // unknown place when it has no train id. Any coach with a cut id is reported as parked.
        var place = location.CutId is null
            ? location.TrainId == SelectedConductorJob?.TrainId
                ? "Attached to trip train"
                : location.TrainId is null ? "Location unavailable" : "Attached to another train"
            : "Parked coaches";
        if (location.ServiceLegIndex is not { } stop)
        {
            place += " · no passenger service stop confirmed";
        }
        else
        {
            place += " at " + PassengerStopName(stop);
        }
        return place + (location.Footprint.IsEmpty
            ? " · physical body position unavailable"
            : " · containing body: " + PassengerFootprintTitle(location.Footprint));
    }
    /// <summary>
    /// Each span becomes the edge name plus a millimetre range with at most two decimals in
    /// invariant culture, so 1200.5 prints as "1200.5" and 1200 as "1200".
    /// </summary>
    private string PassengerFootprintTitle(ImmutableArray<SimulationPassengerTrackSpan> spans) =>
        string.Join("; ", spans.Select(span => EdgeName(span.EdgeId) + " " +
            span.FromMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " to " +
            span.ToMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm"));
    public string PassengerParkedServiceStatus
    {
        get
        {
            if (SelectedParkedPassengerCut is not { } cut)
            {
                return "No parked coach cut is selected. Coach location follows saved native train and cut observations.";
            }
            return PassengerStopName(cut.LegIndex) + ": " +
                (cut.SecuredForPickup
                    ? "Coach doors and passengers are confirmed secure for the owning crew's actual coupling."
                    : "Parked coaches remain reserved to this Conductor trip. Complete local passenger work, then explicitly confirm this cut secure before coupling.") +
                " " + PassengerFootprintTitle(cut.Footprint);
        }
    }
    /// <summary>
    /// Same line format as PassengerCoachLocationLines, but only for coaches whose cut id matches
    /// the selected parked cut.
    /// </summary>
    public string[] PassengerParkedCoachLines =>
        SelectedParkedPassengerCut is { } cut && PassengerWork is { } work
            ? work.CoachLocations.Where(row => row.CutId == cut.CutId).Select(row =>
                EquipmentTitle(row.Equipment) + " · " + (row.Onboard?.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) ?? "unknown") +
                " passengers · " + (row.ReservedConductorJobId == SelectedConductorJob?.ConductorJobId
                    ? "Reserved to this Conductor trip"
                    : "Protection belongs to another work owner") + ": " +
                string.Join("; ", work.Groups.Where(group => group.Status == "onboard")
                    .SelectMany(group => group.Allocations.Where(
                        allocation => allocation.RollingStockId == row.Equipment.RollingStockId)
                        .Select(allocation => group.Group.Name + " " + allocation.Count)))).ToArray()
            : [];

    /// <summary>
    /// Finds the one service stop where all of a party's allocated coaches are, or gives null when
    /// that is not certain.
    /// </summary>
    private int? PassengerGroupServiceStop(SimulationPassengerProgress? group)
    {
        if (group is null || PassengerWork is not { } work)
        {
            return null;
        }
        // With no allocations the party is assumed to be at the current stop only while nothing is
        // parked. Once any cut is parked, its place is unknown.
        if (group.Allocations.IsEmpty)
        {
            return work.ParkedCuts.IsEmpty ? work.CurrentStopLegIndex : null;
        }

        // Each allocation maps to the first observed location of the same rolling stock id. A
        // coach that was never observed maps to null and makes the result null below.
        var locations = group.Allocations.Select(allocation =>
            work.CoachLocations.FirstOrDefault(
                row => row.Equipment.RollingStockId == allocation.RollingStockId))
            .ToArray();
        if (locations.Any(row => row?.ServiceLegIndex is null))
        {
            return null;
        }

        // Every entry is non-null here because the check above returned early. Coaches at legs 3
        // and 3 give 3, and legs 3 and 5 give null.
        var stop = locations[0].ServiceLegIndex;
        return locations.All(row => row.ServiceLegIndex == stop) ? stop : null;
    }

    /// <summary>
    /// A party with an unknown stop never matches, because null never equals an int.
    /// </summary>
    private bool PassengerGroupAtStop(SimulationPassengerProgress group, int stop) =>
        PassengerGroupServiceStop(group) == stop;

    public string SelectedPassengerLocation =>
        CurrentPassengerGroup is { } group
            ? group.Allocations.IsEmpty
                ? "Coach allocation is not recorded for this party."
                : string.Join("; ", group.Allocations.Select(allocation =>
                    PassengerEquipmentName(allocation.RollingStockId) +
                    (PassengerWork?.ParkedCuts.FirstOrDefault(cut => cut.CarIds.Contains(allocation.RollingStockId)) is { } cut
                        ? " on the cut parked at " + PassengerStopName(cut.LegIndex)
                        : "") +
                    (PassengerWork?.CoachLocations.FirstOrDefault(row =>
                        row.Equipment.RollingStockId == allocation.RollingStockId) is { Footprint.Length: > 0 } location
                        ? " · containing body: " + PassengerFootprintTitle(location.Footprint)
                        : " · physical body position unavailable") + ": " +
                    allocation.Count))
            : "Select a party to review its actual coaches.";

    /// <summary>
    /// These commands are assigned in InitializePassengerCoaches, and the null! initialisers only
    /// silence nullability until then.
    /// </summary>
    public RelayCommand AddPassengerAllocationCommand { get; private set; } = null!;
    public RelayCommand RemovePassengerAllocationCommand { get; private set; } = null!;
    public RelayCommand ReloadPassengerAllocationCommand { get; private set; } = null!;
    public AsyncRelayCommand SavePassengerAllocationCommand { get; private set; } = null!;
    public AsyncRelayCommand SecureParkedPassengerCoachesCommand { get; private set; } = null!;
    /// <summary>
    /// Checks that the drafted conductor orders, replayed over the freight consist, leave the
    /// passenger, baggage and cargo cars in their original order at the end of every run of
    /// same-leg drafts.
    /// </summary>
    private bool PassengerDraftCoachesReturn()
    {
        if (ConductorOrderDrafts.Count == 0)
        {
            return true;
        }
        if (!HasConductorFreightSource)
        {
            return false;
        }
        // Allowed is the set of every car that carries passenger, baggage or cargo capacity.
        var allowed = (PassengerWork?.Capacity.Select(row => row.RollingStockId) ??
                Array.Empty<Guid>())
            .Concat(BaggageWork?.Capacity.Select(row => row.RollingStockId) ??
                Array.Empty<Guid>())
            .Concat(CargoWork?.Capacity.Select(row => row.RollingStockId) ??
                Array.Empty<Guid>())
            .ToHashSet();
        var cars = freight.Members.Select(row => row.RollingStockId).ToList();
        // Original keeps consist order. A capacity car missing from the consist makes the lengths
        // differ and fails the check at once.
        var original = cars.Where(allowed.Contains).ToArray();
        if (original.Length != allowed.Count)
        {
            return false;
        }
        for (var index = 0; index < ConductorOrderDrafts.Count; index++)
        {
            var order = ConductorOrderDrafts[index].Order;
            if (order.Action == "setout-cars")
            {
                // A set-out removes the listed cars, and any other action appends them at the end
                // of the list. So a car set out and picked up again moves to the tail.
                cars.RemoveAll(id => order.CarIds.Contains(id));
            }
            else
            {
                cars.AddRange(order.CarIds);
            }
            // The comparison runs only when the next draft has a different leg or this is the last
            // draft. For example, with consist [L, P1, B1], a set-out and pickup of P1 at one leg
            // gives [L, B1, P1], whose service order [B1, P1] differs from [P1, B1] and fails.
            if (index == ConductorOrderDrafts.Count - 1 ||
                ConductorOrderDrafts[index + 1].Order.LegIndex != order.LegIndex)
            {
                if (!cars.Where(allowed.Contains).SequenceEqual(original))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private void InitializePassengerCoaches()
    {
        AddPassengerAllocationCommand = new RelayCommand(
            () => EditPassengerAllocation(false), () => CanAddPassengerAllocation);
        RemovePassengerAllocationCommand = new RelayCommand(
            () => EditPassengerAllocation(true), () => CanRemovePassengerAllocation);
        // Reload discards only the current party's unsaved rows, then refreshes the dependent
        // text. It is disabled while the session is busy.
        ReloadPassengerAllocationCommand = new RelayCommand(() =>
        {
            if (CurrentPassengerGroup is not null)
            {
                passengerAllocationDrafts.Remove(CurrentPassengerGroup.Group.GroupId);
            }
            NotifyPassengerCoaches();
        }, () => CurrentPassengerGroup is not null && !IsBusy);
        SavePassengerAllocationCommand = new AsyncRelayCommand(
            () => PassengerCoachesAsync("allocate-conductor-passengers"),
            () => CanSavePassengerAllocation);
        SecureParkedPassengerCoachesCommand = new AsyncRelayCommand(
            () => PassengerCoachesAsync("secure-conductor-parked-coaches"),
            () => CanSecureParkedPassengerCoaches);
    }
    private void EditPassengerAllocation(bool remove)
    {
        // Repeats the command's guard, so a stale command invocation with no selection or value
        // changes nothing.
        if (remove ? !CanRemovePassengerAllocation : !CanAddPassengerAllocation)
        {
            return;
        }
        // Removing uses the selected draft row's coach and adding uses the selected coach. Either
        // way that coach's existing row is dropped first, so adding to an allocated coach replaces
        // its count instead of duplicating the row.
        var id = remove ? PassengerAllocationRow!.Id : PassengerAllocationCoach!.Id;
        var rows = PassengerAllocationDraft.Where(row => row.RollingStockId != id)
            .ToImmutableArray();
        if (!remove)
        {
            rows = rows.Add(new SimulationPassengerAllocation(
                id, (int)PassengerAllocationCount!.Value));
        }
        // Storing the rows under the party id is what marks the party as unsaved in
        // PassengerAllocationStatus.
        passengerAllocationDrafts[CurrentPassengerGroup!.Group.GroupId] = rows;
        // The entered count is cleared, so each later add needs a new count.
        passengerAllocationCount = null;
        NotifyPassengerCoaches();
    }
}
