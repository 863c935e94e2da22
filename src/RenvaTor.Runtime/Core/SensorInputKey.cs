namespace RenvaTor.Runtime.Core;

/// <summary>
/// One sensor input source: a connection, and for symbolic sources the protocol and node behind it.
/// </summary>
internal sealed record SensorInputKey(Guid ConnectionId, string? Protocol = null, string? NodeId = null)
{
    /// <summary>The hardware catalog entry of the connection's device, when the binding names one.</summary>
    internal string? CatalogKey { get; init; }
}
