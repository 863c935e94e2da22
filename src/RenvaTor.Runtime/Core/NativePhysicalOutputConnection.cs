/*
 * Names a physical output connection by id, name and driver type.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalOutputConnection(Guid ConnectionId, string Name, string DriverType);
