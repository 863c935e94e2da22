/*
 * Groups a track measurement snapshot with a mount identifier, catalog revision and layout name.
 */
#nullable enable

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationTrackMeasurementCapture(
    Guid MountId,
    long CatalogRevision,
    string LayoutName,
    OrganizationTrackMeasurementSnapshot Measurements);
