/*
 * Verifies a recovery package file and returns evidence naming its completed session. Verify
 * checks for a fully qualified path and non-empty scope, and requires the path to name a regular
 * file that is not a link. It then reads and hashes the whole file, inspects its crew authority,
 * and lets TerminalRecoveryPolicy demand matching organization, layout and installation. Finally
 * it checks the path again: its physical location, the identity of the open handle and of a fresh
 * handle, the length and the SHA-256 digest. This ensures the returned evidence describes exactly
 * the bytes that were inspected.
 */
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

public sealed record TerminalPackageRecoveryEvidence(
    string PhysicalPackagePath,
    long SizeBytes,
    string PackageSha256,
    Guid? CompletedSessionId,
    PackageCrewInspection Inspection)
{
    /// <summary>
    /// True only when the evidence names a completed session.
    /// </summary>
    public bool HasTerminal => CompletedSessionId is not null;
}

public static class TerminalPackageRecoveryVerifier
{
    /// <summary>
    /// Downloads nothing and trusts only a verified package path plus the signed claim.
    /// The caller supplies the authenticated issuer, trusted scratch and local installation.
    /// </summary>
    public static TerminalPackageRecoveryEvidence Verify(
        string packagePath,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid expectedOrganization,
        Guid expectedLayout,
        Guid expectedInstall,
        TimeProvider? timeProvider = null)
        => Verify(
            packagePath,
            trustedIssuer,
            trustedScratchRoot,
            localInstall,
            expectedOrganization,
            expectedLayout,
            expectedInstall,
            timeProvider,
            null);

    /// <summary>
    /// The public overload passes null for afterRead; otherwise the hook runs once, after the bytes
    /// are read and hashed and before inspection.
    /// </summary>
    internal static TerminalPackageRecoveryEvidence Verify(
        string packagePath,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid expectedOrganization,
        Guid expectedLayout,
        Guid expectedInstall,
        TimeProvider? timeProvider,
        Action? afterRead)
    {
        if (!Path.IsPathFullyQualified(packagePath) ||
            expectedOrganization == Guid.Empty ||
            expectedLayout == Guid.Empty ||
            expectedInstall == Guid.Empty)
            throw new InvalidDataException("Terminal recovery requires an absolute package path and concrete scope.");
        var path = Path.GetFullPath(packagePath);
        RequireDirectFile(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var openedIdentity = PackageFileObjectIdentity.Read(stream);
        var openedPhysicalPath = PackageFileObjectIdentity.PhysicalPath(stream, path);
        // The size must be between 264 and 553,648,128 bytes, which also keeps the int cast below
        // in range.
        if (stream.Length is < 264 or > 553_648_128)
            throw new InvalidDataException("Recovery package size is invalid.");
        // The whole package is buffered because the inspector works on a byte array, not a stream.
        var bytes = new byte[checked((int)stream.Length)];
        try
        {
            stream.ReadExactly(bytes);
            var digest = SHA256.HashData(bytes);
            // Anything that changes the file after this point is caught by the identity, length
            // and digest checks that follow.
            afterRead?.Invoke();
            var inspection = PackageInspector.InspectCrewAuthority(
                bytes, trustedIssuer, trustedScratchRoot, localInstall, timeProvider);
            var completed = TerminalRecoveryPolicy.Evaluate(
                inspection, expectedOrganization, expectedLayout, expectedInstall);

            // Revalidate the authority point and the object opened for reading.
            RequireDirectFile(path);
            // The path must still resolve to the same physical location that was recorded when the
            // file was first opened.
            if (PackageFileObjectIdentity.PhysicalPath(stream, path) != openedPhysicalPath)
                throw new IOException("Recovery physical path changed during verification.");
            // This is a second, independent handle on the resolved physical path. Its wide share
            // mode keeps other open handles from blocking it, and its identity must match the
            // original handle.
            using var authority = new FileStream(
                openedPhysicalPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (PackageFileObjectIdentity.Read(stream) != openedIdentity ||
                PackageFileObjectIdentity.Read(authority) != openedIdentity ||
                stream.Length != bytes.Length || authority.Length != bytes.Length)
                throw new IOException("Recovery package target changed during verification.");

            stream.Position = 0;
            // The original stream is rewound and hashed again, and the result is compared in fixed
            // time with the digest of the buffered bytes.
            if (!CryptographicOperations.FixedTimeEquals(digest, SHA256.HashData(stream)))
                throw new IOException("Recovery package bytes changed during verification.");
            // The path, size and lowercase hex digest all describe the bytes that were verified.
            return new(openedPhysicalPath, bytes.Length, Convert.ToHexStringLower(digest), completed, inspection);
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static void RequireDirectFile(string path)
    {
        // Outside Windows, the file-type bits of the mode (mask 0xF000) must equal 0x8000, the
        // POSIX regular-file type.
        if (!OperatingSystem.IsWindows() && (UnixFileIdentity.Read(path).Mode & 0xF000)
                != 0x8000)
            throw new IOException("Recovery package path is not a regular file.");
        // On every platform, directories, devices and reparse points such as symbolic links are
        // rejected.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new IOException("Recovery package path must name a direct regular file.");
    }
}

internal static class TerminalRecoveryPolicy
{
    internal static Guid? Evaluate(PackageCrewInspection inspection, Guid organization, Guid layout, Guid install)
    {
        // The empty-scope check is repeated so that Evaluate rejects incomplete scope even when it
        // is called on its own. Locally anchored or informal crew evidence is also refused.
        if (organization == Guid.Empty || layout == Guid.Empty || install == Guid.Empty ||
            inspection.Package.OrganizationId != organization ||
            inspection.Package.Identity.LayoutId != layout ||
            inspection.Crew.LocalInstallId != install ||
            inspection.Crew.LocallyAnchored ||
            !inspection.Crew.IsFormalCrewEvidence)
            throw new InvalidDataException("Terminal recovery requires matching issuer-bound organization, layout and installation.");
        var completed = inspection.Crew.CompletedSessionId;
        // A present but empty session id is rejected, never returned as a completion.
        if (completed == Guid.Empty)
            throw new InvalidDataException("Terminal recovery evidence names an empty completed session.");
        return completed;
    }
}
