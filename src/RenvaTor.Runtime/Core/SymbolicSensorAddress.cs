namespace RenvaTor.Runtime.Core;

/// <summary>Routing and diagnostic identity for an external symbolic sample.</summary>
internal sealed record SymbolicSensorAddress : SensorAddress
{
    /// <summary>The exact connection/source/node tuple from which this sample arrived.</summary>
    internal override SensorInputKey Input { get; }

    /// <summary>The neutral symbolic address; it is not a protocol frame, pin or IP address.</summary>
    internal string Address { get; }

    internal SymbolicSensorAddress(Guid connectionId, string protocol, string nodeId, string address) : base(connectionId)
    {
        // Input is built from the same connection id passed to the base, so the connection check
        // in Validate holds for every instance made by this constructor.
        Input = new SensorInputKey(connectionId, protocol, nodeId);
        Address = address;
        // Validation runs only after both properties are set, so an address that is not a valid
        // segment throws here and no instance holds it.
        Validate();
    }

    internal override void Validate()
    {
        if (ConnectionId != Input.ConnectionId)
            throw new InvalidDataException("Symbolic sensor connection differs from its input source.");
        MicroNodeVocabulary.RequireSegment(Address);
    }
}
