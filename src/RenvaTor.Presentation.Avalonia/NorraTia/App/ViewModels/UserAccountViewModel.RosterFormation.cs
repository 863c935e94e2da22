/*
 * Adds the roster and formation part of the account view model: adopting an inventory locomotive
 * onto an output connection, choosing the block end a placed train faces and its commanded
 * direction, and editing and saving a train's car list through IPhysicalFormationClient.
 * InitializeRosterFormationCommands builds the commands, and their can-execute predicates read the
 * selection fields each time they are queried. Setters and the Notify methods raise the property
 * and can-execute changes that keep the bound views current. The car list is a draft keyed by
 * train id and revision. NotifyPhysicalFormationEditor reloads it whenever the shown makeup
 * changes, any edit clears the measured length and its confirmation, and saving needs both again.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalRosterView and PhysicalFormationView bind beyond .Startup, .Physical and
/// .Formation: the adoption of an inventory locomotive onto an output connection, the facing and
/// commanded direction of a reported placement, and the car-list editor of a placed train with
/// its save through the formation client.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The adopt and place commands pass these paths as the first argument to
    /// BeginPhysicalStartupAsync; the other arguments they pass are the same.
    /// </summary>
    private const string AdoptLocomotivePath = "/api/v1/organization-files/physical-startup/adopt-locomotive";
    private const string PlaceTrainPath = "/api/v1/organization-files/physical-startup/place-train";

    // ---- Locomotives and physical placement ----

    private PhysicalStartupLocomotive? physicalLocomotive;
    /// <summary>
    /// Both selections are looked up again by Id in NotifyPhysicalRosterForm after each startup
    /// change.
    /// </summary>
    private PhysicalStartupConnection? physicalLocomotiveOutput;
    /// <summary>
    /// Remembers the train whose stored commanded direction was last loaded, so
    /// OnPhysicalRosterTrainChosen can tell another train from a refreshed row of the same one.
    /// </summary>
    private Guid? physicalRosterTrainId;

    /// <summary>
    /// The commands are assigned in InitializeRosterFormationCommands and are null until then,
    /// which is why the setters call them with the ?. operator.
    /// </summary>
    public IAsyncRelayCommand AdoptPhysicalLocomotiveCommand { get; private set; } = null!;
    public IAsyncRelayCommand PlacePhysicalTrainCommand { get; private set; } = null!;
    public IAsyncRelayCommand ReadTrainPhysicalFacingCommand { get; private set; } = null!;

    /// <summary>
    /// Example: a roster of 5 locomotives with 3 available, 2 trains and 4 connections gives "3 of
    /// 5 inventory locomotives can be adopted · 2 registered trains · 4 output connections".
    /// </summary>
    public string PhysicalStartupDescription => ShownPhysicalStartup is not { } startup
        ? "Prepare the physical layout to adopt inventory locomotives and report where each train stands."
        : startup.Roster.Count(row => row.Available) + " of " + startup.Roster.Length + " inventory locomotives can be adopted · "
            + startup.Trains.Length + " registered trains · " + startup.Connections.Length + " output connections";

    /// <summary>The inventory locomotives the current startup reports.</summary>
    public ImmutableArray<PhysicalStartupLocomotive> PhysicalLocomotives => ShownPhysicalStartup?.Roster ?? [];

    /// <summary>The physical output connections the current startup reports.</summary>
    public ImmutableArray<PhysicalStartupConnection> PhysicalOutputs => ShownPhysicalStartup?.Connections ?? [];

    public PhysicalStartupLocomotive? PhysicalLocomotive
    {
        get => physicalLocomotive;
        set
        {
            // Changes are ignored while stopping, and SetProperty returns false for an equal
            // value, so neither case raises the summary or can-execute updates.
            if (IsStopping || !SetProperty(ref physicalLocomotive, value))
            {
                return;
            }
            OnPropertyChanged(nameof(PhysicalLocomotiveSummary));
            AdoptPhysicalLocomotiveCommand?.NotifyCanExecuteChanged();
        }
    }

    public PhysicalStartupConnection? PhysicalLocomotiveOutput
    {
        get => physicalLocomotiveOutput;
        set
        {
            // Same guard as the locomotive setter; only the adopt command depends on the chosen
            // output.
            if (IsStopping || !SetProperty(ref physicalLocomotiveOutput, value))
            {
                return;
            }
            AdoptPhysicalLocomotiveCommand?.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Blank road parts are dropped before joining, so RoadName "Road", an empty RoadNumber and DCC
    /// address 3 give "Road · DCC address 3" with no double space; an unavailable locomotive adds
    /// its reason text or a fixed fallback.
    /// </summary>
    public string PhysicalLocomotiveSummary => physicalLocomotive is not { } locomotive
        ? ""
        : string.Join(" ", new[] { locomotive.RoadName, locomotive.RoadNumber }.Where(text => !string.IsNullOrWhiteSpace(text)))
            + " · DCC address " + locomotive.DccAddress.ToString(CultureInfo.InvariantCulture)
            + (locomotive.Available ? "" : " · " + (PhysicalStartupReason(locomotive.Reason) is { Length: > 0 } why ? why : "not available for adoption"));

    /// <summary>A locomotive may be adopted once, onto a reported output, while this view's startup owns the runtime.</summary>
    public bool CanAdoptPhysicalLocomotive =>
        CanChangePhysicalRoster && physicalLocomotive is { Available: true } locomotive && physicalLocomotiveOutput is not null
        && !PhysicalTrains.Any(row => row?.TrainId == locomotive.Id);

    /// <summary>
    /// Each step of the sentence falls back separately: a block id the layout no longer lists still
    /// yields a sentence, and an output connection that is not found is simply left out.
    /// </summary>
    public string PhysicalTrainReportedPlacement => physicalTrain is not { } train
        ? "Choose a registered train to see its reported placement."
        : train.CurrentBlockId is not { } blockId
            ? train.Name + " has no reported placement yet."
            : train.Name + " is reported in " + (PhysicalBlocks.FirstOrDefault(row => row.Id == blockId)?.Name ?? "a block this layout no longer lists")
                + (PhysicalOutputs.FirstOrDefault(row => row.Id == train.OutputConnectionId) is { } output ? " · output " + output.Name : "")
                + (train.ForwardCommanded ? " · forward commanded" : " · reverse commanded");

    /// <summary>
    /// Empty until a read of the chosen block's ends has produced choices.
    /// </summary>
    public IReadOnlyList<BlockEndOption> PhysicalFacingEndOptions => physicalFacingChoices?.Options ?? Array.Empty<BlockEndOption>();

    /// <summary>The block end the front of the locomotive faces; choosing one sets the facing the placement sends.</summary>
    public BlockEndOption? PhysicalFacingEnd
    {
        get => physicalFacingEnd;
        set
        {
            // Compared with Equals instead of SetProperty because NotifyPhysicalRosterState below
            // raises the changes.
            if (IsStopping || Equals(physicalFacingEnd, value))
            {
                return;
            }
            physicalFacingEnd = value;
            // Clearing the end keeps the facing direction already held; only a chosen end
            // overwrites it.
            if (value is not null)
            {
                physicalFacingForward = value.FacingTowardBlockEnd;
            }
            NotifyPhysicalRosterState();
        }
    }

    /// <summary>
    /// Checked in order: no block, then a refusal from the ends read, then a read still running,
    /// then the chosen end's refusal or facing sentence, then the read's unavailable text or hint.
    /// </summary>
    public string PhysicalFacingDescription =>
        physicalBlock is null ? "Choose the actual starting block to read its ends."
        : physicalEndsRefusal is { } refusal ? refusal
        : physicalFacingChoices is not { } choices ? "Reading the ends of this block..."
        : physicalFacingEnd is { } end ? end.Refusal ?? BlockEndLabels.FacingSentence(end)
        : choices.Unavailable ?? choices.Hint ?? "Choose the end of the block the front of the locomotive faces.";

    /// <summary>
    /// Reading ends needs a client that implements ITrainPlacementClient in addition to the roster
    /// being changeable.
    /// </summary>
    public bool CanReadPhysicalFacing => CanChangePhysicalRoster && physicalBlock is not null && client is ITrainPlacementClient;

    /// <summary>
    /// OnPhysicalRosterTrainChosen writes the backing field directly and raises this property's
    /// change itself.
    /// </summary>
    public bool PhysicalForwardCommanded
    {
        get => physicalForwardCommanded;
        set => SetProperty(ref physicalForwardCommanded, value);
    }

    /// <summary>
    /// The can-execute lambdas re-read the properties on each query, but the views learn of a
    /// change only through NotifyCanExecuteChanged calls.
    /// </summary>
    private void InitializeRosterFormationCommands()
    {
        AdoptPhysicalLocomotiveCommand = new AsyncRelayCommand(AdoptPhysicalLocomotiveAsync, () => CanAdoptPhysicalLocomotive);
        PlacePhysicalTrainCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync(PlaceTrainPath, null, null, false), () => CanPlacePhysicalTrain);
        ReadTrainPhysicalFacingCommand = new AsyncRelayCommand(ReadPhysicalEndsAsync, () => CanReadPhysicalFacing);
        AddPhysicalFormationCarCommand = new RelayCommand(() => EditPhysicalFormation("add"), () => CanAddPhysicalFormationCar);
        RemovePhysicalFormationCarCommand = new RelayCommand(() => EditPhysicalFormation("remove"), () => CanRemovePhysicalFormationCar);
        MovePhysicalFormationCarUpCommand = new RelayCommand(() => EditPhysicalFormation("up"), () => CanMovePhysicalFormationCarUp);
        MovePhysicalFormationCarDownCommand = new RelayCommand(() => EditPhysicalFormation("down"), () => CanMovePhysicalFormationCarDown);
        SavePhysicalFormationCommand = new AsyncRelayCommand(SavePhysicalFormationAsync, () => CanSavePhysicalFormation);
    }

    /// <summary>Adopts the chosen locomotive onto the chosen output and selects the train it becomes.</summary>
    private async Task AdoptPhysicalLocomotiveAsync()
    {
        // The locomotive is captured before the await, so the train chosen afterwards is the one
        // adopted even if the selection changes meanwhile.
        if (physicalLocomotive is not { } locomotive)
        {
            return;
        }
        PhysicalStartupResult result = await BeginPhysicalStartupAsync(AdoptLocomotivePath, null, null, false);
        // Nothing is selected after a failed adoption or once the view is stopping.
        if (result.Success && !IsStopping)
        {
            // The adopted stock's id is the new train's id.
            PhysicalTrain = PhysicalTrains.FirstOrDefault(row => row?.TrainId == locomotive.Id);
        }
    }

    /// <summary>
    /// Another train brings its stored commanded direction into the form; a fresh row of the same
    /// train leaves the operator's choice as it is.
    /// </summary>
    private void OnPhysicalRosterTrainChosen(PhysicalStartupTrain? train)
    {
        // Ids are compared, not rows, so a refreshed row object of the same train keeps the
        // operator's direction; with no train the direction resets to forward.
        if (train?.TrainId != physicalRosterTrainId)
        {
            physicalRosterTrainId = train?.TrainId;
            physicalForwardCommanded = train?.ForwardCommanded ?? true;
            OnPropertyChanged(nameof(PhysicalForwardCommanded));
        }
        // The placement text and the place command are refreshed on every choice, including a
        // refreshed row of the same train.
        OnPropertyChanged(nameof(PhysicalTrainReportedPlacement));
        PlacePhysicalTrainCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>A newly chosen block drops the ends of the last one and reads its own.</summary>
    private void OnPhysicalRosterBlockChosen()
    {
        // The read is started and not awaited; ReadPhysicalEndsAsync clears the old ends before
        // returning.
        _ = ReadPhysicalEndsAsync();
    }

    /// <summary>Reads the ends of the chosen block again; an older read still running is dropped by generation.</summary>
    private Task ReadPhysicalEndsAsync()
    {
        // The pre-increment gives each call its own number, which PublishPhysicalEndsAsync
        // receives; the old choices, refusal and chosen end are cleared first so a stale end is
        // never shown while the new read runs.
        long generation = ++physicalEndsGeneration;
        physicalFacingChoices = null;
        physicalEndsRefusal = null;
        physicalFacingEnd = null;
        NotifyPhysicalRosterState();
        // No read runs without a chosen block or once stopping; the returned task then completes
        // at once and the cleared state stays.
        return physicalBlock is { } block && !IsStopping ? PublishPhysicalEndsAsync(block.Id, generation) : Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the chosen locomotive and output while the startup still reports them, and announces
    /// the placement form and the formation editor after a startup change.
    /// </summary>
    private void NotifyPhysicalRosterForm()
    {
        // Going through the setters raises the summary and can-execute updates when the refreshed
        // lists no longer hold the same object.
        PhysicalLocomotive = physicalLocomotive is { } locomotive ? PhysicalLocomotives.FirstOrDefault(row => row.Id == locomotive.Id) : null;
        PhysicalLocomotiveOutput = physicalLocomotiveOutput is { } output ? PhysicalOutputs.FirstOrDefault(row => row.Id == output.Id) : null;
        // Every listed property is computed from the startup or the placement fields, so all of
        // them are announced after a change.
        foreach (string property in new[]
                 {
                     nameof(PhysicalStartupDescription), nameof(PhysicalLocomotives), nameof(PhysicalOutputs),
                     nameof(PhysicalLocomotiveSummary), nameof(CanAdoptPhysicalLocomotive), nameof(PhysicalTrainReportedPlacement),
                     nameof(PhysicalFacingEndOptions), nameof(PhysicalFacingEnd), nameof(PhysicalFacingDescription),
                     nameof(CanReadPhysicalFacing), nameof(PhysicalForwardCommanded),
                 })
        {
            OnPropertyChanged(property);
        }
        AdoptPhysicalLocomotiveCommand?.NotifyCanExecuteChanged();
        PlacePhysicalTrainCommand?.NotifyCanExecuteChanged();
        ReadTrainPhysicalFacingCommand?.NotifyCanExecuteChanged();
        NotifyPhysicalFormationCommands();
    }

    // ---- Car-list editor of a placed train's formation ----

    private Guid? physicalFormationDraftTrain;
    /// <summary>
    /// These two record which train and revision the car list was taken from;
    /// CanEditPhysicalFormation compares them with the shown makeup.
    /// </summary>
    private long physicalFormationDraftRevision;
    private SimulationConductorEquipment? selectedPhysicalFormationCar;
    /// <summary>
    /// Kept as raw text bound to the view; PhysicalFormationLength parses it when a save is
    /// checked.
    /// </summary>
    private string physicalFormationLengthText = "";
    private bool physicalFormationConfirmed;

    /// <summary>The train's non-powered cars, front to rear, as they will be saved.</summary>
    public ObservableCollection<SimulationConductorEquipment> PhysicalFormationCars { get; } = [];

    public SimulationConductorEquipment? SelectedPhysicalFormationCar
    {
        get => selectedPhysicalFormationCar;
        set
        {
            if (SetProperty(ref selectedPhysicalFormationCar, value))
            {
                NotifyPhysicalFormationCommands();
            }
        }
    }

    /// <summary>The measured whole-train length in millimetres; a new value clears the confirmation.</summary>
    public string PhysicalFormationLengthText
    {
        get => physicalFormationLengthText;
        set
        {
            // A null from the view is stored as an empty string.
            if (!SetProperty(ref physicalFormationLengthText, value ?? ""))
            {
                return;
            }
            physicalFormationConfirmed = false;
            NotifyPhysicalFormationCommands();
        }
    }

    public bool IsPhysicalFormationConfirmed
    {
        get => physicalFormationConfirmed;
        set
        {
            if (SetProperty(ref physicalFormationConfirmed, value))
            {
                NotifyPhysicalFormationCommands();
            }
        }
    }

    /// <summary>
    /// Holds status and error text for the formation editor; EditPhysicalFormation,
    /// SavePhysicalFormationAsync and NotifyPhysicalFormationEditor set it.
    /// </summary>
    public string PhysicalFormationMessage { get => field; private set => SetProperty(ref field, value); } = string.Empty;

    /// <summary>What the chosen stock row means for this train: where it stands or why it cannot be added.</summary>
    public string PhysicalFormationStockMessage =>
        physicalFormation is not { } shown ? "Choose a train and refresh its makeup to list the cars."
        : SelectedPhysicalFormationStock is not { } stock
            ? shown.TotalStock == 0 ? "No non-powered car matches." : shown.TotalStock.ToString(CultureInfo.InvariantCulture) + " matching cars."
        : stock.DetachedCutId is not null ? "This car stands in a detached cut on the track, so it cannot be added here."
        : stock.AssignedTrainId is { } assigned && assigned != shown.TrainId
            ? "This car is assigned to " + (PhysicalTrains.FirstOrDefault(row => row?.TrainId == assigned)?.Name ?? "another train") + "."
        : PhysicalFormationCars.Any(row => row.RollingStockId == stock.Equipment.RollingStockId) ? "This car is already in the train."
        : stock.KnownLengthMm is { } length ? "Source length " + length.ToString("0.##", CultureInfo.InvariantCulture) + " mm."
        : "Source length unknown.";

    /// <summary>
    /// The car list may change while the shown makeup is editable, belongs to the chosen train and
    /// is the one the list was taken from.
    /// </summary>
    public bool CanEditPhysicalFormation =>
        MayReadPhysicalFormation && physicalFormationHost == observation.RuntimeInstanceId
        && physicalFormation is { CanEdit: true } shown && shown.TrainId == PhysicalFormationTrain?.TrainId
        && physicalFormationDraftTrain == shown.TrainId && physicalFormationDraftRevision == shown.Revision;

    /// <summary>
    /// The stock must still be in the current stock list, not in a detached cut, unassigned or
    /// assigned to this train, and not already listed; cars plus the makeup's locomotives must stay
    /// under 512, so 510 cars with 2 locomotives refuses another.
    /// </summary>
    private bool CanAddPhysicalFormationCar =>
        CanEditPhysicalFormation && SelectedPhysicalFormationStock is { } stock && PhysicalFormationStock.Contains(stock)
        && stock.DetachedCutId is null && (stock.AssignedTrainId is null || stock.AssignedTrainId == physicalFormation!.TrainId)
        && !PhysicalFormationCars.Any(row => row.RollingStockId == stock.Equipment.RollingStockId)
        && PhysicalFormationCars.Count + physicalFormation!.Members.Count(row => row.IsLocomotive) < 512;

    /// <summary>
    /// Contains rejects a selection that is no longer in the list.
    /// </summary>
    private bool CanRemovePhysicalFormationCar =>
        CanEditPhysicalFormation && selectedPhysicalFormationCar is not null && PhysicalFormationCars.Contains(selectedPhysicalFormationCar);

    /// <summary>
    /// Example: in a list of 3 cars the first cannot move up and the last cannot move down.
    /// </summary>
    private bool CanMovePhysicalFormationCarUp =>
        CanRemovePhysicalFormationCar && PhysicalFormationCars.IndexOf(selectedPhysicalFormationCar!) > 0;

    private bool CanMovePhysicalFormationCarDown =>
        CanRemovePhysicalFormationCar && PhysicalFormationCars.IndexOf(selectedPhysicalFormationCar!) < PhysicalFormationCars.Count - 1;

    /// <summary>
    /// Saving needs the confirmation box set and a length that parses within range.
    /// </summary>
    private bool CanSavePhysicalFormation => CanEditPhysicalFormation && physicalFormationConfirmed && PhysicalFormationLength() is not null;

    public IRelayCommand AddPhysicalFormationCarCommand { get; private set; } = null!;
    public IRelayCommand RemovePhysicalFormationCarCommand { get; private set; } = null!;
    public IRelayCommand MovePhysicalFormationCarUpCommand { get; private set; } = null!;
    public IRelayCommand MovePhysicalFormationCarDownCommand { get; private set; } = null!;
    public IAsyncRelayCommand SavePhysicalFormationCommand { get; private set; } = null!;

    /// <summary>
    /// Parsed with the invariant culture: "250.5" gives 250.5, while "0", "-3" and "NaN" give null,
    /// the last because it parses but is not finite; the accepted range is above 0 up to 1,000,000
    /// mm.
    /// </summary>
    private double? PhysicalFormationLength() =>
        double.TryParse(physicalFormationLengthText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double length)
        && double.IsFinite(length) && length is > 0 and <= 1_000_000
            ? length
            : null;

    /// <summary>Adds the chosen stock car at the rear, or removes or moves the chosen car; the measured length no longer holds.</summary>
    private void EditPhysicalFormation(string action)
    {
        // The predicates are checked again because the command may run after the state changed; an
        // unknown action maps to true and does nothing.
        if (action switch
            {
                "add" => !CanAddPhysicalFormationCar, "remove" => !CanRemovePhysicalFormationCar,
                "up" => !CanMovePhysicalFormationCarUp, "down" => !CanMovePhysicalFormationCarDown, _ => true,
            })
        {
            return;
        }
        if (action == "add")
        {
            // A new car goes to the rear and becomes the selection.
            PhysicalFormationCars.Add(SelectedPhysicalFormationStock!.Equipment);
            selectedPhysicalFormationCar = PhysicalFormationCars[^1];
        }
        else
        {
            SimulationConductorEquipment selected = selectedPhysicalFormationCar!;
            int index = PhysicalFormationCars.IndexOf(selected);
            if (action == "remove")
            {
                PhysicalFormationCars.RemoveAt(index);
                // The car now at the same index is selected, or the new last one: removing index 2
                // of 3 selects index 1, and removing the only car asks for index -1, which
                // ElementAtOrDefault answers with null.
                selectedPhysicalFormationCar = PhysicalFormationCars.ElementAtOrDefault(Math.Min(index, PhysicalFormationCars.Count - 1));
            }
            else
            {
                // The selection is the same object after a move, so it follows the car.
                PhysicalFormationCars.Move(index, index + (action == "up" ? -1 : 1));
            }
        }
        // The selection field was set directly above, so its change is raised here.
        OnPropertyChanged(nameof(SelectedPhysicalFormationCar));
        // Any change of order or content voids the measured length, so the text and its
        // confirmation are cleared and saving stays disabled until a new measurement is confirmed.
        physicalFormationLengthText = "";
        physicalFormationConfirmed = false;
        PhysicalFormationMessage = "Car order changed. Measure the whole coupled train and confirm its length before saving.";
        NotifyPhysicalFormationCommands();
    }

    /// <summary>Saves the car list and the measured length against the revision the list was taken from.</summary>
    private async Task SavePhysicalFormationAsync()
    {
        // Each condition is checked again at run time; a missing formation client, control scope,
        // shown makeup or valid length ends the save silently.
        if (!CanSavePhysicalFormation || client is not IPhysicalFormationClient formationClient || ControlScope() is not { } scope
            || physicalFormation is not { } shown || PhysicalFormationLength() is not { } length)
        {
            return;
        }
        // The request carries the draft revision; CanEditPhysicalFormation has already required it
        // to equal the shown revision, and the car ids go in list order, front to rear.
        var intent = new PhysicalFormationRequest(scope, shown.TrainId, shown.Page, shown.Search,
            new SimulationFormationRequest(physicalFormationDraftRevision,
                PhysicalFormationCars.Select(row => row.RollingStockId).ToImmutableArray(), length, shown.Page, shown.Search));
        // The runtime id is captured before the exchange and passed with it instead of being read
        // after the await.
        Guid? host = observation.RuntimeInstanceId;
        physicalFormationBusy = true;
        PhysicalFormationMessage = "Saving the car order and measured length...";
        NotifyPhysicalFormationCommands();
        // A null from the exchange ends the save here without changing the message.
        if (await ExchangePhysicalFormationAsync(() => formationClient.SavePhysicalFormationAsync(intent, stop.Token),
                intent, PhysicalFormationProtocol.SavePath, shown, host) is not { } result)
        {
            return;
        }
        if (result.Success && result.Formation is { } formation)
        {
            // The saved revision differs from the list's, so the next notification takes the
            // list again from the saved members.
            ShowPhysicalFormationPage(formation, host);
        }
        // A failure shows the reason ControlReason derives from the error message.
        PhysicalFormationMessage = result.Success ? "Train makeup saved." : ControlReason(result.ErrorMessage);
        UpdatePhysicalFormationBounds();
    }

    /// <summary>
    /// Takes the car list from the shown makeup when it is of another train or revision than the
    /// list, drops it with the makeup, and announces the editor.
    /// </summary>
    private void NotifyPhysicalFormationEditor()
    {
        // Without a shown makeup the draft is cleared only if one exists, so repeated
        // notifications do nothing.
        if (physicalFormation is not { } shown)
        {
            if (physicalFormationDraftTrain is not null)
            {
                PhysicalFormationCars.Clear();
                selectedPhysicalFormationCar = null;
                physicalFormationLengthText = "";
                physicalFormationConfirmed = false;
                physicalFormationDraftTrain = null;
                physicalFormationDraftRevision = 0;
                PhysicalFormationMessage = string.Empty;
            }
        }
        else if (physicalFormationDraftTrain != shown.TrainId || physicalFormationDraftRevision != shown.Revision)
        {
            // Only non-powered members enter the list; locomotives are counted separately by the
            // add limit.
            PhysicalFormationCars.Clear();
            foreach (SimulationConductorEquipment car in shown.Members.Where(row => !row.IsLocomotive))
            {
                PhysicalFormationCars.Add(car);
            }
            selectedPhysicalFormationCar = PhysicalFormationCars.FirstOrDefault();
            // The saved length is shown with up to two decimals, so 1234.567 becomes "1234.57",
            // and the confirmation is reset so it must be given again.
            physicalFormationLengthText = shown.LengthMm is { } saved ? saved.ToString("0.##", CultureInfo.InvariantCulture) : "";
            physicalFormationConfirmed = false;
            physicalFormationDraftTrain = shown.TrainId;
            physicalFormationDraftRevision = shown.Revision;
        }
        // Another train cannot be chosen while a save is running or without a startup.
        CanSelectPhysicalFormationTrain = HasPhysicalStartup && !physicalFormationBusy;
        // The fields above were set directly, so their properties are announced here.
        foreach (string property in new[]
                 {
                     nameof(SelectedPhysicalFormationCar), nameof(PhysicalFormationLengthText), nameof(IsPhysicalFormationConfirmed),
                     nameof(PhysicalFormationStockMessage), nameof(CanEditPhysicalFormation),
                 })
        {
            OnPropertyChanged(property);
        }
        AddPhysicalFormationCarCommand?.NotifyCanExecuteChanged();
        RemovePhysicalFormationCarCommand?.NotifyCanExecuteChanged();
        MovePhysicalFormationCarUpCommand?.NotifyCanExecuteChanged();
        MovePhysicalFormationCarDownCommand?.NotifyCanExecuteChanged();
        SavePhysicalFormationCommand?.NotifyCanExecuteChanged();
    }
}
