namespace RenvaTor.Runtime.Core;

/// <summary>The settled outcome of a route's point outputs; both null when every output landed.</summary>
internal sealed record RouteOutputOutcome(string? Incomplete, string? Failure);
