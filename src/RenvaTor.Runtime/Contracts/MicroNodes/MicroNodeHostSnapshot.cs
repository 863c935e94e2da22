using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts.MicroNodes;

/// <summary>
/// Host-level snapshot rendered by the Slice 94 Topology &gt; MicroNodes detail
/// pane. The host service publishes one of these on every change for any
/// MicroNode in the active layout and on a slow heartbeat otherwise; the
/// Avalonia view binds to the equivalent <c>TopologyMicroNodesState</c>
/// projection.
///
/// State enum mirrors <c>MqttBrokerState</c>: in addition to the
/// Disabled / Stopped / Starting / <b>Live</b> and
/// Error (Reason) states, it has a fifth runtime state
/// <c>Standby</c> that the MicroNode host enters when the active layout
/// has no MicroNode declarations.
/// </summary>
public sealed record MicroNodeHostSnapshot(
    /// <summary>One of the runtime state values.</summary>
    string State,

    /// <summary>Operator-actionable failure text when <see cref="State"/> is <c>"Error"</c>; empty string otherwise.</summary>
    string Reason,

    /// <summary>Session id of the active layout, or null when no layout has been activated.</summary>
    Guid? SessionId,

    /// <summary>Layout id of the active session, or null when no layout has been activated.</summary>
    Guid? LayoutId,

    /// <summary>Broker node id this host runtime is bound to (the canonical RenvaTor MQTT infrastructure node).</summary>
    Guid? BrokerNodeId,

    /// <summary>Layout-configured plain MQTT TCP port.</summary>
    int MqttPort,

    /// <summary>0 = not bound; reserved for a future packet MicroNode ingress bind.</summary>
    int WebSocketPort,

    /// <summary>0 = not bound; reserved.</summary>
    int BootstrapPort,

    /// <summary>Server fingerprint exposed for pairing UIs; empty when not bound.</summary>
    string ServerFingerprint,

    /// <summary>Current displayed pairing PIN; empty when window closed.</summary>
    string PairingPin,

    /// <summary>Number of MQTT clients currently connected.</summary>
    int ConnectedMqttClients,

    /// <summary>Declared static layout rows, filtered by current enrollment scopes.</summary>
    ImmutableArray<MicroNodeRow> Nodes);
