namespace RenvaTor.Runtime.Core;

/// <summary>
/// A turnout's accessory address as claimed by a connection.
/// </summary>
internal sealed record TurnoutAccessoryClaim(
    TurnoutIdentity Id,
    System.Guid ConnectionId,
    int Address);
