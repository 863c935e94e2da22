using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.MicroNodes;

/// <summary>
/// One row in the Slice 94 host's MicroNode peripheral snapshot. Mirrors the
/// declared static identity on disk plus the live per-connection state (online
/// flag is "any active MQTT or WS session for this definition id"; per-connection
/// session/uptime is a follow-up).
///
/// All liveness counters live on this row so the Topology window's card
/// component can read one record per MicroNode without joining four sources
/// at render time.
/// </summary>
public sealed record MicroNodeRow(
    /// <summary>Stable identifier of the declaration; matches <c>MqttConnectionDefinition.Id</c>.</summary>
    Guid DeclarationId,

    /// <summary>Equal to <see cref="DeclarationId"/> today (one definition row per connection). Reserved for future per-session diagnostics.</summary>
    Guid ConnectionId,

    /// <summary>Lower-case hex of the canonical <c>srs1_pk</c>, derived from the declaration's <c>CredentialKeyId</c>.</summary>
    string NodeId,

    /// <summary>Display name pulled from the device's <c>DeviceIdentity</c> on bootstrap, or the operator-supplied fallback.</summary>
    string DisplayName,

    /// <summary>One-word transport label (<c>"mqttv5"</c> / <c>"mqttv311"</c> / <c>"wsv5"</c> / <c>"wsv311"</c>).</summary>
    string Protocol,

    /// <summary>
    /// When set, used verbatim as the endpoint text. Otherwise the snapshot
    /// builder composes <c>{Host}:{Port}</c> from <c>ConnectionSettings</c>.
    /// </summary>
    string Endpoint,

    /// <summary>Mirrors <c>MqttConnectionDefinition.IsEnabled</c>; controls whether the connection is dispatched at all.</summary>
    bool Enabled,

    /// <summary>True when at least one active MQTT or WS session is open for this declaration id.</summary>
    bool Online,

    /// <summary>Wall-clock UTC of the most recent receive from any active session for this declaration id; null when never online or no active session right now.</summary>
    DateTimeOffset? LastSeenUtc,

    /// <summary>Sum of <c>ReceivedFrames</c> across the active sessions backing this declaration. Zero when offline.</summary>
    long FramesReceived,

    /// <summary>Sum of <c>DroppedFrames</c>. Source-side outbound drops; usually 0 for MicroNode ingress sessions.</summary>
    long FramesDropped,

    /// <summary>Inbound frames the host suppressed because their <c>measured_at_ms</c> was not strictly greater than the prior accepted frame for the same address.</summary>
    long FramesDeduped,

    /// <summary>
    /// Sum of <c>ValidationFailureCount</c> across active sessions — per-session
    /// counter that includes bad-sidecar / timestamp-not-strictly-increasing /
    /// hz-out-of-range / decode failures.
    /// </summary>
    long FramesRejected,

    /// <summary>MicroNode uptime in milliseconds when last heard, otherwise null.</summary>
    long? UptimeMs,

    /// <summary>Last reported battery millivolts when last heard, otherwise null.</summary>
    int? BatteryMv,

    /// <summary>Last reported dBm RSSI when last heard, otherwise null.</summary>
    int? RssiDbm,

    /// <summary>Firmware version string from declaration metadata or (later) device report path.</summary>
    string FirmwareVersionDeclared,

    /// <summary>True when the peripheral has been bootstrapped successfully or has an active transport session.</summary>
    bool? Enrolled,

    /// <summary>Most recent operator-actionable reason (scope mismatch, HMAC verify failure, duplicate address, etc.) or empty when the node is healthy.</summary>
    string Reason,

    /// <summary>Resolved device types with their declared addresses.</summary>
    ImmutableArray<MicroNodeAddressRow> Addresses);
