/*
 * Opens, stops and releases the runtime host that owns a data root, and runs the desktop train
 * sync and driver usage recording that live alongside it. The constructor takes the writer lock
 * file and builds the signing, admission and state owners, and OpenAsync then adds node identity,
 * calibration, mesh and micro nodes, disposing everything if any step fails. Stop sets the stop
 * flags under the gates and releases the host owners at most once. DisposeAsync starts one
 * detached release that waits for those owners and closes the signer and lock last. Train sync
 * captures go to a store and are sent by per-organization drains chained onto one worker task, and
 * driver usage counting runs on its own gate and worker.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Guards the account, the stopping flag and the phone pairing; Stop takes it inside
    /// disposalGate, so that gate comes first when both are held.
    /// </summary>
    private readonly object accountGate = new();
    private readonly List<RuntimeBrakingCaptureEntry> brakingCaptures = [];
    private readonly RuntimeBoundaryTrace diagnostic = RuntimeBoundaryTrace.Current;
    private readonly object disposalGate = new();
    /// <summary>
    /// Completed by the first Stop that releases the host owners, either with success or with the
    /// first failure; ReleaseAsync waits on it, and continuations run asynchronously so they never
    /// run inline on the thread calling Stop.
    /// </summary>
    private readonly TaskCompletionSource stoppedOwners = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    internal Guid InstanceId { get; } = Guid.NewGuid();
    /// <summary>
    /// Prefers the informational version attribute and falls back to the assembly version when that
    /// attribute is absent.
    /// </summary>
    internal string Version { get; } = typeof(RuntimeProcessState).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion
        ?? typeof(RuntimeProcessState).Assembly.GetName().Version!.ToString();
    private readonly object trainSyncGate = new();
    /// <summary>
    /// Lets only one caller at a time open or release the train sync store, so a release cannot
    /// overlap a half-finished open.
    /// </summary>
    private readonly SemaphoreSlim trainSyncOpen = new(1, 1);
    private readonly CancellationTokenSource trainSyncStop = new();
    /// <summary>
    /// Organizations with a drain already pending; a second request for the same organization is
    /// dropped while it is listed here.
    /// </summary>
    private readonly HashSet<Guid> trainSyncDrainsQueued = [];
    private readonly Dictionary<Guid, DesktopTrainSyncGraph> trainSyncGraphs = [];
    /// <summary>
    /// Tail of the continuation chain, so train sync drains run one after another, in the order
    /// they were requested.
    /// </summary>
    private Task trainSyncWork = Task.CompletedTask;
    private readonly object driverUsageGate = new();
    private readonly CancellationTokenSource driverUsageStop = new();
    private readonly CancellationTokenSource driverUsageSendStop = new();
    private readonly SemaphoreSlim driverUsageOpen = new(1, 1);
    private readonly List<DriverUsageInterval> driverUsageHeld = [];
    private readonly HashSet<Guid> driverUsageDrainsQueued = [];
    private Task driverUsageWork = Task.CompletedTask;
    private TimeProvider driverUsageClock = TimeProvider.System;
    /// <summary>
    /// Stays in place until ConfigureDriverUsageAirgap replaces it with the reason from the
    /// recipient lookup.
    /// </summary>
    private string driverUsageAirgapReason = "airgap_recipient_key_not_configured";
    private readonly HashSet<(Guid Organization, string Driver, string Kind, string Day)> driverUsageObserved = [];
    private readonly SemaphoreSlim hardwareRuntimeGate = new(1, 1);

    private readonly object milestoneGate = new();
    private readonly HashSet<(Guid organization, string key)> knownMilestones = [];
    private readonly HashSet<Guid> milestoneDrainsQueued = [];
    private readonly CancellationTokenSource milestoneStop = new();
    private readonly SemaphoreSlim milestoneOpen = new(1, 1);
    private Task milestoneWork = Task.CompletedTask;
    private TimeProvider milestoneClock = TimeProvider.System;
    private TaskCompletionSource clicksWantedChanged = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private TimeProvider measurementClock = TimeProvider.System;
    private readonly object capabilityGate = new();
    private readonly CancellationTokenSource capabilityStop = new();
    private Task capabilityWork = Task.CompletedTask;
    /// <summary>
    /// Starting report, used until a capability measurement has run.
    /// </summary>
    private NodeCapabilityReportState capabilityReport = new("waiting", "not_measured", null);
    private TimeProvider capabilityClock = TimeProvider.System;

    private readonly object opsRealtimeGate = new();
    private readonly object acquisitionGate = new();
    private AcquisitionProjection acquisitionProjection = AcquisitionProjection.Empty;
    private readonly SemaphoreSlim paperworkExport = new(1, 1);
    private readonly List<RuntimeSensorCalibrationEntry> sensorCalibrations = [];
    private readonly SemaphoreSlim switchThrowDrainGate = new(1, 1);

    private RuntimeProcessState(
        string root,
        RuntimeStartupConfiguration configuration,
        TimeProvider? authenticationClock)
    {
        this.root = root;
        StartupConfiguration = configuration;
        // The directory is created first and then reopened; comparing the two identities below
        // detects a root that was swapped between the create and the open.
        var created = PrivateDirectoryPublication.CreatePrivate(root, null, null);
        using (var held = CapturedJournalNative.OpenDirectory(root))
        {
            if (CapturedJournalNative.Identity(held, true) != created)
                throw new IOException("runtime_data_root_changed");
        }
        if (!OperatingSystem.IsWindows())
            directoryIdentity = UnixFileIdentity.Read(root);
        // The writer lock file is held for the life of this state; it is released only after the
        // signer on release, and on any constructor failure.
        ownership = WorkingStoreFiles.OpenPrivate(
            Path.Combine(root, "runtime.writer.lock"), FileMode.OpenOrCreate);
        try
        {
            // The lock file's identity is captured before VerifyRoot, once the lock is held.
            ownershipIdentity = PackageFileObjectIdentity.Read(ownership);
            VerifyRoot();
            var admissionRoot = Path.Combine(root, "admission");
            WorkingStoreFiles.CreateDirectory(admissionRoot);
            admission = new AtomicAdmissionStore(admissionRoot);
            // Inner failures dispose the signer here, and the outer catch then
            // releases the writer lock, so a failed open leaves nothing held.
            try
            {
                authority = new SessionAuthority(admission);
                Signer = new SidecarJwtSigner(authenticationClock);
                Authentication = new SidecarAuthentication(
                    Signer,
                    () => authority.Snapshot,
                    Version,
                    authenticationClock);
                // The epoch is the per-instance GUID, so projections from two state instances
                // never share an epoch, even over the same root.
                Projection = new EngineStateProjectionOwner(
                    capacity: 1024,
                    maximumWaiters: 128,
                    epoch: InstanceId);
                Workspace = new WorkspaceScopeOwner(
                    maximumLeases: 128,
                    maximumOwnershipClaims: 256,
                    maximumGrants: 128,
                    hostGeneration: InstanceId);
                // Request admission shares the same signer and authentication, so tokens it checks
                // come from this instance's signer.
                Requests = new RuntimeRequestAdmissionOwner(
                    InstanceId, Signer, Authentication, 1024);
            }
            catch
            {
                // Signer may still be null if the failure came before it was assigned.
                Signer?.Dispose();
                throw;
            }
        }
        catch
        {
            // Any failure after the lock file was opened releases it, so a failed construction
            // leaves the root free for another writer.
            ownership.Dispose();
            throw;
        }
    }

    internal static async Task<RuntimeProcessState> OpenAsync(
        string root,
        RuntimeStartupConfiguration configuration,
        CancellationToken cancellationToken = default,
        Func<string, Uri, Guid, Task<OperatorAccountOwner>>? accountFactory = null,
        TimeProvider? authenticationClock = null,
        Func<System.Security.Cryptography.RSA>? organizationImportIssuerFactory = null,
        Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>? hardwareTransportFactory = null,
        TimeProvider? hardwareFeedbackClock = null,
        TimeProvider? hardwareSettleClock = null,
        HttpMessageHandler? artifactHandler = null,
        OpsMirrorHubFactory? opsHubFactory = null,
        bool reportInstallMilestones = true,
        NodeCalibrationOptions? nodeCalibration = null,
        Func<MeshHostContext, IMeshService>? meshService = null,
        bool reportDriverUsage = true,
        string? driverUsageAirgapPublicKey = null,
        string? driverUsageAirgapKeyId = null,
        Func<MicroNodeHostOptions, MicroNodeHostOptions>? microNodes = null,
        RuntimeMeshOptions? mesh = null,
        RuntimeMeshComposition? meshComposition = null,
        string? hardwareOwnershipRoot = null,
        TimeProvider? phonePairingClock = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        cancellationToken.ThrowIfCancellationRequested();
        // The constructor has already taken the writer lock, so every later failure must go
        // through DisposeAsync in the catch below.
        var state = new RuntimeProcessState(root, configuration, authenticationClock)
        {
            accountFactory = accountFactory,
            organizationImportIssuerFactory = organizationImportIssuerFactory,
            hardwareTransportFactory = hardwareTransportFactory,
            hardwareOwnershipRoot = hardwareOwnershipRoot,
            hardwareFeedbackClock = hardwareFeedbackClock,
            hardwareSettleClock = hardwareSettleClock,
            phonePairingClock = phonePairingClock,
            artifactHandlerForReplay = artifactHandler,
            opsHubFactory = opsHubFactory,
            reportInstallMilestones = reportInstallMilestones,
            reportDriverUsage = reportDriverUsage
        };
        // Without an explicit key, the cloud origin decides which airgap key this install uses.
        var (publicKey, keyId) = driverUsageAirgapPublicKey is null
            ? DriverUsageAirgapRecipients.For(configuration.CloudOrigin)
            : (driverUsageAirgapPublicKey, driverUsageAirgapKeyId);
        state.ConfigureDriverUsageAirgap(publicKey, keyId);
        try
        {
            state.nodeIdentity = await BackendNodeIdentityStore
                .OpenAsync(Path.Combine(root, "node-identity"), cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            var identity = await state.nodeIdentity.ReadAsync(cancellationToken).ConfigureAwait(false);
            // The root is checked again after the awaits, because the directory could have changed
            // while node identity was being read.
            state.VerifyRoot();
            // The identity must be Available and carry a non-empty id; an Available identity whose
            // id is Guid.Empty still fails with runtime_node_identity_unavailable.
            if (identity.Availability is not NodeIdentityAvailability.Available
                || identity.NodeId is not { } nodeId || nodeId == Guid.Empty)
                throw new IOException("runtime_node_identity_unavailable");
            state.NodeId = nodeId;
            state.OpenNodeCalibration(nodeCalibration);
            await state.OpenMeshAsync(meshService, mesh, meshComposition, cancellationToken).ConfigureAwait(false);
            state.OpenMicroNodes(microNodes);
            // Last cancellation check; once the switch throw uploads start, the open runs to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();
            state.StartSwitchThrowUploads(
                TimeProvider.System,
                SwitchThrowUploadLoop.DefaultInterval,
                SwitchThrowUploadLoop.DefaultCheckPeriod);
            return state;
        }
        catch
        {
            // Releases whatever was opened so far before the original exception is rethrown.
            await state.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal void Stop()
    {
        // Request admission is stopped first so no new request enters while the rest shuts down.
        Requests.Stop();
        NativePhonePairingOwner? releasedPairing;
        var releaseHost = false;
        lock (disposalGate)
        {
            lock (accountGate)
            {
                // The simulation, the stopping flag and the pairing change together under
                // accountGate, so readers under that gate see one consistent state.
                simulation?.RequestStop();
                stopping = true;
                // Taking the pairing out under the lock makes exactly one caller responsible for
                // disposing it.
                releasedPairing = phonePairing;
                phonePairing = null;
            }

            // Only the first Stop releases node identity, projection and workspace; later calls
            // repeat the earlier steps and return before that part.
            if (!stopIssued)
            {
                stopIssued = true;
                releaseHost = true;
            }
        }

        // Wait outside both gates: the native thread may still be finishing its
        // last claim, which publishes an accepted result under disposalGate.
        releasedPairing?.Dispose();

        // An owner that was already disposed by an earlier release is skipped, so a repeated Stop
        // does not throw.
        try { ShutdownHardwareLearn(); }
        catch (ObjectDisposedException) { }
        try { StopOpsRealtime(); }
        catch (ObjectDisposedException) { }
        lock (capabilityGate)
            capabilityStop.Cancel();
        StopMesh();
        if (!releaseHost)
            return;

        // Each release step runs even if an earlier one threw; only the first failure is kept and
        // passed to stoppedOwners.
        Exception? failure = null;
        try { nodeIdentity?.Dispose(); }
        catch (Exception exception) { failure = exception; }
        try { Projection.Stop(); }
        catch (Exception exception) { failure ??= exception; }
        try { Workspace.Stop(); }
        catch (Exception exception) { failure ??= exception; }
        if (failure is null)
            stoppedOwners.TrySetResult();
        else
            stoppedOwners.TrySetException(failure);
    }

    public ValueTask DisposeAsync()
    {
        // Called before Stop so request admission knows an external join is pending before it is
        // stopped.
        Requests.RequireExternalJoin();
        Stop();
        lock (disposalGate)
        {
            // The release runs detached from the caller: a later caller observes the
            // same task. Only a faulted release that still retains native hardware is
            // started again, so a retry owns what it left behind.
            if (disposal is null || (disposal.IsFaulted && NativeHardwareRetained))
            {
                // SuppressFlow throws when flow is already suppressed, so the check avoids that;
                // either way the release does not carry the caller's async-local values.
                if (ExecutionContext.IsFlowSuppressed())
                    disposal = Task.Run(ReleaseAsync);
                else using (ExecutionContext.SuppressFlow())
                    disposal = Task.Run(ReleaseAsync);
            }

            // Each caller wraps the same task, so concurrent and repeated disposals all observe
            // one release.
            return new ValueTask(disposal);
        }
    }

    private async Task ReleaseAsync()
    {
        try
        {
            // Switch throw uploads are stopped before any other owner is released.
            await StopSwitchThrowUploadsAsync().ConfigureAwait(false);
            var meshReleased = RunDetached(ReleaseMeshAsync);
            // Mesh release finishes before the rest starts; its failure is ignored here but still
            // surfaces through WhenAll below, which awaits the same task.
            try { await meshReleased.ConfigureAwait(false); }
            catch (Exception) { }
            try
            {
                // WhenAll waits for every release even when one fails, then throws, so no release
                // is left running.
                await Task.WhenAll(
                    stoppedOwners.Task,
                    RunDetached(() => Requests.Drained),
                    RunDetached(() => Projection.Drained),
                    RunDetached(() => Workspace.Drained),
                    RunDetached(() => nodeIdentity?.Drained ?? Task.CompletedTask),
                    RunDetached(ReleaseOpsRealtimeAsync),
                    meshReleased,
                    RunDetached(ReleaseResourcesAsync))
                    .ConfigureAwait(false);
            }
            finally
            {
                // Micro nodes are released last, and in a finally block, so they are released even
                // when an owner above failed.
                await RunDetached(ReleaseMicroNodesAsync).ConfigureAwait(false);
            }
        }
        finally
        {
            // While native hardware is still retained, the signer and writer lock
            // stay open so a later DisposeAsync retry can finish the release.
            if (!NativeHardwareRetained)
            {
                // The writer lock is disposed in a finally block, so it is released even if
                // disposing the signer throws.
                try { Signer.Dispose(); }
                finally
                {
                    ownership.Dispose();
                }
            }
        }
    }

    private async Task RecordDesktopTrainSyncAsync(
        Guid organizationId,
        Guid layoutId,
        DesktopTrainSyncCapture capture,
        CancellationToken cancellationToken = default)
    {
        // The store is opened on first use and reused after that.
        var store = await OpenDesktopTrainSyncStoreAsync(cancellationToken).ConfigureAwait(false);
        await store.RecordAsync(
                organizationId,
                layoutId,
                capture.Trains,
                capture.Removed,
                cancellationToken)
            .ConfigureAwait(false);
        // The drain is requested only after the capture is stored, so a failed record queues no
        // send.
        RequestDesktopTrainSyncDrain(organizationId);
    }

    /// <summary>
    /// Queues one drain of the organization's recorded captures behind the current
    /// train sync work. A request after a host stop, after sends stopped or while a
    /// drain for the organization is already queued is ignored.
    /// </summary>
    private void RequestDesktopTrainSyncDrain(Guid organizationId)
    {
        // stopping is read without the lock as an early exit; the locked checks below are the ones
        // that stop new drains.
        if (organizationId == Guid.Empty || stopping) return;
        lock (trainSyncGate)
        {
            // HashSet.Add returns false when the organization is already queued, which drops the
            // duplicate request.
            if (trainSyncSendsStopped || trainSyncReleased || !trainSyncDrainsQueued.Add(organizationId)) return;
            // The token is taken under the lock so a drain never gets a token from a source that
            // has already been disposed.
            var stop = trainSyncStop.Token;
            // The continuation runs whatever the previous drain's outcome was, and Unwrap makes
            // the chain's tail the drain's own task rather than the task that started it.
            trainSyncWork = trainSyncWork.ContinueWith(
                _ => DrainDesktopTrainSyncAsync(organizationId, stop),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();
        }
    }

    private async Task DrainDesktopTrainSyncAsync(Guid organizationId, CancellationToken token)
    {
        while (true)
        {
            DesktopTrainSyncStore store;
            lock (trainSyncGate)
            {
                // Clearing the queued mark first lets a capture recorded during this pass queue
                // another drain.
                trainSyncDrainsQueued.Remove(organizationId);
                if (trainSyncSendsStopped || trainSyncReleased) return;
                trainSyncGraphs.Remove(organizationId);
                // A store that is missing here ends the drain with ObjectDisposedException,
                // outside the logging catch.
                store = trainSyncStore ?? throw new ObjectDisposedException(nameof(RuntimeProcessState));
            }
            try
            {
                // Captures are sent with the signed-in operator's grant; with no account yet,
                // or one that failed to open, they wait in the store for a later pass.
                Task<OperatorAccountOwner>? opening;
                lock (accountGate) opening = account;
                // With no account, or one still opening or failed, the drain returns without the
                // 30-second retry; the next recorded capture queues a new drain.
                if (opening is null || !opening.IsCompletedSuccessfully) return;
                var owner = await opening.ConfigureAwait(false);
                foreach (var batch in await store.ReadWaitingAsync(organizationId, token).ConfigureAwait(false))
                {
                    var answer = await owner.SyncDesktopTrainsAsync(
                        organizationId, batch.LayoutId, batch.Payload, token).ConfigureAwait(false);
                    // The reason falls back to the outcome's name when the answer carries none.
                    var reason = ClipTrainSyncReason(answer.Reason ?? answer.Outcome.ToString());
                    // An Accepted answer without a receipt does not complete the batch; it falls
                    // through to the note and break below.
                    if (answer.Outcome == DesktopTrainSyncUploadOutcome.Accepted && answer.Receipt is { } receipt)
                    {
                        await store.CompleteAsync(batch.OperationId, receipt, token).ConfigureAwait(false);
                        continue;
                    }
                    if (answer.Outcome is DesktopTrainSyncUploadOutcome.Dropped or DesktopTrainSyncUploadOutcome.NotPermitted)
                    {
                        // The cloud will never take this batch; it leaves the queue with its reason.
                        await store.DropAsync(batch.OperationId, reason, token).ConfigureAwait(false);
                        continue;
                    }
                    // Waiting, a refresh or an account change keeps the batch, notes why, and
                    // ends this pass so the order of the remaining batches is kept.
                    await store.NoteAsync(batch.OperationId, reason, token).ConfigureAwait(false);
                    break;
                }
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                RuntimeTrace.Write("desktop train sync drain failed: " + exception.GetType().Name);
            }
            lock (trainSyncGate)
            {
                // The organization is marked queued during the wait, so requests then are dropped
                // and the next loop pass picks up their captures.
                if (!trainSyncReleased)
                    trainSyncDrainsQueued.Add(organizationId);
            }
            // Retries every 30 seconds until the stop token is cancelled.
            try { await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        }
    }

    /// <summary>
    /// Counts UTF-16 characters; a 200-character reason keeps its first 128, and one of 128 or
    /// fewer is returned unchanged.
    /// </summary>
    private static string ClipTrainSyncReason(string value) => value.Length <= 128
        ? value : value[..128];

    private async Task<DesktopTrainSyncStore> OpenDesktopTrainSyncStoreAsync(CancellationToken token)
    {
        await trainSyncOpen.WaitAsync(token).ConfigureAwait(false);
        try
        {
            lock (trainSyncGate)
            {
                if (trainSyncStore is not null) return trainSyncStore;
                // After a release, no new store is opened.
                ObjectDisposedException.ThrowIf(trainSyncReleased, this);
            }
            string path;
            lock (accountGate)
            {
                // A stopping host may still use an existing store but refuses to create one.
                ObjectDisposedException.ThrowIf(stopping && trainSyncStore is null, this);
                VerifyRoot();
                var baseUri = StartupConfiguration.CloudOrigin ?? throw new InvalidOperationException(
                    "account_cloud_not_configured");
                var root = Path.Combine(this.root, "desktop-train-sync");
                WorkingStoreFiles.CreateDirectory(root);
                // Each cloud origin gets its own folder, named by the uppercase hex SHA-256 of its
                // absolute URI (64 characters), so captures for different origins never mix.
                path = Path.Combine(
                    root,
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                        baseUri.AbsoluteUri))));
                WorkingStoreFiles.CreateDirectory(path);
            }

            // Opening happens outside both locks; the semaphore still keeps a concurrent open or
            // release out.
            var store = DesktopTrainSyncStore.Open(path);
            lock (trainSyncGate)
                trainSyncStore = store;
            return store;
        }
        finally { trainSyncOpen.Release(); }
    }

    /// <summary>
    /// Stops new sends and waits for an in-flight send to return.
    /// </summary>
    private async Task StopDesktopTrainSyncSendsAsync()
    {
        Task work;
        lock (trainSyncGate)
        {
            // The flag is set before cancelling, so a drain that wakes up sees the stop and
            // returns.
            trainSyncSendsStopped = true;
            work = trainSyncWork;
        }
        trainSyncStop.Cancel();
        // Awaits the chain's tail, which covers any send in flight; a failure is only logged so
        // release can go on.
        try { await work.ConfigureAwait(false); }
        catch (Exception exception) { RuntimeTrace.Write("desktop train sync worker release failed: " + exception.GetType().Name); }
    }

    private async Task ReleaseDesktopTrainSyncStoreAsync()
    {
        // Wait for a concurrent open to finish first, then close and admit no more store.
        await trainSyncOpen.WaitAsync().ConfigureAwait(false);
        DesktopTrainSyncStore? store;
        try
        {
            lock (trainSyncGate)
            {
                // Setting the flag under the lock makes any later open throw and any later drain
                // return.
                trainSyncReleased = true;
                store = trainSyncStore;
                trainSyncStore = null;
            }
        }
        finally { trainSyncOpen.Release(); }
        // The store is disposed outside the lock and semaphore, after it was detached from the
        // state.
        if (store is not null) await store.DisposeAsync().ConfigureAwait(false);
        trainSyncStop.Dispose();
        // After this, a later open fails when waiting on the disposed semaphore.
        trainSyncOpen.Dispose();
    }

    internal void UseDriverUsageClockForTest(TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        lock (driverUsageGate)
        {
            // The recorder takes the clock when it is created, so the clock can only be swapped
            // before the first recorder exists.
            if (driverUsageRecorder is not null)
                throw new InvalidOperationException("driver_usage_already_recording");
            driverUsageClock = clock;
        }
    }

    private void ConfigureDriverUsageAirgap(string? publicKeyBase64, string? keyId)
    {
        // The recipient and its reason come from one lookup, so the two always match.
        var (recipient, reason) = DriverUsageAirgapRecipient.From(publicKeyBase64, keyId);
        driverUsageAirgapRecipient = recipient;
        driverUsageAirgapReason = reason;
    }

    // Created on first use, which also starts the driver usage timer.
    private DriverUsageRecorder DriverUsageRecorderInstance
    {
        get
        {
            lock (driverUsageGate)
            {
                // Creating the recorder and starting the timer under the gate gives one recorder
                // and one timer start, even under concurrent first use.
                if (driverUsageRecorder is null)
                {
                    driverUsageRecorder = new DriverUsageRecorder(driverUsageClock);
                    StartDriverUsageTimer();
                }
                return driverUsageRecorder;
            }
        }
    }

    /// <summary>Wraps a transport factory so that each opened transport is counted for
    /// driver usage. An open after driver usage was released is not counted, and a
    /// counting failure still returns the transport.</summary>
    private Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>> CountDriverUsage(
        Guid organizationId,
        Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>> open)
        => async (endpoint, cancellation) =>
        {
            // A failed open propagates to the caller and counts nothing.
            var transport = await open(endpoint, cancellation).ConfigureAwait(false);
            try
            {
                if (driverUsageReleased) return transport;
                var connection = DriverUsageRecorderInstance.Open(organizationId, endpoint.Protocol);
                // A null connection means this open is not counted, and the transport is returned
                // unwrapped.
                return connection is null ? transport : DriverUsageTransport.Wrap(transport, connection);
            }
            catch (Exception exception)
            {
                NoteDriverUsageFailure("driver_usage_count_failed", exception);
                return transport;
            }
        };

    /// <summary>Records the organization's configured hardware endpoints for driver usage.
    /// The rows are converted at once; reconciling them with the store runs on the shared
    /// driver usage worker.</summary>
    private void ObserveDriverUsageConfiguration(
        Guid organizationId,
        Guid layoutId,
        IEnumerable<HardwareConnectionSettings> rows)
    {
        if (organizationId == Guid.Empty || layoutId == Guid.Empty || stopping) return;
        // Only the converted endpoint rows travel to the worker.
        IReadOnlyList<DriverUsageConfiguredRow> captured;
        // The rows are converted on the caller's thread, so the worker never enumerates the
        // caller's sequence later.
        try { captured = DriverUsageHardware.Rows(rows); }
        catch (Exception exception)
        {
            NoteDriverUsageFailure("driver_usage_configuration_unreadable", exception);
            return;
        }
        // The timestamp is taken and truncated when the rows are observed, not when the worker
        // later runs.
        var observed = DriverUsageRecorder.Truncate(driverUsageClock.GetUtcNow());
        EnqueueDriverUsage(async token =>
        {
            var store = await OpenDriverUsageStoreAsync(token).ConfigureAwait(false);
            // Without a store, the rows are dropped without reconciling.
            if (store is null) return;
            var reported = await store.ReconcileLayoutAsync(
                organizationId, layoutId, captured, observed, token).ConfigureAwait(false);
            // Each entry returned by the reconcile is traced with its organization and, when
            // present, its hardware interface.
            foreach (var entry in reported)
                RuntimeTrace.Write($"driver usage {entry.DriverId} {entry.EventKind} organization {organizationId:D}"
                    + (entry.HardwareInterface is null ? "" : $" via {entry.HardwareInterface}"));
        });
    }
}
