/*
 * Immutable pair of organization and exporting user GUIDs, which as a record compares equal by
 * value.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record PackageOperatorIdentity(
    Guid OrganizationId,
    Guid ExportingUserId);
