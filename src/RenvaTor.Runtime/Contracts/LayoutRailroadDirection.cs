using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Resolves per-block railroad direction (layout default plus subdivision overrides).</summary>
public sealed record LayoutRailroadDirection(
    RailroadDirection Layout,
    ImmutableArray<SubdivisionRailroadDirection> SubdivisionOverrides)
{
    /// <summary>Direction before any layout has been set (unknown).</summary>
    public static LayoutRailroadDirection NotSet { get; } = new(null!, ImmutableArray<SubdivisionRailroadDirection>.Empty);

    /// <summary>
    /// Every block id gets Layout as it stands, so on NotSet the result is null despite the
    /// non-nullable type.
    /// </summary>
    public RailroadDirection ForBlock(Guid blockId) => Layout;
}
