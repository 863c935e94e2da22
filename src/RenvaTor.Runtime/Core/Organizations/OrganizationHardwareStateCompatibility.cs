/*
 * Records the definition revision from which an organization layout's hardware state stays
 * compatible, with operator and time.
 */
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationHardwareStateCompatibility(
    int SchemaVersion,
    Guid OrganizationId,
    Guid LayoutId,
    long DefinitionRevision,
    long CompatibleStateFromDefinitionRevision,
    Guid OperatorId,
    DateTimeOffset RecordedAtUtc);
