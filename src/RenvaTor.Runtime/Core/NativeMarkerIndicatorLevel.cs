/*
 * Marker indicator levels; Unknown is zero and the default, distinct from Missing.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeMarkerIndicatorLevel
{
    Unknown,
    Missing,
    Off,
    On,
}
