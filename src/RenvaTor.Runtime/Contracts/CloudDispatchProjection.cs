using System;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

// Sensor state for a block: Known tells whether the state is known, Active whether the sensor is active.
public sealed record CloudDispatchSensorState(bool Known, bool Active);

/// <summary>
/// Switch request keyed by RequestId; State, role, route and expiry may be null, so readers must
/// treat each as absent rather than default.
/// </summary>
public sealed record CloudDispatchSwitchRequest(
    Guid RequestId,
    string NodeGuid,
    string TargetPosition,
    string? State,
    string? RequestedByRole,
    string? RouteId,
    DateTimeOffset? ExpiresAt);

/// <summary>
/// Receipt pairs the host generation with a state sequence, so a sequence is only comparable within
/// one generation.
/// </summary>
public sealed record CloudDispatchPlaneReceipt(long HostGeneration, long StateSequence);

// Host-to-host message carrying the railroad clock.
public sealed record CloudDispatchRailroadClock
{
    [JsonPropertyName("time")]
    public required DateTimeOffset Time { get; init; }

    [JsonPropertyName("ratio")]
    [JsonNumberHandling(JsonNumberHandling.Strict)]
    public required float Ratio { get; init; }

    [JsonPropertyName("running")]
    public required bool Running { get; init; }
}

// Result of a host-plane report: success flag, optional account snapshot, receipt and error message.
public sealed record CloudDispatchPlaneReportResult(
    bool Success,
    UserAccountSnapshot? Account,
    CloudDispatchPlaneReceipt? Receipt,
    string? ErrorMessage = null);
