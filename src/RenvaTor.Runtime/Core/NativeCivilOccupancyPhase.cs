/*
 * Enumerates Entered, Event and RetainedEvent; a default value is Entered.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCivilOccupancyPhase
{
    Entered,
    Event,
    RetainedEvent,
}
