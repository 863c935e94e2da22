/*
 * Admits hosted-turnout requests for a physical layout, sends them on a background task through
 * the session transport, and publishes the results into shared cached state while holding `gate`.
 * AdmitPhysicalHostedTurnouts checks the session, the request, the busy state and the startup
 * scope. It then hands off to RunPhysicalHostedTurnoutsAsync, which sends with a deadline, maps
 * failures, finishes cleanup and calls PublishPhysicalHostedTurnoutsLocked. That method checks
 * identity, selection and operation a second time before it updates the cached snapshot.
 * Observations can share one running task, while non-observe requests are limited to one at a time
 * through `physicalHostedTurnoutPending`. Industry reads and commands pass through to
 * AdmitPhysicalIndustry.
 */
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountClient :
    INativeRosterCatalogClient,
    INativeCrewCatalogClient,
    INativeOperatingSessionClient,
    INativeOpsReadinessClient,
    INativeElementTypeCatalogClient,
    INativeUserPreferencesClient,
    INativeBackshopCatalogClient,
    INativeLayoutEditorClient,
    INativeLayoutSessionLockClient,
    IUserAccountClient,
    ISimulationSessionClient,
    ITrackMeasurementsClient,
    IBlockStopGeometryClient,
    IIndustrySpotsClient,
    IHardwareConnectionsClient,
    INativeHardwareDetectionClient,
    INativeHardwareLearnClient,
    IHardwareRuntimeClient,
    IHardwareLayoutFeedbackClient,
    IPhysicalStartupClient,
    IPhysicalControlClient,
    IPhysicalCabAssignmentClient,
    IPhysicalDispatchClient,
    IPhysicalHostedTurnoutClient,
    IPhysicalScheduleClient,
    IPhysicalOperationsClient,
    IPhysicalFormationClient,
    IPhysicalFreightClient,
    IPhysicalConductorFreightClient,
    IPhysicalInspectionClient,
    IPhysicalIndustryClient,
    IPhysicalMechanicClient,
    IPhysicalTrackWorkClient,
    ISimulationRecoveryClient,
    ISimulationTrackWorkClient,
    IStepConfirmationClient,
    ICrewPaperworkClient,
    ILocomotiveSpeedProfilesClient,
    ISensorCalibrationClient,
    IOrganizationAcquisitionClient,
    ITrainPlacementClient,
    ITrainMovementClient,
    IPhonePairingClient,
    IInstallMilestonesClient,
    INodeCapabilityClient,
    IDriverUsageClient,
    INativeInterlockingRouteClient,
    IOrganizationReturnClient,
    IDemoRailroadClient,
    INativeMelrarenClient,
    INativeOpsSessionClient,
    INativeRolePanelClient,
    INativeDispatchPlaneClient,
    IFirstRunClicksClient,
    IMicroNodeStatusClient,
    INativeOpsRealtimeClient,
    INativePackageRosterClient,
    IRuleNotificationClient
{
    private Task<PhysicalHostedTurnoutResult> AdmitPhysicalHostedTurnouts(
        string path,
        PhysicalHostedTurnoutRequest request,
        CancellationToken token,
        bool observe = false)
    {
        token.ThrowIfCancellationRequested();
        verifyConnection?.Invoke();
        lock (gate)
        {
            // The session is captured once under the lock, so every later check and the worker
            // compare against this same owner, even if `session` is replaced meanwhile.
            var owner = session;
            if (owner is null || owner.Closing)
                return Task.FromResult(HostedTurnoutFailure("account_disconnected"));
            if (!PhysicalHostedTurnoutProtocol.ValidRequest(request, path))
                return Task.FromResult(HostedTurnoutFailure("physical_hosted_turnout_request_invalid"));
            // Only non-observe requests are refused while another one is pending; observations may
            // run alongside a pending request.
            if (!observe && physicalHostedTurnoutPending is not null)
                return Task.FromResult(HostedTurnoutFailure("account_busy"));
            var startup = request.Startup;
            // Each cached observation is used only if it was recorded for this same session;
            // otherwise it counts as absent.
            var previous = physicalHostedTurnoutObservationOwner == owner
                ? physicalHostedTurnoutObserved
                : null;
            var observedStartup = physicalStartupObservationOwner == owner
                ? physicalStartupObserved
                : null;
            var controlStartup = physicalControlObservationOwner == owner
                ? physicalControlObserved
                : null;
            var dispatchStartup = physicalDispatchObservationOwner == owner
                ? physicalDispatchObserved
                : null;
            // The scope is accepted if any one of four sources matches: the cached hosted-turnout
            // snapshot, the dispatch observation's control, the control observation, or the
            // startup observation. The last also requires OwnsRuntime and a matching session id.
            // The request fails only when all four miss.
            if (previous is null || !HostedTurnoutScope(previous, startup))
            {
                if (dispatchStartup is null || !ControlScope(dispatchStartup.Control, startup))
                {
                    if (controlStartup is null || !ControlScope(controlStartup, startup))
                    {
                        if (observedStartup is null
                            || !observedStartup.OwnsRuntime
                            || observedStartup.SessionId != startup.ExpectedSessionId
                            || !SamePhysicalStartupScope(new PhysicalStartupRequest(
                                observedStartup.MountId,
                                observedStartup.LayoutId,
                                observedStartup.CatalogRevision,
                                observedStartup.DefinitionRevision,
                                observedStartup.RuntimeId), startup))
                        {
                            return Task.FromResult(HostedTurnoutFailure("physical_startup_changed"));
                        }
                    }
                }
            }
            // Actor and selection are captured here and passed to the worker, so Publish can
            // detect a user or selection change that happened while the request was in flight.
            var actor = current.Snapshot.UserId;
            var selection = CurrentNativeSelectionLocked();
            // Mutations need a locally operating signed-in user and a selection that still matches
            // the startup's organization, mount, layout, definition revision and catalog revision.
            if (PhysicalHostedTurnoutProtocol.IsMutation(path))
            {
                if (!UserAccountOperating.OperatesLocally(current.Snapshot)
                    || actor is null)
                {
                    return Task.FromResult(HostedTurnoutFailure("auth_required"));
                }
                if (selection is null
                    || selection.OrganizationId != current.Snapshot.AuthorizedOrganizationId
                    || selection.MountId != startup.MountId
                    || selection.LayoutId != startup.LayoutId
                    || selection.DefinitionRevision != startup.ExpectedDefinitionRevision
                    || currentFiles!.CatalogRevision != startup.ExpectedCatalogRevision)
                {
                    return Task.FromResult(HostedTurnoutFailure("organization_layout_selection_changed"));
                }
                // A mutation needs the cached hosted-turnout snapshot itself, even if another
                // observation satisfied the scope above. Its revision must equal ExpectedRevision;
                // for example, a cached revision 4 against an expected 3 gives
                // physical_hosted_turnout_changed.
                if (previous is null
                    || !HostedTurnoutScope(previous, startup)
                    || previous.Revision != request.ExpectedRevision)
                {
                    return Task.FromResult(HostedTurnoutFailure("physical_hosted_turnout_changed"));
                }
                // All returns true on an empty client list, so a snapshot with no clients rejects
                // every mutation as hosted_cab_client_stale.
                if (previous.Clients.All(row => row.ClientId != request.ClientId))
                    return Task.FromResult(HostedTurnoutFailure("hosted_cab_client_stale"));
                // Revoke additionally requires the same row to carry both the client id and the
                // grant id.
                if (path == "/api/v1/organization-files/physical-hosted-turnouts/revoke"
                    && !previous.Clients.Any(row =>
                        row.ClientId == request.ClientId
                        && row.GrantId == request.GrantId))
                {
                    return Task.FromResult(HostedTurnoutFailure("hosted_turnout_grant_stale"));
                }
            }
            // An observation equal to the active one for the same session reuses its task.
            // WaitAsync lets this caller stop waiting on its own token without cancelling the
            // shared work.
            if (observe
                && physicalHostedTurnoutObservation is { } active
                && ReferenceEquals(active.Session, owner)
                && active.Request == request)
            {
                return active.Task.WaitAsync(token);
            }
            // Continuations run asynchronously because the result is set while `gate` is held, so
            // awaiting code does not run inline under the lock.
            var completion = new TaskCompletionSource<PhysicalHostedTurnoutResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            if (observe)
            {
                // The active observation is recorded before its worker starts, so an identical
                // observation arriving next finds and joins it.
                physicalHostedTurnoutObservation = (owner, request, completion.Task);
                var started = Task.Run(() => RunPhysicalHostedTurnoutsAsync(
                    owner, path, request, previous, selection, actor,
                    owner.AccountOperation, completion, observe: true));
                // Observation workers are combined with WhenAll while earlier ones are still
                // running, so the stored task finishes only after all of them. The field is
                // dereferenced without a null check.
                physicalHostedTurnoutObserveWorker = !physicalHostedTurnoutObserveWorker!.IsCompleted
                    ? Task.WhenAll(physicalHostedTurnoutObserveWorker, started)
                    : started;
                return completion.Task.WaitAsync(token);
            }
            // A non-observe request marks the account busy and notifies. The operation number
            // captured here lets Publish reject results from an older account operation.
            current = current with { IsBusy = true };
            QueueNotificationLocked();
            var operation = owner.AccountOperation;
            // The same task goes into both fields: `physicalHostedTurnoutPending` is cleared when
            // the run ends, while `physicalHostedTurnoutWorker` keeps the last task.
            physicalHostedTurnoutWorker = physicalHostedTurnoutPending = Task.Run(() => RunPhysicalHostedTurnoutsAsync(
                owner, path, request, previous, selection, actor,
                operation, completion));
            return completion.Task.WaitAsync(token);
        }
    }

    private async Task RunPhysicalHostedTurnoutsAsync(
        Session owner,
        string path,
        PhysicalHostedTurnoutRequest intent,
        PhysicalHostedTurnoutSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor, long operation,
        TaskCompletionSource<PhysicalHostedTurnoutResult> completion,
        bool observe = false)
    {
        // The send task is kept outside the try, so cleanup can still await it after a timeout or
        // a stop.
        Task<PhysicalHostedTurnoutResult>? request = null;
        var deadline = new OwnedWorkspaceCancellation(owner.Stop.Token, timeout);
        bool early = false;
        PhysicalHostedTurnoutResult result;
        try
        {
            // The send gets the deadline's token, which is built from the session stop token and
            // `timeout`.
            request = Task.Run(
                () => owner.Transport.SendPhysicalHostedTurnoutsAsync(path, intent, deadline.Token));
            // WaitAsync bounds only this wait; the send itself may keep running and is awaited
            // again during cleanup.
            result = await request.WaitAsync(timeout, owner.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // A session stop wins over every other cause and maps to account_disconnected. A
            // timeout or cancellation maps to account_outcome_uncertain, and any other exception
            // to physical_hosted_turnout_unavailable.
            result = HostedTurnoutFailure(
                owner.Stop.Token.IsCancellationRequested ? "account_disconnected"
                : error is TimeoutException or OperationCanceledException ? "account_outcome_uncertain"
                : "physical_hosted_turnout_unavailable");
            verifyConnection?.Invoke();
            lock (gate)
            {
                // On failure the caller is completed at once rather than after cleanup, and
                // `early` prevents a second publish below.
                completion.TrySetResult(PublishPhysicalHostedTurnoutsLocked(owner, path, intent, previous,
                    selection, actor, operation, result, observe));
                early = true;
            }
        }
        bool clean = true;
        // The deadline's RequestAsync is started before the send is awaited. Send exceptions are
        // ignored here because the result is already decided; only failures of RequestAsync or
        // DisposeAsync clear `clean`.
        var cancellation = deadline.RequestAsync();
        if (request is not null)
        {
            try { await request.ConfigureAwait(false); }
            catch { }
        }
        try { await cancellation.ConfigureAwait(false); } catch { clean = false; }
        try { await deadline.DisposeAsync().ConfigureAwait(false); } catch { clean = false; }
        verifyConnection?.Invoke();
        lock (gate)
        {
            // An observation clears the active entry only if it is still its own, since a newer
            // observation may have replaced it; a non-observe run clears the pending slot
            // unconditionally.
            if (observe)
            {
                if (physicalHostedTurnoutObservation?.Task == completion.Task)
                    physicalHostedTurnoutObservation = null;
            }
            else
                physicalHostedTurnoutPending = null;
            // A cleanup failure replaces the result, but it reaches the caller only when nothing
            // was published early.
            if (!clean)
            {
                result = HostedTurnoutFailure("account_cleanup_failed");
            }
            if (!early)
            {
                completion.TrySetResult(PublishPhysicalHostedTurnoutsLocked(owner, path, intent, previous,
                    selection, actor, operation, result, observe));
            }
            // Busy is recomputed from the session's own pending work, and only while this session
            // is still current and not closing.
            if (!observe && ReferenceEquals(session, owner) && !owner.Closing)
            {
                current = current with { IsBusy = owner.Pending is not null };
                QueueNotificationLocked();
            }
        }
    }

    private PhysicalHostedTurnoutResult PublishPhysicalHostedTurnoutsLocked(
        Session owner, string path,
        PhysicalHostedTurnoutRequest intent,
        PhysicalHostedTurnoutSnapshot? previous,
        NativeSimulationContext? selection,
        Guid? actor, long operation,
        PhysicalHostedTurnoutResult result,
        bool observe = false)
    {
        // A result that arrives after its session was replaced or began closing is reported as
        // disconnected, and no cache is touched.
        if (!ReferenceEquals(session, owner) || owner.Closing)
            return HostedTurnoutFailure("account_disconnected");
        // If the user, selection or account operation changed during the request, or a mutation no
        // longer has a locally operating signed-in user, the result is replaced by
        // auth_account_changed.
        if (current.Snapshot.UserId != actor
            || CurrentNativeSelectionLocked() != selection
            || owner.AccountOperation != operation
            || (PhysicalHostedTurnoutProtocol.IsMutation(path)
                && (!UserAccountOperating.OperatesLocally(current.Snapshot)
                    || actor is null)))
        {
            result = new(false, null, "auth_account_changed");
        }
        // Because && binds tighter than ||, the selection and startup checks apply only when the
        // result carries a panel; any mismatch gives account_payload_invalid.
        if (!PhysicalHostedTurnoutValidation.Matches(result, intent, path, actor, previous)
            || result.Panel is { } payload
            && (!HostedPayloadMatchesSelectionLocked(payload, selection)
                || !HostedPayloadMatchesOwnedStartupLocked(payload, intent.Startup)))
        {
            result = HostedTurnoutFailure("account_payload_invalid");
        }
        // Only a successful result with a panel updates the cache, and only after identity,
        // selection and operation are checked once more against live state.
        if (result.Success
            && result.Panel is { } response
            && UserAccountOperating.OperatesLocally(current.Snapshot)
            && current.Snapshot.UserId == actor
            && CurrentNativeSelectionLocked() == selection
            && owner.AccountOperation == operation)
        {
            // A cached snapshot of the same session with a higher revision is kept, so responses
            // cannot move revisions backward. For example, a cached 7 and a response 5 gives
            // superseded, while an equal revision is accepted.
            if (ReferenceEquals(physicalHostedTurnoutObservationOwner, owner)
                && physicalHostedTurnoutObserved is { } visible
                && visible.SessionId == response.SessionId
                && visible.Revision > response.Revision)
            {
                return HostedTurnoutFailure("physical_hosted_turnout_response_superseded");
            }
            // These fields record the owner, user, operation and selection behind the cached
            // snapshot; HostedIdentityMatchesLocked compares them later.
            physicalHostedTurnoutObservationOwner = owner;
            physicalHostedTurnoutObserved = response;
            physicalHostedTurnoutCacheUser = actor;
            physicalHostedTurnoutCacheOperation = operation;
            physicalHostedTurnoutCacheSelection = selection;
        }
        // Observations leave the busy flag alone because they never set it.
        if (!observe)
        {
            current = current with { IsBusy = owner.Pending is not null };
            QueueNotificationLocked();
        }
        return result;
    }

    // Decides whether a cached snapshot still belongs to the current locally operating user,
    // organization and selection. An empty user id is rejected, and the startup scope is built
    // from the snapshot's own fields, so only the owned startup observation must agree with it.
    private bool HostedIdentityMatchesLocked(PhysicalHostedTurnoutSnapshot value)
    {
        if (!UserAccountOperating.OperatesLocally(current.Snapshot)
            || current.Snapshot.UserId is not { } actor || actor == Guid.Empty
            || physicalHostedTurnoutCacheUser != actor
            || current.Snapshot.AuthorizedOrganizationId != value.OrganizationId)
        {
            return false;
        }
        var selection = CurrentNativeSelectionLocked();
        if (selection is null || physicalHostedTurnoutCacheSelection is null
            || selection != physicalHostedTurnoutCacheSelection
            || !HostedPayloadMatchesSelectionLocked(value, selection))
        {
            return false;
        }
        return HostedPayloadMatchesOwnedStartupLocked(value, new PhysicalStartupRequest(
            value.MountId, value.LayoutId, value.CatalogRevision, value.DefinitionRevision,
            value.RuntimeId, value.SessionId));
    }

    // Matches the payload against the selection's organization, mount, layout and definition
    // revision, plus the catalog revision of `currentFiles`, which is dereferenced without a null
    // check; a null selection never matches.
    private bool HostedPayloadMatchesSelectionLocked(
        PhysicalHostedTurnoutSnapshot value,
        NativeSimulationContext? selection) =>
        selection is not null
        && value.OrganizationId == selection.OrganizationId
        && value.MountId == selection.MountId
        && value.LayoutId == selection.LayoutId
        && value.DefinitionRevision == selection.DefinitionRevision
        && currentFiles!.CatalogRevision == value.CatalogRevision;
    // Requires that the current session owns a runtime-owning startup observation. Both that
    // observation and the requested scope must agree with the payload's runtime, session, mount
    // and layout; the scope must also agree on both revisions, and the observation on the
    // organization.
    private bool HostedPayloadMatchesOwnedStartupLocked(
        PhysicalHostedTurnoutSnapshot value,
        PhysicalStartupRequest scope)
    {
        if (ReferenceEquals(physicalStartupObservationOwner, session)
            && physicalStartupObserved is { } startup
            && startup.OwnsRuntime
            && startup.OrganizationId == value.OrganizationId
            && startup.RuntimeId == value.RuntimeId
            && startup.SessionId == value.SessionId
            && startup.MountId == value.MountId
            && startup.LayoutId == value.LayoutId
            && scope.ExpectedRuntimeId == value.RuntimeId
            && scope.ExpectedSessionId == value.SessionId
            && scope.MountId == value.MountId
            && scope.LayoutId == value.LayoutId
            && scope.ExpectedCatalogRevision == value.CatalogRevision
            && scope.ExpectedDefinitionRevision == value.DefinitionRevision)
        {
            return true;
        }
        return false;
    }

    // Compares scope without the organization or the session owner, so it can run as a static
    // check before any identity is known.
    private static bool HostedTurnoutScope(
        PhysicalHostedTurnoutSnapshot value,
        PhysicalStartupRequest scope) =>
        value.MountId == scope.MountId
        && value.LayoutId == scope.LayoutId
        && scope.ExpectedRuntimeId == value.RuntimeId
        && scope.ExpectedSessionId == value.SessionId
        && scope.ExpectedCatalogRevision == value.CatalogRevision
        && scope.ExpectedDefinitionRevision == value.DefinitionRevision;

    // Failures never carry a panel, so Publish skips its payload checks and leaves the cache
    // unchanged for them.
    private static PhysicalHostedTurnoutResult HostedTurnoutFailure(
        string reason) => new(false, null, reason);

    // Reads and commands share one admission path and differ only in the endpoint path they pass.
    public Task<PhysicalIndustryResult> ReadPhysicalIndustryAsync(
        PhysicalIndustryRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalIndustry("/api/v1/organization-files/physical-industry/read",
            request, cancellationToken);

    public Task<PhysicalIndustryResult> ChangePhysicalIndustryAsync(
        PhysicalIndustryRequest request,
        CancellationToken cancellationToken = default) =>
        AdmitPhysicalIndustry("/api/v1/organization-files/physical-industry/command",
            request, cancellationToken);

    // The worker task is read under `gate` but returned to be awaited outside it; the field is not
    // checked for null.
    public Task DrainPhysicalIndustryAsync()
    {
        lock (gate)
        {
            return physicalIndustryWorker!;
        }
    }
}
