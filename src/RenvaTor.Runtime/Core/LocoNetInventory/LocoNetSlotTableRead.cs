/*
 * Names the three outcomes of a LocoNet slot-table read attempt.
 */
namespace RenvaTor.Runtime.Core.LocoNetInventory;

internal enum LocoNetSlotTableRead
{
    Read,
    NotWhileRunning,
    NoCommandStation,
}
