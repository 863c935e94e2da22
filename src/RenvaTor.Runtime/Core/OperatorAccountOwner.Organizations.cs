/*
 * Runs organization-scoped cloud calls (install milestones, mesh membership, mesh pairing
 * rotation, mesh witness calls and node capability reports) and turns each cloud answer into a
 * local outcome and reason code. Most calls follow one pattern: capture the grant, require that
 * its organization equals the one asked for, call the cloud, then re-check the grant before
 * trusting the answer. The gate lock guards the shared state: currentGrant, stopping, the account
 * snapshot and the in-flight organizationDirectory task. The session flag and the access token
 * read that state under the gate, the organization listing is shared by concurrent callers, and
 * organization authorization and operations are passed through Admit.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    //  PRODUCT: A completed installation step is confirmed with the same
    //  organization credential that authorizes the agent.  The answer is the
    //  cloud's own proof, not a guess from local state: a different
    //  organization ends that attempt, and any transient failure keeps waiting.
    internal async Task<InstallMilestoneAnswer> RecordInstallMilestoneAsync(
        Guid organizationId,
        string milestone,
        DateTimeOffset occurredAtUtc,
        Guid? layoutId,
        CancellationToken cancellationToken = default,
        int? clicks = null)
    {
        // A cancelled caller gets an exception here, before any grant is captured, rather than a
        // Waiting answer.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        Guid authorized;
        // A missing grant gives Waiting with auth_required, not a refusal, so nothing about the
        // milestone itself is decided.
        if (!TryCaptureGrant(out grant, out authorized))
        {
            return new(InstallMilestoneOutcome.Waiting, "auth_required");
        }
        // The organization is compared before any cloud traffic, so a mismatch costs no request.
        if (authorized != organizationId)
        {
            return new(InstallMilestoneOutcome.AccountChanged, "auth_account_changed");
        }
        CloudAuthResult<CloudInstallMilestoneReceipt> answer;
        try
        {
            // The filtered catch must stay ahead of the general CloudAuthException clause, because
            // C# uses the first catch that matches. Only a malformed request becomes final
            // (Refused); every other exception leaves the step Waiting.
            answer = await cloud.RecordInstallMilestoneAsync(
                grant, milestone, occurredAtUtc, layoutId, cancellationToken, clicks)
                .ConfigureAwait(false);
        }
        catch (CloudAuthException exception) when (exception.Reason == "cloud_auth_request_invalid")
        {
            return new(InstallMilestoneOutcome.Refused, "milestone_invalid");
        }
        catch (CloudAuthException exception)
        {
            return new(InstallMilestoneOutcome.Waiting, Reason(exception.Reason));
        }
        catch (ObjectDisposedException)
        {
            return new(InstallMilestoneOutcome.Waiting, "auth_account_stopped");
        }
        // The grant is checked again after the await. A grant that fails StillCurrent turns any
        // answer, even a success, into AccountChanged.
        if (!StillCurrent(grant))
        {
            return new(InstallMilestoneOutcome.AccountChanged, "auth_account_changed");
        }
        // Success needs both an Observed disposition and Success true. Recorded false means the
        // cloud already held this milestone, which gives AlreadyRecorded.
        if (answer.Disposition == CloudAuthDisposition.Observed
            && answer.Value is { Success: true } receipt)
        {
            return new(receipt.Recorded
                ? InstallMilestoneOutcome.Recorded
                : InstallMilestoneOutcome.AlreadyRecorded);
        }
        // A refusal with a null Reason skips this block and falls through to the mapping on
        // answer.Reason below.
        if (answer.Value is { Success: false } refusal
            && refusal.Reason is { } reason)
        {
            //  The service refuses in several states that are not the same
            //  fact.  Only a decided reason is final; any other refusal may
            //  clear once its cause does, so it keeps waiting.
            if (InstallMilestoneProtocol.Decided(reason))
            {
                return new(InstallMilestoneOutcome.Refused, reason, refusal.OperatorMessage);
            }
            //  The layout is not registered with the cloud yet.
            if (reason == "install_not_registered")
            {
                return new(InstallMilestoneOutcome.Unregistered, reason, refusal.OperatorMessage);
            }
        }
        // Known cloud reasons are renamed into local codes, and unknown ones go through Reason.
        // For example, cloud_install_milestone_uncertain ends as Waiting with
        // cloud_outcome_uncertain.
        var failure = answer.Reason switch
        {
            "cloud_install_milestone_not_permitted" => "auth_organization_not_permitted",
            "cloud_install_milestone_unsupported" => "install_milestones_unsupported",
            "cloud_install_milestone_rejected" => "install_milestone_rejected",
            "cloud_install_milestone_uncertain" => "cloud_outcome_uncertain",
            _ => Reason(answer.Reason),
        };
        return new(InstallMilestoneOutcome.Waiting, failure);
    }

    /// <summary>
    /// The lambda gets its grant and token from RunCatalogAsync instead of capturing a grant
    /// itself, with the expected snapshot passed along.
    /// </summary>
    internal Task<CatalogOutcome<CloudMeshPairingRotation>> RotateMeshPairingAsync(
        UserAccountSnapshot expected,
        Guid layoutId,
        CancellationToken cancellationToken = default) =>
        RunCatalogAsync<CloudMeshPairingRotation>(
            expected,
            (grant, token) => cloud.RotateMeshPairingAsync(grant, layoutId, token),
            cancellationToken);

    //  The answer is the cloud's own proof: null once the report is recorded,
    //  otherwise the reason the cloud gave or the mapped failure.
    internal async Task<string?> RecordMeshMembershipAsync(
        Guid organizationId,
        Mesh.MeshRegistryReport report,
        CancellationToken cancellationToken = default)
    {
        // Uses the same capture, call and re-check pattern as milestones, but the result is a bare
        // string where null alone means recorded.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        Guid authorized;
        if (!TryCaptureGrant(out grant, out authorized))
        {
            return "auth_required";
        }
        if (authorized != organizationId)
        {
            return "auth_account_changed";
        }
        CloudAuthResult<CloudMeshRegistryReceipt> answer;
        try
        {
            answer = await cloud.RecordMeshMembershipAsync(grant, report, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (CloudAuthException exception) when (exception.Reason == "cloud_auth_request_invalid")
        {
            // A malformed report is the only exception mapped to its own code; other cloud
            // exceptions pass through Reason.
            return "mesh_report_invalid";
        }
        catch (CloudAuthException exception)
        {
            return Reason(exception.Reason);
        }
        catch (ObjectDisposedException)
        {
            return "auth_account_stopped";
        }
        // A late answer under a replaced grant is reported as auth_account_changed, even if the
        // cloud recorded the report.
        if (!StillCurrent(grant))
        {
            return "auth_account_changed";
        }
        if (answer.Disposition == CloudAuthDisposition.Observed
            && answer.Value is { Success: true })
        {
            return null;
        }
        if (answer.Value is { Success: false } refusal
            && refusal.Reason is { } reason)
        {
            // Unlike milestones, any refusal reason is returned verbatim without being sorted into
            // final or pending.
            return reason;
        }
        // If the refusal has no reason, this switch maps the transport-level reason; unmatched
        // values go through Reason.
        return answer.Reason switch
        {
            "cloud_mesh_registry_not_permitted" => "auth_organization_not_permitted",
            "cloud_mesh_registry_unsupported" => "mesh_registry_unsupported",
            "cloud_mesh_registry_rejected" => "mesh_registry_rejected",
            "cloud_mesh_registry_uncertain" => "cloud_outcome_uncertain",
            _ => Reason(answer.Reason),
        };
    }

    /// <summary>
    /// Passes cloud.NodeId together with the caller's proof. The lambda captures cancellationToken,
    /// and CallWitnessAsync checks it separately before sending.
    /// </summary>
    internal Task<MeshWitnessCallResult> AcquireMeshWitnessAsync(
        Guid organizationId,
        Guid layoutId,
        string proof,
        CloudMeshWitnessDescriptor descriptor,
        CancellationToken cancellationToken = default) =>
        CallWitnessAsync(
            organizationId,
            grant => cloud.AcquireMeshWitnessAsync(
                grant, layoutId, cloud.NodeId, proof, descriptor, cancellationToken),
            cancellationToken);

    /// <summary>
    /// Passes the caller's expected holder and generation through unchanged; this method compares
    /// neither one locally.
    /// </summary>
    internal Task<MeshWitnessCallResult> TakeOverMeshWitnessAsync(
        Guid organizationId,
        Guid layoutId,
        Guid expectedHolder,
        long expectedGeneration,
        CloudMeshWitnessDescriptor descriptor,
        CancellationToken cancellationToken = default) =>
        CallWitnessAsync(
            organizationId,
            grant => cloud.TakeOverMeshWitnessAsync(
                grant, layoutId, cloud.NodeId, expectedHolder, expectedGeneration, descriptor,
                cancellationToken),
            cancellationToken);

    /// <summary>
    /// Release sends the generation and proof with cloud.NodeId through the same shared wrapper.
    /// </summary>
    internal Task<MeshWitnessCallResult> ReleaseMeshWitnessAsync(
        Guid organizationId,
        Guid layoutId,
        long generation,
        string proof,
        CancellationToken cancellationToken = default) =>
        CallWitnessAsync(
            organizationId,
            grant => cloud.ReleaseMeshWitnessAsync(
                grant, layoutId, cloud.NodeId, generation, proof, cancellationToken),
            cancellationToken);

    //  An answer carrying the witness is returned whether it was observed or
    //  rejected; anything else yields only a reason.
    private async Task<MeshWitnessCallResult> CallWitnessAsync(
        Guid organizationId,
        Func<CloudAccessGrant, Task<CloudAuthResult<CloudMeshWitnessAnswer>>> send,
        CancellationToken cancellationToken)
    {
        // Runs the grant checks shared by all three witness calls; send is only invoked once they
        // pass.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        Guid authorized;
        if (!TryCaptureGrant(out grant, out authorized))
        {
            return new MeshWitnessCallResult(null, "auth_required");
        }
        if (authorized != organizationId)
        {
            return new MeshWitnessCallResult(null, "auth_account_changed");
        }
        CloudAuthResult<CloudMeshWitnessAnswer> answer;
        try
        {
            // There is no filtered catch for invalid requests here, so a malformed witness request
            // is mapped through Reason like any other cloud exception.
            answer = await send(grant).ConfigureAwait(false);
        }
        catch (CloudAuthException exception)
        {
            return new MeshWitnessCallResult(null, Reason(exception.Reason));
        }
        catch (ObjectDisposedException)
        {
            return new MeshWitnessCallResult(null, "auth_account_stopped");
        }
        if (!StillCurrent(grant))
        {
            return new MeshWitnessCallResult(null, "auth_account_changed");
        }
        // A witness carried by a Rejected answer is returned as well, so the caller sees the
        // cloud's witness state even when its own request lost.
        if (answer.Value is { } witness
            && answer.Disposition is CloudAuthDisposition.Rejected or CloudAuthDisposition.Observed)
        {
            return new MeshWitnessCallResult(witness, null);
        }
        // The switch binds tighter than ??, so a present Value's ErrorCode wins and the mapped
        // reason is used only when Value is null or has no ErrorCode. For example, a Value under
        // another disposition with ErrorCode null falls back to the switch.
        return new MeshWitnessCallResult(null, answer.Value?.ErrorCode ?? answer.Reason switch
        {
            "cloud_mesh_witness_uncertain" => "cloud_outcome_uncertain",
            "cloud_mesh_witness_unsupported" => "mesh_witness_unsupported",
            "cloud_mesh_witness_not_permitted" => "auth_organization_not_permitted",
            _ => Reason(answer.Reason),
        });
    }

    //  PRODUCT: A locally measured capability is offered to the signed-in
    //  organization, and the cloud reports back whether it stored the report.
    internal async Task<NodeCapabilityAnswer> RecordNodeCapabilityAsync(
        Guid organizationId,
        NodeCapabilitySnapshot capability,
        DateTimeOffset measuredAtUtc,
        string platform,
        string runtimeVersion,
        CancellationToken cancellationToken = default)
    {
        // Follows the milestone pattern, except that an organization mismatch or a replaced grant
        // yields Waiting here, not a separate account-changed outcome.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        Guid authorized;
        if (!TryCaptureGrant(out grant, out authorized))
        {
            return new(NodeCapabilityOutcome.Waiting, "auth_required");
        }
        if (authorized != organizationId)
        {
            return new(NodeCapabilityOutcome.Waiting, "auth_account_changed");
        }
        CloudAuthResult<CloudNodeCapabilityReceipt> answer;
        try
        {
            answer = await cloud.RecordNodeCapabilityAsync(
                grant, capability, measuredAtUtc, platform, runtimeVersion, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (CloudAuthException exception) when (exception.Reason == "cloud_auth_request_invalid")
        {
            // A malformed request is the only exception that becomes Rejected; it shares its code
            // with the cloud's node_capability_invalid refusal.
            return new(NodeCapabilityOutcome.Rejected, "node_capability_invalid");
        }
        catch (CloudAuthException exception)
        {
            return new(NodeCapabilityOutcome.Waiting, Reason(exception.Reason));
        }
        catch (ObjectDisposedException)
        {
            return new(NodeCapabilityOutcome.Waiting, "auth_account_stopped");
        }
        if (!StillCurrent(grant))
        {
            return new(NodeCapabilityOutcome.Waiting, "auth_account_changed");
        }
        if (answer.Disposition == CloudAuthDisposition.Observed
            && answer.Value is { Success: true } receipt)
        {
            // Recorded false means the cloud already had this measurement, which gives
            // AlreadyRecorded.
            return new(receipt.Recorded
                ? NodeCapabilityOutcome.Recorded
                : NodeCapabilityOutcome.AlreadyRecorded);
        }
        if (answer.Value is { Success: false } refusal
            && refusal.Reason is { } reason)
        {
            //  An invalid capability is refused and an unregistered install is
            //  reported as such; everything else keeps waiting.
            if (reason == "node_capability_invalid")
            {
                // These are the only two refusal reasons given their own outcomes; any other
                // refusal falls through to Waiting.
                return new(NodeCapabilityOutcome.Rejected, reason);
            }
            if (reason == "install_not_registered")
            {
                return new(NodeCapabilityOutcome.DeviceNotRegistered, reason);
            }
        }
        // Every remaining answer is Waiting with a mapped reason. For example,
        // cloud_node_capability_unsupported becomes node_capability_unsupported.
        return new(NodeCapabilityOutcome.Waiting, answer.Reason switch
        {
            "cloud_node_capability_not_permitted" => "auth_organization_not_permitted",
            "cloud_node_capability_unsupported" => "node_capability_unsupported",
            "cloud_node_capability_rejected" => "node_capability_rejected",
            "cloud_node_capability_uncertain" => "cloud_outcome_uncertain",
            _ => Reason(answer.Reason),
        });
    }

    internal bool HasCloudSession
    {
        get
        {
            // All four conditions are read under one lock, so they describe a single moment of
            // account and grant state.
            lock (gate)
            {
                var account = SnapshotLocked();
                // The session counts only when the account's authorized organization equals the
                // organization stored in the held grant.
                return !stopping
                    && account.Status == UserAccountStatus.Authenticated
                    && currentGrant is not null
                    && account.AuthorizedOrganizationId == currentGrant.Stored.Identity.OrganizationId;
            }
        }
    }

    //  PRODUCT: The access token is offered only while the authenticated
    //  account's authorized organization is the one the held grant belongs to.
    internal string? OpsHubAccessToken
    {
        get
        {
            // Uses the same four conditions as HasCloudSession. Each property takes the lock
            // separately, so two reads in a row can disagree if the state changes between them.
            lock (gate)
            {
                var account = SnapshotLocked();
                if (stopping
                    || account.Status != UserAccountStatus.Authenticated
                    || currentGrant is null
                    || account.AuthorizedOrganizationId != currentGrant.Stored.Identity.OrganizationId)
                {
                    return null;
                }
                return currentGrant.AccessToken;
            }
        }
    }

    //  PRODUCT: The listing names the organizations the account already holds
    //  a membership with.  It records nothing: concurrent callers share one
    //  read, and a result is dropped when the account changed meanwhile.
    internal Task<UserOrganizationsResult> GetOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        // Concurrent callers share one read through organizationDirectory; each caller waits on it
        // with its own token.
        cancellationToken.ThrowIfCancellationRequested();
        CloudAccessGrant? grant;
        TaskCompletionSource<UserOrganizationsResult>? completion;
        lock (gate)
        {
            // Unlike the other calls, a stopping owner throws here instead of returning a reason.
            ObjectDisposedException.ThrowIf(stopping, this);
            var held = SnapshotLocked();
            // Without an authenticated account and a held grant, auth_required is returned at once
            // and no read starts.
            if (held.Status != UserAccountStatus.Authenticated || currentGrant is null)
            {
                return Task.FromResult(new UserOrganizationsResult(
                    false, held, ImmutableArray<UserOrganizationSummary>.Empty, "auth_required"));
            }
            grant = currentGrant;
            // A read only starts when none is in flight; later callers skip this block and join
            // the existing task.
            if (organizationDirectory is null)
            {
                // RunContinuationsAsynchronously keeps waiters' continuations from running inline
                // when TrySetResult is called inside the gate lock.
                completion = new TaskCompletionSource<UserOrganizationsResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                organizationDirectory = completion.Task;
                // The read runs outside the lock; the lambda takes the gate again only after the
                // cloud answer is in.
                _ = Task.Run(async () =>
                {
                    // A frame is pushed onto Callbacks.Value for the read and, in finally, marked
                    // inactive and replaced by its Parent.
                    var frame = new CallbackFrame(this, Callbacks.Value);
                    Callbacks.Value = frame;
                    UserOrganizationsResult read;
                    try
                    {
                        read = await ReadOrganizationsAsync(grant).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Any exception becomes an unavailable result, so the completion is always
                        // set and joined callers never hang.
                        read = new UserOrganizationsResult(
                            false,
                            Snapshot,
                            ImmutableArray<UserOrganizationSummary>.Empty,
                            "auth_organizations_unavailable");
                    }
                    finally
                    {
                        frame.Active = false;
                        Callbacks.Value = frame.Parent;
                    }
                    lock (gate)
                    {
                        // Even a successful read is dropped when the owner is stopping, the grant
                        // was replaced or the snapshot no longer equals the one read.
                        if (read.Success
                            && (stopping
                                || !ReferenceEquals(currentGrant, grant)
                                || SnapshotLocked() != read.Account))
                        {
                            read = new UserOrganizationsResult(
                                false,
                                SnapshotLocked(),
                                ImmutableArray<UserOrganizationSummary>.Empty,
                                "auth_account_changed");
                        }
                        // The in-flight task is cleared before its result is set, so the next call
                        // starts a fresh read; failed results are never reused.
                        organizationDirectory = null;
                        completion.TrySetResult(read);
                    }
                });
            }
            // WaitAsync cancels only this caller's wait; the shared read keeps running for the
            // others.
            return organizationDirectory.WaitAsync(cancellationToken);
        }
    }

    private async Task<UserOrganizationsResult> ReadOrganizationsAsync(CloudAccessGrant grant)
    {
        // CancellationToken.None keeps one caller's cancellation from ending the read that the
        // others share.
        var answer = await cloud.GetOrganizationsAsync(grant, CancellationToken.None)
            .ConfigureAwait(false);
        lock (gate)
        {
            var held = SnapshotLocked();
            // After the await, a replaced grant, a stopping owner or a lost authentication makes
            // the answer stale.
            if (stopping
                || !ReferenceEquals(currentGrant, grant)
                || held.Status != UserAccountStatus.Authenticated)
            {
                return new UserOrganizationsResult(
                    false,
                    held,
                    ImmutableArray<UserOrganizationSummary>.Empty,
                    "auth_account_changed");
            }
            if (answer.Disposition == CloudAuthDisposition.Observed && answer.Value is { } directory)
            {
                return new UserOrganizationsResult(true, held, directory.Organizations);
            }
            // Cloud reasons are mapped to account codes, with unknown ones becoming
            // auth_organizations_unavailable. For example, cloud_auth_rate_limited gives
            // auth_rate_limited.
            var reason = answer.Reason switch
            {
                "cloud_auth_credential_rejected" => "auth_access_rejected",
                "cloud_auth_rate_limited" => "auth_rate_limited",
                "cloud_organizations_unsupported" => "auth_organizations_unsupported",
                "cloud_auth_payload_invalid" => "auth_organizations_invalid_response",
                _ => "auth_organizations_unavailable",
            };
            // Only a rejected credential changes account state: Fail marks it Rejected, and the
            // resulting account is reported.
            if (reason == "auth_access_rejected")
            {
                held = Fail(UserAccountStatus.Rejected, reason, Credential(grant), null).Account;
            }
            return new UserOrganizationsResult(
                false, held, ImmutableArray<UserOrganizationSummary>.Empty, reason);
        }
    }

    internal Task<UserAccountResult> AuthorizeOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default,
        Func<Task<string?>>? beforeChange = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty organization id is refused at once, without going through Admit or
        // beforeChange.
        return organizationId == Guid.Empty
            ? Task.FromResult(new UserAccountResult(
                false, Snapshot, "auth_organization_request_invalid"))
            : Admit(() => TransitionAsync(beforeChange, () => AuthorizeOrganizationCoreAsync(organizationId)), cancellationToken);
    }

    internal Task<UserAccountResult> RunOrganizationOperationAsync(
        Guid organizationId,
        Func<UserAccountSnapshot, Task<string?>> operation,
        CancellationToken cancellationToken = default,
        UserAccountSnapshot? expectedAccount = null,
        string? diagnosticScope = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(operation);
        // Rejects an empty organization id synchronously; a valid one is run through Admit
        // together with the caller's token.
        return organizationId == Guid.Empty
            ? Task.FromResult(new UserAccountResult(
                false, Snapshot, "auth_organization_request_invalid"))
            : Admit(
                () => RunOrganizationOperationCoreAsync(
                    organizationId,
                    operation,
                    expectedAccount,
                    diagnosticScope),
                cancellationToken);
    }

    private async Task<UserAccountResult> RunOrganizationOperationCoreAsync(
        Guid organizationId,
        Func<UserAccountSnapshot, Task<string?>> operation,
        UserAccountSnapshot? expectedAccount,
        string? diagnosticScope)
    {
        // A package operator takes a separate path, and none of the checks below apply to it.
        if (UserAccountOperating.IsPackageOperator(Snapshot))
        {
            return await RunPackageOperationCoreAsync(
                organizationId, operation, expectedAccount).ConfigureAwait(false);
        }
        // When given, expectedAccount must still equal the current snapshot, be authenticated and
        // already have this organization authorized.
        if (expectedAccount is not null)
        {
            lock (gate)
            {
                var proven = SnapshotLocked();
                if (stopping
                    || proven != expectedAccount
                    || proven.Status != UserAccountStatus.Authenticated
                    || proven.AuthorizedOrganizationId != organizationId)
                {
                    return new UserAccountResult(false, proven, "auth_account_changed");
                }
            }
        }
        // The organization is authorized first, and a failed authorization is returned as it is.
        var selected = await AuthorizeOrganizationCoreAsync(organizationId).ConfigureAwait(false);
        if (!selected.Success)
        {
            return selected;
        }
        UserAccountSnapshot admitted;
        CloudAccessGrant grant;
        lock (gate)
        {
            admitted = SnapshotLocked();
            if (stopping)
            {
                return new UserAccountResult(false, admitted, "auth_account_stopped");
            }
            // The snapshot must equal the one the authorization produced, so any change in between
            // ends the call before the operation runs.
            if (admitted.Status != UserAccountStatus.Authenticated
                || admitted.AuthorizedOrganizationId != organizationId
                || admitted != selected.Account
                || currentGrant is null)
            {
                return new UserAccountResult(false, admitted, "auth_account_changed");
            }
            grant = currentGrant;
        }
        string? failure;
        try
        {
            // The operation gets the admitted snapshot. A thrown exception becomes
            // organization_operation_failed and is traced under diagnosticScope, or under
            // organization operation when none is given.
            failure = await operation(admitted).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            failure = "organization_operation_failed";
            RuntimeTrace.Write($"{diagnosticScope ?? "organization operation"} refused {failure}: "
                + RuntimeTrace.Fault(exception));
        }
        lock (gate)
        {
            // The operation's effects are not undone here; a later stop or account change only
            // changes what the result reports.
            var current = SnapshotLocked();
            if (stopping)
            {
                return new UserAccountResult(false, current, "auth_account_stopped");
            }
            if (!ReferenceEquals(currentGrant, grant)
                || current != admitted
                || current.Status != UserAccountStatus.Authenticated
                || current.AuthorizedOrganizationId != organizationId)
            {
                return new UserAccountResult(false, current, "auth_account_changed");
            }
            // Success means the operation returned null and the grant and account are still the
            // ones it ran under.
            return new UserAccountResult(failure is null, current, failure);
        }
    }
}
