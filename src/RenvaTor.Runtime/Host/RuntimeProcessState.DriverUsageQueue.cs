/*
 * Runs driver-usage store work one item at a time on a shared task chain. A timer flushes on a
 * fixed interval and sometimes asks for a drain for the signed-in organization. Sendable records
 * are gathered into batches for a return. Each item chains onto driverUsageWork, and failures go
 * to NoteDriverUsageFailure instead of being rethrown, so a failed item does not stop later ones.
 * Two static helpers filter block stop geometry rows and map edges to their wire form.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{

    private void EnqueueDriverUsageWork(Func<CancellationToken, Task> work, CancellationToken token)
    {
        // Each item continues from the previous task whatever its outcome. Unwrap makes
        // driverUsageWork finish only when the inner async work ends, so the next item waits for
        // it.
        driverUsageWork = driverUsageWork.ContinueWith(async _ =>
        {
            // Skips work whose caller cancelled while it waited in the queue.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Cancellation is ignored only when the caller's token or driverUsageSendStop is
            // cancelled. Any other exception, including an unrelated OperationCanceledException,
            // is recorded and not rethrown.
            try
            {
                await work(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || driverUsageSendStop.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                NoteDriverUsageFailure("driver_usage_write_failed", exception);
            }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    private void StartDriverUsageTimer(CancellationToken token)
    {
        driverUsageTimer = Task.Run(async () =>
        {
            // Counts flush ticks since the last drain request. For example, with a 15 s flush and
            // a 60 s send interval, every fourth tick requests a drain.
            TimeSpan sinceSend = TimeSpan.Zero;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(DriverUsageFlushEvery, TimeProvider.System, token).ConfigureAwait(false);
                    await FlushDriverUsageAsync(false).ConfigureAwait(false);
                    sinceSend += DriverUsageFlushEvery;
                    if (sinceSend < DriverUsageSendEvery)
                    {
                        continue;
                    }

                    // The counter resets even when nobody is signed in, so the next attempt waits
                    // a full send interval.
                    sinceSend = TimeSpan.Zero;
                    Guid? organizationId = await ObserveSignedInOrganizationAsync().ConfigureAwait(false);
                    if (organizationId is not null)
                    {
                        Guid organization = organizationId.GetValueOrDefault();
                        RequestDriverUsageDrain(organization);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                NoteDriverUsageFailure("driver_usage_timer_failed", exception);
            }
        }, CancellationToken.None);
    }

    private Task<DriverUsageForReturn> ReadDriverUsageForReturnAsync(Guid organizationId, CancellationToken token)
    {
        TaskCompletionSource<DriverUsageForReturn> completion = new();
        // A cancelled token resolves the caller with None, even if the queued work is skipped and
        // never runs.
        token.Register(() => completion.TrySetResult(DriverUsageForReturn.None));
        EnqueueDriverUsageWork(async worker =>
        {
            const int batchSize = 1500;
            try
            {
                DriverUsageStore? store = await OpenDriverUsageStoreAsync(worker).ConfigureAwait(false);
                if (store is null)
                {
                    completion.TrySetResult(DriverUsageForReturn.None);
                    return;
                }

                // Reads every sendable record for the organization, since int.MaxValue sets no
                // practical limit.
                ImmutableArray<DriverUsageRecord> records = await store.ReadSendableAsync(organizationId, int.MaxValue, true, true, worker).ConfigureAwait(false);
                ImmutableArray<OrganizationReturnUsageBatch>.Builder batches = ImmutableArray.CreateBuilder<OrganizationReturnUsageBatch>();
                // Splits records into chunks of 1500; 3200 records give chunks of 1500, 1500 and
                // 200. Each chunk is stamped with its latest PeriodEndUtc, falling back to
                // EffectiveAtUtc and then MinValue.
                for (int offset = 0; offset < records.Length; offset += batchSize)
                {
                    DriverUsageRecord[] batch = records.Skip(offset).Take(batchSize).ToArray();
                    batches.Add(new OrganizationReturnUsageBatch(
                        DriverUsageBatch.Build(store, batch, false),
                        batch.Max(record => record.PeriodEndUtc ?? record.EffectiveAtUtc ?? DateTimeOffset.MinValue)));
                }

                // Returns the batches, every record's Sequence and the total count. No records
                // gives no batches and a count of zero.
                completion.TrySetResult(new DriverUsageForReturn(
                    batches.ToImmutable(),
                    ImmutableCollectionsMarshal.AsImmutableArray(records.Select(record => record.Sequence).ToArray()),
                    records.Length));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Other failures resolve the caller with None. An OperationCanceledException
                // bypasses this handler and reaches the queue's own handler.
                NoteDriverUsageFailure("driver_usage_return_failed", exception);
                completion.TrySetResult(DriverUsageForReturn.None);
            }
        }, token);
        return completion.Task;
    }

    /// <summary>
    /// The first array holds blocks whose name or id text contains the filter, ignoring case, or
    /// all blocks if the filter is empty. The second holds blocks with the given id, and the third
    /// holds bindings whose edit targets that id.
    /// </summary>
    private static (OrganizationBlockStopGeometryBlock[] Blocks, OrganizationBlockStopGeometryBlock[] Selected, OrganizationBlockStopGeometryBinding[] Bindings) SelectBlockStopGeometry(
        IEnumerable<OrganizationBlockStopGeometryBlock> blocks,
        IEnumerable<OrganizationBlockStopGeometryBinding> bindings,
        Guid id,
        ReadBlockStopGeometryRequest request)
    {
        return (
            blocks.Where(row =>
                    string.IsNullOrEmpty(request.Filter)
                    || row.Name.Contains(request.Filter, StringComparison.OrdinalIgnoreCase)
                    || row.BlockId.ToString().Contains(request.Filter, StringComparison.OrdinalIgnoreCase))
                .ToArray(),
            blocks.Where(row => row.BlockId == id).ToArray(),
            bindings.Where(row => row.Edit.BlockId == id).ToArray());
    }

    /// <summary>
    /// Direction is set only for edges with an End. It is looked up by EdgeId and is null when
    /// absent.
    /// </summary>
    private static BlockStopGeometryEdge[] ToWire(IEnumerable<OrganizationBlockStopGeometryEdge> edges, Dictionary<Guid, string> directions)
    {
        return edges.Select(row =>
            new BlockStopGeometryEdge(row.EdgeId, row.SourceNodeId, row.SourceName, row.TargetNodeId, row.TargetName, row.LengthMm, row.AlongEdge, row.IsBidirectional, row.Reason)
            {
                End = row.End,
                Direction = row.End is null ? null : directions.GetValueOrDefault(row.EdgeId)
            }).ToArray();
    }
}
