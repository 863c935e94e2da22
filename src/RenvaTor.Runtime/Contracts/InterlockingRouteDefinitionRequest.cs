using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Immutable authenticated request body naming one SVG mount, its layout, and the route-definition branch revision.
/// The host verifies the revision is still current before returning route definitions.
/// </summary>
public sealed record InterlockingRouteDefinitionRequest(Guid MountId, Guid LayoutId, long DefinitionRevision);
