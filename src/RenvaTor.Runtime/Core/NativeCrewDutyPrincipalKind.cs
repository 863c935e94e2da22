/*
 * Five principal kinds, implicitly numbered 0 (Dispatcher) through 4 (Player).
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeCrewDutyPrincipalKind
{
    Dispatcher,
    Human,
    Npc,
    Operator,
    Player,
}
