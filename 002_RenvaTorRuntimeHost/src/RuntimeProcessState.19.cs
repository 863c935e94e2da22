using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    public async Task<(UserAccountResult Result, SimulationFormationSnapshot? Formation)>
        RunFormationOperationAsync(SimulationSessionCommand command, OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot accountSnapshot = owner.Snapshot;
        // An account must both operate locally and carry an authorized organization; otherwise
        // "auth_required" is returned with no formation.
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || !accountSnapshot.AuthorizedOrganizationId.HasValue)
        {
            return (new(false, accountSnapshot, "auth_required"), null);
        }

        SimulationFormationSnapshot? formation = null;
        // The snapshot read once above is passed along with the organization id, so the check and
        // the operation use the same account state.
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
                accountSnapshot.AuthorizedOrganizationId.Value,
                async _ =>
                {
                    // The lambda's return value is null and not the snapshot; the formation is
                    // handed out through this captured local instead.
                    formation = await simulationFormation.RunCommandAsync(command).ConfigureAwait(false);
                    return null;
                },
                cancellationToken, accountSnapshot)
            .ConfigureAwait(false);
        // If the organization operation never invokes the delegate, formation is still null here
        // while result reports the outcome.
        return (result, formation);
    }

    public async Task<(UserAccountResult Result, SimulationFreightSnapshot? Freight)>
        RunFreightOperationAsync(SimulationSessionCommand command, OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot accountSnapshot = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || !accountSnapshot.AuthorizedOrganizationId.HasValue)
        {
            return (new(false, accountSnapshot, "auth_required"), null);
        }

        // Same pattern as the formation operation: freight stays null unless the delegate runs.
        SimulationFreightSnapshot? freight = null;
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
                accountSnapshot.AuthorizedOrganizationId.Value,
                async _ =>
                {
                    freight = await simulationFreight.RunCommandAsync(command).ConfigureAwait(false);
                    return null;
                },
                cancellationToken, accountSnapshot)
            .ConfigureAwait(false);
        return (result, freight);
    }

    public async Task<(UserAccountResult Result, SimulationIndustrySnapshot? Industry)>
        RunIndustryOperationAsync(SimulationIndustryCommand command, OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot accountSnapshot = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || !accountSnapshot.AuthorizedOrganizationId.HasValue)
        {
            return (new(false, accountSnapshot, "auth_required"), null);
        }

        // Same pattern as the formation operation: industry stays null unless the delegate runs.
        SimulationIndustrySnapshot? industry = null;
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
                accountSnapshot.AuthorizedOrganizationId.Value,
                async _ =>
                {
                    industry = await simulationIndustry.RunCommandAsync(command).ConfigureAwait(false);
                    return null;
                },
                cancellationToken, accountSnapshot)
            .ConfigureAwait(false);
        return (result, industry);
    }

    public async Task<(UserAccountResult Result, SimulationInspectionSnapshot? Inspection)>
        RunInspectionOperationAsync(SimulationInspectionCommand command, OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot accountSnapshot = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || !accountSnapshot.AuthorizedOrganizationId.HasValue)
        {
            return (new(false, accountSnapshot, "auth_required"), null);
        }

        // Same pattern as the formation operation: inspection stays null unless the delegate runs.
        SimulationInspectionSnapshot? inspection = null;
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
                accountSnapshot.AuthorizedOrganizationId.Value,
                async _ =>
                {
                    inspection = await simulationInspection.RunCommandAsync(command).ConfigureAwait(false);
                    return null;
                },
                cancellationToken, accountSnapshot)
            .ConfigureAwait(false);
        return (result, inspection);
    }

    public async Task<(UserAccountResult Result, SimulationMechanicSnapshot? Mechanic)>
        RunMechanicOperationAsync(SimulationMechanicCommand command, OperatorAccountOwner owner,
            CancellationToken cancellationToken)
    {
        UserAccountSnapshot accountSnapshot = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || !accountSnapshot.AuthorizedOrganizationId.HasValue)
        {
            return (new(false, accountSnapshot, "auth_required"), null);
        }

        // Same pattern as the formation operation: mechanic stays null unless the delegate runs.
        SimulationMechanicSnapshot? mechanic = null;
        UserAccountResult result = await owner.RunOrganizationOperationAsync(
                accountSnapshot.AuthorizedOrganizationId.Value,
                async _ =>
                {
                    mechanic = await simulationMechanic.RunCommandAsync(command).ConfigureAwait(false);
                    return null;
                },
                cancellationToken, accountSnapshot)
            .ConfigureAwait(false);
        return (result, mechanic);
    }

    public async Task AcknowledgeRuntimeFeedbackAsync(ImmutableArray<long> sequences,
        CancellationToken cancellationToken)
    {
        // With no sequences there is nothing to queue, so the method returns before creating any
        // wait state.
        if (sequences.IsEmpty)
        {
            return;
        }

        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on
        // whichever thread completes this source, including the thread holding driverUsageGate
        // below.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = driverUsageStop.Token.Register(() =>
            completion.TrySetCanceled(driverUsageStop.Token));
        // This method's own code completes the source only through the stop registration or the
        // released check below; the enqueued delegate does not touch it.
        EnqueueDriverUsage(token => runtimeFeedbackQueue.AcknowledgeAsync(sequences, token));
        // Checking the released flag under the gate after enqueueing means a release that has
        // already happened still completes the wait.
        lock (driverUsageGate)
        {
            if (driverUsageReleased)
            {
                completion.TrySetResult();
            }
        }

        await completion.Task.ConfigureAwait(false);
    }
}
