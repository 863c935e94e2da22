using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Full admission of an encrypted package: the signed envelope, the archive, the manifest, the
/// state database's identity and, where the presence policy asks for it, the crew evidence.
/// </summary>
public static class PackageInspector
{
    internal static PackageAdmissionInspection InspectForAdmission(
        byte[] package,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore install,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(install);
        using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, trustedIssuer);
        using var archive = PackageArchiveReader.Validate(payload);
        int schema = PackageManifestValidator.Validate(payload, archive);
        // An admitted package must carry its signed identity; the inspection names its layout.
        SignedPackageIdentity identity = payload.Identity
            ?? throw new InvalidDataException("package_offline_identity_missing");
        using var stage = new PrivatePackageStage(trustedScratchRoot);
        stage.WriteDatabase(archive.GetFile("state.db").Span);
        PackageDatabaseIdentityValidator.Validate(stage.DatabasePath, payload);
        // Crew evidence is inspected only when the presence policy requires it; otherwise Crew is
        // null.
        CrewAuthorityInspection? crew = PackageCrewPresencePolicy.RequiresValidation(stage.DatabasePath, payload)
            ? CrewCurrentStateValidator.InspectForInstall(stage.DatabasePath, payload, install, clock)
            : null;
        return new PackageAdmissionInspection(
            new PackageInspection(
                payload.OrganizationId,
                identity,
                schema,
                payload.EncryptedSha256,
                payload.License!.Evaluate((clock ?? TimeProvider.System).GetUtcNow())),
            crew);
    }

    /// <summary>Admission that also requires the package to carry validated crew evidence.</summary>
    internal static PackageCrewInspection InspectCrewAuthority(
        byte[] package,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore install,
        TimeProvider? clock = null)
    {
        PackageAdmissionInspection inspection = InspectForAdmission(
            package, trustedIssuer, trustedScratchRoot, install, clock);
        return new PackageCrewInspection(
            inspection.Package,
            inspection.Crew ?? throw new InvalidDataException("Package carries no issuer-bound crew evidence."));
    }
}
