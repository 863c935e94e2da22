/*
 * Builds display labels and selection tests for the rows in the account view's physical operations
 * lists: hostler, yardmaster, ground staffing, conductor, passenger, station, ticket book and
 * baggage work. Most helpers either wrap a row's id and a readable label in a choice record, or
 * compare a row's id with the selected field or property so a list can mark its current item.
 * Labels are joined with " · " separators, and optional segments become empty strings when their
 * source is null. Selections read through ?. give null when unset, which is unequal to any
 * non-null id; those read through ! expect the selection to be set.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Joins the action title, who acted ("You" only when the operator id equals the snapshot's
    /// user id), which session, and the optional service and text, e.g. "&lt;action&gt; · You ·
    /// Current session · &lt;service&gt;: &lt;text&gt;". If physicalOperations is null, any
    /// non-null session id compares unequal and reads as Earlier session.
    /// </summary>
    private string PhysicalHostlerEventTitle(SimulationHostlerEvent entry) =>
        PhysicalHostlerActionTitle(entry.Kind) + " · " + (entry.OperatorId == observation.Snapshot.UserId ? "You" : "Another operator") +
        (entry.SessionId == physicalOperations?.OperatingSessionId ? " · Current session" : " · Earlier session") +
        (entry.Service is null ? "" : " · " + entry.Service) +
        (entry.Text is null ? "" : ": " + entry.Text);

    private bool IsPhysicalHostlerTrain(PhysicalControlTrain row)
        => row.TrainId == physicalHostlerTrain?.TrainId;

    /// <summary>
    /// Labels the job with its train's name from PhysicalHostlerTrains, falling back to "Retained
    /// power" when that train is not in the list.
    /// </summary>
    private SimulationEngineerJobChoice PhysicalHostlerJobChoice(SimulationHostlerJobObservation job)
        => new(job.HostlerJobId,
            (PhysicalHostlerTrains.FirstOrDefault(train => train.TrainId == job.TrainId)?.Name ?? "Retained power") + ": " + job.Stage);

    /// <summary>
    /// A null job returns false before physicalHostlerTrain is dereferenced; for a non-null job,
    /// physicalHostlerTrain must be set.
    /// </summary>
    private bool IsPhysicalHostlerJob(SimulationHostlerJobObservation? job)
        => job is not null && job.TrainId == physicalHostlerTrain!.TrainId;

    /// <summary>
    /// This overload for choice rows matches on the job id against physicalHostlerId, not on the
    /// train as the overload above does.
    /// </summary>
    private bool IsPhysicalHostlerJob(SimulationEngineerJobChoice row)
        => row.JobId == physicalHostlerId;

    private bool IsPhysicalHostlerEdge(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalHostlerEdge?.EdgeId;

    private bool IsPhysicalHostlerTerminal(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalHostlerTerminalEdge?.EdgeId;

    private bool IsPhysicalHostlerService(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalHostlerServiceEdge?.EdgeId;

    private bool IsPhysicalHostlerReady(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalHostlerReadyEdge?.EdgeId;

    /// <summary>
    /// The plan segment shows the car count and the length in invariant culture with at most two
    /// decimals, e.g. 12 cars and 245.50 mm give " · 12 cars, 245.5 mm", and 100 gives "100 mm".
    /// </summary>
    private string PhysicalYardmasterEventTitle(SimulationYardmasterEvent entry) =>
        PhysicalYardmasterActionTitle(entry.Kind) + " · " + (entry.OperatorId == observation.Snapshot.UserId ? "You" : "Another operator") +
        (entry.SessionId == physicalOperations?.OperatingSessionId ? " · Current session" : " · Earlier session") +
        (entry.Plan is null ? "" : " · " + entry.Plan.CarIds.Length + " cars, " + entry.Plan.LengthMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm") +
        (entry.Text is null ? "" : ": " + entry.Text);

    private bool IsPhysicalGroundStaffingJob(PhysicalGroundStaffing row)
        => row.GroundJobId == PhysicalGround?.GroundJobId;

    private SimulationConductorOrderChoice PhysicalConductorOrderChoice(SimulationConductorFreightProgress progress, int index)
        => new(progress.Order, PhysicalConductorOrderTitle(progress.Order, index));

    private bool IsPhysicalConductorOrderSection(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalConductorOrderSection?.EdgeId;

    private bool IsPhysicalConductorFreightSection(PhysicalControlTrackSection edge)
        => edge.EdgeId == physicalConductorFreightSection?.EdgeId;

    /// <summary>
    /// Progress rows are matched by group id against physicalPassengerGroup; the choice-row
    /// overload further down compares the same selection.
    /// </summary>
    private bool IsPhysicalPassengerProgressChoice(SimulationPassengerProgress row)
        => row.Group.GroupId == physicalPassengerGroup?.Id;

    /// <summary>
    /// Appends each coach allocation as "&lt;equipment name&gt; &lt;count&gt;", e.g. " ·
    /// &lt;coach&gt; 30, &lt;coach&gt; 12", or a not-assigned note when the allocation list is
    /// empty.
    /// </summary>
    private string PhysicalPassengerProgressChoiceTitle(SimulationPassengerProgress row)
        => PhysicalPassengerProgressTitle(row) + (row.Allocations.IsEmpty
            ? " · coaches not assigned"
            : " · " + string.Join(", ", row.Allocations.Select(allocation => PhysicalPassengerEquipmentName(allocation.RollingStockId) + " " + allocation.Count)));

    private string PhysicalPassengerCapacityTitle(SimulationPassengerCapacity row)
        => PhysicalPassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " seats";

    private string PhysicalPassengerStopConfirmationTitle(int stop)
        => PhysicalPassengerStopName(stop) + ": human doors and platform confirmation saved";

    private SimulationInspectionChoice PhysicalPassengerUnitChoice(SimulationConductorEquipment car)
        => new(car.RollingStockId, PhysicalPassengerEquipmentName(car.RollingStockId));

    private bool IsPhysicalPassengerUnitChoice(SimulationInspectionChoice row)
        => row.Id == physicalPassengerUnit?.Id;

    private bool IsPhysicalPassengerBoardStop(SimulationConductorStop stop)
        => stop.LegIndex == physicalPassengerBoardStop?.LegIndex;

    private bool IsPhysicalPassengerAlightStop(SimulationConductorStop stop)
        => stop.LegIndex == physicalPassengerAlightStop?.LegIndex;

    private SimulationInspectionChoice PhysicalPassengerCapacityChoice(SimulationPassengerCapacity row)
        => new(row.RollingStockId, PhysicalPassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " seats");

    private bool IsPhysicalPassengerCapacityChoice(SimulationInspectionChoice row)
        => row.Id == physicalPassengerCapacityRow?.Id;

    private SimulationInspectionChoice PhysicalPassengerGroupChoice(SimulationPassengerGroup group)
        => new(group.GroupId, PhysicalPassengerGroupTitle(group));

    private bool IsPhysicalPassengerGroupChoice(SimulationInspectionChoice row)
        => row.Id == physicalPassengerDraftGroup?.Id;

    private SimulationInspectionChoice PhysicalPassengerProgressChoice(SimulationPassengerProgress row)
        => new(row.Group.GroupId, PhysicalPassengerProgressTitle(row));

    private bool IsPhysicalPassengerProgressChoice(SimulationInspectionChoice row)
        => row.Id == physicalPassengerGroup?.Id;

    private string PhysicalPassengerAllocationTitle(SimulationPassengerAllocation row)
        => PhysicalPassengerEquipmentName(row.RollingStockId) + " " + row.Count;

    /// <summary>
    /// Flags an allocation that has no capacity row for its rolling stock, or that holds more
    /// passengers than that row's seats: 60 against 56 seats is unavailable, 56 against 56 is not.
    /// </summary>
    private bool IsPhysicalPassengerAllocationUnavailable(SimulationPassengerAllocation row)
    {
        // PhysicalPassengerWork must be set; FirstOrDefault gives null when the stock has no
        // declared capacity.
        var capacity = PhysicalPassengerWork!.Capacity.FirstOrDefault(item => item.RollingStockId == row.RollingStockId);
        return capacity is null || row.Count > capacity.Seats;
    }

    private bool IsPhysicalPassengerParkedCutChoice(SimulationPassengerParkedCut row)
        => row.CutId == physicalPassengerParkedCut?.Id;

    /// <summary>
    /// Only locations on the conductor's current train count; a coach that belongs to a parked cut
    /// is excluded even if its train id matches.
    /// </summary>
    private bool IsPhysicalPassengerLocation(SimulationPassengerCoachLocation row)
        => row.TrainId == PhysicalConductor?.TrainId && row.CutId is null;

    /// <summary>
    /// Looks up where the allocated coach is in the work's coach locations and falls back to
    /// "location unavailable" when the work is null or has no row for that stock.
    /// </summary>
    private string PhysicalPassengerCoachLocationSummary(SimulationPassengerAllocation allocation)
        => PhysicalPassengerEquipmentName(allocation.RollingStockId) + ": " + allocation.Count +
            " passengers, " + (PhysicalPassengerWork?.CoachLocations.FirstOrDefault(row => row.Equipment.RollingStockId == allocation.RollingStockId) is { } location
                ? PhysicalPassengerCoachLocationTitle(location)
                : "location unavailable");

    private SimulationInspectionChoice PhysicalPassengerCoachCapacityChoice(SimulationPassengerCapacity row)
        => new(row.RollingStockId, PhysicalPassengerEquipmentName(row.RollingStockId) + " · " + row.Seats + " declared seats");

    private SimulationInspectionChoice PhysicalPassengerAllocationChoice(SimulationPassengerAllocation row)
        => new(row.RollingStockId, PhysicalPassengerEquipmentName(row.RollingStockId) + " · " + row.Count + " passengers");

    /// <summary>
    /// The cut label lists the stop, each car's equipment name and whether the cut is secured for
    /// pickup.
    /// </summary>
    private SimulationInspectionChoice PhysicalPassengerCutChoice(SimulationPassengerParkedCut row)
        => new(row.CutId, PhysicalPassengerStopName(row.LegIndex) + ": " +
            string.Join(", ", row.CarIds.Select(PhysicalPassengerEquipmentName)) +
            (row.SecuredForPickup ? " · secure for coupling" : " · not yet secured"));

    private bool IsPhysicalStationPassengerStop(SimulationConductorStop stop)
        => stop.LegIndex == physicalStationPassengerStop?.LegIndex;

    /// <summary>
    /// A stop offers removal when any passenger group boards at it; "== true" turns the null from a
    /// missing work into false.
    /// </summary>
    private bool IsPhysicalPassengerRemovalStop(SimulationConductorStop stop)
        => PhysicalPassengerWork?.Groups.Any(row => row.Group.BoardLegIndex == stop.LegIndex) == true;

    private bool IsPhysicalPassengerCurrentStop(SimulationConductorStop stop)
        => stop.LegIndex == PhysicalPassengerWork?.CurrentStopLegIndex;

    private bool IsPhysicalStationPassengerRow(SimulationPassengerProgress row)
        => row.Group.BoardLegIndex == PhysicalStationPassengerStop?.LegIndex;

    private bool IsSelectedPhysicalStationPassengerWork(SimulationStationPassengerWork work)
        => work.LegIndex == PhysicalStationPassengerStop?.LegIndex;

    /// <summary>
    /// Returns a header line followed by one line per group in the attached report, or only the
    /// header when there is no report. Unknown kinds fall to the last label.
    /// </summary>
    private IEnumerable<string> PhysicalStationPassengerActionTitle(SimulationStationPassengerEvent entry)
    {
        var action = entry.Kind switch
        {
            "created" => "Station work created",
            "claimed" => "Station assignment accepted",
            "reported" => "Passenger report sent",
            "released" => "Station assignment released",
            _ => "Conductor accepted the saved report",
        };
        // Here "You" is decided against PhysicalStationPassengerActor, not against the snapshot's
        // user id as the other event titles do.
        var lines = new[]
        {
            action + " · " + (entry.OperatorId == PhysicalStationPassengerActor ? "You" : "Another operator") +
            " · " + (entry.SessionId == physicalOperations?.OperatingSessionId ? "Current session" : "Earlier session"),
        };
        // Group names are resolved from PhysicalPassengerWork and fall back to "Retained group";
        // the accommodations segment is added only when it is non-empty.
        return lines.Concat(entry.Report?.Groups.Select(row => (PhysicalPassengerWork?.Groups.FirstOrDefault(group => group.Group.GroupId == row.GroupId)?.Group.Name ?? "Retained group") +
            ": " + row.PresentCount + " present" + (row.Accommodations.Length == 0 ? "" : "; " + row.Accommodations)) ?? []);
    }

    /// <summary>
    /// Combines the planned count, the unsaved draft count and the accepted count, e.g.
    /// "&lt;group&gt; · planned 40 · draft present 38 · accepted 37".
    /// </summary>
    private SimulationInspectionChoice PhysicalStationPassengerGroupChoice(SimulationPassengerProgress row)
    {
        var planned = row.Group.Count;
        // Drafts are kept per group id in physicalStationPassengerDraft, so a group without an
        // entry shows that attendance is not entered.
        var draft = physicalStationPassengerDraft.TryGetValue(row.Group.GroupId, out var value)
            ? " · draft present " + value.PresentCount
            : " · attendance not entered";
        // The accepted segment is omitted while AcceptedCount has no value.
        var accepted = row.AcceptedCount is { } count ? " · accepted " + count : "";
        return new(row.Group.GroupId, row.Group.Name + " · planned " + planned + draft + accepted);
    }

    private bool IsPhysicalTicketBookStation(SimulationTicketBookWork book)
        => book.StationJobId == SelectedPhysicalStationPassengerWork?.StationJobId;

    /// <summary>
    /// Without a selected ticket book, a row counts when its group boards at the selected station
    /// work's stop and has an accepted count above zero, with null treated as 0; with a book
    /// selected, only the book's group ids count.
    /// </summary>
    private bool IsAssignedPhysicalTicketBookRow(SimulationPassengerProgress row)
        => SelectedPhysicalTicketBook is null
            ? row.Group.BoardLegIndex == SelectedPhysicalStationPassengerWork?.LegIndex && (row.AcceptedCount ?? 0) > 0
            : SelectedPhysicalTicketBook.GroupIds.Contains(row.Group.GroupId);

    private bool IsPhysicalTicketBookGroupChoice(SimulationPassengerTicket ticket)
        => ticket.GroupId == PhysicalTicketBookGroup?.Id;

    /// <summary>
    /// The ticketed count is 0 when no book is selected or the book has no ticket for the group; a
    /// null AcceptedCount leaves the text after "accepted " empty.
    /// </summary>
    private SimulationInspectionChoice PhysicalTicketBookGroupChoice(SimulationPassengerProgress row)
        => new(row.Group.GroupId,
            row.Group.Name + " · planned " + row.Group.Count +
            " · accepted " + row.AcceptedCount +
            " · ticketed " + (SelectedPhysicalTicketBook?.Tickets.FirstOrDefault(ticket => ticket.GroupId == row.Group.GroupId)?.Count ?? 0) +
            " · to " + PhysicalPassengerStopName(row.Group.AlightLegIndex));

    private bool IsPhysicalBaggagePassengerChoice(SimulationBaggageItem row)
        => row.Check.CheckId == PhysicalBaggageCheck?.Id;

    private bool IsPhysicalBaggageUnit(SimulationBaggageLocation row)
        => row.Equipment.RollingStockId == PhysicalBaggageUnit?.Id;

    /// <summary>
    /// A book counts as processing the selected baggage ticket when any of its tickets carries that
    /// ticket id.
    /// </summary>
    private bool IsPhysicalBaggageTicketProcessing(SimulationTicketBookWork book)
        => book.Tickets.Any(ticket => ticket.TicketId == PhysicalBaggageTicket?.Id);

    private bool IsPhysicalBaggageTicket(SimulationPassengerTicket ticket)
        => ticket.TicketId == PhysicalBaggageTicket?.Id;

    /// <summary>
    /// PhysicalBaggageCapacityUnit must be set before this runs, and before the charge-area test
    /// below.
    /// </summary>
    private bool IsPhysicalBaggageCapacityRow(SimulationBaggageCapacity row)
        => row.RollingStockId == PhysicalBaggageCapacityUnit!.Id;

    private bool IsPhysicalBaggageChargeAreaRow(SimulationStationCargoCapacity row)
        => row.RollingStockId == PhysicalBaggageCapacityUnit!.Id;

    /// <summary>
    /// Shows loaded versus maximum pieces, e.g. "3 / 12 pieces", then place, stop, handling state
    /// and an optional cut. Single expects exactly one capacity row for the equipment's rolling
    /// stock and throws otherwise; the cut id is shortened to the first eight characters of its "D"
    /// format.
    /// </summary>
    private string PhysicalBaggageLocationSummary(SimulationBaggageLocation row)
        => PhysicalPassengerEquipmentName(row.Equipment.RollingStockId) + " · " +
            row.LoadedPieces + " / " + PhysicalBaggageWork!.Capacity.Single(capacity => capacity.RollingStockId == row.Equipment.RollingStockId).MaximumPieces +
            " pieces · " + PhysicalBaggagePlace(row) + (row.ServiceLegIndex is { } stop ? " at " + PhysicalPassengerStopName(stop) : " · no service location confirmed") + " · " +
            (row.HandlingOpen ? "Handling open: movement protected" : "Handling closed") +
            (row.CutId is { } cutId ? " · parked cut " + cutId.ToString("D")[..8] : "");
}
