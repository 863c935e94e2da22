/*
 * Whether a bridge block overlay is absent, present or invalid; absent is zero.
 */
namespace RenvaTor.Runtime.Core;

internal enum BridgeBlockOverlayStatus
{
    Absent = 0,
    Present = 1,
    Invalid = 2,
}
