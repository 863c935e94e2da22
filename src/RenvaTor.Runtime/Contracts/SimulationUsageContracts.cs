using System.Text.Json.Serialization;
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A typed, optimistic-concurrency operator command against one simulated train.
/// </summary>
public sealed record SimulationUsageCommand(
    [property: JsonPropertyName("sessionId")] Guid SessionId,
    [property: JsonPropertyName("expectedRevision")] long ExpectedRevision,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("trainId")] Guid TrainId,
    [property: JsonPropertyName("locomotiveId")] Guid? LocomotiveId = null,
    [property: JsonPropertyName("milesInterval")] double? MilesInterval = null,
    [property: JsonPropertyName("hoursInterval")] double? HoursInterval = null,
    [property: JsonPropertyName("workOrderId")] Guid? WorkOrderId = null,
    [property: JsonPropertyName("expectedMechanicRevision")] long? ExpectedMechanicRevision = null,
    [property: JsonPropertyName("systemArea")] string? SystemArea = null,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("confirmed")] bool Confirmed = false);

/// <summary>
/// An immutable domain result of a positive usage/maintenance posting.
/// </summary>
public sealed record SimulationUsageEvent(
    [property: JsonPropertyName("eventId")] Guid EventId,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("sessionId")] Guid SessionId,
    [property: JsonPropertyName("tick")] long Tick,
    [property: JsonPropertyName("operatorId")] Guid OperatorId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("locomotiveId")] Guid LocomotiveId,
    [property: JsonPropertyName("milesInterval")] double? MilesInterval,
    [property: JsonPropertyName("hoursInterval")] double? HoursInterval,
    [property: JsonPropertyName("workOrderId")] Guid? WorkOrderId,
    [property: JsonPropertyName("mechanicRevision")] long? MechanicRevision);
