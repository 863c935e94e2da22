using System.Security.Cryptography;
using System.Text;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState
{
    /// <summary>
    /// The driver-usage store of this cloud origin, opened once and kept; null when usage is not
    /// reported, no cloud origin is configured, or the host is stopping or released it.
    /// </summary>
    private async Task<DriverUsageStore?> OpenDriverUsageStoreAsync(CancellationToken token)
    {
        // The semaphore serialises opens so two callers never each open a store for one path;
        // the release path takes it too before it disposes the store.
        await driverUsageOpen.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (driverUsageGate)
            {
                if (driverUsageStore is { } open) return open;
                if (driverUsageReleased || !reportDriverUsage) return null;
            }
            string directory;
            lock (accountGate)
            {
                if (stopping || StartupConfiguration.CloudOrigin is not { } origin) return null;
                VerifyRoot();
                var parent = Path.Combine(root, "driver-usage");
                WorkingStoreFiles.CreateDirectory(parent);
                // Each cloud origin gets its own folder, named by the hex SHA-256 of its absolute
                // URI, so usage for different origins never mixes.
                directory = Path.Combine(parent, Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri))));
                WorkingStoreFiles.CreateDirectory(directory);
            }
            var identity = GetOrganizationInstallIdentity();
            if (identity is null) return null;
            var store = DriverUsageStore.Open(directory, new InstallIdentityDriverUsageSigner(identity));
            lock (driverUsageGate)
            {
                if (!driverUsageReleased)
                {
                    driverUsageStore = store;
                    return store;
                }
            }
            await store.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        finally
        {
            driverUsageOpen.Release();
        }
    }

    /// <summary>
    /// This node's identity as its store holds it now; fails unless it is available and still
    /// names the node this state opened with.
    /// </summary>
    private async Task<NodeIdentitySnapshot> NodeIdentityAsync(CancellationToken cancellationToken)
    {
        var store = nodeIdentity ?? throw new ObjectDisposedException(nameof(RuntimeProcessState));
        var identity = await store.ReadAsync(cancellationToken).ConfigureAwait(false);
        VerifyRoot();
        if (identity.Availability is not NodeIdentityAvailability.Available || identity.NodeId != NodeId)
            throw new IOException("runtime_node_identity_unavailable");
        return identity;
    }

    /// <summary>
    /// Registers this install's identity with the cloud for the signed-in organization. Callers
    /// that retry after a "not registered" answer pass revokeStaleCertificate, which the trace
    /// records; the registration itself is the same call.
    /// </summary>
    private async Task<InstallRegistrationResult> EnsureInstallRegisteredAsync(
        OperatorAccountOwner owner,
        Guid organizationId,
        CancellationToken token,
        bool revokeStaleCertificate = false)
    {
        LocalInstallIdentityStore? identity;
        try
        {
            identity = GetOrganizationInstallIdentity();
        }
        catch (Exception error) when (IsFileFailure(error) || error is ObjectDisposedException or CryptographicException)
        {
            return new InstallRegistrationResult(false, organizationId, "install_identity_unavailable");
        }
        if (identity is null)
            return new InstallRegistrationResult(false, organizationId, "install_identity_unavailable");
        var result = await owner.RegisterInstallAsync(identity.InstallId, identity.PublicKey, token)
            .ConfigureAwait(false);
        // A registration answered for another organization is not this one's.
        if (result.Registered && result.OrganizationId is { } registered && registered != organizationId)
            return new InstallRegistrationResult(false, organizationId, "auth_account_changed");
        RuntimeTrace.Write(result.Registered
            ? $"install registered organization {organizationId:D}{(revokeStaleCertificate ? " after refusal" : "")}"
            : $"install not registered organization {organizationId:D} reason {result.Reason ?? "-"}");
        return result;
    }
}
