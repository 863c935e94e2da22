/*
 * Turns the selected train, the session's dispatch observation and a saved-state recovery check
 * into bindable text, enable flags and async commands for a virtual simulation. A user action
 * first passes a guard built from the Can properties. It then builds a request record from the
 * current session and selection and hands the send to BeginCommand, and the outcome is written
 * into message fields that the getters read. Fields such as observed, busy, commandEpoch, session
 * and recovery feed many getters, so after they change the matching Notify method must raise the
 * property and CanExecute changes. Every command property stays null until InitializeRecovery or
 * InitializeDispatch assigns it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private Task SendSimulatedVisibility(bool revoke)
    {
        // Re-checks the matching Can flag so a command invoked with a stale enable state does
        // nothing and returns a completed task.
        if (revoke ? !CanRevokeSimulatedVisibility : !CanSetSimulatedVisibility) return Task.CompletedTask;
        // The null-forgiving reads of the train, its edge and the distance throw if any is
        // missing, so the guard above is the only check before them.
        var train = SelectedTrain!.Observation;
        var intent = new SimulationRestrictedReport(Guid.Empty, 0, train.EdgeId!.Value, train.OffsetMm,
            revoke ? null : (double)SimulatedVisibleDistance!.Value, revoke, true, train.Forward);
        // Bundles the train, the report, the engineer assignment and the active hostler so that
        // SendAsync can run later inside BeginCommand.
        var scope = new RestrictedReportScope
        { owner = this, train = train, report = intent, assignment = CurrentEngineerAssignment(train.TrainId), hostler = ActiveHostler(train.TrainId) };
        return BeginCommand(scope.SendAsync);
    }
    /// <summary>
    /// Raises changes for every visibility-related text and flag and re-queries both commands; the
    /// null-conditional calls tolerate commands that are not yet created.
    /// </summary>
    private void NotifyRestricted()
    {
        OnPropertyChanged(nameof(CanSetSimulatedVisibility));
        OnPropertyChanged(nameof(CanRevokeSimulatedVisibility));
        OnPropertyChanged(nameof(SimulatedVisibilityText));
        OnPropertyChanged(nameof(RestrictedMovementText));
        SetSimulatedVisibilityCommand?.NotifyCanExecuteChanged();
        RevokeSimulatedVisibilityCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Depends only on the data being present, not on observed, so the panel can stay visible while
    /// the summary below reports stale evidence.
    /// </summary>
    public bool ShowCivilSpeed => SelectedTrain?.Observation.CivilSpeed is not null;

    public string CivilSpeedSummary
    {
        get
        {
            // When the observation is not current, the summary becomes a stale warning instead of
            // describing old data.
            if (!observed)
                return "Civil speed evidence is stale. Refresh the session for current status.";
            return CivilSpeedText.Summary(SelectedTrain?.Observation.CivilSpeed);
        }
    }

    public string CivilSpeedDetails
    {
        get
        {
            // Details are blanked while stale so old figures are not shown next to the warning.
            if (!observed) return "";
            return CivilSpeedText.Details(SelectedTrain?.Observation.CivilSpeed);
        }
    }

    /// <summary>
    /// Call after the selected train or the observed flag changes, since all three civil speed
    /// getters read them.
    /// </summary>
    private void NotifyCivilSpeed()
    {
        OnPropertyChanged(nameof(ShowCivilSpeed));
        OnPropertyChanged(nameof(CivilSpeedSummary));
        OnPropertyChanged(nameof(CivilSpeedDetails));
    }

    public bool ShowTurnoutSpeed => SelectedTrain?.Observation.TurnoutSpeed is not null;

    /// <summary>
    /// Current turnout-speed model label or liveness warning.
    /// </summary>
    public string TurnoutSpeedSummary
    {
        get
        {
            // Same stale rule as civil speed: warning in the summary, empty details.
            if (!observed)
                return "Switch speed evidence is stale. Refresh the session for current status.";
            return TurnoutSpeedText.Summary(SelectedTrain?.Observation.TurnoutSpeed);
        }
    }

    public string TurnoutSpeedDetails
    {
        get
        {
            if (!observed) return "";
            return TurnoutSpeedText.Details(SelectedTrain?.Observation.TurnoutSpeed);
        }
    }

    /// <summary>
    /// Call after the selected train or the observed flag changes, since all three turnout speed
    /// getters read them.
    /// </summary>
    private void NotifyTurnoutSpeed()
    {
        OnPropertyChanged(nameof(ShowTurnoutSpeed));
        OnPropertyChanged(nameof(TurnoutSpeedSummary));
        OnPropertyChanged(nameof(TurnoutSpeedDetails));
    }
    public AsyncRelayCommand InspectRecoveryCommand { get; private set; } = null!;
    public AsyncRelayCommand StartFreshCommand { get; private set; } = null!;
    /// <summary>
    /// True only if the view model is live and in scope, recovery is flagged as required, the
    /// client supports recovery, and there is no session or the session has ended.
    /// </summary>
    public bool ShowSimulationRecovery => !disposed && ScopeCurrent && recoveryRequired
        && client is ISimulationRecoveryClient && session is null or { Status: "ended" };
    public bool CanInspectRecovery => ShowSimulationRecovery && !departing && !IsBusy;
    /// <summary>
    /// Needs a reviewed recovery and a requested profile; HasReviewedRecovery already includes
    /// ShowSimulationRecovery, so the panel must be showing.
    /// </summary>
    public bool CanStartFresh => HasReviewedRecovery && !departing && !IsBusy && RequestedSessionProfile is not null;
    /// <summary>An inspected state belongs to the current layout and account, or none was found.</summary>
    private bool ScopeMatches(SimulationRecoverySnapshot? found) =>
        ScopeCurrent && (found is null || SimulationRecoveryValidation.Matches(found, Context));
    /// <summary>
    /// A recovery inspected under another layout or account fails Matches against the current
    /// Context, which keeps Start fresh disabled.
    /// </summary>
    public bool HasReviewedRecovery => ShowSimulationRecovery
        && SimulationRecoveryValidation.Matches(recovery, Context);
    public string RecoveryMessage => recoveryMessage;
    /// <summary>
    /// Source "native" means state saved on this device, no inspected recovery asks for a review,
    /// and any other source is described as an imported organization file.
    /// </summary>
    public string RecoverySummary => recovery?.Choice.Source == "native"
        ? "Previous virtual state is saved on this device." :
        recovery is null ? "Review the previous saved state before choosing how to continue." :
        "Previous virtual state is retained in the imported organization file.";
    public string FreshSimulationExplanation =>
        "Start with this edited layout and its current trains. Trains will be stopped and unplaced. " +
        "Previous virtual positions, held signals, railroad clock and running jobs will not be restored. The previous saved state is kept. " +
        "This starts a virtual simulation only, with no physical hardware output.";
    private void InitializeRecovery()
    {
        // Each command's CanExecute reads the same flag that its method re-checks on entry.
        InspectRecoveryCommand = new AsyncRelayCommand(InspectRecoveryAsync, () => CanInspectRecovery);
        StartFreshCommand = new AsyncRelayCommand(StartFreshAsync, () => CanStartFresh);
    }
    public Task InspectRecoveryAsync()
    {
        // Throws when called off the UI thread, because the fields below are changed without
        // locking.
        Dispatcher.UIThread.VerifyAccess();
        if (!CanInspectRecovery || client is not ISimulationRecoveryClient inspector) return Task.CompletedTask;
        // Clears the prior result and marks busy; the incremented epoch lets a late completion
        // tell that a newer command has started.
        recovery = null;
        recoveryMessage = "Checking the previous saved state...";
        busy = true;
        var epoch = ++commandEpoch;
        // Captured now so the final message can tell a first start with no state apart from a case
        // where a session existed.
        var previousSession = session?.SessionId;
        NotifyState();
        // Stored in command so other members of the class can see the task in flight.
        return command = InspectRecoveryCoreAsync(inspector, epoch, previousSession);
    }
    private async Task InspectRecoveryCoreAsync(ISimulationRecoveryClient inspector, long epoch,
        Guid? previousSession)
    {
        SimulationRecoveryResult result;
        // Uses no cancellation; a stale result is dropped by the epoch and disposed checks
        // instead.
        try { result = await inspector.InspectSimulationRecoveryAsync(new StartSimulationSessionRequest(Context.OrganizationId, Context.MountId, Context.LayoutId, Context.DefinitionRevision), CancellationToken.None); }
        catch { if (!disposed && commandEpoch == epoch) recoveryMessage = "The previous saved state could not be checked. Try again."; return; }
        finally { if (!disposed && commandEpoch == epoch) { busy = false; NotifyState(); } }
        if (disposed || commandEpoch != epoch) return;
        if (!result.Success)
        {
            // "Not required" is not a failure to show: the requirement is cleared, the next step is
            // explained and recovery stays null.
            if (result.ErrorMessage == "simulation_recovery_not_required")
            {
                recoveryRequired = false;
                recoveryMessage = ExplainRecovery(result.ErrorMessage);
                NotifyState();
                return;
            }
            recovery = null;
            // An invalid predecessor gets its own message because Start fresh stays blocked; other
            // codes go through ExplainRecovery.
            recoveryMessage = result.ErrorMessage switch
            {
                "simulation_recovery_predecessor_invalid" => "The previous saved state could not be verified. Starting fresh is unavailable until the file is repaired or replaced.",
                _ => ExplainRecovery(result.ErrorMessage)
            };
            NotifyState();
            return;
        }
        // Discards a recovery found for a different layout or account, because the scope changed
        // while the check was running.
        if (!ScopeMatches(result.Recovery))
        {
            recovery = null;
            recoveryMessage = "The selected layout or account changed while checking the previous state. Reopen the current layout.";
            NotifyState();
            return;
        }
        recovery = result.Recovery;
        recoveryRequired = recovery is not null;
        // Example: with no recovery and no earlier session the message reads "No previous virtual
        // state was found."; with an earlier session it is empty.
        recoveryMessage = recovery is null ? (previousSession is null ? "No previous virtual state was found." : "") : "";
        NotifyState();
    }
    public Task StartFreshAsync()
    {
        Dispatcher.UIThread.VerifyAccess();
        // The pattern matches bind the reviewed recovery, the recovery client and the profile used
        // to build the request, and any failure turns the call into a no-op.
        if (!CanStartFresh || recovery is not { } reviewed || client is not ISimulationRecoveryClient starter
            || RequestedSessionProfile is not { } profile) return Task.CompletedTask;
        var intent = new StartFreshSimulationRequest(Context.OrganizationId, Context.MountId, Context.LayoutId,
            Context.DefinitionRevision, reviewed.Choice) { Profile = profile };
        // Clearing the state hides the recovery panel while the start runs; within this file only
        // ObserveRecoveryOutcome can set recoveryRequired back to true from a result.
        recovery = null;
        recoveryRequired = false;
        recoveryMessage = "";
        return BeginCommand(() => starter.StartFreshSimulationSessionAsync(intent), session?.SessionId, true);
    }
    private void ObserveRecoveryOutcome(SimulationSessionResult result)
    {
        // Any session that is present and not ended means recovery is settled, so all recovery
        // state is cleared.
        if (result.Session is { Status: not "ended" })
        {
            recovery = null;
            recoveryRequired = false;
            recoveryMessage = "";
        }
        else if (!result.Success && result.ErrorMessage is "simulation_state_definition_changed"
            or "simulation_recovery_predecessor_changed")
        {
            recovery = null;
            recoveryRequired = true;
            recoveryMessage = ExplainRecovery(result.ErrorMessage);
        }
    }
    private void NotifyRecovery()
    {
        // Once the scope is no longer current, the recovery state is reset before the changes are
        // raised, so the panel never shows another layout's result.
        if (!ScopeCurrent) { recovery = null; recoveryRequired = false; recoveryMessage = ""; }
        foreach (var prop in new[] { nameof(ShowSimulationRecovery), nameof(CanInspectRecovery),
            nameof(HasReviewedRecovery), nameof(CanStartFresh), nameof(RecoveryMessage),
            nameof(RecoverySummary), nameof(FreshSimulationExplanation) }) OnPropertyChanged(prop);
        // These calls have no null check, so InitializeRecovery must run before NotifyRecovery is
        // first called.
        InspectRecoveryCommand.NotifyCanExecuteChanged();
        StartFreshCommand.NotifyCanExecuteChanged();
    }
    public ObservableCollection<SimulationRouteObservation> Routes { get; } = [];
    public ObservableCollection<SimulationTurnoutObservation> Turnouts { get; } = [];
    public ObservableCollection<SimulationSignalObservation> Signals { get; } = [];
    /// <summary>
    /// HasDispatch follows the session's dispatch observation; the three Has flags follow their
    /// collections' counts.
    /// </summary>
    public bool HasDispatch => session?.Dispatch is not null;
    public bool HasRoutes => Routes.Count != 0;
    public bool HasTurnouts => Turnouts.Count != 0;
    public bool HasSignals => Signals.Count != 0;
    public string DispatchMessage => dispatchMessage;
    public string DispatchStatus
    {
        get
        {
            // Order of precedence: missing scope or observation, then a dispatch reason from the
            // session, then busy, then whether dispatch is allowed.
            if (!ScopeCurrent || !observed) return "Dispatch observation unavailable. Refresh to reconcile.";
            if (session?.Dispatch?.Reason is { } reason) return ExplainDispatch(reason);
            return IsBusy ? "A dispatch or session action is completing."
                : CanDispatch ? "Current virtual route, turnout and signal observations." : "Dispatch controls are unavailable while this session is closing or held.";
        }
    }
    /// <summary>
    /// Dispatch needs an active, observed and idle view model with a running or paused session that
    /// carries a dispatch observation.
    /// </summary>
    public bool CanDispatch => Active && observed && !IsBusy && session is { Status: "running" or "paused", Dispatch: not null };
    /// <summary>
    /// Example: an Idle route with a chosen train can be requested, and a Locked route owned by a
    /// train with no automation rule can be retried with no train chosen.
    /// </summary>
    public bool CanRequestRoute => CanDispatch && (SelectedRoute?.Phase == "Idle" && RouteTrain is not null || HasOwnedRouteRetry);
    /// <summary>
    /// Applies only to a train-owned, locked or active route that automation does not own, and it
    /// switches the button text and the train sent with the request.
    /// </summary>
    public bool HasOwnedRouteRetry => SelectedRoute is { Phase: "Locked" or "Active", TrainId: not null, AutomationRuleId: null };
    public string RequestRouteButtonText => HasOwnedRouteRetry ? "Retry route" : "Request route";
    /// <summary>
    /// Routes owned by an automation rule cannot be released directly; they must be taken over
    /// first.
    /// </summary>
    public bool CanReleaseRoute => CanDispatch && SelectedRoute is { Phase: not "Idle" } && SelectedRoute.AutomationRuleId is null;
    public bool CanTakeOverAutomationRoute => CanDispatch && ShowTakeOverAutomationRoute;
    public bool CanResumeRouteAutomation => CanDispatch && ShowResumeRouteAutomation;
    public bool ShowTakeOverAutomationRoute => SelectedRoute is { AutomationRuleId: not null, AutomationClaimKey: not null };
    public bool ShowResumeRouteAutomation => SelectedRoute is { Phase: "Idle", AutomationSuspended: true };
    /// <summary>
    /// Only powered turnouts marked settable can be commanded here; manual ones are routed to
    /// manual switch work by TurnoutStateText.
    /// </summary>
    public bool CanSetTurnout => CanDispatch && SelectedTurnout is { CanSet: true, ControlType: "Powered" };
    public bool CanHoldSignal => CanDispatch && SelectedSignal is { OperatorHeld: false };
    public bool CanReleaseSignal => CanDispatch && SelectedSignal is { OperatorHeld: true };
    public SimulationRouteObservation? SelectedRoute
    {
        get => selectedRoute;
        set
        {
            // RouteTrain resets to the selected train only when a different route id is chosen, so
            // a refreshed observation of the same route keeps the user's train.
            var previous = selectedRoute?.RouteId;
            if (!SetProperty(ref selectedRoute, value)) return;
            if (previous != value?.RouteId) RouteTrain = SelectedTrain;
            NotifyDispatch();
        }
    }
    public SimulationTrainViewModel? RouteTrain
    {
        get => routeTrain;
        set { if (SetProperty(ref routeTrain, value)) NotifyDispatch(); }
    }
    public SimulationTurnoutObservation? SelectedTurnout
    {
        get => selectedTurnout;
        // Writes are ignored while the dispatch lists are being reconciled, so a binding clearing
        // the selection during a rebuild does not replace it.
        set { if (!reconcilingDispatch && SetProperty(ref selectedTurnout, value)) NotifyDispatch(); }
    }
    public SimulationSignalObservation? SelectedSignal
    {
        get => selectedSignal;
        set { if (SetProperty(ref selectedSignal, value)) NotifyDispatch(); }
    }
    public string RouteStateText
    {
        get
        {
            if (SelectedRoute is not { } route) return "Choose an authored route.";
            var phase = route.Phase switch
            {
                "Idle" => "Available",
                "Requesting" => "Request pending",
                "HeldPendingManual" => "Waiting for manual work",
                "Locked" => "Lined and locked",
                "Active" => "In use",
                "Retained" => "Retained for protection",
                "ReleasePending" => "Release waiting for clearance",
                "Releasing" => "Releasing",
                _ => "Unknown"
            };
            // The owning train's name comes from Trains; a train id with no matching row reads
            // "Unavailable".
            var owner = route.TrainId is Guid train ? ". Train: " + (Trains.FirstOrDefault(row => row.TrainId == train)?.Name ?? "Unavailable") : "";
            // Automation ownership, with a pending release, takes precedence over the suspended
            // note.
            var automation = route.AutomationRuleId is not null && route.AutomationClaimKey is not null
                ? ". Automation owns this route" + (route.AutomationReleasePending ? ". Release is waiting for a clear route" : "")
                : route.AutomationSuspended ? ". Automation is suspended" : "";
            var reason = route.Reason is null ? "" : ". " + ExplainDispatch(route.Reason);
            return $"Current route: {phase}{owner}{automation}{reason}";
        }
    }
    public string TurnoutStateText
    {
        get
        {
            if (SelectedTurnout is not { } turnout) return "Choose a turnout.";
            // Manual turnouts show a confirmed position or ask for an observation, powered ones
            // show their position, and any other control type asks for a refresh.
            var manual = turnout.ControlType == "Manual"
                ? turnout.Confirmed ? ("Confirmed virtual position: " + turnout.Position) : "Manual switch position unconfirmed. Open Manual switch work to report an observation"
                : turnout.ControlType == "Powered"
                ? "Powered virtual point. Current position: " + turnout.Position
                : "Turnout control type unavailable. Refresh before operating";
            return manual + (turnout.Reason is null ? "" : ". " + ExplainDispatch(turnout.Reason));
        }
    }
    public string SignalStateText
    {
        get
        {
            if (SelectedSignal is not { } signal) return "Choose a signal.";
            // The aspect name falls back to AspectText, and the speed is shown only when it is
            // positive, so null or zero is left out.
            return $"Current indication: {signal.AspectName ?? AspectText(signal.Aspect)}" +
                (signal.MaximumSpeedMph is > 0 ? $". Maximum {signal.MaximumSpeedMph} mph" : "") +
                ". System: " + (string.IsNullOrEmpty(signal.SystemCode) ? "Unresolved rulebook" : signal.SystemCode) +
                (signal.OperatorHeld ? ". Your hold is applied." : signal.IsHeld ? ". Held by another safety condition." : ". No hold is applied.") +
                (signal.Reason is null ? "" : " " + ExplainDispatch(signal.Reason));
        }
    }
    public AsyncRelayCommand RequestRouteCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseRouteCommand { get; private set; } = null!;
    public AsyncRelayCommand TakeOverAutomationRouteCommand { get; private set; } = null!;
    public AsyncRelayCommand ResumeRouteAutomationCommand { get; private set; } = null!;
    public AsyncRelayCommand NormalTurnoutCommand { get; private set; } = null!;
    public AsyncRelayCommand ReverseTurnoutCommand { get; private set; } = null!;
    public AsyncRelayCommand HoldSignalCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseSignalCommand { get; private set; } = null!;
    private void InitializeDispatch()
    {
        // Manual switch commands are set up first, then one command per dispatch action, each
        // gated by its own Can flag.
        InitializeManualSwitches();
        RequestRouteCommand = new AsyncRelayCommand(() => DispatchAsync("route"), () => CanRequestRoute);
        ReleaseRouteCommand = new AsyncRelayCommand(() => DispatchAsync("release-route"), () => CanReleaseRoute);
        TakeOverAutomationRouteCommand = new AsyncRelayCommand(() => DispatchAsync("takeover-automation-route"), () => CanTakeOverAutomationRoute);
        ResumeRouteAutomationCommand = new AsyncRelayCommand(() => DispatchAsync("resume-route-automation"), () => CanResumeRouteAutomation);
        NormalTurnoutCommand = new AsyncRelayCommand(() => DispatchAsync("turnout", "Normal"), () => CanSetTurnout);
        ReverseTurnoutCommand = new AsyncRelayCommand(() => DispatchAsync("turnout", "Reverse"), () => CanSetTurnout);
        HoldSignalCommand = new AsyncRelayCommand(() => DispatchAsync("hold-signal"), () => CanHoldSignal);
        ReleaseSignalCommand = new AsyncRelayCommand(() => DispatchAsync("release-signal"), () => CanReleaseSignal);
    }
    public Task DispatchAsync(string action, string? position = null)
    {
        // An unknown action or a failed Can flag does nothing; only "turnout" accepts a position,
        // and it must pass IsCommandPosition.
        if (action switch { "route" => !CanRequestRoute || position is not null,
            "release-route" => !CanReleaseRoute || position is not null,
            "takeover-automation-route" => !CanTakeOverAutomationRoute || position is not null,
            "resume-route-automation" => !CanResumeRouteAutomation || position is not null,
            "turnout" => !CanSetTurnout || !ThreeWayTurnoutProtocol.IsCommandPosition(position),
            "hold-signal" => !CanHoldSignal || position is not null,
            "release-signal" => !CanReleaseSignal || position is not null, _ => true }) return Task.CompletedTask;
        // Route actions target the route id in "D" format, turnouts their string id, and signals
        // their node id in "D" format.
        var target = action is "route" or "release-route" or "takeover-automation-route" or "resume-route-automation"
            ? SelectedRoute!.RouteId.ToString("D")
            : action == "turnout" ? SelectedTurnout!.TurnoutId : SelectedSignal!.SignalNodeId.ToString("D");
        // Carries the dispatch revision seen by the user; only "route" sends a train, the route's
        // owner on a retry and otherwise RouteTrain.
        var intent = new SimulationDispatchCommand(session!.SessionId, session.Dispatch!.Revision, action, target,
            action == "route" ? HasOwnedRouteRetry ? SelectedRoute!.TrainId : RouteTrain!.TrainId : null, position);
        // Set before the send; the change is not raised here.
        dispatchMessage = "Waiting for the dispatch action to complete.";
        return BeginCommand(async () =>
        {
            SimulationSessionResult result;
            try { result = await client.SendSimulationDispatchAsync(intent); }
            catch when (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId)
            {
                dispatchMessage = "The dispatch outcome is unknown. Refresh the current state before choosing again.";
                throw;
            }
            // The success text is chosen per action, and failures go through ExplainDispatch; a
            // result from a replaced session leaves the message unchanged.
            if (!disposed && ScopeCurrent && session?.SessionId == intent.SessionId) dispatchMessage = result.Success
                ? action == "route" ? "Route request accepted. Check its current state below."
                    : action == "release-route" ? "Route release accepted. Protection remains until release is complete."
                    : action == "takeover-automation-route" ? "Automation takeover saved. Check the selected route before releasing it."
                    : action == "resume-route-automation" ? "Automation resume saved. A new authored action must acquire the route."
                    : action == "turnout" ? "Turnout request accepted. Check its current position below."
                    : action == "hold-signal" ? "Signal hold request accepted. Check its current hold below."
                    : "Signal release request accepted. Other safety conditions still apply."
                : ExplainDispatch(result.ErrorMessage);
            // The result is returned so BeginCommand can process the outcome.
            return result;
        }, intent.SessionId);
    }
}
