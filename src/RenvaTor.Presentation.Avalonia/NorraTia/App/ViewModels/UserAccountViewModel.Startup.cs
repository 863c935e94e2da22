/*
 * Holds the placement form (train, block, facing, chosen block end and forward command). From
 * physicalStartup, the observation's runtime instance and the open files it derives the status
 * text and the gates of every startup action. BeginPhysicalStartupAsync is the single send path.
 * It checks the path's gate and builds a PhysicalStartupRequest from PhysicalStartupScope plus any
 * placement, locomotive or clock details. It then records host, organization and previous snapshot
 * in a StartupRequestScope and awaits the client call. ApplyResult applies the answer, after which
 * NotifyPhysicalStartupState republishes trains and blocks and re-resolves the chosen train and
 * block against them.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The physical startup state of the account surface: the startup the backend reported for the
/// open layout, the train, block and facing chosen for a placement, and the gates of the startup
/// actions. The startup request itself (BeginPhysicalStartupAsync) applies its answer through
/// the display class of .RequestScopes.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private PhysicalStartupTrain? physicalTrain;
    private PhysicalStartupBlock? physicalBlock;
    private bool physicalFacingForward = true;
    private bool physicalPowerOffQuestion;
    private bool isPhysicalStartupExpanded;
    /// <summary>
    /// This is sent as ForwardCommanded when the placement comes from the form rather than a
    /// diagram.
    /// </summary>
    private bool physicalForwardCommanded = true;
    private global::RenvaTor.Presentation.Placement.BlockEndChoices? physicalFacingChoices;
    /// <summary>
    /// When set, this end's facing and edge replace physicalFacingForward in a form placement.
    /// </summary>
    private global::RenvaTor.Presentation.Placement.BlockEndOption? physicalFacingEnd;
    private string? physicalEndsRefusal;
    private long physicalEndsGeneration;

    /// <summary>The startup this view last read owns the runtime of the open layout on this backend.</summary>
    public bool HasPhysicalStartup =>
        !IsStopping
        && HasOpenLayout
        && physicalStartup is { OwnsRuntime: true } startup
        && physicalStartupHost == observation.RuntimeInstanceId
        && startup.MountId == files.MountId
        && startup.LayoutId == files.SelectedLayoutId;

    /// <summary>The blocks a train may be reported on, from the current startup.</summary>
    public ImmutableArray<PhysicalStartupBlock> PhysicalBlocks { get; private set; } = ImmutableArray<PhysicalStartupBlock>.Empty;

    public PhysicalStartupTrain? PhysicalTrain
    {
        get => physicalTrain;
        set
        {
            // When stopping or when the value is unchanged, neither the placement gate nor the
            // roster hook runs.
            if (IsStopping || !SetProperty(ref physicalTrain, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanPlacePhysicalTrain));
            OnPhysicalRosterTrainChosen(value);
        }
    }

    public PhysicalStartupBlock? PhysicalBlock
    {
        get => physicalBlock;
        set
        {
            if (IsStopping || !SetProperty(ref physicalBlock, value))
            {
                return;
            }
            OnPropertyChanged(nameof(CanPlacePhysicalTrain));
            OnPhysicalRosterBlockChosen();
        }
    }

    public bool PhysicalFacingForward
    {
        get => physicalFacingForward;
        set => SetProperty(ref physicalFacingForward, value);
    }

    public bool IsPhysicalStartupExpanded
    {
        get => isPhysicalStartupExpanded;
        set => SetProperty(ref isPhysicalStartupExpanded, value);
    }

    public string PhysicalStartupMessage => physicalStartupMessage ?? "";

    public bool HasPhysicalStartupMessage => !string.IsNullOrEmpty(physicalStartupMessage);

    /// <summary>
    /// The first matching case wins. For example, a startup in which 2 of its 3 trains have a
    /// current block and movement is held reads "Phase: " followed by its phase, then " · 2 of 3
    /// trains placed · train movement held".
    /// </summary>
    public string PhysicalStartupStatus =>
        !HasOpenLayout ? "Open a layout to prepare the real railroad."
        : physicalStartupBusy ? "Reading the physical startup..."
        : physicalStartupUncertain ? "The physical startup could not be confirmed. Refresh it before going on."
        : !HasPhysicalStartup || physicalStartup is not { } startup
            ? physicalStartupObserved ? "The real railroad is not prepared." : "The physical startup has not been read yet."
        : "Phase: " + startup.Phase
            + " · " + startup.Trains.Count(row => row.CurrentBlockId is not null) + " of " + startup.Trains.Length + " trains placed"
            + (startup.MovementHeld ? " · train movement held" : "");

    /// <summary>The startup can be read: a layout is open on a reachable backend and nothing is in flight.</summary>
    public bool CanRefreshPhysicalStartup =>
        !IsStopping && HasOpenLayout && CanContactBackend && client is IPhysicalStartupClient
        && !physicalStartupBusy && PhysicalStartupScope() is not null;

    /// <summary>Trains may be adopted or placed while this view's startup owns the runtime.</summary>
    public bool CanChangePhysicalRoster =>
        HasPhysicalStartup && CanContactBackend && client is IPhysicalStartupClient && !physicalStartupBusy;

    public bool CanPlacePhysicalTrain => CanChangePhysicalRoster && physicalTrain is not null && physicalBlock is not null;

    /// <summary>
    /// Prepare is offered only while no startup of this view owns the runtime.
    /// </summary>
    public bool CanPreparePhysicalStartup => !HasPhysicalStartup && CanRefreshPhysicalStartup;

    public bool CanReleasePhysicalStartup => CanChangePhysicalRoster;

    /// <summary>Words for a block-ends read that gave no answer; none when there is no reason.</summary>
    private static string? PhysicalEndsRefusal(string? reason) => reason switch
    {
        null or "" => null,
        "train_placement_unavailable" => "The ends of this block could not be read, so no direction is offered. Refresh, then choose again.",
        _ => PhysicalStartupReason(reason),
    };

    /// <summary>Announces the placement form: the chosen train, block, facing and what may be done with them.</summary>
    private void NotifyPhysicalRosterState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalTrain), nameof(PhysicalBlock), nameof(PhysicalFacingForward),
                     nameof(CanPlacePhysicalTrain), nameof(CanChangePhysicalRoster),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyPhysicalRosterForm();
    }

    /// <summary>
    /// Sends one physical startup request (read, prepare, adopt a locomotive, place a train, release) for the open
    /// layout and applies its answer through <see cref="StartupRequestScope.ApplyResult"/>. A path this view may
    /// not send now is refused without a request.
    /// </summary>
    private async Task<PhysicalStartupResult> BeginPhysicalStartupAsync(
        string path,
        string? clockAction,
        (object? diagram, Guid trainId, Guid blockId, bool facingForward, Guid facingEdgeId)? diagramPlacement,
        bool powerOffConfirmed)
    {
        // The result is preset to a refusal, so every early return hands back a failed result
        // without sending anything. A closed view is told apart from an unavailable action.
        var state = new StartupRequestScope
        {
            owner = this,
            path = path,
            powerOffConfirmed = powerOffConfirmed,
            result = new PhysicalStartupResult(false, null!, IsStopping ? "account_view_closed" : "account_action_unavailable"),
        };
        if (IsStopping)
        {
            return state.result;
        }
        ApplyCurrent();
        // Each path maps to its own gate, and an unknown path is refused. A clock action of "set"
        // needs CanApplyRailroadClock and any other needs CanEditRailroadClock. A diagram
        // placement needs only the roster gate because it brings its own train and block.
        bool allowed = path switch
        {
            "/api/v1/organization-files/physical-startup/read" => CanRefreshPhysicalStartup,
            "/api/v1/organization-files/physical-startup/prepare" => CanPreparePhysicalStartup,
            "/api/v1/organization-files/physical-startup/release" => CanReleasePhysicalStartup,
            "/api/v1/organization-files/physical-startup/clock" => clockAction == "set" ? CanApplyRailroadClock : CanEditRailroadClock,
            "/api/v1/organization-files/physical-startup/accept-state" => CanAcceptRestoredState,
            "/api/v1/organization-files/physical-startup/reset-devices"
                or "/api/v1/organization-files/physical-startup/stop-reset"
                or "/api/v1/organization-files/physical-startup/refresh-episode" => CanChangePhysicalRoster,
            "/api/v1/organization-files/physical-startup/adopt-locomotive" => CanAdoptPhysicalLocomotive,
            "/api/v1/organization-files/physical-startup/place-train" =>
                diagramPlacement is null ? CanPlacePhysicalTrain : CanChangePhysicalRoster,
            _ => false,
        };
        if (!allowed || client is not IPhysicalStartupClient startupClient || PhysicalStartupScope() is not { } scope)
        {
            return state.result;
        }
        // Prepare starts a new session, so the expected session is cleared and the power-off
        // confirmation is attached.
        PhysicalStartupRequest intent = path == "/api/v1/organization-files/physical-startup/prepare"
            ? scope with { ExpectedSessionId = null, TrackPowerOffConfirmed = powerOffConfirmed }
            : scope;
        // A diagram placement takes precedence over the form. Its ForwardCommanded comes from that
        // train's row in PhysicalTrains, and is true when the train is not listed.
        if (diagramPlacement is { } placement)
        {
            intent = intent with
            {
                TrainId = placement.trainId,
                CurrentBlockId = placement.blockId,
                OccupiedBlockIds = ImmutableArray.Create(placement.blockId),
                FacingForward = placement.facingForward,
                FacingEdgeId = placement.facingEdgeId,
                ForwardCommanded = PhysicalTrains.FirstOrDefault(row => row?.TrainId == placement.trainId)?.ForwardCommanded ?? true,
            };
        }
        else if (path == "/api/v1/organization-files/physical-startup/adopt-locomotive"
                 && physicalLocomotive is { } locomotive && physicalLocomotiveOutput is { } output)
        {
            intent = intent with { RollingStockId = locomotive.Id, OutputConnectionId = output.Id };
        }
        else if (path == "/api/v1/organization-files/physical-startup/place-train" && physicalTrain is { } train && physicalBlock is { } block)
        {
            intent = intent with
            {
                TrainId = train.TrainId,
                CurrentBlockId = block.Id,
                OccupiedBlockIds = ImmutableArray.Create(block.Id),
                FacingForward = physicalFacingEnd?.FacingTowardBlockEnd ?? physicalFacingForward,
                FacingEdgeId = physicalFacingEnd?.EdgeId,
                ForwardCommanded = physicalForwardCommanded,
            };
        }
        if (clockAction is not null)
        {
            // The clock command is built against the intent's expected session. When none can be
            // built, the request is refused without sending.
            if (PhysicalClockCommand(clockAction, intent.ExpectedSessionId) is not { } clockCommand)
            {
                return state.result;
            }
            intent = intent with { ClockCommand = clockCommand };
        }
        state.intent = intent;
        state.host = observation.RuntimeInstanceId;
        // The organization is taken from the held startup, else the hardware runtime, else the
        // files.
        state.organization = physicalStartup?.OrganizationId ?? hardwareRuntime?.OrganizationId ?? files.OrganizationId;
        state.previous = physicalStartup;
        // Busy is raised before the send, so the startup gates are closed while the request is in
        // flight.
        physicalStartupBusy = true;
        physicalStartupMessage = null;
        NotifyState();
        // The path picks the client call. Unknown paths were refused above, so only the read path
        // reaches the default arm.
        state.request = path switch
        {
            "/api/v1/organization-files/physical-startup/prepare" => startupClient.PreparePhysicalStartupAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/release" => startupClient.ReleasePhysicalStartupAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/adopt-locomotive" => startupClient.AdoptPhysicalLocomotiveAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/place-train" => startupClient.PlacePhysicalTrainAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/clock" => startupClient.SendPhysicalClockAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/accept-state" => startupClient.AcceptPhysicalStartupStateAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/reset-devices" => startupClient.ResetPhysicalDevicesAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/stop-reset" => startupClient.StopPhysicalDeviceResetAsync(intent, stop.Token),
            "/api/v1/organization-files/physical-startup/refresh-episode" => startupClient.RefreshPhysicalEpisodeAsync(intent, stop.Token),
            _ => startupClient.ReadPhysicalStartupAsync(intent, stop.Token),
        };
        try
        {
            state.result = await state.request;
        }
        catch (OperationCanceledException)
        {
            // A cancellation that happens while the view closes is reported as the view being
            // closed.
            state.result = new PhysicalStartupResult(false, null!, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            state.result = new PhysicalStartupResult(false, null!, "account_outcome_uncertain");
        }
        // If the view began stopping during the await, only the busy flag is cleared. ApplyResult
        // is skipped and a closed-view result is returned in place of the answer.
        if (IsStopping)
        {
            physicalStartupBusy = false;
            return new PhysicalStartupResult(false, null!, "account_view_closed");
        }
        // ApplyResult runs first so that the lists republished next come from the applied answer.
        state.ApplyResult();
        NotifyPhysicalStartupState();
        return state.result;
    }

    /// <summary>
    /// The scope a startup request names: the startup this view holds for the open layout, else the
    /// open layout on the hardware runtime that serves it (a new startup has no session yet).
    /// </summary>
    private PhysicalStartupRequest? PhysicalStartupScope()
    {
        // There is no scope without an open layout, a mount, a selected layout and that layout's
        // row in files.Layouts.
        if (!HasOpenLayout || files.MountId is not { } mount || files.SelectedLayoutId is not { } layout
            || files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is not { } row)
        {
            return null;
        }
        if (HasPhysicalStartup && physicalStartup is { } startup)
        {
            // With a held startup, its own revisions, runtime and session id are named.
            return new PhysicalStartupRequest(mount, layout, startup.CatalogRevision, startup.DefinitionRevision,
                startup.RuntimeId, startup.SessionId);
        }
        // Otherwise the hardware runtime must serve the same mount and layout. Its request takes
        // the catalog revision from the files and the definition revision from the layout row.
        return hardwareRuntime is { } runtime && runtime.MountId == mount && runtime.LayoutId == layout
            ? new PhysicalStartupRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision, runtime.RuntimeId)
            : null;
    }

    /// <summary>
    /// Takes the trains and blocks of the current startup, keeps the chosen train and block when
    /// they still stand in it, and announces the startup properties.
    /// </summary>
    private void NotifyPhysicalStartupState()
    {
        // The startup is used only when HasPhysicalStartup holds, so a snapshot for another layout
        // or host empties both lists.
        PhysicalStartupSnapshot? startup = HasPhysicalStartup ? physicalStartup : null;
        ImmutableArray<PhysicalStartupTrain?> trains = startup is null
            ? ImmutableArray<PhysicalStartupTrain?>.Empty
            : startup.Trains.Select(row => (PhysicalStartupTrain?)row).ToImmutableArray();
        ImmutableArray<PhysicalStartupBlock> blocks = startup?.Blocks ?? ImmutableArray<PhysicalStartupBlock>.Empty;
        // The list is replaced only when its contents differ, so an unchanged answer keeps the
        // existing list.
        if (!trains.SequenceEqual(PhysicalTrains))
        {
            PhysicalTrains = trains;
        }
        if (!blocks.SequenceEqual(PhysicalBlocks))
        {
            PhysicalBlocks = blocks;
            OnPropertyChanged(nameof(PhysicalBlocks));
        }
        // The chosen train and block are re-resolved by id to the new rows, and one no longer
        // present becomes null. Both go through their setters, so a change re-checks the placement
        // gate and runs the roster hooks.
        PhysicalTrain = physicalTrain is { } train ? trains.FirstOrDefault(row => row?.TrainId == train.TrainId) : null;
        PhysicalBlock = physicalBlock is { } block ? blocks.FirstOrDefault(row => row.Id == block.Id) : null;
        foreach (string property in new[]
                 {
                     nameof(HasPhysicalStartup),
                     nameof(PhysicalStartupStatus),
                     nameof(PhysicalStartupMessage),
                     nameof(HasPhysicalStartupMessage),
                     nameof(CanRefreshPhysicalStartup),
                     nameof(CanChangePhysicalRoster),
                     nameof(CanPlacePhysicalTrain),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyStartupViewCommands();
    }

    /// <summary>The state one startup request carries from its send to ApplyResult (.RequestScopes).</summary>
    private sealed partial class StartupRequestScope
    {
        public UserAccountViewModel owner = null!;
        public string path = "";
        public PhysicalStartupRequest? intent;
        public Guid? host;
        public Guid? organization;
        public PhysicalStartupSnapshot? previous;
        public bool powerOffConfirmed;
        public Task<PhysicalStartupResult>? request;
        /// <summary>
        /// Preset by BeginPhysicalStartupAsync to a refusal, then replaced by the awaited answer or
        /// by a failure built from the exception.
        /// </summary>
        public PhysicalStartupResult result = null!;
        public Func<PhysicalStartupTrain?, bool>? adoptedTrainMatch;
    }
}
