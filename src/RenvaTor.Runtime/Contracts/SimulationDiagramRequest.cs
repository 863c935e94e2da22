namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Request for the multi-panel simulation diagram. Single-panel sessions
/// yield a one-panel response so the client can use one render path.
/// </summary>
public sealed record SimulationDiagramRequest(Guid SessionId);
