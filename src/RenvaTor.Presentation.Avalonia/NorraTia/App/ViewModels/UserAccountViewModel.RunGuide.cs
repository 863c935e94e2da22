/*
 * Drives a six-step guided "run" workflow (connect hardware, prepare layout, place a train, take
 * control and start a session, assign a throttle, drive) on top of the account view model's
 * existing hardware, startup, control and cab state. Most guide properties are computed from that
 * shared state, and NotifyRunGuide re-raises change notifications for all of them together,
 * guarded against re-entrancy. A PropertyChanged hook coalesces changes in source properties into
 * one background-priority notification. RefreshRunGuideAsync re-reads each readable runtime area
 * in a fixed order before the guide moves to the suggested step. The class also hosts the
 * train-placement diagram entry points, guarded by a scope tuple, the movement-diagnosis command
 * and the page selection logic.
 */
using System.Collections.Concurrent; using System.Collections.Immutable; using System.Net; using System.Net.Sockets; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using Avalonia.Media.Imaging; using Avalonia.Threading; using CommunityToolkit.Mvvm.Input; using QRCoder; using RenvaTor.Presentation.Accounts;using RenvaTor.Runtime.Contracts; using NorraTia.App.Navigation; using NorraTia.App.Services; namespace NorraTia.App.ViewModels; public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Header text that changes with the selected control method.
    /// </summary>
    public string GuidedInputText => guidedInput == "screen" ? "On-screen throttle selected. Requests pass through the backend's current railroad rules and consist routing." : guidedInput == "cab" ? "Select the train's virtual address on your physical cab at zero speed, refresh cabs, then associate that cab with this train." : guidedInput == "withrottle" ? "Connect your phone to the WiThrottle listener below, select this train from its roster at zero speed, then associate the observed throttle." : "Choose how you will drive. Selecting a control method sends no motion command.";
    /// <summary>True when the on-screen throttle is the selected control method.</summary>
    public bool GuidedOnScreen => guidedInput == "screen"; public bool GuidedWiThrottle => guidedInput == "withrottle";
    /// <summary>
    /// Reads the virtual address from the PhysicalCabs consist whose TrainId matches the control
    /// train; while the cab observation is unconfirmed, or no consist matches, it shows the same
    /// refresh instruction.
    /// </summary>
    public string GuidedVirtualAddress => cabObservationUnconfirmed ? "Refresh throttle status after choosing your train to read its virtual address. Do not select a real decoder address for fly-by-wire." : PhysicalCabs?.Consists.FirstOrDefault(row => row.TrainId == ControlTrain?.TrainId) is { } consist ? $"{consist.TrainName}: select virtual address {consist.VirtualAddress} on your throttle." : "Refresh throttle status after choosing your train to read its virtual address. Do not select a real decoder address for fly-by-wire.";
    public string GuidedCabCapability => HardwareRuntimeChoices.Any(row => row.IsLive && row.Source.CanReadCabInput) ? "A connected interface can receive physical cab input." : "No connected interface currently reports physical cab input support. Review hardware or use the on-screen throttle.";
    /// <summary>
    /// Produces one line per WiThrottle listener row, joined with newlines, and an empty string
    /// when there is none.
    /// </summary>
    public string GuidedPhoneConnection => string.Join("\n", HardwareRuntimeChoices.Where(row => row.IsWiThrottleListener).Select(row => row.Status + " " + row.ConnectAPhone));
    public string GuidedPhoneStatus => HardwareRuntimeChoices.Any(row => row.IsWiThrottleListener && row.Source.Phase == "Listening") ? "WiThrottle listener is running. Use the reported address or discovery name." : "No WiThrottle listener is running. In Connections, add or select a WiThrottle server connection and connect it.";
    public string GuidedMessage => guidedMessage; public string GuidedLayout => SelectedFileLayoutText; public ImmutableArray<HardwareRuntimeConnectionChoice> GuidedPowerConnections => guidedPowerConnections;
    /// <summary>
    /// Shows the runtime status only after hardware has been observed and the observation is not
    /// uncertain.
    /// </summary>
    public string GuidedConnectionStatus => !hardwareRuntimeObserved || hardwareRuntimeUncertain ? "Connection status needs a refresh." : HardwareRuntimeStatus;
    /// <summary>
    /// Prefers the control train over the placed physical train, so once control exists the control
    /// status replaces the placement details.
    /// </summary>
    public string GuidedTrainStatus => ControlTrain is { } control ? control.Name + ": " + PhysicalControlTrainStatus : PhysicalTrain is { } physical ? physical.Name + ": " + PhysicalTrainDetails : "Choose and place your train.";
    /// <summary>
    /// The default arm covers step 5 and any other value, so an unexpected step index still shows
    /// the final title.
    /// </summary>
    public string GuidedStepTitle => guidedStep switch { 0 => "1. Connect your hardware", 1 => "2. Prepare the layout", 2 => "3. Choose and place a train", 3 => "4. Take control and start the session", 4 => "5. Assign your throttle", _ => "6. Run your train" };
    public string GuidedStepHelp => guidedStep switch { 0 => "Select a saved connection or configure your interface. Connect explicitly; a saved configuration does not mean a device is connected.", 1 => "With track power OFF, prepare the layout. Review restored state and any reported holds before continuing. Reset devices is a separate physical action.", 2 => "With power OFF, right-click the block where your train is standing, choose the train and its facing direction, then select Place train. Add locomotives or review formation details below if needed.", 3 => PhysicalControlNeedsMeasurements ? PhysicalControlMeasurementHelp : "Confirm the train and its front-coupler position, then turn power ON using the status strip and take control. Start your chosen session kind after control is confirmed. Taking control does not request speed.", 4 => "Every input controls the same owned train through fly-by-wire. Use the virtual address shown here for a cab or WiThrottle phone, rather than a member locomotive's real decoder address.", _ => "Request speed only when you are ready. The backend evaluates current rules, measurements and authority on each command. Review any hold reason; accepted output is not measured train movement." };
    /// <summary>
    /// Picks the first unmet step in order: connections, startup, placement, control/session,
    /// throttle, drive. Example: layout open, live command-station bus, accepted startup, train in
    /// a block, owned control with an active session, input "cab" but the cab assignment is not
    /// active with AuthorityReady gives 4. Without a placed train it gives 2.
    /// </summary>
    private int GuidedSuggestedStep => !HasOpenLayout || !hardwareRuntimeObserved || hardwareRuntimeUncertain || !HardwareRuntimeChoices.Any(row => row.IsLive && row.IsCommandStationBus) ? 0 : !physicalStartupObserved || physicalStartupUncertain || !HasPhysicalStartup || ShowAcceptPhysicalStartupState ? 1 : PhysicalTrain?.CurrentBlockId is not null || ControlTrain?.CurrentBlockId is not null ? !controlObserved || !HasPhysicalControl || !OwnsControlTrain || !GuidedSessionActive ? 3 : guidedInput is null || (guidedInput is "cab" or "withrottle" && (cabObservationUnconfirmed || CurrentCabAssignment is not { State: "active", AuthorityReady: true })) ? 4 : 5 : 2;
    /// <summary>Action text naming the step the current observations suggest.</summary>
    public string GuidedNextText => GuidedSuggestedStep == guidedStep ? "Refresh this step" : "Continue to " + (GuidedSuggestedStep switch { 0 => "connections", 1 => "preparation", 2 => "your train", 3 => "control", 4 => "throttle assignment", _ => "driving" });
    /// <summary>
    /// Local operation and an open layout are checked before the suggested step, so the sign-in and
    /// layout messages take precedence over any step-specific readiness text.
    /// </summary>
    public string GuidedReadiness => !OperatesLocally ? "Sign-in is unavailable. Local Stop and cleanup remain available." : !HasOpenLayout ? "Open an organization layout before continuing." : (GuidedSuggestedStep switch { 0 => GuidedConnectionStatus, 1 => HasPhysicalStartupMessage ? PhysicalStartupMessage : PhysicalStartupStatus, 2 => "Prepare and record the actual train placement. A stored position does not confirm current detector occupancy.", 3 => PhysicalControlNeedsMeasurements ? "Starting block needs a measurement. Review its length and connections in Layout Editor, then refresh this step." : !GuidedSessionActive && HasPhysicalControl && OwnsControlTrain ? GuidedKindText : PhysicalControlStatus + " " + PhysicalControlHold, 4 => GuidedInputText + (guidedInput is "cab" or "withrottle" ? " " + PhysicalCabAuthorityStatus : ""), _ => "Controls are available for review. " + PhysicalControlHold + " " + PhysicalControlSafetyNotice });
    private void InitializeRunGuideCommands()
    {
        // The guide can be opened when a layout is open or when startup or control state already
        // exists.
        OpenRunGuideCommand = new RelayCommand(() => ShowPage(AccountPage.Run, true), () => HasOpenLayout || HasPhysicalStartup || HasPhysicalControl);
        // Accepts only a parsable index from 0 to 5 while navigation is allowed; for example "7"
        // or "x" leaves the current step unchanged.
        GuidedStepCommand = new RelayCommand<string>(value => { if (int.TryParse(value, out int step) && step is >= 0 and <= 5 && GuidedCanNavigate) { guidedStep = step; RevealGuidedStep(); NotifyRunGuide(); } });
        // Only the two known session kinds are stored, and only while a kind may be chosen.
        GuidedKindCommand = new RelayCommand<string>(value => { if (GuidedCanChooseKind && value is "Arcade" or "OperatingSession") { guidedKind = value; NotifyRunGuide(); } });
        // Unknown input names are ignored; choosing an input only records it and sends no command.
        GuidedInputCommand = new RelayCommand<string>(value => { if (value is "screen" or "cab" or "withrottle") { guidedInput = value; NotifyRunGuide(); } });
        GuidedRefreshCommand = new AsyncRelayCommand(RefreshRunGuideAsync, () => GuidedCanRefresh);
        // Refreshes first, then jumps to whatever step the fresh observations suggest, which may
        // be earlier than the current one. On step 2 it first binds the control train to the
        // placed train so later steps see it.
        GuidedNextCommand = new AsyncRelayCommand(async () => { await RefreshRunGuideAsync(); if (!IsStopping) { if (guidedStep == 2) SelectGuidedTrain(); guidedStep = GuidedSuggestedStep; RevealGuidedStep(); NotifyRunGuide(); } }, () => GuidedCanRefresh);
        // Arcade maps to the pickup start command and any other kind to the formal one; the chosen
        // command's own CanExecute is honoured before it runs.
        GuidedStartSessionCommand = new AsyncRelayCommand(async () => { if (!GuidedCanStartSession) return; IAsyncRelayCommand command = guidedKind == "Arcade" ? StartPhysicalPickupCommand : StartPhysicalFormalCommand; if (command.CanExecute(null)) await command.ExecuteAsync(null); NotifyRunGuide(); }, () => GuidedCanStartSession);
        // Coalesces bursts of source-property changes into a single background-priority
        // NotifyRunGuide. The guidedNotifying check ignores the guide's own notifications, and
        // guidedNoticePending allows only one queued post at a time. Only names in
        // GuidedSourceProperties trigger it.
        PropertyChanged += (_, args) => { if (guidedNotifying || guidedNoticePending || IsStopping || args.PropertyName is not { } source || !GuidedSourceProperties.Contains(source)) return; guidedNoticePending = true; Dispatcher.UIThread.Post(() => { guidedNoticePending = false; if (!IsStopping) NotifyRunGuide(); }, DispatcherPriority.Background); };
    }
    /// <summary>
    /// Sections are only expanded, never collapsed; step 2 expands nothing and steps 3 and later
    /// expand the control section.
    /// </summary>
    private void RevealGuidedStep() { if (guidedStep == 0) IsHardwareConnectionsExpanded = true; if (guidedStep == 1) IsPhysicalStartupExpanded = true; if (guidedStep >= 3) IsPhysicalControlExpanded = true; }
    private async Task RefreshRunGuideAsync()
    {
        // Returns silently when a refresh is not allowed, so concurrent or premature calls do
        // nothing.
        if (!GuidedCanRefresh) return;
        // Notifies before the first await so the in-progress message appears while the reads run.
        guidedRefreshing = true; guidedMessage = "Reading current runtime status..."; NotifyRunGuide();
        // Any exception from the reads is caught and turned into a retry message; the finally
        // block always clears guidedRefreshing and re-notifies.
        try
        {
            // Reading connections and reading the runtime are alternatives; only one of the two
            // runs.
            if (CanReadHardwareConnections) await RefreshHardwareConnectionsCommand.ExecuteAsync(null);
            else if (CanReadHardwareRuntime) await RefreshHardwareRuntimeCommand.ExecuteAsync(null);
            if (CanRefreshPhysicalStartup) await RefreshPhysicalStartupCommand.ExecuteAsync(null);
            if (CanReadPhysicalControl) await RefreshPhysicalControlCommand.ExecuteAsync(null);
            // Runs after the control refresh so ControlTrains is current, and only when no control
            // train is chosen, so an existing selection is kept.
            if (ControlTrain is null) SelectGuidedTrain();
            if (CanReadPhysicalOperations) await RefreshPhysicalOperationsCommand.ExecuteAsync(null);
            if (CanReadPhysicalCabs) await RefreshPhysicalCabsCommand.ExecuteAsync(null);
            guidedMessage = "Status check finished. Review current observations and any refusal shown below.";
        }
        catch { guidedMessage = "Status refresh did not finish. Retry; retained state does not establish readiness."; }
        finally { guidedRefreshing = false; NotifyRunGuide(); }
    }
    /// <summary>
    /// Leaves ControlTrain unchanged unless the placed physical train has a TrainId match in
    /// ControlTrains.
    /// </summary>
    private void SelectGuidedTrain()
    {
        if (PhysicalTrain is { } train && ControlTrains.FirstOrDefault(row => row.TrainId == train.TrainId) is { } match) ControlTrain = match;
    }
    private void NotifyRunGuide()
    {
        // Guards against re-entry, because the OnPropertyChanged calls below also reach the
        // PropertyChanged hook.
        if (guidedNotifying) return; guidedNotifying = true;
        try
        {
            // Identifies the runtime instance, mount, layout and user that the guide choices
            // belong to.
            var scope = (observation.RuntimeInstanceId, files.MountId, files.SelectedLayoutId, observation.Snapshot.UserId);
            // When any part of the scope changes, the session kind, input choice and message are
            // cleared so they do not carry over to another runtime, layout or user.
            if (guidedScope != scope) { guidedScope = scope; guidedKind = null; guidedInput = null; guidedMessage = ""; }
            // Once a session is active, the chosen kind is dropped.
            if (GuidedSessionActive) guidedKind = null;
            var visible = HardwareRuntimeVisibleChoices.Where(row => row.IsCommandStationBus && !row.Source.TransportReleased);
            // The power-connection list is replaced, and its change raised, only when its contents
            // differ from the visible command-station buses that still hold their transport.
            if (!guidedPowerConnections.SequenceEqual(visible)) { guidedPowerConnections = visible.ToArray().ToImmutableArray(); OnPropertyChanged(nameof(GuidedPowerConnections)); }
            // The guide properties are computed, so every one is raised here after any change in
            // state.
            foreach (string property in new[] { nameof(GuidedStep), nameof(GuidedLegacyModel), nameof(GuidedConnectionsModel), nameof(GuidedPreparationModel), nameof(GuidedTrainModel), nameof(GuidedControlModel), nameof(GuidedConnectionStep), nameof(GuidedPreparationStep), nameof(GuidedTrainStep), nameof(GuidedOwnershipStep), nameof(GuidedShowSessionKind), nameof(GuidedThrottleStep), nameof(GuidedDriveStep), nameof(GuidedControlStep), nameof(GuidedShowClaim), nameof(GuidedShowCab), nameof(GuidedShowDrive), nameof(GuidedShowStartupDetails), nameof(GuidedSessionActive), nameof(GuidedCanChooseKind), nameof(GuidedCanStartSession), nameof(GuidedKindText), nameof(GuidedStartText), nameof(GuidedInputText), nameof(GuidedOnScreen), nameof(GuidedWiThrottle), nameof(GuidedVirtualAddress), nameof(GuidedCabCapability), nameof(GuidedPhoneConnection), nameof(GuidedPhoneStatus), nameof(GuidedMessage), nameof(GuidedCanRefresh), nameof(GuidedCanNavigate), nameof(GuidedLayout), nameof(GuidedConnectionStatus), nameof(GuidedTrainStatus), nameof(GuidedStepTitle), nameof(GuidedStepHelp), nameof(GuidedNextText), nameof(GuidedReadiness) }) OnPropertyChanged(property);
            // Null-conditional calls allow notification before the commands are created.
            OpenRunGuideCommand?.NotifyCanExecuteChanged(); GuidedRefreshCommand?.NotifyCanExecuteChanged(); GuidedNextCommand?.NotifyCanExecuteChanged(); GuidedStartSessionCommand?.NotifyCanExecuteChanged();
        }
        finally { guidedNotifying = false; }
        // Starts the first automatic refresh once, outside the guard; the pending flag is cleared
        // first so the refresh's own NotifyRunGuide calls cannot start it again.
        if (IsRunPage && guidedInitialReadPending && HasOpenLayout && CanReadHardwareConnections && GuidedCanRefresh) { guidedInitialReadPending = false; GuidedRefreshCommand?.Execute(null); }
    }
    /// <summary>
    /// Tuples compare element by element, so a diagram opened under another runtime, user,
    /// organization, mount, layout or startup scope no longer equals this value.
    /// </summary>
    internal object? TrainPlacementDiagramScope => (observation.RuntimeInstanceId, observation.Snapshot.UserId, observation.Snapshot.AuthorizedOrganizationId, files.MountId, files.SelectedLayoutId, PhysicalStartupScope());
    /// <summary>
    /// Returns null unless the view model is not stopping, mounted files are shown, a layout is
    /// selected and the client supports the native layout editor.
    /// </summary>
    internal RunTrainPlacementViewModel? CreateTrainPlacementDiagram() => IsStopping || !ShowMountedFiles || files.SelectedLayoutId is not { } layout || client is not INativeLayoutEditorClient ? null : new(this, new NativeLayoutEditorCatalog(client), layout);
    internal bool CanUseTrainPlacementDiagram => CanChangePhysicalRoster;
    internal Task<PhysicalStartupResult> PlaceFromDiagramAsync(object? expectedScope, Guid trainId, Guid blockId, bool facingForward, Guid facingEdgeId)
    {
        // Rejects a stale scope, a disallowed roster change, an empty facing edge, or a train or
        // block missing from the current lists, returning a failed result with an error code
        // instead of throwing.
        if (!Equals(expectedScope, TrainPlacementDiagramScope) || !CanChangePhysicalRoster || facingEdgeId == Guid.Empty || !PhysicalTrains.Any(row => row.TrainId == trainId) || !PhysicalBlocks.Any(row => row.Id == blockId)) return Task.FromResult(new PhysicalStartupResult(false, null, "account_action_unavailable"));
        // Selects the train, block and facing direction in the view model before the request
        // starts.
        PhysicalTrain = PhysicalTrains.First(row => row.TrainId == trainId); PhysicalBlock = PhysicalBlocks.First(row => row.Id == blockId); PhysicalFacingForward = facingForward;
        // The payload tuple carries the caller's scope along with the placement values.
        return BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/place-train", null, (expectedScope, trainId, blockId, facingForward, facingEdgeId), false);
    }
    internal async Task<(BlockEndProjection? Projection, string? Error)> ReadBlockEndsAsync(object? expectedScope, Guid blockId, System.Threading.CancellationToken cancellationToken)
    {
        // Returns an error code for a stale scope, no selected layout, a client without placement
        // support or an empty block id.
        if (!Equals(expectedScope, TrainPlacementDiagramScope) || files.SelectedLayoutId is not { } layout || client is not ITrainPlacementClient placement || blockId == Guid.Empty) return (null, "account_action_unavailable");
        // On success with a board present, only its block ends are returned; otherwise the server
        // message, or a fallback code when there is none.
        TrainPlacementResult result = await placement.ReadTrainPlacementBoardAsync(new(layout, blockId), cancellationToken); return result.Success && result.Board is { } board ? (board.BlockEnds, null) : (null, result.ErrorMessage ?? "train_placement_unavailable");
    }
    /// <summary>Diagnosis drawer explaining why the control train is not moving.</summary>
    public TrainMovementDiagnosisViewModel? TrainMovementDiagnosis { get; private set; }
    /// <summary>Explicitly requests the advisory set of reasons the selected control train is not moving.</summary>
    public IAsyncRelayCommand? WhyControlTrainCommand { get; private set; }
    /// <summary>True only when the diagnosis drawer and a selected control train exist.</summary>
    public bool CanAskWhyControlTrain => TrainMovementDiagnosis is not null && ControlTrain is not null;
    private void InitializeTrainMovement(TrainMovementNavigator navigator)
    {
        // The drawer is created only for a client that supports train movement; it reads the
        // selected layout lazily through the delegate.
        if (client is ITrainMovementClient diagnosis) TrainMovementDiagnosis = new(new NativeTrainMovementControl(client, () => files.SelectedLayoutId, navigator));
        // With no control train or drawer, the command completes without doing anything.
        WhyControlTrainCommand = new AsyncRelayCommand(() => ControlTrain is { } train && TrainMovementDiagnosis is { } drawer ? drawer.OpenAsync(train.TrainId, train.Name) : Task.CompletedTask, () => CanAskWhyControlTrain);
    }
    public event EventHandler? Completed;
    /// <summary>
    /// A Setup or Run choice always wins. A package operator sees only SignIn (if chosen) or
    /// Summary; for example, choosing Organization yields Summary. Others see Loading while sign-in
    /// restores, SignIn when signed out, then their choice, or else Loading, Summary or
    /// Organization by layout state.
    /// </summary>
    public AccountPage CurrentPage => pageChoice is AccountPage.Setup or AccountPage.Run ? pageChoice.Value : IsPackageOperator ? pageChoice == AccountPage.SignIn ? AccountPage.SignIn : AccountPage.Summary : IsRestoringSignIn ? AccountPage.Loading : !IsSignedIn ? AccountPage.SignIn : pageChoice ?? (IsLandingPending ? AccountPage.Loading : HasOpenLayout ? AccountPage.Summary : AccountPage.Organization);
    /// <summary>
    /// Counts as restoring only while connected and not stopping, either when authorization was not
    /// restored or while a pending refresh keeps the observation busy.
    /// </summary>
    private bool IsRestoringSignIn => !IsStopping && observation.IsConnected && (observation.Snapshot.Reason == "auth_not_restored" || observation.IsBusy && observation.Snapshot.Reason == "auth_refresh_pending");
    /// <summary>
    /// Landing shows as loading only until files load or either the files or the organization read
    /// reports an error.
    /// </summary>
    private bool IsLandingPending => landingPending && !filesLoaded && filesError is null && organizationsError is null;
    public bool IsSignInPage => CurrentPage == AccountPage.SignIn; public bool IsLoadingPage => CurrentPage == AccountPage.Loading; public bool IsOrganizationPage => CurrentPage == AccountPage.Organization; public bool IsLayoutPage => CurrentPage == AccountPage.Layout; public bool IsSummaryPage => CurrentPage == AccountPage.Summary; public bool IsSetupPage => CurrentPage == AccountPage.Setup; public bool IsRunPage => CurrentPage == AccountPage.Run;
}
