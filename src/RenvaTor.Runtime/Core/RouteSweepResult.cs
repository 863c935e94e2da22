/*
 * Pairs one automatic runtime result with a list of powered alignment results.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record RouteSweepResult(
    RouteRuntimeResult Automatic,
    IReadOnlyList<RouteAlignmentResult> Powered);
