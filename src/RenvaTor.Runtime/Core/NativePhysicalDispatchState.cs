using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Single-owner dispatch aggregate.  Switch states remain owned by
/// OrganizationSimulationDispatchState; this object owns only the orders and their
/// complete bounded result/attention/hold projection.
/// </summary>
internal sealed record NativePhysicalDispatchState(
    ImmutableArray<NativePhysicalSignalHold> Holds,
    ImmutableArray<RenvaTor.Runtime.Contracts.PhysicalManualSwitchRequest> Requests,
    ImmutableArray<RenvaTor.Runtime.Contracts.PhysicalManualSwitchReport> Reports)
{
    /// <summary>
    /// Defaults are empty rather than default arrays, so a state built from the three constructor
    /// arguments alone never exposes an uninitialized ImmutableArray.
    /// </summary>
    public ImmutableArray<NativePhysicalAutomationSignalHold> AutomationSignalHolds { get; init; } = [];
    public ImmutableArray<OrganizationSimulationDispatchState.NpcSignalHold> NpcSignalHolds { get; init; } = [];
    public ImmutableArray<NativePhysicalDispatcherCommandRecord> DispatcherCommands { get; init; } = [];
}
