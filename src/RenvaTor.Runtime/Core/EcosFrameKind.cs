/*
 * Marks a received frame as either a reply or an event.
 */
namespace RenvaTor.Runtime.Core;

internal enum EcosFrameKind
{
    Reply = 0,
    Event = 1,
}
