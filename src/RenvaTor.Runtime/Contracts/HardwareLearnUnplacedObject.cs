namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A learnable layout object not yet placed: its target, kind, label, addresses, the connection
/// it is reached through, and its origin ("learn" when hardware learn found it, else "layout").
/// </summary>
public sealed record HardwareLearnUnplacedObject(
    Guid TargetId,
    string Kind,
    string Label,
    string CanonicalAddress,
    int ProtocolAddress,
    string ProtocolId,
    Guid ConnectionId,
    string ConnectionName,
    string Origin);
