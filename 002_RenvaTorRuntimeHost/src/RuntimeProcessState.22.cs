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

    /// <summary>
    /// Runs track work only for a local account with an authorized organization. Any other account
    /// gets "auth_required" with no snapshot, and nothing runs.
    /// </summary>
    public async Task<(UserAccountResult Result, SimulationTrackWorkSnapshot? TrackWork)>
        ExecuteUserAccountTrackWorkAsync(
            SimulationTrackWorkCommand command,
            OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot current = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(current) ||
            current.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(
                Success: false,
                Account: current,
                ErrorMessage: "auth_required"), TrackWork: null);
        }

        SimulationTrackWorkSnapshot? trackWork = null;
        UserAccountResult result =
            await owner.RunOrganizationOperationAsync(
                    organizationId,
                    innerAccount =>
                    {
                        // The reservation runs this delegate later. It uses no generation
                        // expectation and the caller's cancellation token.
                        Task<string> Track(
                            SimulationTrackWorkCommand nestedCommand) =>
                            owner.SimulationTrackWorkAsync(
                                nestedCommand,
                                expectedTrackGroupGeneration: null,
                                cancellationToken);
                        // The reservation must complete inside the current organization operation.
                        // A non-null waiting task means another holder owns the slot, and waiting
                        // here is rejected rather than attempted.
                        Task<string>? waiting =
                            coordination
                                .TryReserveTrackWorkInCurrentOperation(
                                    innerAccount,
                                    command,
                                    Track,
                                    out Task<string>? reserved);
                        if (waiting is not null)
                        {
                            throw new InvalidOperationException(
                                "track_work_wait_inside_organization_operation");
                        }

                        // No waiting task and no reservation are both treated as an error, so the
                        // delegate never returns null.
                        return reserved ??
                            throw new InvalidOperationException(
                                "track_work_reservation_missing");
                    },
                    cancellationToken,
                    current,
                    null)
                .ConfigureAwait(false);
        return (result, trackWork);
    }

    // Same organization-operation gate as track work.
    public async Task<(
        UserAccountResult Result,
        SimulationUsageSnapshot? Usage)>
        ExecuteUserAccountUsageAsync(
            SimulationUsageCommand command,
            OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        // Uses the same auth gate as track work: the account must be local and have an authorized
        // organization.
        UserAccountSnapshot current = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(current) ||
            current.AuthorizedOrganizationId is not { } organizationId)
        {
            return (new UserAccountResult(
                Success: false,
                Account: current,
                ErrorMessage: "auth_required"), Usage: null);
        }

        SimulationUsageSnapshot? usage = null;
        UserAccountResult result =
            await owner.RunOrganizationOperationAsync(
                    organizationId,
                    innerAccount =>
                    {
                        Task<string> Track(
                            SimulationUsageCommand nestedCommand) =>
                            owner.SimulationUsageAsync(
                                nestedCommand,
                                cancellationToken);
                        // As with track work, waiting for a reservation inside the organization
                        // operation is refused.
                        Task<string>? waiting =
                            coordination.TryReserveUsageInCurrentOperation(
                                innerAccount,
                                command,
                                Track,
                                out Task<string>? reserved);
                        if (waiting is not null)
                        {
                            throw new InvalidOperationException(
                                "usage_wait_inside_organization_operation");
                        }
                        return reserved ?? throw new InvalidOperationException(
                            "usage_reservation_missing");
                    },
                    cancellationToken,
                    current,
                    null)
                .ConfigureAwait(false);
        return (result, usage);
    }
}
