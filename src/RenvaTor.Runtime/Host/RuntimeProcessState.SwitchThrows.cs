/*
 * Handles the runtime host's organization-bound work: starting a simulation from an operator's
 * recovery choice, inspecting whether a mounted layout needs such a choice, uploading recorded
 * switch-throw counts to the cloud, and reading or saving track measurements. Every path first
 * checks that the operator's account snapshot still matches the one the request was made with, and
 * returns "auth_required" or "auth_account_changed" when it does not. The current account-owner
 * task, the mounted organization files, the upload loop and the stopping flag are read under
 * accountGate, and each path then works on its own local copy. Switch-throw drains can start from
 * the timer loop, from track-measurement requests or from the current-account helper, and all of
 * them pass through one gate that holds their in-flight count.
 */
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// True while any one of six conditions holds: hardware is retained, the simulation blocks file
    /// changes, the authority snapshot is active, a hardware setup is running, a native exclusion
    /// is held, or hardware writes are pending.
    /// </summary>
    private bool NativeFileSetupBlocked =>
        NativeHardwareRetained || SimulationBlocksFileChange
            || authority.Snapshot.Active || authority.HardwareSetupInProgress
            || authority.HasHeldNativeExclusion || authority.HasPendingHardwareWrites;

    /// <summary>
    /// The method is not async, so an unknown choice source throws InvalidDataException when the
    /// method is called, before any Task is returned.
    /// </summary>
    internal Task<UserAccountResult> StartFreshSimulationAsync(
        OperatorAccountOwner owner,
        StartFreshSimulationRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        var session = new StartSimulationSessionRequest(
            request.OrganizationId,
            request.MountId,
            request.LayoutId,
            request.DefinitionRevision)
        {
            Profile = request.Profile,
        };
        // Only the exact lowercase strings "native" and "imported" are accepted.
        // ToSimulationRecoverySnapshot at the end of this file maps the source back to these same
        // strings.
        var source = request.Choice.Source switch
        {
            "native" => OrganizationSimulationRecoverySource.Native,
            "imported" => OrganizationSimulationRecoverySource.Imported,
            _ => throw new InvalidDataException("simulation_recovery_choice_invalid"),
        };
        // The revisions, saved-state id and transport hash are copied unchanged from the request,
        // so the start path gets the exact recovery the operator was shown.
        var choice = new OrganizationSimulationRecoveryChoice(
            source,
            request.Choice.DefinitionRevision,
            request.Choice.StateRevision,
            request.Choice.SavedStateId,
            request.Choice.TransportSha256);
        // Startup goes through the shared core, which receives the request's account snapshot so
        // the account check happens there too.
        return StartSimulationCoreAsync(
            owner,
            session,
            choice,
            token,
            requestAccount);
    }

    internal async Task<SimulationRecoveryResult> InspectSimulationRecoveryAsync(
        OperatorAccountOwner owner,
        StartSimulationSessionRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        // The owner's live snapshot is read once. All the checks below and the failure results use
        // this one value.
        var account = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(account)
            || account.AuthorizedOrganizationId is null)
        {
            return new(false, account, null, "auth_required");
        }
        // The request must name the organization the account is authorized for, and the account
        // must not have changed since the request was built. Otherwise the caller gets the live
        // snapshot back with "auth_account_changed".
        if (account.AuthorizedOrganizationId != request.OrganizationId
            || account != requestAccount)
        {
            return new(false, account, null, "auth_account_changed");
        }
        // The lambda writes this variable. It is handed out only when the operation reports
        // success, so a value set just before a failure never leaks into the result.
        SimulationRecoverySnapshot? recovery = null;
        var result = await owner.RunOrganizationOperationAsync(
            request.OrganizationId,
            async account =>
            {
                // The lambda returns an error code string, or null on success.
                var pair = await ObserveSimulationRecoverySnapshots(
                    request.OrganizationId,
                    request.MountId,
                    request.LayoutId,
                    request.DefinitionRevision,
                    token);
                // The positional pattern fails on a null observation. That happens when the mount,
                // organization or definition revision moved on, or when nothing needs choosing,
                // and each of those cases becomes "simulation_recovery_unavailable".
                if (pair is not var (native, imported))
                {
                    return "simulation_recovery_unavailable";
                }
                recovery = ToSimulationRecoverySnapshot(
                    native,
                    imported);
                return null;
            },
            token,
            account).ConfigureAwait(false);
        return new(
            result.Success,
            result.Account,
            result.Success ? recovery : null,
            result.ErrorMessage);
    }

    /// <summary>
    /// Number of callers currently blocked on switchThrowDrainGate. It is read with Volatile so
    /// tests see the latest value.
    /// </summary>
    internal int SwitchThrowDrainsWaitingForTests =>
        Volatile.Read(ref switchThrowDrainsWaiting);

    /// <summary>
    /// The highest number of drains that were inside the gate at the same time. Tests can use it to
    /// confirm that the gate limits concurrency.
    /// </summary>
    internal int SwitchThrowDrainsMostInFlightForTests =>
        Volatile.Read(ref switchThrowDrainsMostInFlight);

    internal async Task<SwitchThrowDrain> DrainSwitchThrowCountsAsync(
        OperatorAccountOwner owner,
        OrganizationFileOwner files,
        Guid mountId,
        Guid layoutId,
        UserAccountSnapshot account,
        CancellationToken token)
    {
        // The waiting counter goes up before the gate wait and comes down in the finally block, so
        // a cancelled wait still leaves the counter balanced.
        Interlocked.Increment(ref switchThrowDrainsWaiting);
        try
        {
            await switchThrowDrainGate.WaitAsync(token).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref switchThrowDrainsWaiting);
        }
        // The in-flight count is taken only after the gate is acquired. If WaitAsync throws, the
        // code never reaches the Release below, so the gate is released only by callers that
        // actually entered it.
        var inFlight = Interlocked.Increment(ref switchThrowDrainsInFlight);
        InterlockedMax(ref switchThrowDrainsMostInFlight, inFlight);
        try
        {
            return await DrainSwitchThrowCountsCoreAsync(
                owner,
                files,
                mountId,
                layoutId,
                account,
                token).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref switchThrowDrainsInFlight);
            switchThrowDrainGate.Release();
        }
    }

    /// <summary>
    /// Raises target to value without a lock, and never lowers it. Example: target holds 2 and
    /// value is 3. The compare-exchange sees 2 and stores 3. If another thread had already stored
    /// 4, the exchange returns 4, observed becomes 4, and the loop stops because 3 is not greater
    /// than 4.
    /// </summary>
    private static void InterlockedMax(
        ref int target,
        int value)
    {
        var observed = Volatile.Read(ref target);
        while (value > observed)
        {
            var prior = Interlocked.CompareExchange(
                ref target,
                value,
                observed);
            if (prior == observed)
            {
                break;
            }
            observed = prior;
        }
    }

    /// <summary>
    /// A single pass makes at most eight calls of up to 500 rows each, so it moves at most 4000
    /// rows. Rows the website accepts or refuses are marked; rows that hit a temporary failure are
    /// noted with a reason and the pass stops. The result is the accepted, refused and unknown
    /// counts plus what is still waiting.
    /// </summary>
    private async Task<SwitchThrowDrain> DrainSwitchThrowCountsCoreAsync(
        OperatorAccountOwner owner,
        OrganizationFileOwner files,
        Guid mountId,
        Guid layoutId,
        UserAccountSnapshot account,
        CancellationToken token)
    {
        var reported = 0;
        var refused = 0;
        var unknown = 0;
        string? reason = null;
        string? message = null;
        // An empty device string is sent as null in the request, not as an empty value.
        var device = MeasurementDevice();
        const int maxCallsPerPass = 8;
        for (var call = 0; call < maxCallsPerPass; call++)
        {
            var waiting = await files.ReadUnreportedSwitchThrowsAsync(
                mountId,
                layoutId,
                500,
                token).ConfigureAwait(false);
            // An empty read means everything has been handled, so the pass ends before it uses up
            // its eight calls.
            if (waiting.IsEmpty)
            {
                break;
            }
            var request = new CloudSwitchThrowCountRequest(
                layoutId,
                device.Length == 0 ? null : device,
                waiting.Select(row => new CloudSwitchThrowCount(
                    row.SwitchCellId,
                    row.GraphNodeId,
                    row.Throws,
                    row.LastThrownAtUtc)).ToImmutableArray());
            // The pairs of switch cell and throw count that were sent are kept, so that marking
            // covers exactly the counts this request carried.
            var sent = waiting
                .Select(row => (row.SwitchCellId, row.Throws))
                .ToImmutableArray();
            var outcome = await owner.RecordSwitchThrowCountsAsync(
                account,
                request,
                token).ConfigureAwait(false);
            if (outcome.Success && outcome.Value is { } receipt)
            {
                // A null reason marks these rows as accepted. Rows naming switch cells the website
                // does not know are marked too and only counted in unknown, and the trace says
                // they wait until the switch is thrown again.
                await files.MarkSwitchThrowsReportedAsync(
                    mountId,
                    layoutId,
                    sent,
                    null,
                    token).ConfigureAwait(false);
                reported += sent.Length;
                unknown += receipt.UnknownSwitchCellIds.Length;
                if (!receipt.UnknownSwitchCellIds.IsEmpty)
                {
                    RuntimeTrace.Write(
                        $"switch throw counts: the website does not know {receipt.UnknownSwitchCellIds.Length} switch(es) of layout {layoutId:D}; they wait until thrown again");
                }
            }
            else if (outcome.Reason is "throw_counts_invalid"
                or "layout_not_found")
            {
                RuntimeTrace.Write(
                    $"switch throw counts for layout {layoutId:D} refused: {outcome.Reason}");
                await files.MarkSwitchThrowsReportedAsync(
                    mountId,
                    layoutId,
                    sent,
                    outcome.Reason,
                    token).ConfigureAwait(false);
                refused += sent.Length;
                reason ??= outcome.Reason;
                message ??= outcome.OperatorMessage;
            }
            else if (outcome.Reason == "auth_account_changed")
            {
                // A changed account ends the pass at once without marking anything. The batch just
                // read is reported as still waiting, and the last argument flags the account
                // change to the caller.
                return new SwitchThrowDrain(
                    reported,
                    refused,
                    unknown,
                    waiting.Length,
                    outcome.Reason,
                    null,
                    true);
            }
            else
            {
                // Any other failure, including a missing reason (which defaults to
                // "catalog_unavailable"), notes the reason against the rows and stops the pass.
                // Those rows are not marked, so they stay unreported.
                var waitingReason = outcome.Reason ?? "catalog_unavailable";
                await files.NoteSwitchThrowsAsync(
                    mountId,
                    layoutId,
                    sent.Select(row => row.SwitchCellId).ToImmutableArray(),
                    waitingReason,
                    token).ConfigureAwait(false);
                reason ??= waitingReason;
                break;
            }
        }
        // The waiting count is read again after the loop, with the same 500-row limit, so the
        // count it reports is at most 500 even when more rows remain.
        var waitingRows = await files.ReadUnreportedSwitchThrowsAsync(
            mountId,
            layoutId,
            500,
            token).ConfigureAwait(false);
        return new SwitchThrowDrain(
            reported,
            refused,
            unknown,
            waitingRows.Length,
            reason,
            message,
            false);
    }

    /// <summary>
    /// Delivers one account's switch-throw counts. <c>null</c> for package
    /// operators, and when the pass fails on the files or on its arguments.
    /// </summary>
    private async Task<SwitchThrowDrain?> TryDrainSwitchThrowCountsAsync(
        OperatorAccountOwner owner,
        OrganizationFileOwner files,
        Guid mountId,
        Guid layoutId,
        UserAccountSnapshot account,
        CancellationToken token)
    {
        // Package operators never upload switch-throw counts, so for them the method returns null
        // without entering the gate.
        if (
            UserAccountOperating.IsPackageOperator(
                account
            )
        )
        {
            return null;
        }
        try
        {
            return await DrainSwitchThrowCountsAsync(
                owner,
                files,
                mountId,
                layoutId,
                account,
                token
            ).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFileFailure(exception)
            || exception is ArgumentException)
        {
            RuntimeTrace.Write(
                "switch throw count upload pass failed: "
                    + RuntimeTrace.Bounded(exception.Message));
            return null;
        }
    }

    private async Task<SwitchThrowDrain?>
        DrainSwitchThrowsForCurrentAccountAsync(
            UserAccountSnapshot? expected,
            Guid mountId,
            Guid layoutId,
            CancellationToken token)
    {
        // Only a signed-in expected account can drain. A null or other-status snapshot returns
        // null without taking the lock.
        if (
            expected is null
            || expected.Status != UserAccountStatus.SignedIn
        )
        {
            return null;
        }
        OrganizationFileOwner? files;
        Task<OperatorAccountOwner> accountOwner;
        // The account task and the files are copied under the lock so both come from the same
        // moment. The awaits below then run on these copies, outside the lock.
        lock (accountGate)
        {
            accountOwner = account;
            files = organizationFiles;
        }
        // The owner task must already have completed successfully, so the await below finishes
        // immediately and never waits on an account that is still loading. The mount must also
        // still be the one the caller expected.
        if (
            accountOwner is null
            || !accountOwner.IsCompletedSuccessfully
            || files is null
            || files.Snapshot.MountId is not { } liveMount
            || liveMount != mountId
        )
        {
            return null;
        }
        var owner = await accountOwner.ConfigureAwait(false);
        // The drain goes ahead only if the live account still equals the expected snapshot and is
        // authorized for the organization the files belong to. Otherwise the method returns null.
        return owner.Snapshot == expected
            && expected.AuthorizedOrganizationId
                == files.Snapshot.OrganizationId
            ? await TryDrainSwitchThrowCountsAsync(
                owner,
                files,
                mountId,
                layoutId,
                expected,
                token
            ).ConfigureAwait(false)
            : null;
    }

    private void StartSwitchThrowUploads(
        TimeProvider clock,
        TimeSpan interval,
        TimeSpan checkPeriod)
    {
        // The loop calls SwitchThrowUploadPassAsync on the given clock. A TimeProvider is passed
        // in so tests can control time.
        var loop = new SwitchThrowUploadLoop(
            clock,
            interval,
            checkPeriod,
            SwitchThrowUploadPassAsync);
        // The stopping check, the assignment and the start all happen under the same lock. A
        // concurrent stop therefore either sees no loop or sees one that has already started, and
        // a loop cannot start after shutdown began.
        lock (accountGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            switchThrowUploads = loop;
            loop.Start();
        }
    }

    internal async Task<SwitchThrowUploadLoop> UseSwitchThrowUploadsForTestAsync(
        TimeProvider clock,
        TimeSpan interval,
        TimeSpan checkPeriod)
    {
        // Any running loop is stopped before its replacement is created, so two timers never drain
        // at the same time.
        await StopSwitchThrowUploadsAsync().ConfigureAwait(false);
        StartSwitchThrowUploads(clock, interval, checkPeriod);
        lock (accountGate)
        {
            return switchThrowUploads!;
        }
    }

    /// <summary>
    /// The loop is only read under the lock; StopAsync is awaited by the caller outside it, because
    /// a lock cannot span an await. The field keeps its value after stopping.
    /// </summary>
    private Task StopSwitchThrowUploadsAsync()
    {
        SwitchThrowUploadLoop? loop;
        lock (accountGate)
        {
            loop = switchThrowUploads;
        }
        return loop?.StopAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Draining switch-throw counts is only a sooner timer for requests that
    /// already pass through organization routes; the runtime host must serve
    /// requests with no one watching, so the timer drains on its own.
    /// </summary>
    private async Task SwitchThrowUploadPassAsync(
        CancellationToken token)
    {
        // Each timer tick makes one drain attempt. It quietly returns when the host is stopping,
        // when no account has finished loading, or when no files are mounted.
        OperatorAccountOwner? owner;
        OrganizationFileOwner? files;
        Task<OperatorAccountOwner> accountOwner;
        lock (accountGate)
        {
            accountOwner = this.account;
            files = organizationFiles;
        }
        if (
            stopping
            || accountOwner is null
            || !accountOwner.IsCompletedSuccessfully
            || files is null
        )
        {
            return;
        }
        owner = await accountOwner.ConfigureAwait(false);
        var account = owner.Snapshot;
        var filesSnapshot = files.Snapshot;
        // The tick also skips when the account is not signed in, when it is authorized for a
        // different organization than the mounted one, when there is no mount or selected layout,
        // or while the files are changing or stopping. The next tick tries again.
        if (
            account.Status != UserAccountStatus.SignedIn
            || account.AuthorizedOrganizationId
                is not { } authorized
            || filesSnapshot.OrganizationId
                != authorized
            || filesSnapshot.MountId is not { } mountId
            || filesSnapshot.SelectedLayoutId
                is not { } layoutId
            || filesSnapshot.IsChanging
            || filesSnapshot.IsStopping
        )
        {
            return;
        }
        // The drain result is discarded here. Failures have already been traced or noted on the
        // rows by the drain itself.
        await TryDrainSwitchThrowCountsAsync(
            owner,
            files,
            mountId,
            layoutId,
            account,
            token
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Passing null edits makes the shared path skip queueing and only drain and read.
    /// </summary>
    internal Task<TrackMeasurementsResult> ReadTrackMeasurementsAsync(
        OperatorAccountOwner owner,
        ReadTrackMeasurementsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        TrackMeasurementsAsync(
            owner,
            request,
            null,
            requestAccount,
            token);

    /// <summary>
    /// The save request is narrowed to the read fields, and its edits travel separately into the
    /// shared path.
    /// </summary>
    internal Task<TrackMeasurementsResult> SaveTrackMeasurementsAsync(
        OperatorAccountOwner owner,
        SaveTrackMeasurementsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        TrackMeasurementsAsync(
            owner,
            new ReadTrackMeasurementsRequest(
                request.MountId,
                request.LayoutId,
                request.ExpectedCatalogRevision,
                request.ExpectedDefinitionRevision,
                request.Offset,
                request.Filter),
            request.Edits,
            requestAccount,
            token);

    /// <summary>
    /// There are up to three phases. First, inside an organization operation, it checks the edits
    /// and queues them. Then it drains the queued measurement uploads and switch throws. Finally a
    /// second organization operation reads the measurements again and projects them. After each
    /// phase the live account is compared with the one the phase ran under.
    /// </summary>
    private async Task<TrackMeasurementsResult> TrackMeasurementsAsync(
        OperatorAccountOwner owner,
        ReadTrackMeasurementsRequest request,
        ImmutableArray<TrackMeasurementEdit>? edits,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        var captured = owner.Snapshot;
        // A local operator is needed, with an authorized organization and a non-empty user id,
        // because each queued upload records that id as the operator who measured.
        if (!UserAccountOperating.OperatesLocally(captured)
            || captured.AuthorizedOrganizationId
                is not { } organization
            || captured.UserId is not { } operatorId
            || operatorId == Guid.Empty)
        {
            return new TrackMeasurementsResult(
                false,
                captured,
                OrganizationFilesSnapshot.Empty,
                null,
                "auth_required");
        }
        if (captured != requestAccount)
        {
            return new TrackMeasurementsResult(
                false,
                captured,
                OrganizationFilesSnapshot.Empty,
                null,
                "auth_account_changed");
        }

        // The lambda sets this. It stays null if the operation never ran the lambda, which the
        // check after the operation treats as a failure.
        OrganizationFileOwner? files = null;
        var writing = await owner.RunOrganizationOperationAsync(
            organization,
            async _ =>
            {
                try
                {
                    lock (accountGate)
                    {
                        files = organizationFiles;
                    }
                    // If the mount was swapped or the organization changed since the request was
                    // made, the call fails instead of writing to another mount.
                    if (
                        files is null
                        || files.Snapshot.OrganizationId != organization
                        || files.Snapshot.MountId != request.MountId
                    )
                    {
                        return "organization_mount_changed";
                    }
                    // File work inside the operation uses CancellationToken.None, so once the
                    // operation has started, cancelling the request does not stop a read or a
                    // queue halfway through.
                    var current = await files.ReadTrackMeasurementsAsync(
                        request.MountId,
                        request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision,
                        CancellationToken.None).ConfigureAwait(false);
                    // ToDictionary throws ArgumentException when a block id appears twice. The
                    // catch below turns that into a measurement failure.
                    var blocks = current.Measurements.Blocks.ToDictionary(
                        row => row.BlockId,
                        row => row);
                    if (edits is not { } rows)
                    {
                        return null;
                    }
                    // Every edit is checked before anything is queued, so one unknown block
                    // rejects the whole save and nothing is queued.
                    if (rows.Any(edit => !blocks.ContainsKey(
                            edit.BlockId)))
                    {
                        return "organization_measurement_block_unknown";
                    }
                    // All edits in one save share the same timestamp and device. Each one gets a
                    // fresh upload id, the "length" kind and no stop markers.
                    var measuredAt = MeasuredNow();
                    var device = MeasurementDevice();
                    await files.QueueMeasurementUploadsAsync(
                        request.MountId,
                        request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision,
                        rows.Select(edit => new OrganizationBlockMeasurementUpload(
                            Guid.NewGuid(),
                            organization,
                            request.LayoutId,
                            edit.BlockId,
                            blocks[edit.BlockId].BlockCellId,
                            "length",
                            edit.LengthMm,
                            default(ImmutableArray<OrganizationBlockStopMarkerUpload>),
                            measuredAt,
                            operatorId,
                            device.Length == 0 ? null : device,
                            null))
                            .ToImmutableArray(),
                        CancellationToken.None).ConfigureAwait(false);
                    return null;
                }
                catch (Exception exception) when (
                    IsFileFailure(exception)
                    || exception is ArgumentException)
                {
                    return MeasurementFailure(exception);
                }
            },
            token,
            captured).ConfigureAwait(false);
        // On failure, a changed account returns empty files. Otherwise the failure carries the
        // live file snapshot so the caller still sees the current mount.
        if (!writing.Success || files is null)
        {
            var failedAccount = owner.Snapshot;
            if (failedAccount != writing.Account)
            {
                return new TrackMeasurementsResult(
                    false,
                    failedAccount,
                    OrganizationFilesSnapshot.Empty,
                    null,
                    "auth_account_changed");
            }
            return new TrackMeasurementsResult(
                false,
                failedAccount,
                ObserveOrganizationFiles(failedAccount),
                null,
                writing.ErrorMessage);
        }

        MeasurementDrain drain;
        try
        {
            // The drain runs outside any organization operation, with the request token, so it can
            // be cancelled.
            drain = await DrainMeasurementUploadsAsync(
                owner,
                files,
                request.MountId,
                request.LayoutId,
                captured,
                token).ConfigureAwait(false);
        }
        catch (Exception exception) when (IsFileFailure(exception)
            || exception is ArgumentException)
        {
            var failedAccount = owner.Snapshot;
            return new TrackMeasurementsResult(
                false,
                failedAccount,
                ObserveOrganizationFiles(failedAccount),
                null,
                MeasurementFailure(exception));
        }
        // If the account changed during the drain, no measurements are read for it.
        if (drain.AccountChanged)
        {
            return new TrackMeasurementsResult(
                false,
                owner.Snapshot,
                OrganizationFilesSnapshot.Empty,
                null,
                "auth_account_changed");
        }
        // Switch throws are drained on the same request as a sooner alternative to the timer.
        // Their result is ignored and does not affect the measurement response.
        await TryDrainSwitchThrowCountsAsync(
            owner,
            files,
            request.MountId,
            request.LayoutId,
            captured,
            token).ConfigureAwait(false);
        TrackMeasurementsSnapshot? measurements = null;
        var reading = await owner.RunOrganizationOperationAsync(
            organization,
            async _ =>
            {
                try
                {
                    var current = await files.ReadTrackMeasurementsAsync(
                        request.MountId,
                        request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision,
                        CancellationToken.None).ConfigureAwait(false);
                    // The projection gets the drain result, so the returned page can reflect what
                    // was just uploaded. Offset and filter come from the original request.
                    measurements = ProjectTrackMeasurements(
                        current,
                        request.Offset,
                        request.Filter,
                        drain);
                    return null;
                }
                catch (Exception exception) when (
                    IsFileFailure(exception)
                    || exception is ArgumentException)
                {
                    return MeasurementFailure(exception);
                }
            },
            token,
            captured).ConfigureAwait(false);
        var resultAccount = owner.Snapshot;
        // A changed account discards the measurements that were just read. Otherwise the files
        // snapshot is observed for the live account, and measurements are returned only when the
        // read succeeded.
        return resultAccount != reading.Account
            ? new TrackMeasurementsResult(
                false,
                resultAccount,
                OrganizationFilesSnapshot.Empty,
                null,
                "auth_account_changed")
            : new TrackMeasurementsResult(
                reading.Success,
                resultAccount,
                ObserveOrganizationFiles(resultAccount),
                reading.Success ? measurements : null,
                reading.ErrorMessage);
    }

    /// <summary>The mounted layout as it stands and the recovery it needs before a simulation may start.</summary>
    private sealed record SimulationRecoveryObservation(
        OrganizationRuntimeLayoutCapture Capture, OrganizationSimulationRecoveryChoice Choice);

    /// <summary>
    /// Reads the request's layout on the mounted files and asks whether its saved state needs a
    /// recovery choice; null when the mount, organization or definition revision moved on, or
    /// when the saved state is still compatible and nothing needs choosing.
    /// </summary>
    private async Task<SimulationRecoveryObservation?> ObserveSimulationRecoverySnapshots(
        Guid organizationId, Guid mountId, Guid layoutId, long definitionRevision, CancellationToken token)
    {
        // The lock yields null while the host is stopping, so no layout read starts during
        // shutdown.
        OrganizationFileOwner? files;
        lock (accountGate) files = stopping ? null : organizationFiles;
        if (files is null || files.Snapshot.MountId != mountId || files.Snapshot.OrganizationId != organizationId)
            return null;
        var capture = await files.ReadRuntimeLayoutAsync(mountId, layoutId, token).ConfigureAwait(false);
        // Revisions are compared exactly. A layout that was redefined after the request returns
        // null instead of a choice for a different definition.
        if (capture.DefinitionRevision != definitionRevision) return null;
        // Inspect returns null when the saved state needs no recovery, and so does this method.
        return OrganizationSimulationRecovery.Inspect(capture) is { } choice
            ? new SimulationRecoveryObservation(capture, choice)
            : null;
    }

    /// <summary>
    /// The layout name is clipped, with "Layout" used when clipping yields null. The source enum is
    /// turned back into the "native" or "imported" strings that StartFreshSimulationAsync accepts.
    /// </summary>
    private static SimulationRecoverySnapshot ToSimulationRecoverySnapshot(
        OrganizationRuntimeLayoutCapture capture, OrganizationSimulationRecoveryChoice choice) =>
        new(capture.OrganizationId, capture.MountId, capture.Definition.LayoutId, capture.DefinitionRevision,
            ClipPhysicalName(capture.Definition.Name) ?? "Layout",
            new SimulationRecoveryChoice(
                choice.Source == OrganizationSimulationRecoverySource.Native ? "native" : "imported",
                choice.DefinitionRevision, choice.StateRevision, choice.SavedStateId, choice.TransportSha256));
}
