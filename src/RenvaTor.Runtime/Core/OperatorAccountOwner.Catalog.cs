/*
 * Wraps Cloud catalog and Crew calls so that each one runs only for the account snapshot the
 * caller expects and for the grant that account held when the call began. Admission checks the
 * snapshot, status, grant and organization under `gate`, and the grant is captured there. The
 * Cloud call then runs outside the lock, and a second check under the lock drops any answer whose
 * grant was replaced or whose account changed in the meantime. Crew operations go one at a time:
 * `crewOperation` marks the busy slot until a background task delivers the result. The same
 * lock-guarded state backs the restore, login, sign-out and revocation-acknowledgement entry
 * points.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    // Catalog requests are admitted only under the current account and grant. No answer is
    // published until the Cloud reply is observed and the final lock revalidates both.
    // A failure is returned as its mapped reason.
    internal Task<CatalogOutcome<CloudCatalogAcknowledgement>> SaveInterfacePreferencesAsync(
        UserAccountSnapshot expected, CloudSavePreferencesRequest request, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.SaveInterfacePreferencesAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudEditorDocument>> GetEditorDocumentAsync(
        UserAccountSnapshot expected, Guid layoutId, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(expected, (grant, token) => cloud.GetEditorDocumentAsync(grant, layoutId, token), cancellationToken);

    /// <summary>
    /// The Cloud method group already has the (grant, token) shape, so it is passed directly
    /// without a lambda.
    /// </summary>
    internal Task<CatalogOutcome<CloudBackshopSnapshot>> GetBackshopTodayAsync(
        UserAccountSnapshot expected, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(expected, cloud.GetBackshopTodayAsync, cancellationToken);

    internal Task<CatalogOutcome<CloudBackshopSnapshot>> GetBackshopWorkItemAsync(
        UserAccountSnapshot expected, Guid workItemId, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetBackshopWorkItemAsync(grant, workItemId, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudLayoutSessionLock>> GetLayoutSessionLockAsync(
        UserAccountSnapshot expected, Guid layoutId, CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.GetLayoutSessionLockAsync(grant, layoutId, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudBlockMeasurementReceipt>> RecordBlockMeasurementAsync(
        UserAccountSnapshot expected,
        CloudBlockMeasurementRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.RecordBlockMeasurementAsync(grant, request, token),
            cancellationToken);

    internal Task<CatalogOutcome<CloudSwitchThrowCountReceipt>> RecordSwitchThrowCountsAsync(
        UserAccountSnapshot expected,
        CloudSwitchThrowCountRequest request,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(
            expected,
            (grant, token) => cloud.RecordSwitchThrowCountsAsync(grant, request, token),
            cancellationToken);

    /// <summary>
    /// The caller supplies the whole write and receives the transport to pick the call. It still
    /// goes through the same admission and post-reply revalidation as every other catalog call.
    /// </summary>
    internal Task<CatalogOutcome<CloudEditorWriteReceipt>> WriteEditorAsync(
        UserAccountSnapshot expected,
        Func<CloudDeviceAuthTransport, CloudAccessGrant, CancellationToken, Task<CloudAuthResult<CloudEditorWriteReceipt>>> write,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync(expected, (grant, token) => write(cloud, grant, token), cancellationToken);

    /// <summary>
    /// Returns a failure outcome carrying a mapped reason string instead of throwing for account
    /// mismatches and Cloud refusals. Cancellation and any exception other than CloudAuthException
    /// or ObjectDisposedException still propagate to the caller.
    /// </summary>
    private async Task<CatalogOutcome<T>> RunCatalogAsync<T>(
        UserAccountSnapshot expected,
        Func<CloudAccessGrant, CancellationToken, Task<CloudAuthResult<T>>> send,
        CancellationToken cancellationToken)
        where T : class
    {
        // Cancellation is checked once before admission. After that the token only reaches the
        // Cloud call through `send`.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        UserAccountSnapshot admitted;
        lock (gate)
        {
            admitted = SnapshotLocked();
            // Until a restore or login reaches CrewSession, for example from the initial Restoring
            // snapshot, every catalog call answers auth_required.
            if (stopping || admitted.Status != UserAccountStatus.CrewSession || currentGrant is null)
            {
                return new CatalogOutcome<T>(false, admitted, null, "auth_required");
            }

            // UserAccountSnapshot is a record, so this compares values rather than references. A
            // grant whose identity belongs to a different organization than the authorized one is
            // treated as a changed account.
            if (admitted != expected || admitted.AuthorizedOrganizationId != currentGrant.Stored.Identity.OrganizationId)
            {
                return new CatalogOutcome<T>(false, admitted, null, "auth_account_changed");
            }
            // The grant is captured by reference so the post-reply check can detect a replacement
            // even for the same account.
            grant = currentGrant;
        }

        CloudAuthResult<T> result;
        try
        {
            // Awaited outside the lock so the account state stays available to other callers while
            // Cloud answers.
            result = await send(grant, cancellationToken).ConfigureAwait(false);
        }
        catch (CloudAuthException refusal)
        {
            // The Snapshot property takes the lock again, so the returned account reflects the
            // state after the refusal, not the admitted one.
            return new CatalogOutcome<T>(false, Snapshot, null, CatalogReason(refusal.Reason));
        }
        catch (ObjectDisposedException)
        {
            return new CatalogOutcome<T>(false, Snapshot, null, "account_stopping");
        }

        lock (gate)
        {
            // A sign-out or a replaced grant while the request was in flight drops its answer.
            admitted = SnapshotLocked();
            // ReferenceEquals is used on purpose: a freshly issued grant for the same account
            // still discards this answer.
            if (stopping || !ReferenceEquals(currentGrant, grant) || admitted != expected || admitted.Status != UserAccountStatus.CrewSession)
            {
                return new CatalogOutcome<T>(false, admitted, null, "auth_account_changed");
            }
        }

        // An Observed disposition with a null value is not treated as success and falls through to
        // the failure path.
        if (result.Disposition == CloudAuthDisposition.Observed && result.Value is not null)
        {
            return new CatalogOutcome<T>(true, admitted, result.Value, null);
        }

        // For example, an Observed reply with a null value and no reason traces as "catalog
        // operation answered Observed -", with ": " and the detail appended only when a detail
        // exists.
        const string reasonPrefix = "catalog operation answered ";
        string reasonSeparator = result.Disposition.ToString() + " ";
        string reasonUnknown = result.Reason ?? "-";
        const string detailSeparator = ": ";
        string? detail = result.Detail;
        // Only the operator-facing words of a failed value are returned, not the value itself.
        RuntimeTrace.Write(reasonPrefix + reasonSeparator + reasonUnknown + (detail is null
            ? ""
            : detailSeparator + RuntimeTrace.Bounded(detail)));
        // The Cloud reason is translated by CatalogReason, and any unlisted reason ends as
        // catalog_unavailable. The raw Detail is returned as it is, while the trace above only
        // receives it through RuntimeTrace.Bounded.
        return new CatalogOutcome<T>(false, admitted, null, CatalogReason(result.Reason))
        {
            OperatorMessage = OperatorWords(result.Value),
            Detail = result.Detail
        };
    }

    /// <summary>
    /// Returns the error or operator message of the listed reply types. A null value or any other
    /// type yields null, because type patterns never match null.
    /// </summary>
    private static string? OperatorWords<T>(T value) where T : class => value switch {
        CloudSessionAuthority a => a.Error,
        CloudEditorWriteReceipt a => a.OperatorMessage,
        CloudBlockMeasurementReceipt a => a.OperatorMessage,
        CloudSwitchThrowCountReceipt a => a.OperatorMessage,
        CloudSessionEnd a => a.Error,
        CloudMelrarenSession a => a.Error,
        CloudMelrarenTurn a => a.Error,
        CloudMelrarenConfirmation a => a.Error,
        CloudOpsSessionReceipt a => a.Error,
        CloudOpsSessionAction a => a.Error,
        CloudPanelDecisionReceipt a => a.Error,
        _ => null
    };

    // Foreground-safe catalog refusals.
    private static string CatalogReason(string? cloudReason) => cloudReason switch {
        "cloud_auth_credential_rejected" => "auth_access_rejected",
        "cloud_auth_not_permitted" => "catalog_not_permitted",
        "cloud_auth_request_rejected" => "catalog_request_rejected",
        "cloud_auth_request_invalid" => "catalog_request_invalid",
        "cloud_auth_crew_session_required" => "crew_session_required",
        "cloud_catalog_unsupported" => "catalog_unsupported",
        "cloud_auth_rate_limited" => "auth_rate_limited",
        "cloud_auth_payload_invalid" => "catalog_invalid_response",
        "cloud_layout_session_active" => "layout_session_active",
        _ when CloudDispatchPlaneProtocol.IsWebsiteRefusal(cloudReason) => cloudReason!,
        "measurement_invalid" => "measurement_invalid",
        "block_not_found" => "block_not_found",
        "throw_counts_invalid" => "throw_counts_invalid",
        "layout_not_found" => "layout_not_found",
        "mesh_pairing_rotate_not_permitted" => "mesh_pairing_rotate_not_permitted",
        "cloud_melraren_rejected" or "cloud_panel_rejected" or "cloud_session_rejected"
            or "cloud_editor_rejected" or "cloud_ops_session_rejected"
            or "cloud_session_end_rejected" => "catalog_rejected",
        "cloud_catalog_write_uncertain" or "cloud_auth_outcome_uncertain"
            or "cloud_auth_cleanup_failed" => "catalog_outcome_uncertain",
        _ => "catalog_unavailable"
    };

    /// <summary>
    /// Guards snapshot, currentGrant, stopping and crewOperation. Every admission and revalidation
    /// in this file reads them under this one lock.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Continuations run asynchronously, so completing this source does not run awaiting code on
    /// the completing thread.
    /// </summary>
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private UserAccountSnapshot snapshot = new(UserAccountStatus.Restoring, null, null, null, "auth_not_restored", false);
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any renewal has begun returns at
    /// once.
    /// </summary>
    private Task renewalInFlight = Task.CompletedTask;

    internal OperatorAccountOwner(
        OperatorCredentialStore credentials,
        CloudDeviceAuthTransport cloud,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(cloud);
        this.credentials = credentials;
        this.cloud = cloud;
        // A null clock falls back to the system time provider.
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Each read takes the lock and returns a snapshot that may be outdated as soon as the lock is
    /// released.
    /// </summary>
    internal UserAccountSnapshot Snapshot
    {
        get { lock (gate) return SnapshotLocked(); }
    }

    // The single Crew directory request. Cross-account and busy reject before contacting
    // Cloud; success publishes only the same live account/Session Authority pair.
    internal Task<OperatorCrewResult<CloudCrewDirectory>> GetCrewMembersAsync(
        UserAccountSnapshot expectedAccount, CancellationToken cancellationToken = default) =>
        RunCrewOperationAsync(
            expectedAccount,
            cancellationToken,
            grant => cloud.GetCrewMembersAsync(grant));

    internal Task<OperatorCrewResult<CloudCrewMemberObservation>> SetCrewAvailableAsync(
        UserAccountSnapshot expectedAccount,
        Guid crewMemberId,
        Guid principalId,
        CancellationToken cancellationToken = default)
    {
        // Empty identifiers are rejected before the gate or Cloud is touched, and the failure
        // reports the current snapshot.
        if (crewMemberId == Guid.Empty || principalId == Guid.Empty)
        {
            return Task.FromResult(CrewFailure<CloudCrewMemberObservation>(
                Snapshot, "auth_crew_request_invalid"));
        }
        return RunCrewOperationAsync(
            expectedAccount,
            cancellationToken,
            grant => cloud.SetCrewAvailableAsync(grant, crewMemberId, principalId));
    }

    /// <summary>
    /// Not async: every rejection returns a completed task, and only an admitted call starts
    /// background work. The caller's token only stops the caller's wait. The Cloud call itself
    /// receives no token.
    /// </summary>
    private Task<OperatorCrewResult<T>> RunCrewOperationAsync<T>(
        UserAccountSnapshot expectedAccount,
        CancellationToken cancellationToken,
        Func<CloudAccessGrant, Task<CloudAuthResult<T>>> send)
        where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant grant;
        TaskCompletionSource<OperatorCrewResult<T>> completion;
        lock (gate)
        {
            // Unlike the catalog path, a stopping owner throws here instead of returning a reason.
            ObjectDisposedException.ThrowIf(stopping, this);
            UserAccountSnapshot current = SnapshotLocked();
            if (current.Status != UserAccountStatus.CrewSession
                || currentGrant is not { } current_grant)
            {
                return Task.FromResult(CrewFailure<T>(current, "auth_required"));
            }
            grant = current_grant;
            if (current != expectedAccount || current.AuthorizedOrganizationId != grant.Stored.Identity.OrganizationId)
            {
                return Task.FromResult(CrewFailure<T>(current, "auth_account_changed"));
            }
            // Only one Crew operation may be in flight, and a second caller gets auth_crew_busy
            // rather than queueing.
            if (crewOperation is not null)
            {
                return Task.FromResult(CrewFailure<T>(current, "auth_crew_busy"));
            }

            // TrySetResult is called while holding `gate`, so continuations must not run inline
            // under the lock.
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            crewOperation = completion.Task;
            _ = Task.Run(async () =>
            {
                // Pushes a frame linked to the previous Callbacks.Value for the duration of the
                // Cloud work. The finally block marks it inactive and restores the parent even
                // when the work throws.
                var frame = new CallbackFrame(this, Callbacks.Value);
                Callbacks.Value = frame;
                OperatorCrewResult<T> outcome;
                try
                {
                    outcome = await CompleteCrewAsync(grant, expectedAccount, send).ConfigureAwait(false);
                }
                catch
                {
                    // Any exception from the Cloud work becomes auth_crew_unavailable with a
                    // freshly read snapshot, so the completion is always set and the busy slot is
                    // always freed.
                    outcome = CrewFailure<T>(Snapshot, "auth_crew_unavailable");
                }
                finally
                {
                    frame.Active = false;
                    Callbacks.Value = frame.Parent;
                }

                // Only successful outcomes are downgraded here. A failure is delivered as it is,
                // because it grants nothing to the new account.
                lock (gate)
                {
                    // A completed request proves its grant's authority, but Sign Out and a
                    // replacement sign-in may race after Cloud replied and before delivery.
                    // No second Cloud write is attempted: the old account delivery is dropped.
                    if (outcome.Success &&
                        (stopping || !ReferenceEquals(currentGrant, grant) || SnapshotLocked() != outcome.Account))
                    {
                        outcome = CrewFailure<T>(SnapshotLocked(), "auth_account_changed");
                    }
                    // The slot is cleared in the same locked step that completes the task, so the
                    // next operation is admitted no earlier than this result is published.
                    crewOperation = null;
                    completion.TrySetResult(outcome);
                }
            });
            // If the caller cancels, its task ends but the operation keeps the busy slot until
            // Cloud answers.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Rechecks before sending because the background task can start after a sign-out or grant
    /// replacement that happened after admission.
    /// </summary>
    private async Task<OperatorCrewResult<T>> CompleteCrewAsync<T>(
        CloudAccessGrant grant,
        UserAccountSnapshot expected,
        Func<CloudAccessGrant, Task<CloudAuthResult<T>>> send)
        where T : class
    {
        lock (gate)
        {
            UserAccountSnapshot current = SnapshotLocked();
            if (stopping || !ReferenceEquals(currentGrant, grant) || current != expected || current.Status != UserAccountStatus.CrewSession)
            {
                return CrewFailure<T>(current, "auth_account_changed");
            }
        }
        // Sent without the lock. An exception here reaches the catch in the Task.Run body.
        CloudAuthResult<T> answer = await send(grant).ConfigureAwait(false);
        lock (gate)
        {
            UserAccountSnapshot current = SnapshotLocked();
            // A credential-store CAS may have replaced the grant while this frame was awaiting.
            // Keep the Session Authority only when the exact account and grant still own it.
            if (stopping || !ReferenceEquals(currentGrant, grant) || current != expected || current.Status != UserAccountStatus.CrewSession)
            {
                return CrewFailure<T>(current, "auth_account_changed");
            }
            if (answer.Disposition == CloudAuthDisposition.Observed && answer.Value is not null)
            {
                return new OperatorCrewResult<T>(true, current, answer.Value, null);
            }
            string publicReason = MapCrewFailure(answer.Reason);
            UserAccountSnapshot failureAccount = current;
            // A rejected credential also moves the account to CloudUnavailable through Fail, and
            // the failure reports the account Fail returns instead of the pre-failure snapshot.
            if (publicReason == "auth_access_rejected")
            {
                failureAccount = Fail(UserAccountStatus.CloudUnavailable, publicReason, Credential(grant)).Account;
            }
            return CrewFailure<T>(failureAccount, publicReason);
        }
    }

    private static OperatorCrewResult<T> CrewFailure<T>(UserAccountSnapshot account, string reason)
        where T : class => new(false, account, null, reason);

    /// <summary>
    /// A null or unlisted reason maps to auth_crew_unavailable, since constant patterns do not
    /// match null.
    /// </summary>
    private static string MapCrewFailure(string? reason) => reason switch
    {
        "cloud_auth_credential_rejected" => "auth_access_rejected",
        "cloud_crew_status_rejected" => "auth_crew_status_rejected",
        "cloud_crew_status_uncertain" => "auth_crew_status_uncertain",
        "cloud_auth_not_permitted" => "auth_crew_not_permitted",
        "cloud_crew_unsupported" => "auth_crew_unsupported",
        "cloud_auth_payload_invalid" => "auth_crew_invalid_response",
        "cloud_auth_rate_limited" => "auth_rate_limited",
        _ => "auth_crew_unavailable"
    };

    /// <summary>
    /// Restore, login and sign-out each pass their core step to TransitionAsync with the optional
    /// beforeChange callback, and the result to Admit with the caller's token.
    /// </summary>
    internal Task<UserAccountResult> RestoreAsync(
        CancellationToken cancellationToken = default,
        Func<Task<string?>>? beforeChange = null,
        Func<Task<PackageOperatorAdmission>>? resumePackage = null) =>
        Admit(() => TransitionAsync(beforeChange, () => RestoreCoreAsync(resumePackage)), cancellationToken);

    internal Task<UserAccountResult> LoginAsync(
        string email,
        string password,
        string deviceName,
        CancellationToken cancellationToken = default,
        Func<Task<string?>>? beforeChange = null,
        Func<Task>? signedIn = null) =>
        Admit(() => TransitionAsync(beforeChange, () => LoginFromEitherDoorAsync(email, password, deviceName, signedIn)), cancellationToken);

    internal Task<UserAccountResult> SignOutAsync(
        CancellationToken cancellationToken = default,
        Func<Task<string?>>? beforeChange = null) =>
        Admit(() => TransitionAsync(beforeChange, SignOutCoreAsync), cancellationToken);

    /// <summary>
    /// Goes through Admit without TransitionAsync, so no beforeChange callback runs for an
    /// acknowledgement.
    /// </summary>
    internal Task<UserAccountResult> AcknowledgePriorSessionRevocationAsync(
        CancellationToken cancellationToken = default) =>
        Admit(AcknowledgePriorSessionRevocationCoreAsync, cancellationToken);

    private async Task<UserAccountResult> AcknowledgePriorSessionRevocationCoreAsync()
    {
        CredentialStoreSnapshot store = await ReadAsync().ConfigureAwait(false);
        if (store.OutstandingPriorSessionRevocation)
        {
            // The store is committed only while a revocation is outstanding. The returned store
            // snapshot replaces the read one, so the disposition below reflects the commit.
            store = await CommitAsync(store, Guid.NewGuid(), new(
                CredentialStoreMutationKind.AcknowledgePriorSessionRevocation, null, null, null, null))
                .ConfigureAwait(false);
        }
        UserAccountSnapshot observed;
        CloudAccessGrant? grant;
        lock (gate)
        {
            // The in-memory flag is cleared whether or not a commit was needed.
            outstandingPriorSessionRevocation = false;
            observed = snapshot;
            grant = currentGrant;
        }
        // Copies the observed snapshot with RemoteLogoutPending taken from the store disposition.
        // Only the auth_prior_session_revocation_unconfirmed reason is cleared, and any other
        // reason is kept.
        UserAccountSnapshot next = observed with
        {
            RemoteLogoutPending = store.Disposition == CredentialStoreDisposition.LogoutPending,
            Reason = observed.Reason == "auth_prior_session_revocation_unconfirmed" ? null : observed.Reason
        };
        // Publishes together with the grant read in the same lock as the snapshot.
        return Publish(next, grant);
    }
}
