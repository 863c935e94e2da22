/*
 * Names four kinds of locomotive driver; a default-initialised value reads as Interoperability.
 */
namespace RenvaTor.Runtime.Core;

public enum LocomotiveDriverKind
{
    Interoperability,
    Native,
    NoLocomotives,
    Simulator,
}
