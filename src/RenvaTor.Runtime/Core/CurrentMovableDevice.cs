/*
 * Pairs a node's exported movable device definition with its authored descriptor, optional binding
 * and recorded problems and collisions.
 */
using System.Collections.Immutable;
namespace RenvaTor.Runtime.Core;
internal sealed record CurrentMovableDevice(
    Guid NodeId,
    MovableDeviceDefinition? Exported,
    AuthoredMovableDescriptor? Authored,
    Guid? AuthorPanelId,
    Guid? AuthorCellId,
    CurrentMovableBinding? Binding,
    bool HasPhysicalIntent,
    ImmutableArray<string> Problems,
    ImmutableArray<TurnoutAccessoryClaim> Collisions)
{
    internal MovableDeviceDescriptor? CurrentDescriptor => Authored?.Descriptor;
    /// <summary>
    /// True only when both sides are present and no problem or collision was recorded.
    /// </summary>
    internal bool HasResolvedCurrentConfiguration => Exported is not null && Authored is not null && Problems.IsEmpty && Collisions.IsEmpty;
}
