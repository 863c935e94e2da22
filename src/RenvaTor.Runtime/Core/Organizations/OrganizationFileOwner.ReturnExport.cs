/*
 * Builds a signed return package for upload. The package is assembled from the latest imported
 * source of a layout, its final sessions and the caller's usage batches, then written atomically
 * to a caller path. The whole export runs as one read use with no byte estimate. The source is
 * exported into a private scratch folder, sealed by OrganizationReturnPackage.Build, re-read by
 * the import reader as a check, and written through a temporary file that is then moved into
 * place.
 */
using System.IO;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<OrganizationReturnExport> ExportForUploadAsync(
        Guid expectedMount,
        Guid layoutId,
        System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall,
        string targetPath,
        IReadOnlyList<OrganizationReturnUsageBatch> usage,
        CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(trustedIssuer);
        ArgumentNullException.ThrowIfNull(localInstall);
        ArgumentNullException.ThrowIfNull(usage);
        // The target must pass IsReturnTarget, and the layout id must not be blank.
        if (layoutId == Guid.Empty || !IsReturnTarget(targetPath))
        {
            throw new ArgumentException("organization_return_target_invalid");
        }
        return UseAsync(expectedMount, async current =>
        {
            // Export needs an imported source for the layout; without one it fails.
            OrganizationImportedState imported = current.ReadLatestImportedState(layoutId)
                ?? throw new InvalidDataException("organization_return_source_missing");
            ImmutableArray<OrganizationFinalSession> sessions = current.ReadFinalSessions(layoutId);
            Guid organization = current.OrganizationId;

            string scratch = Path.Combine(root.Path, ".native-return-" + Guid.NewGuid().ToString("N"));
            WorkingStoreFiles.CreateDirectory(scratch);
            byte[]? source = null;
            byte[]? sealedPackage = null;
            try
            {
                string sourcePath = Path.Combine(scratch, "source.rspkg");
                await current.ExportImportedSourceAsync(imported.TransportSha256, sourcePath).ConfigureAwait(false);
                source = WorkingImportPersistence.Read(sourcePath, 528 * 1024 * 1024);
                // Build gets a callback that re-reads the resealed bytes with the import reader,
                // using a fixed revision 1 and a fixed name. The read result is discarded; only
                // whether the reader throws matters.
                sealedPackage = OrganizationReturnPackage.Build(
                    source,
                    trustedIssuer,
                    layoutId,
                    sessions,
                    usage,
                    scratch,
                    resealed =>
                    {
                        _ = OrganizationPackageReader.ReadDiscovered(
                            resealed, trustedIssuer, scratch, localInstall,
                            organization, _ => (1, "Export for upload"), timeProvider);
                    });
                WriteReturnFile(targetPath, sealedPackage);
                return new OrganizationReturnExport(
                    sessions.Length, imported.TransportSha256, sealedPackage.LongLength);
            }
            finally
            {
                // Both buffers are wiped whether or not the export succeeded.
                if (source is not null)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(source);
                }
                if (sealedPackage is not null)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealedPackage);
                }
                try
                {
                    Directory.Delete(scratch, recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Requires a non-blank, fully qualified path of at most 32768 characters, with no NUL
    /// character and a ".rspkg" extension in any letter case.
    /// </summary>
    internal static bool IsReturnTarget(string path) => !string.IsNullOrWhiteSpace(path)
        && path.Length <= 32_768
        && path.IndexOf('\0') < 0
        && Path.IsPathFullyQualified(path)
        && string.Equals(Path.GetExtension(path), ".rspkg", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes to a uniquely named ".partial" file in the target's directory, flushes it to disk,
    /// then moves it over the target, replacing any existing file. The temporary file is deleted if
    /// any step fails. The directory must already exist.
    /// </summary>
    private static void WriteReturnFile(string targetPath, byte[] bytes)
    {
        string directory = Path.GetDirectoryName(targetPath)
                           ?? throw new IOException("organization_return_target_invalid");
        if (!Directory.Exists(directory))
        {
            throw new IOException("organization_return_target_unavailable");
        }
        string temporary = Path.Combine(directory,
            "." + Path.GetFileName(targetPath) + "." +
            Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, targetPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
