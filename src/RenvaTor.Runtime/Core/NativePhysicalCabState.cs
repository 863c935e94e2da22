/*
 * Records a schema version, a layout id and the cab intentions for it.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalCabState(int SchemaVersion, Guid LayoutId, ImmutableArray<NativePhysicalCabIntention> Intentions);
