/*
 * Holds one phone throttle's observed state as an immutable record that System.Text.Json reads and
 * writes under the snake_case names set on each property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares FunctionStates by reference, so two copies with equal function maps are
/// still unequal. The integer keys of FunctionStates are written as JSON property-name strings, and
/// a null EmergencyStopActive is written as JSON null.
/// </summary>
public sealed record NativePhoneThrottleTelemetry(
    [property: JsonPropertyName("throttle_id")] string ThrottleId,
    [property: JsonPropertyName("cab_name")] string CabName,
    [property: JsonPropertyName("speed_step")] int SpeedStep,
    [property: JsonPropertyName("max_speed_step")] int MaxSpeedStep,
    [property: JsonPropertyName("direction_forward")] bool DirectionForward,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("emergency_stop_active")] bool? EmergencyStopActive,
    [property: JsonPropertyName("function_states")] IReadOnlyDictionary<int, bool> FunctionStates,
    [property: JsonPropertyName("speed_direction_known")] bool SpeedDirectionKnown,
    [property: JsonPropertyName("source_connection_id")] Guid SourceConnectionId,
    [property: JsonPropertyName("connection_epoch")] Guid ConnectionEpoch,
    [property: JsonPropertyName("input_epoch")] Guid InputEpoch,
    [property: JsonPropertyName("observation_sequence")] long ObservationSequence);
