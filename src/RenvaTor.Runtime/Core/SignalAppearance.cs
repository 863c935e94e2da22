/*
 * Three signal appearances; Dark is zero, so an unset value reads as Dark.
 */
namespace RenvaTor.Runtime.Core;

public enum SignalAppearance
{
    Dark,
    Flashing,
    Solid,
}
