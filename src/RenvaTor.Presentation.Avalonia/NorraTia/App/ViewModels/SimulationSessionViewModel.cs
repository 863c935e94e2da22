/*
 * Holds the state behind one simulation session screen as an observable, asynchronously disposable
 * view model. Most fields are per-desk drafts, selections and status messages, covering
 * passengers, baggage, cargo, freight, crews, mechanics, hostlers, yardmasters, formation,
 * inspection, industry, track work and diagrams. The episode section gates era changes on CanStart
 * and derives its summary and briefing from the current session snapshot's Episode. It also
 * exposes a refresh command that sends a "refresh-episode" request through SendAsync.
 * InitializeEpisodeCommands must run before NotifyEpisode, which must then be called whenever the
 * session or its episode changes so bindings re-read the derived text.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>A portable simulation session: one authoritative dispatcher and desks.</summary>
public sealed partial class SimulationSessionViewModel
    : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Backing value for EpisodeEra; it changes only through that setter, and only while CanStart
    /// is true.
    /// </summary>
    private EpisodeEraChoice episodeEra;
    private readonly ISimulationSessionClient client;
    private readonly Action? openPhysicalSession;
    /// <summary>
    /// Readonly, so one cancellation source is held for this instance's whole life; its token
    /// cannot be swapped for a fresh one later.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// A private, readonly object instance that nothing outside this class can reach, which makes
    /// it usable as a lock target.
    /// </summary>
    private readonly object notificationGate = new();
    /// <summary>
    /// The task fields start as Task.CompletedTask, so awaiting one before any work was stored
    /// finishes at once instead of waiting or throwing.
    /// </summary>
    private Task? notification = Task.CompletedTask;
    private bool notificationRequested;
    private bool notificationRunning;
    private Task? polling = Task.CompletedTask;
    private Task? read = Task.CompletedTask;
    private Task? queuedStop = Task.CompletedTask;
    /// <summary>
    /// Unlike the task fields above, this one starts null rather than completed, so a null value is
    /// distinguishable from a finished disposal.
    /// </summary>
    private Task? disposal;
    private long commandEpoch;
    private bool departing;
    private bool stopWaiting;
    /// <summary>
    /// Null until a snapshot is assigned; the episode members read it through "?.", so a null
    /// session yields a null episode rather than an exception.
    /// </summary>
    private SimulationSessionSnapshot? session;
    private SimulationTrainViewModel? selectedTrain;
    private SimulationPlacementEdge? selectedEdge;
    private decimal? placementOffset;
    private decimal? trainLength;
    private bool lengthEdited;
    private bool placementForward;
    private string message;

    public const string SupportAddress = "support@dispatchoffice.example";

    private const string ConsistFix =
        "Open it in the roster to fix its members, or remove it.";

    /// <summary>
    /// Returns the shared EpisodeEraChoice.Choices array itself on every read, not a copy.
    /// </summary>
    public EpisodeEraChoice[] EpisodeEras => EpisodeEraChoice.Choices;

    /// <summary>
    /// Writes are ignored while CanStart is false: episodeEra keeps its old value and no
    /// PropertyChanged is raised for the rejected value.
    /// </summary>
    public EpisodeEraChoice EpisodeEra
    {
        get => episodeEra;
        set
        {
            // SetProperty raises PropertyChanged only when the new value differs from the stored
            // one, and its bool result is discarded because no follow-up depends on it.
            if (CanStart) _ = SetProperty(ref episodeEra, value);
        }
    }

    /// <summary>
    /// Recomputed on every read with no caching, so bindings see a new summary only after
    /// NotifyEpisode raises the change.
    /// </summary>
    public string EpisodeSummary =>
        EpisodePresentation.Summary(session?.Episode);

    /// <summary>
    /// Like EpisodeSummary, this passes a possibly null episode straight to EpisodePresentation and
    /// is refreshed only through NotifyEpisode.
    /// </summary>
    public string EpisodeBriefing =>
        EpisodePresentation.Briefing(session?.Episode);

    /// <summary>
    /// Starts as null! and is assigned by InitializeEpisodeCommands; calling NotifyEpisode before
    /// that would dereference null and throw NullReferenceException.
    /// </summary>
    public IAsyncRelayCommand RefreshEpisodeCommand { get; private set; } = null!;

    /// <summary>
    /// The command's can-execute check needs both CanSave and a non-null session episode. With
    /// default options, AsyncRelayCommand also reports not executable while a previous send is
    /// still running.
    /// </summary>
    private void InitializeEpisodeCommands() =>
        RefreshEpisodeCommand = new AsyncRelayCommand(
            () => SendAsync("refresh-episode"),
            () => CanSave && session?.Episode is not null);

    /// <summary>
    /// None of these values raises change notifications on its own, so both texts and the command's
    /// can-execute state are re-announced together here.
    /// </summary>
    private void NotifyEpisode()
    {
        OnPropertyChanged(nameof(EpisodeSummary));
        OnPropertyChanged(nameof(EpisodeBriefing));
        // The command captures CanSave and session in a lambda, so its enabled state updates only
        // when this re-query is raised.
        RefreshEpisodeCommand.NotifyCanExecuteChanged();
    }

    public const double TryItRequestedSpeed = 30d;

    private Task? tryItWork = Task.CompletedTask;
    private SimulationFirstTrainReport? tryItReport;
    private string? tryItMessage = "";

    private decimal? simulatedVisibleDistance;

    private SimulationRecoverySnapshot? recovery;
    private bool recoveryRequired;
    private string? recoveryMessage;
    private SimulationRouteObservation? selectedRoute;
    private SimulationTurnoutObservation? selectedTurnout;
    private SimulationSignalObservation? selectedSignal;
    private SimulationTrainViewModel? routeTrain;
    private string? dispatchMessage;
    private bool reconcilingDispatch;
    private bool reconcilingManualSwitches;
    private bool manualSwitchRequestChosen;
    private string? manualSwitchScope;
    private SimulationManualSwitchRequestChoice? manualSwitchRequest;
    private SimulationManualSwitchActorChoice? manualSwitchActor;
    private string? manualSwitchPosition;
    private string? manualSwitchEvidence = "";
    private string? manualSwitchMessage;

    /// <summary>
    /// A custom DateTime pattern: four-digit year, month and day joined by hyphens, then 24-hour
    /// hours ("HH", not the 12-hour "hh"), minutes and seconds.
    /// </summary>
    private const string RailroadTimeFormat = "yyyy-MM-dd HH:mm:ss";
    private string? requestedClockTime;
    /// <summary>
    /// Null means no ratio has been entered; a decimal is used so typed values are held without
    /// binary rounding.
    /// </summary>
    private decimal? requestedClockRatio;
    private bool clockFieldsInitialized;
    private string? clockMessage;

    private SimulationScheduleObservation? selectedSchedule;
    private SimulationTrainViewModel? scheduleTrain;
    private double scheduleSpeed;
    private string? scheduleMessage;

    private bool? operatingSession;
    private SimulationEngineerJobObservation? selectedEngineerJob;
    private SimulationEngineerJobChoice? selectedEngineerJobChoice;
    private Guid? trainSheetJobId;
    /// <summary>
    /// Initialised to Empty rather than left as default, because a default ImmutableArray throws on
    /// Length or enumeration while Empty behaves as a zero-length array.
    /// </summary>
    private ImmutableArray<SimulationEngineerJobEvent> trainSheetEvents = ImmutableArray<SimulationEngineerJobEvent>.Empty;
    private SimulationScheduleObservation? engineerItinerary;
    private SimulationTrainViewModel? engineerTrain;
    /// <summary>
    /// Keyed by Guid, one draft string per key; the field is readonly, but the dictionary's
    /// contents change freely, and each key can hold only one draft.
    /// </summary>
    private readonly Dictionary<Guid, string> engineerNoteDrafts = new();
    /// <summary>
    /// Optional delegate that takes a string and a cancellation token and returns a string
    /// asynchronously; it may be null, so callers must check it before invoking.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>>? savePdfPicker;
    private Task? paperworkWork = Task.CompletedTask;
    private bool paperworkBusy;
    private Guid? paperworkNoticeJobId;
    private string? crewPaperworkMessage;

    private SimulationDispatcherChoice? selectedDispatcher;
    private string? dispatcherStaffingMessage;
    private SimulationDispatcherRequestChoice? selectedDispatcherRequest;
    private Guid? acknowledgedDispatcherRequestId;
    /// <summary>
    /// Request and reply drafts are kept in separate Guid-keyed dictionaries, so a request draft
    /// and a reply draft with the same Guid do not overwrite each other.
    /// </summary>
    private readonly Dictionary<Guid, string> dispatcherRequestDrafts = new();
    private readonly Dictionary<Guid, string> dispatcherReplyDrafts = new();
    private string? dispatcherDeskMessage;

    /// <summary>
    /// One station passenger group per Guid key; storing a group under an existing key replaces the
    /// earlier group.
    /// </summary>
    private readonly Dictionary<Guid, SimulationStationPassengerGroup> stationPassengerDraft = new();
    /// <summary>
    /// A nullable tuple: null means no scope is recorded, and two scopes compare equal only when
    /// both Guid components match.
    /// </summary>
    private (Guid, Guid)? stationPassengerScope;
    /// <summary>
    /// Both components are themselves nullable, so (null, null) is a recorded owner that differs
    /// from the whole field being null.
    /// </summary>
    private (Guid?, int?)? stationPassengerDraftOwner;
    private long? stationPassengerDraftSequence;
    private bool notifyingStationPassenger;
    private bool stationPassengerDirty;
    private SimulationConductorStop? stationPassengerStop;
    private SimulationInspectionChoice? stationPassengerGroup;
    private string? stationPassengerRole;
    private string? stationPassengerNotes = "";
    private string? stationPassengerMessage;
    private decimal? stationPassengerCount;

    /// <summary>
    /// Three Guids make up this scope, one more than the two-Guid scopes used by the other desks.
    /// </summary>
    private (Guid, Guid, Guid)? passengerTicketScope;
    private readonly Dictionary<Guid, string> passengerTicketCollectionDrafts = new();
    private SimulationInspectionChoice? passengerTicketGroup;
    private bool notifyingPassengerTickets;
    private decimal? passengerTicketFare;
    private decimal? passengerTicketYear;
    private decimal? passengerTicketReportedTotal;
    private string? passengerTicketCurrency = "";
    private string? passengerTicketBasis = "";
    private string? passengerTicketReconciliationNote = "";
    private string? passengerTicketMessage;

    /// <summary>
    /// Readonly lists whose contents are edited in place; the list references stay the same for the
    /// view model's lifetime.
    /// </summary>
    private readonly List<SimulationPassengerCapacity> passengerCapacityDraft = new();
    private readonly List<SimulationPassengerGroup> passengerGroupDraft = new();
    private (Guid, Guid)? passengerScope;
    private bool passengerDirty;
    private bool notifyingPassenger;
    private SimulationInspectionChoice? passengerUnit;
    private SimulationInspectionChoice? passengerCapacityRow;
    private SimulationInspectionChoice? passengerDraftGroup;
    private SimulationInspectionChoice? passengerGroup;
    private SimulationConductorStop? passengerBoardStop;
    private SimulationConductorStop? passengerAlightStop;
    private decimal? passengerSeats;
    private decimal? passengerCount;
    private string? passengerName = "";
    private string? passengerMessage;

    private (Guid, Guid)? baggageScope;
    private readonly List<SimulationBaggageCapacity> baggageCapacityDraft = new();
    private SimulationInspectionChoice? baggageCapacityUnit;
    private SimulationInspectionChoice? baggageCapacityRow;
    private SimulationInspectionChoice? baggageTicket;
    private SimulationInspectionChoice? baggageCheck;
    private SimulationInspectionChoice? baggageUnit;
    private decimal? baggageMaximumPieces;
    private decimal? baggagePieces;
    private string? baggageCheckNumber = "";
    private string? baggageDescription = "";
    private string? baggageEvidence = "";
    private string? baggagePresentedCheckNumber = "";
    private string? baggageMessage;
    private bool notifyingBaggage;

    private (Guid, Guid)? cargoScope;
    private readonly List<SimulationStationCargoCapacity> cargoCapacityDraft = new();
    private readonly List<SimulationStationCargoConsignment> cargoConsignmentDraft = new();
    private bool notifyingCargo;
    private SimulationInspectionChoice? cargoCapacityUnit;
    private SimulationInspectionChoice? cargoCapacityRow;
    private SimulationInspectionChoice? cargoDraftRow;
    private SimulationInspectionChoice? cargoItem;
    private SimulationInspectionChoice? cargoUnit;
    private SimulationInspectionChoice? serviceCut;
    private SimulationConductorStop? cargoOrigin;
    private SimulationConductorStop? cargoDestination;
    private string? cargoKind;
    private string? cargoUnitLabel;
    private decimal? cargoMaximumPieces;
    private decimal? cargoPieces;
    private decimal? cargoHandledPieces;
    private string? cargoReference = "";
    private string? cargoSender = "";
    private string? cargoRecipient = "";
    private string? cargoDescription = "";
    private string? cargoEvidence = "";
    private string? cargoPresentedReference = "";
    private string? cargoPresentedRecipient = "";
    private string? cargoMessage;

    private (Guid, Guid)? groundScope;
    private bool notifyingGround;
    private bool groundConfirmed;
    private string? groundRole;
    private string? groundEvidence = "";
    private string? groundMessage;
    private decimal? groundCutLength;
    private SimulationInspectionChoice? groundOrder;

    private (Guid, Guid)? passengerCoachScope;
    private Guid? passengerAllocationInputGroup;
    /// <summary>
    /// Each Guid maps to an immutable array of allocations, so changing one group's rows means
    /// storing a new array under its key rather than mutating the old one.
    /// </summary>
    private readonly Dictionary<Guid, ImmutableArray<SimulationPassengerAllocation>> passengerAllocationDrafts = new();
    private SimulationInspectionChoice? passengerAllocationCoach;
    private SimulationInspectionChoice? passengerAllocationRow;
    private SimulationInspectionChoice? passengerParkedCut;
    private decimal? passengerAllocationCount;
    private bool notifyingPassengerCoaches;
    private string? passengerCoachesMessage;

    private readonly Dictionary<Guid, string> conductorDrafts = new();
    private string? conductorMessage;

    private SimulationFormationSnapshot? formation;
    private SimulationFormationChoice? selectedFormationStock;
    private SimulationFormationChoice? selectedFormationCar;
    /// <summary>
    /// A long counter for formation work, alongside formationDraftRevision below, which is a
    /// separate counter of the same type.
    /// </summary>
    private long formationEpoch;
    private long formationDraftRevision;
    private string? formationSearch = "";
    private string? formationMessage;
    /// <summary>
    /// Decimal measured length, null until a value is supplied; formationLengthConfirmed below is
    /// tracked as its own flag.
    /// </summary>
    private decimal? formationMeasuredLength;
    private bool formationLengthConfirmed;

    private SimulationInspectionSnapshot? inspection;
    private SimulationInspectionChoice? inspectionWork;
    private SimulationInspectionChoice? inspectionCar;
    private SimulationInspectionChoice? inspectionFinding;
    private string? inspectionFocus;
    private string? inspectionOutcome;
    private string? inspectionSeverity;
    private string? inspectionReport = "";
    private string? inspectionMessage;
    private bool inspectionConfirmed;
    private bool notifyingInspection;

    private SimulationIndustrySnapshot? industry;
    private SimulationIndustrySite? industrySite;
    private IndustrySpotDefinition? industrySpot;
    private SimulationPlacementEdge? industryEdge;
    private SimulationIndustryChoice? industryCar;
    private SimulationIndustryChoice? industryWork;
    private Guid? industryCutScope;
    private Guid? industryTrainScope;
    private string? industryOperation;
    private string? industryCommodity = "";
    private string? industryMessage;
    private decimal? industryFrom;
    private decimal? industryTo;
    private decimal? industryMinimum;
    private decimal? industryMaximum;
    private bool industryInitialConfirmed;
    private bool industryCompleteConfirmed;
    private bool industryCycleConfirmed;
    private bool notifyingIndustry;

    private SimulationTrackWorkSnapshot? trackWork;
    private SimulationTrackWorkChoice? trackWorkSelection;
    private Guid? trackWorkScope;
    private bool notifyingTrackWork;
    private bool trackWorkConfirmed;
    private string? trackWorkRequestText = "";
    private string? trackWorkReportText = "";
    private string? trackWorkMessage;

    private SimulationFreightSnapshot? freight;
    private SimulationTrainObservation? freightTrain;
    private SimulationFreightCutChoice? selectedFreightCut;
    /// <summary>
    /// A long counter for freight, like formationEpoch, and independent of it and of commandEpoch.
    /// </summary>
    private long freightEpoch;
    private decimal? freightTailCount;
    private decimal? freightCutLength;
    private decimal? freightPickupCount;
    private decimal? freightPickupLength;
    private bool freightUncoupledConfirmed;
    private bool freightCoupledConfirmed;
    private bool reconcilingFreightCuts;
    private string? freightMessage;

    private Guid? conductorOrdersOwner;
    private Guid? conductorConfirmedOrder;
    private bool conductorOrdersDirty;
    private bool conductorOrderConfirmed;
    private bool notifyingConductorFreight;
    private string? conductorOrderAction;
    private string? conductorOrderInstructions = "";
    private string? conductorFreightMessage;
    private decimal? conductorOrderTailCount;
    private decimal? conductorOrderOffset;
    private decimal? conductorOrderCutLength;
    private decimal? conductorPickupCount;
    private string? conductorPickupEnd;
    private SimulationConductorStop? conductorOrderStop;
    private SimulationPlacementEdge? conductorOrderEdge;
    private SimulationConductorOrderChoice? selectedConductorOrder;
    private SimulationConductorPickupChoice? conductorPickupChoice;
    /// <summary>
    /// Maps each Guid to one SimulationConductorEquipment value; a later entry for the same Guid
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<Guid, SimulationConductorEquipment> conductorCarNames = new();

    private SimulationMechanicSnapshot? mechanic;
    private (Guid, Guid)? mechanicScope;
    private SimulationInspectionChoice? mechanicUnit;
    private SimulationInspectionChoice? mechanicWork;
    private bool notifyingMechanic;
    private bool mechanicConfirmed;
    private string? mechanicKind;
    private string? mechanicSystem;
    private string? mechanicText = "";
    private string? mechanicOutcome;
    private string? mechanicServiceability;
    private decimal? mechanicMaximumSpeed;
    private string? mechanicMessage;

    private SimulationUsageSnapshot? usage;
    private (Guid, Guid)? usageScope;
    private Guid? usageDraftUnit;
    /// <summary>
    /// Interval values are nullable decimals, so "not entered" (null) stays distinct from an
    /// entered zero.
    /// </summary>
    private decimal? usageMilesInterval;
    private decimal? usageHoursInterval;
    private bool usageDirty;
    private bool usageConfirmed;
    private string? usageText = "";
    private string? usageSystem;
    private string? usageMessage;

    private (Guid, Guid)? hostlerScope;
    private SimulationPlacementEdge? hostlerEdge;
    private SimulationPlacementEdge? hostlerTerminalEdge;
    private SimulationPlacementEdge? hostlerServiceEdge;
    private SimulationPlacementEdge? hostlerReadyEdge;
    private SimulationFormationChoice? hostlerUnit;
    private Guid? hostlerViewedJob;
    private bool hostlerNewPlan;
    private bool notifyingHostler;
    private bool hostlerFuel;
    private bool hostlerSand;
    private bool hostlerWater;
    private bool hostlerFluids;
    private decimal? hostlerServiceFrom;
    private decimal? hostlerServiceTo;
    private decimal? hostlerReadyFrom;
    private decimal? hostlerReadyTo;
    private decimal? hostlerMaximumSpeed;
    private string? hostlerBriefing = "";
    private string? hostlerService;
    private string? hostlerEvidence = "";
    private string? hostlerMessage;

    /// <summary>
    /// A three-Guid scope like passengerTicketScope, while the hostler scope above uses two Guids.
    /// </summary>
    private (Guid, Guid, Guid)? yardmasterScope;
    private SimulationFormationChoice? yardmasterCar;
    private SimulationFormationChoice? yardmasterStock;
    private decimal? yardmasterLength;
    private bool yardmasterConfirmed;
    private bool notifyingYardmaster;
    private string? yardmasterMessage;

    private SimulationDiagramSnapshot? diagram;
    private SimulationDiagramPanel? diagramPanel;
    private SimulationDiagramCell? diagramCell;
    private string? diagramMessage;
    private bool notifyingDiagram;

    /// <summary>
    /// Display preferences start null, so any reader must handle their absence.
    /// </summary>
    private ViewerDisplayPreferences? display;
}
