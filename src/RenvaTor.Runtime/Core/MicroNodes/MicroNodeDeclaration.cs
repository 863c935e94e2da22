/*
 * Describes one declared micro node and derives two values from it: the sensor input key, and a
 * printable endpoint for its protocol.
 */
namespace RenvaTor.Runtime.Core.MicroNodes;
internal sealed record MicroNodeDeclaration(Guid Id, Guid ConnectionId, string NodeId, MicroNodeProtocol Protocol,
    string DisplayName, string? SerialPort, int SerialBaudRate, string? WebSocketHost, int WebSocketPort,
    string? FirmwareVersionDeclared, bool Enabled)
{
    internal SensorInputKey Input => new(ConnectionId, MicroNodeIdentity.ProtocolToString(Protocol), NodeId);
    /// <summary>
    /// A serial node yields its port and baud rate, for example "COM3 @ 115200". A WebSocket node
    /// without a host yields null, and so does any other protocol.
    /// </summary>
    internal string? Endpoint => Protocol switch { MicroNodeProtocol.BinarySerial => $"{SerialPort} @ {SerialBaudRate}",
        MicroNodeProtocol.JsonWebSocket when WebSocketHost is not null => $"{WebSocketHost}:{WebSocketPort}",
        _ => null };
}
