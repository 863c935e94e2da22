/*
 * Keeps the station cargo screen and the ground-crew (switchman or brakeman) panel of a simulation
 * session in step with the selected conductor job. NotifyStationCargo rebuilds every cargo choice
 * list from that job and its cargo work, then raises change notifications for the cargo properties
 * and commands. The ground-crew members expose the chosen role and order, along with the evidence,
 * measured length and confirmation the user enters. From the server's allowed actions, the order's
 * stage and operator ownership, they decide which step is available. From the checks below, an
 * order's stages run waiting, protected, prepared, performed and clear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;
using System;
using System.Buffers;
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private void NotifyStationCargo()
    {
        // While a refresh is running, a nested call returns at once, so the notifications raised
        // below cannot start another rebuild.
        if (notifyingCargo) return;
        notifyingCargo = true;
        try
        {
            // The scope is the session id paired with the selected job id. It is null when the
            // scope is not current, there is no session or no job is selected.
            var scope = ScopeCurrent && session is not null && SelectedConductorJob is { } jobIdentity
                ? (session.SessionId, jobIdentity.ConductorJobId)
                : ((Guid SessionId, Guid ConductorJobId)?)null;
            // Any change of scope, including to or from null, drops both drafts and every
            // selection and entry. Data typed for one job therefore never carries over to another.
            if (scope != cargoScope)
            {
                cargoScope = scope;
                cargoCapacityDraft.Clear();
                cargoConsignmentDraft.Clear();
                cargoCapacityUnit = cargoCapacityRow = cargoDraftRow = cargoItem = cargoUnit = serviceCut = null;
                cargoOrigin = cargoDestination = null;
                cargoKind = cargoUnitLabel = null;
                cargoMaximumPieces = cargoPieces = cargoHandledPieces = null;
                cargoReference = cargoSender = cargoRecipient = cargoDescription = cargoEvidence = cargoPresentedReference = cargoPresentedRecipient = cargoMessage = "";
            }
            // Locomotives are filtered out, so only non-locomotive rolling stock can be picked for
            // capacity.
            ReplaceChoices(CargoCapacityUnits,
                SelectedConductorJob is { } work
                    ? work.Equipment.Where(row => !row.IsLocomotive).Select(row => new SimulationInspectionChoice(row.RollingStockId, EquipmentTitle(row)))
                    : [], ref cargoCapacityUnit, false);
            ReplaceChoices(CargoCapacityRows,
                cargoCapacityDraft.Select(row => new SimulationInspectionChoice(
                    row.RollingStockId,
                    $"{ServiceEquipmentName(row.RollingStockId)} · {row.MaximumPieces} handling units")), ref cargoCapacityRow, true);
            ReplaceChoices(CargoDraftRows,
                cargoConsignmentDraft.Select(row => new SimulationInspectionChoice(row.ConsignmentId, CargoConsignmentTitle(row))), ref cargoDraftRow, true);
            ReplaceChoices(CargoItems,
                CargoWork?.Items.Select(row => new SimulationInspectionChoice(row.Consignment.ConsignmentId, $"{CargoConsignmentTitle(row.Consignment)} · {row.Stage}")) ?? [],
                ref cargoItem, true);
            ReplaceChoices(CargoUnits,
                SelectedConductorJob?.ServiceEquipment?.Locations
                    .Where(row => !row.Equipment.IsLocomotive)
                    .Select(row => new SimulationInspectionChoice(row.Equipment.RollingStockId, EquipmentTitle(row.Equipment))) ?? [], ref cargoUnit, false);
            ReplaceChoices(ServiceCuts,
                SelectedConductorJob?.ServiceEquipment?.ParkedCuts.Select(cut => new SimulationInspectionChoice(
                    cut.CutId,
                    $"{PassengerStopName(cut.LegIndex)} · {string.Join(", ", cut.CarIds.Select(id => ServiceEquipmentName(id)))}"
                    + (cut.SecuredForPickup ? " · secure for pickup" : " · pickup clearance required"))) ?? [], ref serviceCut, false);
            // The leg indexes are taken before CargoStops is replaced, so the chosen origin and
            // destination can be found again by leg index in the new list. If no new stop has the
            // saved index, the selection becomes null.
            var originIndex = cargoOrigin?.LegIndex;
            var destinationIndex = cargoDestination?.LegIndex;
            Replace(CargoStops, SelectedConductorJob?.Stops.ToArray() ?? []);
            cargoOrigin = CargoStops.FirstOrDefault(stop => stop.LegIndex == originIndex);
            cargoDestination = CargoStops.FirstOrDefault(stop => stop.LegIndex == destinationIndex);
            // Many of these properties are computed and cannot announce their own changes. Every
            // one that depends on the job, the cargo work or the selections is raised here
            // explicitly.
            foreach (var property in new[] { nameof(CargoCapacityUnits), nameof(CargoCapacityRows), nameof(CargoDraftRows), nameof(CargoItems), nameof(CargoUnits),
                nameof(ServiceCuts), nameof(CargoStops), nameof(CargoKinds), nameof(CargoUnitLabels),
                nameof(CargoCapacityUnit), nameof(CargoCapacityRow), nameof(CargoDraftRow), nameof(CargoItem), nameof(CargoUnit), nameof(ServiceCut), nameof(CargoOrigin), nameof(CargoDestination),
                nameof(CargoKind), nameof(CargoUnitLabel), nameof(CargoMaximumPieces), nameof(CargoPieces), nameof(CargoHandledPieces),
                nameof(CargoReference), nameof(CargoSender), nameof(CargoRecipient), nameof(CargoDescription), nameof(CargoEvidence),
                nameof(CargoPresentedReference), nameof(CargoPresentedRecipient), nameof(CargoWork), nameof(HasCargoWork), nameof(HasServiceEquipment),
                nameof(CanEditCargoPlan), nameof(CanAddCargoCapacity), nameof(CanRemoveCargoCapacity), nameof(CanAddCargoConsignment), nameof(CanRemoveCargoConsignment),
                nameof(CanCreateCargoWork), nameof(CanClaimCargoWork), nameof(CanReleaseCargoWork),
                nameof(CanReceiveCargo), nameof(CanTagCargo), nameof(CanBeginCargoHandling), nameof(CanLoadCargo), nameof(CanUnloadCargo), nameof(CanSecureCargo), nameof(CanHandoffCargo), nameof(CanSecureServiceCut),
                nameof(CargoAssignment), nameof(CargoSummary), nameof(CargoItemDetail), nameof(ServiceEquipmentLines), nameof(CargoUnitStatus), nameof(ServiceCutStatus), nameof(CargoReason), nameof(CargoMessage), nameof(CargoHistory) })
                OnPropertyChanged(property);
            // Commands re-query CanExecute, so buttons follow the rebuilt selections and
            // permissions.
            foreach (var command in new[] { AddCargoCapacityCommand, RemoveCargoCapacityCommand, AddCargoConsignmentCommand, RemoveCargoConsignmentCommand })
                command.NotifyCanExecuteChanged();
            foreach (var command in new[] { CreateCargoWorkCommand, ClaimCargoWorkCommand, ReleaseCargoWorkCommand, ReceiveCargoCommand, TagCargoCommand, BeginCargoHandlingCommand,
                LoadCargoCommand, UnloadCargoCommand, SecureCargoCommand, HandoffCargoCommand, SecureServiceCutCommand })
                command.NotifyCanExecuteChanged();
        }
        finally
        {
            // The flag is cleared in finally, so a failure during a rebuild does not block every
            // later refresh.
            notifyingCargo = false;
        }
    }

    /// <summary>
    /// Maps a cargo action code to a readable title. Any code not listed gets the generic
    /// service-equipment title.
    /// </summary>
    internal static string CargoActionTitle(string action) => action switch
    {
        "create-station-cargo-work" => "Mail and express carrying instructions saved",
        "claim-station-cargo-work" => "Handler assignment accepted",
        "release-station-cargo-work" => "Handler assignment released",
        "receive-station-cargo" => "Consignment received",
        "tag-station-cargo" => "Routing tag matched",
        "begin-station-cargo-handling" => "Car handling opened",
        "load-station-cargo" => "Consignment loaded",
        "unload-station-cargo" => "Consignment unloaded",
        "secure-station-cargo-equipment" => "Mail and express equipment secured",
        "handoff-station-cargo" => "Consignment handed over to matched recipient",
        _ => "Service equipment action recorded"
    };


    /// <summary>
    /// CanEnableGroundWork accepts only a role that appears in this array.
    /// </summary>
    public string[] GroundRoles { get; } = ["Switchman", "Brakeman"];

    public ObservableCollection<SimulationInspectionChoice> GroundOrders { get; } = [];

    public string GroundRole
    {
        get => groundRole;
        set
        {
            // Writes made while the ground panel is refreshing are ignored, so rebuilding its
            // bindings cannot change the role.
            if (!notifyingGround && SetProperty(ref groundRole, value)) NotifyGroundCrew();
        }
    }

    public SimulationInspectionChoice? GroundOrder
    {
        get => groundOrder;
        set
        {
            // Switching orders clears the evidence, the length and the confirmation. Entries made
            // for one order then cannot be submitted for another.
            if (notifyingGround || !SetProperty(ref groundOrder, value)) return;
            groundEvidence = "";
            groundCutLength = null;
            groundConfirmed = false;
            NotifyGroundCrew();
        }
    }

    public string GroundEvidence
    {
        get => groundEvidence;
        set
        {
            // A null value is stored as an empty string, so the Trim calls in the Can* checks
            // never see null.
            if (SetProperty(ref groundEvidence, value ?? "")) NotifyGroundCrew();
        }
    }

    /// <summary>
    /// A length can be entered only while the selected order is still at stage waiting, before
    /// protection records it.
    /// </summary>
    public bool CanEditGroundLength => CurrentGroundProgress?.Stage == "waiting";

    public decimal? GroundCutLength
    {
        // Past the waiting stage, the getter shows the length recorded by the last
        // protect-ground-order event for this order instead of the draft. It is null if no event
        // carries a measurement.
        get => CanEditGroundLength ? groundCutLength : GroundWork?.Events.LastOrDefault(entry =>
            entry.OrderId == GroundOrder?.Id && entry.Kind == "protect-ground-order")?.Execution?.CutLengthMm is { } measured ? (decimal)measured : null;
        set
        {
            // A new length withdraws any earlier confirmation, so the user must confirm again
            // against the new figure.
            if (!notifyingGround && CanEditGroundLength && SetProperty(ref groundCutLength, value))
            {
                groundConfirmed = false;
                NotifyGroundCrew();
            }
        }
    }

    public bool GroundConfirmed
    {
        get => groundConfirmed;
        set
        {
            if (SetProperty(ref groundConfirmed, value)) NotifyGroundCrew();
        }
    }

    public SimulationGroundWork? GroundWork => SelectedConductorJob?.GroundWork;

    public bool HasGroundWork => GroundWork is not null;

    private SimulationGroundOrderProgress? CurrentGroundProgress =>
        GroundWork?.Orders.FirstOrDefault(row => row.OrderId == GroundOrder?.Id);

    private SimulationConductorFreightOrder? CurrentGroundOrder =>
        ConductorWork?.Orders.FirstOrDefault(row => row.Order.OrderId == GroundOrder?.Id)?.Order;

    /// <summary>
    /// Ground work is owned only when it has an assigned operator matching the signed-in account
    /// and no new assignment is required.
    /// </summary>
    private bool OwnsGroundWork => GroundWork is { AssignedOperatorId: { } assigned } work
        && !work.AssignmentRequired && assigned == Context.Account.UserId;

    /// <summary>
    /// Protection counts as owned only when the signed-in user holds it and it covers the currently
    /// selected order.
    /// </summary>
    private bool OwnsGroundProtection => GroundWork?.Protection is { } protection
        && protection.OwnerOperatorId == Context.Account.UserId && protection.OrderId == CurrentGroundOrder?.OrderId;

    /// <summary>
    /// A ground action needs operational control and must also be listed in the server's allowed
    /// actions for this ground work.
    /// </summary>
    private bool GroundAction(string action) => CanControlOperations && GroundWork?.AllowedActions.Contains(action) == true;

    public bool CanEnableGroundWork => !HasGroundWork && GroundRole is { } role
        && GroundRoles.Contains(role) && CanConductorAction("enable-ground-work");

    public bool CanClaimGroundWork => GroundAction("claim-ground-work") && GroundWork!.AssignmentRequired;

    public bool CanReleaseGroundWork => GroundAction("release-ground-work") && OwnsGroundWork;

    public bool GroundOrderIsSetout => CurrentGroundOrder?.Action == "setout-cars";

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, a setout always needs a length. A pickup needs one
    /// only when it takes fewer cars than its source cut holds. For example, 3 cars picked from a
    /// 5-car cut is partial and needs a measurement.
    /// </summary>
    public bool GroundOrderNeedsLength => GroundOrderIsSetout || CurrentGroundOrder is { } order
        && HasConductorFreightSource && freight.Cuts.FirstOrDefault(cut => cut.CutId == order.CutId) is { } source
        && order.CarIds.Length < source.Cars.Length;

    public bool GroundNeedsPhysicalConfirmation => CurrentGroundProgress?.Stage is "waiting" or "prepared";

    public string GroundLengthLabel => GroundOrderIsSetout
        ? "Measured length of the cars set out (mm)"
        : "Measured picked portion length (mm)";

    public string GroundConfirmationText => CurrentGroundProgress?.Stage == "waiting"
        ? "I checked the listed cars, the actual stationary work location and the entered measurement before applying worker protection"
        : GroundOrderIsSetout
            ? "I have uncoupled the listed tail cars at this stationary work location and confirmed their measured length"
            : "I have coupled the listed cars to the trip train's rear at this stationary work location";

    /// <summary>
    /// Physical readiness means all of the following hold. The selected train is the job's train,
    /// its position is current and it is stopped. The order is the conductor's next order, the user
    /// has confirmed, and none of its cars are held by an industry. When a length is needed, it
    /// must lie between 0 and 1,000,000 mm, exclusive, and be shorter than the whole train for a
    /// setout or than the source cut for a pickup. For example, a 450000 mm setout against a 300000
    /// mm train fails.
    /// </summary>
    private bool GroundPhysicalReady => HasConductorFreightSource
        && SelectedTrain?.TrainId == SelectedConductorJob!.TrainId && FreightPositionCurrent && FreightTrainStopped
        && CurrentGroundOrder is { } order && NextConductorOrder?.OrderId == order.OrderId && GroundConfirmed
        && !order.CarIds.Any(IndustryCarHeld)
        && (!GroundOrderNeedsLength || GroundCutLength is { } length && length > 0 && length < 1_000_000
            && (double)length < (GroundOrderIsSetout ? freight.LengthMm : freight.Cuts.Single(cut => cut.CutId == order.CutId).LengthMm));

    /// <summary>
    /// Protection is the first step, and it is the only one that can start from waiting.
    /// </summary>
    public bool CanProtectGroundOrder =>
        GroundAction("protect-ground-order") && OwnsGroundWork && CurrentGroundProgress?.Stage == "waiting" && GroundPhysicalReady;

    /// <summary>
    /// Preparing needs both the ground work and the protection, plus evidence text that the
    /// protocol accepts after trimming.
    /// </summary>
    public bool CanPrepareGroundOrder =>
        GroundAction("prepare-ground-order") && OwnsGroundWork && OwnsGroundProtection
        && CurrentGroundProgress?.Stage == "protected" && SimulationGroundProtocol.Text(GroundEvidence.Trim());

    public bool CanExecuteGroundOrder =>
        GroundAction("execute-ground-order") && OwnsGroundWork && OwnsGroundProtection
        && CurrentGroundProgress?.Stage == "prepared" && GroundPhysicalReady;

    /// <summary>
    /// Clearing checks only that the user holds the protection, not the ground-work assignment, and
    /// it needs accepted evidence.
    /// </summary>
    public bool CanClearGroundOrder =>
        GroundAction("clear-ground-order") && OwnsGroundProtection
        && CurrentGroundProgress?.Stage == "performed" && SimulationGroundProtocol.Text(GroundEvidence.Trim());

    /// <summary>
    /// Cancelling is possible only between protection and execution, and it also needs accepted
    /// evidence.
    /// </summary>
    public bool CanCancelGroundOrder =>
        GroundAction("cancel-ground-order") && OwnsGroundProtection
        && CurrentGroundProgress?.Stage is "protected" or "prepared"
        && SimulationGroundProtocol.Text(GroundEvidence.Trim());

    /// <summary>
    /// Acceptance belongs to the owner of the conductor work, not the ground crew, once the order
    /// is clear.
    /// </summary>
    public bool CanAcceptGroundOrder =>
        GroundAction("accept-ground-order") && OwnsConductorWork && CurrentGroundProgress?.Stage == "clear";

    /// <summary>
    /// The text shows whether the user holds the assignment, whether an assignment can be claimed,
    /// or whether it is closed. Without ground work, it prompts the user to enable a ground crew
    /// first.
    /// </summary>
    public string GroundAssignment => GroundWork is { } work
        ? $"{work.Role}: " + (OwnsGroundWork
            ? "assigned to you."
            : work.AssignedOperatorId is null
                ? work.AssignmentRequired ? "assignment available." : "work accepted; assignment closed."
                : "assigned to another operator.")
        : "Enable a ground crew for the complete saved freight plan before any instruction is executed.";
}
