using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Immutable, versioned roster binding of rolling stock to native train, consist, output, and operator identities.
/// </summary>
internal sealed record NativePhysicalRosterState(
    int SchemaVersion,
    Guid LayoutId,
    ImmutableArray<NativePhysicalRosterBinding> Bindings);
/// <summary>
/// Record equality compares all eight fields, including RecordedAtUtc.
/// </summary>
internal sealed record NativePhysicalRosterBinding(
    Guid RollingStockId,
    Guid TrainId,
    Guid ConsistId,
    int DccAddress,
    Guid OutputConnectionId,
    int VirtualAddress,
    Guid OperatorId,
    DateTimeOffset RecordedAtUtc);
/// <summary>
/// Value equality includes Available and Reason, so a change in availability yields an unequal
/// entry.
/// </summary>
internal sealed record NativePhysicalRosterLocomotive(
    Guid RollingStockId,
    string Name,
    string RoadName,
    string RoadNumber,
    int DccAddress,
    bool Available,
    string Reason);
