/*
 * Holds the account view model's state for picking up and coupling freight on the control train,
 * conductor switching orders, crew paperwork, the restricted-speed distance entry and dispatch to
 * points and signals, plus the resets for formation and cab state. Most members are Boolean gates
 * that combine the stop flag, busy flags, backend reachability, client capability and operator
 * confirmations. Commands query these gates to decide whether they are enabled.
 * BeginPhysicalDispatchAsync is the one request path here: it builds and validates an intent,
 * marks dispatch busy, awaits the client, then checks the runtime identity and payload again
 * before adopting the returned board by session and revision. Typed numbers are parsed with the
 * invariant culture, so a comma decimal fails to parse and keeps the related action disabled.
 */
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The conductor's freight of the account surface (orders sent through ConductorFreightRequestScope of .RequestScopes, the pickup and
/// coupling gates the freight request of .CommandScopes checks), the crew paperwork export (.RequestScopes), the job
/// choices, the restricted-speed report (.WorkRunners), the dispatch request the point commands send (.Announcements),
/// and the clearing of the formation and cab scopes when the startup is lost.
/// </summary>
public sealed partial class UserAccountViewModel
{
    // ---- Freight of the control train (pickup and coupling) ----

    private SimulationFreightCut? physicalFreightCut;
    /// <summary>
    /// Starts as a whole pickup, so the chosen car ids are ignored until the operator turns this
    /// off.
    /// </summary>
    private bool physicalFreightWholePickup = true;
    /// <summary>
    /// Starts as Empty rather than default, so Contains in PhysicalFreightPickupCars can be called
    /// before any car is chosen.
    /// </summary>
    private ImmutableArray<Guid> physicalFreightPickupCarIds = ImmutableArray<Guid>.Empty;

    /// <summary>The cuts are read anew with each freight answer, so the chosen cut is taken again by id; a cleared box keeps it.</summary>
    public SimulationFreightCut? PhysicalFreightCut
    {
        // Example: the stored cut has id X and a new freight answer lists a cut X with updated
        // cars, so the new instance is returned; if X is no longer listed, the old stored instance
        // is returned.
        get => physicalFreightCut is { } chosen ? PhysicalFreightCuts.FirstOrDefault(cut => cut.CutId == chosen.CutId) ?? chosen : null;
        // The field keeps the instance that was passed in, and SetProperty returns true only on a
        // real change, so freight state is notified only then.
        set { if (value is not null && SetProperty(ref physicalFreightCut, value)) NotifyPhysicalFreightState(); }
    }

    /// <summary>The whole cut is picked up; otherwise only the chosen cars are.</summary>
    public bool PhysicalFreightWholePickup
    {
        get => physicalFreightWholePickup;
        set { if (SetProperty(ref physicalFreightWholePickup, value)) NotifyPhysicalFreightState(); }
    }

    /// <summary>The chosen cars of the selected cut, in the cut's own order.</summary>
    private IEnumerable<SimulationConductorEquipment> PhysicalFreightPickupCars() =>
        physicalFreightCut is { Cars.IsDefault: false } cut
            ? cut.Cars.Where(car => physicalFreightPickupCarIds.Contains(car.RollingStockId))
            : [];

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a partial pickup needs at least one chosen car and a
    /// positive length. For example "12.5" passes, while "12,5" and "0" do not. The cut must still
    /// appear by id in the current snapshot.
    /// </summary>
    private bool MayPickupPhysicalFreight =>
        MayReadPhysicalFreight && physicalFreight is not null && physicalFreightConfirmed
        && physicalFreightCut is { CanPickup: true } cut && physicalFreight.Freight.Cuts.Any(row => row.CutId == cut.CutId)
        && (physicalFreightWholePickup
            || PhysicalFreightPickupCars().Any()
               && double.TryParse(physicalFreightPickupLength, NumberStyles.Float, CultureInfo.InvariantCulture, out double length) && length > 0);

    /// <summary>
    /// Coupling needs no length, but the chosen cut must be the snapshot's CouplingCutId.
    /// </summary>
    private bool MayBeginPhysicalFreightCoupling =>
        MayReadPhysicalFreight && physicalFreight is { CanCouple: true } freight && physicalFreightConfirmed
        && physicalFreightCut is { } cut && freight.CouplingCutId == cut.CutId;

    /// <summary>The front of the control train as the operator confirmed it, or nothing when unconfirmed.</summary>
    private PhysicalFreightPosition? PhysicalFreightReport() =>
        physicalFreightConfirmed && controlTrain?.Position is { } position
            ? new PhysicalFreightPosition(position.EdgeId, position.OffsetMm, position.FacingIncreasing)
            : null;

    // ---- Conductor freight (switching orders) ----

    private PhysicalFreightSnapshot? physicalConductorFreight;
    private bool physicalConductorFreightBusy;
    private string? physicalConductorFreightMessage;
    private bool physicalConductorFrontConfirmed;
    private bool physicalConductorOrderConfirmed;
    /// <summary>
    /// Starts at "0", which fails the length &gt; 0 test, so an order that needs a length stays
    /// disabled until a measured value is typed.
    /// </summary>
    private string physicalConductorOrderCutLength = "0";
    private ImmutableArray<SimulationConductorFreightProgress> physicalConductorOrderDrafts = ImmutableArray<SimulationConductorFreightProgress>.Empty;

    public string PhysicalConductorFreightMessage => physicalConductorFreightMessage ?? "";

    public ImmutableArray<SimulationConductorFreightProgress> PhysicalConductorOrderDrafts => physicalConductorOrderDrafts;

    public string PhysicalConductorOrderCutLength
    {
        get => physicalConductorOrderCutLength;
        // A null from the binding is stored as an empty string.
        set => SetProperty(ref physicalConductorOrderCutLength, value ?? "");
    }

    public bool PhysicalConductorOrderConfirmed
    {
        get => physicalConductorOrderConfirmed;
        set => SetProperty(ref physicalConductorOrderConfirmed, value);
    }

    public bool PhysicalConductorFrontConfirmed
    {
        get => physicalConductorFrontConfirmed;
        set => SetProperty(ref physicalConductorFrontConfirmed, value);
    }

    /// <summary>Reloads the order drafts from the saved orders of the conductor job.</summary>
    private void LoadPhysicalConductorOrderDraft()
    {
        // The drafts are replaced as a whole from the job's saved orders, so edited drafts are
        // overwritten. A default array becomes Empty.
        physicalConductorOrderDrafts = PhysicalConductor?.Freight is { Orders.IsDefault: false } work
            ? work.Orders
            : ImmutableArray<SimulationConductorFreightProgress>.Empty;
        // Only the drafts are notified here. The derived order properties are raised through
        // NotifyPhysicalConductorFreightState.
        OnPropertyChanged(nameof(PhysicalConductorOrderDrafts));
    }

    /// <summary>The first order on the active leg with no completed move; none when no leg is active.</summary>
    public SimulationConductorFreightOrder? NextPhysicalConductorOrder =>
        PhysicalConductor?.Freight is { ActiveLegIndex: { } leg } work && !work.Orders.IsDefault
            ? work.Orders.FirstOrDefault(progress => progress.Order.LegIndex == leg && progress.CompletedMoveSequence is null)?.Order
            : null;

    /// <summary>A setout always needs a measured length; a pickup only when it takes fewer cars than the cut holds.</summary>
    public bool NextPhysicalConductorOrderNeedsLength =>
        NextPhysicalConductorOrder is { } next
        && (next.Action == "setout-cars"
            || physicalConductorFreight?.Freight.Cuts.FirstOrDefault(cut => cut.CutId == next.CutId) is { } cut && next.CarIds.Length < cut.Cars.Length);

    /// <summary>The confirmed front of the train, reported with each switching move.</summary>
    private PhysicalFreightPosition? PhysicalConductorFrontReport() =>
        physicalConductorFrontConfirmed && controlTrain?.Position is { } position
            ? new PhysicalFreightPosition(position.EdgeId, position.OffsetMm, position.FacingIncreasing)
            : null;

    /// <summary>
    /// Shared gate for every conductor action. The conductor job must list the action in
    /// AllowedActions, and a default AllowedActions array blocks every action. Any busy physical
    /// operation also blocks it.
    /// </summary>
    private bool MayPhysicalConductorAction(string action) =>
        !IsStopping && !physicalConductorFreightBusy && !physicalOperationsBusy && CanContactBackend
        && client is IPhysicalConductorFreightClient && PhysicalEngineer is not null
        && PhysicalConductor is { AllowedActions.IsDefault: false } conductor && conductor.AllowedActions.Contains(action);

    /// <summary>
    /// Only the order part of each draft is validated; progress fields are not.
    /// </summary>
    private bool MaySavePhysicalConductorOrders =>
        MayPhysicalConductorAction("save-conductor-orders")
        && SimulationConductorFreightValidation.ValidOrders([.. physicalConductorOrderDrafts.Select(row => row.Order)]);

    private bool MayBeginPhysicalConductorSwitching =>
        MayPhysicalConductorAction("begin-conductor-switching") && physicalConductorFreight is not null;

    private bool MayReturnPhysicalConductorStop =>
        MayPhysicalConductorAction("return-conductor-stop") && physicalConductorFreight is not null;

    private bool MayFinishPhysicalConductorSwitching =>
        MayPhysicalConductorAction("finish-conductor-switching") && physicalConductorFreight is not null;

    /// <summary>
    /// When a length is needed it must lie strictly between 0 and 1,000,000. For example "250"
    /// passes, while "0" and "1000000" fail.
    /// </summary>
    private bool MayExecutePhysicalConductorOrder =>
        MayPhysicalConductorAction("execute-conductor-order") && physicalConductorFreight is not null
        && NextPhysicalConductorOrder is not null && physicalConductorOrderConfirmed && PhysicalConductorFrontReport() is not null
        && (!NextPhysicalConductorOrderNeedsLength
            || double.TryParse(physicalConductorOrderCutLength, NumberStyles.Float, CultureInfo.InvariantCulture, out double length)
               && length > 0 && length < 1_000_000);

    /// <summary>
    /// Approach is never offered for a setout order, and unlike execute it needs no length.
    /// </summary>
    private bool MayApproachPhysicalConductorCut =>
        MayPhysicalConductorAction("approach-conductor-cut") && physicalConductorFreight is not null
        && NextPhysicalConductorOrder is { Action: not "setout-cars" } && physicalConductorOrderConfirmed && PhysicalConductorFrontReport() is not null;

    private void NotifyPhysicalConductorFreightState()
    {
        // The cut length is not in this list because its own setter raises the change.
        foreach (string property in new[]
                 {
                     nameof(PhysicalConductorFreightMessage), nameof(PhysicalConductorOrderDrafts), nameof(NextPhysicalConductorOrder),
                     nameof(NextPhysicalConductorOrderNeedsLength), nameof(PhysicalConductorOrderConfirmed), nameof(PhysicalConductorFrontConfirmed),
                 })
        {
            OnPropertyChanged(property);
        }
    }

    // ---- Jobs and crew paperwork ----

    private PhysicalScheduleDefinition? physicalJobSchedule;
    private PhysicalControlTrain? physicalJobTrain;
    private Guid? physicalEngineerId;
    private bool paperworkBusy;
    private Guid? paperworkNoticeJobId;
    private string? crewPaperworkMessage;

    /// <summary>The trains a job may be given to: the trains of the running control.</summary>
    public ImmutableArray<PhysicalControlTrain> PhysicalJobTrains => ControlTrains;

    /// <summary>
    /// A null message is shown as empty text.
    /// </summary>
    public string CrewPaperworkMessage => crewPaperworkMessage ?? "";

    /// <summary>The crew packet of the operator's engineer job can be saved as a PDF.</summary>
    public bool CanSaveCrewPaperwork =>
        !IsStopping && !paperworkBusy && CanContactBackend && savePdfPicker is not null && client is ICrewPaperworkClient
        && HasPhysicalFormalSession && PhysicalEngineer is not null && ControlScope() is not null;

    /// <summary>
    /// The message and the save gate are raised together because a paperwork attempt changes both
    /// the busy flag and the text.
    /// </summary>
    private void NotifyCrewPaperwork()
    {
        OnPropertyChanged(nameof(CrewPaperworkMessage));
        OnPropertyChanged(nameof(CanSaveCrewPaperwork));
    }

    // ---- Restricted speed ----

    private string restrictedVisibleDistance = "";

    /// <summary>The open restricted-speed encounter of the control train.</summary>
    private PhysicalRestrictedSnapshot? physicalRestrictedEncounter =>
        HasPhysicalControl && controlTrain is { } train && !physicalControl!.Trains.IsDefault
            ? physicalControl.Trains.FirstOrDefault(row => row.TrainId == train.TrainId)?.Restricted
            : null;

    /// <summary>The distance (mm) the operator can see ahead, typed for a visual clearance.</summary>
    public string RestrictedVisibleDistance
    {
        get => restrictedVisibleDistance;
        // A null from the binding is stored as an empty string.
        set => SetProperty(ref restrictedVisibleDistance, value ?? "");
    }

    /// <summary>
    /// "NaN" parses but fails &gt; 0, and "Infinity" parses but fails IsFinite, so only positive
    /// finite distances count.
    /// </summary>
    private bool TryRestrictedVisibleDistance(out double distance) =>
        double.TryParse(restrictedVisibleDistance, NumberStyles.Float, CultureInfo.InvariantCulture, out distance)
        && distance > 0 && double.IsFinite(distance);

    // ---- Dispatch (points and signals) ----

    private bool physicalDispatchBusy;

    /// <summary>Sends one dispatch request for the selected point or signal and adopts the board it returns.</summary>
    private async Task BeginPhysicalDispatchAsync(string path, string? position)
    {
        // These early returns set no message, so a second click while busy does nothing visible.
        if (IsStopping || physicalDispatchBusy || client is not IPhysicalDispatchClient dispatchClient || ControlScope() is not { } scope)
        {
            return;
        }
        // A read path, or any other path, yields no resource. A route id is sent as its string
        // form.
        string? resource = path switch
        {
            PhysicalDispatchProtocol.TurnoutPath or PhysicalDispatchProtocol.AttestTurnoutPath => PhysicalPoint?.TurnoutId,
            PhysicalDispatchProtocol.HoldSignalPath or PhysicalDispatchProtocol.ReleaseSignalPath => PhysicalSignal?.Name,
            PhysicalDispatchProtocol.RoutePath or PhysicalDispatchProtocol.ReleaseRoutePath => SelectedPhysicalDispatchRoute?.RouteId.ToString(),
            _ => null,
        };
        PhysicalManualSwitchReportIntent? manualReport = null;
        // For a switch report, the position comes from the pending manual request and overrides
        // the position argument.
        if (path == PhysicalDispatchProtocol.AttestTurnoutPath)
        {
            // A switch report answers the pending (or timed-out) hand-throw request for the point.
            if (physicalDispatch is not { ManualRequests.IsDefault: false } held || held.ManualRequests.FirstOrDefault(IsManualRequestForPoint) is not { } pending)
            {
                // No pending request for the point means no request is sent, and only the message
                // changes.
                PhysicalDispatchMessage = DispatchReason("physical_dispatch_request_invalid");
                return;
            }
            position = pending.Position;
            // The evidence is trimmed and tied to the pending request's id.
            manualReport = new PhysicalManualSwitchReportIntent(PhysicalManualEvidence.Trim(), pending.RequestId);
        }
        // A read always sends revision 0. Writes send the held board's revision, or 0 when no
        // board is held. A train id is sent only on the route path.
        var intent = new PhysicalDispatchRequest(scope, path == PhysicalDispatchProtocol.ReadPath ? 0 : physicalDispatch?.Revision ?? 0, resource,
            path == PhysicalDispatchProtocol.RoutePath ? SelectedPhysicalRouteTrain?.Train?.TrainId : null, position, manualReport);
        // Validation runs before the busy flag is set, so a rejected intent leaves the view idle.
        if (!PhysicalDispatchProtocol.ValidRequest(intent, path))
        {
            PhysicalDispatchMessage = DispatchReason("physical_dispatch_request_invalid");
            return;
        }
        // The board and runtime are captured before the await so the answer is checked against the
        // state at send time.
        PhysicalDispatchSnapshot? previous = physicalDispatch;
        Guid? host = observation.RuntimeInstanceId;
        // While this is set, both the early guard and MayDispatchPhysical block, so only one
        // dispatch is in flight.
        physicalDispatchBusy = true;
        PhysicalDispatchMessage = "";
        NotifyPhysicalDispatchState();
        PhysicalDispatchResult result;
        try
        {
            result = await dispatchClient.SendPhysicalDispatchAsync(path, intent, stop.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a closed view during a stop and as an interrupted
            // request otherwise.
            result = new PhysicalDispatchResult(false, null!, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other failure maps to one uncertain-outcome code.
            result = new PhysicalDispatchResult(false, null!, "account_outcome_uncertain");
        }
        // The busy flag is cleared before the stop check, so it does not stay set if the view
        // stops.
        physicalDispatchBusy = false;
        if (IsStopping)
        {
            // After a stop, no board, message or notification is changed.
            return;
        }
        ApplyCurrent();
        // A changed runtime instance or a mismatched payload turns the result into
        // account_payload_invalid. The user id used here is the current one.
        if (host != observation.RuntimeInstanceId || !PhysicalDispatchValidation.Matches(result, intent, path, observation.Snapshot.UserId, previous))
        {
            result = new PhysicalDispatchResult(false, null!, "account_payload_invalid");
        }
        // The board is adopted regardless of Success when none is held, when its session differs,
        // or when its revision is not lower. For example, with session S at revision 7 held, S at
        // 6 is dropped, S at 7 is adopted, and session T at 1 is adopted.
        if (result.Dispatch is { } board && (physicalDispatch is null || board.Control.SessionId != physicalDispatch.Control.SessionId
                || board.Revision >= physicalDispatch.Revision))
        {
            physicalDispatch = board;
            physicalDispatchHost = host;
            // Marks the board as read, which MayDispatchPhysical requires before any write.
            dispatchObserved = true;
        }
        // A success clears the message instead of showing a confirmation.
        PhysicalDispatchMessage = result.Success ? "" : DispatchReason(result.ErrorMessage);
        NotifyPhysicalDispatchState();
    }

    /// <summary>Dispatch may be sent: the board was read for the running control and no request is out.</summary>
    private bool MayDispatchPhysical =>
        !IsStopping && !physicalDispatchBusy && HasPhysicalControl && CanContactBackend && client is IPhysicalDispatchClient
        && dispatchObserved && physicalDispatch is { } board && physicalDispatchHost == observation.RuntimeInstanceId
        && board.Control.SessionId == physicalControl!.SessionId;

    private void InitializeDispatchCommands()
    {
        // Normal and Reverse share the turnout path and differ only in the position argument.
        SetPhysicalPointNormalCommand = PhysicalDispatchCommand(PhysicalDispatchProtocol.TurnoutPath, () => MayDispatchPhysical && PhysicalPoint is { CanSet: true }, "Normal");
        SetPhysicalPointReverseCommand = PhysicalDispatchCommand(PhysicalDispatchProtocol.TurnoutPath, () => MayDispatchPhysical && PhysicalPoint is { CanSet: true }, "Reverse");
        HoldPhysicalSignalCommand = PhysicalDispatchCommand(PhysicalDispatchProtocol.HoldSignalPath, () => MayDispatchPhysical && PhysicalSignal is { CanHold: true });
        ReleasePhysicalSignalCommand = PhysicalDispatchCommand(PhysicalDispatchProtocol.ReleaseSignalPath, () => MayDispatchPhysical && PhysicalSignal is { CanRelease: true });
        // The report needs trimmed evidence that is valid and a pending manual request for the
        // selected point. The position is then taken from that request.
        ReportPhysicalSwitchCommand = PhysicalDispatchCommand(PhysicalDispatchProtocol.AttestTurnoutPath,
            () => MayDispatchPhysical && PhysicalPoint is not null && PhysicalDispatchProtocol.ValidEvidence(PhysicalManualEvidence?.Trim())
                && physicalDispatch!.ManualRequests is { IsDefault: false } requests && requests.Any(IsManualRequestForPoint));
    }

    // ---- Scopes cleared when the startup is lost ----

    private void ClearPhysicalFormationScope()
    {
        // The visible formation fields are reset first, with the page text set back to "1 / 1".
        ShowPhysicalFormation = false;
        PhysicalFormationTrain = null;
        CanSelectPhysicalFormationTrain = false;
        PhysicalFormationStatus = string.Empty;
        PhysicalFormationPower = string.Empty;
        PhysicalFormationSavedLength = string.Empty;
        PhysicalFormationStock = [];
        SelectedPhysicalFormationStock = null;
        PhysicalFormationSearch = string.Empty;
        PhysicalFormationPage = "1 / 1";
        // The backing snapshot and its host are cleared last.
        physicalFormation = null;
        physicalFormationHost = null;
    }

    private void ClearCabAssignmentScope()
    {
        // Clearing the snapshot means the next adopted cab result in ApplyResult skips the
        // revision comparison, since that comparison needs a held snapshot.
        physicalCabs = null;
        physicalCabHost = null;
        physicalCabUser = null;
        physicalCabOrganization = null;
        physicalCabMount = null;
        physicalCabLayout = null;
        physicalCabSession = null;
        physicalCabCatalog = null;
        physicalCabDefinition = null;
        // No notification is raised here, so the caller has to notify after this reset.
        cabObservationUnconfirmed = false;
        cabMessage = null;
        // A pending takeover confirmation is also dropped, so it cannot carry over to a new
        // startup.
        ClearCabTakeoverConfirmation();
    }
}
