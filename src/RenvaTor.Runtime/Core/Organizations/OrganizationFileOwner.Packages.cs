/*
 * Imports signed organization packages. All three public entry points funnel into ImportCoreAsync,
 * which runs the whole import as one change. Along the way it copies the source into a private
 * scratch folder, authenticates it, reads the target's existing catalog and checks its revision,
 * and decodes the package. It then either builds a new organization store inside scratch and moves
 * it into place, or writes into the existing store, before publishing. The finally block wipes
 * package bytes, disposes any store not handed off, and deletes the scratch folder unless a moved
 * candidate's outcome is uncertain.
 */
using System.IO;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    /// <summary>
    /// A read use that copies a stored imported source package to a caller path. It carries no byte
    /// estimate.
    /// </summary>
    internal Task ExportImportedSourceAsync(
        Guid expectedMount,
        string transportSha256,
        string privateTargetPath,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, async current =>
        {
            await current.ExportImportedSourceAsync(transportSha256, privateTargetPath).ConfigureAwait(false);
            return true;
        }, cancellationToken);

    /// <summary>
    /// Imports into a known organization with an explicit layout id and name.
    /// </summary>
    internal async Task<OrganizationFileSnapshot> ImportAsync(
        string sourcePath, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall,
        Guid organizationId, Guid layoutId, string layoutName,
        long expectedCatalogRevision, CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
        => (await ImportCoreAsync(sourcePath, trustedIssuer, localInstall,
                organizationId, null, layoutId, layoutName, expectedCatalogRevision,
                cancellationToken, timeProvider).ConfigureAwait(false)).Files;

    /// <summary>
    /// Imports into a known organization and lets the package decide which layout slot it fills.
    /// </summary>
    internal async Task<OrganizationFileSnapshot> ImportFileAsync(
        string sourcePath, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall, Guid organizationId,
        long expectedCatalogRevision, CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
        => (await ImportCoreAsync(sourcePath, trustedIssuer, localInstall,
                organizationId, null, null, null, expectedCatalogRevision,
                cancellationToken, timeProvider).ConfigureAwait(false)).Files;

    /// <summary>
    /// Discovers the organization from the signed package itself. A null requirement becomes
    /// Guid.Empty, which the later organization comparison treats as "any organization".
    /// </summary>
    internal Task<OrganizationPackageOpened> OpenPackageAsync(
        string sourcePath, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall,
        Guid? requiredOrganizationId, CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
        => ImportCoreAsync(sourcePath, trustedIssuer, localInstall,
            null, requiredOrganizationId ?? Guid.Empty, null, null, null,
            cancellationToken, timeProvider);

    private async Task<OrganizationPackageOpened> ImportCoreAsync(
        string sourcePath, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall,
        Guid? organizationId, Guid? packageDoorOrganization,
        Guid? expectedLayoutId, string? layoutName, long? expectedCatalogRevision,
        CancellationToken cancellationToken, TimeProvider? timeProvider)
    {
        ArgumentNullException.ThrowIfNull(trustedIssuer);
        ArgumentNullException.ThrowIfNull(localInstall);
        // Only fully qualified paths of at most 32768 characters are accepted.
        if (!Path.IsPathFullyQualified(sourcePath) || sourcePath.Length > 32_768)
        {
            throw new ArgumentException("organization_import_source_path_invalid");
        }
        // Exactly one of organizationId and packageDoorOrganization must be given, and a catalog
        // revision comes with organizationId. An explicit layout needs a name of 1 to 512
        // characters. Example: OpenPackageAsync passes (null, Empty, null, null, null), so the
        // first pair differs and the second pair agrees, and the request passes.
        if ((organizationId is not null && organizationId == Guid.Empty)
            || (expectedLayoutId is not null && expectedLayoutId == Guid.Empty)
            || organizationId.HasValue == packageDoorOrganization.HasValue
            || organizationId.HasValue != expectedCatalogRevision.HasValue
            || (expectedLayoutId is not null && (string.IsNullOrWhiteSpace(layoutName) || layoutName.Length > 512))
            || expectedCatalogRevision < 0)
        {
            throw new InvalidDataException("organization_import_request_invalid");
        }
        // The key is exported once. Each check builds its own verifier through TrustedIssuer.
        byte[] issuerKey = trustedIssuer.ExportSubjectPublicKeyInfo();
        if (issuerKey.Length > 8192)
        {
            throw new InvalidDataException("organization_import_issuer_size_invalid");
        }
        // Captured before queueing; compared again just before writing, to refuse an import that
        // crosses a change of install identity.
        Guid installId = localInstall.InstallId;
        // Filled inside the change closure and read after it completes, to build the returned
        // OrganizationPackageOpened.
        Guid resolvedOrganization = Guid.Empty;
        Guid importedLayout = Guid.Empty;
        string? transportSha256 = null;
        Guid? signedExporter = null;
        OrganizationFileSnapshot files = await ChangeAsync(async () =>
        {
            string scratch = Path.Combine(root.Path, ".native-import-" + Guid.NewGuid().ToString("N"));
            WorkingStoreFiles.CreateDirectory(scratch);
            OrganizationFileStore? opened = null;
            bool publishedCandidate = false;
            string source = Path.Combine(scratch, "source.rspkg");
            byte[]? bytes = null;
            try
            {
                Guid? signedOrigin = null;
                Guid target;
                // With a known organization, the package is not read until after the catalog
                // check. Otherwise it is copied and authenticated first, to learn the target
                // organization and its signed mount.
                if (organizationId is { } known)
                {
                    target = known;
                }
                else
                {
                    CaptureSource(sourcePath, source);
                    bytes = WorkingImportPersistence.Read(source, 528 * 1024 * 1024);
                    using (System.Security.Cryptography.RSA verifier = TrustedIssuer(issuerKey))
                    {
                        (Guid discoveredOrganization, Guid? signedMount) =
                            OrganizationPackageReader.AuthenticatedOrigin(bytes, verifier);
                        // A package without a signed mount is refused.
                        if (signedMount is null || signedMount == Guid.Empty)
                        {
                            throw new InvalidDataException("package_offline_identity_missing");
                        }
                        if (packageDoorOrganization is not null
                            && packageDoorOrganization != Guid.Empty
                            && packageDoorOrganization != discoveredOrganization)
                        {
                            throw new InvalidDataException("package_organization_different");
                        }
                        target = discoveredOrganization;
                        signedOrigin = signedMount.Value;
                    }
                }
                // The target folder is named after the organization id, in the same "N" format as
                // OpenAsync uses.
                string targetRoot = Path.Combine(root.Path, target.ToString("N"));
                bool targetExists = Directory.Exists(targetRoot);
                if (targetExists)
                {
                    // This is only a structural test.
                    if (!File.Exists(Path.Combine(targetRoot, "organization.design.db"))
                        || !File.Exists(Path.Combine(targetRoot, "organization.state.db")))
                    {
                        throw new InvalidDataException("organization_store_incomplete");
                    }
                }
                else if (Path.Exists(targetRoot))
                {
                    throw new IOException("organization_import_target_exists");
                }
                // If replacing the active organization, keep its writer/backups
                // open until the prepared candidate has been read and validated.
                // Every destructive filesystem move below happens only after
                // that prepared value exists.
                OrganizationFileStore? activeTarget = (snapshot.OrganizationId == target)
                    ? store : null;
                // An existing organization that is not the active one gets its own store opened
                // here. It later becomes the published store.
                if (activeTarget is null && targetExists)
                {
                    opened = OrganizationFileStore.Open(targetRoot, target, diagnostic);
                }
                OrganizationDesignCatalog? catalog = (activeTarget ?? opened)?.ReadLayouts();
                // A missing catalog counts as revision 0, so a brand-new organization expects 0.
                if (expectedCatalogRevision is { } expectedRevision
                    && expectedRevision != (catalog?.Revision ?? 0))
                {
                    throw new InvalidDataException("organization_catalog_revision_conflict");
                }
                long transactionRevision = catalog?.Revision ?? 0;
                if (bytes is null)
                {
                    CaptureSource(sourcePath, source);
                    bytes = WorkingImportPersistence.Read(source, 528 * 1024 * 1024);
                }

                (long nextRevision, string nextName) Expected(Guid candidateLayout)
                {
                    OrganizationLayoutDesign? prior = catalog?.Layouts.FirstOrDefault(row => row.LayoutId == candidateLayout);
                    if (prior?.DefinitionRevision == long.MaxValue)
                    {
                        throw new InvalidDataException("organization_definition_revision_conflict");
                    }
                    return ((prior?.DefinitionRevision ?? 0) + 1,
                        layoutName ?? prior?.Name ?? ImportedFileName(sourcePath));
                }

                OrganizationPackageImportCapture capture;
                try
                {
                    using System.Security.Cryptography.RSA verifier = TrustedIssuer(issuerKey);
                    // An explicit layout id fixes the slot up front. Otherwise ReadDiscovered
                    // calls Expected for whichever slot the package selects.
                    if (expectedLayoutId is { } expectedLayout)
                    {
                        (long nextRevision, string nextName) = Expected(expectedLayout);
                        capture = OrganizationPackageReader.Read(bytes, verifier,
                            scratch, localInstall, target, expectedLayout,
                            nextRevision,
                            nextName,
                            timeProvider);
                    }
                    else
                    {
                        // Select an unknown-type package's placement slot before
                        // the importer mutates the editable copy.
                        capture = OrganizationPackageReader.ReadDiscovered(bytes,
                            verifier, scratch, localInstall,
                            target, Expected, timeProvider);
                    }
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
                resolvedOrganization = target;
                importedLayout = capture.Design.LayoutId;
                transportSha256 = capture.Provenance.TransportSha256;
                signedExporter = signedOrigin;
                Guid layoutId = capture.Design.LayoutId;
                // Keep the pre-write catalog: the stop-plan carry needs the
                // layout this replacement supersedes.
                OrganizationLayoutDesign? priorLayout = catalog?.Layouts
                    .FirstOrDefault(row => row.LayoutId == layoutId);
                // The prior layout's stop plans are migrated in its current store first, so that
                // CarryStopPlans sees them already on their blocks.
                if (priorLayout is not null && (activeTarget ?? opened) is { } priorStore)
                {
                    await MigrateStopPlansAsync(priorStore, [priorLayout]).ConfigureAwait(false);
                }
                capture = CarryStopPlans(capture, priorLayout);

                // Trace notes are written only after the import has been stored, on either path.
                void WriteRuntimeNotes()
                {
                    foreach (string note in capture.PlacesNotes)
                    {
                        RuntimeTrace.Write(note);
                    }
                    foreach (string note in capture.RestrictionNotes)
                    {
                        RuntimeTrace.Write(note);
                    }
                }

                if (localInstall.InstallId != installId)
                {
                    throw new InvalidDataException("organization_import_install_changed");
                }
                // Last check before anything is written, in case disposal started during decoding.
                lock (gate)
                {
                    RequireRunning();
                }
                if (this.store is not null)
                {
                    await this.store.FlushAsync().ConfigureAwait(false);
                }
                // New organization path. The store is built in scratch, saved at revision 0, read
                // back (imported state and runtime definition), flushed, closed, and reopened for
                // validation. Only then is it moved to the target path and reopened there.
                if (!targetExists)
                {
                    string candidateRoot = Path.Combine(scratch, "organization");
                    WorkingStoreFiles.CreateDirectory(candidateRoot);
                    opened = OrganizationFileStore.Open(candidateRoot, target, diagnostic);
                    await opened.SaveImportedLayoutAsync(
                        capture, source, 0)
                        .ConfigureAwait(false);
                    opened.ReadImportedState(layoutId);
                    OrganizationRuntimeDefinitionReader.Read(
                        opened.ReadLayout(layoutId), target, layoutId);
                    await opened.FlushAsync().ConfigureAwait(false);
                    await opened.DisposeAsync().ConfigureAwait(false);
                    opened = null;

                    // Both preserved databases must authenticate before the
                    // candidate may be published.
                    await using (OrganizationFileStore validation = OrganizationFileStore
                        .Open(candidateRoot, target, diagnostic))
                    {
                        _ = validation.ReadLayouts();
                        _ = validation.ReadImportedState(layoutId);
                    }
                    // Set before the move. If the move throws or its outcome is unclear, the
                    // finally block keeps scratch in place.
                    publishedCandidate = true;
                    WorkingImportPersistence.FlushDirectory(candidateRoot);
                    root.Verify();
                    lock (gate)
                    {
                        RequireRunning();
                    }
                    // After the move, the root folder is flushed so the new entry reaches the
                    // disk.
                    WorkingImportPersistence.Publish(candidateRoot, targetRoot);
                    WorkingImportPersistence.FlushDirectory(root.Path);
                    WriteRuntimeNotes();
                    opened = OrganizationFileStore.Open(targetRoot, target, diagnostic);
                }
                else
                {
                    // Existing organization path. The import is written into the active or the
                    // opened store, using the catalog revision read earlier.
                    await (activeTarget ?? opened)!.SaveImportedLayoutAsync(
                        capture, source, transactionRevision)
                        .ConfigureAwait(false);
                    WriteRuntimeNotes();
                }
                root.Verify();
                // Importing into the active organization keeps its mount id and selection. Any
                // other target is published as a replacement with a fresh mount id and no
                // selection.
                if (activeTarget is not null)
                {
                    return Publish(activeTarget, snapshot.MountId!.Value, activeTarget.ReadLayouts(), snapshot.SelectedLayoutId);
                }
                OrganizationFileSnapshot replaced = await PublishReplacementAsync(opened!, opened!.ReadLayouts()).ConfigureAwait(false);
                opened = null;
                // The store has been handed off and the candidate moved, so scratch can now be
                // deleted.
                publishedCandidate = false;
                return replaced;
            }
            finally
            {
                if (bytes is not null)
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
                try
                {
                    if (opened is not null)
                    {
                        await opened.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Scratch remains only while the publish result of its
                    // candidate is unknown.
                    if (!publishedCandidate)
                    {
                        try { root.Verify(); Directory.Delete(scratch, recursive: true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }, cancellationToken).ConfigureAwait(false);
        return new OrganizationPackageOpened(
            files, resolvedOrganization, importedLayout, transportSha256, signedExporter);
    }

    /// <summary>
    /// Builds a fresh RSA verifier from SubjectPublicKeyInfo bytes. Trailing bytes are refused, and
    /// the key is disposed if import or the length check throws.
    /// </summary>
    private static System.Security.Cryptography.RSA TrustedIssuer(byte[] subjectPublicKeyInfo)
    {
        System.Security.Cryptography.RSA key = System.Security.Cryptography.RSA.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out int consumed);
            if (consumed != subjectPublicKeyInfo.Length)
            {
                throw new InvalidDataException("organization_import_issuer_invalid");
            }
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Derives a layout name from the file name without its extension. Control characters are
    /// dropped, and the result is cut at the last whole character that fits in 512 UTF-8 bytes. An
    /// empty result becomes "Imported layout". Example: "C:\\pkgs\\ Yard .rspkg" gives "Yard".
    /// </summary>
    private static string ImportedFileName(string sourcePath)
    {
        string value = System.IO.Path.GetFileNameWithoutExtension(sourcePath).Trim();
        var builder = new System.Text.StringBuilder();
        int utf8 = 0;
        foreach (System.Text.Rune rune in value.EnumerateRunes())
        {
            if (System.Text.Rune.IsControl(rune))
            {
                continue;
            }
            if (utf8 + rune.Utf8SequenceLength > 512)
            {
                break;
            }
            builder.Append(rune.ToString());
            utf8 += rune.Utf8SequenceLength;
        }
        string name = builder.ToString().Trim();
        return name.Length == 0 ? "Imported layout" : name;
    }

    private static void CaptureSource(string source, string destination)
    {
        // Directories, devices and reparse points are refused before the file is opened.
        if ((File.GetAttributes(source) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
        {
            throw new InvalidDataException("organization_import_source_file_invalid");
        }
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The source must be between 264 bytes and 528 MiB.
        if (input.Length is < 264 or > 528L * 1024 * 1024)
        {
            throw new InvalidDataException("organization_import_source_size_invalid");
        }
        long length = input.Length;
        using FileStream output = WorkingStoreFiles.OpenPrivate(destination, FileMode.CreateNew);
        var buffer = new byte[64 * 1024];
        try
        {
            long remainingInput = length;
            // Copies exactly the length seen at open. A read of 0 before that length, a byte
            // beyond it, or a changed length means the file changed during the copy.
            while (remainingInput > 0)
            {
                int read = input.Read(buffer, 0, (int)Math.Min(remainingInput, buffer.Length));
                if (read == 0)
                {
                    throw new IOException("organization_import_source_changed");
                }
                output.Write(buffer, 0, read);
                remainingInput -= read;
            }
            if (input.ReadByte() != -1 || input.Length != length)
            {
                throw new IOException("organization_import_source_changed");
            }
            output.Flush(flushToDisk: true);
        }
        finally
        {
            // The copy buffer is wiped even when the copy fails.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Moves stop geometry from the layout being replaced onto the imported design. The capture is
    /// returned unchanged when there is no prior layout, when Carry returns the same design object,
    /// or when carrying fails with one of the listed exceptions.
    /// </summary>
    private static OrganizationPackageImportCapture CarryStopPlans(
        OrganizationPackageImportCapture capture, OrganizationLayoutDesign? prior)
    {
        if (prior is null)
        {
            return capture;
        }
        try
        {
            OrganizationLayoutDesign carried = OrganizationBlockStopGeometry.Carry(prior, capture.Design);
            if (ReferenceEquals(carried, capture.Design))
            {
                return capture;
            }
            // Reading the carried geometry back validates it. A throw here falls through to the
            // catch and the import keeps the uncarried design.
            OrganizationBlockStopGeometry.Read(carried, null);
            return capture with { Design = carried };
        }
        // An unreadable predecessor geometry is no reason to refuse a fresh
        // correct layout.
        catch (Exception error) when (error is InvalidDataException or System.Text.Json.JsonException
            or ArgumentException or InvalidOperationException)
        {
            RuntimeTrace.Write(
                $"stop plans of layout {prior.LayoutId:D} not carried across the refresh: {error.Message}");
            return capture;
        }
    }
}
