namespace RenvaTor.Runtime.Core;

/// <summary>How a movable device (turntable, transfer table) is driven.</summary>
internal enum MovableControllerType
{
    Generic,
    GenericDirect,
    WalthersAcm,
}
