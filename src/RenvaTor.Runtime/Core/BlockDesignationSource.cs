/*
 * Names where a block's designation was taken from; the zero value is None.
 */
namespace RenvaTor.Runtime.Core;

internal enum BlockDesignationSource
{
    None = 0,
    BlockMarker = 1,
    BlockNode = 2,
    Turnout = 3,
    ConnectorFallback = 4,
    MostRestrictive = 5,
    TrackClass = 6,
    TrackSpeedUnavailable = 7,
    Unanswered = 8,
}
