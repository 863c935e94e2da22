/*
 * Manages an operator's cloud sign-in state. It restores and rotates stored credentials, checks
 * grant expiry, finishes sign-out and publishes account snapshots. Admit runs one account
 * operation at a time on a pool task; that operation reads and commits the credential store, and
 * Publish or Fail turn the outcome into a new snapshot under the gate lock. The gate lock guards
 * the shared fields snapshot, currentGrant, active, stopping and
 * outstandingPriorSessionRevocation. SnapshotLocked demotes an expired grant every time state is
 * read. Dispose sets stopping first, then joins in-flight tasks before releasing the cloud client
 * and the credential store and completing Drained.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// A non-null string from the optional pre-check vetoes the transition and becomes the error
    /// reason, and the current snapshot is returned unchanged. For example, if the pre-check
    /// returns null, the transition runs and its result is returned as is.
    /// </summary>
    private async Task<UserAccountResult> TransitionAsync(
        Func<Task<string?>>? beforeChange,
        Func<Task<UserAccountResult>> transition
    )
    {
        if (beforeChange != null)
        {
            string? block;
            try
            {
                block = await beforeChange().ConfigureAwait(false);
            }
            catch
            {
                // A throwing pre-check counts as a block, so the transition never runs after a
                // failed close.
                block = "simulation_close_failed";
            }
            if (block != null)
                return new UserAccountResult(false, Snapshot, block);
        }
        return await transition().ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the status through SnapshotLocked, which first demotes an Authenticated state whose
    /// grant is missing or expired. So a grant returned here was current when checked, and it is
    /// never null while the method returns true.
    /// </summary>
    internal bool TryGetCurrentGrant(
        out RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant
    )
    {
        lock (gate)
        {
            grant = SnapshotLocked().Status == UserAccountStatus.Authenticated ? currentGrant : null;
            return grant != null;
        }
    }

    /// <summary>
    /// Admits a single operation at a time. While another operation is active the caller gets a
    /// busy result, not an exception. The completion task is stored in active before the lock is
    /// released, so any concurrent caller sees it at once.
    /// </summary>
    private Task<UserAccountResult> Admit(
        Func<Task<UserAccountResult>> operation,
        CancellationToken cancellationToken,
        bool requireCurrentAccount = false
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            if (active != null)
                return Task.FromResult(
                    new UserAccountResult(false, SnapshotLocked(), "auth_account_busy")
                );
            var completion = new TaskCompletionSource<UserAccountResult>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
            active = completion.Task;
            // The operation runs on a pool task, not inline on the caller. A frame naming this
            // owner is pushed onto Callbacks so that RequireNotReentrant can detect a drain
            // started from inside the operation.
            _ = Task.Run(async () =>
            {
                var frame = new CallbackFrame(this, Callbacks.Value);
                Callbacks.Value = frame;
                UserAccountResult result;
                // An AccountFailure supplies its own reason. Any other exception is traced with a
                // bounded message and mapped to a generic unavailable reason, so the completion
                // task never faults.
                try { result = await operation().ConfigureAwait(false); }
                catch (AccountFailure failure) { result = Fail(UserAccountStatus.Refused, failure.Reason); }
                catch (Exception failure)
                {
                    RuntimeTrace.Write(
                        $"account operation failed: {failure.GetType().Name}: {RuntimeTrace.Bounded(failure.Message)}"
                    );
                    result = Fail(UserAccountStatus.Refused, "auth_account_unavailable");
                }
                finally
                {
                    // Runs even when the operation fails, so the frame is deactivated and the
                    // parent frame restored before the result is published.
                    frame.Active = false;
                    Callbacks.Value = frame.Parent;
                }
                lock (gate)
                {
                    // UserAccountSnapshot is compared by value, Revision included. Any change
                    // published while the operation ran therefore turns its result into an
                    // account-changed failure.
                    if (requireCurrentAccount && result.Account != SnapshotLocked())
                        result = new UserAccountResult(
                            false,
                            SnapshotLocked(),
                            "auth_account_changed"
                        );
                    // After Dispose every result fails with the stopped reason. The one exception
                    // is a save failure, which is kept so the caller learns the credential was not
                    // persisted.
                    if (stopping)
                        result = new UserAccountResult(
                            false,
                            SnapshotLocked(),
                            result.ErrorMessage == "auth_credential_save_failed"
                                ? result.ErrorMessage
                                : "auth_account_stopped"
                        );
                    // Clearing active and completing the task under the same lock means a new
                    // Admit cannot start before this result is settled. Continuations run
                    // asynchronously, so they do not run inside the lock.
                    active = null;
                    completion.TrySetResult(result);
                }
            });
            // Cancellation only stops the caller's wait. The operation keeps running and still
            // clears active when it ends.
            return completion.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Maps the stored disposition to account state. A pending refresh or organization switch is
    /// reported as uncertain, not retried. An active credential is reused without a network call
    /// when the in-memory grant matches its binding, and refreshed otherwise.
    /// </summary>
    private async Task<UserAccountResult> RestoreCredentialAsync()
    {
        var admission = await ReadAsync().ConfigureAwait(false);
        switch (admission.Disposition)
        {
            case CredentialStoreDisposition.Absent:
            case CredentialStoreDisposition.SignedOut:
                return Publish(
                    new(UserAccountStatus.SignedOut, null, null, null, null, false),
                    null,
                    null
                );
            case CredentialStoreDisposition.LogoutPending:
                return await FinishSignOutAsync(admission, null).ConfigureAwait(false);
            case CredentialStoreDisposition.RefreshPending:
                return Fail(
                    UserAccountStatus.Uncertain,
                    "auth_refresh_uncertain",
                    admission.Credential
                );
            case CredentialStoreDisposition.OrganizationSwitchPending:
                return OrganizationSwitchUncertain(admission.Credential);
            case CredentialStoreDisposition.Active:
                if (
                    TryGetCurrentGrant(out var current)
                    && SameBinding(current, admission.Credential)
                )
                    return new(true, Snapshot, null);
                return await RefreshAsync(admission, null).ConfigureAwait(false);
            default:
                throw new AccountFailure("auth_credentials_unavailable");
        }
    }

    /// <summary>
    /// Cleans up after a newly issued grant could not be saved. The grant is revoked remotely
    /// unless the prior stored credential uses the same session, since revoking it would end the
    /// session still on disk. revoked is true only when the cloud answers Revoked for exactly the
    /// issued session id; any exception leaves it false.
    /// </summary>
    private async Task<UserAccountResult> CompensateLoginSaveFailureAsync(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant issued,
        StoredOperatorCredential? prior
    )
    {
        var revoked = false;
        if (prior?.DeviceSessionId != issued.Stored.SessionId)
        {
            try
            {
                var response = await cloud.RevokeAsync(issued).ConfigureAwait(false);
                revoked =
                    response.Disposition
                        == RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthDisposition.Revoked
                    && response.Value?.SessionId == issued.Stored.SessionId;
            }
            catch
            {
            }
        }
        // The Refused snapshot is written directly, not through Publish. Remote logout stays
        // pending if a prior credential exists, an earlier revocation is outstanding, or this
        // revocation was not confirmed. The replacement carries the current Revision so that the
        // comparison sees content only.
        lock (gate)
        {
            currentGrant = null;
            var replacement = new UserAccountSnapshot(
                UserAccountStatus.Refused,
                null,
                null,
                null,
                revoked
                    ? "auth_credential_save_failed"
                    : "auth_login_revocation_unconfirmed",
                snapshot.RemoteLogoutPending
                    || outstandingPriorSessionRevocation
                    || prior != null
                    || !revoked
            )
            {
                Revision = snapshot.Revision,
            };
            if (replacement != snapshot)
                snapshot = replacement with { Revision = snapshot.Revision + 1 };
            // The returned error is always the save-failed reason, even when the snapshot reason
            // says revocation was unconfirmed.
            return new(false, snapshot, "auth_credential_save_failed");
        }
    }

    /// <summary>
    /// Publishes a local SignedOut with remote logout pending first, so the operator is signed out
    /// locally even if the remote steps fail. Revoking needs a current grant bound to the stored
    /// credential; without one a refresh is run to obtain it. Any failure or refusal returns that
    /// local result and leaves logout pending in the store for the next restore.
    /// </summary>
    private async Task<UserAccountResult> FinishSignOutAsync(
        CredentialStoreSnapshot pending,
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant? grant
    )
    {
        var local = Publish(
            new(
                UserAccountStatus.SignedOut,
                null,
                null,
                null,
                "auth_remote_logout_pending",
                true
            ),
            null,
            null
        );
        try
        {
            var current = RequireCredential(pending);
            if (
                grant == null
                || !SameBinding(grant, current)
                || !IsCurrent(grant)
            )
            {
                // A refresh or organization switch already recorded as pending blocks a second
                // refresh on the same credential.
                if (
                    pending.RefreshOperationId != null
                    || pending.OrganizationSwitchOperationId != null
                )
                    return local;
                // BeginRefresh is committed before the network call, so an interrupted refresh
                // shows up as RefreshPending on the next read.
                var operation = Guid.NewGuid();
                pending = await CommitAsync(
                        pending,
                        operation,
                        new(
                            CredentialStoreMutationKind.BeginRefresh,
                            null,
                            current.CredentialId
                        )
                    )
                    .ConfigureAwait(false);
                // The pending snapshot is reassigned after every commit because each commit
                // returns the receipt that the next commit must present.
                var rotated = await cloud
                    .RefreshAsync(Binding(current))
                    .ConfigureAwait(false);
                var replacement = rotated.Value;
                if (replacement == null)
                    return local;
                // The rotation is saved whenever a value came back, even if it is not Granted or
                // has expired, so a rotated refresh token is kept. Only a Granted, current grant
                // goes on to revocation.
                pending = await SaveRotationAsync(
                        pending,
                        current,
                        operation,
                        replacement
                    )
                    .ConfigureAwait(false);
                if (
                    rotated.Disposition != RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthDisposition.Granted
                    || !IsCurrent(replacement)
                )
                    return local;
                grant = replacement;
            }
            // Revocation counts only if the cloud reports Revoked for exactly the stored device
            // session; otherwise logout stays pending.
            var revealed = await cloud.RevokeAsync(grant).ConfigureAwait(false);
            if (
                revealed.Disposition
                        != RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthDisposition.Revoked
                    || revealed.Value?.SessionId != pending.Credential!.DeviceSessionId
            )
                return local;
            // CompleteLogout names the recorded logout operation and the credential id. After it
            // succeeds, a clean SignedOut without the pending flag is published.
            await CommitAsync(
                    pending,
                    Guid.NewGuid(),
                    new(
                        CredentialStoreMutationKind.CompleteLogout,
                        pending.LogoutOperationId,
                        pending.Credential.CredentialId
                    )
                )
                .ConfigureAwait(false);
            return Publish(
                new(UserAccountStatus.SignedOut, null, null, null, null, false),
                null,
                null
            );
        }
        catch
        {
            return local;
        }
    }

    /// <summary>
    /// Refuses a grant whose binding differs from the prior credential. Otherwise it stores a copy
    /// with a fresh credential id and the rotated refresh token, session proof and receipt time,
    /// and commits CompleteRefresh against the refresh operation and the prior credential id.
    /// </summary>
    private async Task<CredentialStoreSnapshot> SaveRotationAsync(
        CredentialStoreSnapshot pending,
        StoredOperatorCredential prior,
        Guid operation,
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant
    )
    {
        if (!SameBinding(grant, prior))
            throw new AccountFailure("auth_refresh_binding_mismatch");
        var rotated = prior with
        {
            CredentialId = Guid.NewGuid(),
            RefreshToken = grant.Stored.RefreshToken,
            DeviceSessionProof = grant.Stored.SessionProof,
            SavedAtUtc = grant.ReceivedAtUtc,
        };
        return await CommitAsync(
                pending,
                Guid.NewGuid(),
                new(
                    CredentialStoreMutationKind.CompleteRefresh,
                    operation,
                    prior.CredentialId,
                    rotated
                )
            )
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A missing receipt or an Unavailable disposition becomes an AccountFailure. The outstanding
    /// prior-session revocation flag is copied under the gate so that later Publish calls merge it
    /// into snapshots.
    /// </summary>
    private async Task<CredentialStoreSnapshot> ReadAsync()
    {
        var result = await credentials.ReadAsync().ConfigureAwait(false);
        if (result.Receipt == null || result.Disposition == CredentialStoreDisposition.Unavailable)
            throw new AccountFailure("auth_credentials_unavailable");
        lock (gate)
            outstandingPriorSessionRevocation = result.OutstandingPriorSessionRevocation;
        return result;
    }

    /// <summary>
    /// The commit is keyed by the receipt of the snapshot it builds on. A rejected commit, a
    /// missing new receipt or an Unavailable result each raise a save failure. The revocation flag
    /// is refreshed from the committed snapshot.
    /// </summary>
    private async Task<CredentialStoreSnapshot> CommitAsync(
        CredentialStoreSnapshot stored,
        Guid operation,
        CredentialStoreMutation mutation
    )
    {
        var committed = await credentials
            .CommitAsync(stored.Receipt!, operation, mutation)
            .ConfigureAwait(false);
        if (!committed.Committed || committed.Snapshot.Receipt == null || committed.Snapshot.Disposition == CredentialStoreDisposition.Unavailable)
            throw new AccountFailure("auth_credential_save_failed");
        lock (gate)
            outstandingPriorSessionRevocation =
                committed.Snapshot.OutstandingPriorSessionRevocation;
        return committed.Snapshot;
    }

    /// <summary>
    /// Fails with credentials-unavailable when nothing is stored, and with a binding mismatch when
    /// the stored binding does not fit this cloud origin and node.
    /// </summary>
    private StoredOperatorCredential RequireCredential(CredentialStoreSnapshot stored)
    {
        var credential = stored.Credential
            ?? throw new AccountFailure("auth_credentials_unavailable");
        RequireBinding(Binding(credential));
        return credential;
    }

    /// <summary>
    /// Any exception from building the protocol binding for this cloud's origin and node is
    /// replaced by a binding-mismatch AccountFailure.
    /// </summary>
    private void RequireBinding(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudStoredDeviceBinding binding
    )
    {
        try
        {
            RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthProtocol.Binding(
                binding,
                cloud.Origin,
                cloud.NodeId
            );
        }
        catch
        {
            throw new AccountFailure("auth_credential_binding_mismatch");
        }
    }

    /// <summary>
    /// Rebuilds the cloud-side device binding from the stored credential's fields.
    /// </summary>
    private static RenvaTor.Runtime.Core.Authentication.Cloud.CloudStoredDeviceBinding Binding(
        StoredOperatorCredential credential
    ) =>
        new(
            new(credential.ApiBaseUri),
            credential.DeviceId,
            credential.DeviceSessionId,
            new(
                credential.UserId,
                credential.OrganizationId,
                credential.Email
            ),
            credential.RefreshToken,
            credential.DeviceSessionProof
        );

    /// <summary>
    /// Converts a grant into a storable credential with a fresh credential id, recording the
    /// grant's receipt time as the save time.
    /// </summary>
    private static StoredOperatorCredential Credential(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant
    ) =>
        new(
            Guid.NewGuid(),
            grant.Stored.Origin.AbsoluteUri,
            grant.Stored.RefreshToken,
            grant.Stored.NodeId,
            grant.Stored.SessionId,
            grant.Stored.SessionProof,
            grant.Stored.Identity.UserId,
            grant.Stored.Identity.OrganizationId,
            grant.Stored.Identity.Email,
            grant.ReceivedAtUtc
        );

    /// <summary>
    /// The grant must belong to this cloud's origin and node, and the credential must match it on
    /// origin string, device, session, user, organization and email.
    /// </summary>
    private bool SameBinding(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant,
        StoredOperatorCredential credential
    ) =>
        grant.Stored.Origin == cloud.Origin
        && grant.Stored.NodeId == cloud.NodeId
        && credential.ApiBaseUri == grant.Stored.Origin.AbsoluteUri
        && credential.DeviceId == grant.Stored.NodeId
        && credential.DeviceSessionId == grant.Stored.SessionId
        && credential.UserId == grant.Stored.Identity.UserId
        && credential.OrganizationId == grant.Stored.Identity.OrganizationId
        && credential.Email == grant.Stored.Identity.Email;

    /// <summary>
    /// Two expiry checks must both pass. First the local lifetime: received at 12:00:00 with
    /// ExpiresIn 300, the grant fails from 12:05:00. Then the token's own exp claim must lie after
    /// now.
    /// </summary>
    private bool IsCurrent(RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant)
    {
        var now = clock.GetUtcNow();
        if (now >= grant.ReceivedAtUtc.AddSeconds(grant.ExpiresIn))
            return false;
        try
        {
            // Converts the second token segment from base64url to standard base64 and pads it to a
            // multiple of four. A length of 10 gets (4 - 2) % 4 = 2 '=' characters; a length of 12
            // gets none.
            var payload = grant.AccessToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            using var document = System.Text.Json.JsonDocument.Parse(
                Convert.FromBase64String(payload + new string('=', (4 - payload.Length % 4) % 4))
            );
            return now.ToUnixTimeSeconds()
                < document.RootElement.GetProperty("exp").GetInt64();
        }
        catch
        {
            // A malformed token, bad base64, invalid JSON or a missing exp claim all make the
            // grant count as not current.
            return false;
        }
    }

    /// <summary>
    /// The caller must hold gate. Reading state can change it: an Authenticated snapshot with a
    /// missing or expired grant becomes Refused, gets a new revision and schedules renewal.
    /// </summary>
    private UserAccountSnapshot SnapshotLocked()
    {
        if (
            snapshot.Status == UserAccountStatus.Authenticated
            && (currentGrant == null || !IsCurrent(currentGrant))
        )
        {
            currentGrant = null;
            var expired = snapshot with
            {
                Status = UserAccountStatus.Refused,
                AuthorizedOrganizationId = null,
                Reason = "auth_access_expired",
            };
            Trace(snapshot, expired, "the access grant reached its own expiry");
            snapshot = expired;
            snapshot = snapshot with { Revision = snapshot.Revision + 1 };
            // Starts the attempt counter at 1 only if it is zero, so a renewal backoff already
            // under way keeps its count.
            if (renewalAttempt == 0)
                renewalAttempt = 1;
            ScheduleRenewalLocked();
        }
        return snapshot;
    }

    /// <summary>
    /// An already expired grant is recorded as a failure with the grant's identity and no
    /// organization; otherwise an Authenticated snapshot is published together with the grant.
    /// </summary>
    private UserAccountResult PublishGrant(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant grant,
        string? cause = null
    )
    {
        if (!IsCurrent(grant))
            return Fail(
                UserAccountStatus.Refused,
                "auth_access_expired",
                Credential(grant),
                cause
            );
        return Publish(
            new(
                UserAccountStatus.Authenticated,
                grant.Stored.Identity.UserId,
                grant.Stored.Identity.Email,
                grant.Stored.Identity.OrganizationId,
                null,
                false
            ),
            grant,
            cause
        );
    }

    /// <summary>
    /// The outstanding prior-session revocation is merged into the pending flag, and into the
    /// reason only when the caller gave none. Revision is copied in so that equality compares
    /// content, and it is bumped only on a real change. Success means the requested status survived
    /// the expiry check in SnapshotLocked.
    /// </summary>
    private UserAccountResult Publish(
        UserAccountSnapshot value,
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAccessGrant? grant = null,
        string? cause = null
    )
    {
        lock (gate)
        {
            if (stopping)
                return new(false, SnapshotLocked(), "auth_account_stopped");
            var before = snapshot;
            currentGrant = grant;
            value = value with
            {
                Revision = snapshot.Revision,
                RemoteLogoutPending =
                    value.RemoteLogoutPending || outstandingPriorSessionRevocation,
                Reason =
                    value.Reason ?? (
                            outstandingPriorSessionRevocation
                                ? "auth_prior_session_revocation_unconfirmed"
                                : null
                        ),
            };
            if (value != snapshot)
                snapshot = value with { Revision = snapshot.Revision + 1 };
            Trace(before, snapshot, cause);
            var operation = SnapshotLocked();
            ScheduleRenewalLocked();
            return new(
                operation.Status == value.Status,
                operation,
                operation.Status == value.Status ? null : operation.Reason
            );
        }
    }

    /// <summary>
    /// Writes a trace line only when the status or the reason changed.
    /// </summary>
    private static void Trace(
        UserAccountSnapshot before,
        UserAccountSnapshot after,
        string? cause
    )
    {
        if (before.Status == after.Status && before.Reason == after.Reason)
            return;
        RuntimeTrace.Write(
            $"account status {before.Status} -> {after.Status} reason {after.Reason ?? "-"} was {before.Reason ?? "-"} cause {cause ?? "-"}"
        );
    }

    /// <summary>
    /// Formats a cloud disposition and reason as a trace cause; a missing reason appears as "-".
    /// </summary>
    private static string Cause(
        RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthDisposition disposition,
        string? reason
    ) => $"cloud {disposition} {reason ?? "-"}";

    /// <summary>
    /// Keeps the current remote-logout flag and publishes the given status and reason. The result
    /// is always marked failed with that reason, even when Publish reported success.
    /// </summary>
    private UserAccountResult Fail(
        UserAccountStatus status,
        string reason,
        StoredOperatorCredential? stored = null,
        string? cause = null
    ) =>
        Publish(
            new(
                status,
                stored?.UserId,
                stored?.Email,
                null,
                reason,
                Snapshot.RemoteLogoutPending
            ),
            null,
            cause
        ) with
        {
            Success = false,
            ErrorMessage = reason,
        };

    /// <summary>
    /// Throws when accessed from inside this owner's own running operation, because the operation
    /// is among the tasks Drained waits for.
    /// </summary>
    internal Task Drained
    {
        get
        {
            RequireNotReentrant();
            return drained.Task;
        }
    }

    /// <summary>
    /// A second call returns at once because stopping is already set. Under the lock it drops the
    /// grant, cancels renewal, publishes a stopped snapshot and collects every in-flight task.
    /// Retirement runs on a pool task that does not carry the caller's execution context.
    /// </summary>
    public void Dispose()
    {
        Task joined;
        lock (gate)
        {
            if (stopping)
                return;
            stopping = true;
            currentGrant = null;
            renewal?.Dispose();
            renewal = null;
            snapshot = new UserAccountSnapshot(
                UserAccountStatus.Refused,
                null,
                null,
                null,
                "auth_account_stopped",
                snapshot.RemoteLogoutPending
            )
            {
                Revision = snapshot.Revision + 1,
            };
            Task[] pending = [active ?? Task.CompletedTask, organizationDirectory ?? Task.CompletedTask, crewOperation ?? Task.CompletedTask, renewalInFlight];
            joined = Task.WhenAll(pending);
        }
        cloud.Dispose();
        if (ExecutionContext.IsFlowSuppressed())
            _ = Task.Run(() => RetireAsync(joined));
        else
            using (ExecutionContext.SuppressFlow())
                _ = Task.Run(() => RetireAsync(joined));
    }

    /// <summary>
    /// Waits for the joined tasks, then attempts both asynchronous disposals, each one even if an
    /// earlier step failed. Any failure faults Drained with a single cleanup exception; otherwise
    /// Drained completes normally.
    /// </summary>
    private async Task RetireAsync(Task joined)
    {
        var failed = false;
        try
        {
            await joined.ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }
        try
        {
            await cloud.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }
        try
        {
            await credentials.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            failed = true;
        }
        if (failed)
            drained.TrySetException(
                new InvalidOperationException("auth_account_cleanup_failed")
            );
        else
            drained.TrySetResult();
    }

    /// <summary>
    /// Rejects a call made from within this owner's own operation before disposing, then returns
    /// the Drained task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        RequireNotReentrant();
        Dispose();
        return new(drained.Task);
    }

    /// <summary>
    /// Walks the frame chain through each parent and throws if any active frame belongs to this
    /// owner.
    /// </summary>
    private void RequireNotReentrant()
    {
        for (var frame = Callbacks.Value; frame != null; frame = frame.Parent)
            if (frame.Active && ReferenceEquals(frame.Owner, this))
                throw new InvalidOperationException("auth_account_reentrant_drain");
    }

    /// <summary>
    /// Passes the expected snapshot to RunCatalogAsync along with a closure that makes the cloud
    /// call using the grant and token RunCatalogAsync supplies.
    /// </summary>
    internal Task<CatalogOutcome<CloudMelrarenConfirmation>> ConfirmMelrarenProposalAsync(
        UserAccountSnapshot expected,
        CloudMelrarenConfirmRequest request,
        CancellationToken cancellationToken = default
    ) => RunCatalogAsync(expected, (grant, token) => cloud.ConfirmMelrarenProposalAsync(grant, request, token), cancellationToken);

    internal Task<CatalogOutcome<CloudMelrarenSession>> StartMelrarenSessionAsync(
        UserAccountSnapshot expected,
        CloudMelrarenStartRequest request,
        CancellationToken cancellationToken = default
    ) => RunCatalogAsync(expected, (grant, token) => cloud.StartMelrarenSessionAsync(grant, request, token), cancellationToken);

    internal Task<CatalogOutcome<CloudMelrarenTurn>> SubmitMelrarenTurnAsync(
        UserAccountSnapshot expected,
        CloudMelrarenTurnRequest request,
        CancellationToken cancellationToken = default
    ) => RunCatalogAsync(expected, (grant, token) => cloud.SubmitMelrarenTurnAsync(grant, request, token), cancellationToken);
}
