/*
 * Records driver usage for this runtime and sends it on. Hardware seen on connections and
 * intervals closed by the recorder are put into a single chain of queued work, so store writes
 * never run at the same time. Drains read sendable records per organization and upload them in
 * batches through the signed-in account. Status and export read the same store, and release closes
 * the chain and then the store. AdmitEpisodeAsync separately chooses the episode context a layout
 * runs with, from the cloud catalog, the package or the saved state.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Core.DriverUsage;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>Counts the hardware this runtime adopted or opened, for the month's report.</summary>
    private void ObserveDriverUsageRuntime(HardwareRuntimeSnapshot? runtime)
    {
        // Nothing is recorded without a snapshot or once the runtime is stopping.
        if (runtime is null || stopping) return;
        var observed = new List<(string Connection, string Driver, string? Model, string? Interface)>();
        foreach (var connection in runtime.Connections)
        {
            // Connections whose driver type has no usage id are skipped entirely.
            var driver = DriverUsageDrivers.IdFor(connection.DriverType);
            if (driver is null) continue;
            var (model, iface) = DriverUsageHardware.Observed(connection);
            // A connection is recorded only when at least a model or an interface was seen on it.
            if (model is not null || iface is not null)
                observed.Add((connection.ConnectionId.ToString("D"), driver, model, iface));
        }
        if (observed.Count == 0) return;
        // The key is organization, connection, model and interface, so a connection that later
        // shows a different model is reported again.
        lock (driverUsageGate)
        {
            // A connection already on record reports nothing new.
            observed.RemoveAll(entry => driverUsageObserved.Contains(
                (runtime.OrganizationId, entry.Connection, entry.Model, entry.Interface)));
            if (observed.Count == 0) return;
            // Keys are added before the write is queued, so two calls racing on the same hardware
            // queue only one write.
            foreach (var entry in observed)
                driverUsageObserved.Add(
                    (runtime.OrganizationId, entry.Connection, entry.Model, entry.Interface));
        }
        // The time is taken now, not when the queued work runs, so a slow queue does not shift the
        // observation.
        var now = DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow());
        // Copied to locals so the queued closure keeps this snapshot's values.
        var organizationId = runtime.OrganizationId;
        var layoutId = runtime.LayoutId;
        EnqueueDriverUsage(async token =>
        {
            var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
            if (store is null) return;
            foreach (var entry in observed)
                await store.ObserveHardwareAsync(organizationId, layoutId, entry.Connection, entry.Driver,
                    entry.Model, entry.Interface, now, token).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Closes the sample being written and writes the intervals a finished buffer owes.
    /// Web requests call this before they read or answer, so a download already written to
    /// this moment reads exactly what the cabinet measured. The request waits only for
    /// records to reach the store, not for the cloud.
    /// </summary>
    internal Task FlushDriverUsageAsync(bool final = false)
    {
        DriverUsageRecorder? recorder;
        // The recorder is read under the gate, but Close runs outside it.
        lock (driverUsageGate) recorder = driverUsageRecorder;
        // With no recorder there is nothing to close, and callers still wait for work already
        // queued.
        if (recorder is null) return DriverUsageSettledAsync();
        ImmutableArray<DriverUsageInterval> closed;
        // A failing close sets the recording reason, so the status view shows recording_failed.
        try { closed = recorder.Close(final); }
        catch (Exception error) { NoteDriverUsageFailure("driver_usage_interval_failed", error); return DriverUsageSettledAsync(); }
        if (!closed.IsEmpty)
        {
            lock (driverUsageGate)
            {
                // Closed intervals wait in the held list until a store write succeeds.
                driverUsageHeld.AddRange(closed);
                // The oldest are dropped first: with a cap of 1000 and 1003 held, the first 3
                // appended are removed.
                if (driverUsageHeld.Count > MaximumHeldIntervals)
                {
                    // A store that has been away for two days is the outage this is for.
                    driverUsageHeld.RemoveRange(0, driverUsageHeld.Count - MaximumHeldIntervals);
                    // This reason stays until a full write of the held list succeeds and clears
                    // it.
                    driverUsageRecordingReason = "driver_usage_intervals_dropped";
                    RuntimeTrace.Write("driver usage intervals dropped: the store has not taken them for two days");
                }
            }
        }
        // Queued even when nothing closed, so intervals left by an earlier failed write are
        // retried.
        EnqueueDriverUsage(WriteHeldIntervalsAsync);
        // The returned task is the chain tail, which includes the write just queued.
        return DriverUsageSettledAsync();
    }

    private async Task WriteHeldIntervalsAsync(CancellationToken token)
    {
        DriverUsageInterval[] held;
        // The list is copied so store calls run outside the lock, and intervals added meanwhile
        // wait for the next write.
        lock (driverUsageGate) held = [.. driverUsageHeld];
        if (held.Length == 0) return;
        var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
        if (store is null) return;
        foreach (var interval in held)
        {
            await store.AppendUsageAsync(interval.OrganizationId, interval.DriverId,
                interval.PeriodStart, interval.PeriodEnd, interval.MinutesConnected,
                interval.ConnectCount, interval.ErrorCount,
                interval.Counters, token).ConfigureAwait(false);
            // Each interval leaves the list only after its own append, so if an append throws, the
            // rest stay held.
            lock (driverUsageGate) driverUsageHeld.Remove(interval);
        }
        // Cleared only after every copied interval was written.
        lock (driverUsageGate) driverUsageRecordingReason = null;
    }

    internal Task DriverUsageSettledAsync()
    {
        // Returns the tail at this moment, and work queued later is not part of it.
        lock (driverUsageGate) return driverUsageWork;
    }

    internal void RequestDriverUsageDrain(Guid organizationId)
    {
        // Drains need reporting on, a running runtime and a real organization id.
        if (!reportDriverUsage || stopping || organizationId == Guid.Empty) return;
        lock (driverUsageGate)
        {
            // The set holds organizations with a drain waiting, so repeated requests collapse into
            // one until that drain starts.
            if (driverUsageReleased || !driverUsageDrainsQueued.Add(organizationId)) return;
        }
        EnqueueDriverUsage(token => DrainDriverUsageCoreAsync(organizationId, token));
    }

    private void EnqueueDriverUsage(Func<CancellationToken, Task> work)
    {
        // Work receives the stop token, while the continuation itself is scheduled with no token,
        // so it always starts and each work item decides what to do on cancellation.
        var token = driverUsageStop.Token;
        lock (driverUsageGate)
        {
            // After release, new work is dropped without running.
            if (driverUsageReleased) return;
            // Hardware timestamps must not make this write part of the request that produced them.
            if (ExecutionContext.IsFlowSuppressed())
            {
                StartDriverUsageTimer();
                // ContinueWith runs whatever the previous task's outcome, and Unwrap makes the
                // tail finish only when the work's own task finishes.
                driverUsageWork = driverUsageWork.ContinueWith(
                    _ => work(token), CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default).Unwrap();
                return;
            }
            using (ExecutionContext.SuppressFlow())
            {
                StartDriverUsageTimer();
                driverUsageWork = driverUsageWork.ContinueWith(
                    _ => work(token), CancellationToken.None,
                    TaskContinuationOptions.DenyChildAttach,
                    TaskScheduler.Default).Unwrap();
            }
        }
    }

    private void StartDriverUsageTimer()
    {
        // The timer loop is started once, by the first queued work.
        if (driverUsageTimer is not null) return;
        var token = driverUsageStop.Token;
        // The timer loop must not capture the caller's execution context (its async locals would
        // live as long as the loop), so flow is suppressed around its start.
        if (ExecutionContext.IsFlowSuppressed())
        {
            // Flow is already suppressed here, and calling SuppressFlow again would throw.
            StartDriverUsageTimer(token);
            return;
        }
        using (ExecutionContext.SuppressFlow())
            StartDriverUsageTimer(token);
    }

    private async Task<Guid?> ObserveSignedInOrganizationAsync()
    {
        Task<OperatorAccountOwner>? current;
        lock (accountGate) current = account;
        // Only an account task that has already completed successfully counts, so this never waits
        // for sign-in.
        if (current is null || !current.IsCompletedSuccessfully) return null;
        var owner = await current.ConfigureAwait(false);
        var snapshot = owner.Snapshot;
        // An organization is returned only for an active account that has one authorized.
        return snapshot is not null && snapshot.Status == UserAccountStatus.Active
            && snapshot.AuthorizedOrganizationId is { } organization
                ? organization
                : null;
    }

    /// <summary>
    /// Whether a drain can find anything to send: an open store, or a store folder left by an
    /// earlier run. With neither, the drain opens nothing and creates no folder.
    /// </summary>
    private bool DriverUsageStoreMayHoldRecords()
    {
        // An open store is enough, and the folder check below is skipped.
        lock (driverUsageGate)
            if (driverUsageStore is not null) return true;
        // Reading stopping and the root under the account gate keeps the check consistent with
        // shutdown.
        lock (accountGate)
            return !stopping && Directory.Exists(Path.Combine(root, "driver-usage"));
    }

    /// <summary>
    /// The status view's recording word: off when this runtime does not report usage, failed
    /// when a recording reason is on record, recording otherwise.
    /// </summary>
    private string RecordingWord(string? recordingReason) =>
        !reportDriverUsage ? "recording_off"
        : recordingReason is null ? "recording"
        : "recording_failed";

    private void NoteDriverUsageFailure(string reason, Exception error)
    {
        // The reason is kept for the status view, and the trace keeps the exception type and a
        // bounded message.
        lock (driverUsageGate) driverUsageRecordingReason = reason;
        RuntimeTrace.Write($"driver usage {reason}: {error.GetType().Name}: {RuntimeTrace.Bounded(error.Message)}");
    }

    private async Task DrainDriverUsageCoreAsync(Guid organizationId, CancellationToken worker)
    {
        // Removed first so a request arriving while this drain runs queues another.
        lock (driverUsageGate) driverUsageDrainsQueued.Remove(organizationId);
        // Held intervals reach the store before sendable records are read, so the batch includes
        // them. This step uses only the worker token, so stopping sends does not stop it.
        await WriteHeldIntervalsAsync(worker).ConfigureAwait(false);
        // Reporting may have been turned off by StopDriverUsageSendsAsync after this drain was
        // queued.
        if (!reportDriverUsage) return;
        // Sends stop on either the worker's stop or the send stop.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(worker, driverUsageSendStop.Token);
        var token = linked.Token;
        Task<OperatorAccountOwner>? current;
        lock (accountGate) current = account;
        if (current is null || !current.IsCompletedSuccessfully) return;
        var owner = await current.ConfigureAwait(false);
        var snapshot = owner.Snapshot;
        // The drain proceeds only while the signed-in account is active and still authorized for
        // this organization.
        if (snapshot is null || snapshot.Status != UserAccountStatus.Active
            || snapshot.AuthorizedOrganizationId != organizationId) return;
        if (!DriverUsageStoreMayHoldRecords()) return;
        var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
        if (store is null) return;
        bool registered = false;
        // Batches of up to 1500 records go until none remain, one is refused, or a token is
        // cancelled.
        while (!token.IsCancellationRequested)
        {
            var records = await store.ReadSendableAsync(organizationId, 1500,
                export: false, includeExported: false, token).ConfigureAwait(false);
            if (records.IsEmpty) return;
            var batch = DriverUsageBatch.Build(store, records, false);
            var answer = await owner.UploadDriverUsageAsync(organizationId, batch, token).ConfigureAwait(false);
            // Registration is tried at most once per drain, then the same batch is sent again. If
            // registration fails, its reason replaces the answer's.
            if (answer.Outcome == DriverUsageUploadOutcome.NotRegistered && !registered)
            {
                registered = true;
                var registration = await EnsureInstallRegisteredAsync(
                    owner, organizationId, token, revokeStaleCertificate: true).ConfigureAwait(false);
                answer = registration.Registered
                    ? await owner.UploadDriverUsageAsync(organizationId, batch, token).ConfigureAwait(false)
                    : answer with { Reason = registration.Reason ?? answer.Reason };
            }
            // A refused batch stays unsent in the store for a later drain, and its reason is noted
            // for the status view.
            if (answer.Outcome != DriverUsageUploadOutcome.Accepted)
            {
                var reason = answer.Reason ?? "cloud_unavailable";
                await store.NoteUploadAsync(reason, token).ConfigureAwait(false);
                RuntimeTrace.Write($"driver usage batch of {records.Length} records waiting for organization {organizationId:D}: {reason}");
                return;
            }
            // Only the sequences of this batch are marked, with the truncated current time.
            await store.MarkUploadedAsync([.. records.Select(static record => record.Sequence)],
                DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow()), token).ConfigureAwait(false);
            RuntimeTrace.Write($"driver usage batch of {records.Length} records accepted for organization {organizationId:D}: {answer.ConfigurationInserted} configuration and {answer.UsageInserted} usage records new");
        }
    }

    /// <summary>The ⓘ view's account: counts, last delivery, offline export, and the reason
    /// anything is missing.</summary>
    internal async Task<DriverUsageStatus> ReadDriverUsageStatusAsync(Guid? organizationId, CancellationToken token)
    {
        // Flushing first makes the counts include the sample being written.
        await FlushDriverUsageAsync().ConfigureAwait(false);
        string? recordingReason;
        lock (driverUsageGate) recordingReason = driverUsageRecordingReason;
        var exportAvailable = driverUsageAirgapRecipient is not null;
        // Without an organization the status carries only the recording and export fields, with
        // zero counts.
        if (organizationId is not { } organization || organization == Guid.Empty)
            return new DriverUsageStatus(true, RecordingWord(recordingReason), recordingReason,
                null, 0, 0, 0, null, null, exportAvailable, driverUsageAirgapReason, [], null);
        var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
        // Read again because the reason may change while the store opens.
        lock (driverUsageGate) recordingReason = driverUsageRecordingReason;
        if (store is null)
            return new DriverUsageStatus(true, RecordingWord(recordingReason), recordingReason,
                organization, 0, 0, 0, null, null, exportAvailable, driverUsageAirgapReason,
                [], null);
        var now = driverUsageClock.GetUtcNow();
        // The first day of the current UTC month at midnight: a reading on the 17th at 09:30 gives
        // the 1st at 00:00.
        var month = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var line = await store.ReadStatusAsync(organization, month, token).ConfigureAwait(false);
        return new DriverUsageStatus(true, RecordingWord(recordingReason), recordingReason, organization,
            line.PendingConfigurationEvents, line.PendingUsageEvents, line.UploadedEvents,
            line.LastUploadAtUtc, line.LastUploadReason, exportAvailable, driverUsageAirgapReason,
            [.. line.Drivers.Select(driver => new DriverUsageDriverLine(driver.DriverId,
                driver.Configured, driver.HardwareModel, driver.HardwareInterface,
                driver.ConnectedMinutesThisMonth, driver.MessagesThisMonth))], null);
    }

    internal bool MayExportDriverUsage(Guid organizationId, UserAccountSnapshot? account)
    {
        // Export is allowed for the organization the account is authorized for, or the one whose
        // organization files are loaded.
        if (organizationId == Guid.Empty) return false;
        if (account?.AuthorizedOrganizationId == organizationId) return true;
        lock (accountGate)
            return organizationFiles?.Snapshot.OrganizationId == organizationId;
    }

    /// <summary>Reads every record kept on this runtime.</summary>
    internal async Task<ImmutableArray<DriverUsageRecord>> ReadDriverUsageRecordsAsync()
    {
        // Queued writes finish first, so the read includes them.
        await DriverUsageSettledAsync().ConfigureAwait(false);
        var store = await OpenDriverUsageStoreAsync(CancellationToken.None).ConfigureAwait(false);
        return store is null ? [] : await store.ReadAllAsync().ConfigureAwait(false);
    }

    private async Task StopDriverUsageSendsAsync()
    {
        // Cleared so new requests are not swallowed as duplicates, and drains still queued find
        // reporting off and return after writing held intervals.
        lock (driverUsageGate) driverUsageDrainsQueued.Clear();
        reportDriverUsage = false;
        // Cancels uploads in progress, and failures from the chain while settling are only traced.
        driverUsageSendStop.Cancel();
        try { await DriverUsageSettledAsync().ConfigureAwait(false); }
        catch (Exception error) { RuntimeTrace.Write($"driver usage send release failed: {error.GetType().Name}"); }
    }

    private async Task ReleaseDriverUsageAsync()
    {
        // The final flush closes the current sample before the chain is frozen.
        try { await FlushDriverUsageAsync(final: true).ConfigureAwait(false); }
        catch (Exception error) { RuntimeTrace.Write($"driver usage final write failed: {error.GetType().Name}"); }
        Task work;
        Task? timer;
        lock (driverUsageGate)
        {
            // Set together with taking the tail and timer, so no work joins the chain after the
            // tail is taken.
            driverUsageReleased = true;
            work = driverUsageWork;
            timer = driverUsageTimer;
        }
        // Cancelled only after the tail is taken, so running work sees the stop and the awaits
        // below end.
        driverUsageStop.Cancel();
        try { await work.ConfigureAwait(false); } catch (Exception) { }
        if (timer is not null) try { await timer.ConfigureAwait(false); } catch (Exception) { }
        // Holding the open semaphore keeps an open in progress from racing with taking the store
        // out.
        await driverUsageOpen.WaitAsync().ConfigureAwait(false);
        DriverUsageStore? store;
        try { lock (driverUsageGate) { store = driverUsageStore; driverUsageStore = null; } }
        finally { driverUsageOpen.Release(); }
        // Disposed outside the lock and the semaphore.
        if (store is not null) await store.DisposeAsync().ConfigureAwait(false);
    }

    private static async Task<OrganizationRuntimeLayoutCapture> AdmitEpisodeAsync(
        OperatorAccountOwner account, UserAccountSnapshot expected,
        OrganizationRuntimeLayoutCapture input, string? requestedEra,
        CancellationToken cancellation = default)
    {
        // Missing operational data reads as an empty object, and anything that is not a JSON
        // object is rejected.
        var operational = JsonNode.Parse(input.State?.OperationalDataJson ?? "{}")
            as JsonObject ?? throw new InvalidDataException("episode_context_invalid");
        var saved = NativeEpisodeCatalog.ReadSaved(
            operational, input.OrganizationId, input.Definition.LayoutId);
        // A requested era wins over the one saved for the layout.
        var era = requestedEra ?? saved?.Context.Episode.EraCode;
        if (era is null)
        {
            // A layout may run without an era only if no automation rule resets on a scheduled
            // timer.
            if (input.Definition.AutomationRules.Rules.Any(
                    row => row.ResetPolicy == NativeAutomationResetPolicy.ScheduledTimer))
                throw new InvalidDataException("episode_era_selection_required");
            return input;
        }
        if (!NativeEpisodeCatalog.Eras.Contains(era))
            throw new InvalidDataException("episode_era_invalid");
        // The saved context is read again for the chosen era.
        saved = NativeEpisodeCatalog.ReadSavedForEra(
            operational, input.OrganizationId,
            input.Definition.LayoutId, era);
        // Package operators skip the cloud lookup, so their catalog is null and they use the
        // offline path.
        var catalog = UserAccountOperating.IsPackageOperator(expected)
            ? null : await account.GetEpisodeContextsAsync(expected, cancellation).ConfigureAwait(false);
        // The account must not have changed since the caller read it, in the snapshot or in the
        // catalog answer.
        if (account.Snapshot != expected || catalog is not null && catalog.Account != expected)
            throw new InvalidDataException("auth_account_changed");
        EpisodeAuthorityContext? authority;
        EpisodeContextSnapshot? next;
        if (catalog?.Success == true && catalog.Value is { } catalogValue)
        {
            // SingleOrDefault throws if the catalog has more than one context for the era.
            authority = catalogValue.Contexts.SingleOrDefault(row => row.Episode.EraCode == era)
                ?? throw new InvalidDataException("episode_context_unavailable");
            next = new EpisodeContextSnapshot(
                input.OrganizationId, input.Definition.LayoutId,
                authority, "connected");
        }
        else
        {
            // Only an auth outage, a network failure or a timeout falls back to the package, and
            // any other cloud reason is thrown.
            if (catalog is not null && catalog.Reason is not
                ("cloud_auth_unavailable" or "cloud_auth_network_unavailable"
                    or "cloud_auth_timeout"))
                throw new InvalidDataException(catalog.Reason ?? "episode_context_unavailable");
            authority = input.Definition.EpisodeContexts.SingleOrDefault(row => row.Episode.EraCode == era);
            next = authority is null ? null : new EpisodeContextSnapshot(
                input.OrganizationId, input.Definition.LayoutId,
                authority, "offline-package");
            // A saved context for the same era is kept when the package has none or has a version
            // no newer than the saved one.
            if (saved?.Context.Episode.EraCode == era && (next is null
                || saved.Context.Version >= next.Context.Version))
            {
                if (next is not null && next.Context.Version == saved.Context.Version)
                    _ = NativeEpisodeCatalog.IsBoundary(saved, next);
                next = saved;
            }
            if (next is null) throw new InvalidDataException("episode_context_unavailable");
        }
        if (saved?.Context.Episode.EraCode == era)
            _ = NativeEpisodeCatalog.IsBoundary(saved, next);
        return input with { Episode = next };
    }
}
