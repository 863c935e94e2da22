/*
 * Names the power admission kinds; attestations record an admission only when it is not None.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativePhysicalPowerAdmission
{
    None,
    AsFound,
    OperatorConfirmedOff,
    RequireOff,
    Strict,
}
