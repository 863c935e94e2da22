/*
 * Classifies a reply by topic, with Refused and Unexpected following the seven topic kinds.
 */
namespace RenvaTor.Runtime.Core;

internal enum DccExReplyKind
{
    Status = 0,
    Throttle = 1,
    Cab = 2,
    Turnout = 3,
    Sensor = 4,
    Power = 5,
    Programming = 6,
    Refused = 7,
    Unexpected = 8,
}
