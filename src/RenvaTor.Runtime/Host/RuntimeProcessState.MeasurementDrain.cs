/*
 * Connects the runtime to two account-owned workflows: acquiring an organization's package, and
 * the mesh witness cloud. AcquisitionProjection is the state the acquisition publishes to the
 * account. AcquisitionPort serves the acquisition state machine. It requests export jobs, reads
 * their status and downloads the artifact, then reports progress into the projection, names the
 * layout and imports the staged file. It reads the runtime's shared fields under accountGate and
 * acquisitionGate. AccountMeshWitness resolves the signed-in operator account on every call and
 * forwards witness scope, acquire, release and take-over requests to it, or fails with
 * auth_required.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication.Cloud;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState : IAsyncDisposable
{
    /// <summary>
    /// Account projection of the package acquisition: stage, transfer
    /// progress, failure reason and the layouts offered to the organization.
    /// </summary>
    private sealed record AcquisitionProjection(
        Guid? OrganizationId,
        Guid? LayoutId,
        OrganizationAcquisitionStage Stage,
        long TransferredBytes,
        long TotalBytes,
        string? ReasonCode,
        string? OperatorMessage,
        bool CanRetry,
        bool InstallRegistered,
        string? InstallReason,
        ImmutableArray<CloudLayoutSummary> Layouts,
        long Revision,
        bool PackageUpdated)
    {
        /// <summary>
        /// Baseline projection with no organization or layout, Idle stage, zero bytes, no reasons,
        /// no layouts and revision 0. Its null OrganizationId never equals a port's organization
        /// Guid, so AcquisitionPort.Report leaves it unchanged.
        /// </summary>
        internal static AcquisitionProjection Empty { get; } = new(
            null,
            null,
            OrganizationAcquisitionStage.Idle,
            0L,
            0L,
            null,
            null,
            false,
            false,
            null,
            [],
            0L,
            false);
    }

    /// <summary>
    /// Runtime-owned adapter for the account-owned acquisition state
    /// machine. It is cancelled when the route stops, the runtime stops, or
    /// the account no longer authorizes the organization.
    /// </summary>
    private sealed class AcquisitionPort :
        RenvaTor.Runtime.Core.Organizations.IPackageAcquisitionPort
    {
        private readonly RuntimeProcessState state;
        private readonly OperatorAccountOwner accountOwner;
        private readonly Guid organizationId;
        private readonly Guid layoutId;
        /// <summary>
        /// Token of the route or runtime that owns this acquisition; it is one of the three
        /// conditions IsCancelled checks.
        /// </summary>
        private readonly CancellationToken stop;
        /// <summary>
        /// When true, RequestJobAsync tries to attach this device's installation identity to the
        /// export request.
        /// </summary>
        private readonly bool bindInstall;

        public AcquisitionPort(
            RuntimeProcessState state,
            OperatorAccountOwner accountOwner,
            Guid organizationId,
            Guid layoutId,
            CancellationToken stop,
            bool bindInstall)
        {
            this.state = state;
            this.accountOwner = accountOwner;
            this.organizationId = organizationId;
            this.layoutId = layoutId;
            this.stop = stop;
            this.bindInstall = bindInstall;
        }

        public TimeProvider Clock => TimeProvider.System;

        /// <summary>
        /// Evaluated on every read, so a stop request, runtime shutdown, sign-out or switch to
        /// another authorized organization is seen at the next check.
        /// </summary>
        public bool IsCancelled =>
            stop.IsCancellationRequested || state.stopping ||
            accountOwner.Snapshot.AuthorizedOrganizationId != organizationId;

        public Task<RenvaTor.Runtime.Core.Organizations.PackageExportAnswer> RequestJobAsync(
            CancellationToken cancellationToken)
        {
            // Guid.Empty stands for an unbound request. It stays empty when bindInstall is false
            // or when reading the identity throws one of the four listed exceptions; any other
            // exception propagates to the caller.
            Guid requestInstall = Guid.Empty;
            if (bindInstall)
            {
                try
                {
                    requestInstall = state.GetOrganizationInstallIdentity().InstallId;
                }
                catch (Exception error) when (
                    error is IOException or UnauthorizedAccessException or
                    InvalidDataException or InvalidOperationException)
                {
                    RuntimeTrace.Write(
                        "package acquisition asking unbound: " + error.GetType().Name);
                }
            }
            // Traced whether binding was skipped or failed; the export request is still sent,
            // carrying Guid.Empty.
            if (requestInstall == Guid.Empty)
            {
                RuntimeTrace.Write("package export requested without a bound installation");
            }
            return accountOwner.RequestPackageExportAsync(
                layoutId,
                requestInstall,
                cancellationToken);
        }

        /// <summary>
        /// Passes straight through to the account; the job id comes from the answer to
        /// RequestJobAsync.
        /// </summary>
        public Task<RenvaTor.Runtime.Core.Organizations.PackageStatusAnswer> ReadStatusAsync(
            Guid jobId,
            CancellationToken cancellationToken) =>
            accountOwner.ReadPackageJobAsync(jobId, cancellationToken);

        public async Task<RenvaTor.Runtime.Core.Organizations.PackageArtifactAnswer> FetchArtifactAsync(
            string url,
            string destination,
            long sizeBytes,
            string sha256,
            Action<long> progress,
            CancellationToken cancellationToken)
        {
            try
            {
                // The downloader receives the expected size and SHA-256 and returns the byte
                // total, which the success answer carries.
                long total = await state.GetArtifactDownload().FetchAsync(
                        url,
                        destination,
                        sizeBytes,
                        sha256,
                        progress,
                        cancellationToken)
                    .ConfigureAwait(false);
                return new RenvaTor.Runtime.Core.Organizations.PackageArtifactAnswer(
                    true, total, null, false, false, false);
            }
            catch (CloudAuthException error)
            {
                // Cloud failures keep their reason code, and three flags are set from it. The
                // size-mismatch flag is raised only when the declared size is above 553648128
                // bytes. For example, a mismatch on a 600000000-byte artifact sets it, but one on
                // a 1000-byte artifact does not.
                return new RenvaTor.Runtime.Core.Organizations.PackageArtifactAnswer(
                    false,
                    0L,
                    error.Reason,
                    error.Reason == "cloud_artifact_url_refused",
                    error.Reason == "cloud_artifact_expired",
                    error.Reason == "cloud_artifact_size_mismatch" &&
                        sizeBytes > 553648128L);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates unchanged instead of becoming a failure answer.
                throw;
            }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // Local I/O, access and disposed-object errors all become
                // cloud_artifact_unavailable with every flag false; other exceptions propagate.
                return new RenvaTor.Runtime.Core.Organizations.PackageArtifactAnswer(
                    false,
                    0L,
                    "cloud_artifact_unavailable",
                    false,
                    false,
                    false);
            }
        }

        /// <summary>
        /// Progress of this adapter's organization and layout enters the account projection; a
        /// report for a projection that moved on to another acquisition is dropped.
        /// </summary>
        public void Report(OrganizationAcquisitionStage stage, long transferred, long total) =>
            state.Publish(projection => projection.OrganizationId == organizationId
                && projection.LayoutId == layoutId
                    ? projection with { Stage = stage, TransferredBytes = transferred, TotalBytes = total }
                    : projection);

        /// <summary>
        /// Waits on the same Clock the port exposes; cancelling the token ends the wait early by
        /// throwing.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
            Task.Delay(delay, Clock, cancellationToken);

        /// <summary>
        /// Names the layout already on this device with the name the organization offers, when
        /// the loaded files are this organization's and a usable name is known.
        /// </summary>
        public async Task NameAsync(CancellationToken cancellationToken)
        {
            // The file owner is used only when its current snapshot belongs to this organization;
            // otherwise it is null and nothing is renamed.
            OrganizationFileOwner? files;
            lock (state.accountGate)
                files = state.organizationFiles?.Snapshot.OrganizationId == organizationId
                    ? state.organizationFiles
                    : null;
            string? name;
            // The two gates are taken one after another and never nested, so this method imposes
            // no ordering between them.
            lock (state.acquisitionGate)
                name = state.acquisitionProjection.OrganizationId == organizationId
                    ? state.acquisitionProjection.Layouts.FirstOrDefault(row => row.LayoutId == layoutId)?.Name
                    : null;
            // Blank names and names longer than 512 characters are skipped. For example, "  North
            // Wing  " is applied as "North Wing".
            if (files is null || string.IsNullOrWhiteSpace(name) || name.Length > 512) return;
            await files.RenameLayoutAsync(organizationId, layoutId, name.Trim(), cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<string?> AdmitAsync(
            string stagedPath,
            CancellationToken cancellationToken)
        {
            // Catalog revision the import is told to expect: the current one when the loaded files
            // are this organization's, otherwise 0.
            long expectedRevision;
            lock (state.accountGate)
            {
                OrganizationFileSnapshot? files = state.organizationFiles?.Snapshot;
                expectedRevision = files?.OrganizationId == organizationId
                    ? files.CatalogRevision : 0L;
            }
            string? expectedName;
            lock (state.acquisitionGate)
            {
                expectedName = state.acquisitionProjection.OrganizationId == organizationId
                    ? state.acquisitionProjection.Layouts.FirstOrDefault(
                        row => row.LayoutId == layoutId)?.Name
                    : null;
            }
            // Same name rules as NameAsync. When no usable name remains, the import also gets no
            // layout id, so the two are passed together or not at all.
            expectedName = string.IsNullOrWhiteSpace(expectedName) ||
                expectedName.Length > 512
                ? null : expectedName.Trim();
            // Imports the staged file through the runtime, passing the account owner, the expected
            // revision and the optional layout name.
            UserAccountResult import = await state.ImportOrganizationFileAsync(
                    accountOwner,
                    organizationId,
                    stagedPath,
                    expectedRevision,
                    cancellationToken,
                    expectedName is null ? null : layoutId,
                    expectedName)
                .ConfigureAwait(false);
            // Null means the staged file was admitted. A failure without a message still yields a
            // non-null code, so callers can treat any non-null value as a refusal.
            return import.Success
                ? null
                : import.ErrorMessage ?? "organization_files_unavailable";
        }
    }

    /// <summary>
    /// Adapts the signed-in operator account to the mesh witness cloud.
    /// Without a signed-in account every call fails closed with
    /// auth_required.
    /// </summary>
    private sealed class AccountMeshWitness :
        RenvaTor.Runtime.Core.Mesh.IMeshWitnessCloud
    {
        private readonly RuntimeProcessState state;
        /// <summary>
        /// TLS transport the witness reads the local package pairing from in ScopeAsync.
        /// </summary>
        private readonly RenvaTor.Runtime.Core.Mesh.MeshTlsTransport transport;

        public AccountMeshWitness(
            RuntimeProcessState state,
            RenvaTor.Runtime.Core.Mesh.MeshTlsTransport transport)
        {
            this.state = state;
            this.transport = transport;
        }

        public async Task<(Guid OrganizationId, Guid LayoutId)?> ScopeAsync(
            CancellationToken cancellationToken)
        {
            OperatorAccountOwner? owner = await SignedInAsync(cancellationToken)
                .ConfigureAwait(false);
            // Without a signed-in account, or with no authorized organization, there is no scope.
            if (owner?.Snapshot.AuthorizedOrganizationId is not { } organization)
            {
                return null;
            }
            RenvaTor.Runtime.Core.Mesh.MeshPackagePairing? pairing =
                await transport.ReadPackagePairingAsync(cancellationToken)
                    .ConfigureAwait(false);
            // The pairing must name the same organization the account authorizes. A pairing for
            // any other organization gives null even while signed in.
            return pairing is not null && pairing.OrganizationId == organization
                ? (organization, pairing.LayoutId)
                : null;
        }

        public async Task<RenvaTor.Runtime.Core.MeshWitnessCallResult>
            AcquireAsync(
                Guid organization,
                Guid layout,
                string proof,
                RenvaTor.Runtime.Core.Authentication.Cloud.CloudMeshWitnessDescriptor descriptor,
                CancellationToken cancellationToken)
        {
            OperatorAccountOwner? owner = await SignedInAsync(cancellationToken)
                .ConfigureAwait(false);
            // Not signed in gives a result with no payload and the auth_required code, so the call
            // never reaches the cloud.
            return owner is null
                ? new RenvaTor.Runtime.Core.MeshWitnessCallResult(
                    null,
                    "auth_required")
                : await owner.AcquireMeshWitnessAsync(
                        organization,
                        layout,
                        proof,
                        descriptor,
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        public async Task<RenvaTor.Runtime.Core.MeshWitnessCallResult>
            ReleaseAsync(
                Guid organization,
                Guid layout,
                long generation,
                string proof,
                CancellationToken cancellationToken)
        {
            OperatorAccountOwner? owner = await SignedInAsync(cancellationToken)
                .ConfigureAwait(false);
            // Same sign-in gate as AcquireAsync; the generation and proof are forwarded unchanged.
            return owner is null
                ? new RenvaTor.Runtime.Core.MeshWitnessCallResult(
                    null,
                    "auth_required")
                : await owner.ReleaseMeshWitnessAsync(
                        organization,
                        layout,
                        generation,
                        proof,
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        public async Task<RenvaTor.Runtime.Core.MeshWitnessCallResult>
            TakeOverAsync(
                Guid organization,
                Guid layout,
                Guid expectedHolder,
                long expectedGeneration,
                RenvaTor.Runtime.Core.Authentication.Cloud.CloudMeshWitnessDescriptor descriptor,
                CancellationToken cancellationToken)
        {
            OperatorAccountOwner? owner = await SignedInAsync(cancellationToken)
                .ConfigureAwait(false);
            // Same sign-in gate; the expected holder and generation are forwarded for the account
            // to check.
            return owner is null
                ? new RenvaTor.Runtime.Core.MeshWitnessCallResult(
                    null,
                    "auth_required")
                : await owner.TakeOverMeshWitnessAsync(
                        organization,
                        layout,
                        expectedHolder,
                        expectedGeneration,
                        descriptor,
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        private async Task<OperatorAccountOwner?> SignedInAsync(
            CancellationToken cancellationToken)
        {
            // Cancellation is observed before any account state is read.
            cancellationToken.ThrowIfCancellationRequested();
            Task<OperatorAccountOwner?>? task;
            // The account task is read under accountGate; it is only awaited after the lock is
            // released.
            lock (state.accountGate)
            {
                task = state.account;
            }
            // A sign-in still in progress, faulted or cancelled counts as signed out. Because only
            // successfully completed tasks get past this check, the await below never waits.
            if (task is null || !task.IsCompletedSuccessfully)
            {
                return null;
            }
            OperatorAccountOwner? owner = await task.ConfigureAwait(false);
            UserAccountSnapshot? snapshot = owner?.Snapshot;
            // Even a loaded account is treated as absent unless its snapshot status is SignedIn.
            return snapshot?.Status == UserAccountStatus.SignedIn
                ? owner
                : null;
        }
    }
}
