/*
 * Turns session work data into display text, selectable choice rows and selection predicates for
 * the view model's ticket, baggage, cargo, service, ground, passenger, inspection, industry, track
 * and mechanic panels. Choice builders pair a row identifier with a " · "-joined title, and
 * predicates compare a row's identifier with the Id of the currently selected item. This lets
 * lists be rebuilt and selection found again by identity. Members that dereference selection state
 * with "!" require that state to be set before they run. Event texts label the operator "You" when
 * the event's OperatorId equals the signed-in account's UserId.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System.Globalization;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Each ticket becomes a choice keyed by TicketId and titled with its group and its boarding
    /// and alighting stops. The Select is deferred, so the titles are built only when the sequence
    /// is enumerated, for example by the ToArray in ReplaceInspectionChoices.
    /// </summary>
    private IEnumerable<SimulationInspectionChoice> TicketChoices(SimulationTicketBookWork book) => book.Tickets.Select(ticket => new SimulationInspectionChoice(
        ticket.TicketId,
        TicketGroupName(ticket.GroupId) + " · " + PassengerStopName(ticket.BoardLegIndex) + " to " + PassengerStopName(ticket.AlightLegIndex)));

    /// <summary>
    /// The choice is keyed by the check's CheckId, so selection follows the baggage check rather
    /// than the row object.
    /// </summary>
    private SimulationInspectionChoice BaggageChoice(SimulationBaggageItem row) => new(
        row.Check.CheckId,
        "Check " + row.Check.CheckNumber + " · " + TicketGroupName(row.Check.GroupId) + " · " + row.Check.Pieces + " pieces · " + row.Stage);

    /// <summary>
    /// When no cargo item is selected, CargoItem?.Id is null and no row with a non-null consignment
    /// id matches.
    /// </summary>
    private bool IsSelectedCargoProgress(SimulationStationCargoProgress row) =>
        row.Consignment.ConsignmentId == CargoItem?.Id;

    private bool IsSelectedServiceUnit(SimulationServiceEquipmentLocation row) =>
        row.Equipment.RollingStockId == CargoUnit?.Id;

    private bool IsSelectedServiceCut(SimulationServiceParkedCut row) =>
        row.CutId == ServiceCut?.Id;

    /// <summary>
    /// CargoCapacityUnit is dereferenced with "!", so it must be set before capacity rows are
    /// filtered with this method.
    /// </summary>
    private bool IsSelectedCargoUnit(SimulationStationCargoCapacity row) =>
        row.RollingStockId == CargoCapacityUnit!.Id;

    private bool IsSelectedBaggageUnit(SimulationBaggageCapacity row) =>
        row.RollingStockId == CargoCapacityUnit!.Id;

    /// <summary>
    /// The location label is chosen in this order: parked cut, then the selected job's train, then
    /// a missing train, then any other train. For example, CutId null and TrainId equal to the
    /// job's TrainId gives "Attached to trip train". SelectedConductorJob must be set whenever
    /// CutId is null. A null MaximumPieces omits the loaded/maximum part.
    /// </summary>
    private string ServiceLocationTitle(SimulationServiceEquipmentLocation row) =>
        EquipmentTitle(row.Equipment) + " · " +
        (row.MaximumPieces is { } maximum ? row.LoadedPieces + " / " + maximum + " shared handling units · " : "") +
        (row.CutId is not null ? "Parked cut" : row.TrainId == SelectedConductorJob!.TrainId ? "Attached to trip train" : row.TrainId is null ? "Location unavailable" : "Observed train") +
        (row.ServiceLegIndex is { } leg ? " at " + PassengerStopName(leg) : " · no service location confirmed") +
        " · " + (row.CargoHandlingOpen || row.BaggageHandlingOpen ? "Handling open: movement protected" : "Handling closed") +
        " · containing body: " + PassengerFootprintTitle(row.Footprint);

    /// <summary>
    /// The consignment reference comes from First over CargoWork!.Items, so CargoWork must be set
    /// and must contain a row for every consignment an event names. Otherwise First throws.
    /// </summary>
    private string CargoEntryText(SimulationStationCargoEvent entry) =>
        CargoActionTitle(entry.Kind) + " · " +
        (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") +
        (entry.ConsignmentId is { } consignmentId ? " · " + CargoWork!.Items.First(row => row.Consignment.ConsignmentId == consignmentId).Consignment.Reference : "") +
        (entry.HandledPieces is { } pieces ? " · " + pieces + " handling units" : "") +
        (entry.RollingStockId is { } rollingStockId ? " · " + ServiceEquipmentName(rollingStockId) : "") +
        (entry.Evidence is { } evidence ? " · " + evidence : "") +
        (entry.Recipient is { } recipient ? " · recipient: " + recipient : "");

    /// <summary>
    /// Rebuilds a choice list and re-resolves the caller's selection by Id. If the old Id is still
    /// present, the new instance with that Id becomes selected. Otherwise the selection falls back
    /// to the first row when first is true, or to null.
    /// </summary>
    internal static void ReplaceInspectionChoices(
        ObservableCollection<SimulationInspectionChoice> choices,
        IEnumerable<SimulationInspectionChoice> rows,
        ref SimulationInspectionChoice? selected,
        bool first = false)
    {
        // The Id is captured before replacement because the old selected instance may not be among
        // the new rows.
        var selectedId = selected?.Id;
        // The rows are materialized once so a deferred sequence such as TicketChoices is
        // enumerated only a single time.
        Replace(choices, rows.ToArray());
        selected = choices.FirstOrDefault(row => row.Id == selectedId) ?? (first ? choices.FirstOrDefault() : null);
    }

    private SimulationInspectionChoice CargoCapacityChoice(SimulationStationCargoCapacity row) => new(
        row.RollingStockId,
        ServiceEquipmentName(row.RollingStockId) + " · " + row.MaximumPieces + " handling units");

    private SimulationInspectionChoice CargoConsignmentChoice(SimulationStationCargoConsignment row) => new(
        row.ConsignmentId, CargoConsignmentTitle(row));

    private SimulationInspectionChoice CargoProgressChoice(SimulationStationCargoProgress row) => new(
        row.Consignment.ConsignmentId, CargoConsignmentTitle(row.Consignment) + " · " + row.Stage);

    /// <summary>
    /// A service unit is loadable only while cargo work is loaded and its capacity list includes
    /// that rolling stock.
    /// </summary>
    private bool IsLoadableServiceUnit(SimulationServiceEquipmentLocation row) => CargoWork is { } work &&
        work.Capacity.Any(capacity => capacity.RollingStockId == row.Equipment.RollingStockId);

    private SimulationInspectionChoice CargoCutChoice(SimulationServiceParkedCut cut) =>
        new(cut.CutId, PassengerStopName(cut.LegIndex) + " · " +
            string.Join(", ", cut.CarIds.Select(id => ServiceEquipmentName(id))) +
            (cut.SecuredForPickup ? " · secure for pickup" : " · pickup clearance required"));

    /// <summary>
    /// Only "protect-ground-order" events for the selected order match. Other kinds for the same
    /// order do not.
    /// </summary>
    private bool IsSelectedGroundEvent(SimulationGroundEvent entry) => entry.OrderId == GroundOrder?.Id && entry.Kind == "protect-ground-order";

    private bool IsSelectedGroundProgress(SimulationGroundOrderProgress row) => row.OrderId == GroundOrder?.Id;

    private bool IsSelectedConductorProgress(SimulationConductorFreightProgress row) => row.Order.OrderId == GroundOrder?.Id;

    /// <summary>
    /// Stop and action are added only when the order is found in ConductorWork. Any Action other
    /// than "setout-cars" is shown as "Pick up".
    /// </summary>
    private string GroundEntryText(SimulationGroundEvent entry) =>
        GroundActionTitle(entry.Kind) + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") +
        (entry.OrderId is { } id && ConductorWork?.Orders.FirstOrDefault(row => row.Order.OrderId == id)?.Order is { } order
            ? " · " + PassengerStopName(order.LegIndex) + " · " + (order.Action == "setout-cars" ? "Set out" : "Pick up")
            : "") +
        (entry.CompletedMoveSequence is not null ? " · actual exchange saved" : "") +
        (entry.Evidence is { } evidence ? " · " + evidence : "");

    /// <summary>
    /// The order's position is the count of orders before it. For example, the third order passes 2
    /// to OrderTitle. Orders missing from ConductorWork are titled "Retained freight instruction".
    /// </summary>
    private SimulationInspectionChoice GroundProgressChoice(SimulationGroundOrderProgress row) => new(
        row.OrderId,
        (ConductorWork?.Orders.FirstOrDefault(progress => progress.Order.OrderId == row.OrderId)?.Order is { } order
            ? OrderTitle(order, ConductorWork!.Orders.TakeWhile(progress => progress.Order.OrderId != row.OrderId).Count())
            : "Retained freight instruction") + " · " + GroundStageTitle(row.Stage));

    /// <summary>
    /// Flags the choice whose Id equals the ground work's active order, or the next conductor order
    /// below.
    /// </summary>
    private bool IsActiveGround(SimulationInspectionChoice row) => row.Id == GroundWork?.ActiveOrderId;
    private bool IsNextConductor(SimulationInspectionChoice row) => row.Id == NextConductorOrder?.OrderId;

    private bool IsSelectedPassengerParkedCut(SimulationPassengerParkedCut row) => row.CutId == PassengerParkedCut?.Id;

    /// <summary>
    /// A coach belongs to the trip only when it is on the selected job's train and not in a parked
    /// cut.
    /// </summary>
    private bool IsConductorCoachForTrip(SimulationPassengerCoachLocation row) =>
        row.TrainId == SelectedConductorJob?.TrainId && row.CutId is null;

    /// <summary>
    /// Each allocation's location is looked up by RollingStockId among the passenger coach
    /// locations, with fallback text when none is found.
    /// </summary>
    private string PassengerAllocationText(SimulationPassengerAllocation allocation) =>
        PassengerEquipmentName(allocation.RollingStockId) + ": " + allocation.Count + " passengers, " +
        (PassengerWork?.CoachLocations.FirstOrDefault(row => row.Equipment.RollingStockId == allocation.RollingStockId) is { } location ? PassengerCoachLocationTitle(location) : "location unavailable");

    private SimulationInspectionChoice PassengerCapacityChoice(SimulationPassengerCapacity row) => new(
        row.RollingStockId, PassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " declared seats");

    private SimulationInspectionChoice PassengerBoardingChoice(SimulationPassengerAllocation row) => new(
        row.RollingStockId, PassengerEquipmentName(row.RollingStockId) + " · " + row.Count + " passengers");

    private SimulationInspectionChoice PassengerCutChoice(SimulationPassengerParkedCut row) => new(
        row.CutId, PassengerStopName(row.LegIndex) + ": " + string.Join(", ", row.CarIds.Select(PassengerEquipmentName)));

    /// <summary>
    /// SelectedTrain must be set. Runs in the "completed" or "cancelled" stage are excluded, so
    /// only the train's open run matches.
    /// </summary>
    private bool IsSelectedEngineerRun(SimulationEngineerJobObservation job) =>
        job.TrainId == SelectedTrain!.TrainId && job.Stage is not "completed" and not "cancelled";

    /// <summary>
    /// Five terminal statuses are excluded, leaving only schedule runs still in effect for the
    /// selected train.
    /// </summary>
    private bool IsSelectedSchedule(SimulationScheduleRunObservation run) =>
        run.TrainId == SelectedTrain!.TrainId && run.Status is not "completed" and not "cancelled" and not "taken-over" and not "failed" and not "expired";

    /// <summary>
    /// Both the inspection id and the train must match, so a selection made on another train does
    /// not carry over.
    /// </summary>
    private bool IsSelectedInspectionWork(SimulationInspectionWork work) =>
        work.InspectionId == inspectionWork?.Id && work.TrainId == SelectedTrain?.TrainId;

    private bool IsSelectedFinding(SimulationInspectionFinding finding) =>
        finding.FindingId == inspectionFinding?.Id;

    private string InspectionEntryText(SimulationInspectionEvent entry)
    {
        // Event kinds map to fixed phrases. "observe" splits on whether Outcome is "clear",
        // "reinspect" appends the outcome text as given, and unknown kinds fall back to a generic
        // label.
        var action = entry.Kind switch
        {
            "create" => "Inspection created",
            "claim" => "Assignment claimed",
            "release" => "Assignment handed off",
            "protect" => "Blue flag applied",
            "release-protection" => "Owner removed blue flag",
            "focus" => "Car check begun",
            "observe" => entry.Outcome == "clear" ? "Observed clear" : "Defect recorded",
            "record-resolution" => "Correction observation recorded",
            "reinspect" => "Reinspection " + entry.Outcome,
            "complete" => "Inspection report completed",
            _ => "Inspection event"
        };
        // Events are tagged as current or earlier by comparing their SessionId with the active
        // session. Free text follows a colon only when present.
        return action + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another inspector") +
            " · " + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session") +
            (entry.Text is null ? "" : ": " + entry.Text);
    }

    private bool IsInspectionForTrain(SimulationInspectionWork work) => work.TrainId == SelectedTrain?.TrainId;

    /// <summary>
    /// The car title comes from InspectionCars by RollingStockId, or "Captured car" when that car
    /// is not listed.
    /// </summary>
    private SimulationInspectionChoice FindingChoice(SimulationInspectionFinding finding) => new(
        finding.FindingId,
        (InspectionCars.FirstOrDefault(car => car.Id == finding.RollingStockId)?.Title ?? "Captured car") +
        " · " + finding.Severity + " · " + finding.Status);

    private bool IsSelectedIndustryWork(SimulationIndustryWork work) => work.Service.WorkId == IndustryWork?.Id;

    /// <summary>
    /// The text reports the number of cars listed on the service and the cycles still remaining.
    /// </summary>
    private string IndustryWorkText(SimulationIndustryWork work) => WorkTitle(work) + " · " + work.Service.Commodity + " · " +
        work.Service.CarIds.Length + " cars · " + work.RemainingCycles + " cycles remaining";

    private SimulationIndustryChoice IndustryWorkChoice(SimulationIndustryWork work) => new(work.Service.WorkId, WorkTitle(work));

    private bool IsSelectedTrackWork(SimulationTrackWork work) => work.WorkId == trackWorkSelection?.Id;

    private SimulationTrackWorkChoice TrackWorkChoice(SimulationTrackWork work) => new(work.WorkId, WorkTitle(work));

    /// <summary>
    /// Block names are looked up first in TrackWorkBlocks, then in the loaded track work's blocks,
    /// and default to "Block" when neither has the id.
    /// </summary>
    private string BlockName(Guid id) => TrackWorkBlocks.FirstOrDefault(row => row.BlockId == id)?.Name ??
        trackWork?.Blocks.FirstOrDefault(row => row.BlockId == id)?.Name ?? "Block";

    private SimulationConductorOrderChoice ConductorOrderChoice(SimulationConductorFreightProgress progress, int index) => new(
        progress.Order, OrderTitle(progress.Order, index));

    private bool IsSelectedConductorOrder(SimulationPlacementEdge edge) => edge.EdgeId == conductorOrderEdge?.EdgeId;

    /// <summary>
    /// Both the work order and the locomotive must match, so a work order shown under another unit
    /// is not treated as selected.
    /// </summary>
    private bool IsSelectedMechanicWork(SimulationMechanicWork work) => work.WorkOrderId == mechanicWork?.Id && work.LocomotiveId == mechanicUnit?.Id;

    private bool IsSelectedMechanicCondition(SimulationMechanicCondition row) => row.LocomotiveId == MechanicUnit?.Id;

    /// <summary>
    /// Speed is formatted with invariant culture and at most two decimals. For example, 42.5
    /// becomes "42.5 mph", 40 becomes "40 mph" and 37.126 becomes "37.13 mph".
    /// </summary>
    private string MechanicEntryText(SimulationMechanicEvent entry) =>
        MechanicActionTitle(entry.Kind) + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another mechanic") +
        " · " + (entry.SessionId == session?.SessionId ? "Current session" : "Earlier session") +
        (entry.Outcome is { } outcome ? " · " + outcome : "") +
        (entry.Serviceability is { } kind ? " · " + kind : "") +
        (entry.MaximumSpeedMph is { } speed ? " · " + speed.ToString("0.##", CultureInfo.InvariantCulture) + " mph" : "") +
        (entry.Text is null ? "" : ": " + entry.Text);

    private bool IsMechanicWorkForUnit(SimulationMechanicWork work) => work.LocomotiveId == mechanicUnit?.Id;

    /// <summary>
    /// Usage units and usage events below are both filtered by the selected mechanic unit's Id.
    /// </summary>
    private bool IsSelectedMechanicUsage(SimulationUsageUnit unit) => unit.LocomotiveId == MechanicUnit?.Id;
    private bool IsEntryForUsage(SimulationUsageEvent entry) => entry.LocomotiveId == MechanicUnit?.Id;
}
