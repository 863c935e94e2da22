/*
 * Runs a demo-railroad create or reset request for one organization on behalf of a session and
 * hands the result to the caller through a TaskCompletionSource. Every failure is turned into a
 * failure result rather than thrown. The transport call runs on the thread pool under the deadline
 * token, while this method waits with the timeout and the session stop token, so the wait can end
 * before the call does. That is why the call and the deadline are settled before anything is
 * published. Shared state (session, current, owner.Pending) changes only inside the gate lock.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Hosting;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient : INativeRosterCatalogClient, INativeCrewCatalogClient,
    INativeOperatingSessionClient, INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient,
    INativeBackshopCatalogClient, INativeLayoutEditorClient,
    INativeLayoutSessionLockClient, IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient, IBlockStopGeometryClient,
    IIndustrySpotsClient, IHardwareConnectionsClient, INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient, IPhysicalCabAssignmentClient, IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient, IPhysicalScheduleClient,
    IPhysicalOperationsClient,
    IPhysicalFormationClient, IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient, IPhysicalIndustryClient,
    IPhysicalMechanicClient, IPhysicalTrackWorkClient, ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient,
    ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient, IOrganizationAcquisitionClient, ITrainPlacementClient,
    ITrainMovementClient,
    IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient, IDriverUsageClient, INativeInterlockingRouteClient,
    IOrganizationReturnClient,
    IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient, INativeRolePanelClient, INativeDispatchPlaneClient,
    IFirstRunClicksClient, IMicroNodeStatusClient,
    INativeOpsRealtimeClient, INativePackageRosterClient, IRuleNotificationClient
{
    /// <summary>Runs the request deadline, completes the request, drains it, then publishes.</summary>
    private async Task RunDemoRailroadOwnedAsync(Session owner, Guid organizationId, bool reset,
        TaskCompletionSource<DemoRailroadResult> completion)
    {
        // The request runs under the session's stop token and the request timeout. Whatever the
        // outcome, the running request is drained and the deadline released before the result is published.
        OwnedWorkspaceCancellation deadline = new(owner.Stop.Token, timeout);
        // Assigned on both the try and catch paths, so it always holds a value before the drain
        // starts.
        DemoRailroadResult completedResult;
        // Stays null if Task.Run itself throws, which is why the later await checks for null.
        Task<DemoRailroadResult>? request = null;
        // The form sends action "reset" or "create" from the flag, and the organization id
        // formatted as a Guid string.
        try { request = Task.Run(() => owner.Transport.CreateDemoRailroadAsync(
                    FormData(("action", reset ? "reset" : "create"), ("organizationId", $"{organizationId}")),
                    deadline.Token));
              // WaitAsync throws on timeout or stop while the request keeps running. The catch
              // checks session stop first, so a timeout during shutdown reports
              // "account_disconnected", not "account_outcome_uncertain"; any other exception
              // reports "demo_railroad_uncertain".
              completedResult = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false); }
        catch (Exception ex) { completedResult = UserAccountHttpTransport.DemoRailroadFailure(
            owner.Stop.Token.IsCancellationRequested ? "account_disconnected" : ex is TimeoutException or OperationCanceledException ? "account_outcome_uncertain" : "demo_railroad_uncertain"); }
        // The deadline task is obtained before awaiting the request; only that task or disposal
        // can clear quiesced.
        bool quiesced = true; Task requestDrain = deadline.RequestAsync();
        // Request exceptions are ignored here because its outcome was already captured or
        // classified above.
        if (request is not null) { try { await request.ConfigureAwait(false); } catch { } }
        try { await requestDrain.ConfigureAwait(false); } catch { quiesced = false; }
        // The requestDrained callback fires whether or not cleanup succeeded, and outside the
        // lock.
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { quiesced = false; } requestDrained?.Invoke();
        // A cleanup failure replaces any outcome, even a success, with "account_cleanup_failed".
        lock (gate) { owner.Pending = null; if (!quiesced) completedResult = UserAccountHttpTransport.DemoRailroadFailure("account_cleanup_failed");
            OrganizationAcquisitionResult applied = PublishAcquisitionLocked(owner,
                new OrganizationAcquisitionResult(completedResult.Success, completedResult.Account, completedResult.Acquisition, completedResult.ErrorMessage),
                false, false, "/api/v1/organization-acquisition/demo-railroad", organizationId);
            // Busy is cleared only while this owner is still the active, open session.
            if (ReferenceEquals(session, owner) && !owner.Closing && current.IsBusy) { current = current with { IsBusy = false }; QueueNotificationLocked(); }
            // When publication changed the outcome, the published failure replaces the request result.
            completedResult = applied.ErrorMessage == completedResult.ErrorMessage && applied.Success == completedResult.Success
                ? completedResult with { } : new(false, applied.Account, applied.Acquisition, null, null, applied.ErrorMessage, null);
            // Account and Acquisition are taken from the applied result in both branches.
            // TrySetResult does not throw if the completion was already set.
            completedResult.Account = applied.Account; completedResult.Acquisition = applied.Acquisition; completion.TrySetResult(completedResult); }
        // Logged after leaving the lock; a missing error message or layout id prints as "-".
        RuntimeDiagnostics.Trace($"demo railroad {(completedResult.Success ? completedResult.Outcome : $"refused {completedResult.ErrorMessage ?? "-"}")} organization {organizationId}" +
            $" layout {completedResult.LayoutId?.ToString() ?? "-"} layouts {completedResult.Acquisition.Layouts.Length}");
    }
}
