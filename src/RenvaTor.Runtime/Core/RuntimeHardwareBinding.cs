namespace RenvaTor.Runtime.Core;

/// <summary>
/// Links one layout target to the hardware input its occupancy is read from. <para><see cref="Target"/> is a
/// sensor itself or a block whose occupancy comes from a sensor. <see cref="NumericAddress"/> carries a
/// numeric module address, and <see cref="SymbolicAddress"/> a free-form hardware address where no number
/// applies.</para><para><c>AddressKind</c> is the kind of address the caller states and is kept verbatim as
/// an opaque key; the core attaches no meaning to it.</para>
/// </summary>
internal sealed record RuntimeHardwareBinding(
    Guid Id,
    Guid TargetId,
    RuntimeHardwareTarget Target,
    SensorInputKey Input,
    int? NumericAddress,
    string? SymbolicAddress,
    string? AddressKind,
    string? Description,
    System.Text.Json.JsonElement Data)
{
    /// <summary>The address one poll reads this binding's detector at.</summary>
    internal SensorAddress DetectorAddress()
    {
        // Only sensors and blocks have a detector whose occupancy can be polled. Every other
        // target falls through to the throw below.
        if (this.Target == RuntimeHardwareTarget.Sensor ||
            this.Target == RuntimeHardwareTarget.Block)
        {
            // A numeric address takes precedence. When it is null the symbolic address is used,
            // and the null-forgiving operator only silences the compiler without checking
            // anything.
            return this.NumericAddress is { } address
                ? new NumericSensorAddress(this.Input.ConnectionId, address)
                : new SymbolicSensorAddress(
                    this.Input.ConnectionId,
                    this.Input.Protocol,
                    this.Input.NodeId,
                    this.SymbolicAddress!);
        }

        throw new InvalidOperationException(
            "Only a detector binding can supply occupancy.");
    }
}
