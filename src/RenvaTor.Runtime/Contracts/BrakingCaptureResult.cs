/*
 * Holds a braking capture outcome that bundles a success flag, four snapshots and an error message
 * defaulting to null, plus a scope of identifiers and two revision numbers.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record BrakingCaptureResult(
    bool Success,
    UserAccountSnapshot Account,
    OrganizationFilesSnapshot Files,
    BrakingCaptureSnapshot Capture,
    LocomotiveSpeedProfilesSnapshot Profiles,
    string? ErrorMessage = null);
public sealed record BrakingCaptureScope(
    Guid MountId,
    Guid OrganizationId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    Guid RuntimeId,
    Guid SessionId,
    Guid TrainId,
    Guid LocomotiveId,
    Guid OperatorId);
