/*
 * Immutable outcome record: the three snapshots are nullable, and ErrorMessage defaults to null
 * when omitted.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record TrackMeasurementsResult(
    bool Success,
    UserAccountSnapshot? Account,
    OrganizationFilesSnapshot? Files,
    TrackMeasurementsSnapshot? Measurements,
    string? ErrorMessage = null);
