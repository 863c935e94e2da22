/*
 * Sixteen boundary kinds in alphabetical order, numbered 0 to 15; inserting one renumbers every
 * member after it.
 */
namespace RenvaTor.Runtime.Core;

public enum RuntimeBoundaryKind
{
    FileOwnerAdmission,
    FileOwnerOpen,
    SchedulerControl,
    SchedulerFrame,
    SchedulerProgram,
    SchedulerScope,
    SchedulerWake,
    SessionGate,
    SessionLifecycle,
    StoreOpen,
    StoreOwnership,
    StoreVerify,
    StoreWriteAdmission,
    StoreWriteWork,
    StoreWriter,
    TickPhase,
}
