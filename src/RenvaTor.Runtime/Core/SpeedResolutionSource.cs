/*
 * Six speed resolution sources, numbered zero to five in declaration order.
 */
namespace RenvaTor.Runtime.Core;

public enum SpeedResolutionSource
{
    DynamicCalibration,
    LinearFallback,
    PrototypeRatio,
    StaticCalibration,
    Stationary,
    Unresolved,
}
