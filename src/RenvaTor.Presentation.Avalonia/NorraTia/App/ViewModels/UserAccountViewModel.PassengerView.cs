/*
 * Backs the passenger screen. It keeps local drafts of the passenger plan, per-group coach
 * allocations, station attendance and baggage capacity, and derives choice lists, status texts and
 * gate booleans from the conductor job's saved passenger work. Local commands change only drafts
 * and then call NotifyPhysicalPassengerView. Sending commands go through
 * SendPhysicalPassengerAsync or RunPhysicalBaggageAsync, which build one operations request and
 * adopt its answer. The first lazily made command passes through FollowPhysicalPassenger, which
 * subscribes to PropertyChanged and creates the station and ticket book commands. From then on any
 * change whose name mentions passengers, baggage or tickets re-raises every such public property
 * and each command's can-execute state, with notifyingPhysicalPassengerView guarding against
 * re-entry.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What the passenger screen (PhysicalPassengerView with its station, ticket book and baggage
/// views) reads: the passenger plan and allocation drafts, the choice lists and texts built from
/// the conductor job's passenger work, the gates of each conductor action and the commands that
/// send them, as the mail and express screen's do (.StationCargoView).
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Capacity draft with one row per rolling stock id, because adding a unit replaces its row.
    /// LoadPhysicalPassengerDraft refills it, and PhysicalPassengerDraftPlan copies it into the
    /// plan that is validated and sent.
    /// </summary>
    private readonly List<SimulationPassengerCapacity> physicalPassengerCapacityDraft = new();
    private readonly List<SimulationPassengerGroup> physicalPassengerGroupDraft = new();
    /// <summary>
    /// Unsaved coach allocations keyed by passenger group id. A key that is present means the
    /// group's allocation was edited locally and hides its saved allocations. A successful
    /// allocation send removes the key, so the saved allocations show again.
    /// </summary>
    private readonly Dictionary<Guid, ImmutableArray<SimulationPassengerAllocation>> physicalPassengerAllocationDrafts = new();
    /// <summary>
    /// Set by every plan edit and cleared only by LoadPhysicalPassengerDraft. It gates
    /// MaySavePhysicalPassengerPlan and picks the draft status text.
    /// </summary>
    private bool physicalPassengerDirty;
    /// <summary>
    /// Outcome text of the last conductor passenger action, written through the report delegate in
    /// SendPhysicalPassengerAsync. Station and ticket actions write to their own message properties
    /// instead.
    /// </summary>
    private string? physicalPassengerMessage;
    /// <summary>
    /// Set once by FollowPhysicalPassenger, so the PropertyChanged handler is attached and the
    /// station commands are made only once.
    /// </summary>
    private bool physicalPassengerViewFollowed;
    /// <summary>
    /// Re-entry guard. It is true while NotifyPhysicalPassengerView raises its notifications and
    /// while a chosen station group loads its draft entry into the inputs, so those changes neither
    /// start another refresh nor count as edits.
    /// </summary>
    private bool notifyingPhysicalPassengerView;
    /// <summary>
    /// True while attendance edits are unsent. Each count or notes edit sets it; a reload of the
    /// report or a successful report send clears it.
    /// </summary>
    private bool physicalStationPassengerDirty;

    /// <summary>Passenger work belongs to the operator's conductor job of an operating session.</summary>
    public bool HasPhysicalPassengerService => PhysicalConductor is not null;

    public bool PhysicalPassengerWorkExpanded { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// Bound text that stays empty until an action reports.
    /// </summary>
    public string PhysicalPassengerMessage => physicalPassengerMessage ?? "";

    // ---- The plan draft ----

    public decimal? PhysicalPassengerSeats { get => field; set => SetProperty(ref field, value); }
    /// <summary>
    /// A null value from the binding is stored as an empty string, so the Trim calls in the gate
    /// and in the add command never see null.
    /// </summary>
    public string NewPhysicalPassengerGroupName { get => field; set => SetProperty(ref field, value ?? ""); } = "";
    public decimal? NewPhysicalPassengerGroupPassengerCount { get => field; set => SetProperty(ref field, value); }
    public decimal? NewPhysicalPassengerAllocationPassengerCount { get => field; set => SetProperty(ref field, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerAllocationVehicle { get => field; set => SetProperty(ref field, value); }
    public SimulationInspectionChoice? SelectedPhysicalPassengerAllocationRow { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// Every plan edit gate builds on this, so the draft cannot be changed while the conductor job
    /// does not allow saving passengers.
    /// </summary>
    public bool CanWorkPhysicalPassengers => PhysicalConductorAction("save-conductor-passengers");

    /// <summary>
    /// Units that can take declared seats are the conductor's equipment without locomotives. A
    /// default equipment array gives no choices. Baggage capacity offers the same list.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> CapacityEquipmentChoices =>
        PhysicalConductor is { Equipment.IsDefault: false } conductor
            ? conductor.Equipment.Where(row => !row.IsLocomotive).Select(PhysicalPassengerUnitChoice).ToImmutableArray()
            : [];

    /// <summary>
    /// Plan stops are the same list of stops the station cargo screen uses.
    /// </summary>
    public ImmutableArray<SimulationConductorStop> PhysicalPlanStopChoices => PhysicalStationCargoStops;

    /// <summary>
    /// Rebuilt from the draft on every read, so the bound list follows the draft once
    /// NotifyPhysicalPassengerView re-raises it.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerCapacityRows =>
        physicalPassengerCapacityDraft.Select(PhysicalPassengerCapacityChoice).ToImmutableArray();

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerDraftGroupRows =>
        physicalPassengerGroupDraft.Select(PhysicalPassengerGroupChoice).ToImmutableArray();

    /// <summary>
    /// Copies both drafts into a new plan, so later draft edits do not change a plan already built
    /// for validation or sending.
    /// </summary>
    private SimulationPassengerPlan PhysicalPassengerDraftPlan() => new([.. physicalPassengerCapacityDraft], [.. physicalPassengerGroupDraft]);

    /// <summary>
    /// A unit already in the draft can always be re-declared, which replaces its row, but a new
    /// unit is accepted only while the draft holds fewer than 32 rows. Example: with 32 rows, new
    /// seats for a listed coach are allowed and a 33rd coach is not.
    /// </summary>
    public bool CanAddPhysicalPassengerCapacity =>
        CanWorkPhysicalPassengers && SelectedPhysicalPassengerUnit is { } unit && CapacityEquipmentChoices.Contains(unit)
        && PhysicalWholePieces(PhysicalPassengerSeats)
        && (physicalPassengerCapacityDraft.Any(row => row.RollingStockId == unit.Id) || physicalPassengerCapacityDraft.Count < 32);

    public bool CanRemovePhysicalPassengerCapacity => CanWorkPhysicalPassengers && SelectedPhysicalPassengerCapacityRow is not null;

    /// <summary>
    /// The group draft holds at most 16 groups. The trimmed name must have 1 to 240 characters with
    /// no control or surrogate characters, and both stops must be plan stop choices. The alighting
    /// leg must be strictly later: boarding at leg 2 allows alighting at leg 3 or later, not at 2.
    /// </summary>
    public bool CanAddPhysicalPassengerGroup =>
        CanWorkPhysicalPassengers && physicalPassengerGroupDraft.Count < 16 && PhysicalWholePieces(NewPhysicalPassengerGroupPassengerCount)
        && NewPhysicalPassengerGroupName.Trim() is { Length: > 0 and <= 240 } name && !name.Any(char.IsControl) && !name.Any(char.IsSurrogate)
        && NewPhysicalPassengerGroupBoardingStop is { } board && PhysicalPlanStopChoices.Contains(board)
        && NewPhysicalPassengerGroupAlightingStop is { } alight && PhysicalPlanStopChoices.Contains(alight)
        && alight.LegIndex > board.LegIndex;

    public bool CanRemovePhysicalPassengerGroup => CanWorkPhysicalPassengers && SelectedPhysicalPassengerDraftGroup is not null;

    /// <summary>
    /// Saving needs an edited draft, a plan the protocol accepts, and every capacity row still
    /// naming a unit of the current equipment. A row for a unit no longer in the equipment
    /// therefore blocks the save until it is removed.
    /// </summary>
    public bool MaySavePhysicalPassengerPlan =>
        CanWorkPhysicalPassengers && physicalPassengerDirty && SimulationPassengerProtocol.ValidPlan(PhysicalPassengerDraftPlan())
        && physicalPassengerCapacityDraft.All(row => CapacityEquipmentChoices.Any(unit => unit.Id == row.RollingStockId));

    /// <summary>
    /// The three texts follow the save gate's checks: unedited, edited but rejected by ValidPlan,
    /// or edited and valid.
    /// </summary>
    public string PhysicalPassengerDraftStatus => !physicalPassengerDirty
        ? "The editor matches the saved manifest. Capacity and demand are entered by you."
        : !SimulationPassengerProtocol.ValidPlan(PhysicalPassengerDraftPlan())
            ? "Unsaved manifest: include seats and groups, keep boarding before alighting, and provide enough seats at every stop."
            : "Unsaved manifest changes. Review seats, group counts and actual stops before saving.";

    private void LoadPhysicalPassengerDraft()
    {
        // Both lists are cleared first, so without saved passenger work the editor starts empty
        // rather than keeping older rows.
        physicalPassengerCapacityDraft.Clear();
        physicalPassengerGroupDraft.Clear();
        if (PhysicalPassengerWork is { } passengers)
        {
            physicalPassengerCapacityDraft.AddRange(passengers.Capacity);
            // Only the planned group is taken from each progress row; reported and accepted counts
            // stay in the saved work.
            physicalPassengerGroupDraft.AddRange(passengers.Groups.Select(row => row.Group));
        }
        // The loaded draft counts as unedited. Callers raise the notifications themselves.
        physicalPassengerDirty = false;
    }

    // ---- The saved work ----

    private int? PhysicalPassengerStop => PhysicalPassengerWork?.CurrentStopLegIndex;

    /// <summary>
    /// The stop comes from PhysicalPassengerWork, so the work is present when the stop has a value
    /// and the null-forgiving read holds. Alighting is pending while any onboard group is due to
    /// leave at the current stop.
    /// </summary>
    private bool PhysicalPassengerAlightingPending => PhysicalPassengerStop is { } stop
        && PhysicalPassengerWork!.Groups.Any(row => row.Status == "onboard" && row.Group.AlightLegIndex == stop);

    /// <summary>
    /// Boarding is pending while any waiting group boards at the current stop.
    /// </summary>
    private bool PhysicalPassengerBoardingPending => PhysicalPassengerStop is { } stop
        && PhysicalPassengerWork!.Groups.Any(row => row.Status == "waiting" && row.Group.BoardLegIndex == stop);

    /// <summary>
    /// Matches the saved progress row whose group id equals the selected choice's id. With no
    /// selection the id is null and no row matches.
    /// </summary>
    private SimulationPassengerProgress? CurrentPhysicalPassengerGroup =>
        PhysicalPassengerWork?.Groups.FirstOrDefault(row => row.Group.GroupId == SelectedPhysicalPassengerGroup?.Id);

    /// <summary>
    /// The accepted attendance replaces the planned count once it is known. Example: planned 20
    /// with 18 accepted counts as 18, and an accepted 0 counts as 0 rather than falling back to 20.
    /// </summary>
    private static int PhysicalEffectivePassengers(SimulationPassengerProgress row) => row.AcceptedCount ?? row.Group.Count;

    public bool HasPhysicalPassengerManifest => PhysicalPassengerWork is not null;

    /// <summary>
    /// Mixed work means the trip has a passenger manifest and at least one freight order.
    /// </summary>
    public bool HasPhysicalMixedConductorWork => PhysicalPassengerWork is not null && PhysicalConductor?.Freight is { Orders.IsDefaultOrEmpty: false };

    /// <summary>
    /// Passengers aboard are compared with the declared seats. Group counts are given only for
    /// waiting, alighted and not-traveling groups.
    /// </summary>
    public string PhysicalPassengerSummary => PhysicalPassengerWork is { } passengers
        ? "On board: " + passengers.Onboard + " / " + passengers.Seats + " declared seats. "
          + passengers.Groups.Count(row => row.Status == "waiting") + " groups waiting; "
          + passengers.Groups.Count(row => row.Status == "alighted") + " groups alighted; "
          + passengers.Groups.Count(row => row.Status == "not-traveling") + " groups not traveling."
        : "No passenger service manifest is saved for this trip. Declare actual seats and named groups before departure.";

    /// <summary>
    /// The checks run in the order the stop's work must be done: a cleared stop, then pending
    /// alighting, then a station report at this stop not yet accepted, then pending boarding, and
    /// only then the prompt to clear the platform. Example: at a stop where one onboard group
    /// alights and one waiting group boards, the alighting prompt shows until that group has
    /// alighted.
    /// </summary>
    public string PhysicalPassengerStopStatus => PhysicalPassengerWork is not { } passengers
        ? "Author service only at the actual origin with both live crew assignments."
        : passengers.CurrentStopLegIndex is { } stop
            ? PhysicalPassengerStopName(stop) + ": "
              + (passengers.ClearedStops.Contains(stop) ? "Doors closed and platform clear confirmation saved."
                  : PhysicalPassengerAlightingPending ? "Confirm alighting before boarding the next groups."
                  : passengers.Stations.Any(station => station.LegIndex == stop && station.Stage != "accepted")
                      ? "A station passenger report must be accepted by the Conductor before boarding or platform clearance."
                  : PhysicalPassengerBoardingPending ? "Confirm the named groups boarding this stop."
                  : "Confirm doors closed and platform clear when you have checked them.")
            : "No passenger service stop is confirmed for the train where it stands, so boarding, alighting and platform clearance wait until it is.";

    /// <summary>
    /// The note depends only on whether any station work is listed. Once there is station work, the
    /// retained-manifest note replaces the briefing note.
    /// </summary>
    public string PhysicalPassengerPlanReason => PhysicalPassengerWork is { Stations.IsEmpty: false }
        ? "The original passenger manifest is retained after station work is created. Station reports can update attendance before Conductor acceptance."
        : "Saving a passenger manifest requires a fresh briefing acknowledgement. Departure still requires crew readiness, authored dwell and route and signal authority.";

    /// <summary>
    /// Empty unless the trip mixes passenger and freight work.
    /// </summary>
    public string PhysicalMixedConductorSummary => HasPhysicalMixedConductorWork ? PhysicalPassengerSummary : "";

    /// <summary>
    /// The work holds at most one secured leg index, so at most one stop shows as secured for
    /// switching.
    /// </summary>
    public string PhysicalPassengerSwitchingStatus => PhysicalPassengerWork?.SecuredForSwitchingLegIndex is { } secured
        ? PhysicalPassengerStopName(secured) + ": passengers and platform secured for switching."
        : "Secure passengers and the platform before beginning switching. This is separate from final platform clearance.";

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerSavedCapacityRows =>
        PhysicalPassengerWork is { } passengers ? passengers.Capacity.Select(PhysicalPassengerCapacityChoice).ToImmutableArray() : [];

    public ImmutableArray<string> PhysicalPassengerManifestLines =>
        PhysicalPassengerWork is { } passengers ? passengers.Groups.Select(PhysicalPassengerProgressChoiceTitle).ToImmutableArray() : [];

    public ImmutableArray<string> PhysicalPassengerClearedStops =>
        PhysicalPassengerWork is { } passengers ? passengers.ClearedStops.Select(PhysicalPassengerStopConfirmationTitle).ToImmutableArray() : [];

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerReceiptRows => [];

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerGroupChoices =>
        PhysicalPassengerWork is { } passengers ? passengers.Groups.Select(PhysicalPassengerProgressChoice).ToImmutableArray() : [];

    public string PhysicalPassengerSelectedGroupStatus => CurrentPhysicalPassengerGroup is { } group
        ? PhysicalPassengerProgressChoiceTitle(group)
        : "Choose a saved passenger group to allocate coaches, board or alight it.";

    // ---- Coach allocations ----

    private ImmutableArray<SimulationPassengerAllocation> PhysicalPassengerAllocationDraft =>
        CurrentPhysicalPassengerGroup is { } group && physicalPassengerAllocationDrafts.TryGetValue(group.Group.GroupId, out var draft)
            ? draft
            : CurrentPhysicalPassengerGroup?.Allocations ?? [];

    /// <summary>
    /// Allocation is open for a waiting group, or for an onboard group with no saved allocations;
    /// an onboard group that already has allocations is not reallocated here. The draft edited is
    /// the group's local entry when one exists, otherwise its saved allocations, and empty without
    /// a chosen group.
    /// </summary>
    public bool CanAllocatePhysicalPassengers =>
        PhysicalConductorAction("allocate-conductor-passengers")
        && (CurrentPhysicalPassengerGroup?.Status == "waiting" || CurrentPhysicalPassengerGroup is { Status: "onboard", Allocations.IsEmpty: true });

    /// <summary>
    /// Coaches come from the saved manifest's capacity rows, not from the unsaved capacity draft.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerAllocationVehicleChoices =>
        PhysicalPassengerWork is { } passengers ? passengers.Capacity.Select(PhysicalPassengerCoachCapacityChoice).ToImmutableArray() : [];

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerAllocationGroupRows =>
        PhysicalPassengerAllocationDraft.Select(PhysicalPassengerAllocationChoice).ToImmutableArray();

    public string PhysicalPassengerAllocationPartyStatus => CurrentPhysicalPassengerGroup is { } group
        ? group.Group.Name + " · " + PhysicalEffectivePassengers(group) + " passengers to place"
        : "Choose a saved passenger group first.";

    /// <summary>
    /// Example: a party of 30 with 20 and 6 placed reads "26 of 30 passengers assigned in 2
    /// coaches.". The overfull warning replaces the add-up reminder whenever any coach holds more
    /// than its declared seats.
    /// </summary>
    public string PhysicalPassengerAllocationStatus => CurrentPhysicalPassengerGroup is not { } group
        ? ""
        : PhysicalPassengerAllocationDraft.Sum(row => row.Count) + " of " + PhysicalEffectivePassengers(group) + " passengers assigned in "
          + PhysicalPassengerAllocationDraft.Length + " coaches. "
          + (PhysicalPassengerAllocationDraft.Any(IsPhysicalPassengerAllocationUnavailable)
              ? "A coach holds more passengers than its declared seats."
              : "The party's coach counts must add up to its passengers before saving.");

    public string PhysicalPassengerAllocationSelectedLocation =>
        string.Join("; ", PhysicalPassengerAllocationDraft.Select(PhysicalPassengerCoachLocationSummary));

    /// <summary>
    /// Same cap as the capacity rows: a coach already in the party's draft may be re-entered, which
    /// replaces its count, while a new coach is accepted only while fewer than 32 are listed.
    /// </summary>
    public bool CanAddPhysicalPassengerAllocation =>
        CanAllocatePhysicalPassengers && SelectedPhysicalPassengerAllocationVehicle is { } coach
        && PhysicalPassengerAllocationVehicleChoices.Contains(coach) && PhysicalWholePieces(NewPhysicalPassengerAllocationPassengerCount)
        && (PhysicalPassengerAllocationDraft.Any(row => row.RollingStockId == coach.Id) || PhysicalPassengerAllocationDraft.Length < 32);

    public bool CanRemovePhysicalPassengerAllocation => CanAllocatePhysicalPassengers && SelectedPhysicalPassengerAllocationRow is not null;

    /// <summary>
    /// Saving needs a locally edited draft for the chosen group, at least one row, each count from
    /// 1 to 10,000 on a declared coach, and a total equal to the group's effective passengers.
    /// Example: a group planned at 30 with 18 accepted saves with 10 + 8 but not with 10 + 10.
    /// </summary>
    public bool MaySavePhysicalPassengerAllocation =>
        CanAllocatePhysicalPassengers && CurrentPhysicalPassengerGroup is { } group && physicalPassengerAllocationDrafts.ContainsKey(group.Group.GroupId)
        && !PhysicalPassengerAllocationDraft.IsDefaultOrEmpty
        && PhysicalPassengerAllocationDraft.All(row => row.Count is > 0 and <= 10_000 && PhysicalPassengerAllocationVehicleChoices.Any(coach => coach.Id == row.RollingStockId))
        && PhysicalPassengerAllocationDraft.Sum(row => row.Count) == PhysicalEffectivePassengers(group);

    // ---- Board, alight, platform and parked coaches ----

    public bool MayBoardPhysicalPassengerGroup =>
        PhysicalConductorAction("board-conductor-passengers") && PhysicalPassengerWork is { } work
        && CurrentPhysicalPassengerGroup is { Status: "waiting" } group && PhysicalPassengerStop == group.Group.BoardLegIndex
        && !work.Groups.Any(row => row.Status == "onboard" && row.Group.AlightLegIndex == group.Group.BoardLegIndex)
        && work.Onboard + PhysicalEffectivePassengers(group) <= work.Seats;

    /// <summary>
    /// Alighting needs only an onboard group standing at its own alighting stop.
    /// </summary>
    public bool MayAlightPhysicalPassengerGroup =>
        PhysicalConductorAction("alight-conductor-passengers") && CurrentPhysicalPassengerGroup is { Status: "onboard" } group
        && PhysicalPassengerStop == group.Group.AlightLegIndex;

    /// <summary>
    /// The platform is cleared once per stop, and only after all alighting and boarding due there
    /// is confirmed. The null-forgiving read holds because the stop comes from the work.
    /// </summary>
    public bool MayClearPhysicalPassengerPlatform =>
        PhysicalConductorAction("clear-conductor-platform") && PhysicalPassengerStop is { } stop
        && !PhysicalPassengerWork!.ClearedStops.Contains(stop) && !PhysicalPassengerAlightingPending && !PhysicalPassengerBoardingPending;

    /// <summary>
    /// Securing for switching has the same pending checks, but it is refused only when this same
    /// stop is already the secured one.
    /// </summary>
    public bool MaySecurePhysicalPassengerPlatform =>
        PhysicalConductorAction("secure-conductor-platform-for-switching") && PhysicalPassengerStop is { } stop
        && PhysicalPassengerWork!.SecuredForSwitchingLegIndex != stop && !PhysicalPassengerAlightingPending && !PhysicalPassengerBoardingPending;

    /// <summary>
    /// Finds the saved parked cut whose id matches the selected choice.
    /// </summary>
    private SimulationPassengerParkedCut? CurrentPhysicalPassengerParkedCut =>
        PhysicalPassengerWork?.ParkedCuts.FirstOrDefault(row => row.CutId == SelectedPhysicalPassengerParkedCut?.Id);

    /// <summary>
    /// A cut can be secured only while it is not yet secured for pickup.
    /// </summary>
    public bool MaySecureParkedPhysicalPassengerCoaches =>
        PhysicalConductorAction("secure-conductor-parked-coaches") && CurrentPhysicalPassengerParkedCut is { SecuredForPickup: false };

    /// <summary>
    /// Parked cut handling is offered whenever the work lists at least one parked cut.
    /// </summary>
    public bool CanParkPhysicalPassengerCuts => PhysicalPassengerWork is { ParkedCuts.IsDefaultOrEmpty: false };

    public ImmutableArray<SimulationInspectionChoice> PhysicalPassengerParkedCutChoices =>
        PhysicalPassengerWork is { ParkedCuts.IsDefault: false } passengers ? passengers.ParkedCuts.Select(PhysicalPassengerCutChoice).ToImmutableArray() : [];

    public string PhysicalPassengerParkedCutStatus => CurrentPhysicalPassengerParkedCut is { } cut
        ? PhysicalPassengerCutChoice(cut).Title
        : CanParkPhysicalPassengerCuts ? "Choose the actual parked coaches." : "No passenger coaches are parked.";

    /// <summary>
    /// Counts the coaches that pass IsPhysicalPassengerLocation, together with all parked cuts. The
    /// summary needs coach locations, even when cuts are listed.
    /// </summary>
    public string PhysicalPassengerLocationSummary => PhysicalPassengerWork is { CoachLocations.IsDefaultOrEmpty: false } passengers
        ? passengers.CoachLocations.Count(IsPhysicalPassengerLocation) + " coaches attached to the trip train; " + passengers.ParkedCuts.Length + " parked cuts."
        : "No coach location is observed yet.";

    /// <summary>
    /// Coach lines are split by cut id: coaches without one are listed here with the train, and the
    /// rest go to the parked list below.
    /// </summary>
    public ImmutableArray<string> PhysicalPassengerCoachLocationLines =>
        PhysicalPassengerWork is { CoachLocations.IsDefault: false } passengers
            ? passengers.CoachLocations.Where(row => row.CutId is null).Select(PhysicalPassengerCoachLocationTitle).ToImmutableArray()
            : [];

    public ImmutableArray<string> PhysicalPassengerParkedCoachLocationLines =>
        PhysicalPassengerWork is { CoachLocations.IsDefault: false } passengers
            ? passengers.CoachLocations.Where(row => row.CutId is not null).Select(PhysicalPassengerCoachLocationTitle).ToImmutableArray()
            : [];

    // ---- Station passenger work and its ticket book ----

    private SimulationPassengerProgress[] PhysicalStationBoardingGroups =>
        PhysicalPassengerWork?.Groups.Where(IsPhysicalStationPassengerRow).ToArray() ?? [];

    /// <summary>
    /// Gate for station work actions: the operator must be able to operate crew, and the action
    /// must be among the work's allowed actions. Claiming is possible only while assignment is
    /// required, and accepting (the Conductor's step) needs no assignment. Every other action needs
    /// the assignment held by the signed-in user with no assignment outstanding.
    /// </summary>
    private bool PhysicalStationPassengerAction(string action) =>
        MayOperatePhysicalCrew && SelectedPhysicalStationPassengerWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action)
        && action switch
        {
            "claim-station-passenger-work" => work.AssignmentRequired,
            "accept-station-passengers" => true,
            _ => work.AssignedOperatorId is { } holder && holder == PhysicalStationPassengerActor && !work.AssignmentRequired,
        };

    /// <summary>
    /// Station work can be created at the chosen stop only while none exists there. At least one
    /// group must board there and all of them must still be waiting, the stop must not be cleared,
    /// and the protocol must accept the plan of stop and role.
    /// </summary>
    public bool CanCreatePhysicalStationPassenger =>
        PhysicalConductorAction("create-station-passenger-work") && PhysicalStationPassengerStop is { } stop
        && SelectedPhysicalStationPassengerWork is null && PhysicalStationBoardingGroups is { Length: > 0 } groups && groups.All(row => row.Status == "waiting")
        && !PhysicalPassengerWork!.ClearedStops.Contains(stop.LegIndex)
        && SimulationStationPassengerProtocol.ValidPlan(new SimulationStationPassengerPlan(stop.LegIndex, PhysicalStationPassengerRole));

    /// <summary>
    /// Keeps the order of the boarding groups and takes only groups with a valid draft entry, so a
    /// group with a blank or invalid count is left out of the report.
    /// </summary>
    private SimulationStationPassengerReport PhysicalStationPassengerDraftReport() =>
        new([.. PhysicalStationBoardingGroups.Where(row => physicalStationPassengerDraft.ContainsKey(row.Group.GroupId))
            .Select(row => physicalStationPassengerDraft[row.Group.GroupId])]);

    /// <summary>
    /// A report can be sent only when it is edited and every boarding group has a draft entry. One
    /// group without an entry blocks sending even if the partial report would be valid.
    /// </summary>
    private bool CanSendPhysicalStationPassengerReport =>
        PhysicalStationPassengerAction("report-station-passengers") && physicalStationPassengerDirty && PhysicalStationBoardingGroups.Length > 0
        && PhysicalStationBoardingGroups.All(row => physicalStationPassengerDraft.ContainsKey(row.Group.GroupId))
        && SimulationStationPassengerProtocol.ValidReport(PhysicalStationPassengerDraftReport());

    private SimulationPassengerProgress[] PhysicalTicketEligibleGroups => PhysicalPassengerWork?.Groups.Where(IsAssignedPhysicalTicketBookRow).ToArray() ?? [];

    /// <summary>
    /// The first ticket in the selected book whose group id matches the chosen ticket book group.
    /// </summary>
    private SimulationPassengerTicket? CurrentPhysicalTicket =>
        SelectedPhysicalTicketBook?.Tickets.FirstOrDefault(ticket => ticket.GroupId == PhysicalTicketBookGroup?.Id);

    /// <summary>
    /// A draft tariff exists only with a fare and a whole nominal year from 1 to 9999, and its
    /// currency and basis are trimmed. Example: year 1905 gives a tariff; 1905.5 or 0 give none.
    /// </summary>
    private SimulationTicketTariff? PhysicalTicketDraftTariff =>
        PhysicalTicketBookFare is { } fare && PhysicalTicketBookYear is >= 1 and <= 9999 && decimal.Truncate(PhysicalTicketBookYear.Value) == PhysicalTicketBookYear
            ? new SimulationTicketTariff(fare, PhysicalTicketBookCurrency.Trim(), (int)PhysicalTicketBookYear.Value, PhysicalTicketBookBasis.Trim())
            : null;

    /// <summary>
    /// Same rule as the station gate: claiming only while assignment is required, validation with
    /// no assignment, and every other action only by the assigned user with no assignment
    /// outstanding.
    /// </summary>
    private bool PhysicalTicketAction(string action) =>
        MayOperatePhysicalCrew && SelectedPhysicalTicketBook is { AllowedActions.IsDefault: false } book && book.AllowedActions.Contains(action)
        && action switch
        {
            "claim-ticket-book" => book.AssignmentRequired,
            "validate-passenger-ticket" => true,
            _ => book.AssignedOperatorId is { } holder && holder == PhysicalStationPassengerActor && !book.AssignmentRequired,
        };

    /// <summary>
    /// A book can be created only for accepted station work that has none. At least one eligible
    /// group must exist and all of them must still be waiting, the station's stop must not be
    /// cleared, and the protocol must accept the tariff.
    /// </summary>
    private bool CanCreatePhysicalTicketBook =>
        PhysicalConductorAction("create-ticket-book") && SelectedPhysicalTicketBook is null
        && SelectedPhysicalStationPassengerWork is { Stage: "accepted" } station && PhysicalTicketEligibleGroups is { Length: > 0 } groups
        && groups.All(row => row.Status == "waiting") && !PhysicalPassengerWork!.ClearedStops.Contains(station.LegIndex)
        && SimulationTicketBookProtocol.ValidTariff(PhysicalTicketDraftTariff);

    /// <summary>
    /// Issuing needs the chosen group among the eligible ones with an accepted count above zero,
    /// and no ticket yet. A group accepted as zero, or not yet accepted, gets no ticket, because
    /// comparing a null count with 0 is false.
    /// </summary>
    private bool CanIssuePhysicalTicket =>
        PhysicalTicketAction("issue-passenger-ticket") && PhysicalTicketEligibleGroups.Any(row => row.Group.GroupId == PhysicalTicketBookGroup?.Id && row.AcceptedCount > 0)
        && CurrentPhysicalTicket is null;

    /// <summary>
    /// Collection is reported once per ticket and needs non-blank evidence text.
    /// </summary>
    private bool CanCollectPhysicalTicket =>
        PhysicalTicketAction("report-ticket-collection") && CurrentPhysicalTicket is { CollectionEvidence: null }
        && PhysicalTicketBookCollectionEvidence.Trim().Length > 0;

    /// <summary>
    /// Validation follows a reported collection and happens once per ticket.
    /// </summary>
    private bool CanValidatePhysicalTicket =>
        PhysicalTicketAction("validate-passenger-ticket") && CurrentPhysicalTicket is { CollectionEvidence: not null, Validated: false };

    /// <summary>
    /// Reconciliation needs a reported total and, for every group of the book, a ticket with
    /// collection evidence, so a group without a ticket blocks it.
    /// </summary>
    private bool CanReconcilePhysicalTicketBook =>
        PhysicalTicketAction("reconcile-ticket-book") && PhysicalTicketBookReportedTotal is not null
        && SelectedPhysicalTicketBook!.GroupIds.All(id => SelectedPhysicalTicketBook.Tickets.Any(ticket => ticket.GroupId == id && ticket.CollectionEvidence is not null));

    /// <summary>Fills the station and ticket book fields of .StationTickets from the selected station's work.</summary>
    private void RefreshPhysicalStationPassengerView()
    {
        // Read once, so every station text below describes the same work; the ticket book is read
        // once in the same way further down.
        var work = SelectedPhysicalStationPassengerWork;
        PhysicalStationPassengerEditingMode = work is not null;
        // Acceptance is checked before ownership, so accepted work shows the retained note whoever
        // holds it.
        PhysicalStationPassengerAssignment = work is null
            ? "Choose an actual boarding stop and a station role."
            : work.Stage == "accepted" ? "Station work accepted by the Conductor. Its report and history are retained."
            : work.AssignedOperatorId is { } holder && holder == PhysicalStationPassengerActor ? work.Role + ": assigned to you."
            : work.AssignedOperatorId is null ? work.Role + ": assignment available." : work.Role + ": assigned to another operator.";
        // Any stage other than preparing and ready gets the accepted text.
        PhysicalStationPassengerStatus = work?.Stage switch
        {
            null => "Station work is optional. Once created, its report must be accepted before boarding or clearing that stop.",
            "preparing" => "Prepare attendance and accommodation notes for every boarding group at " + PhysicalPassengerStopName(work.LegIndex) + ".",
            "ready" => "Saved report " + work.ReportSequence + " is ready for the Conductor.",
            _ => "The Conductor accepted the passenger counts. Accepted zero means not traveling.",
        };
        // The session view model's station explainer turns the reason code into text; a missing or
        // empty reason shows nothing.
        PhysicalStationPassengerReason = work?.Reason is { Length: > 0 } reason ? SimulationSessionViewModel.ExplainStationPassenger(reason) : "";
        PhysicalStationPassengerDraftStatus = physicalStationPassengerDirty
            ? "Unsent report edits. The Conductor accepts the latest saved report shown below."
            : "Enter actual attendance explicitly for every boarding group, including zero for a group not traveling.";
        // Describes the chosen group from the boarding groups and shows its accepted count when
        // one exists.
        PhysicalStationPassengerSelectedPlan = PhysicalStationBoardingGroups.FirstOrDefault(row => row.Group.GroupId == PhysicalStationPassengerGroup?.Id) is { } chosen
            ? chosen.Group.Name + ": " + chosen.Group.Count + " originally planned; "
              + (chosen.AcceptedCount is { } accepted ? accepted + " accepted" : "no attendance accepted yet") + "."
            : "Choose a boarding group.";
        // Each saved report row names its group from the passenger work, or "Retained group" when
        // the group is no longer listed, and appends accommodation notes only when there are any.
        PhysicalStationPassengerReportLines = (work?.Report?.Groups ?? []).Select(row =>
            (PhysicalPassengerWork?.Groups.FirstOrDefault(group => group.Group.GroupId == row.GroupId)?.Group.Name ?? "Retained group")
            + " · present " + row.PresentCount + (row.Accommodations.Length == 0 ? "" : " · " + row.Accommodations)).ToArray();
        PhysicalStationPassengerHistory = work is { Events.IsDefault: false } ? [.. work.Events.SelectMany(PhysicalStationPassengerActionTitle)] : [];
        // The group choices are refilled in place and the held choice is taken again by id. This
        // runs inside NotifyPhysicalPassengerView, so the group change handler it may trigger sees
        // notifyingPhysicalPassengerView set.
        ReplacePhysicalChoices(PhysicalStationPassengerGroups, PhysicalStationBoardingGroups.Select(PhysicalStationPassengerGroupChoice), PhysicalStationPassengerGroup,
            choice => PhysicalStationPassengerGroup = choice);

        var book = SelectedPhysicalTicketBook;
        HasPhysicalTicketBook = book is not null;
        ShowPhysicalTicketBookOpenWork = work is not null;
        // Creation is offered only when no book exists and the station work is accepted;
        // CanCreatePhysicalTicketBook adds the remaining checks.
        ShowPhysicalTicketBookCreate = book is null && work is { Stage: "accepted" };
        CanEditPhysicalTicketBookDrafts = book is not null;
        // The user counts as the Ticket Agent only when the book's assigned operator is the user
        // and no assignment is required, the same test PhysicalTicketAction uses.
        PhysicalTicketBookAssignment = book is null ? "No ticket book for this station yet."
            : book.AssignedOperatorId is { } agent && agent == PhysicalStationPassengerActor && !book.AssignmentRequired ? "Ticket Agent: assigned to you."
            : book.AssignedOperatorId is null ? "Ticket Agent assignment available." : "Ticket Agent: assigned to another operator.";
        // Example: tickets for 4 and 6 passengers with one collection reported read "10 passengers
        // ticketed; 1 collections reported.".
        PhysicalTicketBookSummary = book is null
            ? work is { Stage: "accepted" } ? "Accepted attendance is available. Groups with zero attendance do not receive tickets."
                : "The Conductor must accept the station report before a ticket book can be created."
            : book.Tickets.Sum(ticket => ticket.Count) + " passengers ticketed; " + book.Tickets.Count(ticket => ticket.CollectionEvidence is not null) + " collections reported.";
        PhysicalTicketBookTariff = book is null ? "" : book.Tariff.FarePerPerson + " " + book.Tariff.Currency + " per person · " + book.Tariff.NominalYear + " · " + book.Tariff.FareBasis;
        PhysicalTicketBookReason = book?.Reason is { Length: > 0 } why ? SimulationSessionViewModel.ExplainPassengerTickets(why) : "";
        ReplacePhysicalChoices(PhysicalTicketBookGroups, PhysicalTicketEligibleGroups.Select(PhysicalTicketBookGroupChoice), PhysicalTicketBookGroup,
            choice => PhysicalTicketBookGroup = choice);
        // book! holds, because a current ticket can only be found in the selected book read above.
        PhysicalTicketBookGroupDetail = CurrentPhysicalTicket is { } ticket ? "Ticket " + ticket.Count + " passengers, " + ticket.TotalFare + " " + book!.Tariff.Currency : "No ticket issued to this group.";
        PhysicalTicketBookCollectionFact = CurrentPhysicalTicket?.CollectionEvidence is { } evidence ? "Saved collection report: " + evidence : "No collection reported.";
        // The validate button shows under the same ticket condition that CanValidatePhysicalTicket
        // checks.
        ShowPhysicalTicketBookValidate = CurrentPhysicalTicket is { CollectionEvidence: not null, Validated: false };
        // Each event shows its kind, with "You" for the signed-in user's events and "Another
        // operator" for all others.
        PhysicalTicketBookHistory = book is { Events.IsDefault: false } ? [.. book.Events.Select(entry => entry.Kind + " · " + (entry.OperatorId == PhysicalStationPassengerActor ? "You" : "Another operator"))] : [];
    }

    /// <summary>Fills a choice list in place and takes the held choice again by id.</summary>
    private static void ReplacePhysicalChoices(System.Collections.ObjectModel.ObservableCollection<SimulationInspectionChoice> target,
        IEnumerable<SimulationInspectionChoice> rows, SimulationInspectionChoice? held, Action<SimulationInspectionChoice?> choose)
    {
        // Materialised once, because the rows are compared, copied and searched.
        var list = rows.ToList();
        // An unchanged list is left alone with its selection. Clearing a bound collection could
        // drop the view's current choice.
        if (target.SequenceEqual(list))
        {
            return;
        }
        // Refilled in place rather than replaced, so bindings keep the same collection instance.
        target.Clear();
        foreach (var row in list)
        {
            target.Add(row);
        }
        // The held choice is taken again from the new rows by id. When its id is gone, or nothing
        // was held, the selection becomes null.
        choose(list.FirstOrDefault(row => row.Id == held?.Id));
    }

    /// <summary>A chosen group shows its own draft entry; loading it edits no draft.</summary>
    partial void OnPhysicalStationPassengerGroupChanged(SimulationInspectionChoice? value)
    {
        // A group with no draft entry leaves row null, which empties both inputs.
        physicalStationPassengerDraft.TryGetValue(value?.Id ?? Guid.Empty, out var row);
        // The previous flag is saved and restored rather than reset to false. This handler also
        // runs during NotifyPhysicalPassengerView's refresh, whose guard must stay on.
        bool notifying = notifyingPhysicalPassengerView;
        notifyingPhysicalPassengerView = true;
        // With the flag on, these two assignments reach EditPhysicalStationPassengerInput but
        // change no draft and do not mark the report edited.
        PhysicalStationPassengerCount = row?.PresentCount;
        PhysicalStationPassengerNotes = row?.Accommodations ?? "";
        notifyingPhysicalPassengerView = notifying;
    }

    /// <summary>
    /// Count and notes edits both go to one handler, which rewrites the chosen group's draft entry
    /// from both inputs.
    /// </summary>
    partial void OnPhysicalStationPassengerCountChanged(decimal? value) => EditPhysicalStationPassengerInput();

    partial void OnPhysicalStationPassengerNotesChanged(string value) => EditPhysicalStationPassengerInput();

    private void EditPhysicalStationPassengerInput()
    {
        // There is nothing to edit without a chosen group, and loading a group's entry is not an
        // edit.
        if (PhysicalStationPassengerGroup is not { } group || notifyingPhysicalPassengerView)
        {
            return;
        }
        // Any edit marks the report unsent, even one that leaves the count invalid.
        physicalStationPassengerDirty = true;
        // A count is stored only when it is whole and from 0 to 10,000; 0 is kept, because it
        // records a group not traveling. Example: 12 stores 12 with the trimmed notes, while 12.5,
        // -1 or a blank removes the group's entry, which blocks sending until it is corrected.
        if (PhysicalStationPassengerCount is >= 0 and <= 10_000 && decimal.Truncate(PhysicalStationPassengerCount.Value) == PhysicalStationPassengerCount)
        {
            physicalStationPassengerDraft[group.Id] = new(group.Id, (int)PhysicalStationPassengerCount.Value, PhysicalStationPassengerNotes.Trim());
        }
        else
        {
            physicalStationPassengerDraft.Remove(group.Id);
        }
        NotifyPhysicalPassengerView();
    }

    private void LoadPhysicalStationPassengerDraft()
    {
        // Replaces the whole draft with the saved report's rows and discards unsent edits. With no
        // station work or no report the draft ends empty.
        physicalStationPassengerDraft.Clear();
        foreach (var row in SelectedPhysicalStationPassengerWork?.Report?.Groups ?? [])
        {
            physicalStationPassengerDraft[row.GroupId] = row;
        }
        // The reloaded draft is the saved report, so it counts as sent.
        physicalStationPassengerDirty = false;
        NotifyPhysicalPassengerView();
    }

    // ---- Baggage: what the baggage screen reads beyond the gates of .Baggage ----

    public bool IsPhysicalBaggage => PhysicalPassengerWork is not null;
    /// <summary>
    /// The capacity editor shows only until baggage work exists. After that the capacity counts as
    /// settled and the check, handling and button panels below show instead.
    /// </summary>
    public bool PhysicalBaggageCapacityEditorVisible => PhysicalPassengerWork is not null && PhysicalBaggageWork is null;
    public bool PhysicalBaggageCapacitySettled => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageCheckEditorVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageCheckManageVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageLegVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageObservationConfirmationVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggagePresentedCheckVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageHandlingHintVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageHandlingActionVisible => PhysicalBaggageWork is not null;
    /// <summary>
    /// Claim shows only while assignment is required; release shows only to the owner.
    /// </summary>
    public bool PhysicalBaggageClaimButtonVisible => PhysicalBaggageWork is { AssignmentRequired: true };
    public bool PhysicalBaggageReleaseButtonVisible => OwnsPhysicalBaggageWork;
    public bool PhysicalBaggageReceiveButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageTagButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageBeginButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageLoadButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageUnloadButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageSecureButtonVisible => PhysicalBaggageWork is not null;
    public bool PhysicalBaggageDeliverButtonVisible => PhysicalBaggageWork is not null;

    /// <summary>
    /// Capacity can be edited only before baggage work is created and while the conductor job
    /// allows creating it.
    /// </summary>
    public bool CanEditPhysicalBaggageCapacity => PhysicalConductorAction("create-baggage-work") && PhysicalBaggageWork is null;

    public ImmutableArray<SimulationInspectionChoice> BaggageCapacityTypeChoices => CapacityEquipmentChoices;
    /// <summary>
    /// These ...Value properties alias the baggage selections and inputs under the names the
    /// baggage screen binds to, so either name reaches the same value.
    /// </summary>
    public SimulationInspectionChoice? BaggageCapacityTypeValue { get => PhysicalBaggageCapacityUnit; set => PhysicalBaggageCapacityUnit = value; }
    public decimal? BaggageCapacityMaximumPieces { get => field; set => SetProperty(ref field, value); }
    public SimulationInspectionChoice? SelectedPhysicalBaggageCapacityRow { get => field; set => SetProperty(ref field, value); }
    public SimulationInspectionChoice? PhysicalBaggageTicketValue { get => PhysicalBaggageTicket; set => PhysicalBaggageTicket = value; }
    public SimulationInspectionChoice? PhysicalBaggageCheckValue { get => PhysicalBaggageCheck; set => PhysicalBaggageCheck = value; }
    public SimulationInspectionChoice? PhysicalBaggageObservationValue { get => PhysicalBaggageUnit; set => PhysicalBaggageUnit = value; }
    public string PhysicalBaggageObservationEvidence { get => PhysicalBaggageEvidence; set => PhysicalBaggageEvidence = value; }
    public decimal? PhysicalBaggagePieceCount { get => PhysicalBaggagePieces; set => PhysicalBaggagePieces = value; }

    /// <summary>
    /// Built from physicalBaggageCapacityDraft, which the add and remove capacity commands edit in
    /// place.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalBaggageCapacityRows => physicalBaggageCapacityDraft.Select(BaggageCapacityChoice).ToImmutableArray();

    /// <summary>
    /// Tickets from every ticket book of the trip are offered as sources for a baggage check.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalBaggageTicketChoices =>
        PhysicalPassengerWork is { TicketBooks.IsDefault: false } passengers ? passengers.TicketBooks.SelectMany(TicketChoices).ToImmutableArray() : [];

    public ImmutableArray<SimulationInspectionChoice> PhysicalBaggageCheckChoices =>
        PhysicalBaggageWork is { Items.IsDefault: false } work ? work.Items.Select(BaggageChoice).ToImmutableArray() : [];

    public ImmutableArray<SimulationInspectionChoice> PhysicalBaggageObservationChoices =>
        PhysicalBaggageWork is { Locations.IsDefault: false } work ? work.Locations.Select(BaggageLocationChoice).ToImmutableArray() : [];

    public ImmutableArray<string> PhysicalBaggageLocationRows =>
        PhysicalBaggageWork is { Locations.IsDefault: false } work ? work.Locations.Select(PhysicalBaggageLocationSummary).ToImmutableArray() : [];

    public ImmutableArray<string> PhysicalBaggageActivity =>
        PhysicalBaggageWork is { Events.IsDefault: false } work ? work.Events.Select(BaggageEntryText).ToImmutableArray() : [];

    /// <summary>
    /// Example: 5 checks with 2 at stage "loaded" and 1 at "claimed" read "5 baggage checks; 2
    /// loaded; 1 delivered.".
    /// </summary>
    public string PhysicalBaggageSummaryText => PhysicalBaggageWork is { Items.IsDefault: false } work
        ? work.Items.Length + " baggage checks; " + work.Items.Count(row => row.Stage == "loaded") + " loaded; "
          + work.Items.Count(row => row.Stage == "claimed") + " delivered."
        : "No baggage car allowance saved for this trip.";

    /// <summary>
    /// Ownership is tested through OwnsPhysicalBaggageWork before the unassigned case.
    /// </summary>
    public string PhysicalBaggageWorkText => PhysicalBaggageWork is not { } work
        ? "Declare the baggage car's piece allowance to create baggage work."
        : OwnsPhysicalBaggageWork ? "Baggage Handler: assigned to you."
        : work.AssignedOperatorId is null ? "Baggage Handler assignment available." : "Baggage Handler: assigned to another operator.";

    public string PhysicalBaggageActionsText => ExplainPhysicalBaggage(PhysicalBaggageWork?.Reason);

    public string PhysicalBaggageTicketStatus => PhysicalBaggageSourceTicket is { } ticket
        ? PhysicalTicketGroupName(ticket.GroupId) + " · " + PhysicalPassengerStopName(ticket.BoardLegIndex) + " to " + PhysicalPassengerStopName(ticket.AlightLegIndex)
        : "Choose the issued ticket whose passengers check the baggage.";

    public string PhysicalBaggageCheckDetail => CurrentPhysicalBaggageItem is { } item
        ? "Check " + item.Check.CheckNumber + ": " + item.Check.Pieces + " pieces, " + item.Check.Description + " · " + item.Stage
        : "Choose an issued baggage check.";

    /// <summary>
    /// Handling must be begun before loading or unloading and secured before movement. The stop
    /// part falls back to a fixed text when no service stop is confirmed.
    /// </summary>
    public string PhysicalBaggageUnitStatus => CurrentPhysicalBaggageUnit is { } unit
        ? PhysicalPassengerEquipmentName(unit.Equipment.RollingStockId) + ": "
          + (unit.ServiceLegIndex is { } stop ? PhysicalPassengerStopName(stop) : "No actual service stop confirmed") + ". "
          + (unit.HandlingOpen ? "Baggage handling is open. Secure after work before movement." : "Begin handling before loading or unloading.")
        : "Select the actual baggage car before opening handling or loading.";

    // ---- Commands ----

    public IRelayCommand AddPhysicalPassengerCapacityCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // A unit has at most one capacity row: its old row is dropped before the new seats are
        // added. The null-forgiving reads and the int cast rely on the checks of
        // CanAddPhysicalPassengerCapacity.
        physicalPassengerCapacityDraft.RemoveAll(row => row.RollingStockId == SelectedPhysicalPassengerUnit!.Id);
        physicalPassengerCapacityDraft.Add(new(SelectedPhysicalPassengerUnit!.Id, (int)PhysicalPassengerSeats!.Value));
        physicalPassengerDirty = true;
        // The seats input is emptied for the next entry; the unit selection is kept.
        PhysicalPassengerSeats = null;
        NotifyPhysicalPassengerView();
    }, () => CanAddPhysicalPassengerCapacity));

    public IRelayCommand RemovePhysicalPassengerCapacityCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // Drops the selected unit's row and clears the selection, since that row no longer exists.
        physicalPassengerCapacityDraft.RemoveAll(row => row.RollingStockId == SelectedPhysicalPassengerCapacityRow!.Id);
        physicalPassengerDirty = true;
        SelectedPhysicalPassengerCapacityRow = null;
        NotifyPhysicalPassengerView();
    }, () => CanRemovePhysicalPassengerCapacity));

    public IRelayCommand AddPhysicalPassengerGroupCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // Each new group gets a fresh id, so two groups with the same name and stops stay
        // distinct. The stops are stored as their leg indexes.
        physicalPassengerGroupDraft.Add(new(Guid.NewGuid(), NewPhysicalPassengerGroupName.Trim(), (int)NewPhysicalPassengerGroupPassengerCount!.Value,
            NewPhysicalPassengerGroupBoardingStop!.LegIndex, NewPhysicalPassengerGroupAlightingStop!.LegIndex));
        physicalPassengerDirty = true;
        // Name and count are reset, and the chosen stops are kept for the next group.
        NewPhysicalPassengerGroupName = "";
        NewPhysicalPassengerGroupPassengerCount = null;
        NotifyPhysicalPassengerView();
    }, () => CanAddPhysicalPassengerGroup));

    public IRelayCommand RemovePhysicalPassengerGroupCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        physicalPassengerGroupDraft.RemoveAll(row => row.GroupId == SelectedPhysicalPassengerDraftGroup!.Id);
        physicalPassengerDirty = true;
        SelectedPhysicalPassengerDraftGroup = null;
        NotifyPhysicalPassengerView();
    }, () => CanRemovePhysicalPassengerGroup));

    public IRelayCommand ReloadPhysicalPassengerPlanCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // Discards unsaved plan edits by reloading the saved manifest; allocation drafts are left
        // untouched.
        LoadPhysicalPassengerDraft();
        NotifyPhysicalPassengerView();
    }, () => CanWorkPhysicalPassengers));

    /// <summary>
    /// Sent through PhysicalPassengerCommand, so the gate is checked again when the command runs
    /// and the draft plan travels in the command.
    /// </summary>
    public IAsyncRelayCommand SavePhysicalPassengerPlanCommand =>
        field ??= PhysicalPassengerCommand("save-conductor-passengers", () => MaySavePhysicalPassengerPlan);

    public IRelayCommand AddPhysicalPassengerAllocationCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // Drops any earlier entry for the same coach and appends the new one, so a coach appears
        // once per party. Example: draft [A:10, B:5] plus B:8 becomes [A:10, B:8]. Writing the
        // group's key is what marks the allocation unsaved; physicalPassengerDirty plays no part
        // in allocations.
        Guid coach = SelectedPhysicalPassengerAllocationVehicle!.Id;
        physicalPassengerAllocationDrafts[CurrentPhysicalPassengerGroup!.Group.GroupId] =
            [.. PhysicalPassengerAllocationDraft.Where(row => row.RollingStockId != coach), new(coach, (int)NewPhysicalPassengerAllocationPassengerCount!.Value)];
        NewPhysicalPassengerAllocationPassengerCount = null;
        NotifyPhysicalPassengerView();
    }, () => CanAddPhysicalPassengerAllocation));

    public IRelayCommand RemovePhysicalPassengerAllocationCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        Guid coach = SelectedPhysicalPassengerAllocationRow!.Id;
        // Removing the last coach still leaves a key with an empty draft.
        // MaySavePhysicalPassengerAllocation refuses that draft until a coach is added.
        physicalPassengerAllocationDrafts[CurrentPhysicalPassengerGroup!.Group.GroupId] = [.. PhysicalPassengerAllocationDraft.Where(row => row.RollingStockId != coach)];
        SelectedPhysicalPassengerAllocationRow = null;
        NotifyPhysicalPassengerView();
    }, () => CanRemovePhysicalPassengerAllocation));

    public IAsyncRelayCommand SavePhysicalPassengerAllocationCommand =>
        field ??= PhysicalPassengerCommand("allocate-conductor-passengers", () => MaySavePhysicalPassengerAllocation);

    public IAsyncRelayCommand SecurePhysicalPassengerPlatformCommand =>
        field ??= PhysicalPassengerCommand("secure-conductor-platform-for-switching", () => MaySecurePhysicalPassengerPlatform);

    public IAsyncRelayCommand ClearPhysicalPassengerPlatformCommand =>
        field ??= PhysicalPassengerCommand("clear-conductor-platform", () => MayClearPhysicalPassengerPlatform);

    public IAsyncRelayCommand SecurePhysicalPassengerParkedCoachesCommand =>
        field ??= PhysicalPassengerCommand("secure-conductor-parked-coaches", () => MaySecureParkedPhysicalPassengerCoaches);

    public IAsyncRelayCommand BoardPhysicalPassengerGroupCommand =>
        field ??= PhysicalPassengerCommand("board-conductor-passengers", () => MayBoardPhysicalPassengerGroup);

    public IAsyncRelayCommand AlightPhysicalPassengerGroupCommand =>
        field ??= PhysicalPassengerCommand("alight-conductor-passengers", () => MayAlightPhysicalPassengerGroup);

    /// <summary>
    /// The gate is written inline: capacity must be editable, a unit from the capacity equipment
    /// must be chosen, and the maximum pieces must pass PhysicalWholePieces.
    /// </summary>
    public IRelayCommand AddPhysicalBaggageCapacityCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        // Same replace-by-unit rule as the seat capacity draft, keyed by the chosen baggage
        // capacity unit.
        physicalBaggageCapacityDraft.RemoveAll(row => row.RollingStockId == PhysicalBaggageCapacityUnit!.Id);
        physicalBaggageCapacityDraft.Add(new(PhysicalBaggageCapacityUnit!.Id, (int)BaggageCapacityMaximumPieces!.Value));
        BaggageCapacityMaximumPieces = null;
        NotifyPhysicalPassengerView();
    }, () => CanEditPhysicalBaggageCapacity && PhysicalBaggageCapacityUnit is { } unit && CapacityEquipmentChoices.Contains(unit)
             && PhysicalWholePieces(BaggageCapacityMaximumPieces)));

    public IRelayCommand RemovePhysicalBaggageCapacityCommand => field ??= FollowPhysicalPassenger(new RelayCommand(() =>
    {
        physicalBaggageCapacityDraft.RemoveAll(row => row.RollingStockId == SelectedPhysicalBaggageCapacityRow!.Id);
        SelectedPhysicalBaggageCapacityRow = null;
        NotifyPhysicalPassengerView();
    }, () => CanEditPhysicalBaggageCapacity && SelectedPhysicalBaggageCapacityRow is not null));

    /// <summary>
    /// Each baggage command runs its action name through RunPhysicalBaggageAsync, and its gate
    /// serves as the command's can-execute check.
    /// </summary>
    public IAsyncRelayCommand CreatePhysicalBaggageWorkCommand => field ??= PhysicalBaggageCommand("create-baggage-work", () => CanCreatePhysicalBaggageWork);
    public IAsyncRelayCommand ClaimPhysicalBaggageWorkCommand => field ??= PhysicalBaggageCommand("claim-baggage-work", () => CanClaimPhysicalBaggageWork);
    public IAsyncRelayCommand ReleasePhysicalBaggageWorkCommand => field ??= PhysicalBaggageCommand("release-baggage-work", () => CanReleasePhysicalBaggageWork);
    public IAsyncRelayCommand IssuePhysicalBaggageCheckCommand => field ??= PhysicalBaggageCommand("issue-baggage-check", () => CanIssuePhysicalBaggageCheck);
    public IAsyncRelayCommand ReceivePhysicalBaggageCommand => field ??= PhysicalBaggageCommand("receive-baggage", () => CanReceivePhysicalBaggage);
    public IAsyncRelayCommand TagPhysicalBaggageCommand => field ??= PhysicalBaggageCommand("tag-baggage", () => CanTagPhysicalBaggage);
    public IAsyncRelayCommand BeginPhysicalBaggageHandlingCommand => field ??= PhysicalBaggageCommand("begin-baggage-handling", () => CanBeginPhysicalBaggageHandling);
    public IAsyncRelayCommand LoadPhysicalBaggageCommand => field ??= PhysicalBaggageCommand("load-baggage", () => CanLoadPhysicalBaggage);
    public IAsyncRelayCommand UnloadPhysicalBaggageCommand => field ??= PhysicalBaggageCommand("unload-baggage", () => CanUnloadPhysicalBaggage);
    public IAsyncRelayCommand SecurePhysicalBaggageCommand => field ??= PhysicalBaggageCommand("secure-baggage-equipment", () => CanSecurePhysicalBaggage);
    public IAsyncRelayCommand DeliverPhysicalBaggageCommand => field ??= PhysicalBaggageCommand("claim-checked-baggage", () => CanDeliverPhysicalBaggage);

    /// <summary>
    /// The gate is used twice: as the can-execute check, and inside SendPhysicalPassengerAsync,
    /// which tests it again when the command runs.
    /// </summary>
    private IAsyncRelayCommand PhysicalPassengerCommand(string action, Func<bool> allowed) =>
        FollowPhysicalPassenger(new AsyncRelayCommand(() => SendPhysicalPassengerAsync(action, allowed), allowed));

    /// <summary>
    /// The gate decides only can-execute; RunPhysicalBaggageAsync receives just the action name.
    /// </summary>
    private IAsyncRelayCommand PhysicalBaggageCommand(string action, Func<bool> allowed) =>
        FollowPhysicalPassenger(new AsyncRelayCommand(() => RunPhysicalBaggageAsync(action), allowed));

    /// <summary>The station and ticket book commands of .StationTickets, made on the first read of the passenger screen.</summary>
    private void MakePhysicalStationPassengerCommands()
    {
        // These commands are assigned here rather than made lazily, so they stay null until
        // FollowPhysicalPassenger first runs. The notification loop skips null entries with ?..
        CreatePhysicalStationPassengerCommand = PhysicalPassengerCommand("create-station-passenger-work", () => CanCreatePhysicalStationPassenger);
        ClaimPhysicalStationPassengerCommand = PhysicalPassengerCommand("claim-station-passenger-work", () => PhysicalStationPassengerAction("claim-station-passenger-work"));
        ReleasePhysicalStationPassengerCommand = PhysicalPassengerCommand("release-station-passenger-work", () => PhysicalStationPassengerAction("release-station-passenger-work"));
        SendPhysicalStationPassengerReportCommand = PhysicalPassengerCommand("report-station-passengers", () => CanSendPhysicalStationPassengerReport);
        AcceptPhysicalStationPassengerCommand = PhysicalPassengerCommand("accept-station-passengers", () => PhysicalStationPassengerAction("accept-station-passengers"));
        // Reloading the station draft is local, so this is a plain command that needs only
        // existing station work.
        ReloadPhysicalStationPassengerReportCommand = new RelayCommand(LoadPhysicalStationPassengerDraft, () => SelectedPhysicalStationPassengerWork is not null);
        CreatePhysicalTicketBookCommand = PhysicalPassengerCommand("create-ticket-book", () => CanCreatePhysicalTicketBook);
        ClaimPhysicalTicketBookCommand = PhysicalPassengerCommand("claim-ticket-book", () => PhysicalTicketAction("claim-ticket-book"));
        ReleasePhysicalTicketBookCommand = PhysicalPassengerCommand("release-ticket-book", () => PhysicalTicketAction("release-ticket-book"));
        IssuePhysicalTicketCommand = PhysicalPassengerCommand("issue-passenger-ticket", () => CanIssuePhysicalTicket);
        CollectPhysicalTicketCommand = PhysicalPassengerCommand("report-ticket-collection", () => CanCollectPhysicalTicket);
        ValidatePhysicalTicketCommand = PhysicalPassengerCommand("validate-passenger-ticket", () => CanValidatePhysicalTicket);
        ReconcilePhysicalTicketBookCommand = PhysicalPassengerCommand("reconcile-ticket-book", () => CanReconcilePhysicalTicketBook);
    }

    /// <summary>Runs one baggage action through the operation of .CargoOperations, as the mail and express actions run theirs.</summary>
    private async Task RunPhysicalBaggageAsync(string action)
    {
        // The operation object carries this view model and the action through Begin, the awaited
        // request and Complete.
        var operation = new PhysicalBaggageOperation { owner = this, action = action };
        operation.Begin();
        // A null request after Begin means nothing was sent, so no result is completed and no
        // notification is raised.
        if (operation.request is null)
        {
            return;
        }
        try
        {
            operation.result = await operation.request;
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a failed result whose reason tells whether the view is closing
            // or the request was interrupted.
            operation.result = new PhysicalOperationsResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other failure becomes an uncertain outcome instead of an exception, so Complete
            // runs for every request that was started.
            operation.result = new PhysicalOperationsResult(false, null, "account_outcome_uncertain");
        }
        operation.Complete();
        // Refreshes the passenger screen after the result has been adopted.
        NotifyPhysicalPassengerView();
    }

    /// <summary>
    /// Sends one passenger, station or ticket book action of the conductor job, pinned to the
    /// operations revision held; the answer is adopted as every operations command's is.
    /// </summary>
    private async Task SendPhysicalPassengerAsync(string action, Func<bool> allowed)
    {
        // The gate is tested again here, after ApplyCurrent, because state may have changed since
        // the button was enabled.
        ApplyCurrent();
        // Every passenger action needs both the conductor and the engineer job. The command is
        // built against the engineer's job id with the conductor job id attached, and any missing
        // piece ends the send without a message.
        if (!allowed() || PhysicalConductor is not { } conductor || PhysicalEngineer is not { } engineer
            || OperationsCommand(action, engineer.JobId, conductorJobId: conductor.ConductorJobId) is not { } command)
        {
            return;
        }
        // Station work and ticket book are read once, so the ids and generations in the command
        // come from the same objects.
        var station = SelectedPhysicalStationPassengerWork;
        var book = SelectedPhysicalTicketBook;
        // Station actions are recognised by the protocol, and ticket actions by containing
        // "ticket", which each ticket book action name here does. Creating actions mint a new id
        // and send no assignment generation; other actions reuse the existing id with its
        // generation.
        bool stationAction = SimulationStationPassengerProtocol.IsAction(action), creatingStation = action == "create-station-passenger-work";
        bool ticketAction = action.Contains("ticket", StringComparison.Ordinal), creatingBook = action == "create-ticket-book";
        // Each field is set only for the action that needs it and is null otherwise, so one
        // command shape carries every action. Example: "board-conductor-passengers" carries only
        // the chosen group id among these, while "allocate-conductor-passengers" carries that id
        // plus the allocation draft. The null-forgiving reads rely on the gate checked above.
        command = command with
        {
            PassengerPlan = action == "save-conductor-passengers" ? PhysicalPassengerDraftPlan() : null,
            PassengerGroupId = action is "board-conductor-passengers" or "alight-conductor-passengers" or "allocate-conductor-passengers"
                ? CurrentPhysicalPassengerGroup!.Group.GroupId : null,
            PassengerAllocations = action == "allocate-conductor-passengers" ? PhysicalPassengerAllocationDraft : null,
            PassengerCutId = action == "secure-conductor-parked-coaches" ? CurrentPhysicalPassengerParkedCut!.CutId : null,
            StationJobId = stationAction ? creatingStation ? Guid.NewGuid() : station!.StationJobId : null,
            StationAssignmentGeneration = stationAction && !creatingStation ? station!.AssignmentGeneration : null,
            StationPlan = creatingStation ? new SimulationStationPassengerPlan(PhysicalStationPassengerStop!.LegIndex, PhysicalStationPassengerRole) : null,
            StationReport = action == "report-station-passengers" ? PhysicalStationPassengerDraftReport() : null,
            TicketBookId = ticketAction ? creatingBook ? Guid.NewGuid() : book!.TicketBookId : null,
            TicketAssignmentGeneration = ticketAction && !creatingBook ? book!.AssignmentGeneration : null,
            TicketPlan = creatingBook ? new SimulationTicketBookPlan(station!.StationJobId, PhysicalTicketDraftTariff!) : null,
            TicketGroupId = action == "issue-passenger-ticket" ? PhysicalTicketBookGroup!.Id : null,
            TicketId = action is "report-ticket-collection" or "validate-passenger-ticket" ? CurrentPhysicalTicket!.TicketId : null,
            TicketCollectionEvidence = action == "report-ticket-collection" ? PhysicalTicketBookCollectionEvidence.Trim() : null,
            TicketReconciliation = action == "reconcile-ticket-book"
                ? new SimulationTicketReconciliation(PhysicalTicketBookReportedTotal!.Value, PhysicalTicketBookReconciliationNote.Trim()) : null,
        };
        // Outcome texts go to the place the action belongs to: the station message, the ticket
        // book message, or the conductor passenger message field.
        Action<string> report = stationAction ? text => PhysicalStationPassengerMessage = text
            : ticketAction ? text => PhysicalTicketBookMessage = text
            : text => physicalPassengerMessage = text;
        // Without an operations client, a control scope or held operations state, nothing is sent
        // and no message is shown.
        if (client is not IPhysicalOperationsClient operationsClient || ControlScope() is not { } scope || physicalOperations is not { } previous)
        {
            return;
        }
        var intent = new PhysicalOperationsRequest(scope, previous.Revision, null, command);
        // A request that fails local validation is not sent. The unavailable reason appears in the
        // action's message place.
        if (!PhysicalOperationsValidation.ValidRequest(intent, PhysicalOperationsProtocol.CommandPath))
        {
            report(ControlReason("account_action_unavailable"));
            NotifyPhysicalPassengerView();
            return;
        }
        // Busy is set and the old message cleared before the await, and
        // NotifyPhysicalOperationsState publishes both before the exchange starts.
        physicalOperationsBusy = true;
        report("");
        NotifyPhysicalOperationsState();
        // A null result ends the send here, without the message and notifications below.
        if (await ExchangePhysicalOperationsAsync(() => operationsClient.SendPhysicalOperationsAsync(PhysicalOperationsProtocol.CommandPath, intent, stop.Token),
                intent, PhysicalOperationsProtocol.CommandPath, observation.RuntimeInstanceId, OperatorId, previous) is not { } result)
        {
            return;
        }
        if (result.Success)
        {
            // The draft is reloaded from the saved manifest only if it still equals the plan that
            // was sent, so edits made while the request was pending stay as an unsaved draft.
            if (command.PassengerPlan is { } plan && physicalPassengerCapacityDraft.SequenceEqual(plan.Capacity) && physicalPassengerGroupDraft.SequenceEqual(plan.Groups))
            {
                LoadPhysicalPassengerDraft();
            }
            // A saved allocation drops the group's local draft, so its saved allocations show
            // again.
            if (command.PassengerGroupId is { } group && command.PassengerAllocations is not null)
            {
                physicalPassengerAllocationDrafts.Remove(group);
            }
            // The station draft is kept, now matching the sent report; only the unsent mark is
            // cleared.
            if (action == "report-station-passengers")
            {
                physicalStationPassengerDirty = false;
            }
        }
        // Success shows the action's done text, and a failure without a reason shows nothing.
        // Otherwise the station, ticket or passenger explainer turns the reason into text, chosen
        // the same way as the message place.
        report(result.Success ? PhysicalPassengerActionDone(action)
            : result.ErrorMessage is not { Length: > 0 } reason ? ""
            : stationAction ? SimulationSessionViewModel.ExplainStationPassenger(reason)
            : ticketAction ? SimulationSessionViewModel.ExplainPassengerTickets(reason)
            : SimulationSessionViewModel.ExplainPassenger(reason));
        // These three notifications run after every answer that arrives, successful or not.
        NotifyState();
        NotifyPhysicalOperationsState();
        NotifyPhysicalPassengerView();
    }

    /// <summary>
    /// The default branch is the text for "release-ticket-book", the one passenger command action
    /// not listed by name.
    /// </summary>
    private static string PhysicalPassengerActionDone(string action) => action switch
    {
        "save-conductor-passengers" => "Passenger manifest saved. Review the updated briefing before service. Nobody boarded and the train was not moved.",
        "allocate-conductor-passengers" => "Named coach assignments for this party are saved. Nobody boarded and the train was not moved.",
        "board-conductor-passengers" => "Selected group's boarding confirmation saved.",
        "alight-conductor-passengers" => "Selected group's alighting confirmation saved.",
        "secure-conductor-platform-for-switching" => "Your passengers and platform secure confirmation is saved for switching. Final platform clearance is still required after stop work.",
        "clear-conductor-platform" => "Your doors closed and platform clear confirmation is saved. Departure still requires crew readiness and route and signal authority.",
        "secure-conductor-parked-coaches" => "Selected parked coaches are confirmed secure for coupling. Use the actual pickup instruction to rejoin.",
        "create-station-passenger-work" => "Station passenger work created. Take its assignment to report attendance.",
        "claim-station-passenger-work" => "Station assignment taken.",
        "release-station-passenger-work" => "Station assignment released. Any saved report is retained.",
        "report-station-passengers" => "Station passenger report sent. The Conductor accepts it before boarding.",
        "accept-station-passengers" => "Station passenger report accepted.",
        "create-ticket-book" => "Ticket book and scenario tariff saved. Take its Ticket Agent assignment.",
        "claim-ticket-book" => "Ticket Agent book assignment saved.",
        "issue-passenger-ticket" => "One-way ticket issued and saved. Collection has not been reported.",
        "report-ticket-collection" => "Your scenario collection report is saved. It is not a real payment transaction.",
        "validate-passenger-ticket" => "The Conductor's onboard ticket validation is saved.",
        "reconcile-ticket-book" => "Ticket book reconciliation saved.",
        _ => "Ticket Agent book assignment released. Tickets, collection reports and the tariff are retained.",
    };

    // ---- Notifications ----

    /// <summary>
    /// The first command the screen reads starts following this view model's notifications, as
    /// the mail and express screen's do: a changed passenger entry or read re-raises what depends
    /// on it, and the commands re-read whether they can run.
    /// </summary>
    private T FollowPhysicalPassenger<T>(T command)
    {
        // Each lazily made command passes through here, so whichever command is read first starts
        // the following.
        if (!physicalPassengerViewFollowed)
        {
            // The flag is set before MakePhysicalStationPassengerCommands runs. Those commands
            // pass through this method too, and the flag keeps them from subscribing again.
            physicalPassengerViewFollowed = true;
            PropertyChanged += OnPhysicalPassengerViewInput;
            MakePhysicalStationPassengerCommands();
        }
        return command;
    }

    private void OnPhysicalPassengerViewInput(object? sender, PropertyChangedEventArgs args)
    {
        // Ignored while a refresh raises its own notifications, and for properties whose names end
        // in Command or start with Can or May, since their changes come out of a refresh rather
        // than starting one.
        if (notifyingPhysicalPassengerView || args.PropertyName is not { } name || name.EndsWith("Command", StringComparison.Ordinal)
            || name.StartsWith("Can", StringComparison.Ordinal) || name.StartsWith("May", StringComparison.Ordinal))
        {
            return;
        }
        // A property about the conductor, the passenger work or the station stop, or any name
        // mentioning passengers, baggage or tickets, triggers a full refresh.
        if (name is nameof(PhysicalConductor) or nameof(PhysicalPassengerWork) or nameof(PhysicalStationPassengerStop)
            || name.Contains("Passenger", StringComparison.Ordinal) || name.Contains("Baggage", StringComparison.Ordinal)
            || name.Contains("Ticket", StringComparison.Ordinal))
        {
            NotifyPhysicalPassengerView();
        }
    }

    private void NotifyPhysicalPassengerView()
    {
        // Re-entry is refused: the notifications raised below come back through
        // OnPhysicalPassengerViewInput and the choice handlers while the flag is set.
        if (notifyingPhysicalPassengerView)
        {
            return;
        }
        notifyingPhysicalPassengerView = true;
        try
        {
            // Station and ticket texts are set first, so the properties raised next read
            // up-to-date values.
            RefreshPhysicalStationPassengerView();
            // Raises every public property whose name mentions passengers, baggage or tickets,
            // changed or not, so bindings re-read all derived texts and lists.
            foreach (string property in PublicPropertyNames.Value)
            {
                if (property.Contains("Passenger", StringComparison.Ordinal) || property.Contains("Baggage", StringComparison.Ordinal)
                    || property.Contains("Ticket", StringComparison.Ordinal))
                {
                    OnPropertyChanged(property);
                }
            }
        }
        finally
        {
            // Reset in finally: an exception while bindings re-read would otherwise leave the flag
            // set, and every later refresh would return at once.
            notifyingPhysicalPassengerView = false;
        }
        // Command states are refreshed after the guard is off. Reading the command properties here
        // also makes any command not yet made, and the first of them starts following and creates
        // the station and ticket commands before this list reads them.
        foreach (IRelayCommand? command in new IRelayCommand?[]
                 {
                     AddPhysicalPassengerCapacityCommand, RemovePhysicalPassengerCapacityCommand, AddPhysicalPassengerGroupCommand,
                     RemovePhysicalPassengerGroupCommand, ReloadPhysicalPassengerPlanCommand, SavePhysicalPassengerPlanCommand,
                     AddPhysicalPassengerAllocationCommand, RemovePhysicalPassengerAllocationCommand, SavePhysicalPassengerAllocationCommand,
                     SecurePhysicalPassengerPlatformCommand, ClearPhysicalPassengerPlatformCommand, SecurePhysicalPassengerParkedCoachesCommand,
                     BoardPhysicalPassengerGroupCommand, AlightPhysicalPassengerGroupCommand, AddPhysicalBaggageCapacityCommand,
                     RemovePhysicalBaggageCapacityCommand, CreatePhysicalBaggageWorkCommand, ClaimPhysicalBaggageWorkCommand,
                     ReleasePhysicalBaggageWorkCommand, IssuePhysicalBaggageCheckCommand, ReceivePhysicalBaggageCommand, TagPhysicalBaggageCommand,
                     BeginPhysicalBaggageHandlingCommand, LoadPhysicalBaggageCommand, UnloadPhysicalBaggageCommand, SecurePhysicalBaggageCommand,
                     DeliverPhysicalBaggageCommand, CreatePhysicalStationPassengerCommand, ClaimPhysicalStationPassengerCommand,
                     ReleasePhysicalStationPassengerCommand, SendPhysicalStationPassengerReportCommand, AcceptPhysicalStationPassengerCommand,
                     ReloadPhysicalStationPassengerReportCommand, CreatePhysicalTicketBookCommand, ClaimPhysicalTicketBookCommand,
                     ReleasePhysicalTicketBookCommand, IssuePhysicalTicketCommand, CollectPhysicalTicketCommand, ValidatePhysicalTicketCommand,
                     ReconcilePhysicalTicketBookCommand,
                 })
        {
            // The ?. skips a command that is still null.
            command?.NotifyCanExecuteChanged();
        }
    }
}
