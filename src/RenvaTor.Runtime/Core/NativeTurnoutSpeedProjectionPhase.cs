/*
 * Three turnout speed projection phases; Candidate is first, so it is the default value.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTurnoutSpeedProjectionPhase
{
    Candidate,
    Requested,
    Retained,
}
