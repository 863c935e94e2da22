/*
 * Builds the text that micro nodes use to find and configure the broker. This covers a retained
 * JSON configuration payload and DNS-SD TXT lists for the MQTT and WebSocket services. Each
 * builder checks its inputs first and returns an empty string or empty list when they fail.
 */
using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core.MicroNodes;

internal static class MicroNodeDiscoveryRecords
{
    internal const string MqttServiceType = "_beltaria-rc-mqtt._tcp";
    internal const string MqttServiceTypeLocal = "_beltaria-rc-mqtt._tcp.local.";
    internal const string WebSocketServiceType = "_beltaria-rc-mn-ws._tcp";
    internal const string WebSocketServiceTypeLocal = "_beltaria-rc-mn-ws._tcp.local.";

    /// <summary>
    /// Writes one JSON object with fixed key order and "v":1. Strings are escaped through
    /// MicroNodeJsonMessages.AppendString.
    /// </summary>
    internal static string BuildRetainedConfigPayload(
        Guid sessionId, MicroNodeProtocol protocol, string nodeId, string address,
        MicroNodeAddressKind kind, string elementId)
    {
        if (sessionId == Guid.Empty || protocol == MicroNodeProtocol.Unknown || !MicroNodeIdentity.IsValidSegment(nodeId) ||
            !MicroNodeIdentity.IsValidSegment(address) || kind == MicroNodeAddressKind.Unknown || string.IsNullOrEmpty(elementId)) return "";
        string? kindText = kind switch
        {
            MicroNodeAddressKind.Block => "block",
            MicroNodeAddressKind.Turnout => "turnout",
            MicroNodeAddressKind.Signal => "signal",
            MicroNodeAddressKind.PowerDistrict => "power_district",
            MicroNodeAddressKind.Custom => "custom",
            _ => null,
        };
        // Covers address-kind values outside the mapped five.
        if (kindText is null) return "";
        var builder = new StringBuilder(256);
        builder.Append("{\"v\":1,\"session\":");
        MicroNodeJsonMessages.AppendString(builder, sessionId.ToString("D"));
        builder.Append(",\"node\":");
        MicroNodeJsonMessages.AppendString(builder, nodeId);
        builder.Append(",\"transport\":");
        MicroNodeJsonMessages.AppendString(builder, MicroNodeIdentity.ProtocolToString(protocol));
        builder.Append(",\"address\":");
        MicroNodeJsonMessages.AppendString(builder, address);
        builder.Append(",\"addressKind\":");
        MicroNodeJsonMessages.AppendString(builder, kindText);
        builder.Append(",\"elementId\":");
        MicroNodeJsonMessages.AppendString(builder, elementId);
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Rejects a server fingerprint that is not 64 characters, an empty session id, an invalid node
    /// id or a port outside 0–65535. It also rejects a nonzero port without a 64-character
    /// bootstrap fingerprint.
    /// </summary>
    internal static IReadOnlyList<string> BuildMqttDiscoveryTxt(
        string serverFingerprint, int bootstrapPort, string bootstrapFingerprint,
        Guid sessionId, string localNodeId)
    {
        serverFingerprint ??= "";
        bootstrapFingerprint ??= "";
        if (serverFingerprint.Length != 64 || sessionId == Guid.Empty ||
            !MicroNodeIdentity.IsValidSegment(localNodeId) || bootstrapPort is < 0 or > 65535 ||
            (bootstrapPort > 0 && bootstrapFingerprint.Length != 64)) return Array.Empty<string>();
        // Example: port 8443 with a valid fingerprint gives bootstrap_port=8443 and
        // pairing=available. Port 0 gives bootstrap_port=0, an empty bootstrap_cert_sha256 and
        // pairing=unavailable.
        bool pairingAvailable = bootstrapPort > 0 && bootstrapFingerprint.Length == 64;
        return new[]
        {
            "protocol=mqtt311",
            "transport=tls",
            "tls_min=1.2",
            "auth=mtls",
            "server_cert_sha256=" + MicroNodeText.ToLower(serverFingerprint),
            "trust=mesh-peer-store",
            "bootstrap=https",
            "bootstrap_port=" + (pairingAvailable ? bootstrapPort : 0).ToString(CultureInfo.InvariantCulture),
            "bootstrap_cert_sha256=" + (pairingAvailable ? MicroNodeText.ToLower(bootstrapFingerprint) : ""),
            "bootstrap_purpose=mqtt_micro_node",
            "frame=rcmn1",
            "session=" + sessionId.ToString("D"),
            "node=" + localNodeId,
            "pairing=" + (pairingAvailable ? "available" : "unavailable"),
        };
    }

    internal static IReadOnlyList<string> BuildWebSocketDiscoveryTxt(Guid sessionId, string localNodeId)
    {
        // Only the session id is checked here, and localNodeId is written as given.
        if (sessionId == Guid.Empty) return Array.Empty<string>();
        return new[]
        {
            "protocol=json-websocket",
            "frame=rcmn1",
            "auth=hmac-sha256-v1",
            "session=" + sessionId.ToString("D"),
            "node=" + localNodeId,
        };
    }
}
