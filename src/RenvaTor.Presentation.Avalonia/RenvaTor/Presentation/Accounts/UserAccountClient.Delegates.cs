/*
 * Admits and runs account-side requests against shared client state: the session, the current
 * snapshot, the last hardware runtime and operations observations, and the pending-work fields,
 * all guarded by gate. A hardware runtime request is checked under gate and then stored as the
 * session's single Pending worker; the caller gets a task that follows the completion source
 * handed to that worker. A crew paperwork export runs its transport call under a linked
 * cancellation plus deadline. It then finishes a fixed cleanup sequence and publishes one result
 * under gate. The remaining members build predicates that match observed jobs, trains, edges and
 * blocks to a request, and closures that start the matching worker later.
 */
namespace RenvaTor.Presentation.Accounts;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime;
using RenvaTor.Runtime.Contracts;
// Factual account state and typed request transition. Each request owns exactly one inner bounded transport
// call and, keyed by its own operation token, publishes one result or one exact timeout/cancellation/network
// uncertainty without mutating an accepted operation's owner or allowing dispose to create its continuation.
internal sealed partial class UserAccountClient : IUserAccountClient,
    INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient,
    INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient,
    INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient, ISimulationSessionClient,
    ITrackMeasurementsClient, IBlockStopGeometryClient, IIndustrySpotsClient,
    IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient,
    IHardwareRuntimeClient, IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient, IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient,
    IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient,
    IPhysicalMechanicClient, IPhysicalTrackWorkClient,
    ISimulationRecoveryClient, ISimulationTrackWorkClient,
    IStepConfirmationClient, ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient,
    IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient, IPhonePairingClient,
    IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient,
    IOrganizationReturnClient, IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient,
    INativeDispatchPlaneClient, IFirstRunClicksClient, IMicroNodeStatusClient, INativeOpsRealtimeClient,
    INativePackageRosterClient, IRuleNotificationClient
{
    // Admits one hardware runtime request for the current session. Returns null and a refusal when the account,
    // request, selection or observed runtime does not match; otherwise starts the worker and returns its result.
    Task<HardwareRuntimeResult>? TryBeginHardwareRuntime(HardwareRuntimeRequest request, string path, bool publishBusy,
        CancellationToken cancellationToken, out HardwareRuntimeResult? refusal)
    {
        // Every check and the Pending assignment run inside one lock, so two callers cannot both
        // see Pending as null and both start a worker.
        lock (gate)
        {
            // The session is read once, and all checks and the worker use this owner even if the
            // field is replaced later.
            var owner = session;
            if (owner is null || owner.Closing)
            {
                // The refusal order is disconnected, then invalid request, then busy, so a closed
                // session reports account_disconnected even for a malformed request.
                refusal = HardwareRuntimeFailure("account_disconnected");
                return null;
            }
            if (!HardwareRuntimeValidation.ValidRequest(request, path))
            {
                refusal = HardwareRuntimeFailure("hardware_runtime_request_invalid");
                return null;
            }
            if (owner.Pending is not null)
            {
                refusal = HardwareRuntimeFailure("account_busy");
                return null;
            }
            NativeSimulationContext? selection = null;
            // Scope counts only when the runtime observation was recorded for this same session
            // object; an observation left over from an earlier session never matches.
            var sameScope = ReferenceEquals(hardwareRuntimeObservationOwner, owner)
                && hardwareRuntimeObservedScope is { } observedScope
                && SameHardwareRuntimeScope(observedScope, request);
            // A connect must operate locally and must match the current selection on mount,
            // layout, definition revision and catalog revision. For example, an expected
            // definition revision of 7 against a selection at 8 is refused as
            // organization_layout_selection_changed.
            if (path == "/api/v1/organization-files/hardware-runtime/connect")
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot))
                {
                    refusal = HardwareRuntimeFailure("auth_required");
                    return null;
                }
                selection = CurrentNativeSelectionLocked();
                if (selection is null
                    || selection.MountId != request.MountId
                    || selection.LayoutId != request.LayoutId
                    || selection.DefinitionRevision != request.ExpectedDefinitionRevision
                    || currentFiles.CatalogRevision != request.ExpectedCatalogRevision)
                {
                    refusal = HardwareRuntimeFailure("organization_layout_selection_changed");
                    return null;
                }
                // The observed id is read through the null-conditional operator, so an absent
                // observation compares as null against the expected runtime id.
                if (!sameScope || request.ExpectedRuntimeId != hardwareRuntimeObserved?.RuntimeId)
                {
                    refusal = HardwareRuntimeFailure("hardware_runtime_changed");
                    return null;
                }
            }
            // Disconnect and connection actions require an observation to exist and carry the
            // expected runtime id, not just a matching lifted value.
            if (path == "/api/v1/organization-files/hardware-runtime/disconnect" || HardwareRuntimeProtocol.IsConnectionAction(path))
            {
                if (!sameScope || hardwareRuntimeObserved is not { } observed || observed.RuntimeId != request.ExpectedRuntimeId)
                {
                    refusal = HardwareRuntimeFailure("hardware_runtime_changed");
                    return null;
                }
            }
            // Only connect fills selection, which stays null for other paths; this second read is
            // used solely to pick the organization.
            var nativeSelection = CurrentNativeSelectionLocked();
            // The observed runtime's organization wins when in scope. Otherwise the selection's
            // organization is used if its mount and layout match the request, and otherwise the
            // value is null.
            Guid? organizationId = sameScope && hardwareRuntimeObserved is { } runtime
                ? runtime.OrganizationId
                : nativeSelection is not null && nativeSelection.MountId == request.MountId && nativeSelection.LayoutId == request.LayoutId
                    ? nativeSelection.OrganizationId
                    : (Guid?)null;
            // Asynchronous continuations keep the caller's awaiting code from running inline on
            // whichever thread completes this source.
            var completion = new TaskCompletionSource<HardwareRuntimeResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (publishBusy)
            {
                // Busy is shown only when the caller asks for it, and the change is queued for
                // notification while still under the lock.
                current = current with { IsBusy = true };
                QueueNotificationLocked();
            }
            // The operation token is captured at admission and passed to the worker.
            var operation = owner.AccountOperation;
            // The same task is stored in both fields; a non-null Pending makes any later request
            // fail with account_busy until it is cleared.
            hardwareRuntimeWorker = owner.Pending = Task.Run(() =>
                RunHardwareRuntimeAsync(owner, path, request, selection, organizationId, operation, publishBusy, completion));
            refusal = null;
            // The caller's token only ends this wait; it is not handed to the worker, which keeps
            // running.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    // One bounded paperwork export. The transport call always settles and every cleanup step runs before the
    // single result is published; a failed cleanup replaces the result.
    async Task RunCrewPaperworkAsync(Session owner, CrewPaperworkExportRequest intent, NativeSimulationContext selection,
        RenvaTor.Runtime.Contracts.UserAccountSnapshot account, long operation,
        TaskCompletionSource<CrewPaperworkExportResult> completion, CancellationToken caller)
    {
        // This default stands if neither the send nor the classification assigns a result.
        var result = UserAccountHttpTransport.PaperworkFailure("paperwork_unavailable");
        Task<CrewPaperworkExportResult>? send = null;
        OwnedWorkspaceCancellation? deadline = null;
        CancellationTokenSource? linked = null;
        try
        {
            try
            {
                // The linked token fires on session stop or caller cancellation.
                linked = CancellationTokenSource.CreateLinkedTokenSource(owner.Stop.Token, caller);
                // The deadline wraps the linked token with the timeout, and its token is the one
                // the transport receives.
                deadline = new OwnedWorkspaceCancellation(linked.Token, timeout);
                // Task.Run turns even a synchronous throw from the transport into a faulted send
                // task, which the finally block can await.
                send = Task.Run(() => owner.Transport.SendCrewPaperworkAsync(intent, deadline.Token));
                // The wait ends on timeout or linked cancellation without stopping send, which is
                // why cleanup awaits send again.
                result = await send.WaitAsync(timeout, linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Stop or caller cancellation maps to account_disconnected, then a timeout or
                // cancellation maps to account_outcome_uncertain, and any other error maps to
                // paperwork_unavailable. For example, an HTTP failure with no cancellation gives
                // paperwork_unavailable.
                var code = owner.Stop.Token.IsCancellationRequested || caller.IsCancellationRequested
                    ? "account_disconnected"
                    : ex is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "paperwork_unavailable";
                result = UserAccountHttpTransport.PaperworkFailure(code);
            }
        }
        finally
        {
            // Only failures in the deadline and linked-source steps clear this flag; faults from
            // send or the cleanup seam are ignored.
            var cleaned = true;
            if (deadline is not null)
            {
                try
                {
                    // This step runs before send is awaited; if it throws, cleanup is marked
                    // failed but the later steps still run.
                    await deadline.RequestAsync().ConfigureAwait(false);
                }
                catch
                {
                    cleaned = false;
                }
            }
            if (send is not null)
            {
                try
                {
                    // This waits for the transport to settle; its outcome was already classified
                    // above, so any exception is dropped.
                    await send.ConfigureAwait(false);
                }
                catch
                {
                }
            }
            if (deadline is not null)
            {
                try
                {
                    // The deadline is disposed only after send has settled, so its token is not
                    // torn down while the transport may still hold it.
                    await deadline.DisposeAsync().ConfigureAwait(false);
                }
                catch
                {
                    cleaned = false;
                }
            }
            try
            {
                // The linked source is disposed last, after the deadline that was built from its
                // token.
                linked?.Dispose();
            }
            catch
            {
                cleaned = false;
            }
            try
            {
                // A throwing seam neither stops publication nor marks cleanup failed.
                PaperworkCleanupSeam?.Invoke();
            }
            catch
            {
            }
            if (!cleaned)
            {
                // A cleanup failure replaces any result, including a successful one.
                result = UserAccountHttpTransport.PaperworkFailure("account_cleanup_failed");
            }
            try
            {
                // The pending flag is cleared and the result published in the same locked step.
                lock (gate)
                {
                    paperworkPending = false;
                    completion.TrySetResult(PublishCrewPaperworkLocked(owner, intent, selection, account, operation, result));
                }
            }
            catch
            {
                // If publishing throws, the caller still receives a result; TrySetResult leaves an
                // already-set result untouched.
                completion.TrySetResult(UserAccountHttpTransport.PaperworkFailure("account_cleanup_failed"));
            }
            // The published seam is awaited only after the completion has been set.
            if (PaperworkPublishedSeam is { } published)
            {
                await published().ConfigureAwait(false);
            }
        }
    }

    // Matches the engineer job by the request's engineer job id.
    static Func<SimulationEngineerJobObservation, bool> ConductorFreightEngineerJob(PhysicalConductorFreightRequest request)
        => job => job.JobId == request.EngineerJobId;

    // A conductor job must match both the conductor job id and the engineer job id it belongs to.
    static Func<SimulationConductorJobObservation, bool> ConductorFreightConductorJob(PhysicalConductorFreightRequest request)
        => job => job.ConductorJobId == request.ConductorJobId && job.EngineerJobId == request.EngineerJobId;

    // Matches the train of the engineer job named by the request, as last observed for this session.
    Func<PhysicalStartupTrain, bool> ConductorFreightTrain(Session owner, PhysicalConductorFreightRequest request)
        => train => train.TrainId == (ReferenceEquals(physicalOperationsObservationOwner, owner)
            ? physicalOperationsObserved?.Operations?.Jobs.FirstOrDefault(job => job.JobId == request.EngineerJobId)?.TrainId
            : null);

    // Of the startup snapshot, only its organization id reaches the worker; nothing runs until the
    // returned delegate is invoked.
    Func<Task> ConductorFreightWorker(Session owner, PhysicalConductorFreightRequest request, PhysicalOperationsSnapshot previous,
        PhysicalFreightSnapshot previousFreight, NativeSimulationContext selection, Guid actor, PhysicalStartupSnapshot startup,
        long operation, TaskCompletionSource<PhysicalConductorFreightResult> completion)
        => () => RunPhysicalConductorFreightAsync(owner, request, previous, previousFreight, selection, actor, startup.OrganizationId, operation, completion);

    // Null rows are rejected, and a job for the train counts as open unless its stage is
    // "handed-off".
    static Func<SimulationHostlerJobObservation?, bool> OpenHostlerJobForTrain(PhysicalControlRequest intent)
        => job => job is not null && job.TrainId == intent.TrainId && job.Stage != "handed-off";

    static Func<PhysicalControlTrain, bool> ControlTrain(PhysicalControlRequest intent)
        => row => row.TrainId == intent.TrainId;

    // The offset is inclusive of the edge length, so 500 on a 500 mm edge matches and 501 does
    // not.
    static Func<PhysicalControlTrackSection, bool> ControlEdgeWithOffset(PhysicalControlRequest intent)
        => edge => edge.EdgeId == intent.EdgeId && intent.OffsetMm <= edge.LengthMm;

    // A request without a restricted report compares rows against a null encounter id.
    static Func<PhysicalRestrictedSnapshot, bool> ControlRestrictedEncounter(PhysicalControlRequest intent)
        => row => row.EncounterId == intent.RestrictedReport?.EncounterId;

    // A block must have the given id, contain the offset, and have at least one end connected to
    // the request's entry edge.
    static Func<PhysicalControlBlock, bool> ControlBlockWithEntry(PhysicalControlRequest intent, Guid blockId)
        => block => block.BlockId == blockId
            && intent.OffsetMm <= block.LengthMm
            && block.Ends.Any(end => end.ConnectionId == intent.BlockEntryEdgeId);

    Func<Task> PhysicalControlWorker(Session owner, string path, PhysicalControlRequest intent, PhysicalControlSnapshot previous,
        NativeSimulationContext selected, Guid? actor, long operation, TaskCompletionSource<PhysicalControlResult> completion)
        => () => RunPhysicalControlAsync(owner, path, intent, previous, selected, actor, operation, completion);

    // Null rows are rejected before the hostler job id is compared.
    static Func<SimulationHostlerJobObservation?, bool> HostlerJob(Guid hostlerId)
        => job => job is not null && job.HostlerJobId == hostlerId;

    static Func<SimulationEngineerJobObservation, bool> EngineerJob(Guid jobId)
        => job => job.JobId == jobId;

    // Passes a null selection, the owner's account operation read when the delegate runs, and true
    // for the final flag.
    Func<Task> PhysicalOperationsWorkerWithoutSelection(Session owner, string path, PhysicalOperationsRequest request,
        PhysicalOperationsSnapshot previous, Guid? actor, TaskCompletionSource<PhysicalOperationsResult> completion)
        => () => RunPhysicalOperationsAsync(owner, path, request, previous, null, actor, owner.AccountOperation, completion, true);

    // Uses the operation captured by the caller and false for the final flag, unlike the variant
    // without selection.
    Func<Task> PhysicalOperationsWorker(Session owner, string path, PhysicalOperationsRequest request,
        PhysicalOperationsSnapshot previous, NativeSimulationContext selection, Guid? actor, long operation,
        TaskCompletionSource<PhysicalOperationsResult> completion)
        => () => RunPhysicalOperationsAsync(owner, path, request, previous, selection, actor, operation, completion, false);

    static Func<SimulationHostlerJobObservation?, bool> CommandHostlerJob(SimulationOperationsCommand hostlerCommand)
        => row => row is not null && row.HostlerJobId == hostlerCommand.JobId;

    // Matches an engineer job by the command's JobId.
    static Func<SimulationEngineerJobObservation?, bool> CommandEngineerJob(SimulationOperationsCommand yardmasterCommand)
        => row => row is not null && row.JobId == yardmasterCommand.JobId;

    // A yardmaster row needs both its own id and the engineer job id to match the command.
    static Func<SimulationYardmasterJobObservation?, bool> CommandYardmasterJob(SimulationOperationsCommand yardmasterCommand)
        => row => row is not null
            && row.YardmasterJobId == yardmasterCommand.YardmasterJobId
            && row.EngineerJobId == yardmasterCommand.JobId;

    // The deadline's token is read only when the returned delegate is invoked.
    static Func<Task<RuleNotificationTriageResult>> RuleNotificationTriageSend(Session owner, string path,
        RuleNotificationTriageRequest intent, OwnedWorkspaceCancellation deadline)
        => () => owner.Transport.SendRuleNotificationTriageAsync(path, intent, deadline.Token);

    // Accepts a triage response only while the same session, account, operation and selection still hold.
    RuleNotificationTriageResult AcceptRuleNotificationTriage(Session owner, RuleNotificationTriageRequest intent, Guid actor,
        long operation, NativeSimulationContext selection, RuleNotificationTriageResult response)
    {
        // Session identity is checked first, so a replaced or closing session reports
        // account_disconnected before any account check.
        if (!ReferenceEquals(session, owner) || owner.Closing)
        {
            return NotificationFailure("account_disconnected");
        }
        // The account must still operate locally as the same user under the same operation token
        // and the same selection; any change reports auth_account_changed.
        if (!UserAccountOperating.OperatesLocally(current.Snapshot)
            || current.Snapshot.UserId != actor
            || owner.AccountOperation != operation
            || CurrentNativeSelectionLocked() != selection)
        {
            return NotificationFailure("auth_account_changed");
        }
        // The payload is validated only after the context checks pass, and a mismatch with the
        // request or actor is treated as invalid.
        if (!RuleNotificationValidation.Matches(response, intent, actor))
        {
            return NotificationFailure("account_payload_invalid");
        }
        return response;
    }

    // Matches the layout that the files snapshot marks as selected.
    static Func<OrganizationFileLayout, bool> SelectedLayout(OrganizationFilesSnapshot files)
        => row => row.LayoutId == files.SelectedLayoutId;

    // Defers the simulation run until the returned delegate is invoked.
    Func<Task> SimulationWorker(Session owner, SimulationRequest pending)
        => () => RunSimulationAsync(owner, pending);
}
