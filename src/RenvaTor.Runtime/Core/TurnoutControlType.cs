/*
 * Four turnout control types; Control is zero and so the default value.
 */
namespace RenvaTor.Runtime.Core;

internal enum TurnoutControlType
{
    Control,
    Lever,
    Manual,
    Powered,
}
