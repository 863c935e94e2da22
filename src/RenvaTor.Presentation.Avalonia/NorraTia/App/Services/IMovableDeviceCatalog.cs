namespace NorraTia.App.Services;

/// <summary>Module 30 movable-device catalog boundary.</summary>
public interface IMovableDeviceCatalog
{
    /// <summary>Lists movable devices for the active layout from Studio catalog reads.</summary>
    Task<IReadOnlyList<MovableDeviceItem>> GetDevicesAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
