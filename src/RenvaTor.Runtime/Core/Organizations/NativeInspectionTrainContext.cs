/*
 * Immutable snapshot of one train: its id, equipment, stopped and placed flags, and an optional
 * unresolved reason.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Record equality compares Equipment by its underlying array reference, not element by element.
/// </summary>
internal readonly record struct NativeInspectionTrainContext(
    Guid TrainId,
    ImmutableArray<SimulationConductorEquipment> Equipment,
    bool Stopped,
    bool Placed,
    string? UnresolvedReason = null);
