/*
 * Two turnout owners; an unset value is Local, the zero member.
 */
namespace RenvaTor.Runtime.Core;

public enum TurnoutOwnership
{
    Local,
    Dispatcher,
}
