/*
 * Holds the state of three crew work panels on the control train (maintenance-of-way, mechanical
 * work and car inspection) and the names and titles that conductor work rows are shown with. Each
 * panel keeps the snapshot it last adopted together with the runtime instance it came from. It
 * shows a ledger only while that host is observation.RuntimeInstanceId and the snapshot belongs to
 * the current ControlScope, so a snapshot from another host or session reads as none. An action
 * passes through a begin step, a request step that calls the panel's client, and an apply step
 * that takes the reply; for mechanical work that step turns a reply that does not match the
 * request into a failure and adopts only a snapshot not older than the one held. Form setters
 * store null text as "" and call the panel's Notify method, so the command gates are checked again
 * on each edit.
 */
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The crew work of the account surface on the control train: maintenance-of-way (run by
/// RunPhysicalTrackWorkAsync, .WorkRunners, over the operation scope of .OperationScopes), mechanical work (run by
/// RunPhysicalMechanicAsync, .WorkRunners), car inspection, and the names and titles the history lines of
/// .Announcements use for passenger, baggage, station cargo, industry and hosted-phone rows.
/// </summary>
public sealed partial class UserAccountViewModel
{
    // ---- Facts of physical control that a subsystem snapshot was adopted against ----

    private (Guid SessionId, long Revision)? physicalTrackWorkControlFacts;
    private (Guid SessionId, long Revision)? physicalMechanicControlFacts;
    private (Guid SessionId, long Revision)? physicalInspectionControlFacts;
    private (Guid SessionId, long Revision)? physicalIndustryControlFacts;
    private (Guid SessionId, long Revision)? physicalFreightControlFacts;

    /// <summary>
    /// Null when no physical control is held; otherwise its session id and revision, the pair each
    /// Capture method below stores for its panel.
    /// </summary>
    private (Guid SessionId, long Revision)? CurrentControlFacts() =>
        physicalControl is { } control ? (control.SessionId, control.Revision) : null;

    /// <summary>
    /// Each records the control pair current at the call; mechanical Apply calls its capture after
    /// it may have replaced physicalControl, so the pair reflects the control that came with the
    /// reply.
    /// </summary>
    private void CapturePhysicalTrackWorkControlFacts() => physicalTrackWorkControlFacts = CurrentControlFacts();
    private void CapturePhysicalMechanicControlFacts() => physicalMechanicControlFacts = CurrentControlFacts();
    private void CapturePhysicalInspectionControlFacts() => physicalInspectionControlFacts = CurrentControlFacts();
    private void CapturePhysicalIndustryControlFacts() => physicalIndustryControlFacts = CurrentControlFacts();
    private void CapturePhysicalFreightControlFacts() => physicalFreightControlFacts = CurrentControlFacts();

    // ---- Maintenance-of-way ----

    private PhysicalTrackWorkSnapshot? physicalTrackWork;
    /// <summary>
    /// The runtime instance the snapshot came from; PhysicalTrackWorkLedger hides the snapshot when
    /// this differs from observation.RuntimeInstanceId.
    /// </summary>
    private Guid? physicalTrackWorkHost;
    private bool physicalTrackWorkBusy;
    private string? physicalTrackWorkMessage;
    private bool physicalTrackWorkRefreshPending;
    private bool physicalTrackWorkExpanded;
    /// <summary>
    /// The confirmation checkbox, needed by the request gate and by every action gate.
    /// </summary>
    private bool physicalTrackWorkConfirmed;
    private string physicalTrackWorkRequestText = "";
    private string physicalTrackWorkReportText = "";
    private SimulationTrackWorkChoice? physicalTrackWorkSelection;
    private ImmutableArray<Guid> physicalTrackWorkBlockIds = ImmutableArray<Guid>.Empty;
    /// <summary>
    /// The one in-flight track-work task; BeginPhysicalTrackWorkAsync hands it back to callers
    /// instead of starting a second one, and the read gate stays closed while it is set.
    /// </summary>
    private Task<PhysicalTrackWorkResult>? physicalTrackWorkOperation;
    /// <summary>
    /// A per-operation scope that BeginPhysicalTrackWork replaces; the request and apply steps do
    /// nothing while it is null.
    /// </summary>
    private PhysicalTrackWorkOperationScope? physicalTrackWorkScope;

    public string PhysicalTrackWorkMessage => physicalTrackWorkMessage ?? "";

    public bool PhysicalTrackWorkConfirmed
    {
        get => physicalTrackWorkConfirmed;
        // Notifies only when the value actually changed, so the commands check again; confirmation
        // is part of every gate.
        set { if (SetProperty(ref physicalTrackWorkConfirmed, value)) NotifyPhysicalTrackWorkState(); }
    }

    public string PhysicalTrackWorkRequestText
    {
        get => physicalTrackWorkRequestText;
        // A null from the binding is stored as "", so the whitespace checks in the gates never see
        // null.
        set { if (SetProperty(ref physicalTrackWorkRequestText, value ?? "")) NotifyPhysicalTrackWorkState(); }
    }

    public string PhysicalTrackWorkReportText
    {
        get => physicalTrackWorkReportText;
        // Report text gates only report-clear and cancel.
        set { if (SetProperty(ref physicalTrackWorkReportText, value ?? "")) NotifyPhysicalTrackWorkState(); }
    }

    /// <summary>The maintenance-of-way ledger this view read for the running control session.</summary>
    public SimulationTrackWorkSnapshot? PhysicalTrackWorkLedger =>
        physicalTrackWork is { } held && physicalTrackWorkHost == observation.RuntimeInstanceId
        && ControlScope() is { } scope && PhysicalTrackWorkValidation.SameScope(scope, held.Scope)
            ? held.TrackWork
            : null;

    /// <summary>The blocks a work request may name: the ledger's authored blocks.</summary>
    public ImmutableArray<SimulationTrackWorkBlock> PhysicalTrackWorkBlocks =>
        PhysicalTrackWorkLedger is { Blocks.IsDefault: false } ledger ? ledger.Blocks : ImmutableArray<SimulationTrackWorkBlock>.Empty;

    /// <summary>
    /// The ids last copied from PhysicalTrackWorkChosenBlocks.
    /// </summary>
    public ImmutableArray<Guid> SelectedPhysicalTrackWorkBlockIds => physicalTrackWorkBlockIds;

    /// <summary>
    /// Null without a ledger in scope or a selection, and null when the selected id is no longer
    /// among the ledger's work after a reload.
    /// </summary>
    public SimulationTrackWork? CurrentPhysicalTrackWork =>
        PhysicalTrackWorkLedger is { Work.IsDefault: false } ledger && physicalTrackWorkSelection is { } selected
            ? ledger.Work.FirstOrDefault(work => work.WorkId == selected.Id)
            : null;

    /// <summary>
    /// Capability only: it ignores busy and in-flight state, which MayReadPhysicalTrackWork adds.
    /// </summary>
    public bool CanReadPhysicalTrackWork =>
        !IsStopping && HasPhysicalControl && CanContactBackend && client is IPhysicalTrackWorkClient;

    private bool MayReadPhysicalTrackWork => CanReadPhysicalTrackWork && !physicalTrackWorkBusy && physicalTrackWorkOperation is null;

    /// <summary>
    /// Example: CanRequest true, two blocks chosen, confirmed true and request text "  " still
    /// fail, because the text is only whitespace.
    /// </summary>
    private bool MayRequestPhysicalTrackWork =>
        MayReadPhysicalTrackWork && PhysicalTrackWorkLedger is { CanRequest: true } && !physicalTrackWorkBlockIds.IsEmpty
        && !string.IsNullOrWhiteSpace(physicalTrackWorkRequestText) && physicalTrackWorkConfirmed;

    /// <summary>
    /// The current work's AllowedActions decides which actions are offered. Report-clear and cancel
    /// also need report text that is not blank, so a cancel with empty report text stays disabled
    /// even when allowed and confirmed.
    /// </summary>
    private bool MayPhysicalTrackWorkAction(string action) =>
        MayReadPhysicalTrackWork && CurrentPhysicalTrackWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action)
        && physicalTrackWorkConfirmed
        && (action is not ("report-clear" or "cancel") || !string.IsNullOrWhiteSpace(physicalTrackWorkReportText));

    /// <summary>A released work whose ledger has not yet saved the release.</summary>
    private bool PhysicalTrackWorkReleaseUnsaved(SimulationTrackWork work) =>
        work.Status is "released" or "cleared" && PhysicalTrackWorkLedger is { } ledger && ledger.SavedRevision != ledger.Revision;

    /// <summary>
    /// PackageDoorProtocol.Words is tried first. Only when it returns null does a null or empty
    /// reason become "" and any other reason go to SimulationSessionViewModel.ExplainTrackWork with
    /// the status.
    /// </summary>
    private static string ExplainPhysicalTrackWork(string? reason, string? status = null) =>
        PackageDoorProtocol.Words(reason) ?? (reason is null or "" ? "" : SimulationSessionViewModel.ExplainTrackWork(reason, status));

    /// <summary>
    /// Assigned in InitializeWorkCommands; the notify methods use ?. so a call made before that
    /// skips it.
    /// </summary>
    public IAsyncRelayCommand RefreshPhysicalTrackWorkCommand { get; private set; } = null!;

    private Task<PhysicalTrackWorkResult> BeginPhysicalTrackWorkAsync(string action)
    {
        // The check and the store happen under gate, so two callers cannot both see no operation
        // and start two runs.
        lock (gate)
        {
            if (physicalTrackWorkOperation is { } running)
            {
                // A caller arriving while an operation runs gets that operation's task, whatever
                // action it was started for; the caller's own action is not sent.
                return running;
            }
            // RunContinuationsAsynchronously keeps code that awaits this task from running inline
            // on the thread that completes it.
            var completion = new TaskCompletionSource<PhysicalTrackWorkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            physicalTrackWorkOperation = completion.Task;
            // Not awaited: the run is handed the completion source, and the caller waits on its
            // task instead.
            _ = RunPhysicalTrackWorkAsync(action, completion);
            return completion.Task;
        }
    }

    /// <summary>Starts one track-work operation: its scope holds the action until the reply is applied.</summary>
    private void BeginPhysicalTrackWork(string action)
    {
        // A new scope per operation, with reading true only for "read"; it replaces any earlier
        // scope, so later request and apply calls act on this one.
        var operation = new TrackWorkActionScope { owner = this, action = action };
        physicalTrackWorkScope = new PhysicalTrackWorkOperationScope { operation = operation, reading = action == "read" };
    }

    private Task<PhysicalTrackWorkResult>? BeginPhysicalTrackWorkRequest(string path, out Guid? host, out Guid? actor,
        out Guid? organization, out UserAccountStatus? initiatedStatus)
    {
        host = null;
        actor = null;
        organization = null;
        initiatedStatus = null;
        // Without a scope nothing is sent and all outputs stay null.
        if (physicalTrackWorkScope is not { } scope)
        {
            return null;
        }
        scope.path = path;
        // The outputs are copied from the scope after BeginTrackWorkRequest runs, so they carry
        // whatever that call leaves there.
        scope.BeginTrackWorkRequest();
        host = scope.host;
        actor = scope.actor;
        organization = scope.organization;
        initiatedStatus = scope.initiatedStatus;
        return scope.request;
    }

    private void ApplyTrackWork(PhysicalTrackWorkResult result, bool reading, Guid? host, Guid? actor, Guid? organization,
        UserAccountStatus? initiatedStatus)
    {
        // A reply that arrives with no scope is dropped.
        if (physicalTrackWorkScope is not { } scope)
        {
            return;
        }
        // All reply values are written into the scope before ApplyTrackWorkResult, which reads
        // them from there.
        scope.result = result;
        scope.reading = reading;
        scope.host = host;
        scope.actor = actor;
        scope.organization = organization;
        scope.initiatedStatus = initiatedStatus;
        scope.ApplyTrackWorkResult();
    }

    /// <summary>The operation ended: busy is cleared and the panel notified.</summary>
    private void ReleasePhysicalTrackWork()
    {
        // Busy is cleared even when no scope exists; only the notification is skipped then.
        physicalTrackWorkBusy = false;
        physicalTrackWorkScope?.operation.NotifyTrackWorkState();
    }

    /// <summary>
    /// Builds its own read-action scope and leaves physicalTrackWorkScope as it is.
    /// </summary>
    private void RefreshPhysicalTrackWork() =>
        new TrackWorkActionScope { owner = this, action = "read" }.RefreshIfPending();

    /// <summary>
    /// View-side properties first, then the six model-side ones, then the refresh command, so every
    /// gate is checked against the same state.
    /// </summary>
    private void NotifyPhysicalTrackWorkState()
    {
        NotifyPhysicalTrackWorkViewState();
        foreach (string property in new[]
                 {
                     nameof(PhysicalTrackWorkMessage), nameof(PhysicalTrackWorkLedger), nameof(PhysicalTrackWorkBlocks),
                     nameof(CurrentPhysicalTrackWork), nameof(CanReadPhysicalTrackWork), nameof(PhysicalTrackWorkConfirmed),
                 })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalTrackWorkCommand?.NotifyCanExecuteChanged();
    }

    // ---- Mechanical work ----

    private PhysicalMechanicSnapshot? physicalMechanic;
    /// <summary>
    /// Compared with observation.RuntimeInstanceId before the mechanical ledger is shown.
    /// </summary>
    private Guid? physicalMechanicHost;
    private bool physicalMechanicBusy;
    private string? physicalMechanicMessage;
    private bool physicalMechanicRefreshPending;
    private bool physicalMechanicRefreshing;
    private bool physicalMechanicExpanded;
    /// <summary>
    /// The in-flight mechanical task, set under gate by BeginPhysicalMechanicAsync; while it is
    /// set, MayReadPhysicalMechanic is false, and so is every mechanical gate built on it.
    /// </summary>
    private Task<PhysicalMechanicResult>? physicalMechanicOperation;
    /// <summary>
    /// The selected work order; Apply sets it to the new order after a create, and choosing another
    /// unit clears it.
    /// </summary>
    private SimulationInspectionChoice? physicalMechanicWork;
    private SimulationInspectionChoice? physicalMechanicUnit;
    private string physicalMechanicText = "";
    /// <summary>
    /// The work kind sent with create; it must be in SimulationMechanicProtocol.WorkKinds for the
    /// create gate to open.
    /// </summary>
    private string physicalMechanicKind = "corrective";
    private string physicalMechanicSystem = "";
    private string physicalMechanicOutcome = "";
    private string physicalMechanicServiceability = "";
    /// <summary>
    /// The speed for a restricted release; it is sent as double, and the gate accepts only values
    /// above 0 up to 125.
    /// </summary>
    private decimal? physicalMechanicMaximumSpeed;
    /// <summary>
    /// The action of the request being sent, set only once a request is built; Apply treats null as
    /// read when choosing its message, and ReleasePhysicalMechanic clears it.
    /// </summary>
    private string? physicalMechanicAction;
    /// <summary>
    /// True only for a create sent while the train moves; it selects the waiting and success
    /// messages about the restrictive stop.
    /// </summary>
    private bool physicalMechanicReportedMoving;

    public string PhysicalMechanicMessage => physicalMechanicMessage ?? "";

    /// <summary>
    /// A read in BeginPhysicalMechanicAsync turns this on; it raises its own change through
    /// SetProperty.
    /// </summary>
    public bool PhysicalMechanicRefreshing
    {
        get => physicalMechanicRefreshing;
        set => SetProperty(ref physicalMechanicRefreshing, value);
    }

    /// <summary>A bound list replaced under the held unit writes null back, which is not taken as a choice; another unit drops the work chosen for the earlier one.</summary>
    public SimulationInspectionChoice? PhysicalMechanicUnit
    {
        // While this property is being reshown the getter gives null, so the box clears.
        get => physicalIndustryReshowing == nameof(PhysicalMechanicUnit) ? null : physicalMechanicUnit;
        set
        {
            if (value is null && physicalIndustryReshowing is null && physicalMechanicUnit is not null)
            {
                ReshowPhysicalIndustryChoice(nameof(PhysicalMechanicUnit));
            }
            // Only a unit that is not null and differs from the held one is stored, and then the
            // chosen work is dropped.
            if (value is not null && SetProperty(ref physicalMechanicUnit, value))
            {
                physicalMechanicWork = null;
                NotifyPhysicalMechanicState();
            }
        }
    }

    public string PhysicalMechanicText
    {
        get => physicalMechanicText;
        set { if (SetProperty(ref physicalMechanicText, value ?? "")) NotifyPhysicalMechanicState(); }
    }

    /// <summary>
    /// Like the other form setters, this notifies only on an actual change; the kind and system
    /// must match the protocol lists for create.
    /// </summary>
    public string PhysicalMechanicKind { get => physicalMechanicKind; set { if (SetProperty(ref physicalMechanicKind, value ?? "")) NotifyPhysicalMechanicState(); } }

    /// <summary>The system area label chosen for a new work order ("Prime mover", "Air brakes", ...).</summary>
    public string PhysicalMechanicSystem { get => physicalMechanicSystem; set { if (SetProperty(ref physicalMechanicSystem, value ?? "")) NotifyPhysicalMechanicState(); } }

    public string PhysicalMechanicOutcome { get => physicalMechanicOutcome; set { if (SetProperty(ref physicalMechanicOutcome, value ?? "")) NotifyPhysicalMechanicState(); } }

    public string PhysicalMechanicServiceability { get => physicalMechanicServiceability; set { if (SetProperty(ref physicalMechanicServiceability, value ?? "")) NotifyPhysicalMechanicState(); } }

    public decimal? PhysicalMechanicMaximumSpeed { get => physicalMechanicMaximumSpeed; set { if (SetProperty(ref physicalMechanicMaximumSpeed, value)) NotifyPhysicalMechanicState(); } }

    /// <summary>A restricted release to service names a maximum speed.</summary>
    private bool PhysicalMechanicRestricted => physicalMechanicServiceability == "Restricted speed";

    /// <summary>Labels without an entry here pass through unchanged; an empty label fails the protocol's check.</summary>
    private string PhysicalMechanicSystemValue => physicalMechanicSystem switch
    {
        "Prime mover" => "PrimeMover", "Traction electrical" => "TractionElectrical", "Air brakes" => "AirBrakes",
        "Running gear" => "RunningGear", "Valve gear" => "ValveGear", _ => physicalMechanicSystem,
    };

    /// <summary>
    /// Labels other than the two known ones give null, which keeps the test gate closed.
    /// </summary>
    private string? PhysicalMechanicOutcomeValue => physicalMechanicOutcome switch { "Test passed" => "passed", "Test failed" => "failed", _ => null };

    /// <summary>
    /// Null for any other label; the release-to-service gate checks the label, not this value.
    /// </summary>
    private string? PhysicalMechanicServiceabilityValue => physicalMechanicServiceability switch
    {
        "Serviceable" => "serviceable", "Restricted speed" => "restricted", _ => null,
    };

    /// <summary>Clears the report form after its text was saved.</summary>
    private void ClearPhysicalMechanicReport()
    {
        // Goes through the setters, so each change raises its own notification; the unit, kind and
        // system stay for the next report.
        PhysicalMechanicText = "";
        PhysicalMechanicOutcome = "";
        PhysicalMechanicServiceability = "";
        PhysicalMechanicMaximumSpeed = null;
    }

    /// <summary>The mechanical ledger this view read for the running control session.</summary>
    public SimulationMechanicSnapshot? PhysicalMechanicLedger =>
        physicalMechanic is { } held && physicalMechanicHost == observation.RuntimeInstanceId
        && ControlScope() is { } scope && held.Control.SessionId == scope.ExpectedSessionId
            ? held.Mechanic
            : null;

    /// <summary>
    /// Looks up the selected work order by id in the current ledger; null once the id is gone or no
    /// ledger is in scope.
    /// </summary>
    public SimulationMechanicWork? CurrentPhysicalMechanicWork =>
        PhysicalMechanicLedger is { Work.IsDefault: false } ledger && physicalMechanicWork is { } selected
            ? ledger.Work.FirstOrDefault(work => work.WorkOrderId == selected.Id)
            : null;

    /// <summary>The control train is moving, so a fault report applies a restrictive stop. Step 1 is the stopped step.</summary>
    private bool PhysicalMechanicMoving => controlTrain is { AppliedSpeedStep: > 1 };

    /// <summary>
    /// Text that is only whitespace does not count as a report.
    /// </summary>
    private bool PhysicalMechanicReportReady => !string.IsNullOrWhiteSpace(physicalMechanicText);

    /// <summary>
    /// Capability only; MayReadPhysicalMechanic adds a chosen train, not busy, and no operation in
    /// flight.
    /// </summary>
    public bool CanReadPhysicalMechanic =>
        !IsStopping && HasPhysicalControl && CanContactBackend && client is IPhysicalMechanicClient;

    // The work read is the chosen train's, so none is offered before a train is chosen.
    private bool MayReadPhysicalMechanic => CanReadPhysicalMechanic && controlTrain is not null && !physicalMechanicBusy && physicalMechanicOperation is null;

    /// <summary>
    /// Example: a ledger that can create, a chosen unit, text "Low oil", kind corrective and system
    /// "Air brakes" (sent as AirBrakes) open the gate only if both protocol lists contain those
    /// values.
    /// </summary>
    private bool MayCreatePhysicalMechanic =>
        MayReadPhysicalMechanic && PhysicalMechanicLedger is { CanCreate: true } && physicalMechanicUnit is not null
        && PhysicalMechanicReportReady && SimulationMechanicProtocol.WorkKinds.Contains(physicalMechanicKind)
        && SimulationMechanicProtocol.SystemAreas.Contains(PhysicalMechanicSystemValue);

    /// <summary>
    /// Like the track-work action gate but without a confirmation checkbox; MayPhysicalMechanic
    /// adds the report fields some actions need.
    /// </summary>
    private bool MayPhysicalMechanicAction(string action) =>
        MayReadPhysicalMechanic && CurrentPhysicalMechanicWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action);

    private static string ExplainPhysicalMechanic(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? (reason is null or "" ? "" : SimulationSessionViewModel.ExplainMechanic(reason));

    private static string PhysicalMechanicActionTitle(string kind) => SimulationSessionViewModel.MechanicActionTitle(kind);

    /// <summary>
    /// Assigned in InitializeWorkCommands and null until then, which the notify method's ?. allows
    /// for.
    /// </summary>
    public IAsyncRelayCommand RefreshPhysicalMechanicCommand { get; private set; } = null!;

    private Task<PhysicalMechanicResult> BeginPhysicalMechanicAsync(string action)
    {
        // The same one-operation rule as track work: a call made while one runs gets the running
        // task, whatever its action.
        lock (gate)
        {
            if (physicalMechanicOperation is { } running)
            {
                return running;
            }
            var completion = new TaskCompletionSource<PhysicalMechanicResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            physicalMechanicOperation = completion.Task;
            if (action == "read")
            {
                // A read marks a refresh as pending and shows refreshing, both set under the lock
                // as the operation starts.
                physicalMechanicRefreshPending = true;
                PhysicalMechanicRefreshing = true;
            }
            // Not awaited; the run completes the source.
            _ = RunPhysicalMechanicAsync(action, completion);
            return completion.Task;
        }
    }

    /// <summary>
    /// Checks the action against the gates and builds what is sent: only create names the unit,
    /// kind and system; a maximum speed is sent only for a restricted release to service.
    /// </summary>
    private void BeginPhysicalMechanic(string action, out PhysicalMechanicRequest? intent, out Guid? host)
    {
        intent = null;
        host = null;
        // While stopping, no intent and no host are produced, so nothing is sent.
        if (IsStopping)
        {
            return;
        }
        // Taken before ApplyCurrent and the gate, so the later messages match the motion seen when
        // the report was built.
        physicalMechanicReportedMoving = action == "create" && PhysicalMechanicMoving;
        ApplyCurrent();
        // This request's own operation, set as it began, is not one already running.
        var running = physicalMechanicOperation;
        // The gate needs no operation in flight, but this request's own task was stored when it
        // began, so it is hidden for the check and put back. The gate also checks the report
        // fields: a restricted release needs a speed above 0 and at most 125, so 125 passes and 0
        // or 126 fail.
        physicalMechanicOperation = null;
        bool allowed = MayPhysicalMechanic(action);
        physicalMechanicOperation = running;
        // Without an open gate, a control scope or a train, intent and host stay null.
        if (!allowed || ControlScope() is not { } scope || controlTrain is null)
        {
            return;
        }
        bool read = action == "read";
        // Used only for actions other than create and read; MayPhysicalMechanicAction has already
        // required it to exist, which the ! below relies on.
        SimulationMechanicWork? existing = CurrentPhysicalMechanicWork;
        // A read builds no command and so needs no ledger revision. Other actions carry the ledger
        // revision; create gets a new work order id and no assignment generation, and later
        // actions reuse the order's id and generation.
        SimulationMechanicCommand? command = read ? null : new(scope.ExpectedSessionId!.Value, PhysicalMechanicLedger!.Revision, action,
            controlTrain.TrainId,
            action == "create" ? Guid.NewGuid() : existing!.WorkOrderId,
            action == "create" ? null : existing!.AssignmentGeneration,
            action == "create" ? physicalMechanicUnit!.Id : null,
            action == "create" ? PhysicalMechanicKind : null,
            action == "create" ? PhysicalMechanicSystemValue : null,
            action is "create" or "diagnose" or "record-repair" or "test" or "release-to-service" ? physicalMechanicText.Trim() : null,
            action == "test" ? PhysicalMechanicOutcomeValue : null,
            action == "release-to-service" ? PhysicalMechanicServiceabilityValue : null,
            action == "release-to-service" && PhysicalMechanicRestricted ? (double?)PhysicalMechanicMaximumSpeed : null,
            true);
        // The host is recorded now; Apply rejects the reply if the runtime instance has changed
        // since.
        intent = new PhysicalMechanicRequest(scope, controlTrain.TrainId, command);
        host = observation.RuntimeInstanceId;
        // Stored only after every check passed, so a refused action leaves the earlier action name
        // in place.
        physicalMechanicAction = action;
    }

    /// <summary>Whether the action may be sent now: its gate and the report fields it carries.</summary>
    private bool MayPhysicalMechanic(string action) => action switch
    {
        "read" => MayReadPhysicalMechanic,
        "create" => MayCreatePhysicalMechanic,
        "claim" or "release" or "protect" or "release-protection" => MayPhysicalMechanicAction(action),
        "diagnose" or "record-repair" => MayPhysicalMechanicAction(action) && PhysicalMechanicReportReady,
        "test" => MayPhysicalMechanicAction(action) && PhysicalMechanicReportReady && PhysicalMechanicOutcomeValue is not null,
        "release-to-service" => MayPhysicalMechanicAction(action) && PhysicalMechanicReportReady
            && (PhysicalMechanicServiceability == "Serviceable" || PhysicalMechanicRestricted && PhysicalMechanicMaximumSpeed is > 0 and <= 125),
        _ => false,
    };

    /// <summary>
    /// previous is taken before any check, so Apply validates against the snapshot held when the
    /// request was sent.
    /// </summary>
    private Task<PhysicalMechanicResult>? BeginPhysicalMechanicRequest(string path, PhysicalMechanicRequest? intent, out PhysicalMechanicSnapshot? previous)
    {
        previous = physicalMechanic;
        // With no intent (the gate failed) or a client without mechanical support, nothing is sent
        // and busy is left as it is.
        if (intent is null || client is not IPhysicalMechanicClient mechanicClient)
        {
            return null;
        }
        bool read = intent.Command is null;
        // Busy is set before the call; Apply or ReleasePhysicalMechanic clears it.
        physicalMechanicBusy = true;
        physicalMechanicMessage = read ? "Loading actual locomotives and retained mechanical work."
            : physicalMechanicReportedMoving ? "Waiting for the backend to save the fault report and apply the restrictive stop."
            : "Waiting for the mechanical observation to be acknowledged and saved.";
        NotifyState();
        // The path suffix, not the intent, picks read or command, and the call is passed
        // stop.Token.
        return path.EndsWith("/read", StringComparison.Ordinal)
            ? mechanicClient.ReadPhysicalMechanicAsync(intent, stop.Token)
            : mechanicClient.CommandPhysicalMechanicAsync(intent, stop.Token);
    }

    /// <summary>Validates the reply against what was sent and adopts a mechanical ledger that is not older than the one held.</summary>
    private void Apply(PhysicalMechanicResult result, PhysicalMechanicRequest? intent, Guid? host, PhysicalMechanicSnapshot? previous)
    {
        // A reply after stopping is ignored, busy flag included.
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        physicalMechanicBusy = false;
        // Chosen by whether a command was sent, for the validation below.
        string path = intent?.Command is null ? "/api/v1/organization-files/physical-mechanic/read" : "/api/v1/organization-files/physical-mechanic/command";
        // Any mismatch turns the reply into a failure with no snapshot: another host, or another
        // session or train than when sent; a snapshot for a different scope, train or session; or
        // PhysicalMechanicValidation.Matches refusing it for this user and the previous snapshot.
        if (intent != null && (host != observation.RuntimeInstanceId || ControlScope() is not { } ownedScope
                || ownedScope.ExpectedSessionId != intent.Startup.ExpectedSessionId || controlTrain?.TrainId != intent.TrainId
                || result.Mechanic is { } reported && (!PhysicalMechanicValidation.SameScope(reported.Control, intent.Startup)
                    || reported.Mechanic.TrainId != intent.TrainId || reported.Mechanic.SessionId != intent.Startup.ExpectedSessionId)
                || !PhysicalMechanicValidation.Matches(result, intent, path, observation.Snapshot.UserId, previous)))
        {
            result = new(false, null, "account_payload_invalid");
        }
        // Adopted when nothing is held, the session differs, or the revision is not older. For
        // example, when revision 7 is held, a reply in the same session at 6 is left out, while 7
        // or 8 replaces it. The message below is still set from the reply's success.
        if (result.Mechanic is { } applied && (physicalMechanic == null || applied.Control.SessionId != physicalMechanic.Control.SessionId
                || applied.Mechanic.Revision >= physicalMechanic.Mechanic.Revision))
        {
            physicalMechanic = applied;
            physicalMechanicHost = host;
            // The reply's control replaces the held control under the same rule: a new session, or
            // a revision not older.
            if (physicalControl == null || applied.Control.SessionId != physicalControl.SessionId || applied.Control.Revision >= physicalControl.Revision)
            {
                physicalControl = applied.Control;
                physicalControlHost = host;
            }
            CapturePhysicalMechanicControlFacts();
            // After a create, the new order becomes the selection by its id; its empty title does
            // not matter, since lookups go by id.
            if (intent?.Command is { Action: "create", WorkOrderId: { } id })
            {
                physicalMechanicWork = new(id, "");
            }
            // The form is cleared only when the saved text is still the text in the box, so
            // anything typed while waiting is kept.
            if (result.Success && intent?.Command?.Text is { } sent && sent == physicalMechanicText.Trim())
            {
                ClearPhysicalMechanicReport();
            }
        }
        // When no action was recorded, the reply is treated as a read. The last arm covers
        // release-to-service, and a failure shows the explained error instead.
        string action = physicalMechanicAction ?? "read";
        physicalMechanicMessage = result.Success
            ? action switch
            {
                "read" => "Mechanical work refreshed.",
                "create" => physicalMechanicReportedMoving
                    ? "Fault report saved. The restrictive stop is now recorded. Review it before hands-on diagnosis."
                    : "Mechanical work created and saved. Take the work before protecting it.",
                "claim" => "Mechanic assignment saved. Existing worker protection keeps its original owner.",
                "release" => "Mechanic assignment release saved. Protection and conditions remain in force.",
                "protect" => "Your worker protection is applied and saved. The protected locomotive cannot move.",
                "release-protection" => "Your worker protection removal is saved. Other holds and unresolved work still apply.",
                "diagnose" => "Diagnosis saved. This note does not perform a repair or a hardware test.",
                "record-repair" => "Observed repair note saved. This does not perform labor or invent parts or telemetry.",
                "test" => "Observed test result saved. This does not start diagnostic hardware or fabricate readings.",
                _ => "Explicit release to service saved. Other role protection and movement requirements still apply.",
            }
            : ExplainPhysicalMechanic(result.ErrorMessage);
        // General state first, then control state, since the reply may have replaced
        // physicalControl.
        NotifyState();
        NotifyPhysicalControlState();
    }

    /// <summary>
    /// Clears the action as well, so a later Apply with no new action reads as a read.
    /// </summary>
    private void ReleasePhysicalMechanic()
    {
        physicalMechanicBusy = false;
        physicalMechanicAction = null;
        NotifyPhysicalMechanicState();
    }

    /// <summary>
    /// View-side properties first, then six model-side ones and the refresh command.
    /// </summary>
    private void NotifyPhysicalMechanicState()
    {
        NotifyPhysicalMechanicViewState();
        foreach (string property in new[]
                 {
                     nameof(PhysicalMechanicMessage), nameof(PhysicalMechanicLedger), nameof(CurrentPhysicalMechanicWork),
                     nameof(CanReadPhysicalMechanic), nameof(PhysicalMechanicRefreshing), nameof(PhysicalMechanicUnit),
                 })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalMechanicCommand?.NotifyCanExecuteChanged();
    }

    // ---- Car inspection ----

    private PhysicalInspectionSnapshot? physicalInspection;
    /// <summary>
    /// Checked against observation.RuntimeInstanceId, as in the other panels.
    /// </summary>
    private Guid? physicalInspectionHost;
    private bool physicalInspectionBusy;
    private string? physicalInspectionMessage;
    private bool physicalInspectionRefreshPending;
    private bool physicalInspectionExpanded;
    /// <summary>
    /// Set only while BeginPhysicalInspectionAsync awaits a request; while it is set, the read gate
    /// is closed.
    /// </summary>
    private Task<PhysicalInspectionResult>? physicalInspectionOperation;
    private SimulationInspectionChoice? physicalInspectionWork;
    private SimulationInspectionChoice? physicalInspectionFinding;

    public string PhysicalInspectionMessage => physicalInspectionMessage ?? "";

    /// <summary>
    /// Shown only for the current host and control session.
    /// </summary>
    public SimulationInspectionSnapshot? PhysicalInspectionLedger =>
        physicalInspection is { } held && physicalInspectionHost == observation.RuntimeInstanceId
        && ControlScope() is { } scope && held.Control.SessionId == scope.ExpectedSessionId
            ? held.Inspection
            : null;

    public bool CanReadPhysicalInspection =>
        !IsStopping && HasPhysicalControl && CanContactBackend && client is IPhysicalInspectionClient;

    /// <summary>
    /// Needs a chosen train, not busy, and no request being awaited.
    /// </summary>
    private bool MayReadPhysicalInspection => CanReadPhysicalInspection && controlTrain is not null && !physicalInspectionBusy && physicalInspectionOperation is null;

    private static string ExplainPhysicalInspection(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? (reason is null or "" ? "" : SimulationSessionViewModel.ExplainInspection(reason));

    public IAsyncRelayCommand RefreshPhysicalInspectionCommand { get; private set; } = null!;

    /// <summary>
    /// Runs one inspection action through PhysicalInspectionCommit (.WorkCommits): Prepare checks the gates
    /// and sends, Apply validates and adopts the reply; a refresh asked for meanwhile runs after.
    /// </summary>
    private async Task<PhysicalInspectionResult> BeginPhysicalInspectionAsync(string action)
    {
        // A fresh action scope and commit on each call; the commit carries the request and result
        // between Prepare and Apply.
        var operation = new PhysicalInspectionActionScope { owner = this, action = action };
        var commit = new PhysicalInspectionCommit
        {
            operation = operation,
            path = action == "read" ? "/api/v1/organization-files/physical-inspection/read" : "/api/v1/organization-files/physical-inspection/command",
        };
        commit.Prepare();
        // Prepare leaves no request when the action is not allowed now. The reason tells stopping
        // apart from an unavailable action, and no operation is recorded.
        if (commit.request is null)
        {
            return new PhysicalInspectionResult(false, null, IsStopping ? "account_view_closed" : "account_action_unavailable");
        }
        // Stored after Prepare, so Prepare's gate check did not see this request as already
        // running.
        physicalInspectionOperation = commit.request;
        try
        {
            commit.result = await commit.request;
        }
        catch (OperationCanceledException)
        {
            // A cancellation while stopping reads as the view closing; otherwise it reads as an
            // interrupted request.
            commit.result = new PhysicalInspectionResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            // Any other failure leaves the outcome unknown, and it is reported as uncertain.
            commit.result = new PhysicalInspectionResult(false, null, "account_outcome_uncertain");
        }
        finally
        {
            // Cleared before Apply, so the gates checked during and after it see no request in
            // flight.
            physicalInspectionOperation = null;
        }
        commit.Apply();
        // The notification and any pending refresh run through a separate inspection scope after
        // the reply is applied.
        var scope = new InspectionActionScope { owner = this, action = action };
        scope.NotifyInspectionState();
        scope.RefreshIfPending();
        return commit.result;
    }

    /// <summary>The owner and action one inspection commit runs for.</summary>
    private sealed class PhysicalInspectionActionScope
    {
        public UserAccountViewModel owner = null!;
        public string action = "";
    }

    private sealed partial class PhysicalInspectionCommit
    {
        /// <summary>
        /// The request is read after Prepare, and result is set from the await before Apply runs.
        /// </summary>
        public PhysicalInspectionActionScope operation = null!;
        public PhysicalInspectionRequest? intent;
        public PhysicalInspectionSnapshot? previous;
        public Guid? host;
        public Task<PhysicalInspectionResult>? request;
        public PhysicalInspectionResult result = null!;
        public string path = "";
    }

    // The inspection form: the car and focus checked, the outcome and severity observed, the report.
    private SimulationInspectionChoice? physicalInspectionCar;
    /// <summary>
    /// The default focus; labels go through PhysicalInspectionFocusValue, which passes unknown ones
    /// through.
    /// </summary>
    private string physicalInspectionFocus = "Full";
    private string physicalInspectionOutcome = "";
    private string physicalInspectionSeverity = "";
    private string physicalInspectionReport = "";
    /// <summary>
    /// Part of the report check, and reset when the report form clears.
    /// </summary>
    private bool physicalInspectionConfirmed;

    // The work and finding lists are built anew with each read, so the chosen row is taken again by id; a cleared box keeps it.
    public SimulationInspectionChoice? PhysicalInspectionWork
    {
        // Looks up the selected row in the fresh list; when none matches, the stored choice is
        // returned.
        get => PhysicalInspectionWorks.FirstOrDefault(PhysicalInspectionSelected.IsSelectedWork) ?? physicalInspectionWork;
        // Null writes are ignored, so a list swap does not drop the choice.
        set { if (value is not null && SetProperty(ref physicalInspectionWork, value)) NotifyPhysicalInspectionState(); }
    }
    /// <summary>
    /// Unlike the work and finding boxes, the car box accepts null.
    /// </summary>
    public SimulationInspectionChoice? PhysicalInspectionCar { get => physicalInspectionCar; set { if (SetProperty(ref physicalInspectionCar, value)) NotifyPhysicalInspectionState(); } }
    public SimulationInspectionChoice? PhysicalInspectionFinding
    {
        get => PhysicalInspectionFindings.FirstOrDefault(PhysicalInspectionSelected.IsSelectedFinding) ?? physicalInspectionFinding;
        set { if (value is not null && SetProperty(ref physicalInspectionFinding, value)) NotifyPhysicalInspectionState(); }
    }
    public string PhysicalInspectionFocus { get => physicalInspectionFocus; set { if (SetProperty(ref physicalInspectionFocus, value ?? "")) NotifyPhysicalInspectionState(); } }
    public string PhysicalInspectionOutcome { get => physicalInspectionOutcome; set { if (SetProperty(ref physicalInspectionOutcome, value ?? "")) NotifyPhysicalInspectionState(); } }
    public string PhysicalInspectionSeverity { get => physicalInspectionSeverity; set { if (SetProperty(ref physicalInspectionSeverity, value ?? "")) NotifyPhysicalInspectionState(); } }
    public string PhysicalInspectionReport { get => physicalInspectionReport; set { if (SetProperty(ref physicalInspectionReport, value ?? "")) NotifyPhysicalInspectionState(); } }
    public bool PhysicalInspectionConfirmed { get => physicalInspectionConfirmed; set { if (SetProperty(ref physicalInspectionConfirmed, value)) NotifyPhysicalInspectionState(); } }

    /// <summary>The cars of the control train that can be inspected (locomotives are left out).</summary>
    public ImmutableArray<SimulationInspectionChoice> PhysicalInspectionCars =>
        PhysicalInspectionLedger is { Equipment.IsDefault: false } ledger
            ? ledger.Equipment.Where(car => !car.IsLocomotive)
                .Select(car => new SimulationInspectionChoice(car.RollingStockId, SimulationSessionViewModel.EquipmentTitle(car))).ToImmutableArray()
            : ImmutableArray<SimulationInspectionChoice>.Empty;

    /// <summary>
    /// Example: "Air hose" becomes AirHose, while "Full" and any other label pass through
    /// unchanged.
    /// </summary>
    private static string PhysicalInspectionFocusValue(string label) => label switch
    {
        "Load securement" => "LoadSecurement",
        "Hazmat placard" => "HazmatPlacard",
        "Air hose" => "AirHose",
        _ => label,
    };

    /// <summary>
    /// Other labels give null.
    /// </summary>
    private string? PhysicalInspectionOutcomeValue => physicalInspectionOutcome switch
    {
        "Observed clear" => "clear", "Defect found" => "defect", _ => null,
    };

    /// <summary>
    /// Needs the confirmation and trimmed text that the protocol accepts.
    /// </summary>
    private bool PhysicalInspectionReportReady =>
        physicalInspectionConfirmed && SimulationInspectionProtocol.ValidText(physicalInspectionReport.Trim());

    /// <summary>
    /// Matches both the inspection id and the control train, so work of another train is never
    /// current.
    /// </summary>
    private SimulationInspectionWork? CurrentPhysicalInspectionWork =>
        PhysicalInspectionLedger is { Work.IsDefault: false } ledger && physicalInspectionWork is { } selected && controlTrain is { } train
            ? ledger.Work.FirstOrDefault(work => work.InspectionId == selected.Id && work.TrainId == train.TrainId)
            : null;

    /// <summary>
    /// Null without a ledger, without a selection, or once the finding id is gone.
    /// </summary>
    private SimulationInspectionFinding? CurrentPhysicalInspectionFinding =>
        PhysicalInspectionLedger is { Findings.IsDefault: false } ledger && physicalInspectionFinding is { } selected
            ? ledger.Findings.FirstOrDefault(finding => finding.FindingId == selected.Id)
            : null;

    /// <summary>The control train stands still (step 0, or step 1, the stopped step), as every hands-on inspection fact needs.</summary>
    private bool PhysicalInspectionStopped => controlTrain is { AppliedSpeedStep: <= 1 };

    /// <summary>
    /// Creating needs the train stopped and a ledger that allows creation.
    /// </summary>
    private bool MayCreatePhysicalInspection =>
        MayReadPhysicalInspection && PhysicalInspectionStopped && PhysicalInspectionLedger is { CanCreate: true };

    /// <summary>
    /// Only claim, release and release-protection may run while the train moves. Beyond
    /// AllowedActions, claim needs nothing more, release-protection needs a protection on this
    /// inspection owned by this user, and every other action needs the work assigned to this user.
    /// Example: an allowed action other than claim or release-protection on work assigned to
    /// another operator stays closed.
    /// </summary>
    private bool MayPhysicalInspectionAction(string action) =>
        MayReadPhysicalInspection && (PhysicalInspectionStopped || action is "claim" or "release" or "release-protection")
        && CurrentPhysicalInspectionWork is { AllowedActions.IsDefault: false } work && work.AllowedActions.Contains(action)
        && (action is "claim"
            || (action == "release-protection"
                ? PhysicalInspectionLedger!.Protections.Any(flag => flag.InspectionId == work.InspectionId && flag.OwnerOperatorId == observation.Snapshot.UserId)
                : work.AssignedOperatorId is { } owner && owner == observation.Snapshot.UserId));

    /// <summary>
    /// Also unchecks the confirmation, so each report must be confirmed again; the car and focus
    /// stay.
    /// </summary>
    private void ClearPhysicalInspectionReport()
    {
        PhysicalInspectionReport = "";
        PhysicalInspectionOutcome = "";
        PhysicalInspectionSeverity = "";
        PhysicalInspectionConfirmed = false;
    }

    /// <summary>
    /// View-side state first, then three model-side properties and the refresh command.
    /// </summary>
    private void NotifyPhysicalInspectionState()
    {
        NotifyPhysicalInspectionViewState();
        foreach (string property in new[]
                 {
                     nameof(PhysicalInspectionMessage), nameof(PhysicalInspectionLedger), nameof(CanReadPhysicalInspection),
                 })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalInspectionCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Builds the three refresh commands; until it runs they are null and the notify methods skip
    /// them.
    /// </summary>
    private void InitializeWorkCommands()
    {
        RefreshPhysicalTrackWorkCommand = new AsyncRelayCommand(() => BeginPhysicalTrackWorkAsync("read"), () => MayReadPhysicalTrackWork);
        RefreshPhysicalMechanicCommand = new AsyncRelayCommand(() => BeginPhysicalMechanicAsync("read"), () => MayReadPhysicalMechanic);
        RefreshPhysicalInspectionCommand = new AsyncRelayCommand(() => BeginPhysicalInspectionAsync("read"), () => MayReadPhysicalInspection);
    }

    // ---- Names and titles of the conductor's work rows ----

    /// <summary>The passenger work of the operator's conductor job.</summary>
    public SimulationPassengerWork? PhysicalPassengerWork => PhysicalConductor?.Passenger;

    /// <summary>The baggage work of the passenger service.</summary>
    public SimulationBaggageWork? PhysicalBaggageWork => PhysicalPassengerWork?.Baggage;

    /// <summary>The station cargo (mail and express) work of the operator's conductor job.</summary>
    public SimulationStationCargoWork? PhysicalStationCargoWork => PhysicalConductor?.StationCargo;

    /// <summary>The operator whose events read as "You".</summary>
    private Guid? PhysicalBaggageActor => observation.Snapshot.UserId;

    private Guid? PhysicalStationCargoActor => observation.Snapshot.UserId;

    /// <summary>
    /// Plain field-backed selections that raise only their own change.
    /// </summary>
    public SimulationInspectionChoice? PhysicalStationCargoItem { get => field; set => SetProperty(ref field, value); }

    public SimulationInspectionChoice? PhysicalStationCargoUnit { get => field; set => SetProperty(ref field, value); }

    public SimulationInspectionChoice? PhysicalStationCargoCapacityUnit { get => field; set => SetProperty(ref field, value); }

    public SimulationInspectionChoice? PhysicalServiceCut { get => field; set => SetProperty(ref field, value); }

    /// <summary>
    /// Uses the itinerary name when the conductor lists that leg. Otherwise leg -1 reads "Before
    /// departure" and any other leg is numbered from one; for example, leg 2 gives "Itinerary stop
    /// 3".
    /// </summary>
    private string PhysicalPassengerStopName(int leg) =>
        PhysicalConductor?.Stops.FirstOrDefault(stop => stop.LegIndex == leg)?.Name
        ?? (leg == -1 ? "Before departure" : "Itinerary stop " + (leg + 1));

    /// <summary>
    /// Equipment missing from the conductor's list gets a fixed fallback name.
    /// </summary>
    private string PhysicalPassengerEquipmentName(Guid id) =>
        PhysicalConductor?.Equipment.FirstOrDefault(car => car.RollingStockId == id) is { } car
            ? SimulationSessionViewModel.EquipmentTitle(car)
            : "Equipment no longer in the declared train";

    /// <summary>
    /// Looks in the baggage locations first, then in the conductor's equipment, then falls back.
    /// </summary>
    private string PhysicalBaggageEquipmentName(Guid? id) =>
        PhysicalBaggageWork?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == id) is { } location
            ? SimulationSessionViewModel.EquipmentTitle(location.Equipment)
            : PhysicalConductor?.Equipment.FirstOrDefault(row => row.RollingStockId == id) is { } observed
                ? SimulationSessionViewModel.EquipmentTitle(observed)
                : "Retained baggage equipment";

    /// <summary>
    /// The same order for service equipment: its locations, then the conductor's equipment, then
    /// the fallback.
    /// </summary>
    private string PhysicalStationCargoEquipmentName(Guid? id) =>
        PhysicalConductor?.ServiceEquipment?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == id) is { } row
            ? SimulationSessionViewModel.EquipmentTitle(row.Equipment)
            : PhysicalConductor?.Equipment.FirstOrDefault(row => row.RollingStockId == id) is { } equipment
                ? SimulationSessionViewModel.EquipmentTitle(equipment)
                : "Retained service equipment";

    /// <summary>
    /// Fallback name when the group is not in the passenger work.
    /// </summary>
    private string PhysicalTicketGroupName(Guid id) =>
        PhysicalPassengerWork?.Groups.FirstOrDefault(row => row.Group.GroupId == id)?.Group.Name ?? "Retained passenger group";

    /// <summary>
    /// Adds a plural ending to the unit: 1 pouch stays singular, 3 pouch gives "3 pouches", 2 bag
    /// gives "2 bags". Kinds other than storage-mail read as Express.
    /// </summary>
    private string PhysicalStationCargoConsignmentTitle(SimulationStationCargoConsignment row) =>
        (row.Kind == "storage-mail" ? "Storage mail" : "Express") + " · " + row.Reference + " · " + row.Pieces + " " + row.Unit
        + (row.Pieces == 1 ? "" : row.Unit == "pouch" ? "es" : "s") + " · "
        + PhysicalPassengerStopName(row.OriginLegIndex) + " to " + PhysicalPassengerStopName(row.DestinationLegIndex);

    /// <summary>Where a service car stands: in a parked cut, on the control train, or elsewhere.</summary>
    private string PhysicalStationCargoPlace(SimulationServiceEquipmentLocation row) =>
        row.CutId is not null ? "Parked cut"
        : row.TrainId is { } train && train == PhysicalConductor?.TrainId ? "Attached to trip train"
        : row.TrainId is null ? "Location unavailable"
        : "Observed train";

    private static string PhysicalBaggageActionTitle(string kind) => SimulationSessionViewModel.BaggageActionTitle(kind);

    private static string PhysicalStationCargoActionTitle(string kind) => SimulationSessionViewModel.CargoActionTitle(kind);

    /// <summary>
    /// The operation "load" reads Load and any other value reads Unload; a node not among the sites
    /// reads Industry.
    /// </summary>
    private string PhysicalIndustryWorkTitle(SimulationIndustryWork work) =>
        (PhysicalIndustryLedgerSites.FirstOrDefault(site => site.NodeId == work.Service.IndustryNodeId)?.Name ?? "Industry") + ": "
        + (work.Service.Operation == "load" ? "Load" : "Unload") + " · " + work.Status;

    /// <summary>
    /// Empty when no industry snapshot is held or its sites are default.
    /// </summary>
    private ImmutableArray<SimulationIndustrySite> PhysicalIndustryLedgerSites =>
        physicalIndustry?.Industry.Sites is { IsDefault: false } sites ? sites : ImmutableArray<SimulationIndustrySite>.Empty;

    /// <summary>A hosted phone is named by its client id's first eight hex digits and the connection it serves.</summary>
    private string HostedPhoneLabel(PhysicalHostedTurnoutClient row) =>
        "Phone " + row.ClientId.ToString("N")[..8]
        + (HardwareRuntimeChoices.FirstOrDefault(choice => choice.ConnectionId == row.ConnectionId) is { } connection
            ? " · " + connection.TrackPowerLabel
            : "");

    /// <summary>The point a dispatch request is made for: the selected point.</summary>
    private PhysicalDispatchTurnout? dispatchPoint => PhysicalPoint;
}

/// <summary>The speed profiles of the open layout's locomotives, as last read.</summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Starts non-null, with empty profile and variant lists, so readers need no null check before
    /// the first read.
    /// </summary>
    private LocomotiveSpeedProfilesSnapshot speedProfiles = new(Guid.Empty, Guid.Empty, 0, 0, 0, 0, "", ImmutableArray<LocomotiveSpeedProfileChoice>.Empty,
        null, 0, null, ImmutableArray<LocomotiveSpeedProfileVariant>.Empty, false);
}
