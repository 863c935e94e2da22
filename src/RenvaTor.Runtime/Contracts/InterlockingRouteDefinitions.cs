using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Complete authenticated read-only view of route definitions on one current SVG topology revision.
/// </summary>
public sealed record InterlockingRouteDefinitions(
    Guid MountId,
    Guid LayoutId,
    long DefinitionRevision,
    ImmutableArray<InterlockingRouteDefinition> Routes);
