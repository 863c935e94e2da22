/*
 * Marker contact levels; Unknown is zero, so an unset value reads as Unknown.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerContactLevel
{
    Unknown,
    Off,
    On,
}
