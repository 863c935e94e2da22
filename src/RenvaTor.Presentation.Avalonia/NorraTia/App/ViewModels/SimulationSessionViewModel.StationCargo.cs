/*
 * Adds the mail and express cargo side of a simulation session to the view model. Draft capacity
 * and consignment lists are edited locally through synchronous commands, and each later step is
 * sent through StationCargoAsync as an action name. Each step is gated by a Can property that
 * checks the chosen consignment's stage, the selected car or the parked cut. The stage text shows
 * a consignment moving through planned, received, tagged, loaded, unloaded and handed-off. The
 * remaining properties turn CargoWork and the conductor job's service equipment into display text,
 * and InitializeStationCargo must run before any command is bound.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Loading needs a tagged consignment and an open car standing at the consignment's origin leg,
    /// with room for every piece: a car holding 7 of 10 accepts 3 pieces (10 &gt;= 10) but not 4.
    /// </summary>
    public bool CanLoadCargo => CargoItemAction("load-station-cargo", "tagged") && CurrentCargoUnit is { CargoHandlingOpen: true } unit && unit.ServiceLegIndex == CurrentCargoItem.Consignment.OriginLegIndex && unit.MaximumPieces >= unit.LoadedPieces + CurrentCargoItem.Consignment.Pieces;
    /// <summary>
    /// This searches all service equipment rather than the selected car, matching the car the item
    /// was loaded into, which must be open and at the destination leg.
    /// </summary>
    public bool CanUnloadCargo => CargoItemAction("unload-station-cargo", "loaded") && SelectedConductorJob.ServiceEquipment.Locations.Any(row => row.Equipment.RollingStockId == CurrentCargoItem.RollingStockId && row.CargoHandlingOpen && row.ServiceLegIndex == CurrentCargoItem.Consignment.DestinationLegIndex);
    /// <summary>
    /// Securing is blocked while any loaded consignment in this car is due at the car's current
    /// leg, so those must be unloaded first, and the trimmed evidence must pass the protocol text
    /// check.
    /// </summary>
    public bool CanSecureCargo => CargoAction("secure-station-cargo-equipment") && CurrentCargoUnit is { CargoHandlingOpen: true } unit && unit.ServiceLegIndex is not null && !CargoWork.Items.Any(row => row.Stage == "loaded" && row.RollingStockId == unit.Equipment.RollingStockId && row.Consignment.DestinationLegIndex == unit.ServiceLegIndex) && SimulationStationCargoProtocol.Text(CargoEvidence.Trim());
    /// <summary>
    /// Both presented values are trimmed and then compared with ordinal, case-sensitive equality,
    /// so " Ref1 " matches "Ref1" but "ref1" does not.
    /// </summary>
    public bool CanHandoffCargo => CargoItemAction("handoff-station-cargo", "unloaded") && CargoPresentedReference.Trim() == CurrentCargoItem.Consignment.Reference && CargoPresentedRecipient.Trim() == CurrentCargoItem.Consignment.Recipient;
    /// <summary>
    /// Every car in the cut must have both handling kinds closed, be reserved to this job and stand
    /// at the cut's leg. All is true for an empty set, so a cut with no matching location rows
    /// passes this check.
    /// </summary>
    public bool CanSecureServiceCut => CanConductorAction("secure-conductor-service-cut") && CurrentServiceCut is { SecuredForPickup: false } cut && SelectedConductorJob.ServiceEquipment.Locations.Where(row => row.CutId == cut.CutId).All(row => !row.BaggageHandlingOpen && !row.CargoHandlingOpen && row.ReservedConductorJobId == SelectedConductorJob.ConductorJobId && row.ServiceLegIndex == cut.LegIndex);
    /// <summary>
    /// The three assigned states are told apart by whether the work exists, whether this operator
    /// owns it, and whether any operator id is recorded.
    /// </summary>
    public string CargoAssignment => CargoWork is null
        ? "Save the supplied carrying instructions before departure. No passenger manifest or ticket is required."
        : OwnsCargoWork ? "Mail and express Handler: assigned to you." : CargoWork.AssignedOperatorId is null ? "Mail and express Handler assignment available." : "Mail and express Handler: assigned to another operator.";
    /// <summary>
    /// Loaded is a sum of pieces, while the other figures count consignments: two loaded
    /// consignments of 3 and 4 pieces report 7 handling units loaded.
    /// </summary>
    public string CargoSummary => CargoWork is { } work
        ? work.Items.Length + " consignments; " +
          work.Items.Where(row => row.Stage == "loaded").Sum(row => row.Consignment.Pieces) + " handling units loaded; " + work.Items.Count(row => row.Stage == "unloaded") + " awaiting destination handoff; " + work.Items.Count(row => row.Stage == "handed-off") + " handed over. " + work.Handling.Count(row => row.Open) + " handling areas open."
        : "No mail or express carrying instructions saved for this trip.";
    /// <summary>
    /// A unit name stays singular for one piece, "pouch" becomes "pouches", and any other unit
    /// takes a plain "s".
    /// </summary>
    private string CargoConsignmentTitle(SimulationStationCargoConsignment row) => (row.Kind == "storage-mail" ? "Storage mail" : "Express") + " · " + row.Reference + " · " + row.Pieces + " " + row.Unit + (row.Pieces == 1 ? "" : row.Unit == "pouch" ? "es" : "s") + " · " + PassengerStopName(row.OriginLegIndex) + " to " + PassengerStopName(row.DestinationLegIndex);
    /// <summary>
    /// Looks first in the job's service equipment locations, then in the job's own equipment list,
    /// and falls back to a generic label when neither holds the id or no job is selected.
    /// </summary>
    private string ServiceEquipmentName(Guid? id) => SelectedConductorJob?.ServiceEquipment?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == id) is { } row ? EquipmentTitle(row.Equipment) : SelectedConductorJob?.Equipment.FirstOrDefault(row => row.RollingStockId == id) is { } equipment ? EquipmentTitle(equipment) : "Retained service equipment";
    /// <summary>
    /// An unrecognised stage is shown raw after "Custody:" instead of failing.
    /// </summary>
    public string CargoItemDetail => CurrentCargoItem is null ? "Choose a saved consignment to review its route and custody."
        : CargoConsignmentTitle(CurrentCargoItem.Consignment) + ". From " + CurrentCargoItem.Consignment.Sender + " to " + CurrentCargoItem.Consignment.Recipient + ": " + CurrentCargoItem.Consignment.Description + ". " + CurrentCargoItem.Stage switch
        {
            "planned" => "Carrying instructions saved; receipt remains.",
            "received" => "Received at origin; routing tag remains.",
            "tagged" => "Tagged at origin; loading remains.",
            "loaded" => "Loaded in " + ServiceEquipmentName(CurrentCargoItem.RollingStockId) + ".",
            "unloaded" => "At destination; matching recipient and reference handoff remains.",
            "handed-off" => "Handed over to the matched recipient against the reference.",
            _ => "Custody: " + CurrentCargoItem.Stage
        };
    /// <summary>
    /// One line per location. The capacity part appears only when a maximum is set, and location
    /// wording checks a parked cut first, then the trip's train, then any other train. With no job
    /// or no service equipment, the result is an empty array.
    /// </summary>
    public string[] ServiceEquipmentLines => SelectedConductorJob?.ServiceEquipment?.Locations.Select(row => EquipmentTitle(row.Equipment) + " · " + (row.MaximumPieces is int maximum ? row.LoadedPieces + " / " + maximum + " shared handling units · " : "") + (row.CutId is not null ? "Parked cut" : row.TrainId == SelectedConductorJob.TrainId ? "Attached to trip train" : row.TrainId is not null ? "Observed train" : "Location unavailable") + (row.ServiceLegIndex is int leg ? " at " + PassengerStopName(leg) : " · no service location confirmed") + " · " + (row.CargoHandlingOpen || row.BaggageHandlingOpen ? "Handling open: movement protected" : "Handling closed") + " · containing body: " + PassengerFootprintTitle(row.Footprint)).ToArray() ?? [];
    /// <summary>
    /// The stop name is shown only when the unit has a confirmed service leg; otherwise the text
    /// says none is confirmed.
    /// </summary>
    public string CargoUnitStatus => CurrentCargoUnit is { } unit ? EquipmentTitle(unit.Equipment) + ": " + (unit.ServiceLegIndex is int stop ? PassengerStopName(stop) : "No actual service stop confirmed") + ". " + (unit.CargoHandlingOpen ? "Mail and express handling is open. Secure after work before movement." : "Begin handling before loading or unloading.") : "Select the actual carrying car before opening handling or loading.";
    /// <summary>
    /// Without a selected cut, the text points to the freight instructions and asks for a cut to be
    /// chosen.
    /// </summary>
    public string ServiceCutStatus => CurrentServiceCut is { } cut ? PassengerStopName(cut.LegIndex) + ": " + (cut.SecuredForPickup ? "Conductor pickup clearance saved." : "Conductor pickup clearance required after all handling is closed.") + " Containing body: " + PassengerFootprintTitle(cut.Footprint) : "Use existing freight instructions for actual setout and pickup. Select a parked service cut to confirm it is secure for the Conductor's rejoin.";
    /// <summary>
    /// A presented reference (or, at the handoff, recipient) that is not the chosen consignment's is
    /// said in the words of the backend's mismatch refusal, as Tag and Hand off hold.
    /// </summary>
    public string CargoReason => ExplainStationCargo(CurrentCargoItem is { Stage: "received" or "unloaded" } item
        && (CargoPresentedReference.Trim() is { Length: > 0 } reference && reference != item.Consignment.Reference
            || item.Stage == "unloaded" && CargoPresentedRecipient.Trim() is { Length: > 0 } recipient && recipient != item.Consignment.Recipient)
        ? "simulation_station_cargo_recipient_reference_mismatch" : CargoWork?.Reason);
    public string CargoMessage => cargoMessage;
    /// <summary>
    /// Each optional segment is appended only when the event carries that value. The consignment
    /// reference is looked up among the work's items by id.
    /// </summary>
    public string[] CargoHistory => CargoWork?.Events.Select(entry => CargoActionTitle(entry.Kind) + " · " + (entry.OperatorId == Context.Account.UserId ? "You" : "Another operator") + (entry.ConsignmentId is not { } id ? "" : " · " + CargoWork.Items.First(row => row.Consignment.ConsignmentId == id).Consignment.Reference) + (entry.HandledPieces is not { } count ? "" : " · " + count + " handling units") + (entry.RollingStockId is not { } unit ? "" : " · " + ServiceEquipmentName(unit)) + (entry.Evidence is null ? "" : " · " + entry.Evidence) + (entry.Recipient is null ? "" : " · recipient: " + entry.Recipient)).ToArray() ?? [];
    /// <summary>
    /// These commands stay null until InitializeStationCargo assigns them.
    /// </summary>
    public RelayCommand AddCargoCapacityCommand { get; private set; } = null!;
    public RelayCommand RemoveCargoCapacityCommand { get; private set; } = null!;
    public RelayCommand AddCargoConsignmentCommand { get; private set; } = null!;
    public RelayCommand RemoveCargoConsignmentCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateCargoWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimCargoWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseCargoWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ReceiveCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand TagCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand BeginCargoHandlingCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand UnloadCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand SecureCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand HandoffCargoCommand { get; private set; } = null!;
    public AsyncRelayCommand SecureServiceCutCommand { get; private set; } = null!;

    /// <summary>
    /// Creates every cargo command. Each CanExecute reads the matching Can property, and each async
    /// command sends the same action name that its Can property checks.
    /// </summary>
    private void InitializeStationCargo()
    {
        AddCargoCapacityCommand = new RelayCommand(() =>
        {
            // Removes any earlier draft for the same car first, so the draft keeps at most one
            // capacity row per car and a repeat entry replaces its maximum.
            cargoCapacityDraft.RemoveAll(row => row.RollingStockId == CargoCapacityUnit.Id);
            cargoCapacityDraft.Add(new(CargoCapacityUnit.Id, (int)CargoMaximumPieces!.Value));
            // Clears the entry field after use; the CanExecute lambda reads CargoMaximumPieces,
            // which the add step dereferences with the null-forgiving operator.
            cargoMaximumPieces = null;
            NotifyStationCargo();
        }, () => CanAddCargoCapacity);
        RemoveCargoCapacityCommand = new RelayCommand(() =>
        {
            // Drops every draft row for the chosen car; the matching is by rolling stock id, as in
            // the add step.
            cargoCapacityDraft.RemoveAll(row => row.RollingStockId == CargoCapacityRow.Id);
            NotifyStationCargo();
        }, () => CanRemoveCargoCapacity);
        AddCargoConsignmentCommand = new RelayCommand(() =>
        {
            // Only reference, description and pieces are reset afterwards; the other draft inputs
            // are left as entered. These field writes raise no change event themselves, and
            // NotifyStationCargo runs after them.
            cargoConsignmentDraft.Add(CargoDraftConsignment());
            cargoReference = cargoDescription = "";
            cargoPieces = null;
            NotifyStationCargo();
        }, () => CanAddCargoConsignment);
        RemoveCargoConsignmentCommand = new RelayCommand(() =>
        {
            // Consignment drafts are removed by their consignment id, so only the row selected in
            // the draft list is dropped.
            cargoConsignmentDraft.RemoveAll(row => row.ConsignmentId == CargoDraftRow.Id);
            NotifyStationCargo();
        }, () => CanRemoveCargoConsignment);
        // The create, claim and release actions act on the whole cargo work. The commands after
        // them act on a consignment, a car or a cut.
        CreateCargoWorkCommand = new AsyncRelayCommand(() => StationCargoAsync("create-station-cargo-work"), () => CanCreateCargoWork);
        ClaimCargoWorkCommand = new AsyncRelayCommand(() => StationCargoAsync("claim-station-cargo-work"), () => CanClaimCargoWork);
        ReleaseCargoWorkCommand = new AsyncRelayCommand(() => StationCargoAsync("release-station-cargo-work"), () => CanReleaseCargoWork);
        ReceiveCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("receive-station-cargo"), () => CanReceiveCargo);
        TagCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("tag-station-cargo"), () => CanTagCargo);
        BeginCargoHandlingCommand = new AsyncRelayCommand(() => StationCargoAsync("begin-station-cargo-handling"), () => CanBeginCargoHandling);
        LoadCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("load-station-cargo"), () => CanLoadCargo);
        UnloadCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("unload-station-cargo"), () => CanUnloadCargo);
        SecureCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("secure-station-cargo-equipment"), () => CanSecureCargo);
        HandoffCargoCommand = new AsyncRelayCommand(() => StationCargoAsync("handoff-station-cargo"), () => CanHandoffCargo);
        // The service cut action goes through the same StationCargoAsync path, although its gate
        // uses the conductor action check.
        SecureServiceCutCommand = new AsyncRelayCommand(() => StationCargoAsync("secure-conductor-service-cut"), () => CanSecureServiceCut);
    }
}
