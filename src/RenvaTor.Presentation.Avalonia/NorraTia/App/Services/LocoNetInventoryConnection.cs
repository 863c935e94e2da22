namespace NorraTia.App.Services;

/// <summary>One named LocoNet connection: the persisted device id and the name a field cabin shows.</summary>
/// <param name="ConnectionId">The device that owns this LocoNet's programming-track inventory.</param>
/// <param name="DisplayName">The connection's display name, for the cabin's connection selector.</param>
public sealed record LocoNetInventoryConnection(Guid ConnectionId, string DisplayName);
