/*
 * Admits, runs and publishes physical cab assignment requests for the account client, and refuses
 * any request whose session, sign-in, layout selection or startup scope has changed.
 * AdmitPhysicalCabs checks a request under the gate lock and starts RunPhysicalCabsAsync on the
 * thread pool with a TaskCompletionSource that the caller awaits. The runner sends the request
 * through the session transport with a timeout, tears down its deadline, and passes the outcome to
 * PublishPhysicalCabsLocked. That method checks authority and payload scope again before it caches
 * an accepted snapshot. A command takes the session's single Pending slot and sets IsBusy, while
 * an observe call shares one in-flight observation per owner and intent and leaves Pending alone.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts
{
    internal sealed partial class UserAccountClient
        : INativeRosterCatalogClient, INativeCrewCatalogClient, INativeOperatingSessionClient,
        INativeOpsReadinessClient, INativeElementTypeCatalogClient, INativeUserPreferencesClient,
        INativeBackshopCatalogClient, INativeLayoutEditorClient, INativeLayoutSessionLockClient,
        IUserAccountClient, ISimulationSessionClient, ITrackMeasurementsClient,
        IBlockStopGeometryClient, IIndustrySpotsClient, IHardwareConnectionsClient,
        INativeHardwareDetectionClient, INativeHardwareLearnClient, IHardwareRuntimeClient,
        IHardwareLayoutFeedbackClient, IPhysicalStartupClient, IPhysicalControlClient,
        IPhysicalCabAssignmentClient, IPhysicalDispatchClient, IPhysicalHostedTurnoutClient,
        IPhysicalScheduleClient, IPhysicalOperationsClient, IPhysicalFormationClient,
        IPhysicalFreightClient, IPhysicalConductorFreightClient, IPhysicalInspectionClient,
        IPhysicalIndustryClient, IPhysicalMechanicClient, IPhysicalTrackWorkClient,
        ISimulationRecoveryClient, ISimulationTrackWorkClient, IStepConfirmationClient,
        ICrewPaperworkClient, ILocomotiveSpeedProfilesClient, ISensorCalibrationClient,
        IOrganizationAcquisitionClient, ITrainPlacementClient, ITrainMovementClient,
        IPhonePairingClient, IInstallMilestonesClient, INodeCapabilityClient,
        IDriverUsageClient, INativeInterlockingRouteClient, IOrganizationReturnClient,
        IDemoRailroadClient, INativeMelrarenClient, INativeOpsSessionClient,
        INativeRolePanelClient, INativeDispatchPlaneClient, IFirstRunClicksClient,
        IMicroNodeStatusClient, INativeOpsRealtimeClient, INativePackageRosterClient,
        IRuleNotificationClient
    {
        // Returns a task for the final outcome. Each check that fails returns an already-completed
        // failure with a reason code, and the order of the checks decides which code the caller
        // sees. Caller cancellation only ends the caller's wait through WaitAsync; it does not
        // stop a worker that has already started.
        private Task<PhysicalCabAssignmentResult> AdmitPhysicalCabs(
            String path,
            PhysicalCabAssignmentRequest intent,
            System.Threading.CancellationToken cancellationToken,
            bool observe = false
        )
        {
            // Cancellation is checked before the lock is taken or any state changes, so a
            // cancelled caller leaves nothing queued.
            cancellationToken.ThrowIfCancellationRequested();
            verifyConnection?.Invoke();
            lock (gate)
            {
                // The session is captured once. Every later check compares against owner by
                // reference, so a session replaced during the run is detected.
                var owner = session;
                if (owner == null || owner.Closing)
                    return Task.FromResult(CabFailure("account_disconnected"));
                if (!PhysicalCabAssignmentValidation.ValidRequest(intent, path))
                    return Task.FromResult(CabFailure("physical_cab_request_invalid"));
                // A session admits one command at a time. Observe calls skip this check so that
                // reads can still run while a command owns the worker.
                if (!observe && owner.Pending != null)
                    return Task.FromResult(CabFailure("account_busy"));
                var ownership = intent.Startup;
                // Each cached observation counts only if it was recorded for this same session
                // object; otherwise it is treated as absent.
                var previous = ReferenceEquals(physicalCabObservationOwner, owner)
                    ? physicalCabObserved
                    : null;
                var cachedStartup = ReferenceEquals(physicalStartupObservationOwner, owner)
                    ? physicalStartupObserved
                    : null;
                var controlObserved = ReferenceEquals(
                    physicalControlObservationOwner,
                    owner
                )
                    ? physicalControlObserved
                    : null;
                // The startup scope passes if either the last cab snapshot matches the requested
                // scope or the cached startup owns the runtime and matches the session id and
                // scope. For example, with no cab snapshot yet, a cached startup with OwnsRuntime
                // true, SessionId equal to ExpectedSessionId and the same scope is admitted. If
                // OwnsRuntime is false, the request fails with physical_startup_changed.
                if (
                    (
                        previous == null
                        || !CabScope(previous, ownership)
                    )
                    && (
                        cachedStartup == null
                        || !cachedStartup.OwnsRuntime
                        || cachedStartup.SessionId
                        != ownership.ExpectedSessionId
                        || !SamePhysicalStartupScope(
                            new PhysicalStartupRequest(
                                cachedStartup.MountId,
                                cachedStartup.LayoutId,
                                cachedStartup.CatalogRevision,
                                cachedStartup.DefinitionRevision,
                                cachedStartup.RuntimeId,
                                null
                            ),
                            ownership
                        )
                    )
                )
                {
                    return Task.FromResult(CabFailure("physical_startup_changed"));
                }
                // The request needs local operation and a known user id. The actor captured here
                // is checked again at publish time.
                var actor = current.Snapshot.UserId;
                if (
                    !current.Snapshot.OperatesLocally()
                    || !actor.HasValue
                )
                    return Task.FromResult(CabFailure("auth_required"));
                // The selected layout must still be the authorized organization's mount, layout
                // and definition revision, and the loaded files must still have the expected
                // catalog revision.
                var selected = CurrentNativeSelectionLocked();
                if (
                    selected == null
                    || (
                        selected.OrganizationId != current.Snapshot.AuthorizedOrganizationId
                        || selected.MountId != ownership.MountId
                        || selected.LayoutId != ownership.LayoutId
                        || selected.DefinitionRevision
                        != ownership.ExpectedDefinitionRevision
                        || currentFiles.CatalogRevision
                        != ownership.ExpectedCatalogRevision
                    )
                )
                {
                    return Task.FromResult(
                        CabFailure("organization_layout_selection_changed")
                    );
                }
                // A mutation needs an earlier read of the same scope. As a result, previous is
                // never null for a mutation that gets past this point, and the transport receives
                // it as the basis.
                if (
                    PhysicalCabAssignmentProtocol.IsMutation(path)
                    && (
                        previous == null
                        || !CabScope(previous, ownership)
                    )
                )
                    return Task.FromResult(
                        CabFailure("physical_cab_read_required")
                    );
                // A mutation also needs an observed physical control state that is active for this
                // session.
                if (
                    PhysicalCabAssignmentProtocol.IsMutation(path)
                    && (
                        controlObserved == null
                        || !controlObserved.Active
                    )
                )
                {
                    return Task.FromResult(
                        CabFailure("native_physical_control_inactive")
                    );
                }
                // An observe call from the same owner whose intent compares equal with == joins
                // the in-flight observation instead of starting a second worker.
                if (
                    observe
                    && physicalCabObservation is (
                        var existingOwner,
                        var existingIntent,
                        var existing
                    ) observed
                    && ReferenceEquals(existingOwner, owner)
                    && existingIntent == intent
                )
                {
                    return existing.WaitAsync(cancellationToken);
                }
                // Continuations run asynchronously, so completing this source while gate is held
                // does not run caller code inline under the lock.
                var completion =
                    new TaskCompletionSource<PhysicalCabAssignmentResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously
                    );
                if (observe)
                {
                    // The observation is recorded before its worker starts, so a concurrent
                    // identical observe call finds it and joins.
                    physicalCabObservation = (owner, intent, completion.Task);
                    var observer = Task.Run(() =>
                        RunPhysicalCabsAsync(
                            owner,
                            path,
                            intent,
                            previous,
                            selected,
                            actor,
                            owner.AccountOperation,
                            completion,
                            observe: true
                        )
                    );
                    // Observe workers are combined into one task so that a drain can await all of
                    // them. A finished task is replaced rather than chained.
                    physicalCabObserveWorker = physicalCabObserveWorker
                        .IsCompleted
                        ? observer
                        : Task.WhenAll(
                            physicalCabObserveWorker,
                            observer
                        );
                    return completion.Task.WaitAsync(cancellationToken);
                }
                // The command path marks the account busy and queues a notification. The
                // AccountOperation captured next lets the publish step detect an operation that
                // changed meanwhile.
                current = current with { IsBusy = true };
                QueueNotificationLocked();
                var operation = owner.AccountOperation;
                var worker = Task.Run(() =>
                    RunPhysicalCabsAsync(
                        owner,
                        path,
                        intent,
                        previous,
                        selected,
                        actor,
                        operation,
                        completion
                    )
                );
                // Pending is set while gate is still held. The runner clears it only under the
                // same lock, so that clear can never run before this assignment.
                physicalCabWorker = owner.Pending = worker;
                return completion.Task.WaitAsync(cancellationToken);
            }
        }

        // Sends one request, turns any failure into a reason code, always runs teardown, and
        // publishes the outcome exactly once: early on failure, otherwise after cleanup.
        private async Task RunPhysicalCabsAsync(
            Session owner, String path,
            PhysicalCabAssignmentRequest intent,
            PhysicalCabAssignmentSnapshot previous,
            NativeSimulationContext selection, Guid? actor,
            long operation,
            TaskCompletionSource<PhysicalCabAssignmentResult> completion,
            bool observe = false
        )
        {
            Task<PhysicalCabAssignmentResult> request = null;
            // The deadline ties the session stop token to the timeout, and its token is handed to
            // the transport.
            var deadline = new Hosting.OwnedWorkspaceCancellation(
                owner.Stop.Token, timeout
            );
            bool early = false;
            PhysicalCabAssignmentResult result;
            try
            {
                // Throwing clients are translated here; no path issues real
                // I/O on the caller thread.
                request = Task.Run(() => owner.Transport.SendPhysicalCabsAsync(
                    path, intent, previous, actor, deadline.Token
                ));
                // WaitAsync bounds the wait by the timeout and the stop token even if the
                // transport ignores its own token.
                result = await request.WaitAsync(
                    timeout, owner.Stop.Token
                ).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // If the session is stopping, the result is always account_disconnected, even for
                // a timeout. Otherwise a timeout or a cancellation becomes
                // account_outcome_uncertain, because a mutation may already have committed. Any
                // other exception becomes physical_cab_unavailable.
                result = CabFailure(
                    owner.Stop.Token.IsCancellationRequested
                        ? "account_disconnected"
                        : exception is TimeoutException
                            or OperationCanceledException
                        ? "account_outcome_uncertain"
                        : "physical_cab_unavailable"
                );
                verifyConnection?.Invoke();
                lock (gate)
                {
                    // A failure is published at once, so the caller is not held up by the teardown
                    // below.
                    completion.TrySetResult(PublishPhysicalCabsLocked(
                        owner, path, intent, previous, selection,
                        actor, operation, result, observe
                    ));
                }
                // The outcome is already known and only cleanup remains, so
                // it is not published a second time.
                early = true;
            }
            var clean = true;
            // Abort before teardown. If the request still ignores the abort
            // at the deadline, the waits below and the lifecycle handler stop
            // it from patching a tree it no longer owns.
            var cancellation = deadline.RequestAsync();
            if (request != null)
            {
                try { await request.ConfigureAwait(false); }
                catch { }
            }
            // A failed abort or dispose marks cleanup as unclean. After an early publish, the
            // failure already delivered stands.
            try { await cancellation.ConfigureAwait(false); }
            catch { clean = false; }
            try { await deadline.DisposeAsync().ConfigureAwait(false); }
            catch { clean = false; }
            // Lifecycle handlers acknowledge before opening reentrancy and
            // withdraw if queued or published before this block.
            verifyConnection?.Invoke();
            lock (gate)
            {
                // Only the owning attempt releases its claim.
                if (observe)
                {
                    // The observation slot is cleared only if it still holds this attempt's task,
                    // so a newer observation that replaced it stays in place.
                    if (
                        physicalCabObservation?.Task
                            == completion.Task
                    )
                    {
                        physicalCabObservation = null;
                    }
                }
                else owner.Pending = null;
                // An unclean teardown replaces even a successful result with
                // account_cleanup_failed before it is published.
                if (!clean)
                    result = CabFailure("account_cleanup_failed");
                if (!early)
                {
                    completion.TrySetResult(PublishPhysicalCabsLocked(
                        owner, path, intent, previous, selection,
                        actor, operation, result, observe
                    ));
                }
                // IsBusy is refreshed only for commands, and only while this session is still
                // current and not closing.
                if (
                    !observe
                    && ReferenceEquals(session, owner)
                    && !owner.Closing
                )
                {
                    current = current with { IsBusy = owner.Pending != null };
                    QueueNotificationLocked();
                }
            }
        }

        // Produces the outcome the caller receives. It checks the session first, then authority,
        // then the payload, then supersession. It then caches an accepted snapshot or withdraws
        // authority from the retained one, and finally refreshes the busy flag for commands.
        private PhysicalCabAssignmentResult PublishPhysicalCabsLocked(
            Session owner, String path,
            PhysicalCabAssignmentRequest intent,
            PhysicalCabAssignmentSnapshot previous,
            NativeSimulationContext selection, Guid? actor,
            long operation,
            PhysicalCabAssignmentResult outcome,
            bool observe = false
        )
        {
            // A session that was replaced or is closing always yields account_disconnected,
            // whatever the transport returned.
            if (!ReferenceEquals(session, owner) || owner.Closing)
                return CabFailure("account_disconnected");
            // Prove both authority axes before trusting the fresh payload. A
            // well-formed snapshot from a replaced cloud/native scope is
            // otherwise not "validation failure" but ambiguous mutation
            // outcome, because its commit may already have happened.
            if (
                !current.Snapshot.OperatesLocally()
                || current.Snapshot.UserId != actor
                || CurrentNativeSelectionLocked() != selection
                || owner.AccountOperation != operation
            )
            {
                // Any change of local mode, user, selection or account operation turns the
                // transport's answer into auth_account_changed before the payload is inspected.
                outcome = new PhysicalCabAssignmentResult(
                    false, null, "auth_account_changed"
                );
            }
            // A payload is rejected if the shared validation fails, if its organization differs
            // from the previous snapshot, or if it no longer matches the current selection or the
            // owned startup scope.
            if (
                !PhysicalCabAssignmentValidation.Matches(
                    outcome, intent, path, actor, previous
                )
                || outcome.Assignments is { } payload
                && (
                    previous != null
                    && payload.OrganizationId
                        != previous.OrganizationId
                    || !CabPayloadMatchesSelectionLocked(
                        payload, selection
                    )
                    || !CabPayloadMatchesOwnedStartupLocked(
                        payload, intent.Startup
                    )
                )
            )
            {
                outcome = CabFailure("account_payload_invalid");
            }
            if (
                outcome.Success
                && outcome.Assignments is { } accepted
            )
            {
                // A response older than the retained snapshot for the same session loses. For
                // example, with revision 7 retained and 5 returned, the result is
                // physical_cab_response_superseded and the cache is untouched; 7 returned against
                // 7 retained replaces the cache.
                if (ReferenceEquals(
                    physicalCabObservationOwner, owner
                ) && physicalCabObserved is { } retained
                    && retained.SessionId == accepted.SessionId
                    && retained.Revision > accepted.Revision)
                {
                    return CabFailure(
                        "physical_cab_response_superseded"
                    );
                }
                // These five fields are written together. CabIdentityMatchesLocked later compares
                // the user and selection against them.
                physicalCabObservationOwner = owner;
                physicalCabObserved = accepted;
                physicalCabCacheUser = actor;
                physicalCabCacheOperation = operation;
                physicalCabCacheSelection = selection;
            }
            else if (
                path == "/api/v1/organization-files/physical-cabs/read"
                && ReferenceEquals(
                    physicalCabObservationOwner, owner
                )
                && physicalCabObserved is { } retained2
                && current.Snapshot.UserId == actor
                && CurrentNativeSelectionLocked() == selection
                && owner.AccountOperation == operation
            )
            {
                // A refused/uncertain read may hide a publication that already
                // committed. Fail closed only for this live account/backshop
                // snapshot; replacement scopes own their future refreshes.
                physicalCabObserved = WithdrawCabAuthority(
                    retained2,
                    outcome.ErrorMessage
                );
            }
            // Reads/aftermath refreshes are infrastructure; a refresh published
            // while another command still owns the account worker must not
            // clear that barrier early.
            if (!observe)
            {
                // Commands recompute IsBusy from Pending here. Observe publications skip this, so
                // they never clear a busy flag that a running command holds.
                current = current with
                {
                    IsBusy = owner.Pending != null
                };
                QueueNotificationLocked();
            }
            return outcome;
        }

        // Checks that a snapshot still belongs to the signed-in user and organization, the cached
        // selection, and a startup observation of the current session that owns the same runtime
        // and session. A missing user or Guid.Empty always fails.
        private bool CabIdentityMatchesLocked(
            PhysicalCabAssignmentSnapshot value
        )
        {
            if (
                current.Snapshot.UserId is not { } currentUser
                || currentUser == Guid.Empty
                || currentUser != physicalCabCacheUser
                || current.Snapshot.AuthorizedOrganizationId
                    is not { } organization
                || value.OrganizationId != organization
            )
            {
                return false;
            }
            var selected = CurrentNativeSelectionLocked();
            if (
                selected == null
                || physicalCabCacheSelection == null
                || selected != physicalCabCacheSelection
                || !CabPayloadMatchesSelectionLocked(
                    value, selected
                )
            )
            {
                return false;
            }
            var cachedStartup = ReferenceEquals(
                physicalStartupObservationOwner, session
            )
                ? physicalStartupObserved
                : null;
            // All four conditions must hold; a startup observation that does not own the runtime
            // never matches.
            return cachedStartup is { OwnsRuntime: true }
                && cachedStartup.RuntimeId == value.RuntimeId
                && cachedStartup.SessionId == value.SessionId
                && cachedStartup.OrganizationId == value.OrganizationId;
        }

        // A null selection never matches. The catalog revision is compared against the loaded
        // files rather than the selection.
        private bool CabPayloadMatchesSelectionLocked(
            PhysicalCabAssignmentSnapshot value,
            NativeSimulationContext selection
        )
        {
            return selection != null
                && value.OrganizationId == selection.OrganizationId
                && value.MountId == selection.MountId
                && value.LayoutId == selection.LayoutId
                && value.DefinitionRevision
                    == selection.DefinitionRevision
                && currentFiles.CatalogRevision
                    == value.CatalogRevision;
        }

        // The payload must agree both with this session's owned startup observation and with the
        // requested scope. A startup observation recorded for another session counts as absent.
        private bool CabPayloadMatchesOwnedStartupLocked(
            PhysicalCabAssignmentSnapshot value,
            PhysicalStartupRequest scope
        )
        {
            var startup = ReferenceEquals(
                physicalStartupObservationOwner, session
            ) ? physicalStartupObserved : null;
            return startup is { OwnsRuntime: true }
                && startup.OrganizationId == value.OrganizationId
                && startup.RuntimeId == value.RuntimeId
                && startup.SessionId == value.SessionId
                && startup.MountId == value.MountId
                && startup.LayoutId == value.LayoutId
                && value.RuntimeId == scope.ExpectedRuntimeId
                && value.SessionId == scope.ExpectedSessionId
                && value.MountId == scope.MountId
                && value.LayoutId == scope.LayoutId
                && value.CatalogRevision == scope.ExpectedCatalogRevision
                && value.DefinitionRevision
                    == scope.ExpectedDefinitionRevision;
        }

        // Returns a copy of the snapshot whose reason and every row are marked not ready, with a
        // null reason falling back to physical_cab_unavailable. Row identities and state are kept.
        // The new array is wrapped as an ImmutableArray.
        private static PhysicalCabAssignmentSnapshot WithdrawCabAuthority(
            PhysicalCabAssignmentSnapshot retained, String reason
        ) => retained with
        {
            Reason = reason ?? "physical_cab_unavailable",
            Assignments = ImmutableCollectionsMarshal.AsImmutableArray(
                retained.Assignments
                    .Select(row => row with
                    {
                        // Keep declared incoming ownership identity/FSM, but stop
                        // every bridge consumer from treating either side as live.
                        AuthorityReady = false,
                        AuthorityReason = reason ?? "physical_cab_unavailable"
                    })
                    .ToArray()
            )
        };

        // Resets every cab cache field to its empty value, with zero for the operation.
        private void ClearPhysicalCabCacheLocked()
        {
            physicalCabObservationOwner = null;
            physicalCabObserved = null;
            physicalCabCacheUser = null;
            physicalCabCacheOperation = 0;
            physicalCabCacheSelection = null;
        }

        // Compares mount, layout, runtime, session and both revisions against the requested scope;
        // the organization is not part of this check.
        private static bool CabScope(
            PhysicalCabAssignmentSnapshot value,
            PhysicalStartupRequest scope
        )
        {
            return value.MountId == scope.MountId
                && value.LayoutId == scope.LayoutId
                && value.RuntimeId == scope.ExpectedRuntimeId
                && value.SessionId == scope.ExpectedSessionId
                && value.CatalogRevision == scope.ExpectedCatalogRevision
                && value.DefinitionRevision
                    == scope.ExpectedDefinitionRevision;
        }

        // Builds an unsuccessful result that carries no assignments and the given reason code.
        private static PhysicalCabAssignmentResult CabFailure(
            String reason
        ) => new PhysicalCabAssignmentResult(false, null, reason);

        // Forwards the conductor freight command with the caller's cancellation token.
        public Task<PhysicalConductorFreightResult>
            CommandPhysicalConductorFreightAsync(
                PhysicalConductorFreightRequest request,
                System.Threading.CancellationToken cancellationToken = default
            ) => AdmitPhysicalConductorFreight(request, cancellationToken);

        public Task DrainPhysicalConductorFreightAsync()
        {
            // Reads the worker field under gate, where it is replaced, and returns that task so
            // callers can await the current conductor freight work.
            lock (gate) return physicalConductorFreightWorker;
        }
    }
}
