using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A catalogue of movable-point protection for one layout.
/// </summary>
internal sealed record MovableProtectionCatalog(
    Guid LayoutId,
    ImmutableDictionary<Guid, MovableProtectionDevice> Devices,
    ImmutableArray<MovableProtectionIssue> Issues,
    ImmutableArray<SignalInterlockingDefinition> AuthoredRoutes)
{
    /// <summary>
    /// Catalogue-level issues and each device's own issues both block completion. All is true over
    /// no devices, so a catalogue with no devices and no issues counts as complete.
    /// </summary>
    internal bool Complete => Issues.IsEmpty && Devices.Values.All(device => device.Complete);
}

internal sealed record MovableProtectionDevice(
    Guid NodeId,
    Guid? AuthorCellId,
    ImmutableDictionary<string, MovableProtectionExit> Exits,
    ImmutableArray<MovableApproachPath> ApproachPaths,
    ImmutableHashSet<Guid> ApproachBlockIds,
    ImmutableArray<MovableProtectionRelation> Relations,
    ImmutableHashSet<Guid> ProtectingMastIds,
    ImmutableHashSet<Guid> ProtectingSignalNodeIds,
    ImmutableHashSet<Guid> DeclaredRouteIds,
    ImmutableArray<MovableProtectionIssue> Issues,
    // Editing node properties (overlaps, block length, names, and the like) can change approaches or exits
    // without touching the protection cell. Keep a canonical node snapshot so a configuration change is part
    // of this device's equality.
    string NodeConfigurationJson,
    // Owned node data, kept alongside the configuration snapshot; nodes without node data hold none.
    JsonElement? NodeData)
{
    /// <summary>
    /// A device is complete only when it has no issues and every relation is complete; a device
    /// with no relations passes on its issues alone.
    /// </summary>
    internal bool Complete => Issues.IsEmpty && Relations.All(relation => relation.Complete);
}

internal sealed record MovableProtectionExit(
    string Port,
    Guid DeviceCellId,
    int ModelPositionIndex,
    int ModelOppositePositionIndex,
    int WirePositionIndex,
    int WireOppositePositionIndex,
    string? RouteName);
