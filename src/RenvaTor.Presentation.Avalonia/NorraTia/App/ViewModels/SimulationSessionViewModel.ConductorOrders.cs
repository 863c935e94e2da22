/*
 * Backs the conductor's freight switching screen. It exposes the switching commands and
 * reason-code messages, resets the view's freight snapshot when the scope goes stale, and turns
 * pickup and setout choices into draft orders. Editable draft properties write a backing field and
 * then call NotifyConductorFreight. Freight snapshot changes go through NotifyFreight, which
 * raises change events for every derived property and re-queries the three commands. Saved
 * progress comes from SelectedConductorJob only while ScopeCurrent holds. The next pending order
 * is chosen per active leg, and leg -1 marks work done before departure.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging.Abstractions;
using QRCoder;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    public AsyncRelayCommand ReadFreightCommand { get; private set; }
    public AsyncRelayCommand SetoutFreightCommand { get; private set; }
    public AsyncRelayCommand PickupFreightCommand { get; private set; }

    /// <summary>
    /// Must run before NotifyFreight, because NotifyFreight calls NotifyCanExecuteChanged on these
    /// three command properties. Each command hands FreightAsync a different action string and
    /// re-reads its matching Can* flag whenever it is notified.
    /// </summary>
    private void InitializeFreight()
    {
        ReadFreightCommand = new AsyncRelayCommand(() => FreightAsync("read-freight"), () => CanReadFreight);
        SetoutFreightCommand = new AsyncRelayCommand(() => FreightAsync("setout-cars"), () => CanSetoutFreight);
        PickupFreightCommand = new AsyncRelayCommand(() => FreightAsync("pickup-cars"), () => CanPickupFreight);
    }

    /// <summary>
    /// Falls back to "Track " plus the first eight hex digits of the edge Guid when no placement
    /// edge has that id. The offset is formatted with the invariant culture, trimming trailing
    /// zeros. For example, 1200.50 becomes "… at 1200.5 mm" and 1200 becomes "… at 1200 mm".
    /// </summary>
    private string CutLocation(SimulationFreightCut cut)
    {
        var edge = PlacementEdges.FirstOrDefault(edge => edge.EdgeId == cut.EdgeId)?.Name
            ?? "Track " + cut.EdgeId.ToString("N")[..8];
        return edge + " at " + cut.OffsetMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm";
    }

    /// <summary>
    /// Writes backing fields directly, so it raises no change events itself. NotifyFreight calls it
    /// and then announces every affected property.
    /// </summary>
    private void ResetFreight()
    {
        const int DefaultTailCount = 1;
        // The epoch is incremented, not cleared, so each reset produces a value that differs from
        // any taken earlier.
        freightEpoch++;
        freight = null;
        freightTrain = null;
        selectedFreightCut = null;
        FreightCuts.Clear();
        freightTailCount = DefaultTailCount;
        freightCutLength = null;
        freightPickupLength = null;
        freightPickupCount = null;
        freightUncoupledConfirmed = false;
        freightCoupledConfirmed = false;
        freightMessage = "Refresh switching to see this train's tail cars and the cars standing with no engine on the layout.";
    }

    private void NotifyFreight()
    {
        // Only resets when there is something to discard. Otherwise an out-of-scope refresh would
        // keep bumping the epoch and overwriting the message even though nothing is held.
        if (!ScopeCurrent && (freight is not null || FreightCutLength.HasValue || FreightUncoupledConfirmed || FreightCoupledConfirmed))
        {
            ResetFreight();
        }
        foreach (var property in new[]
        {
            nameof(SelectedFreightCut), nameof(FreightTailCount), nameof(FreightCutLength),
            nameof(FreightUncoupledConfirmed), nameof(FreightCoupledConfirmed), nameof(HasFreight),
            nameof(HasFreightCuts), nameof(HasSelectedFreightCut), nameof(FreightMessage), nameof(FreightAvailableTailCount), nameof(FreightTailPreview),
            nameof(FreightTrainSummary), nameof(FreightTailSummary), nameof(FreightStatus), nameof(FreightSavedText),
            nameof(SelectedFreightCutLocation), nameof(SelectedFreightCutAvailability), nameof(SelectedFreightCutCars),
            nameof(FreightPickupCount), nameof(FreightPickupLength), nameof(FreightPickupIsPartial),
            nameof(FreightPickupPreview), nameof(FreightPickupConfirmation), nameof(FreightPickupFace), nameof(FreightMoveLines), nameof(CanReadFreight),
            nameof(CanSwitchFreight), nameof(CanSetoutFreight), nameof(CanPickupFreight)
        })
        {
            OnPropertyChanged(property);
        }
        ReadFreightCommand.NotifyCanExecuteChanged();
        SetoutFreightCommand.NotifyCanExecuteChanged();
        PickupFreightCommand.NotifyCanExecuteChanged();
        // Industry state is refreshed after the freight notifications, in the same pass.
        NotifyIndustry();
    }

    /// <summary>
    /// Switch arms are tried in order, so the exact codes win over the "simulation_freight_" prefix
    /// arm. For example, "simulation_freight_cut_unknown" gets its own text.
    /// "simulation_formation_…" codes not listed above do not match the prefix and fall through to
    /// Explain.
    /// </summary>
    private static string ExplainFreight(string? reason) => reason switch
    {
        null => "This switching move is not currently available. Review where the train and the standing cars are, then refresh switching.",
        "simulation_formation_revision_changed" or "simulation_freight_revision_changed" => "The train or the cars standing with no engine changed. Refresh switching and review the actual cars before choosing again.",
        "simulation_formation_train_owned" or "simulation_freight_train_owned" => "Finish or cancel this train's active Engineer job or automatic run before switching cars.",
        "simulation_freight_cut_unknown" => "Those cars no longer stand here with no engine. Refresh switching to see where they are now.",
        "simulation_freight_not_adjacent" or "simulation_freight_rear_not_adjacent" => "Bring this train's rear coupler against the standing cars, stop, then refresh switching.",
        "simulation_payload_invalid" => "The saved switching receipt could not be verified. Refresh switching before choosing another move.",
        "account_disconnected" or "simulation_outcome_uncertain" => "The switching outcome is unknown. Refresh switching to reconcile before choosing again.",
        _ when reason?.StartsWith("simulation_freight_", StringComparison.Ordinal) == true => "The switching move could not be accepted. Check the actual cars, measured length, train position and active work, then refresh switching.",
        _ => Explain(reason)
    };

    public ObservableCollection<SimulationConductorOrderChoice> ConductorOrderDrafts { get; } = new();
    public ObservableCollection<SimulationConductorStop> ConductorOrderStops { get; } = new();
    public ObservableCollection<SimulationConductorPickupChoice> ConductorPickupChoices { get; } = new();
    /// <summary>
    /// These display strings double as the action values. IsConductorSetoutOrder and
    /// IsConductorPickupOrder compare against them literally.
    /// </summary>
    public string[] ConductorOrderActions { get; } = ["Set out", "Pick up"];
    public SimulationConductorOrderChoice? SelectedConductorOrder { get => selectedConductorOrder; set { if (SetProperty(ref selectedConductorOrder, value)) NotifyConductorFreight(); } }
    public SimulationConductorStop? ConductorOrderStop { get => conductorOrderStop; set { if (SetProperty(ref conductorOrderStop, value)) NotifyConductorFreight(); } }
    public SimulationPlacementEdge? ConductorOrderEdge { get => conductorOrderEdge; set { if (SetProperty(ref conductorOrderEdge, value)) NotifyConductorFreight(); } }
    public string ConductorOrderAction
    {
        get => conductorOrderAction;
        // A null action is stored as "". Switching to pickup with a choice already selected
        // re-applies that choice's location, so the edge and offset follow the selected cut.
        set { if (!SetProperty(ref conductorOrderAction, value ?? "")) return; if (IsConductorPickupOrder && ConductorPickupChoice is { } pickup) ApplyConductorPickupLocation(pickup); NotifyConductorFreight(); }
    }
    public string ConductorOrderInstructions
    {
        get => conductorOrderInstructions;
        set { if (SetProperty(ref conductorOrderInstructions, value ?? "")) NotifyConductorFreight(); }
    }
    public decimal? ConductorOrderTailCount { get => conductorOrderTailCount; set { if (SetProperty(ref conductorOrderTailCount, value)) NotifyConductorFreight(); } }
    public decimal? ConductorOrderOffset { get => conductorOrderOffset; set { if (SetProperty(ref conductorOrderOffset, value)) NotifyConductorFreight(); } }
    public SimulationConductorPickupChoice? ConductorPickupChoice
    {
        get => conductorPickupChoice;
        set
        {
            if (!SetProperty(ref conductorPickupChoice, value)) return;
            // Clearing the stored count makes ConductorPickupCount fall back to the new cut's full
            // car count, instead of keeping a count meant for the previous cut.
            conductorPickupCount = null;
            if (value is not null) ApplyConductorPickupLocation(value);
            NotifyConductorFreight();
        }
    }
    /// <summary>
    /// "Far end" is compared literally in ConductorPickupCarIds, ConductorPickupLocationHint and
    /// ApplyConductorPickupLocation.
    /// </summary>
    public string[] ConductorPickupEnds { get; } = ["End nearest here", "Far end"];
    public string ConductorPickupEnd
    {
        get => conductorPickupEnd;
        set
        {
            if (!SetProperty(ref conductorPickupEnd, value)) return;
            if (ConductorPickupChoice is { } choice) ApplyConductorPickupLocation(choice);
            NotifyConductorFreight();
        }
    }
    /// <summary>
    /// With no explicit count, the whole cut is assumed. A choice with 4 cars reads as 4 until the
    /// user enters another value.
    /// </summary>
    public decimal? ConductorPickupCount { get => conductorPickupCount ?? ConductorPickupChoice?.CarIds.Length; set { if (SetProperty(ref conductorPickupCount, value)) NotifyConductorFreight(); } }
    /// <summary>
    /// Accepts only a whole number from 1 to the cut's car count. With 3 cars, the values 0, 2.5
    /// and 4 are all rejected.
    /// </summary>
    private bool ValidConductorPickupCount => ConductorPickupChoice is { } cut &&
                                              ConductorPickupCount is > 0 &&
                                              decimal.Truncate(ConductorPickupCount.Value) == ConductorPickupCount.Value &&
                                              ConductorPickupCount.Value <= cut.CarIds.Length;
    /// <summary>
    /// The far end reverses the cut before taking the count. Cars [A,B,C,D] with count 2 yield A,B
    /// from the nearest end and D,C from the far end. An invalid count yields an empty array.
    /// </summary>
    private ImmutableArray<Guid> ConductorPickupCarIds => ValidConductorPickupCount
        ? [.. (ConductorPickupEnd == "Far end" ? ConductorPickupChoice!.CarIds.Reverse() : ConductorPickupChoice!.CarIds).Take((int)ConductorPickupCount!.Value)]
        : ImmutableArray<Guid>.Empty;
    /// <summary>
    /// The "review" wording is shown when no cut is chosen or the chosen end's position is known.
    /// An unknown end asks the user to type the track and offset.
    /// </summary>
    public string ConductorPickupLocationHint => ConductorPickupChoice is not { } choice || (ConductorPickupEnd == "Far end" ? choice.OppositeEnd is not null : choice.FacePositionKnown)
        ? "The selected end's current track position is shown. Review it for the intended work location."
        : "This planned end position depends on earlier measured work. Enter its intended track and coupler-face offset explicitly.";
    /// <summary>
    /// Sets backing fields without raising events, so every caller follows it with
    /// NotifyConductorFreight. An unknown end clears both edge and offset. An edge id not found in
    /// PlacementEdges clears only the edge, and the offset is still filled.
    /// </summary>
    private void ApplyConductorPickupLocation(SimulationConductorPickupChoice cut)
    {
        var edge = ConductorPickupEnd == "Far end"
            ? cut.OppositeEnd
            : cut.FacePositionKnown
                ? new SimulationFreightCutEnd(cut.EdgeId, cut.OffsetMm, true)
                : null;
        conductorOrderEdge = edge is null ? null : PlacementEdges.FirstOrDefault(value => value.EdgeId == edge.EdgeId);
        conductorOrderOffset = edge is null ? null : (decimal)edge.OffsetMm;
    }
    public decimal? ConductorOrderCutLength
    {
        get => conductorOrderCutLength;
        // A new measured length withdraws any earlier confirmation, so the confirmation always
        // refers to the length currently shown.
        set { if (SetProperty(ref conductorOrderCutLength, value)) { conductorOrderConfirmed = false; NotifyConductorFreight(); } }
    }
    public bool ConductorOrderConfirmed { get => conductorOrderConfirmed; set { if (SetProperty(ref conductorOrderConfirmed, value)) NotifyConductorFreight(); } }

    public bool IsConductorSetoutOrder => ConductorOrderAction == "Set out";
    public bool IsConductorPickupOrder => ConductorOrderAction == "Pick up";
    /// <summary>
    /// The loaded freight snapshot counts only when it belongs to the current session and to the
    /// train of the selected conductor job.
    /// </summary>
    private bool HasConductorFreightSource => freight is not null && session is not null &&
                                              freight.SessionId == session.SessionId &&
                                              (SelectedConductorJob is { } observedWork && freight.TrainId == observedWork.TrainId);
    public bool CanRefreshConductorFreight => CanControlOperations && SelectedConductorJob is not null && CanSelectEngineerTrain;
    public bool CanEditConductorOrders => CanConductorAction("save-conductor-orders");
    public string ConductorFreightMessage => conductorFreightMessage;
    /// <summary>
    /// The checks run in order: freight source, then draft projection (an empty draft passes), then
    /// the passenger return plan, then the dirty flag.
    /// </summary>
    public string ConductorOrderDraftStatus => HasConductorFreightSource
        ? ConductorOrderDrafts.Count <= 0 || TryProjectConductorDraft(out _, out _)
            ? !PassengerDraftCoachesReturn() ? "Plan the actual pickup of every parked passenger, baggage, mail and express unit at the same stop, restoring their relative order before Finish."
                : conductorOrdersDirty ? "Draft changes have not been saved." : "The draft matches the loaded saved instructions."
            : "Keep stops in itinerary order. Each setout must match the planned tail, and each pickup must name cars standing with no engine."
        : "Refresh the cars before writing instructions.";
    /// <summary>
    /// Saved work is hidden while the scope is stale, so every property derived from it reads as
    /// empty rather than showing another scope's progress.
    /// </summary>
    private SimulationConductorFreightWork? ConductorWork => ScopeCurrent ? SelectedConductorJob?.Freight : null;
    /// <summary>
    /// Picks the first order on the active leg that has no completed move sequence. With no active
    /// leg there is no next order.
    /// </summary>
    private SimulationConductorFreightOrder? NextConductorOrder => ConductorWork?.ActiveLegIndex is { } leg
        ? ConductorWork.Orders.FirstOrDefault(progress => progress.Order.LegIndex == leg && progress.CompletedMoveSequence is null)?.Order
        : null;
    public bool HasNextConductorOrder => NextConductorOrder is not null;
    public bool NextConductorOrderIsSetout => NextConductorOrder?.Action == "setout-cars";
    /// <summary>
    /// Setouts always need a length. Pickups need one only when taking part of a cut: an order for
    /// 3 cars from a 5-car cut needs one, while taking all 5 does not.
    /// </summary>
    public bool NextConductorOrderNeedsLength => NextConductorOrderIsSetout ||
        (NextConductorOrder is { } next &&
        freight?.Cuts.FirstOrDefault(cut => cut.CutId == next.CutId) is { } cut &&
        next.CarIds.Length < cut.Cars.Length);
    public string ConductorOrderLengthLabel => NextConductorOrderIsSetout
        ? "Measured length of the cars set out (mm)"
        : "Measured length of the picked portion (mm)";
    /// <summary>
    /// Leg -1 is origin work. It applies while that leg is active, or while no leg is active and a
    /// leg -1 order is still pending.
    /// </summary>
    private bool ConductorOriginWork => ConductorWork?.ActiveLegIndex == -1 ||
                                        (ConductorWork is { ActiveLegIndex: null } work &&
                                         work.Orders.Any(progress => progress.Order.LegIndex == -1 && progress.CompletedMoveSequence is null));
    public string ConductorBeginLabel => ConductorOriginWork ? "Begin work before departure" : "Begin work at acknowledged stop";
    public string ConductorReturnLabel => ConductorOriginWork ? "Return to origin" : "Return to stop";
    public string ConductorFinishLabel => ConductorOriginWork ? "Finish switching before departure" : "Finish switching at stop";
    public string ConductorReturnGuidance => ConductorOriginWork
        ? "After the origin instructions are complete, choose Return to origin. Drive back to the original placement, confirm the changed consist above and declare ready, then finish switching before departure."
        : "After the stop's instructions are complete, choose Return to stop. Drive back to the itinerary stop, confirm the changed consist above and declare ready, then finish switching.";
    /// <summary>
    /// The checks run in priority order: no orders, active ground protection, a saved workers-clear
    /// report, no active leg, an active leg still heading out, and finally the return.
    /// </summary>
    public string ConductorFreightStatus
    {
        get
        {
            var work = ConductorWork;
            if (work is null) return "No freight instructions are saved for this trip.";
            if (work.Orders.IsEmpty) return "No freight instructions are saved for this trip.";
            if (GroundWork?.Protection is not null)
            {
                return "Ground worker protection is active. Continue the current ground instruction and workers-clear report before repositioning.";
            }
            if (GroundWork is { Orders: { } groundOrders } && groundOrders.Any(item => item.Stage == "clear"))
            {
                return "The physical exchange and workers-clear report are saved. Conductor acceptance is required before the next instruction or return.";
            }
            if (work.ActiveLegIndex is null)
            {
                if (ConductorOriginWork)
                {
                    return "Before departure: begin the saved origin work while the trip train remains at its original placement.";
                }
                // With no active leg and orders still pending outside the origin, work waits for
                // the Engineer's stop acknowledgement.
                if (!work.Orders.All(progress => progress.CompletedMoveSequence is not null))
                {
                    return "Begin stop work after the Engineer acknowledges the assigned itinerary stop.";
                }
                return PassengerWork is null
                    ? "All saved freight instructions are complete. The Engineer can continue when the route permits."
                    : "All saved freight instructions are complete. " + PassengerSwitchingStatus;
            }
            if (!work.Returning)
            {
                if (NextConductorOrder is not null)
                {
                    return (ConductorOriginWork ? "Before departure: " : "") + "Drive to the next instruction's work location using the trip train controls, stop, then confirm the physical move.";
                }
                return ConductorOriginWork
                    ? "Origin instructions are complete. Choose Return to origin to close out the switching work."
                    : "This stop's instructions are complete. Choose Return to stop to close out the switching work.";
            }
            return ConductorOriginWork
                ? "Return to the original placement, confirm the changed consist and declare ready, then finish switching before departure."
                : "Return the train to its itinerary stop, confirm the changed consist and declare ready, then finish switching.";
        }
    }
    public string[] ConductorSavedOrderLines
    {
        get
        {
            if (ConductorWork is not { } work) return [];
            // The list index becomes the order's position in the title, and the completing move's
            // sequence number is printed with the invariant culture.
            return [.. work.Orders.Select((progress, index) => OrderTitle(progress.Order, index) +
                (progress.CompletedMoveSequence is { } sequence ? " · Completed by saved move " + sequence.ToString(System.Globalization.CultureInfo.InvariantCulture) : " · Pending"))];
        }
    }
    /// <summary>
    /// The position is the count of saved orders ahead of this one. ConductorWork cannot be null
    /// here, because a next order only exists when it is set.
    /// </summary>
    public string NextConductorOrderTitle => NextConductorOrder is not { } order
        ? ""
        : OrderTitle(order, ConductorWork!.Orders.TakeWhile(progress => progress.Order.OrderId != order.OrderId).Count());
    public string[] NextConductorOrderCars => NextConductorOrder is { } order
        ? [.. order.CarIds.Select(CarTitle)]
        : [];
    public string NextConductorOrderLocation => NextConductorOrder is { } order
        ? "Coupler face of the standing cars: " + EdgeName(order.EdgeId) + " at " + order.OffsetMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm."
        : "";
    public string ConductorOrderConfirmationText => NextConductorOrderIsSetout
        ? "I have uncoupled the listed tail cars and confirmed their measured length"
        : "I have coupled the listed cars to the trip train's rear";
    /// <summary>
    /// A pickup previews the chosen cars. A setout previews the last ConductorOrderTailCount cars
    /// of the projected tail, and only when that tail passes ValidOrderTail.
    /// </summary>
    public string[] ConductorOrderCarPreview => IsConductorPickupOrder
        ? [.. ConductorPickupCarIds.Select(CarTitle)]
        : TryProjectConductorDraft(out var tail, out _) && ValidOrderTail(tail)
            ? [.. tail!.TakeLast((int)ConductorOrderTailCount!.Value).Select(CarTitle)]
            : [];
    public bool CanAddConductorOrder
    {
        get
        {
            // An empty draft starts at leg -1, so an origin stop is allowed first.
            var lastLeg = ConductorOrderDrafts.LastOrDefault()?.Order.LegIndex ?? -1;
            // Refuses once 32 drafts exist, or when the stop or edge is not in its list or the
            // offset falls outside 0 to the edge length. It also refuses when the stop's leg is
            // earlier than the last draft's leg, so drafts stay in itinerary order, and when the
            // draft cannot be projected.
            if (!CanEditConductorOrders || !HasConductorFreightSource || ConductorOrderDrafts.Count >= 32 ||
                ConductorOrderStop is null || !ConductorOrderStops.Contains(ConductorOrderStop) ||
                ConductorOrderEdge is null || !PlacementEdges.Contains(ConductorOrderEdge) ||
                ConductorOrderOffset is null || ConductorOrderOffset < 0 ||
                ConductorOrderOffset > (decimal)ConductorOrderEdge.LengthMm ||
                !SimulationConductorFreightValidation.ValidInstructions(ConductorOrderInstructions) ||
                lastLeg > ConductorOrderStop.LegIndex ||
                !TryProjectConductorDraft(out var tail, out _))
            {
                return false;
            }
            // A setout needs a valid tail. A pickup needs a valid count and a choice still present
            // in ConductorPickupChoices. Any other action value returns false.
            return IsConductorSetoutOrder ? ValidOrderTail(tail!) : IsConductorPickupOrder && ValidConductorPickupCount && ConductorPickupChoices.Contains(ConductorPickupChoice!);
        }
    }
    public bool CanRemoveConductorOrder => CanEditConductorOrders && SelectedConductorOrder is not null &&
                                           ConductorOrderDrafts.Contains(SelectedConductorOrder);
    public bool CanMoveConductorOrderUp => CanRemoveConductorOrder && ConductorOrderDrafts.IndexOf(SelectedConductorOrder!) is > 0;
    /// <summary>
    /// Down is allowed from every position except the last. Up, above, is allowed from every
    /// position except the first.
    /// </summary>
    public bool CanMoveConductorOrderDown => CanRemoveConductorOrder && ConductorOrderDrafts.IndexOf(SelectedConductorOrder!) is var index && index >= 0 && index < ConductorOrderDrafts.Count - 1;
}
