/*
 * Extends the simulation session view model with the conductor's freight work: command wiring,
 * enablement rules, and a draft list of setout and pickup orders. Each async command routes a
 * string action key to ConductorFreightAsync, and its can-execute check uses the same key through
 * CanConductorAction. Draft orders are checked by replaying them against the current freight state
 * in TryProjectConductorDraft, which needs a freight source. A cache of car records, keyed by
 * rolling stock id and refreshed after each freight read, supplies car titles and locomotive
 * checks to the draft logic.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel
{
    /// <summary>
    /// Saving needs valid orders and, when any drafts exist, a freight source plus a draft that
    /// replays cleanly. An empty draft list skips the replay, so clearing every order can still be
    /// saved.
    /// </summary>
    public bool CanSaveConductorOrders => CanEditConductorOrders
        && SimulationConductorFreightValidation.ValidOrders([.. ConductorOrderDrafts.Select(row => row.Order)])
        && (ConductorOrderDrafts.Count == 0
            || (HasConductorFreightSource && TryProjectConductorDraft(out _, out _)))
        && PassengerDraftCoachesReturn();
    public bool CanBeginConductorSwitching => CanConductorAction("begin-conductor-switching");
    public bool CanReturnConductorStop => CanConductorAction("return-conductor-stop");
    public bool CanFinishConductorSwitching => CanConductorAction("finish-conductor-switching");
    /// <summary>
    /// The length rule applies only when the next order needs one. The planned cut length must be a
    /// positive value under 1,000,000 and shorter than the whole train for a setout, or shorter
    /// than the named standing cut for a pickup.
    /// </summary>
    public bool CanExecuteConductorOrder => !HasGroundWork
        && CanConductorAction("execute-conductor-order")
        && NextConductorOrder is not null
        && HasConductorFreightSource
        && SelectedTrain?.TrainId == SelectedConductorJob.TrainId
        && FreightPositionCurrent
        && FreightTrainStopped
        && !NextConductorOrder.CarIds.Any(IndustryCarHeld)
        && ConductorOrderConfirmed
        && (!NextConductorOrderNeedsLength
            || (ConductorOrderCutLength is { } planned and > decimal.Zero and < 1_000_000
                && (double)planned < (NextConductorOrderIsSetout
                    ? freight.LengthMm
                    : freight.Cuts.Single(cut => cut.CutId == NextConductorOrder.CutId).LengthMm)));
    public AsyncRelayCommand RefreshConductorFreightCommand { get; private set; } = null!;
    public AsyncRelayCommand SaveConductorOrdersCommand { get; private set; } = null!;
    public AsyncRelayCommand BeginConductorSwitchingCommand { get; private set; } = null!;
    public AsyncRelayCommand ExecuteConductorOrderCommand { get; private set; } = null!;
    public AsyncRelayCommand ReturnConductorStopCommand { get; private set; } = null!;
    public AsyncRelayCommand FinishConductorSwitchingCommand { get; private set; } = null!;
    public RelayCommand AddConductorOrderCommand { get; private set; } = null!;
    public RelayCommand RemoveConductorOrderCommand { get; private set; } = null!;
    public RelayCommand MoveConductorOrderUpCommand { get; private set; } = null!;
    public RelayCommand MoveConductorOrderDownCommand { get; private set; } = null!;
    public RelayCommand ReloadConductorOrdersCommand { get; private set; } = null!;
    /// <summary>
    /// The action keys given to ConductorFreightAsync here match the keys used by the
    /// CanConductorAction checks above, so a command and its can-execute check name the same
    /// action.
    /// </summary>
    private void InitializeConductorFreight()
    {
        RefreshConductorFreightCommand = new(RefreshConductorFreightAsync, () => CanRefreshConductorFreight);
        SaveConductorOrdersCommand = new(() => ConductorFreightAsync("save-conductor-orders"), () => CanSaveConductorOrders);
        BeginConductorSwitchingCommand = new(() => ConductorFreightAsync("begin-conductor-switching"), () => CanBeginConductorSwitching);
        ExecuteConductorOrderCommand = new(() => ConductorFreightAsync("execute-conductor-order"), () => CanExecuteConductorOrder);
        ReturnConductorStopCommand = new(() => ConductorFreightAsync("return-conductor-stop"), () => CanReturnConductorStop);
        FinishConductorSwitchingCommand = new(() => ConductorFreightAsync("finish-conductor-switching"), () => CanFinishConductorSwitching);
        AddConductorOrderCommand = new(() => EditConductorOrders("add"), () => CanAddConductorOrder);
        RemoveConductorOrderCommand = new(() => EditConductorOrders("remove"), () => CanRemoveConductorOrder);
        MoveConductorOrderUpCommand = new(() => EditConductorOrders("up"), () => CanMoveConductorOrderUp);
        MoveConductorOrderDownCommand = new(() => EditConductorOrders("down"), () => CanMoveConductorOrderDown);
        // Reload rebuilds the drafts from the saved orders and then notifies, so the bound state
        // reflects the reloaded list.
        ReloadConductorOrdersCommand = new(() => { LoadConductorOrderDraft(); NotifyConductorFreight(); }, () => CanEditConductorOrders);
    }
    public async Task RefreshConductorFreightAsync()
    {
        if (!CanRefreshConductorFreight) return;
        // The train is switched to the job's train before reading, so the freight read and the car
        // cache refer to that train.
        SelectedTrain = Trains.Single(train => train.TrainId == SelectedConductorJob.TrainId);
        await FreightAsync("read-freight");
        CacheConductorCarNames();
        NotifyConductorFreight();
        NotifyGroundCrew();
    }
    /// <summary>
    /// Checks the number of tail cars chosen for a setout. It must be a whole number from 1 to 512
    /// and no larger than the train. Each of those last cars must be a cached, non-locomotive car.
    /// For example, with members [L, A, B] and a count of 2, A and B must be known cars; 2.5 fails
    /// the truncation test.
    /// </summary>
    private bool ValidOrderTail(List<Guid> members)
    {
        return ConductorOrderTailCount is { } count and > 0 and <= 512
            && Decimal.Truncate(count) == count
            && count <= members.Count
            && members.TakeLast((int)count).All(id => conductorCarNames.TryGetValue(id, out var car) && !car.IsLocomotive);
    }
    /// <summary>
    /// Replays the drafts in order against a copy of the train members and the standing cuts, and
    /// returns false at the first order that cannot apply. The out values then hold the state
    /// reached up to that order.
    /// </summary>
    private bool TryProjectConductorDraft(out List<Guid> members, out Dictionary<Guid, SimulationConductorPickupChoice> cuts)
    {
        members = HasConductorFreightSource ? [.. freight.Members.Select(car => car.RollingStockId)] : [];
        cuts = HasConductorFreightSource ? freight.Cuts.ToDictionary(cut => cut.CutId, cut => new SimulationConductorPickupChoice(cut.CutId, [.. cut.Cars.Select(car => car.RollingStockId)], cut.EdgeId, cut.OffsetMm, $"Standing, no engine: {CutLocation(cut)}")
        {
            OppositeEnd = cut.OppositeEnd
        }) : [];
        var previousLeg = -1;
        foreach (var choice in ConductorOrderDrafts)
        {
            var order = choice.Order;
            // Orders must keep their leg indexes non-decreasing, and each leg must have a stop.
            if (order.LegIndex < previousLeg || !ConductorOrderStops.Any(stop => stop.LegIndex == order.LegIndex)) return false;
            previousLeg = order.LegIndex;
            if (order.Action == "setout-cars")
            {
                // A setout must create a new cut id and take exactly the cars at the rear of the
                // train, in order.
                if (cuts.ContainsKey(order.CutId) || !members.TakeLast(order.CarIds.Length).SequenceEqual(order.CarIds)) return false;
                members.RemoveRange(members.Count - order.CarIds.Length, order.CarIds.Length);
                cuts.Add(order.CutId, new(order.CutId, order.CarIds, order.EdgeId, order.OffsetMm, $"Planned setout: {order.Instructions}"));
                continue;
            }
            // A pickup must take cars from one end of an existing cut, and none of them may
            // already be in the train.
            if (!cuts.TryGetValue(order.CutId, out var cut)
                || !SimulationFreightValidation.IsEndPrefix(cut.CarIds, order.CarIds, false)
                || order.CarIds.Any(members.Contains)) return false;
            members.AddRange(order.CarIds);
            var remaining = cut.CarIds.Where(id => !order.CarIds.Contains(id)).ToImmutableArray();
            if (remaining.IsEmpty) cuts.Remove(order.CutId);
            else
            {
                // This is true when the picked cars came off the front of the cut's list. In that
                // case the face position is no longer known but the opposite end is kept;
                // otherwise the opposite end is cleared. For example, taking [A, B] from [A, B, C]
                // leaves [C] with its opposite end kept.
                var removedEnd = cut.CarIds.Take(order.CarIds.Length).SequenceEqual(order.CarIds);
                cuts[order.CutId] = cut with { CarIds = remaining, FacePositionKnown = cut.FacePositionKnown && !removedEnd,
                    OppositeEnd = removedEnd ? cut.OppositeEnd : null,
                    Title = $"Cars planned to stay standing: {remaining.Length}" };
            }
        }
        return true;
    }
    private void EditConductorOrders(string action)
    {
        if (!(action switch { "add" => CanAddConductorOrder, "remove" => CanRemoveConductorOrder, "up" => CanMoveConductorOrderUp, "down" => CanMoveConductorOrderDown, _ => false })) return;
        conductorOrdersDirty = true;
        if (action == "add")
        {
            // The projected members supply the current train tail for a new setout, so its cars
            // are the last cars the train holds after the earlier drafts.
            TryProjectConductorDraft(out var members, out _);
            var order = new SimulationConductorFreightOrder(Guid.NewGuid(), ConductorOrderStop.LegIndex,
                IsConductorSetoutOrder ? "setout-cars" : "pickup-cars", IsConductorSetoutOrder ? Guid.NewGuid() : ConductorPickupChoice.CutId,
                IsConductorSetoutOrder ? [.. members.TakeLast((int)ConductorOrderTailCount!.Value)] : ConductorPickupCarIds,
                ConductorOrderEdge.EdgeId, (double)ConductorOrderOffset!.Value, ConductorOrderInstructions.Trim());
            ConductorOrderDrafts.Add(new(order, OrderTitle(order, ConductorOrderDrafts.Count)));
            selectedConductorOrder = ConductorOrderDrafts[^1]; conductorOrderInstructions = "";
        }
        else
        {
            var index = ConductorOrderDrafts.IndexOf(SelectedConductorOrder!);
            // After a removal the row that moved into the same position is selected, or the last
            // row if the removed one was last. Nothing is selected once the list is empty.
            if (action == "remove") { ConductorOrderDrafts.RemoveAt(index); selectedConductorOrder = ConductorOrderDrafts.ElementAtOrDefault(Math.Min(index, ConductorOrderDrafts.Count - 1)); }
            else ConductorOrderDrafts.Move(index, index + (action == "up" ? -1 : 1));
        }
        var selectedId = selectedConductorOrder?.Order.OrderId;
        // Titles include the row position, so every row is rebuilt after any edit. The selection
        // is found again by order id because the rows are new objects.
        Replace(ConductorOrderDrafts, [.. ConductorOrderDrafts.Select((row, index) => new SimulationConductorOrderChoice(row.Order, OrderTitle(row.Order, index)))]);
        selectedConductorOrder = ConductorOrderDrafts.FirstOrDefault(row => row.Order.OrderId == selectedId);
        NotifyConductorFreight();
    }
    private void CacheConductorCarNames()
    {
        // Gathers equipment from the job, passenger, baggage, service and ground work, then adds
        // the freight cars. The first record seen for each id is kept.
        var roster = (SelectedConductorJob?.Equipment ?? [])
            .Concat(PassengerWork?.CoachLocations.Select(row => row.Equipment) ?? [])
            .Concat(BaggageWork?.Locations.Select(row => row.Equipment) ?? [])
            .Concat(SelectedConductorJob?.ServiceEquipment?.Locations.Select(row => row.Equipment) ?? [])
            .Concat(GroundWork?.Orders.SelectMany(row => row.Equipment) ?? [])
            .ToArray();
        var cars = roster.Concat(HasConductorFreightSource
                ? freight.Members.Concat(freight.Cuts.SelectMany(cut => cut.Cars))
                : [])
            .DistinctBy(car => car.RollingStockId).ToArray();
        // Cars named by draft or saved orders stay cached even after they leave the current
        // sources, so those orders keep their last known car details.
        var keep = cars.Select(car => car.RollingStockId)
            .Concat(ConductorOrderDrafts.SelectMany(row => row.Order.CarIds))
            .Concat(ConductorWork?.Orders.SelectMany(row => row.Order.CarIds) ?? [])
            .ToHashSet();
        foreach (var id in conductorCarNames.Keys.Where(id => !keep.Contains(id)).ToArray()) conductorCarNames.Remove(id);
        foreach (var car in cars) conductorCarNames[car.RollingStockId] = car;
    }
    /// <summary>
    /// Falls back to a fixed message when a car id is not in the cache.
    /// </summary>
    private string CarTitle(Guid id) => conductorCarNames.TryGetValue(id, out var car)
        ? EquipmentTitle(car) : "Recorded car is not in the current train or the standing cars";
    private string EdgeName(Guid id) => PlacementEdges.FirstOrDefault(edge => edge.EdgeId == id)?.Name ?? "Saved work track";
}
