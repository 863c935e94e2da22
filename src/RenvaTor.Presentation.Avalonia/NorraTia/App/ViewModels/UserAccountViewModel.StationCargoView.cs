/*
 * Keeps a local draft of station cargo carrying instructions on this partial view model: per-car
 * handling-unit allowances and consignments, each built from the entry fields. From the conductor
 * job and the saved work it derives choice lists, status texts and can-run gates for the screen.
 * Every draft setter and local edit command ends in NotifyPhysicalStationCargoView, which
 * re-raises all derived properties under a reentrancy flag and then re-queries every command. The
 * first command property read subscribes the view model to its own PropertyChanged, so selections
 * and gates changed elsewhere refresh this view too. Server actions go through a
 * PhysicalStationCargoOperation: Begin builds the request, the request is awaited with failures
 * turned into results, and Complete adopts the outcome.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What the mail and express screen (PhysicalStationCargoView) reads beyond the station cargo gates
/// of .Baggage: the carrying-instruction draft (cars and consignments), the choice lists and texts
/// built from the conductor job's station cargo and service equipment, and the commands that run
/// the operation of .CargoOperations (PhysicalStationCargoOperation) through the operations client.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The row selected in the allowance list; the remove-capacity command reads its Id, and that
    /// command clears it after removing the matching entries.
    /// </summary>
    private SimulationInspectionChoice? physicalStationCargoCapacityRow;
    private SimulationInspectionChoice? physicalStationCargoDraftRow;
    /// <summary>
    /// The chosen stops supply LegIndex to the draft consignment; while either is unset, the
    /// consignment carries -2 for that stop.
    /// </summary>
    private SimulationConductorStop? physicalStationCargoOrigin;
    private SimulationConductorStop? physicalStationCargoDestination;
    /// <summary>
    /// Holds the display text ("Storage mail" or "Express"), which
    /// PhysicalStationCargoDraftConsignment maps to the protocol codes "storage-mail" and
    /// "express".
    /// </summary>
    private string? physicalStationCargoKind;
    private string? physicalStationCargoUnitLabel;
    private string physicalStationCargoReference = "";
    private string physicalStationCargoSender = "";
    private string physicalStationCargoRecipient = "";
    private string physicalStationCargoDescription = "";
    /// <summary>
    /// Nullable decimals let a numeric box be cleared; a value only counts once it passes
    /// PhysicalWholePieces, and otherwise the gates fail or the count becomes 0.
    /// </summary>
    private decimal? physicalStationCargoPieces;
    private decimal? physicalStationCargoMaximumPieces;
    /// <summary>
    /// Set the first time a command is built, so the PropertyChanged handler is attached once per
    /// instance.
    /// </summary>
    private bool physicalStationCargoViewFollowed;
    /// <summary>
    /// True while NotifyPhysicalStationCargoView raises its batch; both that method and the input
    /// handler return early, so the batch cannot re-enter itself.
    /// </summary>
    private bool notifyingPhysicalStationCargoView;

    /// <summary>Mail and express work belongs to the operator's conductor job of an operating session.</summary>
    public bool IsPhysicalStationCargoVisible => PhysicalConductor is not null;

    /// <summary>
    /// False when there is no conductor job, no service equipment, or a default or empty Locations
    /// array.
    /// </summary>
    public bool HasPhysicalServiceEquipment => PhysicalConductor?.ServiceEquipment is { Locations.IsDefaultOrEmpty: false };

    // ---- The draft of the carrying instructions ----

    public SimulationInspectionChoice? PhysicalStationCargoCapacityRow
    {
        // SetProperty returns true only for a real change, so each setter below runs the view-wide
        // refresh only when the value differs.
        get => physicalStationCargoCapacityRow;
        set { if (SetProperty(ref physicalStationCargoCapacityRow, value)) NotifyPhysicalStationCargoView(); }
    }

    public SimulationInspectionChoice? PhysicalStationCargoDraftRow
    {
        get => physicalStationCargoDraftRow;
        // Selecting a draft row is what enables the remove-consignment command.
        set { if (SetProperty(ref physicalStationCargoDraftRow, value)) NotifyPhysicalStationCargoView(); }
    }

    public SimulationConductorStop? PhysicalStationCargoOrigin
    {
        get => physicalStationCargoOrigin;
        // The origin and destination must be among PhysicalStationCargoStops for the
        // add-consignment gate to pass, so a stop kept from another trip blocks adding.
        set { if (SetProperty(ref physicalStationCargoOrigin, value)) NotifyPhysicalStationCargoView(); }
    }

    public SimulationConductorStop? PhysicalStationCargoDestination
    {
        get => physicalStationCargoDestination;
        set { if (SetProperty(ref physicalStationCargoDestination, value)) NotifyPhysicalStationCargoView(); }
    }

    /// <summary>A new kind drops the unit label, since each kind has its own units.</summary>
    public string? PhysicalStationCargoKind
    {
        get => physicalStationCargoKind;
        set
        {
            // The label is cleared through the field rather than its setter to avoid a second
            // refresh; the list and the label are then raised by hand so the picker shows the new
            // kind's units with nothing selected.
            if (SetProperty(ref physicalStationCargoKind, value))
            {
                physicalStationCargoUnitLabel = null;
                OnPropertyChanged(nameof(PhysicalStationCargoUnitLabels));
                OnPropertyChanged(nameof(PhysicalStationCargoUnitLabel));
                NotifyPhysicalStationCargoView();
            }
        }
    }

    public string? PhysicalStationCargoUnitLabel
    {
        get => physicalStationCargoUnitLabel;
        // The label must come from PhysicalStationCargoUnitLabels; any other kind yields an empty
        // list, so no label can be picked.
        set { if (SetProperty(ref physicalStationCargoUnitLabel, value)) NotifyPhysicalStationCargoView(); }
    }

    public string PhysicalStationCargoReference
    {
        get => physicalStationCargoReference;
        // Null from a cleared text box is stored as "", so the Trim calls in the draft consignment
        // and the reference check never meet null.
        set { if (SetProperty(ref physicalStationCargoReference, value ?? "")) NotifyPhysicalStationCargoView(); }
    }

    public string PhysicalStationCargoSender
    {
        get => physicalStationCargoSender;
        set { if (SetProperty(ref physicalStationCargoSender, value ?? "")) NotifyPhysicalStationCargoView(); }
    }

    public string PhysicalStationCargoRecipient
    {
        get => physicalStationCargoRecipient;
        set { if (SetProperty(ref physicalStationCargoRecipient, value ?? "")) NotifyPhysicalStationCargoView(); }
    }

    public string PhysicalStationCargoDescription
    {
        get => physicalStationCargoDescription;
        set { if (SetProperty(ref physicalStationCargoDescription, value ?? "")) NotifyPhysicalStationCargoView(); }
    }

    public decimal? PhysicalStationCargoPieces
    {
        get => physicalStationCargoPieces;
        set { if (SetProperty(ref physicalStationCargoPieces, value)) NotifyPhysicalStationCargoView(); }
    }

    public decimal? PhysicalStationCargoMaximumPieces
    {
        get => physicalStationCargoMaximumPieces;
        set { if (SetProperty(ref physicalStationCargoMaximumPieces, value)) NotifyPhysicalStationCargoView(); }
    }

    /// <summary>
    /// These two strings must match the switch below and the mapping in
    /// PhysicalStationCargoDraftConsignment; a new kind needs all three places.
    /// </summary>
    public ImmutableArray<string> PhysicalStationCargoKinds { get; } = ["Storage mail", "Express"];

    /// <summary>
    /// Two static label arrays declared in one statement; the kind switch hands out these same
    /// instances.
    /// </summary>
    private static readonly ImmutableArray<string> PhysicalMailUnitLabels = ["sack", "pouch"], PhysicalExpressUnitLabels = ["parcel", "crate"];

    public ImmutableArray<string> PhysicalStationCargoUnitLabels => physicalStationCargoKind switch
    {
        "Storage mail" => PhysicalMailUnitLabels,
        "Express" => PhysicalExpressUnitLabels,
        _ => [],
    };

    /// <summary>The stops of the trip, where a consignment is taken on and set down.</summary>
    public ImmutableArray<SimulationConductorStop> PhysicalStationCargoStops =>
        PhysicalConductor is { Stops.IsDefault: false } conductor ? conductor.Stops : [];

    /// <summary>The trip's cars (locomotives are left out) that may be given a handling-unit allowance.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalStationCargoCapacityUnits =>
        PhysicalConductor is { Equipment.IsDefault: false } conductor
            ? conductor.Equipment.Where(row => !row.IsLocomotive).Select(CapacityUnitChoice).ToImmutableArray()
            : [];

    /// <summary>
    /// Rebuilt from the draft list on every read; the screen only sees an edit when
    /// NotifyPhysicalStationCargoView raises this name.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalStationCargoCapacityRows =>
        physicalStationCargoCapacityDraft.Select(CargoCapacityChoice).ToImmutableArray();

    /// <summary>
    /// Same pattern for consignments: each read maps the draft through CargoConsignmentChoice into
    /// a new array.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalStationCargoDraftRows =>
        physicalStationCargoConsignmentDraft.Select(CargoConsignmentChoice).ToImmutableArray();

    /// <summary>The consignment the draft fields describe; a missing piece count or stop fails its check.</summary>
    private SimulationStationCargoConsignment PhysicalStationCargoDraftConsignment() => new(
        Guid.NewGuid(),
        physicalStationCargoKind == "Storage mail" ? "storage-mail" : physicalStationCargoKind == "Express" ? "express" : "",
        physicalStationCargoUnitLabel ?? "",
        physicalStationCargoReference.Trim(),
        physicalStationCargoSender.Trim(),
        physicalStationCargoRecipient.Trim(),
        physicalStationCargoDescription.Trim(),
        PhysicalWholePieces(physicalStationCargoPieces) ? (int)physicalStationCargoPieces!.Value : 0,
        physicalStationCargoOrigin?.LegIndex ?? -2,
        physicalStationCargoDestination?.LegIndex ?? -2);

    /// <summary>
    /// The draft can be edited only while the conductor action "create-station-cargo-work" is
    /// offered and no work is saved yet. Once the work is saved, every add and remove gate below
    /// turns false.
    /// </summary>
    public bool CanEditPhysicalStationCargoPlan =>
        PhysicalConductorAction("create-station-cargo-work") && PhysicalStationCargoWork is null;

    /// <summary>
    /// A car is declared once (adding it again replaces its allowance); a car the baggage work
    /// already carries must keep the same maximum.
    /// </summary>
    public bool CanAddPhysicalStationCargoCapacity =>
        CanEditPhysicalStationCargoPlan && PhysicalStationCargoCapacityUnit is { } unit && PhysicalStationCargoCapacityUnits.Contains(unit)
        && PhysicalWholePieces(physicalStationCargoMaximumPieces)
        && (physicalStationCargoCapacityDraft.Count < SimulationStationCargoProtocol.MaximumUnits || physicalStationCargoCapacityDraft.Any(IsSelectedCargoUnit))
        && (PhysicalBaggageWork is not { Capacity.IsDefault: false } baggage || baggage.Capacity.FirstOrDefault(IsSelectedBaggageUnit) is not { } stored
            || stored.MaximumPieces == (int)physicalStationCargoMaximumPieces!.Value);

    /// <summary>
    /// Needs only a selected allowance row; the removal matches by car id, so it also works on a
    /// car that has since left the trip.
    /// </summary>
    public bool CanRemovePhysicalStationCargoCapacity => CanEditPhysicalStationCargoPlan && physicalStationCargoCapacityRow is not null;

    /// <summary>
    /// All of these must hold: the draft is below MaximumConsignments, both stops are set and on
    /// this trip, the protocol accepts the built consignment, and the trimmed reference is not
    /// already drafted. For example, with "A1" drafted, entering " A1 " trims to "A1" and is
    /// refused.
    /// </summary>
    public bool CanAddPhysicalStationCargoConsignment =>
        CanEditPhysicalStationCargoPlan && physicalStationCargoConsignmentDraft.Count < SimulationStationCargoProtocol.MaximumConsignments
        && physicalStationCargoOrigin is { } origin && physicalStationCargoDestination is { } destination
        && PhysicalStationCargoStops.Contains(origin) && PhysicalStationCargoStops.Contains(destination)
        && SimulationStationCargoProtocol.ValidConsignment(PhysicalStationCargoDraftConsignment())
        && physicalStationCargoConsignmentDraft.All(row => row.Reference != physicalStationCargoReference.Trim());

    /// <summary>
    /// Selecting a draft row is enough; removal matches ConsignmentId against the row's Id.
    /// </summary>
    public bool CanRemovePhysicalStationCargoConsignment => CanEditPhysicalStationCargoPlan && physicalStationCargoDraftRow is not null;

    // ---- The saved work ----

    public ImmutableArray<SimulationInspectionChoice> PhysicalStationCargoItems =>
        PhysicalStationCargoWork is { Items.IsDefault: false } work ? work.Items.Select(CargoProgressChoice).ToImmutableArray() : [];

    /// <summary>The service cars that carry an allowance of the saved work.</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalStationCargoUnits =>
        PhysicalConductor?.ServiceEquipment is { Locations.IsDefault: false } equipment
            ? equipment.Locations.Where(IsLoadableServiceUnit).Select(ServiceUnitChoice).ToImmutableArray()
            : [];

    /// <summary>
    /// Empty when there is no conductor job, no service equipment, or a default ParkedCuts array.
    /// </summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalServiceCuts =>
        PhysicalConductor?.ServiceEquipment is { ParkedCuts.IsDefault: false } equipment
            ? equipment.ParkedCuts.Select(CargoCutChoice).ToImmutableArray()
            : [];

    /// <summary>
    /// One title line per service location, from ServiceLocationTitle.
    /// </summary>
    public ImmutableArray<string> PhysicalServiceEquipmentLines =>
        PhysicalConductor?.ServiceEquipment is { Locations.IsDefault: false } equipment
            ? equipment.Locations.Select(ServiceLocationTitle).ToImmutableArray()
            : [];

    /// <summary>
    /// Each saved work event becomes one text line through CargoEntryText; empty without saved
    /// work.
    /// </summary>
    public ImmutableArray<string> PhysicalStationCargoHistoryLines =>
        PhysicalStationCargoWork is { Events.IsDefault: false } work ? work.Events.Select(CargoEntryText).ToImmutableArray() : [];

    /// <summary>
    /// Checked in order: no saved work, owned by this operator, unassigned (AssignedOperatorId
    /// null), then owned by someone else.
    /// </summary>
    public string PhysicalStationCargoAssignment => PhysicalStationCargoWork is not { } work
        ? "Save the supplied carrying instructions before departure. No passenger manifest or ticket is required."
        : OwnsPhysicalStationCargoWork ? "Mail and express Handler: assigned to you."
        : work.AssignedOperatorId is null ? "Mail and express Handler assignment available."
        : "Mail and express Handler: assigned to another operator.";

    /// <summary>Loaded counts add up handling units; the unloaded and handed-over counts are consignments.</summary>
    public string PhysicalStationCargoSummary => PhysicalStationCargoWork is { Items.IsDefault: false } work
        ? work.Items.Length + " consignments; "
          + work.Items.Where(row => row.Stage == "loaded").Sum(row => row.Consignment.Pieces) + " handling units loaded; "
          + work.Items.Count(row => row.Stage == "unloaded") + " awaiting destination handoff; "
          + work.Items.Count(row => row.Stage == "handed-off") + " handed over. "
          + (work.Handling.IsDefault ? 0 : work.Handling.Count(row => row.Open)) + " handling areas open."
        : "No mail or express carrying instructions saved for this trip.";

    /// <summary>
    /// With no saved work, null is passed to ExplainPhysicalStationCargo, and that method chooses
    /// the text.
    /// </summary>
    public string PhysicalStationCargoReason => ExplainPhysicalStationCargo(PhysicalStationCargoWork?.Reason);

    /// <summary>
    /// Known stages get a fixed sentence; any other stage falls through to "Custody: " plus the raw
    /// stage. For example, "loaded" on a car reads "Loaded in " plus that car's name.
    /// </summary>
    public string PhysicalStationCargoItemDetail => CurrentPhysicalStationCargoItem is not { } item
        ? "Choose a saved consignment to review its route and custody."
        : PhysicalStationCargoConsignmentTitle(item.Consignment) + ". From " + item.Consignment.Sender + " to " + item.Consignment.Recipient
          + ": " + item.Consignment.Description + ". " + item.Stage switch
          {
              "planned" => "Carrying instructions saved; receipt remains.",
              "received" => "Received at origin; routing tag remains.",
              "tagged" => "Tagged at origin; loading remains.",
              "loaded" => "Loaded in " + PhysicalStationCargoEquipmentName(item.RollingStockId) + ".",
              "unloaded" => "At destination; matching recipient and reference handoff remains.",
              "handed-off" => "Handed over to the matched recipient against the reference.",
              _ => "Custody: " + item.Stage,
          };

    /// <summary>
    /// The stop part falls back to a fixed text when ServiceLegIndex is null; the second sentence
    /// switches on CargoHandlingOpen.
    /// </summary>
    public string PhysicalStationCargoUnitStatus => CurrentPhysicalStationCargoUnit is { } unit
        ? SimulationSessionViewModel.EquipmentTitle(unit.Equipment) + ": "
          + (unit.ServiceLegIndex is { } stop ? PhysicalPassengerStopName(stop) : "No actual service stop confirmed") + ". "
          + (unit.CargoHandlingOpen
              ? "Mail and express handling is open. Secure after work before movement."
              : "Begin handling before loading or unloading.")
        : "Select the actual carrying car before opening handling or loading.";

    /// <summary>
    /// The containing-body sentence is added only when the cut's Footprint is non-empty.
    /// </summary>
    public string PhysicalServiceCutStatus => CurrentPhysicalServiceCut is { } cut
        ? PhysicalPassengerStopName(cut.LegIndex) + ": "
          + (cut.SecuredForPickup ? "Conductor pickup clearance saved." : "Conductor pickup clearance required after all handling is closed.")
          + (cut.Footprint.IsDefaultOrEmpty ? "" : " Containing body: " + PhysicalFootprintTitle(cut.Footprint))
        : "Use existing freight instructions for actual setout and pickup. Select a parked service cut to confirm it is secure for the Conductor's rejoin.";

    // ---- Commands ----

    public IRelayCommand AddPhysicalStationCargoCapacityCommand => field ??= FollowPhysicalStationCargo(new RelayCommand(() =>
    {
        // Any entry for the selected car is dropped first, so a car is listed once. This is also
        // why the capacity gate still passes on a full draft when it already holds that car:
        // replacing does not grow the count.
        physicalStationCargoCapacityDraft.RemoveAll(IsSelectedCargoUnit);
        physicalStationCargoCapacityDraft.Add(new(PhysicalStationCargoCapacityUnit!.Id, (int)physicalStationCargoMaximumPieces!.Value));
        // The maximum is cleared through the field and raised by hand, so the next car needs its
        // own maximum and the add gate stays false until one is entered.
        physicalStationCargoMaximumPieces = null;
        OnPropertyChanged(nameof(PhysicalStationCargoMaximumPieces));
        NotifyPhysicalStationCargoView();
    }, () => CanAddPhysicalStationCargoCapacity));

    public IRelayCommand RemovePhysicalStationCargoCapacityCommand => field ??= FollowPhysicalStationCargo(new RelayCommand(() =>
    {
        // Draft entries whose RollingStockId equals the selected row's Id are removed. The
        // selection is then cleared because its row no longer exists.
        Guid id = physicalStationCargoCapacityRow!.Id;
        physicalStationCargoCapacityDraft.RemoveAll(row => row.RollingStockId == id);
        physicalStationCargoCapacityRow = null;
        OnPropertyChanged(nameof(PhysicalStationCargoCapacityRow));
        NotifyPhysicalStationCargoView();
    }, () => CanRemovePhysicalStationCargoCapacity));

    /// <summary>Sender, recipient, kind and stops stay filled in, so several consignments between the same parties are drafted in a row.</summary>
    public IRelayCommand AddPhysicalStationCargoConsignmentCommand => field ??= FollowPhysicalStationCargo(new RelayCommand(() =>
    {
        // Builds the consignment from the fields once more, with its own new Guid; this is the
        // entry that is stored.
        physicalStationCargoConsignmentDraft.Add(PhysicalStationCargoDraftConsignment());
        // Reference and description are cleared because a reference must be unique in the draft,
        // so keeping it would block the next add; the pieces are cleared as well.
        physicalStationCargoReference = physicalStationCargoDescription = "";
        physicalStationCargoPieces = null;
        OnPropertyChanged(nameof(PhysicalStationCargoReference));
        OnPropertyChanged(nameof(PhysicalStationCargoDescription));
        OnPropertyChanged(nameof(PhysicalStationCargoPieces));
        NotifyPhysicalStationCargoView();
    }, () => CanAddPhysicalStationCargoConsignment));

    public IRelayCommand RemovePhysicalStationCargoConsignmentCommand => field ??= FollowPhysicalStationCargo(new RelayCommand(() =>
    {
        // The selection is cleared after removal, which turns this command's gate false until
        // another row is picked.
        Guid id = physicalStationCargoDraftRow!.Id;
        physicalStationCargoConsignmentDraft.RemoveAll(row => row.ConsignmentId == id);
        physicalStationCargoDraftRow = null;
        OnPropertyChanged(nameof(PhysicalStationCargoDraftRow));
        NotifyPhysicalStationCargoView();
    }, () => CanRemovePhysicalStationCargoConsignment));

    /// <summary>
    /// Each server action is created once through field ??= and pairs an action name with its gate
    /// property. Every gate is re-queried by NotifyPhysicalStationCargoCommands.
    /// </summary>
    public IAsyncRelayCommand CreatePhysicalStationCargoWorkCommand =>
        field ??= PhysicalStationCargoCommand("create-station-cargo-work", () => CanCreatePhysicalStationCargoWork);

    public IAsyncRelayCommand ClaimPhysicalStationCargoWorkCommand =>
        field ??= PhysicalStationCargoCommand("claim-station-cargo-work", () => CanClaimPhysicalStationCargoWork);

    public IAsyncRelayCommand ReleasePhysicalStationCargoWorkCommand =>
        field ??= PhysicalStationCargoCommand("release-station-cargo-work", () => CanReleasePhysicalStationCargoWork);

    public IAsyncRelayCommand ReceivePhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("receive-station-cargo", () => CanReceivePhysicalStationCargo);

    public IAsyncRelayCommand TagPhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("tag-station-cargo", () => CanTagPhysicalStationCargo);

    public IAsyncRelayCommand BeginPhysicalStationCargoHandlingCommand =>
        field ??= PhysicalStationCargoCommand("begin-station-cargo-handling", () => CanBeginPhysicalStationCargoHandling);

    public IAsyncRelayCommand LoadPhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("load-station-cargo", () => CanLoadPhysicalStationCargo);

    public IAsyncRelayCommand UnloadPhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("unload-station-cargo", () => CanUnloadPhysicalStationCargo);

    public IAsyncRelayCommand SecurePhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("secure-station-cargo-equipment", () => CanSecurePhysicalStationCargo);

    public IAsyncRelayCommand HandoffPhysicalStationCargoCommand =>
        field ??= PhysicalStationCargoCommand("handoff-station-cargo", () => CanHandoffPhysicalStationCargo);

    public IAsyncRelayCommand SecurePhysicalServiceCutCommand =>
        field ??= PhysicalStationCargoCommand("secure-conductor-service-cut", () => CanSecurePhysicalServiceCut);

    /// <summary>
    /// Wrapping in FollowPhysicalStationCargo means the first command built also attaches the
    /// view's input handler.
    /// </summary>
    private IAsyncRelayCommand PhysicalStationCargoCommand(string action, Func<bool> allowed) =>
        FollowPhysicalStationCargo(new AsyncRelayCommand(() => RunPhysicalStationCargoAsync(action), allowed));

    /// <summary>
    /// Runs one station cargo action: the operation of .CargoOperations checks and sends it (Begin), and checks
    /// and adopts the answer (Complete). An action Begin refuses sends nothing.
    /// </summary>
    private async Task RunPhysicalStationCargoAsync(string action)
    {
        // One operation object per run carries the owner and action from Begin to Complete, along
        // with its request and result.
        var operation = new PhysicalStationCargoOperation { owner = this, action = action };
        operation.Begin();
        // A null request means Begin refused the action; nothing is awaited and Complete is not
        // called.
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
            // Cancellation becomes a failed result whose reason depends on IsStopping, so a
            // closing view is reported differently from an interrupted request.
            operation.result = new PhysicalOperationsResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other exception also becomes a failed result, so Complete still runs and the
            // screen is not left waiting.
            operation.result = new PhysicalOperationsResult(false, null, "account_outcome_uncertain");
        }
        // Reached after an answer, a cancellation or an exception, so every sent request is
        // completed exactly once.
        operation.Complete();
    }

    // ---- Notifications ----

    /// <summary>
    /// The first command the screen reads starts following this view model's notifications: a
    /// changed selection or entry of .Work and .Baggage re-raises what depends on it, and a changed
    /// gate re-reads whether the commands can run.
    /// </summary>
    private T FollowPhysicalStationCargo<T>(T command)
    {
        // The command is returned unchanged so the call fits inline in the field ??= initializers;
        // only the first call subscribes.
        if (!physicalStationCargoViewFollowed)
        {
            physicalStationCargoViewFollowed = true;
            PropertyChanged += OnPhysicalStationCargoViewInput;
        }
        return command;
    }

    private void OnPhysicalStationCargoViewInput(object? sender, PropertyChangedEventArgs args)
    {
        // Ignores the notifications this view raises itself during its batch; otherwise each
        // raised name could start the batch again.
        if (notifyingPhysicalStationCargoView)
        {
            return;
        }
        switch (args.PropertyName)
        {
            // These selections and entries are set outside this file; a change to any of them
            // refreshes this whole view.
            case nameof(PhysicalStationCargoItem) or nameof(PhysicalStationCargoUnit) or nameof(PhysicalStationCargoCapacityUnit)
                or nameof(PhysicalServiceCut) or nameof(PhysicalStationCargoEvidence) or nameof(PhysicalStationCargoPresentedReference)
                or nameof(PhysicalStationCargoPresentedRecipient) or nameof(PhysicalStationCargoHandledPieces):
                NotifyPhysicalStationCargoView();
                break;
            // Any name starting with "Can" and containing either fragment only re-queries the
            // commands; for example, "CanLoadPhysicalStationCargo" matches.
            case { } name when name.StartsWith("Can", StringComparison.Ordinal)
                && (name.Contains("PhysicalStationCargo", StringComparison.Ordinal) || name.Contains("PhysicalServiceCut", StringComparison.Ordinal)):
                NotifyPhysicalStationCargoCommands();
                break;
        }
    }

    private void NotifyPhysicalStationCargoView()
    {
        if (notifyingPhysicalStationCargoView)
        {
            return;
        }
        // Set before raising, so the handler above and nested calls skip the batch until it ends.
        notifyingPhysicalStationCargoView = true;
        try
        {
            // Every derived list, text and local gate of this view is raised; a new derived
            // property must be added here or the screen will not refresh it.
            foreach (string property in new[]
                     {
                         nameof(PhysicalStationCargoCapacityUnits), nameof(PhysicalStationCargoCapacityRows), nameof(PhysicalStationCargoDraftRows),
                         nameof(PhysicalStationCargoItems), nameof(PhysicalStationCargoUnits), nameof(PhysicalServiceCuts),
                         nameof(PhysicalStationCargoStops), nameof(PhysicalStationCargoUnitLabels), nameof(PhysicalServiceEquipmentLines),
                         nameof(PhysicalStationCargoHistoryLines), nameof(IsPhysicalStationCargoVisible), nameof(HasPhysicalServiceEquipment),
                         nameof(PhysicalStationCargoAssignment), nameof(PhysicalStationCargoSummary), nameof(PhysicalStationCargoReason),
                         nameof(PhysicalStationCargoItemDetail), nameof(PhysicalStationCargoUnitStatus), nameof(PhysicalServiceCutStatus),
                         nameof(CanEditPhysicalStationCargoPlan), nameof(CanAddPhysicalStationCargoCapacity), nameof(CanRemovePhysicalStationCargoCapacity),
                         nameof(CanAddPhysicalStationCargoConsignment), nameof(CanRemovePhysicalStationCargoConsignment),
                     })
            {
                OnPropertyChanged(property);
            }
            // Called inside the guard, so the names it raises are not handled again by this view's
            // handler.
            NotifyPhysicalStationCargo();
        }
        finally
        {
            // Reset in finally so an exception from a listener cannot leave the view unable to
            // refresh.
            notifyingPhysicalStationCargoView = false;
        }
        // Runs after the guard is cleared, so the commands re-query gates that read the values
        // just raised.
        NotifyPhysicalStationCargoCommands();
    }

    private void NotifyPhysicalStationCargoCommands()
    {
        // Reading each property also creates any command not yet built, so all fifteen exist after
        // the first refresh.
        foreach (IRelayCommand command in new IRelayCommand[]
                 {
                     AddPhysicalStationCargoCapacityCommand, RemovePhysicalStationCargoCapacityCommand, AddPhysicalStationCargoConsignmentCommand,
                     RemovePhysicalStationCargoConsignmentCommand, CreatePhysicalStationCargoWorkCommand, ClaimPhysicalStationCargoWorkCommand,
                     ReleasePhysicalStationCargoWorkCommand, ReceivePhysicalStationCargoCommand, TagPhysicalStationCargoCommand,
                     BeginPhysicalStationCargoHandlingCommand, LoadPhysicalStationCargoCommand, UnloadPhysicalStationCargoCommand,
                     SecurePhysicalStationCargoCommand, HandoffPhysicalStationCargoCommand, SecurePhysicalServiceCutCommand,
                 })
        {
            // Makes each bound control call its gate again and enable or disable itself.
            command.NotifyCanExecuteChanged();
        }
    }
}
