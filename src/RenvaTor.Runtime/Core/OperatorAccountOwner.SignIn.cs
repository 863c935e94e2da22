/*
 * Handles organization switching and password login for the operator account by coordinating the
 * credential store with Cloud. Both paths read a store snapshot, call Cloud, check the returned
 * grant's binding, and commit the new credential through CommitAsync before publishing the grant.
 * If that save fails, CompensateLoginSaveFailureAsync handles it. A switch first commits a begin
 * marker, then completes or rejects it under the same operation id. Cloud outcomes become
 * UserAccountResult error codes marked retryable or non-retryable.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
    /// <summary>Revalidates the stored credential before contacting Cloud with the retained access grant.</summary>
    private async Task<UserAccountResult> AuthorizeOrganizationCoreAsync(Guid organizationId)
    {
        CloudAccessGrant? current;
        if (!TryGetCurrentGrant(out current)) return new UserAccountResult(false, Snapshot, "auth_required");
        // If the current grant is already scoped to the requested organization, this returns
        // success without calling Cloud or touching the store.
        if (current.Stored.Identity.OrganizationId == organizationId) return new UserAccountResult(true, Snapshot, null);
        CredentialStoreSnapshot stored = await ReadAsync().ConfigureAwait(false);
        StoredOperatorCredential previous = RequireCredential(stored);
        // The store must be Active and still hold the credential behind the in-memory grant, so
        // the switch cannot proceed against a credential that was replaced or logged out.
        if (stored.Disposition != CredentialStoreDisposition.Active || !SameBinding(current, previous)) return Fail(UserAccountStatus.NonRetryable, "auth_credential_binding_mismatch", previous);
        Guid operation = Guid.NewGuid();
        // The begin marker is committed before Cloud is contacted, so an interrupted switch stays
        // visible in the store. The returned snapshot is the base for the later complete or reject
        // commit.
        var pending = await CommitAsync(stored, operation, new CredentialStoreMutation(CredentialStoreMutationKind.BeginOrganizationSwitch, null, previous.CredentialId, null, organizationId)).ConfigureAwait(false);
        Fail(UserAccountStatus.Retryable, "auth_organization_switch_pending", previous);
        CloudAuthResult<CloudAccessGrant> result = await cloud.AuthorizeOrganizationAsync(current, organizationId).ConfigureAwait(false);
        if (result.Value is { } scoped) {
            RequireBinding(scoped.Stored);
            // A scoped grant counts only if it names the requested organization and the same user
            // and email, and carries a new session id. Any other result leaves the switch
            // uncertain.
            if (scoped.Stored.Identity.OrganizationId != organizationId || scoped.Stored.Identity.UserId != previous.UserId || scoped.Stored.Identity.Email != previous.Email || scoped.Stored.SessionId == previous.DeviceSessionId) return OrganizationSwitchUncertain(previous);
            // The complete mutation reuses the begin operation id, pairing it with the pending
            // marker.
            try { await CommitAsync(pending, Guid.NewGuid(), new CredentialStoreMutation(CredentialStoreMutationKind.CompleteOrganizationSwitch, operation, previous.CredentialId, Credential(scoped), null)).ConfigureAwait(false); }
            catch { return await CompensateLoginSaveFailureAsync(scoped, previous).ConfigureAwait(false); }
            // A grant that arrives with a disposition other than Accepted is saved but reported as
            // a retryable cleanup failure.
            return result.Disposition == CloudAuthDisposition.Accepted ? ObserveOrganizationSignIn(PublishGrant(scoped)) : Fail(UserAccountStatus.Retryable, "auth_organization_cleanup_failed", Credential(scoped));
        }
        // Known Cloud reasons map to account codes. An unmapped reason with an Unavailable
        // disposition becomes a switch-unavailable code, and anything else stays null and falls
        // through to the uncertain path.
        string? reason = result.Reason switch {
            "cloud_auth_request_rejected" => "auth_organization_request_invalid",
            "cloud_auth_credential_rejected" => "auth_access_rejected",
            "cloud_organization_not_permitted" => "auth_organization_not_permitted",
            "cloud_organization_switch_unsupported" => "auth_organization_switch_unsupported",
            "cloud_auth_rate_limited" => "auth_rate_limited",
            _ => null
        } ?? (result.Disposition == CloudAuthDisposition.Unavailable ? "auth_organization_switch_unavailable" : null);
        if (reason is not null && result.Disposition is CloudAuthDisposition.Rejected or CloudAuthDisposition.Unavailable) {
            string cause = Cause(result.Disposition, result.Reason);
            await CommitAsync(pending, Guid.NewGuid(), new CredentialStoreMutation(CredentialStoreMutationKind.RejectOrganizationSwitch, operation, previous.CredentialId, null, null)).ConfigureAwait(false);
            // A rejected credential is non-retryable. Other refusals republish the unchanged
            // current grant with the failure code attached.
            if (reason == "auth_access_rejected") return Fail(UserAccountStatus.NonRetryable, reason, previous, cause);
            return PublishGrant(current, cause) with { Success = false, ErrorMessage = reason };
        }
        // Outcomes such as InvalidPayload or Uncertain leave the begin marker in place.
        return OrganizationSwitchUncertain(previous, Cause(result.Disposition, result.Reason));
    }

    private async Task<UserAccountResult> LoginCoreAsync(string email, string password, string? deviceName)
    {
        CredentialStoreSnapshot stored = await ReadAsync().ConfigureAwait(false);
        if (stored.Credential is not null) RequireCredential(stored);
        // A pending logout is finished first and the store is re-read, so the later commit uses a
        // fresh snapshot.
        if (stored.Disposition == CredentialStoreDisposition.LogoutPending)
        {
            await FinishSignOutAsync(stored, null).ConfigureAwait(false);
            stored = await ReadAsync().ConfigureAwait(false);
        }
        // Login is refused while any grant is held, including one restored by the re-read.
        if (TryGetCurrentGrant(out _)) return new UserAccountResult(false, Snapshot, "auth_already_signed_in");
        CloudAuthResult<CloudAccessGrant> result;
        // A CloudAuthException means Cloud rejected the request shape, so it is reported as
        // non-retryable.
        try { result = await cloud.LoginAsync(email, password, deviceName, default).ConfigureAwait(false); }
        catch (CloudAuthException) { return Fail(UserAccountStatus.NonRetryable, "auth_login_request_invalid", stored.Credential); }
        if (result.Value is { } grant)
        {
            RequireBinding(grant.Stored);
            var credential = Credential(grant);
            // When a credential is already stored, its id goes into the replace mutation alongside
            // the new credential.
            var mutation = stored.Credential is null
                ? new CredentialStoreMutation(CredentialStoreMutationKind.Replace, Credential: credential)
                : new CredentialStoreMutation(CredentialStoreMutationKind.Replace, null, stored.Credential.CredentialId, credential, null);
            Guid operation = Guid.NewGuid();
            try { await CommitAsync(stored, operation, mutation).ConfigureAwait(false); }
            catch { return await CompensateLoginSaveFailureAsync(grant, stored.Credential).ConfigureAwait(false); }
            return result.Disposition == CloudAuthDisposition.Accepted ? ObserveOrganizationSignIn(PublishGrant(grant)) : Fail(UserAccountStatus.Retryable, "auth_login_cleanup_failed", credential);
        }
        string code = result.Disposition switch
        {
            CloudAuthDisposition.MfaRequired => "auth_mfa_required",
            CloudAuthDisposition.Rejected => "auth_login_rejected",
            CloudAuthDisposition.InvalidPayload => "auth_login_invalid_response",
            CloudAuthDisposition.Uncertain => "auth_login_uncertain",
            _ => result.Reason == "cloud_auth_rate_limited" ? "auth_rate_limited" : "auth_cloud_unavailable"
        };
        RuntimeTrace.Write($"login refused: cloud {result.Disposition} {result.Reason ?? "-"} -> {code}");
        // Only MfaRequired and Rejected are non-retryable. For example, Unavailable with a
        // rate-limit reason yields the auth_rate_limited code as retryable.
        return Fail(result.Disposition is CloudAuthDisposition.MfaRequired or CloudAuthDisposition.Rejected ? UserAccountStatus.NonRetryable : UserAccountStatus.Retryable, code, stored.Credential);
    }
}
