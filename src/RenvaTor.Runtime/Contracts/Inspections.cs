/*
 * Two immutable records carry inspection data: a command naming an action on a train in a session,
 * and an event recording one inspection step with its sequence, tick and operator.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Every parameter after TrainId defaults to null, or to false for Confirmed.
/// </summary>
public sealed record SimulationInspectionCommand(Guid SessionId, long ExpectedRevision, string Action, Guid TrainId,
    Guid? InspectionId = null, long? AssignmentGeneration = null, Guid? CarId = null, string? Focus = null,
    string? Outcome = null, string? Severity = null, string? Text = null, Guid? FindingId = null, bool Confirmed = false);

/// <summary>
/// Unlike the command, no parameter has a default, so nullable fields must be passed explicitly,
/// even as null.
/// </summary>
public sealed record SimulationInspectionEvent(Guid EventId, long Sequence, Guid InspectionId, Guid SessionId,
    long Tick, Guid OperatorId, long AssignmentGeneration, string Kind, Guid? CarId, string? Focus,
    string? Outcome, string? Severity, string? Text, Guid? FindingId);
