namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>The kind of movable track device a turntable config describes.</summary>
public enum MovableDeviceKind
{
    Turntable,
    TransferTable,
    SegmentTurntable,
}
