/*
 * Two facing conventions; BlockEndOrder is zero and so the default value.
 */
namespace RenvaTor.Runtime.Core;

public enum SavedFacingConvention
{
    BlockEndOrder,
    GraphOrientation,
}
