using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Reports health and checks that the stored node identity matches this node. Storage failures
    /// of the three caught kinds come out as RuntimeStorageUnavailableException.
    /// </summary>
    public async Task<RuntimeHealth> SnapshotAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // Checked before the identity read and again after it, because the await can take long
            // enough for the root to change.
            VerifyRoot();
            if (!stopping)
            {
                NodeIdentitySnapshot? identity = null;
                try
                {
                    // A read that fails while stopping leaves identity null, and the stopping
                    // check below then lets that pass.
                    identity = await nodeIdentity
                        .ReadAsync(cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (ObjectDisposedException) when (stopping)
                {
                    // Shutdown can dispose the store from another
                    // thread after our `stopping` check. Only that
                    // window is swallowed; on a live process
                    // (`stopping` false) the failure still propagates,
                    // so it is never reported as a healthy identity.
                }
                VerifyRoot();
                // While stopping, a missing or mismatched identity is accepted and the status is
                // "stopping". Otherwise it fails the health check.
                if (!stopping &&
                    (identity is null ||
                     identity.Availability is not
                         NodeIdentityAvailability.Available ||
                     identity.NodeId != NodeId))
                {
                    throw new IOException(
                        "runtime_node_identity_unavailable");
                }
            }
            return new RuntimeHealth(
                stopping ? "stopping" : "ok",
                Version,
                "unknown",
                "inactive",
                string.Empty,
                "RenvaTorDesktop",
                InstanceId,
                authority.Snapshot.Active);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidDataException)
        {
            // Callers see one storage-unavailable error whether the cause was I/O, access rights
            // or bad data.
            throw new RuntimeStorageUnavailableException(exception);
        }
    }


    // Same organization-operation gate as track work.
}
