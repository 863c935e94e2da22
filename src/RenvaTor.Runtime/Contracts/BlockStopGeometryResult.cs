namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A stop-geometry read or save: the account and organization files it ran under, and the
/// block's stop geometry on success. Geometry may be null, so a result can carry Account and
/// Files alone.
/// </summary>
public sealed record BlockStopGeometryResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationFilesSnapshot Files,
    BlockStopGeometrySnapshot? Geometry,
    string? ErrorMessage = null);
