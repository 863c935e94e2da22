/*
 * Two turnout speed phases; Approach is first, so it is the default value.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTurnoutSpeedPhase
{
    Approach,
    Retained,
}
