/*
 * Kinds of safety stop; None is zero, so it is the enum default.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeSafetyStopKind
{
    None,
    Emergency,
    Service,
    ServiceBrake,
}
