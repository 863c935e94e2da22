namespace RenvaTor.Runtime.Contracts;

/// <summary>Durable control-point reference.</summary>
public sealed record InterlockingRouteControlPoint(Guid Id, string Name);
