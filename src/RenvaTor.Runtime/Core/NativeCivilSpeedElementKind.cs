/*
 * Enumerates Block, Edge and Track; a default value is Block.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCivilSpeedElementKind
{
    Block,
    Edge,
    Track,
}
