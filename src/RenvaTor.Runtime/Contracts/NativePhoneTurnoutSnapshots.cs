/*
 * Immutable records carry turnout state and hardware telemetry, each positional property mapped to
 * a snake_case JSON name through System.Text.Json attributes. A catalog groups turnouts under one
 * layout id, while telemetry stands alone.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Turnouts is exposed as a read-only list, so this record offers no way to add or remove entries.
/// </summary>
public sealed record NativePhoneTurnoutCatalog(
    [property: JsonPropertyName("layout_id")] string LayoutId,
    [property: JsonPropertyName("turnouts")] IReadOnlyList<NativePhoneTurnout> Turnouts);

/// <summary>
/// Position, its Confirmed flag and its PositionSource are separate fields, so a position travels
/// with its own confirmation and origin.
/// </summary>
public sealed record NativePhoneTurnout(
    [property: JsonPropertyName("node_id")] string NodeId,
    [property: JsonPropertyName("turnout_id")] string TurnoutId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("control_type")] string ControlType,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("confirmed")] bool Confirmed,
    [property: JsonPropertyName("position_source")] string PositionSource,
    [property: JsonPropertyName("can_throw")] bool CanThrow,
    [property: JsonPropertyName("reason")] string Reason);

/// <summary>
/// TrackPowerKnown sits beside TrackPowerOn, so TrackPowerOn alone does not show whether the power
/// state was known; SampledAt keeps its UTC offset.
/// </summary>
public sealed record NativePhoneHardwareTelemetry(
    [property: JsonPropertyName("command_station_name")] string CommandStationName,
    [property: JsonPropertyName("command_station_online")] bool CommandStationOnline,
    [property: JsonPropertyName("command_station_state")] string CommandStationState,
    [property: JsonPropertyName("track_power_on")] bool TrackPowerOn,
    [property: JsonPropertyName("track_power_known")] bool TrackPowerKnown,
    [property: JsonPropertyName("bound_slot_count")] int BoundSlotCount,
    [property: JsonPropertyName("slot_pool_size")] int SlotPoolSize,
    [property: JsonPropertyName("sampled_at")] DateTimeOffset SampledAt);
