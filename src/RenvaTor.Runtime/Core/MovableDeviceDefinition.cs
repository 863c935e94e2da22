using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One movable device as exported with the layout: its node id, the connection that drives it (if
/// any), its protocol address (if any), its descriptor and the row it was read from.
/// </summary>
internal sealed record MovableDeviceDefinition(
    Guid Id,
    Guid? ConnectionId,
    int? ProtocolAddress,
    MovableDeviceDescriptor Device,
    JsonElement Data);
