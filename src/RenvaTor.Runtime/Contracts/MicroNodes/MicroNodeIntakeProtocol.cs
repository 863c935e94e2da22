namespace RenvaTor.Runtime.Contracts.MicroNodes;

/// <summary>
/// Wire contract between the micro node intake and a micro node:
/// ports, paths, the certificate purpose and timeouts.
/// </summary>
public static class MicroNodeIntakeProtocol
{
    /// MQTT over TLS.
    public const int DefaultMqttPort = 8883;

    /// WebSocket.
    public const int DefaultWebSocketPort = 8765;

    /// The mesh trust bootstrap.
    public const int DefaultBootstrapPort = 8884;

    /// Status path of the micro node intake.
    public const string StatusPath = "/api/v1/micro-nodes/status";

    /// Revocation path of the micro node intake.
    public const string RevokePath = "/api/v1/micro-nodes/revoke";

    /// <summary>
    /// Path of the mesh trust bootstrap. The commit and finalize paths below extend it, so a route
    /// that matches this path by prefix also catches both of them.
    /// </summary>
    public const string BootstrapPath = "/api/v1/mesh/trust/bootstrap";
    /// <summary>
    /// Commit path of the mesh trust bootstrap.
    /// </summary>
    public const string BootstrapCommitPath = "/api/v1/mesh/trust/bootstrap/commit";
    /// <summary>
    /// Finalize path of the mesh trust bootstrap.
    /// </summary>
    public const string BootstrapFinalizePath = "/api/v1/mesh/trust/bootstrap/finalize";

    /// The mesh certificate purpose that authorizes the MQTT session.
    public const string MqttMicroNodePurpose = "mqtt_micro_node";

    /// After this long without a heartbeat a node counts as offline.
    public static TimeSpan OfflineTimeout { get; } = TimeSpan.FromSeconds(15);

    /// How long an enrollment stays valid.
    public static TimeSpan EnrollmentLifetime { get; } = TimeSpan.FromDays(90);
}

/// <summary>
/// One local address a micro node binds.
/// </summary>
public sealed record MicroNodeAddressRow(
    string Address,
    string Kind,
    Guid ElementId,
    string LastState);
