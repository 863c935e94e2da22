/*
 * Reads and saves an organization's industry spots, keeps a durable queue of install milestones
 * and sends them to the cloud, and reads interlocking route definitions. Industry spot reads and
 * saves share one path. That path checks the signed-in account before the organization operation
 * runs and checks it again after. Milestone recording, draining, click settling and release are
 * chained onto the single milestoneWork task under milestoneGate, so they run one at a time and in
 * order. The milestone store is opened under the milestoneOpen semaphore. On release, new work is
 * refused, queued work is cancelled and awaited, and then the store is disposed.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// One path serves both reads and saves: a null write means a read. Every failure returns an
    /// error code together with the account snapshot current at that moment.
    /// </summary>
    private async Task<IndustrySpotsResult> IndustrySpotsAsync(
        OperatorAccountOwner owner,
        ReadIndustrySpotsRequest request,
        SaveIndustrySpotRequest? write,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        // The snapshot is taken once, so all checks before the operation judge the same account.
        var captured = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(captured) ||
            captured.AuthorizedOrganizationId is not { } org || captured.UserId is not { } operatorId ||
            operatorId == Guid.Empty)
        {
            return new(false, captured, OrganizationFilesSnapshot.Empty, null, "auth_required");
        }
        // A request made under an account that is no longer current is refused rather than run as
        // the new account.
        if (captured != requestAccount)
        {
            return new(false, captured, OrganizationFilesSnapshot.Empty, null, "auth_account_changed");
        }
        // Package operators may read spots but never save them.
        if (write is not null && UserAccountOperating.IsPackageOperator(captured))
        {
            return new(false, captured, OrganizationFilesSnapshot.Empty, null, "package_layout_read_only");
        }
        // This is set inside the operation lambda and is returned only when the operation reports
        // success.
        IndustrySpotsSnapshot? catalog = null;
        // The lambda returns null when it succeeds and an error code otherwise.
        var result = await owner.RunOrganizationOperationAsync(org, async _ =>
        {
            try
            {
                // Saves are refused while native file setup is blocked. Reads still go through.
                if (write is not null && NativeFileSetupBlocked) return "organization_session_active";
                OrganizationFileOwner? files;
                // The field is copied under accountGate, so a later swap of organizationFiles
                // cannot change the owner this operation uses.
                lock (accountGate) files = organizationFiles;
                // If files is null, the first comparison gives null != org, which is true, so the
                // method returns before files.Snapshot.MountId is touched.
                if (files?.Snapshot.OrganizationId != org || files.Snapshot.MountId != request.MountId)
                    return "organization_mount_changed";
                var capture = write is null
                    ? await files.ReadIndustrySpotsAsync(request.MountId, request.LayoutId, request.ExpectedCatalogRevision, request.ExpectedDefinitionRevision, default).ConfigureAwait(false)
                    : await files.SaveIndustrySpotAsync(request.MountId, request.LayoutId, request.ExpectedCatalogRevision, request.ExpectedDefinitionRevision, write.Spot, write.RemoveSpotId, operatorId, DateTimeOffset.UtcNow).ConfigureAwait(false);
                var data = capture.Catalog;
                // Writability is worked out after the read or save, so the snapshot shows the
                // state at the moment it was produced.
                var writable = !NativeFileSetupBlocked && !UserAccountOperating.IsPackageOperator(captured);
                catalog = new IndustrySpotsSnapshot(
                    capture.MountId, data.OrganizationId, data.LayoutId,
                    capture.CatalogRevision, data.DefinitionRevision,
                    capture.LayoutName, data.Sites, data.Spots, data.CarTypes,
                    writable, writable ? null : NativeFileSetupBlocked ? "organization_session_active" : "package_layout_read_only");
                return null;
            }
            catch (Exception failure) when (IsFileFailure(failure) || failure is ArgumentException)
            {
                // Messages that already carry the industry spot error prefix are passed through
                // unchanged. Every other file or argument failure is mapped by FileFailure.
                return failure.Message.StartsWith("organization_industry_spot", StringComparison.Ordinal)
                    ? failure.Message : FileFailure(failure);
            }
        }, token, captured).ConfigureAwait(false);
        // If the account changed while the operation ran, the outcome is dropped and the caller
        // gets auth_account_changed.
        var current = owner.Snapshot;
        if (current != result.Account) return new(false, current, OrganizationFilesSnapshot.Empty, null, "auth_account_changed");
        return new(result.Success, current, ObserveOrganizationFiles(current), result.Success ? catalog : null, result.ErrorMessage);
    }

    /// <summary>
    /// Test hook that replaces the milestone clock. A null clock throws instead of being stored.
    /// </summary>
    internal void UseMilestoneClockForTest(TimeProvider clock) => milestoneClock = clock ?? throw new ArgumentNullException(nameof(clock));

    internal Task InstallMilestonesSettledAsync()
    {
        // Returns the tail of the chain as it is now. Work enqueued after this call is not covered
        // by the returned task.
        lock (milestoneGate) return milestoneWork;
    }

    private DateTimeOffset MilestoneNow()
    {
        var utc = milestoneClock.GetUtcNow();
        // Truncates to whole milliseconds. For example, 12,345,678 ticks minus (12,345,678 %
        // 10,000 = 5,678) gives 12,340,000 ticks.
        return new(utc.UtcTicks - utc.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);
    }

    /// <summary>
    /// Returns true only when the milestone is newly queued in this process. Invalid input, a
    /// disabled feature, stopping, release, or a milestone already known all return false.
    /// </summary>
    internal bool RecordInstallMilestone(Guid organizationId, string milestone, Guid? layoutId)
    {
        if (!reportInstallMilestones || stopping || organizationId == Guid.Empty ||
            !InstallMilestoneProtocol.Valid(milestone, layoutId))
            return false;
        // The time is taken before queueing, so a long queue does not move the recorded moment.
        var occurred = MilestoneNow();
        lock (milestoneGate)
        {
            // knownMilestones drops duplicates per organization and milestone. A failed store
            // write removes the entry again so the milestone can be retried.
            if (milestonesReleased || !knownMilestones.Add((organizationId, milestone))) return false;
            Enqueue(token => RecordMilestoneCoreAsync(organizationId, milestone, occurred, layoutId, token));
            return true;
        }
    }

    internal void RequestInstallMilestoneDrain(Guid organizationId)
    {
        if (!reportInstallMilestones || stopping || organizationId == Guid.Empty) return;
        lock (milestoneGate)
        {
            // Only one drain per organization waits in the queue. The drain removes its entry as
            // it starts, so a request that arrives during a drain queues a fresh one.
            if (milestonesReleased || !milestoneDrainsQueued.Add(organizationId)) return;
            Enqueue(token => DrainMilestonesCoreAsync(organizationId, token));
        }
    }

    private void ObserveOrganizationSignedIn(Guid organizationId)
    {
        SignalClicksWanted();
        RequestDesktopTrainSyncDrain(organizationId);
        RequestDriverUsageDrain(organizationId);
        // When first_sign_in is rejected as already known, a drain still runs so that rows held
        // earlier are sent now that the organization is signed in.
        if (!RecordInstallMilestone(organizationId, "first_sign_in", null)) RequestInstallMilestoneDrain(organizationId);
        RequestNodeCapabilityReport();
    }

    /// <summary>
    /// Each work item is chained after the previous one, so items run strictly in enqueue order.
    /// The shown callers hold milestoneGate while calling, which keeps the read and write of
    /// milestoneWork consistent.
    /// </summary>
    private void Enqueue(Func<CancellationToken, Task> work)
    {
        // The stop token is captured when the item is queued. Cancelling milestoneStop therefore
        // makes every item still pending skip its work.
        var token = milestoneStop.Token;
        // ExecutionContext.SuppressFlow throws if flow is already suppressed, so that case chains
        // without calling it.
        if (ExecutionContext.IsFlowSuppressed())
        {
            milestoneWork = milestoneWork.ContinueWith(_ => RunMilestoneWorkAsync(work, token), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
            return;
        }
        // Suppressing flow keeps the caller's async-local state from being carried into background
        // milestone work.
        using var flow = ExecutionContext.SuppressFlow();
        milestoneWork = milestoneWork.ContinueWith(_ => RunMilestoneWorkAsync(work, token), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Swallows every failure after tracing it, so one failed item never faults milestoneWork and
    /// the items after it still run.
    /// </summary>
    private static async Task RunMilestoneWorkAsync(Func<CancellationToken, Task> work, CancellationToken token)
    {
        if (token.IsCancellationRequested) return;
        try { await work(token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception failure) { RuntimeTrace.Write("install milestone work failed: " + failure.GetType().Name + ": " + RuntimeTrace.Bounded(failure.Message)); }
    }

    internal async Task<ImmutableArray<InstallMilestoneRow>> ReadInstallMilestonesAsync(Guid organizationId)
    {
        if (!reportInstallMilestones) return ImmutableArray<InstallMilestoneRow>.Empty;
        // Waits for queued writes first, so the rows read include milestones recorded just before
        // the call.
        await InstallMilestonesSettledAsync().ConfigureAwait(false);
        return await (await OpenMilestoneStoreAsync(CancellationToken.None).ConfigureAwait(false)).ReadAllAsync(organizationId).ConfigureAwait(false);
    }

    /// <summary>
    /// The semaphore lets only one caller open the store at a time. ReleaseInstallMilestonesAsync
    /// takes the same semaphore before it detaches the store.
    /// </summary>
    private async Task<InstallMilestoneStore> OpenMilestoneStoreAsync(CancellationToken token)
    {
        await milestoneOpen.WaitAsync(token).ConfigureAwait(false);
        try { return await OpenInstallMilestoneStoreAsync(token).ConfigureAwait(false); }
        finally { milestoneOpen.Release(); }
    }

    private async Task RecordMilestoneCoreAsync(Guid organizationId, string milestone,
        DateTimeOffset occurredAtUtc, Guid? layoutId, CancellationToken token)
    {
        try
        {
            var store = await OpenMilestoneStoreAsync(token).ConfigureAwait(false);
            // A true result means the row was newly held. Only then are click waiters woken, for
            // milestones that count clicks.
            if (await store.RecordAsync(organizationId, milestone, occurredAtUtc, layoutId, token).ConfigureAwait(false))
            {
                RuntimeTrace.Write($"install milestone {milestone} held for organization {organizationId:D}");
                if (InstallMilestoneProtocol.CountsClicks(milestone)) SignalClicksWanted();
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or
            InvalidDataException or InvalidOperationException or SqliteException)
        {
            // Forgetting the milestone lets a later RecordInstallMilestone call queue it again.
            lock (milestoneGate) knownMilestones.Remove((organizationId, milestone));
            RuntimeTrace.Write($"install milestone {milestone} not held: {failure.GetType().Name}: {RuntimeTrace.Bounded(failure.Message)}");
            return;
        }
        // The drain runs even when RecordAsync returned false, so a row stored earlier but not yet
        // sent is still pushed.
        await DrainMilestonesCoreAsync(organizationId, token).ConfigureAwait(false);
    }

    private async Task DrainMilestonesCoreAsync(Guid organizationId, CancellationToken token)
    {
        lock (milestoneGate) milestoneDrainsQueued.Remove(organizationId);
        Task<OperatorAccountOwner>? loading;
        lock (accountGate) loading = account;
        // Only an account load that has already completed is used. The drain never waits for an
        // account that is still loading, and it gives up instead.
        if (loading is null || loading.Status != TaskStatus.RanToCompletion) return;
        var owner = await loading.ConfigureAwait(false);
        var signedIn = owner.Snapshot;
        // Rows are sent only while the account is signed in to this same organization.
        if (signedIn is not { Status: UserAccountStatus.SignedIn } ||
            signedIn.AuthorizedOrganizationId != organizationId) return;
        var store = await OpenMilestoneStoreAsync(token).ConfigureAwait(false);
        var registered = false;
        foreach (var row in await store.ReadWaitingAsync(organizationId, token).ConfigureAwait(false))
        {
            // While a head is collecting click counts, rows whose clicks are unsettled are
            // skipped. The later rows are still tried.
            if (!row.ClicksSettled && headCountsClicks)
            {
                RuntimeTrace.Write($"install milestone {row.Milestone} waiting for the head's click count, organization {organizationId:D}");
                continue;
            }
            var answer = await owner.RecordInstallMilestoneAsync(organizationId, row.Milestone,
                row.OccurredAtUtc, row.LayoutId, token, row.Clicks).ConfigureAwait(false);
            // Registration is attempted at most once per drain. If it succeeds, the same row is
            // retried. If it fails, the registration reason replaces the answer's reason.
            if (answer.Outcome == InstallMilestoneOutcome.Unregistered && !registered)
            {
                registered = true;
                var registration = await EnsureInstallRegisteredAsync(owner, organizationId, token, true).ConfigureAwait(false);
                if (registration.Registered)
                    answer = await owner.RecordInstallMilestoneAsync(organizationId, row.Milestone,
                        row.OccurredAtUtc, row.LayoutId, token, row.Clicks).ConfigureAwait(false);
                else answer = answer with { Reason = registration.Reason ?? answer.Reason };
            }
            // Recorded and AlreadyRecorded complete the row. Refused completes it with a bounded
            // reason. Any other outcome notes the reason and ends the whole drain, leaving the
            // remaining rows for a later drain.
            switch (answer.Outcome)
            {
                case InstallMilestoneOutcome.Recorded or InstallMilestoneOutcome.AlreadyRecorded:
                    await store.CompleteAsync(organizationId, row.Milestone, "recorded", null, token).ConfigureAwait(false);
                    RuntimeTrace.Write($"install milestone {row.Milestone} {(answer.Outcome == InstallMilestoneOutcome.Recorded ? "recorded" : "already recorded")} for organization {organizationId:D}" + (row.Clicks is { } recordedClicks ? $" with {recordedClicks} clicks" : ""));
                    break;
                case InstallMilestoneOutcome.Refused:
                    await store.CompleteAsync(organizationId, row.Milestone, "refused", Bound(answer.Reason ?? "milestone_invalid"), token).ConfigureAwait(false);
                    RuntimeTrace.Write($"install milestone {row.Milestone} refused for organization {organizationId:D}: {answer.Reason ?? "-"}");
                    break;
                default:
                    var reason = Bound(answer.Reason ?? "cloud_unavailable");
                    await store.NoteAsync(organizationId, row.Milestone, reason, token).ConfigureAwait(false);
                    RuntimeTrace.Write($"install milestone {row.Milestone} waiting for organization {organizationId:D}: {reason}");
                    return;
            }
        }
    }

    /// <summary>
    /// The pending source is swapped under the lock and completed outside it. Waiters holding the
    /// old task wake up, and later waiters pick up the fresh one.
    /// </summary>
    private void SignalClicksWanted()
    {
        TaskCompletionSource wake;
        lock (milestoneGate)
        {
            wake = clicksWantedChanged;
            // RunContinuationsAsynchronously keeps woken waiters from running inline on the thread
            // that signals.
            clicksWantedChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        wake.TrySetResult();
    }

    /// <summary>
    /// Returns as soon as a waiting row lacks a click count, or when the wait expires. Cancellation
    /// by the caller throws instead of returning.
    /// </summary>
    internal async Task<FirstRunClicksWanted> WaitForClicksWantedAsync(OperatorAccountOwner owner,
        TimeSpan wait, CancellationToken cancellationToken)
    {
        if (!reportInstallMilestones) return new(false, null, ImmutableArray<InstallMilestoneEntry>.Empty, ImmutableArray<string>.Empty, "install_milestones_off");
        // Setting this flag makes drains hold back rows whose clicks are not yet settled.
        headCountsClicks = true;
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bound.CancelAfter(wait);
        while (true)
        {
            Task changed;
            // The change task is taken before the rows are read, so a signal that arrives between
            // the read and the wait is not missed.
            lock (milestoneGate) changed = clicksWantedChanged.Task;
            Guid? organization = null;
            var rows = ImmutableArray<InstallMilestoneRow>.Empty;
            var signedIn = owner.Snapshot;
            if (signedIn is { Status: UserAccountStatus.SignedIn } &&
                signedIn.AuthorizedOrganizationId is { } signedInOrganization)
            {
                organization = signedInOrganization;
                rows = await (await OpenMilestoneStoreAsync(cancellationToken).ConfigureAwait(false)).ReadAllAsync(signedInOrganization, cancellationToken).ConfigureAwait(false);
            }
            var waiting = rows.Where(row => row.State == "waiting" && !row.ClicksSettled)
                .Select(row => row.Milestone).ToImmutableArray();
            // On timeout the current rows are returned even when none are waiting. The throw
            // happens only when the caller's own token is cancelled.
            if (waiting.Length > 0 || bound.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new(true, organization,
                    ImmutableCollectionsMarshal.AsImmutableArray(rows.OrderBy(row => InstallMilestoneProtocol.All.IndexOf(row.Milestone))
                        .Select(row => new InstallMilestoneEntry(row.Milestone, row.OccurredAtUtc, row.LayoutId, row.State, row.LastReason)).ToArray()),
                    waiting, null);
            }
            try { await changed.WaitAsync(bound.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
    }

    /// <summary>
    /// Accepts null or a count from 0 to 10,000. The result says whether the store applied the
    /// count to a row waiting for one.
    /// </summary>
    internal async Task<bool> SettleInstallMilestoneClicksAsync(Guid organizationId, string milestone,
        int? clicks, CancellationToken cancellationToken)
    {
        if (!reportInstallMilestones || stopping || organizationId == Guid.Empty ||
            !InstallMilestoneProtocol.CountsClicks(milestone) ||
            clicks is < 0 or > 10000)
            return false;
        // The queued item completes this source. The finally TrySetCanceled has no effect once a
        // result or exception has been set.
        var settled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (milestoneGate)
        {
            if (milestonesReleased) return false;
            Enqueue(async token =>
            {
                try
                {
                    var store = await OpenMilestoneStoreAsync(token).ConfigureAwait(false);
                    var applied = await store.SettleClicksAsync(organizationId, milestone, clicks, token).ConfigureAwait(false);
                    RuntimeTrace.Write(applied
                        ? $"install milestone {milestone} counted {(clicks is { } counted ? counted.ToString() + " clicks" : "no clicks")} for organization {organizationId:D}"
                        : $"install milestone {milestone} was not waiting for a click count, organization {organizationId:D}");
                    settled.TrySetResult(applied);
                    // A count that was applied may release a row that drains had been holding
                    // back, so a drain follows at once.
                    if (applied) await DrainMilestonesCoreAsync(organizationId, token).ConfigureAwait(false);
                }
                catch (Exception failure) { settled.TrySetException(failure); throw; }
                finally { settled.TrySetCanceled(); }
            });
        }
        // If stopping cancels the chain before this item runs, RunMilestoneWorkAsync skips it
        // entirely. This registration then cancels the source so the await below cannot hang.
        using var stopped = milestoneStop.Token.Register(() => settled.TrySetCanceled());
        return await settled.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The order matters. Release is marked first so nothing new is queued. Click waiters are woken
    /// and pending items cancelled. The chain is awaited. Only then is the store detached under the
    /// semaphore, so no open can be running, and it is disposed outside the lock.
    /// </summary>
    private async Task ReleaseInstallMilestonesAsync()
    {
        Task work;
        lock (milestoneGate)
        {
            milestonesReleased = true;
            work = milestoneWork;
        }
        SignalClicksWanted();
        milestoneStop.Cancel();
        // Failures while awaiting the chain are traced by type name only, and shutdown carries on
        // to dispose the store.
        try { await work.ConfigureAwait(false); }
        catch (Exception failure) { RuntimeTrace.Write("install milestone release failed: " + failure.GetType().Name); }
        await milestoneOpen.WaitAsync().ConfigureAwait(false);
        InstallMilestoneStore? store;
        try {
            lock (milestoneGate) { store = milestoneStore; milestoneStore = null; }
        }
        finally { milestoneOpen.Release(); }
        if (store is not null) await store.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A changed mount and a missing layout both report the same unavailable code. A revision
    /// mismatch reports a separate code.
    /// </summary>
    internal async Task<InterlockingRouteDefinitionResult> ReadInterlockingRouteDefinitionsAsync(
        InterlockingRouteDefinitionRequest request, CancellationToken cancellationToken)
    {
        OrganizationFileOwner? files;
        lock (accountGate) files = organizationFiles;
        if (files is null) return Unavailable("interlocking_route_definitions_unavailable");
        OrganizationRuntimeLayoutCapture capture;
        try
        {
            capture = await files.ReadRuntimeLayoutAsync(
                request.MountId, request.LayoutId, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException failure) when (failure.Message == "organization_mount_changed")
        {
            return Unavailable("interlocking_route_definitions_unavailable");
        }
        catch (InvalidDataException failure) when (failure.Message == "organization_layout_not_found")
        {
            return Unavailable("interlocking_route_definitions_unavailable");
        }
        // The caller's definition revision must equal the captured one exactly, or no projection
        // is returned.
        if (capture.DefinitionRevision != request.DefinitionRevision)
            return Unavailable("interlocking_route_definitions_revision_changed");
        return new(true, InterlockingRouteDefinitionProjection.Project(
            request.MountId, request.LayoutId, capture.DefinitionRevision,
            capture.Definition), null);
    }

    internal Task<LocomotiveSpeedProfilesResult> ReadLocomotiveSpeedProfilesAsync(
        OperatorAccountOwner owner, ReadLocomotiveSpeedProfilesRequest request,
        UserAccountSnapshot requestAccount, CancellationToken token)
    {
        // A read passes no save request, so the shared path only reads.
        return LocomotiveSpeedProfilesAsync(owner, request, null, null, requestAccount, token);
    }

    internal Task<LocomotiveSpeedProfilesResult> SaveLocomotiveSpeedProfileAsync(
        OperatorAccountOwner owner, SaveLocomotiveSpeedProfileRequest request,
        UserAccountSnapshot requestAccount, CancellationToken token)
    {
        // A save reuses the shared path. It builds a read request from the save's mount, expected
        // catalog revision and locomotive id, and passes the save request as the write.
        return LocomotiveSpeedProfilesAsync(owner, new(
            request.MountId, request.ExpectedCatalogRevision, request.LocomotiveId, 0, null),
            request, null, requestAccount, token);
    }
}
