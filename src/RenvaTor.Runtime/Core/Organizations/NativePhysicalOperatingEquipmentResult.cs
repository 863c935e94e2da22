/*
 * Holds conductor equipment found for a consist, and a non-null Reason marks failure.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record NativePhysicalOperatingEquipmentResult(
    ImmutableArray<SimulationConductorEquipment> Equipment, string? Reason)
{
    internal bool Success => Reason is null;
}
