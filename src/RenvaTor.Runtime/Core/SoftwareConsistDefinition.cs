using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A consist as the runtime drives it: the train it belongs to, its virtual cab address, the
/// connections its throttle bus and command output use, and its power units in position order.
/// </summary>
internal sealed record SoftwareConsistDefinition(
    Guid ConsistId,
    Guid TrainId,
    int VirtualAddress,
    string Name,
    Guid ThrottleBusConnectionId,
    Guid OutputConnectionId,
    float TotalWeightTons,
    float TotalLengthFeet,
    ImmutableArray<ConsistPowerUnit> PowerUnits,
    ConsistFunctionRoutingDefinition FunctionRouting);
