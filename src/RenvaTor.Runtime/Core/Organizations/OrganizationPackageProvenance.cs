/*
 * Immutable record describing where an imported organization package came from: its signed
 * identity, hash digests, license outcome, inspection details and crew-evidence flags.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationPackageProvenance(
    int SchemaVersion,
    Guid OrganizationId,
    SignedPackageIdentity Identity,
    ushort ContainerFormatVersion,
    int ActualManifestSchemaVersion,
    string TransportSha256,
    string EncryptedPayloadSha256,
    string IssuerPublicKeySha256,
    Guid InspectedLocalInstallId,
    DateTimeOffset InspectedAtUtc,
    SignedPackageLicense License,
    PackageLicenseDisposition LicenseDisposition,
    bool HasCrewEvidence,
    bool HasFormalCrewEvidence,
    ImmutableDictionary<string, string> SourceArtifactSha256)
{
    /// <summary>
    /// Optional and init-only, so it stays null unless set in an object initializer alongside the
    /// positional constructor.
    /// </summary>
    public OrganizationImportedCrewProvenance? NpcCrew { get; init; }

    public OrganizationImportedRulebookProvenance? Rulebooks { get; init; }
}
