namespace RenvaTor.Runtime.Core;

/// <summary>
/// The current ownership of one sensor input. A new tenure gets a new epoch, its own write lifetime and
/// its own proof, which is retired when the input closes.
/// </summary>
internal sealed class SensorInputTenure
{
    internal SensorInputTenure(SensorInputKey input) => Input = input;

    internal SensorInputKey Input { get; }

    internal Guid ConnectionId => Input.ConnectionId;

    internal Guid Epoch { get; } = Guid.NewGuid();

    internal HardwareWriteLifetime Writes { get; } = new();

    internal SourceTenureProof Proof { get; } = new();
}
