/*
 * Renews a stored cloud credential through store commits, forwards package-export and
 * demo-railroad requests using the captured grant, and restores an account from a resumed package
 * operator or from stored credentials. RefreshAsync commits a BeginRefresh mutation before calling
 * the cloud, then either saves the rotated grant, clears a rejected credential or abandons the
 * refresh, building each later commit on the snapshot the first one returned. The two request
 * methods capture the grant first and check StillCurrent afterwards, so an answer received after
 * the grant changed is discarded. The renewalAttempt counter is shared and only touched under
 * gate.
 */
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner : IDisposable, IAsyncDisposable
{
   private async Task<UserAccountResult> RefreshAsync(CredentialStoreSnapshot stored, CloudAccessGrant? retained)
   {
      var credential = RequireCredential(stored);

      if (retained is null) Fail(UserAccountStatus.ActionRequired, "auth_refresh_pending", credential, null);
      // This id owns the BeginRefresh commit and is handed to SaveRotationAsync or to the
      // ClearRejected and AbandonRefresh mutations.
      var replacementId = Guid.NewGuid();
      var committed = await CommitAsync(stored, replacementId, new CredentialStoreMutation(
            CredentialStoreMutationKind.BeginRefresh,
            null, credential.CredentialId, null, null)).ConfigureAwait(false);

      var outcome = await cloud.RefreshAsync(Binding(credential)).ConfigureAwait(false);
      var cause = Cause(outcome.Disposition, outcome.Reason);
      var grant = outcome.Value;
      if (grant is not null)
      {
         // The rotated grant is persisted even when the disposition is not Observed, so a returned
         // grant is never lost.
         await SaveRotationAsync(committed, credential, replacementId, grant).ConfigureAwait(false);
         if (outcome.Disposition != CloudAuthDisposition.Observed)
            return Fail(UserAccountStatus.ActionRequired, "auth_refresh_cleanup_failed", credential, cause);
         // A completed renewal resets the retry counter to zero.
         lock (gate) renewalAttempt = 0;
         return PublishGrant(grant, cause);
      }

      // Only this exact reason clears the stored credential; other rejections reach the final
      // return as auth_refresh_uncertain.
      if (outcome.Disposition == CloudAuthDisposition.Rejected &&
          outcome.Reason == "cloud_auth_credential_rejected")
      {
         var repairOwnerId = Guid.NewGuid();
         await CommitAsync(committed, repairOwnerId, new CredentialStoreMutation(
               CredentialStoreMutationKind.ClearRejected,
               replacementId, credential.CredentialId, null, null)).ConfigureAwait(false);
         // A detail of refresh_reuse_detected is reported as a revoked session rather than a plain
         // rejection.
         var reason = outcome.Detail == "refresh_reuse_detected"
            ? "auth_session_revoked" : "auth_refresh_rejected";
         // No credential is passed because the store mutation just cleared it.
         return Fail(UserAccountStatus.SignInRequired, reason, null, cause);
      }

      if (outcome.Disposition == CloudAuthDisposition.Unavailable)
      {
         var continuationOwnerId = Guid.NewGuid();
         await CommitAsync(committed, continuationOwnerId, new CredentialStoreMutation(
               CredentialStoreMutationKind.AbandonRefresh,
               replacementId, credential.CredentialId, null, null)).ConfigureAwait(false);
         // The counter increases but stops at MaximumRenewalAttempt; with a maximum of 3 it goes
         // 0, 1, 2, 3 and then stays at 3.
         lock (gate) renewalAttempt = renewalAttempt < MaximumRenewalAttempt ? renewalAttempt + 1 : renewalAttempt;
         // While the previous grant is still current, the user stays signed in on it, but the
         // result is marked unsuccessful with auth_cloud_unavailable.
         if (retained is not null && IsCurrent(retained))
         {
            var deferred = PublishGrant(retained, cause);
            RuntimeTrace.Write($"account renewal deferred: {cause}; the device session and sign-in are retained");
            return deferred with { Success = false, ErrorMessage = "auth_cloud_unavailable" };
         }
         return Fail(UserAccountStatus.ActionRequired, "auth_cloud_unavailable", credential, cause);
      }

      return Fail(UserAccountStatus.SignInRequired,
         outcome.Disposition == CloudAuthDisposition.InvalidPayload ? "auth_refresh_invalid_response" : "auth_refresh_uncertain",
         credential, cause);
   }

   public async Task<PackageExportAnswer> RequestPackageExportAsync(
      Guid layoutId, Guid installId, CancellationToken cancellationToken)
   {
      cancellationToken.ThrowIfCancellationRequested();
      // Without a grant the answer carries auth_required and sets its final flag.
      if (!TryCaptureGrant(out var grant, out var accountId))
         return new PackageExportAnswer(false, null, 0, "auth_required", null, false, true);
      
      CloudAuthResult<CloudPackageExportOutcome> outcome;
      try { outcome = await cloud.RequestPackageExportAsync(grant, layoutId, installId, cancellationToken).ConfigureAwait(false); }
      catch (CloudAuthException) { return new PackageExportAnswer(false, null, 0, null, null, false, false); }
      catch (ObjectDisposedException) { return new PackageExportAnswer(false, null, 0, null, null, false, false); }
      // If the account changed during the call, the outcome is dropped and a generic failure is
      // returned.
      if (!StillCurrent(grant)) return new PackageExportAnswer(false, null, 0, null, null, false, false);
      var value = outcome.Value;
      // Known rejection reasons prefer the server's reason code and message, falling back to
      // authority_required or request_invalid; a job id counts as success only with an Observed
      // disposition.
      return outcome.Reason switch
      {
         "cloud_package_export_unsupported" => new PackageExportAnswer(false, null, 0, null, null, true, false),
         "cloud_auth_credential_rejected" or "cloud_package_export_not_permitted" => new PackageExportAnswer(
            false, null, 0, value?.ReasonCode ?? "authority_required", value?.OperatorMessage, false, true),
         "cloud_package_export_rejected" or "cloud_package_layout_not_found" => new PackageExportAnswer(
            false, null, 0, value?.ReasonCode ?? "request_invalid", value?.OperatorMessage, false, true),
         _ when outcome.Disposition == CloudAuthDisposition.Observed && value?.JobId is { } jobId =>
            new PackageExportAnswer(true, jobId, value.RetryAfterSeconds, null, null, false, false),
         _ => new PackageExportAnswer(false, null, 0, null, null, false, false),
      };
   }

   public async Task<DemoRailroadAnswer> SeedDemoRailroadAsync(bool reset, CancellationToken cancellationToken)
   {
      cancellationToken.ThrowIfCancellationRequested();
      // accountId is passed in every answer, including failures.
      if (!TryCaptureGrant(out var grant, out var accountId))
         return new DemoRailroadAnswer(false, accountId, null, null, "auth_required", null);
      CloudAuthResult<CloudDemoRailroad> outcome;
      try
      {
         outcome = await cloud.SeedDemoRailroadAsync(grant, reset, cancellationToken).ConfigureAwait(false);
      }
      catch (CloudAuthException error)
      {
         return new DemoRailroadAnswer(false, accountId, null, null, Reason(error.Reason), null);
      }
      catch (ObjectDisposedException)
      {
         // A disposed cloud client is reported as auth_account_stopped.
         return new DemoRailroadAnswer(false, accountId, null, null, "auth_account_stopped", null);
      }

      if (!StillCurrent(grant))
         return new DemoRailroadAnswer(false, accountId, null, null, "auth_account_changed", null);
      if (outcome.Disposition == CloudAuthDisposition.Observed &&
         outcome.Value is { Success: true } observed)
      {
         return new DemoRailroadAnswer(true, accountId, observed.Outcome, observed.LayoutId, null, null);
      }
      // A server-side rejection that carries a code passes that code, layout id and operator
      // message through unchanged.
      if (outcome.Value is { Success: false } rejected && rejected.Reason is { } code)
         return new DemoRailroadAnswer(false, accountId, null, rejected.LayoutId, code, rejected.OperatorMessage);
      // These two reasons are kept verbatim; all others are mapped through Reason.
      var reason = outcome.Reason is "demo_railroad_unsupported" or "demo_railroad_uncertain"
         ? outcome.Reason : Reason(outcome.Reason);
      return new DemoRailroadAnswer(false, accountId, null, null, reason, null);
   }

   private async Task<UserAccountResult> RestoreCoreAsync(Func<Task<PackageOperatorAdmission>>? resumePackage)
   {
      // A package resume runs only while the account is not already SignedIn.
      var resumed = resumePackage is not null && Snapshot.Status != UserAccountStatus.SignedIn
         ? await resumePackage().ConfigureAwait(false) : null;
      var identity = resumed?.Identity;
      // A resumed package identity takes precedence over stored credentials.
      if (identity is not null) return PublishPackageOperator(identity);
      var current = await RestoreCredentialAsync().ConfigureAwait(false);
      var refusal = resumed?.Refusal;
      // A package refusal is surfaced only when credential restore also ended SignedOut; otherwise
      // the credential result is returned as is.
      return refusal is not null && current.Account.Status == UserAccountStatus.SignedOut
         ? Publish(new(UserAccountStatus.SignedOut, null, null, null, refusal, false), null, null) with { Success = false, ErrorMessage = refusal }
         : current;
   }
}
