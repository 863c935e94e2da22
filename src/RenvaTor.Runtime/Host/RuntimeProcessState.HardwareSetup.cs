/*
 * Serves the runtime's hardware features: it reads and saves a layout's hardware connections in
 * the mounted organization files, runs a hardware detector and learner that are built on first
 * use, and reads layout feedback and stored learn data. Each call that touches organization files
 * first checks the owner's current account snapshot and compares it with the caller's, then does
 * its work inside the owner's organization operation. Work done there reports failure as a short
 * error code rather than by throwing. The detector, learner, hardware runtime, physical startup
 * and organization files are shared fields read under accountGate, and feedback reads also hold
 * hardwareRuntimeGate. The test hooks swap the detector's or learner's inputs and drop the cached
 * instance, so the next call rebuilds it.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.HardwareDetection;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Core.LocoNetInventory;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// A read is a save with no write, so it goes through the same account, mount and error
    /// handling as a save.
    /// </summary>
    internal Task<HardwareConnectionsResult> ReadHardwareConnectionsAsync(
        OperatorAccountOwner owner,
        ReadHardwareConnectionsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        HardwareConnectionsAsync(owner, request, write: null, requestAccount, token);

    /// <summary>
    /// The read scope is rebuilt from the save request's mount, layout and expected revisions, so
    /// the mount check and the returned catalog use the same scope the save writes to.
    /// </summary>
    internal Task<HardwareConnectionsResult> SaveHardwareConnectionAsync(
        OperatorAccountOwner owner,
        SaveHardwareConnectionRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        HardwareConnectionsAsync(
            owner,
            new ReadHardwareConnectionsRequest(
                request.MountId,
                request.LayoutId,
                request.ExpectedCatalogRevision,
                request.ExpectedDefinitionRevision),
            request,
            requestAccount,
            token);

    /// <summary>
    /// Account and mount problems come back as a false result with an error code, not as an
    /// exception; on success it returns the catalog snapshot and a fresh view of the organization
    /// files.
    /// </summary>
    private async Task<HardwareConnectionsResult> HardwareConnectionsAsync(
        OperatorAccountOwner owner,
        ReadHardwareConnectionsRequest request,
        SaveHardwareConnectionRequest? write,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        // The snapshot is captured once and used for every check below. A save records the user id
        // as its operator, so an empty Guid is refused just like a missing one.
        var captured = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(captured) ||
            captured.AuthorizedOrganizationId is not { } org ||
            captured.UserId is not { } operatorId || operatorId == Guid.Empty)
            return new HardwareConnectionsResult(false, captured, OrganizationFilesSnapshot.Empty, null, "auth_required");
        // A caller whose snapshot no longer matches the current account is refused before any file
        // work starts.
        if (captured != requestAccount)
            return new HardwareConnectionsResult(
                false,
                captured,
                OrganizationFilesSnapshot.Empty,
                null,
                "auth_account_changed");
        // Filled in by the operation lambda; it is returned only when the operation reports
        // success.
        HardwareConnectionsSnapshot? catalog = null;
        // The lambda returns null on success or an error code string, which the operation's result
        // carries as Success and ErrorMessage.
        var result = await owner.RunOrganizationOperationAsync(org, async _ =>
        {
            try
            {
                // Writes are refused while native file setup is blocked, but reads still go ahead
                // and come back marked as not writable.
                if (write is not null && NativeFileSetupBlocked)
                    return "organization_session_active";
                OrganizationFileOwner? files;
                // Takes a reference to the shared organization files under the lock, then uses
                // that local copy outside it.
                lock (accountGate)
                {
                    files = organizationFiles;
                }
                // A null files also fails here, since the null-conditional gives null, which is
                // not equal to org. MountId is read only after the first test passes, so files is
                // never null at that point.
                if (files?.Snapshot.OrganizationId != org || files.Snapshot.MountId != request.MountId)
                    return "organization_mount_changed";
                // Package operators may only save a row that is unchanged from the stored one;
                // PackageDoorConnectionRefusalAsync returns a code to refuse, or null to let the
                // save go on.
                if (write is not null && UserAccountOperating.IsPackageOperator(captured) &&
                    await PackageDoorConnectionRefusalAsync(files, request, write).ConfigureAwait(false) is
                        { } packageRefusal)
                    return packageRefusal;
                // With no write this only reads. A save also passes the connection, the id to
                // clear, the operator and the current UTC time.
                var owned = write is null
                    ? await files.ReadHardwareConnectionsAsync(
                        request.MountId,
                        request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision).ConfigureAwait(false)
                    : await files.SaveHardwareConnectionAsync(
                        request.MountId,
                        request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision,
                        write.Connection,
                        write.ClearConnectionId,
                        operatorId,
                        DateTimeOffset.UtcNow).ConfigureAwait(false);
                // Runs after every successful read or save, using the layout and connections the
                // files returned.
                ObserveDriverUsageConfiguration(
                    owned.OrganizationId,
                    owned.LayoutId,
                    owned.Connections);
                // Checked again after the file work. The writable flag and the
                // "organization_session_active" reason are always set together.
                var writable = !NativeFileSetupBlocked;
                catalog = new HardwareConnectionsSnapshot(
                    owned.MountId,
                    owned.OrganizationId,
                    owned.LayoutId,
                    owned.CatalogRevision,
                    owned.DefinitionRevision,
                    owned.LayoutName,
                    owned.Connections,
                    writable,
                    writable ? null : "organization_session_active");
                // Null tells the organization operation that the work succeeded.
                return null;
            }
            catch (Exception exception) when (
                IsFileFailure(exception) ||
                exception is ArgumentException)
            {
                // Three known codes pass through unchanged. Any other message starting with
                // "local_hardware_", "hardware_" or "organization_hardware_" becomes
                // "organization_hardware_configuration_invalid". For example,
                // "hardware_port_missing" maps to that code, while a message with none of these
                // prefixes goes to FileFailure.
                return exception.Message is "organization_hardware_connection_unknown"
                    or "organization_hardware_capacity_exceeded"
                    or "organization_hardware_slot_taken"
                    ? exception.Message
                    : exception.Message.StartsWith("local_hardware_", StringComparison.Ordinal) ||
                      exception.Message.StartsWith("hardware_", StringComparison.Ordinal) ||
                      exception.Message.StartsWith("organization_hardware_", StringComparison.Ordinal)
                        ? "organization_hardware_configuration_invalid"
                        : FileFailure(exception);
            }
        }, token, captured).ConfigureAwait(false);
        // The account is read again after the operation. If it changed meanwhile, the call reports
        // auth_account_changed and drops the catalog even when the file work succeeded.
        var current = owner.Snapshot;
        return current != result.Account
            ? new HardwareConnectionsResult(false, current, OrganizationFilesSnapshot.Empty, null, "auth_account_changed")
            : new HardwareConnectionsResult(
                result.Success,
                current,
                ObserveOrganizationFiles(current),
                result.Success ? catalog : null,
                result.ErrorMessage);
    }

    /// <summary>
    /// A clear request or a missing connection is refused at once. Otherwise the stored row with
    /// the same ConnectionId is read at the request's expected revisions, and the save is allowed
    /// only if that row exists and equals the new row once both are passed through Comparable.
    /// </summary>
    private static async Task<string?> PackageDoorConnectionRefusalAsync(
        OrganizationFileOwner files,
        ReadHardwareConnectionsRequest request,
        SaveHardwareConnectionRequest write)
    {
        if (write.ClearConnectionId.HasValue ||
            write.Connection is not { } changed)
            return "package_layout_read_only";
        // Reads with the same mount, layout and expected revisions the save will use, so the
        // comparison is made against the same catalog state.
        var current = (await files.ReadHardwareConnectionsAsync(
            request.MountId,
            request.LayoutId,
            request.ExpectedCatalogRevision,
            request.ExpectedDefinitionRevision).ConfigureAwait(false))
            .Connections.FirstOrDefault(row => row.ConnectionId == changed.ConnectionId);
        // No stored row with that id means the save would add a new connection, so that is refused
        // too.
        return current is not null && Comparable(current) == Comparable(changed)
            ? null
            : "package_layout_read_only";
    }

    /// <summary>
    /// Builds the detector once under accountGate, using injected test parts where set and platform
    /// defaults otherwise. It throws ObjectDisposedException once stopping is set. The admission is
    /// passed as a method, so the detector can consult current state through it rather than a fixed
    /// value.
    /// </summary>
    private NativeHardwareDetector Detector()
    {
        lock (accountGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            return hardwareDetector ??= new NativeHardwareDetector(
                hardwareDetectionEnumerator ?? new PlatformSerialDeviceEnumerator(),
                hardwareDetectionNetwork ?? new SocketHardwareDetectionNetwork(),
                hardwareDetectionSerial ?? new SerialPortHardwareDetectionSerial(),
                QueryHardwareDetectionAdmission,
                hardwareDetectionTiming,
                locoNetInventoryTiming);
        }
    }

    /// <summary>
    /// The detector's admission: passive USB only while an operating session runs on the
    /// physical startup, or while the hardware runtime holds a connection; full otherwise.
    /// </summary>
    private HardwareDetectionVerdict QueryHardwareDetectionAdmission()
    {
        // An active operating session is checked first, so it wins over an open connection.
        if (OperatingSessionActive()) return HardwareDetectionVerdict.OperatingSessionActive;
        NativeHardwareConnectionOwner? hardware;
        lock (accountGate) hardware = hardwareRuntime;
        try
        {
            // A connection counts as open until its transport is released. A runtime disposed
            // between the lock and Snapshot counts as no runtime, which gives Full.
            return hardware is not null && hardware.Snapshot().Connections.Any(row => !row.TransportReleased)
                ? HardwareDetectionVerdict.HardwareConnectionOpen
                : HardwareDetectionVerdict.Full;
        }
        catch (ObjectDisposedException)
        {
            return HardwareDetectionVerdict.Full;
        }
    }

    /// <summary>
    /// The learner's admission: whether an operating session runs, and the learn facts of the
    /// hardware runtime's saved connections; unavailable without a hardware runtime.
    /// </summary>
    private RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnAdmission QueryHardwareLearnAdmission()
    {
        NativeHardwareConnectionOwner? hardware;
        // While stopping, the runtime is treated as absent, so the answer is Unavailable.
        lock (accountGate) hardware = stopping ? null : hardwareRuntime;
        if (hardware is null) return RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnAdmission.Unavailable;
        try
        {
            // LearnConnections can throw if the runtime was disposed after it was read under the
            // lock; the catch below covers that.
            return new(OperatingSessionActive(), hardware.LearnConnections());
        }
        catch (ObjectDisposedException)
        {
            return RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnAdmission.Unavailable;
        }
    }

    /// <summary>Whether the running physical startup has an operating session in progress.</summary>
    private bool OperatingSessionActive()
    {
        NativePhysicalStartupOwner? startup;
        // While stopping, there is no startup to ask, so this returns false.
        lock (accountGate) startup = stopping ? null : physicalStartup;
        if (startup is null) return false;
        try
        {
            // Only the exact status string "active" counts. A startup that is disposed or throws
            // InvalidOperationException counts as inactive.
            return startup.OperationsSnapshot().Status == "active";
        }
        catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// A connection row as the package door compares it: every field but the secrets, which a
    /// read never returns in the clear.
    /// </summary>
    private static HardwareConnectionSettings Comparable(HardwareConnectionSettings row) =>
        RedactConnectionSettings(row);

    /// <summary>
    /// Clearing hardwareDetector makes the next Detector() call build a new detector from these
    /// inputs. A null timing falls back to HardwareDetectionTiming.Immediate.
    /// </summary>
    internal void UseHardwareDetectionForTest(
        ISerialDeviceEnumerator enumerator,
        IHardwareDetectionNetwork network,
        IHardwareDetectionSerial serial,
        HardwareDetectionTiming? timing = null,
        LocoNetInventoryTiming? inventoryTiming = null)
    {
        lock (accountGate)
        {
            hardwareDetectionEnumerator = enumerator;
            hardwareDetectionNetwork = network;
            hardwareDetectionSerial = serial;
            hardwareDetectionTiming = timing ?? HardwareDetectionTiming.Immediate;
            locoNetInventoryTiming = inventoryTiming;
            hardwareDetector = null;
        }
    }

    /// <summary>
    /// This call and the four below go through Detector(), so the first one builds the detector,
    /// and all of them throw once the state is stopping.
    /// </summary>
    internal HardwareDetectionResult StartHardwareDetection(string? system = null) =>
        Detector().Start(system);

    internal HardwareDetectionResult ObserveHardwareDetection() =>
        Detector().Status();

    internal HardwareDetectionResult CancelHardwareDetection() =>
        Detector().Cancel();

    internal LocoNetInventoryResult StartLocoNetInventory(string port) =>
        Detector().StartLocoNetInventory(port);

    internal LocoNetInventoryResult ObserveLocoNetInventory() =>
        Detector().ObserveLocoNetInventory();

    /// <summary>
    /// Drains only a detector that already exists, and never builds one; with no detector it
    /// returns a completed task. Unlike Detector(), it does not check stopping.
    /// </summary>
    internal Task DrainLocoNetInventoryAsync()
    {
        lock (accountGate)
            return hardwareDetector?.DrainLocoNetInventoryAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Same pattern as the inventory drain: no detector gives a completed task, and none is
    /// created.
    /// </summary>
    internal Task DrainHardwareDetectionAsync()
    {
        lock (accountGate)
            return hardwareDetector?.DrainAsync() ?? Task.CompletedTask;
    }

    internal async Task<HardwareLayoutFeedbackResult> ReadHardwareLayoutFeedbackAsync(
        ReadHardwareLayoutFeedbackRequest request,
        CancellationToken token)
    {
        // The wait is outside the try, so Release in finally runs only after the gate was really
        // acquired. A cancelled wait throws without releasing.
        await hardwareRuntimeGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            NativeHardwareConnectionOwner? runtime;
            lock (accountGate)
                runtime = hardwareRuntime;
            // The expected runtime id is part of the scope, so a runtime that was replaced fails
            // the match even when the mount, layout and revisions all agree.
            var scope = new HardwareRuntimeRequest(
                request.MountId,
                request.LayoutId,
                request.ExpectedCatalogRevision,
                request.ExpectedDefinitionRevision,
                ExpectedRuntimeId: request.ExpectedRuntimeId);
            // Runtime identity binds the read, not describe alone: a read under
            // session A's id must never serve drained frames from session B.
            if (runtime is null || !MatchesHardwareRuntime(runtime, scope, allowDiscovery: false))
                return new HardwareLayoutFeedbackResult(false, null, "hardware_runtime_changed");
            // Offset and filter are passed to the runtime unchanged; the result comes back as the
            // runtime returns it.
            return runtime.ReadLayoutFeedback(request.Offset, request.Filter);
        }
        catch (Exception exception) when (IsFileFailure(exception) || exception is ArgumentException)
        {
            // All file and argument failures become one code, so callers cannot tell them apart.
            return new HardwareLayoutFeedbackResult(false, null, "hardware_layout_feedback_unavailable");
        }
        finally
        {
            hardwareRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Builds the learner once under accountGate. Its admission is the test override if set,
    /// otherwise QueryHardwareLearnAdmission, and it writes trace output through
    /// RuntimeTrace.Write.
    /// </summary>
    private NativeHardwareLearner Learner()
    {
        lock (accountGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            return hardwareLearner ??= new NativeHardwareLearner(
                hardwareLearnAdmission ?? QueryHardwareLearnAdmission,
                hardwareLearnClock,
                RuntimeTrace.Write);
        }
    }

    /// <summary>
    /// Dropping the cached learner makes the next Learner() call use this clock.
    /// </summary>
    internal void UseHardwareLearnClockForTest(TimeProvider clock)
    {
        lock (accountGate)
        {
            hardwareLearnClock = clock;
            hardwareLearner = null;
        }
    }

    /// <summary>
    /// As with the clock hook, the cached learner is dropped so the next Learner() call picks up
    /// this admission.
    /// </summary>
    internal void UseHardwareLearnAdmissionForTest(Func<HardwareLearnAdmission> admission)
    {
        lock (accountGate)
        {
            hardwareLearnAdmission = admission;
            hardwareLearner = null;
        }
    }

    /// <summary>
    /// Start, stop and status each sync the tap afterwards, so the runtime's observations stay
    /// attached only while the learner reports an active session id. A session that has ended is
    /// detached at the next status call.
    /// </summary>
    internal HardwareLearnResult StartHardwareLearn(HardwareLearnStartCommand request)
    {
        var owner = Learner();
        var result = owner.Start(request);
        SyncHardwareLearnTap(owner);
        return result;
    }

    internal HardwareLearnResult StopHardwareLearn(Guid learnSessionId)
    {
        var owner = Learner();
        var result = owner.Stop(learnSessionId);
        SyncHardwareLearnTap(owner);
        return result;
    }

    internal HardwareLearnResult ObserveHardwareLearn(Guid learnSessionId)
    {
        var owner = Learner();
        var result = owner.Status(learnSessionId);
        SyncHardwareLearnTap(owner);
        return result;
    }

    internal bool RecordHardwareLearnForTest(
        Guid connectionId,
        HardwareLearnCandidateKind kind,
        string protocolAddress,
        double confidence,
        string evidenceSource)
    {
        // Goes straight to the learner, without syncing the observation tap.
        return Learner().RecordObservation(connectionId, kind, protocolAddress, confidence, evidenceSource);
    }

    /// <summary>
    /// With no hardware runtime there is nothing to attach to, so it returns. An empty
    /// ActiveSessionId detaches the learner, and any other value attaches it.
    /// </summary>
    private void SyncHardwareLearnTap(NativeHardwareLearner learner)
    {
        NativeHardwareConnectionOwner? runtime;
        lock (accountGate)
            runtime = hardwareRuntime;
        if (runtime is null)
            return;
        try
        {
            if (learner.ActiveSessionId != Guid.Empty)
                runtime.Observations.Attach(learner);
            else
                runtime.Observations.Detach(learner);
        }
        catch (ObjectDisposedException)
        {
            // A concurrently disposed runtime owner cannot accept the tap.
        }
    }

    /// <summary>
    /// Never creates a learner. After Shutdown it syncs the tap, so a learner that Shutdown left
    /// with no active session is detached from the runtime.
    /// </summary>
    internal void ShutdownHardwareLearn()
    {
        NativeHardwareLearner? owner;
        lock (accountGate)
            owner = hardwareLearner;
        owner?.Shutdown();
        if (owner is not null)
            SyncHardwareLearnTap(owner);
    }

    /// <summary>
    /// The read passes null where the mutating calls pass a session and a context step. It also
    /// passes false as the final LearnStoreAsync argument, where every mutating call below passes
    /// true.
    /// </summary>
    internal Task<HardwareLearnStoreResult> ReadHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnScopeRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.ReadHardwareLearnAsync(request.MountId, request.LayoutId, null, token),
            false);

    /// <summary>
    /// Each mutating call wraps one OrganizationHardwareLearn step in MutateHardwareLearnAsync,
    /// with the request's learn session id and the current UTC time. Begin, Record and Complete
    /// pass false as the fourth argument; Decide and Unbind pass true.
    /// </summary>
    internal Task<HardwareLearnStoreResult> BeginHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnBeginRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.MutateHardwareLearnAsync(
                request.MountId,
                request.LayoutId,
                request.LearnSessionId,
                false,
                context =>
                OrganizationHardwareLearn.Begin(context, request),
                DateTimeOffset.UtcNow,
                token),
            true);

    internal Task<HardwareLearnStoreResult> RecordHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnObservationsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.MutateHardwareLearnAsync(
                request.MountId,
                request.LayoutId,
                request.LearnSessionId,
                false,
                context =>
                OrganizationHardwareLearn.RecordObservations(context, request),
                DateTimeOffset.UtcNow,
                token),
            true);

    internal Task<HardwareLearnStoreResult> DecideHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnDecisionsRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.MutateHardwareLearnAsync(
                request.MountId,
                request.LayoutId,
                request.LearnSessionId,
                true,
                context =>
                OrganizationHardwareLearn.ApplyDecisions(context, request),
                DateTimeOffset.UtcNow,
                token),
            true);

    internal Task<HardwareLearnStoreResult> UnbindHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnUnbindRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.MutateHardwareLearnAsync(
                request.MountId,
                request.LayoutId,
                request.LearnSessionId,
                true,
                context =>
                OrganizationHardwareLearn.Unbind(context, request),
                DateTimeOffset.UtcNow,
                token),
            true);

    internal Task<HardwareLearnStoreResult> CompleteHardwareLearnAsync(
        OperatorAccountOwner owner,
        HardwareLearnCompleteRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        LearnStoreAsync(owner, request.MountId, request.LayoutId, requestAccount, token,
            files => files.MutateHardwareLearnAsync(
                request.MountId,
                request.LayoutId,
                request.LearnSessionId,
                false,
                context =>
                OrganizationHardwareLearn.Complete(context, request),
                DateTimeOffset.UtcNow,
                token),
            true);

    /// <summary>
    /// Runs the same local-operation, organization and account-match checks as the connection
    /// calls. It does not require a non-empty user id, and it does not check the account again
    /// after the operation.
    /// </summary>
    internal async Task<HardwareLearnUnplacedResult> ReadHardwareLearnUnplacedAsync(
        OperatorAccountOwner owner,
        HardwareLearnScopeRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        var captured = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(captured) ||
            captured.AuthorizedOrganizationId is not { } organizationId)
            return new HardwareLearnUnplacedResult(
                false,
                ImmutableArray<HardwareLearnUnplacedObject>.Empty,
                "auth_required");
        if (captured != requestAccount)
            return new HardwareLearnUnplacedResult(
                false,
                ImmutableArray<HardwareLearnUnplacedObject>.Empty,
                "auth_account_changed");
        // Assigned inside the operation lambda; it is returned only when the operation succeeds.
        var objects = ImmutableArray<HardwareLearnUnplacedObject>.Empty;
        var result = await owner.RunOrganizationOperationAsync(organizationId, async _ =>
        {
            try
            {
                OrganizationFileOwner? files;
                lock (accountGate)
                {
                    files = organizationFiles;
                }
                // A null files fails here, because the null-conditional yields null, which never
                // equals the organization id.
                if (files?.Snapshot.OrganizationId != organizationId ||
                    files.Snapshot.MountId != request.MountId)
                    return "organization_mount_changed";
                objects = await files.ReadHardwareLearnUnplacedAsync(request.MountId, request.LayoutId, token)
                    .ConfigureAwait(false);
                return null;
            }
            catch (Exception exception) when (IsFileFailure(exception) || exception is ArgumentException)
            {
                // Exceptions map to an error code through LearnFailure, where the connection calls
                // use FileFailure.
                return LearnFailure(exception);
            }
        }, token, captured, null).ConfigureAwait(false);
        // A failed result with no message is reported as organization_mount_changed.
        return result.Success
            ? new HardwareLearnUnplacedResult(true, objects, null)
            : new HardwareLearnUnplacedResult(
                false,
                ImmutableArray<HardwareLearnUnplacedObject>.Empty,
                result.ErrorMessage ?? "organization_mount_changed");
    }
}
