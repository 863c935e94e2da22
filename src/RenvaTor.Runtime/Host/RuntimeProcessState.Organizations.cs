/*
 * Keeps one organization file store, one install identity and one package door record for each
 * cloud origin under the runtime root. Each lives in a directory named by the SHA-256 hex of the
 * origin's absolute URI, and the first two are created on first use and cached in fields under
 * accountGate. The request methods check their arguments and the account snapshot, then run their
 * work through the account owner's organization operation and turn file exceptions into short
 * failure words. Opening a package records which transport was admitted, so a later resume can
 * export those same bytes and open them again. Teardown cancels any acquisition, waits for the
 * account release and then disposes the cached file owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState
{
    /// <summary>
    /// Checks stopping and the cloud origin before looking at the cache, so a cached store is still
    /// refused once stopping is set or when no origin is configured.
    /// </summary>
    private LocalInstallIdentityStore? GetOrganizationInstallIdentity()
    {
        lock (accountGate)
        {
            // ObjectDisposedException derives from InvalidOperationException, so the catch filters
            // that use IsFileFailure catch this too, and FileFailure maps it to
            // organization_files_stopping.
            ObjectDisposedException.ThrowIf(stopping, this);
            VerifyRoot();
            var cloudOrigin = StartupConfiguration.CloudOrigin
                ?? throw new InvalidOperationException("account_cloud_not_configured");
            if (organizationInstallIdentity is not null)
            {
                return organizationInstallIdentity;
            }

            var organizationRoot = Path.Combine(root, "install-identity");
            WorkingStoreFiles.CreateDirectory(organizationRoot);
            // The scope name is 64 uppercase hex characters (32 hash bytes). The same origin
            // always maps to the same directory, and different origins never share one.
            var scopeName = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(cloudOrigin.AbsoluteUri)));
            return organizationInstallIdentity = new LocalInstallIdentityStore(
                Path.Combine(organizationRoot, scopeName));
        }
    }

    /// <summary>
    /// Builds the file owner the same way as the install identity, but under "organizations". It
    /// also creates the per-origin account directory before handing it to the owner, which is then
    /// cached for every later caller.
    /// </summary>
    private OrganizationFileOwner? GetOrganizationFiles()
    {
        lock (accountGate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            VerifyRoot();
            var cloudOrigin = StartupConfiguration.CloudOrigin
                ?? throw new InvalidOperationException("account_cloud_not_configured");
            if (organizationFiles is not null)
            {
                return organizationFiles;
            }

            var organizationRoot = Path.Combine(root, "organizations");
            WorkingStoreFiles.CreateDirectory(organizationRoot);
            var scopeName = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(cloudOrigin.AbsoluteUri)));
            // Each cloud origin gets its own directory beneath the organization root.
            var accountRoot = Path.Combine(organizationRoot, scopeName);
            WorkingStoreFiles.CreateDirectory(accountRoot);
            // The assignment caches the owner and returns it in one step, still inside the lock,
            // so two callers cannot each build their own owner.
            return organizationFiles = new OrganizationFileOwner(accountRoot, diagnostic);
        }
    }

    /// <summary>
    /// Reports the cached owner's state without creating it. When the account does not operate
    /// locally, nothing is open, or the open organization is not the one the account is authorized
    /// for, the caller gets an empty snapshot.
    /// </summary>
    internal OrganizationFilesSnapshot ObserveOrganizationFiles(UserAccountSnapshot accountSnapshot)
    {
        lock (accountGate)
        {
            var snapshot = organizationFiles?.Snapshot;
            if (!UserAccountOperating.OperatesLocally(accountSnapshot)
                || snapshot?.OrganizationId is not { } owned
                || accountSnapshot.AuthorizedOrganizationId != owned)
            {
                // Even the empty snapshot carries the stopping flag, so a caller can tell "nothing
                // open" apart from "shutting down".
                return OrganizationFilesSnapshot.Empty with { IsStopping = stopping };
            }

            // The layouts are copied into new layout records, and stopping is the OR of the
            // owner's flag and this process's flag.
            return new OrganizationFilesSnapshot(
                snapshot.MountId,
                snapshot.OrganizationId,
                snapshot.SelectedLayoutId,
                snapshot.CatalogRevision,
                snapshot.Layouts.Select(static row => new OrganizationFileLayout(
                    row.LayoutId,
                    row.Name,
                    row.DefinitionRevision)
                {
                    OperatingStyle = row.OperatingStyle,
                    SimulationOnly = row.SimulationOnly,
                }).ToImmutableArray(),
                snapshot.IsChanging,
                snapshot.IsStopping || stopping,
                snapshot.Warning);
        }
    }

    /// <summary>
    /// Opens the organization's files. A null result from the operation means no failure word, and
    /// any returned string becomes the failure.
    /// </summary>
    internal Task<UserAccountResult> SelectOrganizationFilesAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked once here to refuse at once, and again inside the operation because the block
        // may begin while the operation waits to run.
        if (NativeFileSetupBlocked)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountOwner.Snapshot,
                "organization_session_active"));
        }

        return accountOwner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                if (NativeFileSetupBlocked)
                {
                    return "organization_session_active";
                }
                try
                {
                    // The open is given a default token, so once the operation runs the caller's
                    // token no longer stops it. The null-forgiving operator relies on
                    // GetOrganizationFiles throwing rather than returning null.
                    await GetOrganizationFiles()!.OpenAsync(organizationId, default).ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error))
                {
                    return FileFailure(error);
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Changes the selected layout only when the owner still has the account's authorized
    /// organization and the caller's mount open. The snapshot taken here is passed on to the
    /// operation along with the organization.
    /// </summary>
    internal Task<UserAccountResult> SelectOrganizationLayoutAsync(
        OperatorAccountOwner accountOwner,
        Guid mountId,
        Guid layoutId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var accountSnapshot = accountOwner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || accountSnapshot.AuthorizedOrganizationId is not { } organizationId)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountSnapshot,
                "auth_required"));
        }

        return accountOwner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                if (NativeFileSetupBlocked)
                {
                    return "organization_session_active";
                }
                try
                {
                    OrganizationFileOwner? owner;
                    // The owner is only read under the lock, never created, so this operation
                    // cannot open files that nobody selected.
                    lock (accountGate)
                    {
                        owner = organizationFiles;
                    }

                    // A missing owner makes the first comparison unequal, so the second comparison
                    // only runs when owner is non-null. A mount replaced since the request was
                    // made is reported as organization_mount_changed.
                    if (owner?.Snapshot.OrganizationId != organizationId
                        || owner.Snapshot.MountId != mountId)
                    {
                        return "organization_mount_changed";
                    }

                    await owner.SelectLayoutAsync(mountId, layoutId, default).ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error))
                {
                    return FileFailure(error);
                }
            },
            cancellationToken,
            accountSnapshot);
    }

    /// <summary>
    /// Accepts only non-blank, fully qualified paths of at most 32768 characters with no NUL
    /// character. For example, "C:\pkgs\a.rspkg" passes, while "pkgs\a.rspkg" and the
    /// drive-relative "C:a.rspkg" are refused.
    /// </summary>
    internal static bool IsOrganizationImportPath(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && path.Length <= 32768
        && path.IndexOf('\0') < 0
        && Path.IsPathFullyQualified(path);

    /// <summary>
    /// Imports a package into the organization, either as a named layout or as a plain file.
    /// </summary>
    internal Task<UserAccountResult> ImportOrganizationFileAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        string sourcePath,
        long expectedCatalogRevision,
        CancellationToken cancellationToken,
        Guid? expectedLayoutId = null,
        string? layoutName = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var accountSnapshot = accountOwner.Snapshot;
        // expectedLayoutId and layoutName must be given together or not at all. The layout id
        // cannot be Guid.Empty, and the name must be non-blank and at most 512 characters. The
        // revision must lie between 0 and long.MaxValue - 1. For example, a layout id with a null
        // name is refused as invalid.
        if (!IsOrganizationImportPath(sourcePath)
            || organizationId == Guid.Empty
            || expectedCatalogRevision is < 0 or long.MaxValue
            || expectedLayoutId == Guid.Empty
            || (expectedLayoutId.HasValue != (layoutName is not null))
            || (layoutName is not null
                && (string.IsNullOrWhiteSpace(layoutName) || layoutName.Length > 512)))
        {
            return Task.FromResult(new UserAccountResult(false, accountSnapshot, "organization_files_request_invalid"));
        }

        // This requires Ready status, not just local operation, and the argument checks above run
        // before any account check.
        if (accountSnapshot.Status != UserAccountStatus.Ready
            || accountSnapshot.AuthorizedOrganizationId is null)
        {
            return Task.FromResult(new UserAccountResult(false, accountSnapshot, "auth_required"));
        }

        // The package must target the organization the account is signed in to. Any other
        // organization is reported as an account change.
        if (accountSnapshot.AuthorizedOrganizationId != organizationId)
        {
            return Task.FromResult(new UserAccountResult(false, accountSnapshot, "auth_account_changed"));
        }

        if (NativeFileSetupBlocked)
        {
            return Task.FromResult(new UserAccountResult(false, accountSnapshot, "organization_session_active"));
        }

        return accountOwner.RunOrganizationOperationAsync(
            organizationId,
            async operationAccount =>
            {
                if (NativeFileSetupBlocked)
                {
                    return "organization_session_active";
                }
                try
                {
                    // The package is verified against the trusted issuer and sealed to this
                    // install's identity; without either, nothing is imported.
                    var localInstall = GetOrganizationInstallIdentity();
                    if (localInstall is null || organizationImportIssuerFactory is null)
                    {
                        return "organization_import_unavailable";
                    }
                    // The issuer from the factory is disposed when the operation body ends,
                    // whether or not the import succeeds.
                    using var trustedIssuer = organizationImportIssuerFactory();
                    var files = GetOrganizationFiles()!;
                    // A layout id selects the layout import, which passes the id and the name the
                    // checks above required. Without one, the package is imported as a file.
                    if (expectedLayoutId is { } layoutId)
                    {
                        await files.ImportAsync(sourcePath, trustedIssuer, localInstall, organizationId,
                            layoutId, layoutName!, expectedCatalogRevision, default).ConfigureAwait(false);
                    }
                    else
                    {
                        await files.ImportFileAsync(sourcePath, trustedIssuer, localInstall, organizationId,
                            expectedCatalogRevision, default).ConfigureAwait(false);
                    }
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error))
                {
                    return FileFailure(error);
                }
            },
            cancellationToken,
            accountSnapshot);
    }

    /// <summary>
    /// Renames a layout in the authorized organization. It uses the same argument, status and
    /// organization checks as import, with the same 512-character limit on the name.
    /// </summary>
    internal Task<UserAccountResult> RenameOrganizationLayoutAsync(
        OperatorAccountOwner accountOwner,
        Guid organizationId,
        Guid layoutId,
        string layoutName,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var accountSnapshot = accountOwner.Snapshot;
        if (organizationId == Guid.Empty
            || layoutId == Guid.Empty
            || string.IsNullOrWhiteSpace(layoutName)
            || layoutName.Length > 512)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountSnapshot,
                "organization_files_request_invalid"));
        }

        if (accountSnapshot.Status != UserAccountStatus.Ready
            || accountSnapshot.AuthorizedOrganizationId is null)
        {
            return Task.FromResult(new UserAccountResult(false, accountSnapshot, "auth_required"));
        }

        if (accountSnapshot.AuthorizedOrganizationId != organizationId)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountSnapshot,
                "auth_account_changed"));
        }

        if (NativeFileSetupBlocked)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountSnapshot,
                "organization_session_active"));
        }

        return accountOwner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                if (NativeFileSetupBlocked)
                {
                    return "organization_session_active";
                }
                try
                {
                    // Unlike the other operations, the caller's token is passed on here.
                    // Cancellation is not among the failures IsFileFailure matches, so it leaves
                    // the operation body unmapped.
                    await GetOrganizationFiles()!.RenameLayoutAsync(
                        organizationId,
                        layoutId,
                        layoutName,
                        cancellationToken).ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error))
                {
                    return FileFailure(error);
                }
            },
            cancellationToken,
            accountSnapshot);
    }

    /// <summary>
    /// Selects the exceptions that are turned into failure words. InvalidOperationException also
    /// covers ObjectDisposedException, which derives from it.
    /// </summary>
    private static bool IsFileFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException
            or InvalidOperationException or InvalidDataException;

    // Known failure words pass through unchanged; anything else is reduced to a generic word
    // rather than crossing the wire as a thrown sentence.
    private static string FileFailure(Exception error) =>
        error.Message switch
        {
            "organization_files_not_found"
                or "organization_layout_not_found"
                or "organization_mount_changed"
                or "organization_files_changing"
                or "organization_predecessor_write_failed"
                or "organization_previous_release_failed"
                or "organization_catalog_revision_conflict" => error.Message,
            var message when BlockStopGeometryProtocol.LayoutWords(message) is not null
                => error.Message,
            _ when error is ObjectDisposedException => "organization_files_stopping",
            _ when error is InvalidDataException or CryptographicException or ArgumentException
                => "organization_files_invalid",
            _ => "organization_files_unavailable",
        };

    /// <summary>
    /// Stops any organization acquisition and releases its resources.
    /// </summary>
    private async Task ReleaseOrganizationAcquisitionAsync()
    {
        CancellationTokenSource? stop;
        Task? running;
        // Both fields are read under the lock, but the cancel and the wait happen outside it,
        // since a lock cannot be held across an await.
        lock (acquisitionGate)
        {
            running = acquisitionOperation;
            stop = acquisitionStop;
        }

        if (stop is not null)
        {
            try { await stop.CancelAsync().ConfigureAwait(false); }
            catch { /* Teardown continues even if the stop was already disposed. */ }
        }

        // Waiting for the operation to finish before disposing makes sure the download and the
        // token source are no longer in use when they are released.
        if (running is not null)
        {
            // The interrupted download surfaces its own failure, which no one is left to observe.
            try { await running.ConfigureAwait(false); }
            catch { }
        }

        // The fields are read again rather than taken from the earlier copy, so whatever is
        // current at this point is disposed and cleared.
        lock (acquisitionGate)
        {
            acquisitionStop?.Dispose();
            acquisitionStop = null;
            artifactDownload?.Dispose();
            artifactDownload = null;
        }
    }

    /// <summary>
    /// The account release starts first without being awaited, so it runs alongside the acquisition
    /// teardown. The finally block disposes the file owner even if the account release throws.
    /// </summary>
    private async Task ReleaseAccountAndOrganizationFilesAsync()
    {
        var account = ReleaseAccountAsync();

        await ReleaseOrganizationAcquisitionAsync().ConfigureAwait(false);
        try
        {
            await account.ConfigureAwait(false);
        }
        finally
        {
            OrganizationFileOwner? owner;
            // The field is cleared under the lock before the await, so ObserveOrganizationFiles
            // and the layout and roster operations see no owner while disposal runs.
            lock (accountGate)
            {
                owner = organizationFiles;
                organizationFiles = null;
            }

            if (owner is not null)
            {
                await owner.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Writes one trace line with the exception type, its reasonCode data entry (or "-" when absent
    /// or empty) and its bounded message. Each inner exception is appended after " | ", for example
    /// "... refused package_malformed by InvalidDataException check - ... | IOException check -
    /// ...".
    /// </summary>
    private static void TraceImportRefusal(Exception error, string reason)
    {
        static string Token(Exception candidate) =>
            candidate.Data["reasonCode"] is string value && value.Length > 0 ? value : "-";

        var message = $"organization import refused {reason} by {error.GetType().Name} check "
            + $"{Token(error)} {RuntimeTrace.Bounded(error.Message)}";
        for (var inner = error.InnerException; inner is not null; inner = inner.InnerException)
        {
            message += $" | {inner.GetType().Name} check {Token(inner)} {RuntimeTrace.Bounded(inner.Message)}";
        }
        RuntimeTrace.Write(message);
    }

    // A refused package is copied into the runtime's quarantine directory so the refused file
    // does not remain the only record of the attempt.
    private void QuarantineRefusedPackage(string sourcePath, string reason)
    {
        try
        {
            // VerifyRoot runs inside the try, so a failure here is only traced and does not
            // replace the refusal the caller returns.
            VerifyRoot();
            var packagesDirectory = Path.Combine(root, "packages");
            WorkingStoreFiles.CreateDirectory(packagesDirectory);
            var directory = Path.Combine(packagesDirectory, QuarantineDirectoryName);
            WorkingStoreFiles.CreateDirectory(directory);
            // The UTC stamp plus a 32-character N-format GUID gives each copy its own name, and
            // CreateNew fails rather than overwrite an existing file.
            var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
            var destination = Path.Combine(
                directory,
                $"refused-{stamp}-{Guid.NewGuid():N}.rspkg");
            string digest;
            using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using var output = WorkingStoreFiles.OpenPrivate(destination, FileMode.CreateNew);
                input.CopyTo(output);
                output.Flush(true);
                // The source is rewound and read a second time, so the digest is of the source
                // file as read then, and is traced next to the copy's location.
                input.Position = 0;
                digest = Convert.ToHexStringLower(SHA256.HashData(input));
            }

            RuntimeTrace.Write(
                $"organization import quarantined {reason} at {destination} sha256 {digest}");
            // Pruning runs only after a successful copy, so the new file is counted among the
            // retained ones.
            TrimQuarantine(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or NotSupportedException or ArgumentException or ObjectDisposedException
            or InvalidDataException or InvalidOperationException or SecurityException)
        {
            // A refusal stands regardless; a failed copy is only traced.
            RuntimeTrace.Write("organization import could not be quarantined: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Keeps the eight newest refused packages by last write time, with ties broken by name in
    /// descending ordinal order. For example, with 11 files the 3 oldest are deleted.
    /// </summary>
    private static void TrimQuarantine(string directory)
    {
        var retained = new DirectoryInfo(directory)
            .GetFiles("refused-*.rspkg")
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ThenByDescending(static file => file.Name, StringComparer.Ordinal)
            .Skip(8)
            .ToArray();
        foreach (var stale in retained)
        {
            // A file that cannot be deleted is traced and skipped, so one locked file does not
            // stop the rest from being pruned.
            try
            {
                stale.Delete();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                RuntimeTrace.Write("quarantined package could not be pruned: " + error.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Checks the path and the setup block, then lets the account owner run the door with its own
    /// snapshot. The snapshot's authorized organization becomes the required organization and may
    /// be null.
    /// </summary>
    internal Task<UserAccountResult> OpenPackageAsync(
        OperatorAccountOwner accountOwner,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsOrganizationImportPath(sourcePath))
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountOwner.Snapshot,
                "organization_files_request_invalid"));
        }

        if (NativeFileSetupBlocked)
        {
            return Task.FromResult(new UserAccountResult(
                false,
                accountOwner.Snapshot,
                "package_session_active"));
        }

        return accountOwner.OpenPackageAsync(
            accountSnapshot => OpenPackageDoorAsync(sourcePath, accountSnapshot.AuthorizedOrganizationId),
            cancellationToken);
    }

    /// <summary>
    /// Verifies and imports the package through the organization files' package door and names
    /// its operator. The door record is written before the import and again after it succeeds;
    /// any failure forgets it and quarantines the refused package.
    /// </summary>
    private async Task<PackageOperatorAdmission> OpenPackageDoorAsync(string sourcePath, Guid? requiredOrganizationId)
    {
        try
        {
            var localInstall = GetOrganizationInstallIdentity();
            if (localInstall is null || organizationImportIssuerFactory is null)
            {
                return new PackageOperatorAdmission(null, "organization_import_unavailable");
            }
            using var trustedIssuer = organizationImportIssuerFactory();
            var opened = await GetOrganizationFiles()!.OpenPackageAsync(
                sourcePath, trustedIssuer, localInstall, requiredOrganizationId, default).ConfigureAwait(false);
            // A package without an exporting user id is refused by return rather than throw, so
            // the door record is not forgotten and the package is not quarantined.
            if (opened.ExportingUserId is not { } exportingUserId)
            {
                return new PackageOperatorAdmission(null, "package_offline_identity_missing");
            }
            // The record stores the organization, the exporting user and the transport digest,
            // which is all ResumePackageDoorAsync needs to find the stored bytes again.
            RememberPackageDoor(new RuntimeProcessState.PackageDoorRecord(
                opened.OrganizationId,
                exportingUserId,
                opened.TransportSha256));
            return new PackageOperatorAdmission(new PackageOperatorIdentity(opened.OrganizationId, exportingUserId), null);
        }
        catch (Exception error) when (IsFileFailure(error)
            || error is CryptographicException or ArgumentException or ObjectDisposedException)
        {
            // The failure word is computed first, then the record is forgotten so a resume cannot
            // reopen a refused package, and only then is the refusal traced and copied to
            // quarantine.
            var failure = PackageDoorFailure(error);
            await ForgetPackageDoorAfterSignInAsync().ConfigureAwait(false);
            TraceImportRefusal(error, failure);
            QuarantineRefusedPackage(sourcePath, failure);
            return new PackageOperatorAdmission(null, failure);
        }
    }

    /// <summary>
    /// Closing the package forgets the door record unless native file setup is blocked, in which
    /// case the close fails with package_session_active.
    /// </summary>
    internal Task<UserAccountResult> ClosePackageAsync(
        OperatorAccountOwner accountOwner,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return accountOwner.ClosePackageAsync(
            () =>
            {
                if (NativeFileSetupBlocked)
                {
                    return Task.FromResult<string?>("package_session_active");
                }
                ForgetPackageDoor();
                return Task.FromResult<string?>(null);
            },
            cancellationToken);
    }

    /// <summary>
    /// This is not async, so an exception from ForgetPackageDoor, such as a missing cloud origin,
    /// is thrown to the caller directly rather than stored in the returned task.
    /// </summary>
    internal Task ForgetPackageDoorAfterSignInAsync()
    {
        ForgetPackageDoor();
        return Task.CompletedTask;
    }

    // Reopens the package the operator brought last and hands it to the same door the first open uses.
    internal async Task<PackageOperatorAdmission> ResumePackageDoorAsync()
    {
        // Only the directory is worked out under the lock. Reading the file and reopening the
        // package happen outside it.
        string? directory;
        lock (accountGate)
        {
            if (stopping)
            {
                return new PackageOperatorAdmission(null, "organization_files_stopping");
            }

            if (NativeFileSetupBlocked)
            {
                // A blocked setup here reports organization_session_busy, a different word from
                // the package_session_active that the open and close paths use.
                return new PackageOperatorAdmission(null, "organization_session_busy");
            }

            if (StartupConfiguration.CloudOrigin is null)
            {
                return new PackageOperatorAdmission(null, "organization_files_unavailable");
            }

            VerifyRoot();
            directory = PackageDoorDirectory();
        }

        var recordPath = Path.Combine(directory, "open-package.json");
        if (!File.Exists(recordPath))
        {
            // A null admission with no failure word tells the caller there is nothing to resume,
            // so it can fall back to the ordinary door.
            return new PackageOperatorAdmission(null, null);
        }

        PackageDoorRecord record;
        try
        {
            using var stream = new FileStream(recordPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var document = await JsonDocument.ParseAsync(stream).ConfigureAwait(false);
            using (document)
            {
                var object_ = document.RootElement;
                // The root must be an object whose sorted property names are exactly these three,
                // so an extra, missing or repeated property fails. Both ids must parse as GUIDs,
                // and the digest must be 64 lowercase hex characters. For example, an uppercase
                // "AB…" digest is refused.
                if (object_.ValueKind != JsonValueKind.Object
                    || object_.EnumerateObject().Select(static p => p.Name).Order(StringComparer.Ordinal)
                        .SequenceEqual(["exportingUserId", "organizationId", "transportSha256"],
                            StringComparer.Ordinal) is false
                    || !Guid.TryParse(object_.GetProperty("organizationId").GetString(), out var organizationId)
                    || !Guid.TryParse(object_.GetProperty("exportingUserId").GetString(), out var exportingUserId)
                    || object_.GetProperty("transportSha256").GetString() is not { Length: 64 } digest
                    || digest.Any(static character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                {
                    // A record that parses but fails these checks is left in place and reported as
                    // unavailable, unlike the parse failure below, which forgets it.
                    return new PackageOperatorAdmission(null, "organization_files_unavailable");
                }

                record = new RuntimeProcessState.PackageDoorRecord(organizationId, exportingUserId, digest);
            }
        }
        catch (Exception error) when (DoorUnavailable(error))
        {
            // Unparseable is the same as missing: the record was only a pointer.
            ForgetPackageDoor();
            return new PackageOperatorAdmission(null, null);
        }

        // The recorded transport is exported from the organization's store into the door directory,
        // so the reopened bytes are exactly the ones imported last.
        var custody = Path.Combine(directory, record.TransportSha256 + ".rspkg");
        try
        {
            var files = GetOrganizationFiles()!;
            // The organization is opened again to find its current mount, since the recorded mount
            // may no longer be open.
            var current = await files.OpenAsync(record.OrganizationId, default).ConfigureAwait(false);
            if (current.MountId is not { } mount)
            {
                // Gone: degrade to the ordinary door rather than failing.
                ForgetPackageDoor();
                return new PackageOperatorAdmission(null, null);
            }
            // The export writes the stored bytes to the digest-named custody file that the door
            // opens next.
            await files.ExportImportedSourceAsync(mount, record.TransportSha256, custody, default).ConfigureAwait(false);
        }
        catch (Exception error) when (DoorUnavailable(error))
        {
            // A failed export leaves the record in place and returns the mapped failure word
            // without quarantining anything.
            return new PackageOperatorAdmission(null, PackageDoorFailure(error));
        }

        // Reopening goes through the same door as a first open, so it verifies, imports and
        // rewrites the record exactly as a first open does.
        return await OpenPackageDoorAsync(custody, record.OrganizationId).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps an exception to a package failure word. The order of the arms matters, because more
    /// specific InvalidDataException cases must match before the general malformed arm.
    /// </summary>
    private static string PackageDoorFailure(Exception error)
    {
        // For example, organization_definition_revision_conflict is passed to FileFailure, which
        // reduces an InvalidDataException to organization_files_invalid. An IOException with an
        // unknown message becomes organization_files_unavailable.
        return error switch
        {
            InvalidDataException invalid when invalid.Message is
                "package_offline_identity_missing"
                or "package_organization_different" => error.Message,
            InvalidDataException invalid when BlockStopGeometryProtocol.LayoutWords(invalid.Message)
                is not null => error.Message,
            InvalidDataException invalid when invalid.Message is
                "organization_catalog_revision_conflict"
                or "organization_definition_revision_conflict"
                or "organization_store_incomplete" => FileFailure(error),
            CryptographicException { Message:
                "Package signature is invalid." } => "package_signature_invalid",
            CryptographicException => "package_payload_unreadable",
            InvalidDataException when error.Message.StartsWith("Truncated ", StringComparison.Ordinal)
                => "package_payload_unreadable",
            InvalidDataException or ArgumentException => "package_malformed",
            _ => FileFailure(error),
        };
    }

    /// <summary>
    /// Uses the same origin hashing as the organization stores, under PackageDoorDirectoryName. It
    /// creates both directories on every call and throws InvalidOperationException when no origin
    /// is configured.
    /// </summary>
    private string PackageDoorDirectory()
    {
        var cloudOrigin = StartupConfiguration.CloudOrigin
            ?? throw new InvalidOperationException("account_cloud_not_configured");
        var base_ = Path.Combine(root, PackageDoorDirectoryName);
        WorkingStoreFiles.CreateDirectory(base_);
        var scope = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(cloudOrigin.AbsoluteUri)));
        var directory = Path.Combine(base_, scope);
        WorkingStoreFiles.CreateDirectory(directory);
        return directory;
    }

    private string PackageDoorRecordPath() =>
        Path.Combine(PackageDoorDirectory(), "open-package.json");

    // Temporary file, flushed in place, rename, directory flush.
    private void RememberPackageDoor(PackageDoorRecord record)
    {
        // The record is written to a side file first, so the final path only ever holds a fully
        // written and flushed record.
        var path = PackageDoorRecordPath();
        var pending = path + ".pending";
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["organizationId"] = record.OrganizationId.ToString("D"),
            ["exportingUserId"] = record.ExportingUserId.ToString("D"),
            ["transportSha256"] = record.TransportSha256,
        });
        // A leftover pending file from an earlier interrupted write is removed, so CreateNew
        // cannot fail on it.
        File.Delete(pending);
        using (var output = WorkingStoreFiles.OpenPrivate(pending, FileMode.CreateNew))
        {
            output.Write(payload);
            output.Flush(true);
        }

        // The move replaces any existing record. Flushing the directory afterwards makes the
        // rename itself durable, not just the file's contents.
        File.Move(pending, path, true);
        WorkingImportPersistence.FlushDirectory(Path.GetDirectoryName(path)!);
    }

    /// <summary>
    /// Returns early when there is no record. After a delete, the directory is flushed so the
    /// removal survives a crash.
    /// </summary>
    private void ForgetPackageDoor()
    {
        var path = PackageDoorRecordPath();
        if (!File.Exists(path))
        {
            return;
        }

        File.Delete(path);
        WorkingImportPersistence.FlushDirectory(Path.GetDirectoryName(path)!);
    }

    /// <summary>
    /// Reads the package roster for the open mount of the authorized organization. The request's
    /// account snapshot must still equal the owner's current one.
    /// </summary>
    internal async Task<PackageRosterResult> ReadPackageRosterAsync(
        OperatorAccountOwner owner,
        UserAccountSnapshot requestAccount,
        CancellationToken token)
    {
        var accountSnapshot = owner.Snapshot;
        if (!UserAccountOperating.OperatesLocally(accountSnapshot)
            || accountSnapshot.AuthorizedOrganizationId is not { } organizationId)
        {
            return new PackageRosterResult(false, null, "auth_required");
        }

        if (accountSnapshot != requestAccount)
        {
            return new PackageRosterResult(false, null, "auth_account_changed");
        }

        // The roster is handed out of the operation body through this captured variable, since the
        // body can only return a failure word.
        PackageRosterSnapshot? roster = null;
        var result = await owner.RunOrganizationOperationAsync(
            organizationId,
            async _ =>
            {
                try
                {
                    // This local is the organization file owner, read under the lock without
                    // creating it, and is separate from the account owner parameter.
                    OrganizationFileOwner? owner;
                    lock (accountGate)
                    {
                        owner = organizationFiles;
                    }

                    var current = owner?.Snapshot;
                    // When no mount is open, or it belongs to another organization, the roster
                    // reports no open layout and still counts as success.
                    if (current?.MountId is not { } mountId
                        || current.OrganizationId != organizationId)
                    {
                        roster = PackageRosterSnapshot.NoLayoutOpen(null);
                        return null;
                    }

                    roster = await owner!.ReadPackageRosterAsync(mountId, token).ConfigureAwait(false);
                    return null;
                }
                catch (Exception error) when (IsFileFailure(error) || error is ArgumentException)
                {
                    return PackageRosterFailure(error);
                }
            },
            token,
            accountSnapshot).ConfigureAwait(false);
        // A success with no roster, or any failure, ends as a refusal. When the operation gave no
        // message, the word is organization_mount_changed.
        return result.Success && roster is not null
            ? new PackageRosterResult(true, roster, null)
            : new PackageRosterResult(false, null, result.ErrorMessage ?? "organization_mount_changed");
    }
}
