namespace RenvaTor.Runtime.Core;

/// <summary>
/// What admitting a package established about it: the organization, its signed identity, the
/// working-store schema, the SHA-256 of the encrypted package, and its licence disposition at the
/// time of inspection.
/// </summary>
public sealed record PackageInspection(
    Guid OrganizationId,
    SignedPackageIdentity Identity,
    int SchemaVersion,
    string EncryptedSha256,
    PackageLicenseDisposition LicenseDisposition);
