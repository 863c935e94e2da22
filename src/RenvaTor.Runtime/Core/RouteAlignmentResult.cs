namespace RenvaTor.Runtime.Core;

/// <summary>The outcome of one powered alignment a sweep attempted, by route.</summary>
internal sealed record RouteAlignmentResult(
    Guid RouteId,
    RouteRuntimeResult Result);
