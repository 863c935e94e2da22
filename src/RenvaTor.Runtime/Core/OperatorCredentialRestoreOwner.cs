/*
 * Restores an operator's signed-in state at startup from credential facts already saved in the
 * store. Only one restore is ever admitted per owner. RestoreAsync checks the call and admits the
 * work under the gate, then asks the workspace for an authentication change whose callback runs
 * the restore. That callback reads the store, claims the active credential, refreshes it with the
 * cloud transport and commits the outcome before the workspace state is returned. FinishAsync
 * turns the finished change into the published result. Dispose stops the workspace and cloud
 * transport, then disposes the store only after the work, workspace drain and cloud disposal have
 * finished, and then signals Drained.
 */
using System.Security.Cryptography;
using System.Text;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core;

/// <summary>Single-flight restore from already-durable operator credential facts.</summary>
internal sealed class OperatorCredentialRestoreOwner : IDisposable, IAsyncDisposable
{
    private readonly WorkspaceScopeOwner workspace;
    private readonly OperatorCredentialStore credentials;
    private readonly CloudDeviceAuthTransport cloud;
    private readonly Uri expectedOrigin; private readonly Guid nodeId;
    private RestoreWork? work;
    private bool stopping;
    private readonly object gate = new();
    /// <summary>
    /// Completed once retirement ends, or faulted with auth_cleanup_failed if any cleanup step
    /// threw.
    /// </summary>
    private readonly TaskCompletionSource drained = Signal();

    internal OperatorCredentialRestoreOwner(WorkspaceScopeOwner workspace,
        OperatorCredentialStore credentials, CloudDeviceAuthTransport cloud,
        Uri expectedOrigin, Guid nodeId)
    {
        ArgumentNullException.ThrowIfNull(workspace); ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(cloud); ArgumentNullException.ThrowIfNull(expectedOrigin);
        // The transport must already be bound to the same absolute origin and non-empty node id,
        // because refreshed grants are checked against these values later.
        if (!expectedOrigin.IsAbsoluteUri || nodeId == Guid.Empty || cloud.Origin != expectedOrigin ||
            cloud.NodeId != nodeId) throw new ArgumentException("auth_restore_configuration_invalid");
        this.workspace = workspace; this.credentials = credentials; this.cloud = cloud;
        this.expectedOrigin = expectedOrigin; this.nodeId = nodeId;
        // Marks a fault on the drain signal as observed, so it does not surface as an unobserved
        // task exception when nobody awaits Drained.
        Observe(drained.Task);
    }

    internal Task<OperatorCredentialRestoreResult> RestoreAsync(Guid operationId,
        WorkspaceReceipt expected, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Rejects a call made from inside this owner's own restore callback.
        RequireNotReentrant("auth_restore_reentrant_change");
        if (operationId == Guid.Empty) throw new ArgumentException("auth_restore_operation_invalid");
        RestoreWork admitted; Task<WorkspaceSnapshot> transition;
        lock (gate) { ObjectDisposedException.ThrowIf(stopping, this);
            // Work is never cleared after it succeeds or fails. Later calls with the same id and
            // receipt receive the same result, and any other call is refused for the rest of the
            // owner's lifetime.
            if (work is not null)
            {
                // Exact retry joins; a different caller is refused without touching Workspace.
                if (work.OperationId != operationId || work.Expected != expected)
                    throw new InvalidOperationException("auth_restore_already_started");
                // The token only cancels this caller's wait. The shared restore keeps running.
                return work.Result.Task.WaitAsync(cancellationToken);
            }
            if (workspace.Capture().State.Authentication != WorkspaceAuthenticationState.Unobserved)
                throw new InvalidOperationException("auth_restore_requires_unobserved");
            admitted = new RestoreWork(operationId, expected); work = admitted;
            try {
                // Lower-case hex SHA-256 of the fixed prefix, origin and node id. It is the same
                // for every restore by this owner and is passed with the change request.
                var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                    "operator_restore\n" + expectedOrigin.AbsoluteUri + "\n" + nodeId.ToString("D"))));
                transition = workspace.ChangeAsync(new WorkspaceChangeRequest(operationId,
                    expected, WorkspaceChangeKind.Authentication, digest),
                    (before, _) => RunCoreAsync(admitted, before));
            }
            catch { work = null; throw; }
            // The result is published only by FinishAsync, never by the callback, so exceptions
            // thrown inside the change still produce a result.
            _ = Task.Run(() => FinishAsync(admitted, transition));
        }
        return admitted.Result.Task.WaitAsync(cancellationToken);
    }

    private async Task<WorkspaceChangeOutcome> RunCoreAsync(RestoreWork admitted, WorkspaceCommittedState before)
    { var previous = Callbacks.Value; var frame = new RestoreFrame(this, previous);
        Callbacks.Value = frame; try { return await RestoreCoreAsync(admitted, before).ConfigureAwait(false); }
        finally { frame.Active = false; Callbacks.Value = previous; }
    }

    private async Task<WorkspaceChangeOutcome> RestoreCoreAsync(RestoreWork admitted, WorkspaceCommittedState before)
    {
        // The stop check is repeated after each await, so a Dispose during I/O yields
        // auth_restore_stopped instead of a later failure.
        RequireRunning();
        CredentialStoreSnapshot first;
        try { first = await credentials.ReadAsync().ConfigureAwait(false); }
        catch { throw Refuse("auth_credentials_unavailable"); }
        RequireRunning();
        if (first.Receipt is null || first.Disposition == CredentialStoreDisposition.Unavailable)
            throw Refuse("auth_credentials_unavailable");
        switch (first.Disposition)
        {
            case CredentialStoreDisposition.Absent:
            case CredentialStoreDisposition.SignedOut:
                // A missing or signed-out credential is a completed restore into SignedOut, with
                // no cloud call.
                admitted.Completed = true;
                return SignedOut(before);
            case CredentialStoreDisposition.LogoutPending:
                admitted.Completed = true; admitted.RemoteLogoutPending = true;
                admitted.Reason = "auth_remote_logout_pending";
                return SignedOut(before);
            case CredentialStoreDisposition.RefreshPending:
                // An earlier refresh claim still in the store is refused, not retried.
                throw Refuse("auth_refresh_uncertain");
            case CredentialStoreDisposition.Active: break;
            default: throw Refuse("auth_credentials_unavailable");
        }
        var active = first.Credential;
        // For example, an ApiBaseUri that does not parse, or that names a different origin than
        // the owner's, is a binding mismatch before anything is written.
        if (active is null || !Uri.TryCreate(active.ApiBaseUri, UriKind.Absolute, out var activeOrigin) ||
            activeOrigin != expectedOrigin || active.DeviceId != nodeId || active.DeviceSessionId == Guid.Empty)
            throw Refuse("auth_credential_binding_mismatch");
        // Claims the credential, guarded by the receipt from the first read. The snapshot it
        // returns supplies the receipt for every later commit.
        var claimed = await CommitAsync(first.Receipt, admitted.OperationId, new CredentialStoreMutation(
            CredentialStoreMutationKind.BeginRefresh, ExpectedCredentialId: active.CredentialId)).ConfigureAwait(false);
        RequireRunning();
        var stored = new CloudStoredDeviceBinding(expectedOrigin, nodeId, active.DeviceSessionId,
            new CloudOperatorIdentity(active.UserId, active.OrganizationId, active.Email),
            active.RefreshToken, active.DeviceSessionProof);
        CloudAuthResult<CloudAccessGrant> restored;
        try { restored = await cloud.RefreshAsync(stored).ConfigureAwait(false); }
        catch (ObjectDisposedException) when (IsStopping) { throw Refuse("auth_restore_stopped"); }
        catch { throw Refuse("auth_refresh_uncertain"); }
        var grant = restored.Value;
        if (grant is not null)
        {
            // The returned grant must repeat every field of the stored binding and identity, apart
            // from the rotated token and proof.
            if (grant.Stored.Origin != expectedOrigin || grant.Stored.NodeId != nodeId ||
                grant.Stored.SessionId != active.DeviceSessionId || grant.Stored.Identity.UserId != active.UserId ||
                grant.Stored.Identity.OrganizationId != active.OrganizationId ||
                grant.Stored.Identity.Email != active.Email)
                throw Refuse("auth_refresh_binding_mismatch");
            var replacement = active with { CredentialId = Guid.NewGuid(),
                RefreshToken = grant.Stored.RefreshToken, DeviceSessionProof = grant.Stored.SessionProof,
                SavedAtUtc = grant.ReceivedAtUtc };
            // Set before the commit so that, if rotation fails, FinishAsync still hands the
            // received grant to the caller as a recovery grant.
            admitted.RecoveryGrant = grant;
            var rotated = await CommitAsync(claimed.Receipt!, Guid.NewGuid(), new CredentialStoreMutation(
                CredentialStoreMutationKind.CompleteRefresh, admitted.OperationId, active.CredentialId,
                replacement)).ConfigureAwait(false);
            // After CompleteRefresh the store must report an active credential with no refresh
            // still pending.
            if (rotated.Disposition != CredentialStoreDisposition.Active || rotated.RefreshOperationId is not null)
                throw Refuse("auth_credentials_unavailable");
            admitted.RecoveryGrant = null;
            // A grant that arrives with a non-Completed disposition is already saved by this
            // point, but the restore still fails.
            if (restored.Disposition != CloudAuthDisposition.Completed) throw Refuse("auth_refresh_cleanup_failed");
            admitted.Completed = true; admitted.Grant = grant;
            // Signing in clears the organization, layout and mount, and marks the scope
            // unobserved.
            return WorkspaceChangeOutcome.Accepted(before with { Authentication = WorkspaceAuthenticationState.SignedIn,
                UserId = active.UserId, OrganizationId = null, LayoutId = null, MountId = null, ScopeObserved = false });
        }
        // Only this exact rejection reason clears the stored credential. Other rejections fall
        // through to the uncertain refusal, leaving the BeginRefresh claim in place.
        if (restored.Disposition == CloudAuthDisposition.Rejected && restored.Reason == "cloud_auth_credential_rejected")
        {
            await CommitAsync(claimed.Receipt!, Guid.NewGuid(), new CredentialStoreMutation(
                CredentialStoreMutationKind.ClearRejected, admitted.OperationId, active.CredentialId)).ConfigureAwait(false);
            admitted.Completed = true; admitted.Reason = "auth_refresh_rejected";
            return SignedOut(before);
        }
        if (restored.Disposition == CloudAuthDisposition.Unavailable)
        {
            // When the cloud is unavailable, a logout is recorded in the store before the restore
            // is refused.
            await CommitAsync(claimed.Receipt!, Guid.NewGuid(), new CredentialStoreMutation(
                CredentialStoreMutationKind.BeginLogout, admitted.OperationId,
                active.CredentialId)).ConfigureAwait(false);
            throw Refuse("auth_cloud_unavailable");
        }
        throw Refuse(restored.Disposition == CloudAuthDisposition.InvalidPayload
            ? "auth_refresh_invalid_response" : "auth_refresh_uncertain");
    }

    private async Task<CredentialStoreSnapshot> CommitAsync(CredentialStoreReceipt expected, Guid operationId,
        CredentialStoreMutation mutation)
    {
        CredentialStoreCommitResult result;
        // Any exception, an uncommitted result or an unusable snapshot all become
        // auth_credentials_unavailable.
        try { result = await credentials.CommitAsync(expected, operationId, mutation).ConfigureAwait(false); }
        catch { throw Refuse("auth_credentials_unavailable"); }
        if (!result.Committed || result.Snapshot.Receipt is null ||
            result.Snapshot.Disposition == CredentialStoreDisposition.Unavailable)
            throw Refuse("auth_credentials_unavailable");
        return result.Snapshot;
    }

    private async Task FinishAsync(RestoreWork admitted, Task<WorkspaceSnapshot> transition)
    {
        WorkspaceSnapshot snapshot;
        try { snapshot = await transition.ConfigureAwait(false); }
        catch (RestoreFailure failure) { snapshot = workspace.Capture(); admitted.Reason = failure.Reason; admitted.Completed = false; }
        catch { snapshot = workspace.Capture(); admitted.Reason = "auth_restore_unavailable"; admitted.Completed = false; }
        lock (gate)
        {
            var stopped = stopping || snapshot.Phase == WorkspacePhase.Stopping;
            // For example, Completed true with the workspace in the Stopping phase gives completed
            // false and reason auth_restore_stopped.
            var completed = admitted.Completed && !stopped && snapshot.Phase != WorkspacePhase.Unavailable;
            admitted.Result.TrySetResult(new OperatorCredentialRestoreResult(completed, admitted.RemoteLogoutPending,
                stopped ? "auth_restore_stopped" : admitted.Reason, snapshot, completed ? admitted.Grant : null,
                admitted.RecoveryGrant));
            // Grants are dropped from the work once published, so later joins see them only in the
            // stored result.
            admitted.Grant = null; admitted.RecoveryGrant = null;
            // Lets Dispose's retirement know that this work has published its result.
            admitted.Finished.TrySetResult();
        }
    }

    internal Task Drained { get { RequireNotReentrant(); return drained.Task; } }

    public void Dispose()
    {
        Task joined;
        // Only the first call proceeds. It captures the current work's finish signal, or a
        // completed task when nothing was admitted.
        lock (gate) { if (stopping) return; stopping = true; joined = work?.Finished.Task ?? Task.CompletedTask; }
        Exception? failure = null;
        try { workspace.Stop(); } catch (Exception error) { failure = error; }
        try { cloud.Dispose(); } catch (Exception error) { failure ??= error; }
        // Flow is suppressed so the retirement task does not inherit the caller's async-local
        // restore frame. It is checked first because SuppressFlow throws when flow is already
        // suppressed.
        if (ExecutionContext.IsFlowSuppressed()) _ = Task.Run(() => RetireAsync(joined, failure));
        else using (ExecutionContext.SuppressFlow()) _ = Task.Run(() => RetireAsync(joined, failure));
    }
    private async Task RetireAsync(Task joined, Exception? failure)
    {
        // The store is disposed only after the restore work has finished, so no commit can still
        // be in flight against it.
        try { await Task.WhenAll(joined, Async(() => workspace.Drained), Async(() => cloud.DisposeAsync().AsTask())).ConfigureAwait(false); }
        catch (Exception error) { failure ??= error; }
        try { await credentials.DisposeAsync().ConfigureAwait(false); } catch (Exception error) { failure ??= error; }
        if (failure is null) drained.TrySetResult(); else drained.TrySetException(new InvalidOperationException("auth_cleanup_failed"));
    }

    /// <summary>
    /// Turns a synchronous throw into a faulted task, so WhenAll still waits for the other parts.
    /// </summary>
    internal static Task Async(Func<Task> task) { try { return task(); } catch (Exception error) { return Task.FromException(error); } }
    /// <summary>
    /// Awaiting the drain from inside the callback would never finish, because the drain waits for
    /// the very work running that callback.
    /// </summary>
    public ValueTask DisposeAsync() { RequireNotReentrant("auth_restore_reentrant_drain"); Dispose(); return new(drained.Task); }
    /// <summary>
    /// Static, so frames from every owner share one chain. Each frame records its owner so that
    /// only its own owner is refused.
    /// </summary>
    private static readonly AsyncLocal<RestoreFrame?> Callbacks = new();
    private void RequireNotReentrant(string reason = "auth_restore_reentrant_drain")
    { for (var frame = Callbacks.Value; frame is not null; frame = frame.Parent)
            if (frame.Active && ReferenceEquals(frame.Owner, this)) throw new InvalidOperationException(reason); }
    private sealed class RestoreFrame(OperatorCredentialRestoreOwner owner, RestoreFrame? parent)
    { internal OperatorCredentialRestoreOwner Owner { get; } = owner; internal RestoreFrame? Parent { get; } = parent; internal volatile bool Active = true; }
    private bool IsStopping { get { lock (gate) return stopping; } }
    private void RequireRunning() { if (IsStopping) throw Refuse("auth_restore_stopped"); }
    private static WorkspaceChangeOutcome SignedOut(WorkspaceCommittedState before) =>
        WorkspaceChangeOutcome.Accepted(before with { Authentication = WorkspaceAuthenticationState.SignedOut, UserId = null });
    private static RestoreFailure Refuse(string reason) => new(reason);
    private sealed class RestoreFailure(string reason) : Exception(reason) { internal string Reason { get; } = reason; }
    private sealed class RestoreWork(Guid operationId, WorkspaceReceipt expected)
    { internal Guid OperationId { get; } = operationId; internal WorkspaceReceipt Expected { get; } = expected;
        internal TaskCompletionSource<OperatorCredentialRestoreResult> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal TaskCompletionSource Finished { get; } = Signal(); internal bool Completed { get; set; }
        internal bool RemoteLogoutPending { get; set; } internal string? Reason { get; set; }
        internal CloudAccessGrant? Grant { get; set; } internal CloudAccessGrant? RecoveryGrant { get; set; } }
    /// <summary>
    /// Continuations run asynchronously, so awaiting code never runs inline while FinishAsync holds
    /// the gate.
    /// </summary>
    private static TaskCompletionSource Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private static void Observe(Task task) => _ = task.ContinueWith(done => _ = done.Exception,
        CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);
}
