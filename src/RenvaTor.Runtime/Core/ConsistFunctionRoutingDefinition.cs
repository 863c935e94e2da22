using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Which consist units a function number drives: a target for every function not listed, and the
/// functions routed elsewhere.
/// </summary>
internal sealed record ConsistFunctionRoutingDefinition(
    ConsistFunctionTarget DefaultTarget,
    ImmutableDictionary<int, ConsistFunctionTarget> Routes);
