using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Layout listing for the client-owned organization mount.
/// </summary>
public sealed record OrganizationFilesSnapshot(
    Guid? MountId,
    Guid? OrganizationId,
    Guid? SelectedLayoutId,
    long CatalogRevision,
    ImmutableArray<OrganizationFileLayout> Layouts,
    bool IsChanging = false,
    bool IsStopping = false,
    string? Warning = null)
{
    /// <summary>
    /// Initial revision-zero layout projection.
    /// </summary>
    public static OrganizationFilesSnapshot Empty { get; } = new(
        MountId: null,
        OrganizationId: null,
        SelectedLayoutId: null,
        CatalogRevision: 0,
        Layouts: ImmutableArray<OrganizationFileLayout>.Empty);
}

/// <summary>
/// Read-only authorized layout projection.
/// </summary>
public sealed record OrganizationFileLayout(
    Guid LayoutId,
    string Name,
    long DefinitionRevision)
{
    /// <summary>
    /// Optional preview data; it is never a command authority.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? OperatingStyle { get; init; }

    /// <summary>
    /// Indicates a clearly marked local preview.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool SimulationOnly { get; init; }
}

/// <summary>
/// Atomic organization mount read.
/// </summary>
public sealed record OrganizationFilesResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationFilesSnapshot Files,
    string? ErrorMessage = null);

/// <summary>
/// Safe operator-visible snapshot. Progress and failure are independent from account
/// authorization and never require shell layout disclosure.
/// </summary>
public sealed record OrganizationAcquisitionSnapshot(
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
    bool PackageUpdated = false)
{
    /// <summary>
    /// Idle, revision-zero starting point: no organization or layout, zero bytes and no layouts.
    /// CanRetry and InstallRegistered are false and PackageUpdated keeps its false default, so
    /// IsRunning is false here.
    /// </summary>
    public static OrganizationAcquisitionSnapshot Empty { get; } = new(
        OrganizationId: null,
        LayoutId: null,
        Stage: OrganizationAcquisitionStage.Idle,
        TransferredBytes: 0,
        TotalBytes: 0,
        ReasonCode: null,
        OperatorMessage: null,
        CanRetry: false,
        InstallRegistered: false,
        InstallReason: null,
        Layouts: ImmutableArray<CloudLayoutSummary>.Empty,
        Revision: 0);

    /// <summary>
    /// Derived from Stage alone, so it is left out of JSON and recomputed after deserialization
    /// instead of being stored. Retrying counts as running, while Idle and any stage not listed
    /// here do not; a stage added to the enum stays not running until it is added to this list.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsRunning => Stage is OrganizationAcquisitionStage.Authorizing
        or OrganizationAcquisitionStage.VerifyingCachedCopy
        or OrganizationAcquisitionStage.CheckingForUpdates
        or OrganizationAcquisitionStage.Requesting
        or OrganizationAcquisitionStage.Queued
        or OrganizationAcquisitionStage.Preparing
        or OrganizationAcquisitionStage.Downloading
        or OrganizationAcquisitionStage.Verifying
        or OrganizationAcquisitionStage.Opening
        or OrganizationAcquisitionStage.Registering
        or OrganizationAcquisitionStage.Retrying;
}
