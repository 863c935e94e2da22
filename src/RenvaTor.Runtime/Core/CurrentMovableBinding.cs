/*
 * Record of one reconciled movable-device binding: connection, address, driver and configuration
 * hash.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record CurrentMovableBinding(
    Guid BindingId,
    Guid ConnectionId,
    int Address,
    string DriverCode,
    string ConfigurationSha256);
