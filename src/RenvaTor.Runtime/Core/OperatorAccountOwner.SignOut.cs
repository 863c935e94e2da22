/*
 * Signs out the stored operator credential. If nothing is stored or the store is already signed
 * out, it publishes a signed-out state. Otherwise it marks the account as SigningOut, records a
 * BeginLogout mutation if one is not already pending, and passes the snapshot and the current
 * grant on to FinishSignOutAsync.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Core;

internal sealed partial class OperatorAccountOwner
{
    private async Task<UserAccountResult> SignOutCoreAsync()
    {
        CredentialStoreSnapshot snapshot = await ReadAsync().ConfigureAwait(false);
        if (snapshot.Disposition is CredentialStoreDisposition.Absent or CredentialStoreDisposition.SignedOut)
        {
            return Publish(new UserAccountSnapshot(UserAccountStatus.SignedOut, null, null, null, null, false));
        }

        StoredOperatorCredential signedOutCredential = RequireCredential(snapshot);
        // The result is ignored, so a null grant still lets sign-out continue.
        TryGetCurrentGrant(out CloudAccessGrant? grant);
        Fail(
            UserAccountStatus.SigningOut,
            "auth_signout_pending",
            signedOutCredential);
        // A snapshot already in LogoutPending is reused, so a repeated call does not commit
        // BeginLogout twice.
        if (snapshot.Disposition != CredentialStoreDisposition.LogoutPending)
        {
            // Each commit gets a new Guid, and the mutation names the credential that was just
            // read as the one it expects.
            snapshot = await CommitAsync(
                    snapshot,
                    Guid.NewGuid(),
                    new CredentialStoreMutation(
                        CredentialStoreMutationKind.BeginLogout,
                        ExpectedCredentialId: signedOutCredential.CredentialId))
                .ConfigureAwait(false);
        }

        return await FinishSignOutAsync(snapshot, grant).ConfigureAwait(false);
    }
}
