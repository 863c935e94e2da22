namespace RenvaTor.Runtime.Core;

/// <summary>
/// The mounted world as last projected: mount id, organization, layout and mounted role, the
/// retained source (path and hash), the selected working package (path and hash) with its working
/// and sealed generations, its licence disposition, and why admission is held (null: not held).
/// </summary>
internal sealed record MountedWorldSnapshot(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    string Role,
    string SourcePath,
    string SourceSha256,
    string PackagePath,
    string PackageSha256,
    long WorkingGeneration,
    long SealedGeneration,
    PackageLicenseDisposition LicenseDisposition,
    string? HoldReason);
