/*
 * Runs physical-control requests, primes desktop train sync for a layout, and lazily opens the
 * shared install-milestone store. Control requests resolve a startup, decide whether the signed-in
 * account counts as an observer, dispatch by path, and project the returned snapshot for that
 * observer. Priming seeds the sync store, records the layout's graph, drops placements the graph
 * no longer holds, then requests a drain. The milestone store is cached under milestoneGate, and a
 * caller that loses a concurrent open disposes its own copy.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    private async Task<PhysicalControlResult> PhysicalControlCoreAsync(
        PhysicalControlRequest request,
        string path)
    {
        try
        {
            var startup = FindPhysicalControl(request);
            // A request that no longer matches a startup fails with a reason code rather than
            // throwing.
            if (startup is null) return new(false, null, "physical_startup_changed");
            var account = await ObserveInitializedAccountAsync().ConfigureAwait(false);
            // The observer is the account's user only when the account operates locally and is
            // authorized for the startup's organization; otherwise it is null.
            Guid? observer = account is not null && account.OperatesLocally()
                && account.AuthorizedOrganizationId == startup.Scope.OrganizationId
                    ? account.UserId
                    : null;
            // The read path returns the current snapshot unchanged, physical paths go to
            // ProcessControlAsync, and every other path is treated as a stop.
            var operation = path == "/api/v1/organization-files/physical-control/read"
                ? new PhysicalControlResult(true, startup.ControlSnapshot(), null)
                : TrainLapProtocol.IsPhysicalPath(path)
                    ? await startup.ProcessControlAsync(path, request, default).ConfigureAwait(false)
                    : await startup.StopControlAsync(request, path, observer,
                        null, true).ConfigureAwait(false);
            // Any returned snapshot is filtered for the restricted observer first, then for the
            // notification recipient; results without a snapshot pass through as they are.
            return operation.Control is { } operationSnapshot
                ? operation with {
                    Control = startup.ProjectNotificationRecipient(
                        startup.ProjectRestrictedObserver(operationSnapshot, observer), observer) }
                : operation;
        }
        catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
        {
            // Only file failures and argument errors become failed results; any other exception
            // propagates.
            return new PhysicalControlResult(false, null, PhysicalStartupReason(error.Message));
        }
    }


    private async Task PrimeDesktopTrainSyncAsync(
        LayoutRuntimeDefinition definition,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        var seed = DesktopTrainSyncCaptureBuilder.Seed(definition);
        var graph = DesktopTrainSyncGraph.From(definition);
        var store = await OpenDesktopTrainSyncStoreAsync(
            cancellationToken).ConfigureAwait(false);
        await store.PrimeAsync(organizationId, definition.LayoutId,
            seed.HighestDesktopRevision, seed.Trains, cancellationToken)
            .ConfigureAwait(false);
        // The graph is recorded under trainSyncGate only after the store has been primed.
        lock (trainSyncGate) trainSyncGraphs[definition.LayoutId] = graph;
        var reconciled = await store.ResolvePlacementsAsync(
            organizationId, definition.LayoutId, graph.Holds,
            cancellationToken).ConfigureAwait(false);
        // A nonzero count means placements were removed because the current graph's Holds no
        // longer includes them.
        if (reconciled != 0) RuntimeTrace.Write(
            $"desktop train sync dropped {reconciled} placement(s) the package for " +
            $"layout {definition.LayoutId:D} no longer holds");
        RequestDesktopTrainSyncDrain(organizationId);
    }


    private async Task<InstallMilestoneStore> OpenInstallMilestoneStoreAsync(
        CancellationToken token)
    {
        lock (milestoneGate)
        {
            // Once milestones are released with no open store, no new store may be opened.
            ObjectDisposedException.ThrowIf(
                milestonesReleased && milestoneStore is null, this);
            if (milestoneStore is { } open) return open;
        }
        string storeDirectory;
        lock (accountGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            VerifyRoot();
            var origin = StartupConfiguration.CloudOrigin
                ?? throw new InvalidOperationException("account_cloud_not_configured");
            var directory = Path.Combine(root, "install-milestones");
            WorkingStoreFiles.CreateDirectory(directory);
            // Each cloud origin gets its own directory, named by the hex SHA-256 of its absolute
            // URI.
            storeDirectory = Path.Combine(directory, Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri))));
            WorkingStoreFiles.CreateDirectory(storeDirectory);
        }
        // Opening and reading happen outside both locks, so two callers can each open a store
        // here.
        var store = InstallMilestoneStore.Open(storeDirectory);
        InstallMilestoneStore? raced;
        try
        {
            var known = await store.ReadKnownAsync(token).ConfigureAwait(false);
            lock (milestoneGate)
            {
                // A store already published by a concurrent caller is kept and this one is
                // disposed.
                raced = milestoneStore;
                if (raced is null)
                {
                    // Known milestones are loaded only by the caller whose store gets published.
                    foreach (var milestone in known) knownMilestones.Add(milestone);
                    milestoneStore = store;
                    return store;
                }
            }
        }
        catch (Exception)
        {
            // A store that fails while reading is disposed before the error is rethrown.
            await store.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await store.DisposeAsync().ConfigureAwait(false);
        return raced!;
    }
}
