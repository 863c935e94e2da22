/*
 * Enumerates four named sources for a train movement speed; inserting members shifts the implicit
 * integer values.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeTrainMovementSpeedProvenance
{
    DynamicCalibration,
    LinearFallback,
    ObservedPhysical,
    StaticCalibration,
}
