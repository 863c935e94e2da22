/*
 * Four aspect authorities; Calculated is zero, so an unset authority reads as Calculated.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalAspectAuthority
{
    Calculated,
    Manual,
    Route,
    Rule,
}
