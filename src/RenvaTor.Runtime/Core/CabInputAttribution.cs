/*
 * Marks cab input as unattributed or attributed; unattributed is the zero default.
 */
namespace RenvaTor.Runtime.Core;

internal enum CabInputAttribution
{
    Unattributed = 0,
    Attributed = 1,
}
