namespace NorraTia.App.Services;

/// <summary>A movable device (a turntable) of the layout, with its positions in layout order.</summary>
public sealed record MovableDeviceItem(Guid NodeId, string Name, IReadOnlyList<MovableDevicePosition> Positions);
