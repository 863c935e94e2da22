/*
 * Byte command codes; zero is Unknown, so an unset byte names no command.
 */
namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>Profile wire vocabulary (MESH-MICRO-NODE-INTERFACE.md "Commands"). Reasons:
/// CONFIG-CC-MN-PROFILE-FALSE.</summary>
internal enum MicroNodeCommandKind : byte
{
    Unknown = 0,
    SetTurnout = 1,
    SetSignalAspect = 2,
    SetPowerDistrict = 3,
    SetAccessory = 4,
    /// <summary>
    /// Address-configuration codes start at 16, apart from the actuation codes 1 to 4.
    /// </summary>
    ConfigureAddress = 16,
    RemoveAddress = 17,
    ResetConfiguration = 18,
}
