/*
 * Two immutable records hold the data for a manual switch; neither checks its fields.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record PhysicalManualSwitchRequest(
    Guid SessionId,
    Guid RequestId,
    string TurnoutId,
    string Position,
    Guid? RouteId,
    Guid DirectedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset Deadline,
    string State);

/// <summary>
/// RequestId is null when the caller leaves it out.
/// </summary>
public sealed record PhysicalManualSwitchReportIntent(string Evidence, Guid? RequestId = null);
