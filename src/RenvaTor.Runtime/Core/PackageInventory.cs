/*
 * Holds one staged package's journal entry: the staging source, the target active path and its
 * backup, the new hash, activation and rollback tokens, and a snapshot of the package that was in
 * place before, so a transition can be completed or undone from the record. PackageStageScan pairs
 * a list of such records with a completeness flag and a reason string.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Grouped internal record for pkg stage-manifest.
/// </summary>
internal sealed record PackageStageRecord
{
    /// <summary>
    /// Defaults to 3 when a record is created without setting it; text members likewise start as
    /// empty strings rather than null.
    /// </summary>
    internal int JournalVersion { get; init; } = 3;
    internal string StageToken { get; init; } = "";
    internal Guid OrganizationId { get; init; }
    internal Guid LayoutId { get; init; }
    internal string StagingPath { get; init; } = "";
    internal string OwnedStagingArtifactPath { get; init; } = "";
    internal bool StagingSourceOwnedByUE { get; init; }
    internal string OwnedStagingSourcePhysicalPath { get; init; } = "";
    internal string ActivePackagePath { get; init; } = "";
    internal string InstalledPackageSha256 { get; init; } = "";
    internal string Sha256 { get; init; } = "";
    internal string MountedRole { get; init; } = "";
    internal string ActivationToken { get; init; } = "";
    internal string RollbackToken { get; init; } = "";
    /// <summary>
    /// New records start in Passive unless State is set explicitly.
    /// </summary>
    internal PackageStageState State { get; init; } = PackageStageState.Passive;
    internal DateTimeOffset CreatedAtUtc { get; init; }
    internal DateTimeOffset ExpiresAtUtc { get; init; }
    internal bool ActivePathExisted { get; init; }
    internal string ActivePathBackupPath { get; init; } = "";
    internal string ActivePathBackupSha256 { get; init; } = "";
    internal StageTargetDescriptor ActiveTargetDescriptor { get; init; } = new StageTargetDescriptor(1, "", "", false);
    /// <summary>
    /// The Previous members hold the prior package's mount, runtime and operate flags, its paths,
    /// ids, hashes and target descriptor, kept apart from the new package's values above.
    /// </summary>
    internal bool PreviousPackageMounted { get; init; }
    internal bool PreviousRuntimeKnown { get; init; }
    internal bool PreviousOperateStarted { get; init; }
    internal bool RollbackCheckpointComplete { get; init; }
    internal bool PreviousPackageUsesActiveTarget { get; init; }
    internal string PreviousActiveLayoutPath { get; init; } = "";
    internal string PreviousPackagePath { get; init; } = "";
    internal string PreviousMountedRole { get; init; } = "";
    internal Guid PreviousOrganizationId { get; init; }
    internal Guid PreviousLayoutId { get; init; }
    internal string PreviousPackageBackupPath { get; init; } = "";
    internal string PreviousPackageSha256 { get; init; } = "";
    internal string PreviousPathPreTransitionSha256 { get; init; } = "";
    internal StageTargetDescriptor PreviousTargetDescriptor { get; init; } = new StageTargetDescriptor(1, "", "", false);

    /// <summary>
    /// Only State and JournalVersion are printed, so paths, hashes and tokens stay out of any text
    /// built from ToString.
    /// </summary>
    public override string ToString() =>
        $"PackageStageRecord {{ State = {State}, JournalVersion = {JournalVersion} }}";

    /// <summary>
    /// Returning false with nothing appended leaves the synthesized member listing empty; record
    /// value equality still compares every property.
    /// </summary>
    private bool PrintMembers(StringBuilder builder) => false;
}

/// <summary>
/// Grouped internal record for pkg stage-scan.
/// </summary>
internal sealed record PackageStageScan(bool Complete, string Reason, IReadOnlyList<PackageStageRecord> Records);
