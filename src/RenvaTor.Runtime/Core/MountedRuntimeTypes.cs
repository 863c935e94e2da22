/*
 * Immutable records that group the data a mounted layout runtime passes around, several of them
 * tied to working or sealed generations and artifact hashes.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record MountedRuntimeDefinition(
    LayoutRuntimeDefinition Definition,
    WorkingSealState SaveState,
    IReadOnlyDictionary<string, string> ArtifactSha256);

internal sealed record MountedPlacementRestoreInputs(
    MountedConsistRestoreInputs Source,
    SavedPlacementRestorePlan Placement);

internal sealed record MountedSessionAdmission(
    LocalPackageSession Session,
    PackageInspection Package,
    long WorkingGeneration,
    long SealedGeneration,
    string? Reason = null)
{
    /// <summary>
    /// Session and Package are non-nullable in type only, so null can still arrive; any Reason
    /// text, even an empty string, also makes this false.
    /// </summary>
    internal bool Verified => Reason is null && Session is not null && Package is not null;
    /// <summary>
    /// A null Session yields a null status, which is not "active", so a missing session counts as
    /// suspended.
    /// </summary>
    internal bool InitiallySuspended => Session?.Status != "active";

    /// <summary>
    /// Prints only the verified flag and the two generations, leaving Session, Package and Reason
    /// out of the default record output.
    /// </summary>
    public override string ToString() =>
        $"MountedSessionAdmission {{ Verified = {Verified}, WorkingGeneration = {WorkingGeneration}, SealedGeneration = {SealedGeneration} }}";
}

internal sealed record MountedCurrentMovableCatalog(
    Guid MountId,
    Guid LayoutId,
    long WorkingGeneration,
    CurrentMovableCatalog Catalog,
    ImmutableDictionary<string, string> ArtifactSha256);

internal sealed record MountedCrewEvidence(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long WorkingGeneration,
    long SealedGeneration,
    string SelectedPackagePath,
    string SelectedPackageSha256,
    SignedPackageIdentity SelectedPackageIdentity,
    string? RetainedSourceSha256,
    SignedCrewAuthorityClaims SignedCrewClaims,
    CrewAuthorityInspection Crew);
