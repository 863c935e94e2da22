namespace RenvaTor.Runtime.Core;

/// <summary>
/// Opens the transport an endpoint names: TCP, UDP, a serial line (held through the installation's
/// ownership store), a WebSocket, or the in-process wire of a virtual (simulator) endpoint. MQTT
/// endpoints are served by the micro-node host's broker, not here.
/// </summary>
internal static class HardwareTransportFactory
{
    internal static Task<IHardwareTransport> OpenAsync(HardwareTransportOwnershipStore ownership,
        HardwareTransportEndpoint endpoint, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return endpoint.Kind switch
        {
            "Tcp" => TcpHardwareTransport.ConnectAsync(endpoint, cancellation),
            "Udp" => UdpHardwareTransport.ConnectAsync(endpoint, cancellation),
            "WebSocket" => WebSocketHardwareTransport.ConnectAsync(endpoint, cancellation),
            "Serial" => SerialHardwareTransport.OpenAsync(ownership, endpoint, cancellation),
            "Virtual" => Task.FromResult<IHardwareTransport>(new VirtualHardwareTransport()),
            _ => throw new HardwareTransportOpenException("hardware_transport_kind_unsupported", null),
        };
    }
}
