/*
 * Records here define the JSON shapes of two native-phone admin messages: a command
 * acknowledgement and a pairing-mint request. Each property is bound to a snake_case JSON key
 * through System.Text.Json attributes. The acknowledgement requires accepted, reason and
 * virtual_address. Its other fields have defaults of false or null, so a sender fills in only the
 * details it knows.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Native-phone command acknowledgement.
/// </summary>
public sealed record NativePhoneCommandAck(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("virtual_address")] int VirtualAddress,
    [property: JsonPropertyName("pending")] bool Pending = false,
    [property: JsonPropertyName("dispatch_request_id")] string? DispatchRequestId = null,
    [property: JsonPropertyName("outcome")] string? Outcome = null,
    [property: JsonPropertyName("attempted_count")] int? AttemptedCount = null,
    [property: JsonPropertyName("synchronously_dispatched_count")] int? SynchronouslyDispatchedCount = null,
    [property: JsonPropertyName("pending_count")] int? PendingCount = null,
    [property: JsonPropertyName("terminal_confirmed_count")] int? TerminalConfirmedCount = null,
    [property: JsonPropertyName("refused_or_failed_count")] int? RefusedOrFailedCount = null,
    [property: JsonPropertyName("latest_request")] bool? LatestRequest = null,
    [property: JsonPropertyName("routing_target")] string? RoutingTarget = null,
    [property: JsonPropertyName("function")] int? Function = null,
    [property: JsonPropertyName("requested_on")] bool? RequestedOn = null);

/// <summary>
/// All three fields are optional and default to null, so an empty JSON object still yields a valid
/// request with no role, consist or ttl_seconds set.
/// </summary>
public sealed record NativePhonePairingMintRequest(
    [property: JsonPropertyName("role")] string? Role = null,
    [property: JsonPropertyName("consist")] string? Consist = null,
    [property: JsonPropertyName("ttl_seconds")] int? TtlSeconds = null);
