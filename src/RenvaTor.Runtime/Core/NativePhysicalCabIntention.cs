/*
 * Immutable record linking a train and virtual address to a cab, source connection, layout and UTC
 * time.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalCabIntention(
    Guid OrganizationId,
    Guid LayoutId,
    Guid TrainId,
    int VirtualAddress,
    Guid SourceConnectionId,
    string CabId,
    string SourceConnectionName,
    DateTimeOffset RecordedAtUtc);
