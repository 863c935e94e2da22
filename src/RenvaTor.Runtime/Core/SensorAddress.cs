namespace RenvaTor.Runtime.Core;

/// <summary>
/// One sensor point on a connection. The input names the source that owns the point's readings.
/// </summary>
internal abstract record SensorAddress
{
    protected SensorAddress(Guid connectionId) => ConnectionId = connectionId;

    internal Guid ConnectionId { get; }

    internal abstract SensorInputKey Input { get; }

    internal abstract void Validate();
}
