/*
 * Decides which baggage and station cargo (mail and express) operations the account screen may
 * offer, and holds the form inputs those operations read. Each gate combines a crew-level
 * readiness check, the action list the server put on the current work or conductor snapshot,
 * ownership of that work by the signed-in user, the stage of the selected item and the protocol's
 * input checks. The gates are computed properties that store nothing, so after work or selection
 * changes the two notify methods at the end must be called to make bindings re-read them. The
 * capacity and consignment draft lists feed the plan checks that gate creating new work.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The baggage and station cargo (mail and express) forms of the account surface and the gates
/// the operations of .CargoOperations (PhysicalBaggageOperation, PhysicalStationCargoOperation) check before
/// they send. The gates follow the simulation screen's: the server's allowed actions are needed,
/// and each action adds its own input checks.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>Crew work may be sent: an operating session is active and no operations request is out.</summary>
    private bool MayOperatePhysicalCrew =>
        !IsStopping && HasPhysicalFormalSession && !physicalOperationsBusy && CanContactBackend && client is IPhysicalOperationsClient;

    /// <summary>
    /// The IsDefault test comes before Contains because calling Contains on a default
    /// ImmutableArray throws instead of returning false.
    /// </summary>
    private bool PhysicalConductorAction(string action) =>
        MayOperatePhysicalCrew && PhysicalConductor is { AllowedActions.IsDefault: false } conductor && conductor.AllowedActions.Contains(action);

    /// <summary>
    /// A null value fails the range pattern, so .Value is reached only for a number. For example, 3
    /// gives true, 2.5 truncates to 2 and fails, and 0 and 10,001 fall outside the range.
    /// </summary>
    private static bool PhysicalWholePieces(decimal? value) => value is >= 1 and <= 10_000 && decimal.Truncate(value.Value) == value.Value;

    // ---- Baggage ----

    private readonly List<SimulationBaggageCapacity> physicalBaggageCapacityDraft = new();
    /// <summary>
    /// Null means no message, and the public property shows it as an empty string.
    /// </summary>
    private string? physicalBaggageMessage;
    private string physicalBaggageEvidence = "";
    private string physicalBaggagePresentedCheckNumber = "";
    private string physicalBaggageCheckNumber = "";
    private string physicalBaggageDescription = "";
    private decimal? physicalBaggagePieces;

    public string PhysicalBaggageMessage => physicalBaggageMessage ?? "";
    /// <summary>
    /// Each setter turns null into "", so the later Trim calls in the gates never see a null
    /// string.
    /// </summary>
    public string PhysicalBaggageEvidence { get => physicalBaggageEvidence; set => SetProperty(ref physicalBaggageEvidence, value ?? ""); }
    public string PhysicalBaggagePresentedCheckNumber { get => physicalBaggagePresentedCheckNumber; set => SetProperty(ref physicalBaggagePresentedCheckNumber, value ?? ""); }
    public string PhysicalBaggageCheckNumber { get => physicalBaggageCheckNumber; set => SetProperty(ref physicalBaggageCheckNumber, value ?? ""); }
    public string PhysicalBaggageDescription { get => physicalBaggageDescription; set => SetProperty(ref physicalBaggageDescription, value ?? ""); }
    public decimal? PhysicalBaggagePieces { get => physicalBaggagePieces; set => SetProperty(ref physicalBaggagePieces, value); }

    /// <summary>
    /// This is null when no baggage work is loaded or when no item carries the id of the selected
    /// check.
    /// </summary>
    private SimulationBaggageItem? CurrentPhysicalBaggageItem =>
        PhysicalBaggageWork?.Items.FirstOrDefault(row => row.Check.CheckId == PhysicalBaggageCheck?.Id);

    private SimulationBaggageLocation? CurrentPhysicalBaggageUnit =>
        PhysicalBaggageWork?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == PhysicalBaggageUnit?.Id);

    /// <summary>
    /// The book is located through the ticket it contains, and the ticket is then taken from that
    /// same book, so the gate below checks the holder of the book that issued the ticket.
    /// </summary>
    private SimulationTicketBookWork? PhysicalBaggageTicketBook =>
        PhysicalPassengerWork?.TicketBooks.FirstOrDefault(book => book.Tickets.Any(ticket => ticket.TicketId == PhysicalBaggageTicket?.Id));

    private SimulationPassengerTicket? PhysicalBaggageSourceTicket =>
        PhysicalBaggageTicketBook?.Tickets.FirstOrDefault(ticket => ticket.TicketId == PhysicalBaggageTicket?.Id);

    /// <summary>
    /// Ownership needs the work to be past assignment as well as assigned to the snapshot's user,
    /// so work still waiting for a claim is owned by no one.
    /// </summary>
    private bool OwnsPhysicalBaggageWork =>
        PhysicalBaggageWork is { AssignmentRequired: false, AssignedOperatorId: { } owner } && owner == observation.Snapshot.UserId;

    /// <summary>
    /// Claim is allowed only while assignment is still required. Issuing a check skips the
    /// work-ownership test because CanIssuePhysicalBaggageCheck tests who holds the ticket book
    /// instead. Every other action needs OwnsPhysicalBaggageWork. For example, "load-baggage" in
    /// the allowed list on work assigned to another operator yields false.
    /// </summary>
    private bool PhysicalBaggageAction(string action) =>
        MayOperatePhysicalCrew && PhysicalBaggageWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action)
        && (action == "claim-baggage-work" ? work.AssignmentRequired : action == "issue-baggage-check" || OwnsPhysicalBaggageWork);

    /// <summary>
    /// Single-item steps also need the selected item to be at the given stage and the trimmed
    /// evidence text to pass the protocol's text check.
    /// </summary>
    private bool PhysicalBaggageItemAction(string action, string stage) =>
        PhysicalBaggageAction(action) && CurrentPhysicalBaggageItem is { } item && item.Stage == stage
        && SimulationBaggageProtocol.Text(physicalBaggageEvidence.Trim());

    /// <summary>
    /// Work can be created only while none exists. The draft is copied into an immutable plan on
    /// every read, so edits to the draft list change the result the next time it is read.
    /// </summary>
    public bool CanCreatePhysicalBaggageWork =>
        PhysicalConductorAction("create-baggage-work") && PhysicalBaggageWork is null
        && SimulationBaggageProtocol.ValidPlan(new SimulationBaggagePlan(physicalBaggageCapacityDraft.ToImmutableArray()));

    public bool CanClaimPhysicalBaggageWork => PhysicalBaggageAction("claim-baggage-work");

    public bool CanReleasePhysicalBaggageWork => PhysicalBaggageAction("release-baggage-work");

    /// <summary>
    /// Each condition must hold: the user holds an open ticket book, the ticket has no check yet,
    /// its passenger group is still waiting, and its boarding stop has not been cleared. The
    /// &amp;&amp; chain stops before the int cast when the pieces check fails, so the cast sees
    /// only a whole number from 1 to 10,000.
    /// </summary>
    public bool CanIssuePhysicalBaggageCheck =>
        PhysicalBaggageAction("issue-baggage-check")
        && PhysicalBaggageSourceTicket is { } ticket
        && PhysicalBaggageTicketBook is { Stage: "open", AssignmentRequired: false, AssignedOperatorId: { } holder } && holder == observation.Snapshot.UserId
        && !PhysicalBaggageWork!.Items.Any(row => row.Check.TicketId == ticket.TicketId)
        && PhysicalPassengerWork!.Groups.Any(row => row.Group.GroupId == ticket.GroupId && row.Status == "waiting")
        && !PhysicalPassengerWork.ClearedStops.Contains(ticket.BoardLegIndex) && PhysicalWholePieces(physicalBaggagePieces)
        && SimulationBaggageProtocol.ValidCheck(new SimulationBaggageCheckPlan(PhysicalBaggageTicketBook.TicketBookId, ticket.TicketId,
            physicalBaggageCheckNumber.Trim(), (int)physicalBaggagePieces!.Value, physicalBaggageDescription.Trim()));

    /// <summary>
    /// Items move through the stages checked, received, tagged, loaded and unloaded, and each gate
    /// below requires the stage the previous step leaves.
    /// </summary>
    public bool CanReceivePhysicalBaggage => PhysicalBaggageItemAction("receive-baggage", "checked");

    /// <summary>
    /// The presented check number is trimmed and compared with == as an exact, case-sensitive match
    /// to the stored number.
    /// </summary>
    public bool CanTagPhysicalBaggage =>
        PhysicalBaggageItemAction("tag-baggage", "received") && physicalBaggagePresentedCheckNumber.Trim() == CurrentPhysicalBaggageItem!.Check.CheckNumber;

    /// <summary>
    /// Handling can be opened only on a unit that has a service leg and is not already open for
    /// handling.
    /// </summary>
    public bool CanBeginPhysicalBaggageHandling =>
        PhysicalBaggageAction("begin-baggage-handling") && CurrentPhysicalBaggageUnit is { ServiceLegIndex: not null, HandlingOpen: false }
        && SimulationBaggageProtocol.Text(physicalBaggageEvidence.Trim());

    /// <summary>
    /// The selected unit must be open at the item's origin leg and must appear in the work's
    /// capacity list. A unit without capacity cannot take baggage even while open.
    /// </summary>
    public bool CanLoadPhysicalBaggage =>
        PhysicalBaggageItemAction("load-baggage", "tagged")
        && CurrentPhysicalBaggageUnit is { HandlingOpen: true } unit && unit.ServiceLegIndex == CurrentPhysicalBaggageItem!.Check.OriginLegIndex
        && PhysicalBaggageWork!.Capacity.Any(capacity => capacity.RollingStockId == unit.Equipment.RollingStockId);

    /// <summary>
    /// This searches every location for the unit that actually holds the item, not the selected
    /// unit, and requires it to be open at the item's destination leg.
    /// </summary>
    public bool CanUnloadPhysicalBaggage =>
        PhysicalBaggageItemAction("unload-baggage", "loaded")
        && PhysicalBaggageWork!.Locations.Any(row => row.Equipment.RollingStockId == CurrentPhysicalBaggageItem!.RollingStockId
            && row.HandlingOpen && row.ServiceLegIndex == CurrentPhysicalBaggageItem.Check.DestinationLegIndex);

    /// <summary>
    /// Securing is refused while any item on this unit is still loaded and due off at the unit's
    /// current leg, so those items have to be unloaded first.
    /// </summary>
    public bool CanSecurePhysicalBaggage =>
        PhysicalBaggageAction("secure-baggage-equipment") && CurrentPhysicalBaggageUnit is { HandlingOpen: true, ServiceLegIndex: not null } unit
        && !PhysicalBaggageWork!.Items.Any(row => row.Stage == "loaded" && row.RollingStockId == unit.Equipment.RollingStockId
            && row.Check.DestinationLegIndex == unit.ServiceLegIndex)
        && SimulationBaggageProtocol.Text(physicalBaggageEvidence.Trim());

    /// <summary>
    /// Delivery reuses the check-number match from tagging and applies it at the unloaded stage.
    /// </summary>
    public bool CanDeliverPhysicalBaggage =>
        PhysicalBaggageItemAction("claim-checked-baggage", "unloaded")
        && physicalBaggagePresentedCheckNumber.Trim() == CurrentPhysicalBaggageItem!.Check.CheckNumber;

    /// <summary>
    /// Protocol wording from PackageDoorProtocol comes first. Only when it returns null does a null
    /// or empty reason become "", and any other reason is passed to the simulation screen's baggage
    /// explanation.
    /// </summary>
    private static string ExplainPhysicalBaggage(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? (reason is null or "" ? "" : SimulationSessionViewModel.ExplainBaggage(reason));

    // ---- Station cargo (mail and express) ----

    private readonly List<SimulationStationCargoCapacity> physicalStationCargoCapacityDraft = new();
    /// <summary>
    /// Consignments are drafted next to capacity because a station cargo plan carries both.
    /// </summary>
    private readonly List<SimulationStationCargoConsignment> physicalStationCargoConsignmentDraft = new();
    private string? physicalStationCargoMessage;
    private string physicalStationCargoEvidence = "";
    private string physicalStationCargoPresentedReference = "";
    private string physicalStationCargoPresentedRecipient = "";
    private decimal? physicalStationCargoHandledPieces;

    public string PhysicalStationCargoMessage => physicalStationCargoMessage ?? "";
    public string PhysicalStationCargoEvidence { get => physicalStationCargoEvidence; set => SetProperty(ref physicalStationCargoEvidence, value ?? ""); }
    public string PhysicalStationCargoPresentedReference { get => physicalStationCargoPresentedReference; set => SetProperty(ref physicalStationCargoPresentedReference, value ?? ""); }
    public string PhysicalStationCargoPresentedRecipient { get => physicalStationCargoPresentedRecipient; set => SetProperty(ref physicalStationCargoPresentedRecipient, value ?? ""); }
    public decimal? PhysicalStationCargoHandledPieces { get => physicalStationCargoHandledPieces; set => SetProperty(ref physicalStationCargoHandledPieces, value); }

    private SimulationStationCargoProgress? CurrentPhysicalStationCargoItem =>
        PhysicalStationCargoWork?.Items.FirstOrDefault(row => row.Consignment.ConsignmentId == PhysicalStationCargoItem?.Id);

    /// <summary>
    /// Units and parked cuts come from the conductor's service equipment rather than from the cargo
    /// work, so these gates depend on PhysicalConductor as well.
    /// </summary>
    private SimulationServiceEquipmentLocation? CurrentPhysicalStationCargoUnit =>
        PhysicalConductor?.ServiceEquipment?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == PhysicalStationCargoUnit?.Id);

    private SimulationServiceParkedCut? CurrentPhysicalServiceCut =>
        PhysicalConductor?.ServiceEquipment?.ParkedCuts.FirstOrDefault(row => row.CutId == PhysicalServiceCut?.Id);

    private bool OwnsPhysicalStationCargoWork =>
        PhysicalStationCargoWork is { AssignmentRequired: false, AssignedOperatorId: { } owner } && owner == observation.Snapshot.UserId;

    /// <summary>
    /// Unlike baggage, only claim is exempt from ownership here, and every other cargo action needs
    /// the user to own the work.
    /// </summary>
    private bool PhysicalStationCargoAction(string action) =>
        MayOperatePhysicalCrew && PhysicalStationCargoWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action)
        && (action == "claim-station-cargo-work" ? work.AssignmentRequired : OwnsPhysicalStationCargoWork);

    /// <summary>
    /// The entered piece count must equal the consignment's count exactly, so a null entry or a
    /// partial count blocks every single-item step.
    /// </summary>
    private bool PhysicalStationCargoItemAction(string action, string stage) =>
        PhysicalStationCargoAction(action) && CurrentPhysicalStationCargoItem is { } item && item.Stage == stage
        && physicalStationCargoHandledPieces == item.Consignment.Pieces
        && SimulationStationCargoProtocol.Text(physicalStationCargoEvidence.Trim());

    /// <summary>
    /// Collection expressions copy both drafts into the plan each time this is read.
    /// </summary>
    public bool CanCreatePhysicalStationCargoWork =>
        PhysicalConductorAction("create-station-cargo-work") && PhysicalStationCargoWork is null
        && SimulationStationCargoProtocol.ValidPlan(new([.. physicalStationCargoCapacityDraft], [.. physicalStationCargoConsignmentDraft]));

    public bool CanClaimPhysicalStationCargoWork => PhysicalStationCargoAction("claim-station-cargo-work");

    public bool CanReleasePhysicalStationCargoWork => PhysicalStationCargoAction("release-station-cargo-work");

    public bool CanReceivePhysicalStationCargo => PhysicalStationCargoItemAction("receive-station-cargo", "planned");

    public bool CanTagPhysicalStationCargo =>
        PhysicalStationCargoItemAction("tag-station-cargo", "received")
        && physicalStationCargoPresentedReference.Trim() == CurrentPhysicalStationCargoItem!.Consignment.Reference;

    public bool CanBeginPhysicalStationCargoHandling =>
        PhysicalStationCargoAction("begin-station-cargo-handling")
        && CurrentPhysicalStationCargoUnit is { ServiceLegIndex: not null, CargoHandlingOpen: false }
        && SimulationStationCargoProtocol.Text(physicalStationCargoEvidence.Trim());

    /// <summary>
    /// Capacity is counted in pieces on the unit itself. For example, a maximum of 20 with 15
    /// loaded accepts a 5-piece consignment (20 &gt;= 20) but refuses 6.
    /// </summary>
    public bool CanLoadPhysicalStationCargo =>
        PhysicalStationCargoItemAction("load-station-cargo", "tagged")
        && CurrentPhysicalStationCargoUnit is { CargoHandlingOpen: true } unit
        && unit.ServiceLegIndex == CurrentPhysicalStationCargoItem!.Consignment.OriginLegIndex
        && unit.MaximumPieces >= unit.LoadedPieces + CurrentPhysicalStationCargoItem.Consignment.Pieces;

    /// <summary>
    /// As with baggage, the unit holding the consignment is looked up by its rolling stock id
    /// rather than taken from the selection.
    /// </summary>
    public bool CanUnloadPhysicalStationCargo =>
        PhysicalStationCargoItemAction("unload-station-cargo", "loaded")
        && PhysicalConductor!.ServiceEquipment is { } equipment
        && equipment.Locations.Any(row => row.Equipment.RollingStockId == CurrentPhysicalStationCargoItem!.RollingStockId
            && row.CargoHandlingOpen && row.ServiceLegIndex == CurrentPhysicalStationCargoItem.Consignment.DestinationLegIndex);

    /// <summary>
    /// Same rule as baggage securing: no consignment still loaded on this unit may be due off at
    /// its current leg.
    /// </summary>
    public bool CanSecurePhysicalStationCargo =>
        PhysicalStationCargoAction("secure-station-cargo-equipment")
        && CurrentPhysicalStationCargoUnit is { CargoHandlingOpen: true, ServiceLegIndex: not null } unit
        && !PhysicalStationCargoWork!.Items.Any(row => row.Stage == "loaded" && row.RollingStockId == unit.Equipment.RollingStockId
            && row.Consignment.DestinationLegIndex == unit.ServiceLegIndex)
        && SimulationStationCargoProtocol.Text(physicalStationCargoEvidence.Trim());

    /// <summary>
    /// Handoff needs both the trimmed reference and the trimmed recipient to match the consignment
    /// exactly.
    /// </summary>
    public bool CanHandoffPhysicalStationCargo =>
        PhysicalStationCargoItemAction("handoff-station-cargo", "unloaded")
        && physicalStationCargoPresentedReference.Trim() == CurrentPhysicalStationCargoItem!.Consignment.Reference
        && physicalStationCargoPresentedRecipient.Trim() == CurrentPhysicalStationCargoItem.Consignment.Recipient;

    /// <summary>
    /// Every location in the cut must have baggage and cargo handling closed, be reserved for this
    /// conductor job and sit at the cut's leg. All returns true on an empty sequence, so a cut with
    /// no listed locations passes this test.
    /// </summary>
    public bool CanSecurePhysicalServiceCut =>
        PhysicalConductorAction("secure-conductor-service-cut") && CurrentPhysicalServiceCut is { SecuredForPickup: false } cut
        && PhysicalConductor!.ServiceEquipment is { } equipment
        && equipment.Locations.Where(row => row.CutId == cut.CutId).All(row => !row.BaggageHandlingOpen && !row.CargoHandlingOpen
            && row.ReservedConductorJobId == PhysicalConductor.ConductorJobId && row.ServiceLegIndex == cut.LegIndex);

    /// <summary>
    /// Mirrors ExplainPhysicalBaggage but uses the simulation screen's station cargo explanation.
    /// </summary>
    private static string ExplainPhysicalStationCargo(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? (reason is null or "" ? "" : SimulationSessionViewModel.ExplainStationCargo(reason));

    /// <summary>
    /// The cargo gates compute their values on read and raise no change events themselves, so this
    /// raises one for each of them after cargo or conductor state changes.
    /// </summary>
    private void NotifyPhysicalStationCargo()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalStationCargoMessage), nameof(PhysicalStationCargoWork), nameof(CanCreatePhysicalStationCargoWork),
                     nameof(CanClaimPhysicalStationCargoWork), nameof(CanReleasePhysicalStationCargoWork), nameof(CanReceivePhysicalStationCargo),
                     nameof(CanTagPhysicalStationCargo), nameof(CanBeginPhysicalStationCargoHandling), nameof(CanLoadPhysicalStationCargo),
                     nameof(CanUnloadPhysicalStationCargo), nameof(CanSecurePhysicalStationCargo), nameof(CanHandoffPhysicalStationCargo),
                     nameof(CanSecurePhysicalServiceCut),
                 })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// The baggage gates depend on passenger work (ticket books, groups, cleared stops), so they
    /// are refreshed together with the passenger selections.
    /// </summary>
    private void NotifyPhysicalPassengerState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalPassengerWork), nameof(PhysicalBaggageWork), nameof(PhysicalBaggageMessage),
                     nameof(CanCreatePhysicalBaggageWork), nameof(CanClaimPhysicalBaggageWork), nameof(CanReleasePhysicalBaggageWork),
                     nameof(CanIssuePhysicalBaggageCheck), nameof(CanReceivePhysicalBaggage), nameof(CanTagPhysicalBaggage),
                     nameof(CanBeginPhysicalBaggageHandling), nameof(CanLoadPhysicalBaggage), nameof(CanUnloadPhysicalBaggage),
                     nameof(CanSecurePhysicalBaggage), nameof(CanDeliverPhysicalBaggage),
                     nameof(SelectedPhysicalStationPassengerWork), nameof(SelectedPhysicalTicketBook),
                 })
        {
            OnPropertyChanged(property);
        }
    }

    private sealed partial class BaggageLocationByRollingStock
    {
        public Guid? id;
    }
}
