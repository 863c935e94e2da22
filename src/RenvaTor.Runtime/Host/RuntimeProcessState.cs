/*
 * Holds the process-wide runtime state. This part does three jobs. It lazily opens one operator
 * account owner per configured cloud origin and disposes it on release. It reads or saves block
 * stop geometry inside an organization operation run by that owner. After a save, it queues
 * stop-marker measurement uploads and drains them. The account task and the current organization
 * file owner are read and written under the accountGate lock, so concurrent callers share one
 * account. Geometry results are discarded with "auth_account_changed" whenever the account
 * snapshot differs before or after the work.
 */
using System.Collections.Immutable;
using System.Formats.Asn1;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.AspNetCore.StaticFiles;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.DriverUsage;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core.Mesh;
using RenvaTor.Runtime.Core.HardwareDetection;
using RenvaTor.Runtime.Core.LocoNetInventory;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Core.Authentication;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable {
    /// <summary>
    /// Stores the single shared account creation task. It is set once by GetAccountAsync and read
    /// under accountGate by the observe and release paths.
    /// </summary>
    private Task<OperatorAccountOwner>? account;
    /// <summary>
    /// When set, this replaces OpenAccountAsync as the way the account owner is opened. It takes
    /// the per-origin directory, the cloud origin and the node id.
    /// </summary>
    private Func<string, Uri, Guid, Task<OperatorAccountOwner>>? accountFactory;
    private readonly FileStream ownership;
    private readonly AtomicAdmissionStore admission;
    private readonly SessionAuthority authority;
    private readonly string root;
    private readonly UnixFileIdentity? directoryIdentity;
    private readonly PackageFileObjectIdentity ownershipIdentity;
    /// <summary>
    /// Volatile so the stopping flag can be read without a lock. GetAccountAsync checks it inside
    /// accountGate and refuses to start a new account once stopping is set.
    /// </summary>
    private volatile bool stopping;
    private BackendNodeIdentityStore? nodeIdentity;
    private Task? disposal;
    private bool stopIssued;
    private DesktopTrainSyncStore? trainSyncStore;
    private bool trainSyncSendsStopped;
    private bool trainSyncReleased;
    private const int MaximumHeldIntervals = 2880;
    private Task? driverUsageTimer;
    private DriverUsageRecorder? driverUsageRecorder;
    private DriverUsageStore? driverUsageStore;
    private string? driverUsageRecordingReason;
    private bool driverUsageReleased;
    private bool reportDriverUsage;
    private DriverUsageAirgapRecipient? driverUsageAirgapRecipient;
    private NativeHardwareDetector? hardwareDetector;
    private ISerialDeviceEnumerator? hardwareDetectionEnumerator;
    private IHardwareDetectionNetwork? hardwareDetectionNetwork;
    private IHardwareDetectionSerial? hardwareDetectionSerial;
    private HardwareDetectionTiming? hardwareDetectionTiming;
    private LocoNetInventoryTiming? locoNetInventoryTiming;
    private NativeHardwareLearner? hardwareLearner;
    private TimeProvider? hardwareLearnClock;
    private Func<HardwareLearnAdmission>? hardwareLearnAdmission;
    private NativeHardwareConnectionOwner? hardwareRuntime;
    private Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>? hardwareTransportFactory;
    private TimeProvider? hardwareFeedbackClock;
    private TimeProvider? hardwareSettleClock;
    private string? hardwareOwnershipRoot;
    private InstallMilestoneStore? milestoneStore;
    private bool milestonesReleased;
    private bool reportInstallMilestones;
    private volatile bool headCountsClicks;
    private const string BindingMismatch = "native_speed_profile_binding_mismatch";
    internal const int MaximumMeasurementUploadsPerPass = 64;
    private const int MaximumSpeedProfilesPerPage = 64;
    private string? measurementDevice;
    private IMeshService? mesh;
    private MeshIdentityCustody? meshCustody;
    private MeshDnsSdDiscovery? meshDiscovery;
    private MeshTlsTransport? meshTransport;
    private RuntimeMeshComposition? meshComposition;
    private MeshWitnessClient? meshWitness;
    private MicroNodeHost? microNodes;
    private MicroNodeServerIdentityStore? microNodeIdentity;
    private NodeCalibrationOwner? nodeCalibration;
    private bool capabilityQueued;
    private OpsRealtimeMirror? opsRealtime;
    private OpsMirrorHubFactory? opsHubFactory;
    private OrganizationPackageAcquisition? acquisition;
    private CloudArtifactDownload? artifactDownload;
    private Task? acquisitionOperation;
    private CancellationTokenSource? acquisitionStop;
    private HttpMessageHandler? artifactHandlerForReplay;
    /// <summary>
    /// Equals 4 × 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    private const long ProgressTraceBytes = 4L * 1024 * 1024;
    private OrganizationFileOwner? organizationFiles;
    private LocalInstallIdentityStore? organizationInstallIdentity;
    private Func<RSA>? organizationImportIssuerFactory;
    internal const int QuarantinedPackageLimit = 8;
    internal const string QuarantineDirectoryName = "quarantine";
    private const string PackageDoorDirectoryName = "package-door";
    private NativePhonePairingOwner? phonePairing;
    private NativePhoneEndpoint? phoneEndpoint;
    private TimeProvider? phonePairingClock;
    private NativePhysicalStartupOwner? physicalStartup;
    private OrganizationSimulationSession? simulation;
    private UserAccountSnapshot? simulationAccount;
    private int switchThrowDrainsInFlight;
    private int switchThrowDrainsMostInFlight;
    private int switchThrowDrainsWaiting;
    private SwitchThrowUploadLoop? switchThrowUploads;
    internal const string PlacementRuntimeUnavailable = "placement_runtime_unavailable";
    /// <summary>
    /// Never starts account creation and never waits on pending work. It returns null unless the
    /// shared task already completed successfully, so the await below finishes without suspending.
    /// </summary>
    internal async Task<UserAccountSnapshot?> ObserveInitializedAccountAsync() {
        Task<OperatorAccountOwner>? task;
        lock (accountGate) {
            task = account;
        }
        if (task is null || !task.IsCompletedSuccessfully) {
            return null;
        }
        var owner = await task.ConfigureAwait(false);
        return owner.Snapshot;
    }
    /// <summary>
    /// Throws before taking the lock if the caller is already cancelled or no cloud origin is
    /// configured. All callers then share one creation task. A task that faulted stays stored, and
    /// later callers receive that same task.
    /// </summary>
    internal Task<OperatorAccountOwner> GetAccountAsync(
        CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var origin = StartupConfiguration.CloudOrigin
            ?? throw new InvalidOperationException(
                "account_cloud_not_configured");
        lock (accountGate) {
            ObjectDisposedException.ThrowIf(stopping, this);
            // Runs on the thread pool so the credential store opens outside the lock. Only the
            // first call assigns the task, because ??= leaves an existing task in place.
            account ??= Task.Run(async () => {
                var directory = Path.Combine(root, "user-account");
                WorkingStoreFiles.CreateDirectory(directory);
                // Hashes the origin's absolute URI with SHA-256 and hex-encodes it into a
                // 64-character directory name. Each cloud origin therefore gets its own credential
                // directory under user-account.
                var origins = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri)));
                var open = accountFactory ?? OpenAccountAsync;
                var owner = await open(Path.Combine(directory, origins),
                    origin, NodeId).ConfigureAwait(false);
                // The sign-in callback is attached before the owner is returned, so every awaiter
                // sees an owner that is already wired to ObserveOrganizationSignedIn.
                owner.OrganizationSignedIn = ObserveOrganizationSignedIn;
                return owner;
            });
            // WaitAsync cancels only this caller's wait. The shared creation task keeps running
            // for the other callers.
            return account.WaitAsync(cancellationToken);
        }
    }
    /// <summary>
    /// Opens the credential store first and then builds the device-auth transport and the owner. If
    /// either constructor throws, the transport is disposed if it was created. The credentials are
    /// then disposed in a finally block before the original exception is rethrown.
    /// </summary>
    private static async Task<OperatorAccountOwner> OpenAccountAsync(
        string directory, Uri origin, Guid node) {
        var credentials = await OperatorCredentialStore.OpenAsync(directory,
            "RenvaTorDesktop.UserAccount.v1")
            .ConfigureAwait(false);
        CloudDeviceAuthTransport? transport = null;
        try {
            transport = new CloudDeviceAuthTransport(origin, node);
            return new OperatorAccountOwner(credentials, transport);
        } catch {
            try {
                if (transport is not null) {
                    await transport.DisposeAsync().ConfigureAwait(false);
                }
            } finally {
                await credentials.DisposeAsync().ConfigureAwait(false);
            }
            throw;
        }
    }
    /// <summary>
    /// Reads the stored task under the lock and waits for it to finish. If creation failed there is
    /// no owner to dispose, so the method returns without error.
    /// </summary>
    private async Task ReleaseAccountAsync() {
        Task<OperatorAccountOwner>? work;
        lock (accountGate) {
            work = account;
        }
        if (work is null) {
            return;
        }
        OperatorAccountOwner owner;
        try {
            owner = await work.ConfigureAwait(false);
        } catch {
            return;
        }
        await owner.DisposeAsync().ConfigureAwait(false);
    }
    internal Task<BlockStopGeometryResult> ReadBlockStopGeometryAsync(
        OperatorAccountOwner owner,
        ReadBlockStopGeometryRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        BlockStopGeometryAsync(owner, request, edit: null, requestAccount, token);
    /// <summary>
    /// Converts the save request into a read request, taking the block id from the edit. The shared
    /// method then uses the same mount, layout, revision and paging fields for both paths.
    /// </summary>
    internal Task<BlockStopGeometryResult> SaveBlockStopGeometryAsync(
        OperatorAccountOwner owner,
        SaveBlockStopGeometryRequest request,
        UserAccountSnapshot requestAccount,
        CancellationToken token) =>
        BlockStopGeometryAsync(owner, new ReadBlockStopGeometryRequest(
            request.MountId,
            request.LayoutId,
            request.ExpectedCatalogRevision,
            request.ExpectedDefinitionRevision,
            request.Edit.BlockId,
            request.Offset,
            request.Filter),
            request.Edit,
            requestAccount,
            token);
    /// <summary>
    /// Checks the account twice before any file work. First, the owner's snapshot must operate
    /// locally and carry an organization id and a non-empty user id, or the result is
    /// "auth_required". Second, that snapshot must equal the caller's snapshot, or the result is
    /// "auth_account_changed". The organization operation callback returns null on success or an
    /// error code.
    /// </summary>
    private async Task<BlockStopGeometryResult> BlockStopGeometryAsync(
        OperatorAccountOwner owner,
        ReadBlockStopGeometryRequest request,
        BlockStopGeometryEdit? edit,
        UserAccountSnapshot requestAccount,
        CancellationToken token) {
        var captured = owner.Snapshot;
        if (!captured.OperatesLocally() ||
            captured.AuthorizedOrganizationId is not { } org ||
            captured.UserId is not { } operatorId ||
            operatorId == Guid.Empty) {
            return new BlockStopGeometryResult(
                false, captured, OrganizationFilesSnapshot.Empty, null,
                "auth_required");
        }
        if (captured != requestAccount) {
            return new BlockStopGeometryResult(
                false, captured, OrganizationFilesSnapshot.Empty, null,
                "auth_account_changed");
        }
        BlockStopGeometrySnapshot? geometry = null;
        OrganizationFileOwner? saved = null;
        var queued = false;
        var result = await owner.RunOrganizationOperationAsync(org,
            async _ => {
                try {
                // Only edits are refused while native file setup is blocked. Reads still go
                // through, but they come back non-editable.
                if (edit is not null && NativeFileSetupBlocked) {
                    return "organization_session_active";
                }
                OrganizationFileOwner? files;
                lock (accountGate) {
                    files = organizationFiles;
                }
                // The file owner is re-read under the lock inside the operation. If it now belongs
                // to another organization or mount, the request is refused instead of reading
                // stale files.
                if (files?.Snapshot.OrganizationId != org ||
                    files.Snapshot.MountId != request.MountId) {
                    return "organization_mount_changed";
                }
                // The files snapshot is taken before the save so the validation below can build
                // the response the caller would receive.
                var beforeFiles = ObserveOrganizationFiles(captured);
                var capture = edit is null
                    ? await files.ReadBlockStopGeometryAsync(
                        request.MountId, request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision).ConfigureAwait(false)
                    : await files.SaveBlockStopGeometryAsync(
                        request.MountId, request.LayoutId,
                        request.ExpectedCatalogRevision,
                        request.ExpectedDefinitionRevision,
                        [ToNativeStopGeometry(edit)],
                        operatorId, DateTimeOffset.UtcNow, default,
                        validateCapture: candidate => {
                        // Builds the full success response for the candidate capture, including
                        // the updated catalog revision and the new definition revision of the
                        // edited layout. This lets the response capacity check reject a capture
                        // whose response would exceed its limit.
                        var candidateGeometry = ProjectBlockStopGeometry(
                            candidate, request, editable: true);
                        var candidateFiles = beforeFiles with {
                            CatalogRevision = candidate.CatalogRevision,
                            IsChanging = false,
                            Layouts = [.. beforeFiles.Layouts.Select(row =>
                                row.LayoutId == candidate.Catalog.LayoutId
                                    ? row with {
                                        DefinitionRevision = candidate.Catalog.DefinitionRevision
                                    }
                                    : row)]
                        };
                        var candidateResult = new BlockStopGeometryResult(
                            true, captured, candidateFiles,
                            candidateGeometry, null);
                        RuntimeBlockStopGeometryRoutes.RequireResponseCapacity(
                            candidateResult);
                    }).ConfigureAwait(false);
                geometry = ProjectBlockStopGeometry(capture, request,
                    editable: !NativeFileSetupBlocked);
                // After a successful save, the file owner is kept for the drain below. A marker
                // failure or exception only sets UploadReason; the save itself is still reported
                // as a success.
                if (edit is not null) {
                    saved = files;
                    try {
                        var markerFailure = await QueueStopMarkersAsync(files, request,
                            capture, edit, org,
                            operatorId).ConfigureAwait(false);
                        queued = markerFailure is null;
                        if (markerFailure is not null) {
                            geometry = geometry with {
                                UploadReason = markerFailure
                            };
                        }
                    } catch (Exception failure) when (IsFileFailure(failure) ||
                        failure is ArgumentException) {
                        RuntimeTrace.Write("stop markers not queued for the website: " +
                            MeasurementFailure(failure));
                        geometry = geometry with {
                            UploadReason = MeasurementFailure(failure)
                        };
                    }
                }
                return null;
                } catch (Exception failure) when (IsFileFailure(failure) ||
                    failure is ArgumentException) {
                    // File failures and argument errors during the read or save become an error
                    // code for the operation result instead of propagating.
                    return BlockStopGeometryFailure(failure);
                }
            }, token, captured).ConfigureAwait(false);
        BlockStopGeometrySnapshot? written;
        // The drain runs only when the operation succeeded, the markers were queued and geometry
        // exists. Reads and unqueued saves skip it.
        if (result.Success && queued && saved is not null && geometry is not null) {
            written = geometry;
            try {
                var drain = await DrainMeasurementUploadsAsync(owner, saved,
                    written.MountId, written.LayoutId, captured, token)
                    .ConfigureAwait(false);
                // If the account changed during the drain, the saved geometry is dropped and the
                // caller is told the account changed.
                if (drain.AccountChanged) {
                    return new BlockStopGeometryResult(
                        false, owner.Snapshot, OrganizationFilesSnapshot.Empty,
                        null, "auth_account_changed");
                }
                geometry = written with {
                    PendingUploads = drain.Pending,
                    Uploaded = drain.Uploaded,
                    UploadReason = drain.Reason,
                    UploadMessage = drain.Message
                };
            } catch (Exception failure) when (IsFileFailure(failure) ||
                failure is ArgumentException) {
                // A failing upload pass leaves the markers queued, so the result reports them as
                // pending instead of failing the save.
                RuntimeTrace.Write("stop marker upload pass failed: " +
                    MeasurementFailure(failure));
                geometry = written with {
                    UploadReason = "measurement_upload_pending"
                };
            }
        }
        // Compares the current snapshot with the one the operation ran under. A sign-out or switch
        // during any of the awaits above discards the geometry.
        var final = owner.Snapshot;
        if (final != result.Account) {
            return new BlockStopGeometryResult(
                false, final, OrganizationFilesSnapshot.Empty, null,
                "auth_account_changed");
        }
        return new BlockStopGeometryResult(
            result.Success, final, ObserveOrganizationFiles(final),
            result.Success ? geometry : null, result.ErrorMessage);
    }

    /// <summary>
    /// Returns null when one upload was queued, or an error code otherwise.
    /// </summary>
    private async Task<string?> QueueStopMarkersAsync(
        OrganizationFileOwner files, ReadBlockStopGeometryRequest request,
        OrganizationBlockStopGeometryCapture capture,
        BlockStopGeometryEdit edit, Guid organizationId, Guid operatorId) {
        // Prefers the stored binding whose id matches the edit, as captured after the save. It
        // falls back to converting the edit itself.
        var supplied = capture.Catalog.Bindings.FirstOrDefault(
            row => row.Edit.BindingId == edit.BindingId)?.Edit
            ?? ToNativeStopGeometry(edit);
        // Builds the marker record from the catalog, the block, the chosen binding and the
        // previous capture. A non-null failure code is returned to the caller unchanged.
        var (markers, changed, failure) = OrganizationBlockStopGeometry
            .BlockMarkerRecord(capture.Catalog, edit.BlockId, supplied,
                capture.Previous);
        if (failure is not null) {
            return failure;
        }
        // Reads track measurements at the revisions the save produced, so the block cell id comes
        // from the same catalog state as the markers.
        var blocks = await files.ReadTrackMeasurementsAsync(
            request.MountId, request.LayoutId, capture.CatalogRevision,
            capture.Catalog.DefinitionRevision).ConfigureAwait(false);
        var block = blocks.Measurements.Blocks.FirstOrDefault(
            row => row.BlockId == edit.BlockId);
        if (block is null) {
            return "organization_measurement_block_unknown";
        }
        var device = MeasurementDevice();
        // Queues exactly one upload of kind "stop-markers" with a fresh id and the current
        // measurement time. An empty device string is sent as null.
        await files.QueueMeasurementUploadsAsync(request.MountId, request.LayoutId,
            capture.CatalogRevision, capture.Catalog.DefinitionRevision,
            [new OrganizationBlockMeasurementUpload(Guid.NewGuid(),
                organizationId, request.LayoutId, edit.BlockId,
                block.BlockCellId, "stop-markers", null, markers,
                MeasuredNow(), operatorId,
                device.Length == 0 ? null : device, null)]).ConfigureAwait(false);
        return null;
    }
}
