#nullable enable

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Stable, non-secret facts about the bytes accepted by the saved-state acquisition client.
/// </summary>
internal sealed record PackageAcquisitionIntent(
    int Version, Guid JobId, Guid OrganizationId, Guid LayoutId,
    string StagedPath, string Sha256, long SizeBytes, DateTimeOffset RecordedAtUtc);
