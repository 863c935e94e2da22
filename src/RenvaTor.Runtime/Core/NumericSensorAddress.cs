/*
 * Pairs a connection with a numeric address and accepts it only when the address is non-negative,
 * the connection is non-empty and its input key names that connection with no protocol.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>A native numeric sensor address on a connection.</summary>
internal sealed record NumericSensorAddress : SensorAddress
{
    internal NumericSensorAddress(Guid connectionId, int address) : base(connectionId)
    {
        Input = new SensorInputKey(connectionId);
        Address = address;
        // Validate runs last because it reads both Input and Address, which must already be set.
        Validate();
    }

    internal override SensorInputKey Input { get; }

    internal int Address { get; }

    internal override void Validate()
    {
        if (ConnectionId == Guid.Empty || Address < 0 || Input.ConnectionId != ConnectionId || Input.Protocol is not null)
            throw new InvalidDataException("Numeric sensor address is invalid.");
    }
}
