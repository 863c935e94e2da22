namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The connection whose disconnected models are stopped before track power comes on: a unit
/// target belongs to the scope when it is driven through that connection.
/// </summary>
internal sealed class PowerOnDisconnectScope
{
    internal Guid ConnectionId { get; init; }

    internal bool Owns(NativeManualUnitCommand target) => target.ConnectionId == ConnectionId;
}
