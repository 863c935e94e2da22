using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The operating-session state of the account surface: the root's landing and discovered-hardware
/// requests, the reads the run guide refreshes (hardware runtime, startup, operations, cabs), the
/// start of an Arcade or operating session, the engineer/conductor/hostler jobs of the operator, and
/// the notifications the files state raises for each physical subsystem.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private bool isDiscoveredHardwareExpanded;
    private bool physicalCabsBusy;

    /// <summary>Returns to where the account surface lands: the chosen page is dropped and the first-run landing starts again.</summary>
    public void Land()
    {
        if (IsStopping)
        {
            return;
        }
        pageChoice = null;
        landingPending = true;
        if (BeginFirstRunLanding())
        {
            EvaluateFirstRun();
        }
        NotifyState();
        BeginLandingRead();
    }

    public bool IsDiscoveredHardwareExpanded
    {
        get => isDiscoveredHardwareExpanded;
        set
        {
            SetProperty(ref isDiscoveredHardwareExpanded, value);
            // Opening the section (or asking for it while open) reads the layout's review again.
            if (value)
            {
                ReadDiscoveredHardwareOnOpen();
            }
        }
    }

    private void NotifyDiscoveredHardwareState()
    {
        OnPropertyChanged(nameof(IsDiscoveredHardwareExpanded));
        AnnounceDiscoveredHardware();
    }

    // ---- Hardware runtime and startup reads of the run guide ----

    public IAsyncRelayCommand RefreshHardwareRuntimeCommand { get; private set; } = null!;
    public IAsyncRelayCommand RefreshPhysicalStartupCommand { get; private set; } = null!;
    public IAsyncRelayCommand RefreshPhysicalOperationsCommand { get; private set; } = null!;
    public IAsyncRelayCommand RefreshPhysicalCabsCommand { get; private set; } = null!;
    public IAsyncRelayCommand StartPhysicalPickupCommand { get; private set; } = null!;
    public IAsyncRelayCommand StartPhysicalFormalCommand { get; private set; } = null!;

    private void InitializeOperationsCommands()
    {
        RefreshHardwareRuntimeCommand = new AsyncRelayCommand(ReadHardwareRuntimeAsync, () => CanReadHardwareRuntime);
        RefreshPhysicalStartupCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/read", null, null, false),
            () => CanRefreshPhysicalStartup);
        RefreshPhysicalOperationsCommand = new AsyncRelayCommand(
            () => RunPhysicalOperationsAsync("/api/v1/organization-files/physical-operations/read", null), () => CanReadPhysicalOperations);
        StartPhysicalPickupCommand = new AsyncRelayCommand(
            () => RunPhysicalOperationsAsync("/api/v1/organization-files/physical-operations/start", "Arcade"), () => CanStartPhysicalOperations);
        StartPhysicalFormalCommand = new AsyncRelayCommand(
            () => RunPhysicalOperationsAsync("/api/v1/organization-files/physical-operations/start", "OperatingSession"), () => CanStartPhysicalOperations);
        RefreshPhysicalCabsCommand = new AsyncRelayCommand(ReadPhysicalCabsAsync, () => CanReadPhysicalCabs);
    }

    /// <summary>Reads the hardware runtime of the open layout and adopts it when the scope still holds.</summary>
    private async Task ReadHardwareRuntimeAsync()
    {
        if (!CanReadHardwareRuntime || client is not IHardwareRuntimeClient runtimeClient || HardwareRuntimeRequestScope() is not { } intent)
        {
            return;
        }
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        hardwareRuntimeBusy = true;
        hardwareRuntimeMessage = null;
        NotifyHardwareRuntimeState();
        HardwareRuntimeResult result;
        try
        {
            result = await runtimeClient.ReadHardwareRuntimeAsync(intent, stop.Token);
        }
        catch (OperationCanceledException)
        {
            result = new HardwareRuntimeResult(false, null, "hardware_command_cancelled");
        }
        catch (Exception)
        {
            result = new HardwareRuntimeResult(false, null, "account_outcome_uncertain");
        }
        hardwareRuntimeBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        if (requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != intent.MountId || files.SelectedLayoutId != intent.LayoutId)
        {
            hardwareRuntimeMessage = null;
        }
        // A read with no runtime running for the layout is answered with none: nothing runs, which is known.
        else if (result.Success && (result.Runtime is not { } runtime || runtime.MountId == intent.MountId && runtime.LayoutId == intent.LayoutId))
        {
            hardwareRuntime = result.Runtime;
            hardwareRuntimeScope = intent;
            hardwareRuntimeHostId = requested.RuntimeInstanceId;
            hardwareRuntimeOrganization = result.Runtime?.OrganizationId;
            hardwareRuntimeObserved = true;
            hardwareRuntimeUncertain = false;
            HardwareRuntimeChoices = LabelledRuntimeRows(result.Runtime?.Connections ?? default);
        }
        else
        {
            hardwareRuntimeUncertain = result.ErrorMessage is "account_outcome_uncertain";
            hardwareRuntimeMessage = HardwareRuntimeReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        NotifyHardwareRuntimeState();
        NotifyRunGuide();
    }

    // ---- Operations (the operating session of the running startup) ----

    public bool CanReadPhysicalOperations =>
        !IsStopping && HasPhysicalControl && CanContactBackend && client is IPhysicalOperationsClient
        && !physicalOperationsBusy && ControlScope() is not null;

    /// <summary>A session starts from owned control while none is active.</summary>
    public bool CanStartPhysicalOperations =>
        CanReadPhysicalOperations && OwnsControlTrain && !PhysicalControlNeedsMeasurements
        && physicalOperations is not { Status: "active" };

    /// <summary>An operating session (formal, with jobs) is active on this startup.</summary>
    public bool HasPhysicalFormalSession =>
        physicalOperationsObserved && physicalOperations is { Status: "active", Profile: "OperatingSession", OperatingSessionId: not null } operations
        && physicalOperationsHost == observation.RuntimeInstanceId
        && HasPhysicalControl && operations.Control.SessionId == physicalControl!.SessionId;

    private async Task RunPhysicalOperationsAsync(string path, string? profile)
    {
        bool starting = path == "/api/v1/organization-files/physical-operations/start";
        if (IsStopping || !(starting ? CanStartPhysicalOperations : CanReadPhysicalOperations)
            || client is not IPhysicalOperationsClient operationsClient || ControlScope() is not { } scope)
        {
            return;
        }
        var intent = new PhysicalOperationsRequest(scope, starting ? physicalOperations?.Revision ?? 0 : 0, profile);
        PhysicalOperationsSnapshot? previous = physicalOperations;
        Guid? host = observation.RuntimeInstanceId;
        Guid? actor = observation.Snapshot.UserId;
        physicalOperationsBusy = true;
        NotifyPhysicalOperationsState();
        if (await ExchangePhysicalOperationsAsync(() => starting
                ? operationsClient.SendPhysicalOperationsAsync(path, intent, stop.Token)
                : operationsClient.ReadPhysicalOperationsAsync(intent, stop.Token), intent, path, host, actor, previous) is not { } result)
        {
            return;
        }
        guidedMessage = result.Success ? guidedMessage : ControlReason(result.ErrorMessage);
        NotifyState();
        NotifyPhysicalOperationsState();
    }

    /// <summary>
    /// Awaits one operations request and ends its busy state; null when the view stopped meanwhile.
    /// The reply is adopted only when it comes from the same backend and matches the request, the
    /// actor and the snapshot it was built from; otherwise it reads as account_payload_invalid.
    /// </summary>
    private async Task<PhysicalOperationsResult?> ExchangePhysicalOperationsAsync(Func<Task<PhysicalOperationsResult>> send,
        PhysicalOperationsRequest intent, string path, Guid? host, Guid? actor, PhysicalOperationsSnapshot? previous)
    {
        PhysicalOperationsResult result;
        try
        {
            result = await send();
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalOperationsResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new PhysicalOperationsResult(false, null, "account_outcome_uncertain");
        }
        physicalOperationsBusy = false;
        if (IsStopping)
        {
            return null;
        }
        ApplyCurrent();
        if (host != observation.RuntimeInstanceId || !PhysicalOperationsValidation.Matches(result, intent, path, actor, previous))
        {
            result = new PhysicalOperationsResult(false, null, "account_payload_invalid");
        }
        if (result.Operations is { } operations)
        {
            ApplyPhysicalOperations(operations, host);
            physicalOperationsObserved = true;
        }
        return result;
    }

    /// <summary>Adopts an operations snapshot of the same session unless it is older than the one held.</summary>
    private void ApplyPhysicalOperations(PhysicalOperationsSnapshot operations, Guid? host)
    {
        if (physicalOperations is { } held && held.OperatingSessionId == operations.OperatingSessionId && operations.Revision < held.Revision)
        {
            return;
        }
        physicalOperations = operations;
        physicalOperationsHost = host;
        if (physicalControl is null || operations.Control.SessionId != physicalControl.SessionId || operations.Control.Revision >= physicalControl.Revision)
        {
            physicalControl = operations.Control;
            physicalControlHost = host;
        }
    }

    /// <summary>The operator's engineer job in the active operating session, on the control train.</summary>
    public SimulationEngineerJobObservation? PhysicalEngineer =>
        HasPhysicalFormalSession && !physicalOperations!.Operations.Jobs.IsDefault && controlTrain is { } train
            ? physicalOperations.Operations.Jobs.FirstOrDefault(row => row.TrainId == train.TrainId
                && row.AssignedOperatorId == observation.Snapshot.UserId && row.Stage is not ("completed" or "cancelled"))
            : null;

    /// <summary>The operator's conductor job that crews the engineer job above.</summary>
    public SimulationConductorJobObservation? PhysicalConductor =>
        PhysicalEngineer is { } engineer && !physicalOperations!.Operations.ConductorJobs.IsDefault
            ? physicalOperations.Operations.ConductorJobs.FirstOrDefault(row => row.EngineerJobId == engineer.JobId
                && row.AssignedOperatorId == observation.Snapshot.UserId)
            : null;

    /// <summary>The hostler job that moves the control train, when the operator holds it.</summary>
    public SimulationHostlerJobObservation? PhysicalHostlerForControlTrain =>
        HasPhysicalFormalSession && !physicalOperations!.Operations.HostlerJobs.IsDefault && controlTrain is { } train
            ? physicalOperations.Operations.HostlerJobs.FirstOrDefault(row => row.TrainId == train.TrainId
                && row.AssignedOperatorId == observation.Snapshot.UserId)
            : null;

    /// <summary>
    /// The hostler drives the power until the job is handed off, and only while no engineer job of
    /// the operator runs the train; the backend checks the job's holds on each command.
    /// </summary>
    public bool PhysicalHostlerDriveAllowed =>
        PhysicalHostlerForControlTrain is { Stage: not "handed-off" } && PhysicalEngineer is null;

    private void NotifyPhysicalOperationsState()
    {
        foreach (string property in new[]
                 {
                     nameof(CanReadPhysicalOperations), nameof(CanStartPhysicalOperations), nameof(HasPhysicalFormalSession),
                     nameof(PhysicalEngineer), nameof(PhysicalConductor), nameof(PhysicalHostlerForControlTrain), nameof(PhysicalHostlerDriveAllowed),
                     nameof(GuidedCanStartSession),
                 })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalOperationsCommand?.NotifyCanExecuteChanged();
        StartPhysicalPickupCommand?.NotifyCanExecuteChanged();
        StartPhysicalFormalCommand?.NotifyCanExecuteChanged();
        GuidedStartSessionCommand?.NotifyCanExecuteChanged();
        NotifyOperationsView();
    }

    // ---- Cabs (throttle status) ----

    public PhysicalCabAssignmentSnapshot? PhysicalCabs => physicalCabs;

    public bool CanReadPhysicalCabs =>
        !IsStopping && HasPhysicalStartup && CanContactBackend && client is IPhysicalCabAssignmentClient
        && !physicalCabsBusy && !cabBusy && CabScope() is not null;

    public string PhysicalCabAuthorityStatus =>
        cabObservationUnconfirmed ? "Throttle status is not confirmed. Refresh it before driving."
        : CurrentCabAssignment is not { } cab ? "No cab is associated with this train."
        : cab.AuthorityReady ? cab.SourceConnectionName + " cab " + cab.CabId + " drives this train."
        : CabReason(cab.AuthorityReason) is { Length: > 0 } why ? why : "The cab is not ready to drive this train.";

    private async Task ReadPhysicalCabsAsync()
    {
        if (!CanReadPhysicalCabs || client is not IPhysicalCabAssignmentClient cabClient || CabScope() is not { } scope)
        {
            return;
        }
        // The read names no train (the backend refuses one): it answers every cab, and the chosen train's is shown.
        var intent = new PhysicalCabAssignmentRequest(scope);
        Guid? host = observation.RuntimeInstanceId;
        Guid? actor = observation.Snapshot.UserId;
        Guid? organization = files.OrganizationId;
        Guid? mount = files.MountId;
        Guid? layout = files.SelectedLayoutId;
        long catalog = files.CatalogRevision;
        long definition = physicalStartup?.DefinitionRevision ?? 0;
        physicalCabsBusy = true;
        NotifyCabAssignmentState();
        PhysicalCabAssignmentResult result;
        try
        {
            result = await cabClient.ReadPhysicalCabAssignmentsAsync(intent, stop.Token);
        }
        catch (OperationCanceledException)
        {
            result = new PhysicalCabAssignmentResult(false, null, IsStopping ? "account_view_closed" : "account_request_interrupted");
        }
        catch (Exception)
        {
            result = new PhysicalCabAssignmentResult(false, null, "account_outcome_uncertain");
        }
        physicalCabsBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        if (result.Success && result.Assignments is { } adopt
            && CabSnapshotMatchesCurrent(adopt, host, actor, organization, mount, layout, catalog, definition, scope.ExpectedRuntimeId, scope.ExpectedSessionId))
        {
            physicalCabs = adopt;
            physicalCabHost = host;
            physicalCabUser = actor;
            physicalCabOrganization = organization;
            physicalCabMount = mount;
            physicalCabLayout = layout;
            physicalCabSession = scope.ExpectedSessionId;
            physicalCabCatalog = catalog;
            physicalCabDefinition = definition;
            physicalCabFilesVersion = filesIdentityVersion;
            cabObservationUnconfirmed = false;
            cabMessage = null;
        }
        else
        {
            WithdrawDisplayedCabAuthority(result.Success ? "physical_cab_response_superseded" : result.ErrorMessage);
        }
        NotifyCabAssignmentState();
        NotifyRunGuide();
    }

    private void NotifyCabAssignmentState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalCabs), nameof(CurrentCabAssignment), nameof(CanReadPhysicalCabs), nameof(PhysicalCabAuthorityStatus),
                 })
        {
            OnPropertyChanged(property);
        }
        RefreshPhysicalCabsCommand?.NotifyCanExecuteChanged();
    }

    // ---- Control holds and measurements ----

    /// <summary>The block the control train starts from has no measured length, so it cannot be driven by distance.</summary>
    public bool PhysicalControlNeedsMeasurements =>
        HasPhysicalControl && controlTrain?.CurrentBlockId is { } block
        && (physicalControl!.MeasuredBlocks.IsDefault || !physicalControl.MeasuredBlocks.Any(row => row.BlockId == block));

    /// <summary>Raised when the control measurements are to be shown; the account view opens the setup page's measurements section.</summary>
    public event Action? ControlMeasurementsOpened;

    public string PhysicalControlMeasurementHelp =>
        "The block your train stands in has no measured length yet. Enter its length under Track measurements, then refresh this step.";

    /// <summary>Why the backend holds train output, empty when it does not.</summary>
    public string PhysicalControlHold =>
        !HasPhysicalControl ? ""
        : physicalControl!.OutputHeld ? "Output held: " + (ControlReason(physicalControl.HoldReason) is { Length: > 0 } why ? why : physicalControl.HoldReason)
        : controlTrain?.LastDispatchStatus is "refused" or "uncertain" ? ControlReason(controlTrain.LastDispatchReason)
        : "";

    /// <summary>The latest safety notice the backend raised for the control train.</summary>
    public string PhysicalControlSafetyNotice =>
        HasPhysicalControl && controlTrain is { } train && !physicalControl!.Trains.IsDefault
        && physicalControl.Trains.FirstOrDefault(row => row.TrainId == train.TrainId)?.SafetyNotice is { } notice
            ? notice.Text
            : "";

    /// <summary>
    /// The startup holds until the operator attests where the trains stand (its hold reasons name
    /// operational_state_attestation_required), or saving the accepted state failed.
    /// </summary>
    public bool ShowAcceptPhysicalStartupState =>
        HasPhysicalStartup && !physicalStartupBusy
        && (physicalStartup!.Phase == "state_save_failed"
            || !physicalStartup.HoldReasons.IsDefault && physicalStartup.HoldReasons.Contains("operational_state_attestation_required"));

    private void NotifyMeasurementsState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalControlNeedsMeasurements), nameof(PhysicalControlMeasurementHelp), nameof(GuidedShowSessionKind),
                 })
        {
            OnPropertyChanged(property);
        }
        AnnounceTrackMeasurements();
    }

    private void NotifyPhysicalDispatchState()
    {
        foreach (string property in new[]
                 {
                     nameof(PhysicalPoints), nameof(PhysicalPoint), nameof(PhysicalPointStatus), nameof(HasPhysicalPoweredPoint),
                     nameof(HasPhysicalHeldPoint), nameof(PhysicalSignals), nameof(PhysicalSignal), nameof(PhysicalSignalStatus),
                     nameof(PhysicalDispatchMessage),
                 })
        {
            OnPropertyChanged(property);
        }
        NotifyPhysicalDispatchViewState();
        SetPhysicalPointNormalCommand?.NotifyCanExecuteChanged();
        SetPhysicalPointReverseCommand?.NotifyCanExecuteChanged();
        ReleasePhysicalSignalCommand?.NotifyCanExecuteChanged();
        HoldPhysicalSignalCommand?.NotifyCanExecuteChanged();
        ReportPhysicalSwitchCommand?.NotifyCanExecuteChanged();
    }

    // The subsystems below keep no state of their own on this class: each notification raises the
    // state that reads them (jobs from schedules, industry from its spots, control readiness from
    // speed profiles and sensor calibration, block measurements from stop geometry).

    private void NotifyPhysicalScheduleState()
    {
        OnPropertyChanged(nameof(PhysicalJobTrains));
        NotifyScheduleViewState();
        NotifyPhysicalOperationsState();
    }

    private void NotifyIndustrySpotsState() { NotifyPhysicalIndustryState(); industrySpots?.NotifyScopeChanged(); }

    private void NotifyStopGeometryState() { NotifyMeasurementsState(); stopGeometry?.NotifyScope(); }

    private void NotifySpeedProfilesState() { NotifyPhysicalControlState(); AnnounceSpeedProfiles(); }

    private void NotifySensorCalibrationState() => NotifyPhysicalControlState();
}
