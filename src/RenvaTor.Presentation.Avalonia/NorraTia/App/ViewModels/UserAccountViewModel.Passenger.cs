/*
 * Holds the selections that the passenger, baggage, hostler and conductor-order parts of the
 * account surface bind to, and builds the one-line titles their rows show. Each selection is a
 * backing field or semi-auto property set through SetProperty, and the passenger screen's listener
 * in .PassengerView reacts to the change by name. Station work and its ticket book are not stored:
 * each read looks them up in the passenger work, first by the chosen stop's leg index and then by
 * station job id. The title builders share PhysicalPassengerStopName and PhysicalEdgeName to turn
 * leg indexes and edge ids into place names.
 */
using System.Collections.Immutable;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The passenger, station, ticket, baggage, hostler and ground selections of the account surface,
/// and the titles the row helpers of .RowHelpers build from them.
/// </summary>
public sealed partial class UserAccountViewModel
{
    // ---- Passenger selections ----

    private SimulationConductorStop? physicalPassengerBoardStop;
    private SimulationConductorStop? physicalPassengerAlightStop;
    private SimulationInspectionChoice? physicalPassengerCapacityRow;
    private SimulationInspectionChoice? physicalPassengerDraftGroup;
    private SimulationInspectionChoice? physicalPassengerGroup;
    private SimulationInspectionChoice? physicalPassengerParkedCut;
    private SimulationInspectionChoice? physicalPassengerUnit;
    private SimulationConductorStop? physicalStationPassengerStop;
    /// <summary>
    /// Attendance entries being edited for the station in view, one per passenger group id.
    /// LoadPhysicalStationPassengerDraft refills it from the saved report, and
    /// EditPhysicalStationPassengerInput adds or drops a group's entry as the count input turns
    /// valid or invalid. The field is readonly and is only cleared or edited, so the report built
    /// from it reads the current edits.
    /// </summary>
    private readonly Dictionary<Guid, SimulationStationPassengerGroup> physicalStationPassengerDraft = new();

    /// <summary>
    /// Each selection setter goes through SetProperty. Because these names contain "Passenger", a
    /// reported change makes OnPhysicalPassengerViewInput rebuild the passenger screen once its
    /// commands are being followed.
    /// </summary>
    public SimulationConductorStop? NewPhysicalPassengerGroupBoardingStop { get => physicalPassengerBoardStop; set => SetProperty(ref physicalPassengerBoardStop, value); }
    public SimulationConductorStop? NewPhysicalPassengerGroupAlightingStop { get => physicalPassengerAlightStop; set => SetProperty(ref physicalPassengerAlightStop, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerCapacityRow { get => physicalPassengerCapacityRow; set => SetProperty(ref physicalPassengerCapacityRow, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerDraftGroup { get => physicalPassengerDraftGroup; set => SetProperty(ref physicalPassengerDraftGroup, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerGroup { get => physicalPassengerGroup; set => SetProperty(ref physicalPassengerGroup, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerParkedCut { get => physicalPassengerParkedCut; set => SetProperty(ref physicalPassengerParkedCut, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerUnit { get => physicalPassengerUnit; set => SetProperty(ref physicalPassengerUnit, value); }

    /// <summary>The station stop whose passenger work is shown.</summary>
    public SimulationConductorStop? PhysicalStationPassengerStop { get => physicalStationPassengerStop; set => SetProperty(ref physicalStationPassengerStop, value); }

    /// <summary>The station passenger work of the chosen stop.</summary>
    public SimulationStationPassengerWork? SelectedPhysicalStationPassengerWork =>
        PhysicalStationPassengerStop is { } stop && PhysicalPassengerWork is { Stations.IsDefault: false } work
            ? work.Stations.FirstOrDefault(station => station.LegIndex == stop.LegIndex)
            : null;

    /// <summary>The ticket book of the chosen station's work.</summary>
    public SimulationTicketBookWork? SelectedPhysicalTicketBook =>
        SelectedPhysicalStationPassengerWork is { } station && PhysicalPassengerWork is { TicketBooks.IsDefault: false } work
            ? work.TicketBooks.FirstOrDefault(book => book.StationJobId == station.StationJobId)
            : null;

    /// <summary>
    /// The signed-in user of the observed snapshot. The station and ticket book gates and texts
    /// compare an assignment's operator id with it to choose between "assigned to you" and another
    /// operator. When the snapshot has no user id, no holder compares equal to it.
    /// </summary>
    private Guid? PhysicalStationPassengerActor => observation.Snapshot.UserId;

    /// <summary>
    /// Uses the planned count, not a reported or accepted one, and names both ends through their
    /// leg indexes, giving for example "Group A · 12 planned passengers · X to Y".
    /// </summary>
    private string PhysicalPassengerGroupTitle(SimulationPassengerGroup group) =>
        group.Name + " · " + group.Count + " planned passengers · "
        + PhysicalPassengerStopName(group.BoardLegIndex) + " to " + PhysicalPassengerStopName(group.AlightLegIndex);

    /// <summary>
    /// The reported figure is the present count of the first station report entry, across all
    /// stations, whose group id matches. With no such entry, or with no passenger work, it reads
    /// "not yet", as does a missing accepted count. The status is shown as stored, except that
    /// "not-traveling" loses its hyphen. Example: present 9, accepted 8, status onboard gives "...
    /// · reported 9 · accepted 8 · onboard".
    /// </summary>
    private string PhysicalPassengerProgressTitle(SimulationPassengerProgress row) =>
        PhysicalPassengerGroupTitle(row.Group) + " · reported "
        + (PhysicalPassengerWork?.Stations.SelectMany(station => station.Report?.Groups ?? ImmutableArray<SimulationStationPassengerGroup>.Empty)
            .FirstOrDefault(group => group.GroupId == row.Group.GroupId)?.PresentCount.ToString(CultureInfo.InvariantCulture) ?? "not yet")
        + " · accepted " + (row.AcceptedCount?.ToString(CultureInfo.InvariantCulture) ?? "not yet") + " · "
        + (row.Status == "not-traveling" ? "not traveling" : row.Status);

    private string PhysicalPassengerCoachLocationTitle(SimulationPassengerCoachLocation location)
    {
        // A cut id wins over any train id, so such a coach is listed as parked. Otherwise the
        // train id decides between the trip train, no known location and another train.
        string place = location.CutId is null
            ? location.TrainId == PhysicalConductor?.TrainId
                ? "Attached to trip train"
                : location.TrainId is null ? "Location unavailable" : "Attached to another train"
            : "Parked coaches";
        // The stop is appended only when the service leg index is known. A full title therefore
        // reads like "Parked coaches at X · containing body: ..." or "... · no passenger service
        // stop confirmed ...".
        place += location.ServiceLegIndex is { } stop ? " at " + PhysicalPassengerStopName(stop) : " · no passenger service stop confirmed";
        // IsDefaultOrEmpty covers both an uninitialised array, which the Select in
        // PhysicalFootprintTitle could not enumerate, and an array with no spans.
        return place + (location.Footprint.IsDefaultOrEmpty
            ? " · physical body position unavailable"
            : " · containing body: " + PhysicalFootprintTitle(location.Footprint));
    }

    /// <summary>
    /// Joins the spans with "; ". Each span is its edge name and millimetre range in the invariant
    /// culture with at most two decimals. Example: a span from 1200.456 to 3400 reads "X to Y
    /// 1200.46 to 3400 mm".
    /// </summary>
    private string PhysicalFootprintTitle(ImmutableArray<SimulationPassengerTrackSpan> spans) =>
        string.Join("; ", spans.Select(span => PhysicalEdgeName(span.EdgeId) + " "
            + span.FromMm.ToString("0.##", CultureInfo.InvariantCulture) + " to "
            + span.ToMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm"));

    /// <summary>A track section of the running control is named by its two ends.</summary>
    private string PhysicalEdgeName(Guid edgeId) =>
        physicalControl?.TrackSections.IsDefault == false
        && physicalControl.TrackSections.FirstOrDefault(section => section.EdgeId == edgeId) is { } section
            ? section.StartName + " to " + section.EndName
            : "Retained track";

    // ---- Baggage selections ----

    public SimulationInspectionChoice? PhysicalBaggageCheck { get => field; set => SetProperty(ref field, value); }
    /// <summary>
    /// PhysicalBaggageObservationValue in .PassengerView reads and writes through this property, so
    /// both names hold one value.
    /// </summary>
    public SimulationInspectionChoice? PhysicalBaggageUnit { get => field; set => SetProperty(ref field, value); }
    /// <summary>
    /// PhysicalBaggageTicketValue is an alias of this selection, and PhysicalBaggageTicketStatus
    /// describes the ticket it points to.
    /// </summary>
    public SimulationInspectionChoice? PhysicalBaggageTicket { get => field; set => SetProperty(ref field, value); }
    /// <summary>
    /// BaggageCapacityTypeValue aliases this selection, and AddPhysicalBaggageCapacityCommand keys
    /// its draft row by the id chosen here.
    /// </summary>
    public SimulationInspectionChoice? PhysicalBaggageCapacityUnit { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// Tested in order: a cut id means a parked cut, a train equal to the conductor's trip train
    /// means the trip train, no train id means no location, and any other train is an observed one.
    /// A missing train id never matches the trip train, because the pattern requires a value.
    /// </summary>
    private string PhysicalBaggagePlace(SimulationBaggageLocation row) =>
        row.CutId is not null ? "Parked cut"
        : row.TrainId is { } train && train == PhysicalConductor?.TrainId ? "Attached to trip train"
        : row.TrainId is null ? "Location unavailable"
        : "Observed train";

    // ---- Hostler, yardmaster, ground and conductor-order selections ----

    private PhysicalControlTrain? physicalHostlerTrain;
    private Guid? physicalHostlerId;
    private PhysicalControlTrackSection? physicalHostlerEdge;
    private PhysicalControlTrackSection? physicalHostlerTerminalEdge;
    private PhysicalControlTrackSection? physicalHostlerServiceEdge;
    private PhysicalControlTrackSection? physicalHostlerReadyEdge;
    private PhysicalControlTrackSection? physicalConductorOrderSection;
    private PhysicalControlTrackSection? physicalConductorFreightSection;

    /// <summary>
    /// The name contains none of "Passenger", "Baggage" or "Ticket", so a change here does not
    /// refresh the passenger screen through OnPhysicalPassengerViewInput.
    /// </summary>
    public PhysicalControlTrain? PhysicalHostlerTrain { get => physicalHostlerTrain; set => SetProperty(ref physicalHostlerTrain, value); }

    /// <summary>The power a hostler may move: the trains of the running control.</summary>
    public ImmutableArray<PhysicalControlTrain> PhysicalHostlerTrains => ControlTrains;

    /// <summary>The staffed ground job of the active session: its coordinator needs no assignment.</summary>
    public PhysicalGroundStaffing? PhysicalGround =>
        HasPhysicalFormalSession && !physicalOperations!.GroundStaffing.IsDefault
            ? physicalOperations.GroundStaffing.FirstOrDefault(row => row.Assignment is { AssignmentRequired: false })
            : null;

    /// <summary>
    /// Both action titles delegate to the static helpers of SimulationSessionViewModel, so this
    /// surface and the session view word each action kind the same way.
    /// </summary>
    private static string PhysicalHostlerActionTitle(string kind) => SimulationSessionViewModel.HostlerActionTitle(kind);

    private static string PhysicalYardmasterActionTitle(string kind) => SimulationSessionViewModel.YardmasterActionTitle(kind);

    /// <summary>
    /// Numbers orders from one for display, so index 0 gives "1. ". Any action other than
    /// "setout-cars" reads as a pickup. Example: 3 cars at index 1 with action "setout-cars" read
    /// "2. Set out 3 cars · stop · section · instructions".
    /// </summary>
    private string PhysicalConductorOrderTitle(SimulationConductorFreightOrder order, int index) =>
        (index + 1).ToString(CultureInfo.InvariantCulture) + ". "
        + (order.Action == "setout-cars" ? "Set out " : "Pick up ")
        + order.CarIds.Length.ToString(CultureInfo.InvariantCulture) + " cars · "
        + PhysicalPassengerStopName(order.LegIndex) + " · " + PhysicalEdgeName(order.EdgeId) + " · " + order.Instructions;
}
